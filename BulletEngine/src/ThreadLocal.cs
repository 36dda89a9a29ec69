using System;
using System.Threading;
using System.Collections.Generic;

namespace BulletEngine
{
    public static class TypeHelpers
    {
        public static Type GetBaseType(this Type ty)
        {
            return ty.BaseType;
        }
    }

    public class ThreadLocalManager
    {
        class EmptyClass
        {
        }

        /// <summary>
        /// Used as a set; the values are always null.
        /// </summary>
        private static Dictionary<IThreadLocal, EmptyClass> m_tls_data = new Dictionary<IThreadLocal, EmptyClass>();

        // Registers a thread-local container so its data can be freed per thread
        public static void Register(IThreadLocal thread_local)
        {
            lock(m_tls_data)
            {
                if(!m_tls_data.ContainsKey(thread_local))
                {
                    m_tls_data.Add(thread_local, null);
                }
            }
        }

        // Call this when a thread has been shutdown/removed
        public static void FreeData()
        {
            FreeData(Thread.CurrentThread);
        }

        // Call this when a thread has been shutdown/removed
        public static void FreeData(Thread thread_id)
        {
            lock (m_tls_data)
            {
                // Frees the thread's slot in every registered container, while holding the
                // registry lock.
                foreach (var data in m_tls_data.Keys)
                {
                    data.FreeData(thread_id);
                }
            }
        }
    } // ThreadLocalManager{}

    public interface IThreadLocal
    {
        void FreeData(Thread thread_id);
    } // IThreadLocal{}

    public class ThreadLocal<T> : IThreadLocal where T : class
    {
        /// <summary>
        /// At most 32 threads can hold data at once; freed slots can be reused.
        /// </summary>
        private const int MAX_THREADS = 32;

        struct ThreadEntry
        {
            public Thread m_thread_id;
            public T m_data;
        }

        private ThreadEntry[] m_data = new ThreadEntry[MAX_THREADS];
        private Func<T> m_ValueFactory;

        public ThreadLocal(Func<T> valueFactory)
        {
            m_ValueFactory = valueFactory;
        }

        public static implicit operator T(ThreadLocal<T> thread_local)
        {
            return thread_local.GetData(Thread.CurrentThread);
        }

        public T Data
        {
            get
            {
                return GetData(Thread.CurrentThread);
            }
        }

        public T GetData(Thread thread_id)
        {
            // Race condition invariant:
            // 1. val is never overwritten (only set to null or a new thread)
            // 2. Data for val is never overwritten

            // Search for thread data
            for (int i = 0; i < MAX_THREADS; ++i)
            {
                if (m_data[i].m_thread_id == thread_id)
                {
                    return m_data[i].m_data;
                }
            }

            return TryNewEntry(thread_id);
        }

        // Call this when a thread has been shutdown/removed
        public void FreeData()
        {
            FreeData(Thread.CurrentThread);
        }

        // Call this when a thread has been shutdown/removed
        public void FreeData(Thread thread_id)
        {
            lock(this)
            {
                for (int i = 0; i < MAX_THREADS; ++i)
                {
                    if (m_data[i].m_thread_id == thread_id)
                    {
                        // Clearing m_data as well lets TryNewEntry reuse this slot.
                        m_data[i] = new ThreadEntry();
                        break;
                    }
                }
            }
        }

        T TryNewEntry(Thread thread_id)
        {
            // Registration takes the manager's lock, so it is done before this container's lock
            // is taken; the manager's FreeData holds its lock while it takes each container's.
            // The dictionary check keeps a single registration.
            ThreadLocalManager.Register(this);

            // Slow alloc and set path
            lock (this)
            {
                T val;
                // The factory runs while the lock is held, and its result is discarded if no slot
                // is free.
                val = m_ValueFactory();

                for (int i = 0; i < MAX_THREADS; ++i)
                {
                    // Free slots are found by null data, so a factory that returns null leaves its
                    // slot looking free, and it is handed out again.
                    if (m_data[i].m_data == null)
                    {
                        // Race condition avoidance:
                        // Store data for m_data[i] before assigning a valid thread_id to it.
                        m_data[i].m_data = val;
                        m_data[i].m_thread_id = thread_id;
                        return val;
                    }
                }
            }

            throw new Exception("MAX_THREADS limit hit! Please ensure you call FreeData().");
        }
    }
}
