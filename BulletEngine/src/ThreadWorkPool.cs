/*
 * Runs queued callbacks on a small static pool of worker threads, capped at four. AddWorkItem puts
 * an item on the queue for its priority, then starts threads until the active count reaches
 * NumDesiredThreads. Each worker takes the oldest item from the lowest-numbered non-empty queue,
 * runs it outside the lock, sleeps briefly when idle, and after every pass asks CheckThreadCount
 * whether it should exit. m_WorkQueue is locked around the queues, and m_Threads around the thread
 * slots and counts.
 */
using System.Collections.Generic;
using System.Threading;
using Microsoft.Xna.Framework;

namespace BulletEngine
{
    public static class ThreadWorkPool
    {
        /// <summary>
        /// Declaration order is the service order: Immediate is drained before Delayed, then the
        /// Sequence queues; _Count only sizes the queue array.
        /// </summary>
        public enum WorkPriority
        {
            Immediate,
            Delayed,
            Sequence0,
            Sequence1,
            Sequence2,
            Sequence3,
            _Count,
        };

        private struct WorkItem
        {
            public ThreadProc proc;
            public object o;
        }

        private const int MAX_THREADS = 4;
        private static readonly Queue<WorkItem>[] m_WorkQueue;
        private static readonly Thread[] m_Threads = new Thread[MAX_THREADS];
        private static int m_NumActiveThreads = 0;
        /// <summary>
        /// Starts at one, so the first AddWorkItem launches a single worker.
        /// </summary>
        private static int m_NumDesiredThreads = 1;

        static ThreadWorkPool()
        {
            m_WorkQueue = new Queue<WorkItem>[(int)WorkPriority._Count];
            for (int ii = 0; ii < m_WorkQueue.Length; ++ii)
            {
                m_WorkQueue[ii] = new Queue<WorkItem>();
            }
        }

        public static void AddWorkItem(ThreadProc proc, object o, WorkPriority priority)
        {
            WorkItem workItem = new WorkItem();
            workItem.proc = proc;
            workItem.o = o;
            lock (m_WorkQueue)
            {
                m_WorkQueue[(int)priority].Enqueue(workItem);
            }

            bool unused;
            CheckThreadCount(null, out unused);
        }

        public static int NumDesiredThreads
        {
            get
            {
                int ret;
                lock (m_Threads)
                {
                    ret = m_NumDesiredThreads;
                }
                return ret;
            }
            set
            {
                lock (m_Threads)
                {
                    // Clamped to at most MAX_THREADS, so 6 becomes 4; a raised value takes effect
                    // at the next AddWorkItem or worker check.
                    m_NumDesiredThreads = System.Math.Min(value, MAX_THREADS);
                }
            }
        }

        /// <summary>
        /// Workers exit after finishing their current item, so items still waiting in the queues
        /// are not run. No new worker starts while the desired count stays zero.
        /// </summary>
        public static void FinishAndWait()
        {
            NumDesiredThreads = 0;
            while (m_NumActiveThreads > 0)
            {
                Thread.Sleep(10);
            }
        }

        public delegate void ThreadProc(object o);

        private static void DoThreadWork(object threadObj)
        {
            Thread thread = threadObj as Thread;
            
            // affinities of 0, 1, or 2 seem to work while affinity of 3 seems broken...
            lock (m_Threads)
            {
                // Each slot gets entry ii modulo three, so slot 3 reuses the first entry.
                int[] affinities = new int[] { 5, 4, 3 };
                for (int ii = 0; ii < m_NumActiveThreads; ++ii)
                {
                    if (m_Threads[ii] == thread)
                    {
                        int bitMask = affinities[ii % affinities.Length];
                        thread.SetProcessorAffinity(new int[]{ bitMask });
                        break;
                    }
                }
            }

            bool stillRunning = thread != null;
            while (stillRunning)
            {
                bool itemFound = false;
                WorkItem workItem = new WorkItem();
                lock (m_WorkQueue)
                {
                    for (int priority = 0; priority < m_WorkQueue.Length; ++priority)
                    {
                        itemFound = m_WorkQueue[priority].Count > 0;
                        if (itemFound)
                        {
                            workItem = m_WorkQueue[priority].Dequeue();
                            break;
                        }
                    }
                }

                if (itemFound)
                {
                    // Runs without holding the queue lock, so other workers can dequeue and
                    // AddWorkItem can enqueue meanwhile.
                    workItem.proc.Invoke(workItem.o);
                    
                }
                else
                {
                    // if we aren't in debug mode, we might not have locked up threading (i.e. 'yield' was working)
                    Thread.Sleep(10);
                }

                CheckThreadCount(thread, out stillRunning);
            }

        }

        /// <summary>
        /// Compares the counts without a lock first, and repeats the work under the m_Threads lock
        /// only when they differ.
        /// </summary>
        private static void CheckThreadCount(Thread checkingThread, out bool stayAlive)
        {
            stayAlive = true;
            if (m_NumDesiredThreads != m_NumActiveThreads)
            {
                lock (m_Threads) 
                {
                    while (m_NumActiveThreads < m_NumDesiredThreads)
                    {
                        // Each new worker takes the next slot and is passed its own Thread object,
                        // so it can find that slot.
                        Thread thread = new Thread(new ParameterizedThreadStart(DoThreadWork));
                        thread.Name = "WorkThread" + m_NumActiveThreads;
                        m_Threads[m_NumActiveThreads] = thread;
                        ++m_NumActiveThreads;
                        thread.Start(thread);
                    }
                    
                    // Only the calling thread can retire, and only if it sits in a slot at or
                    // above the desired count; it swaps itself into the last slot and shrinks the
                    // count. With four active, two desired and the caller in slot 2, slot 3's
                    // thread moves to slot 2 and the count drops to three. A null caller, as from
                    // AddWorkItem, retires nothing.
                    if (m_NumActiveThreads > m_NumDesiredThreads)
                    {
                        // if this is this thread, kill it!
                        // if we're killing another thread (shouldn't happen...), just swap it with the last thread
                        for (int ii = m_NumDesiredThreads; ii < m_NumActiveThreads; ++ii)
                        {
                            if (m_Threads[ii] == checkingThread)
                            {
                                m_Threads[ii] = m_Threads[m_NumActiveThreads - 1];
                                m_Threads[m_NumActiveThreads - 1] = checkingThread;
                                --m_NumActiveThreads;
                                stayAlive = false;
                                break;
                            }
                        }
                    }
                }
            }
        }
    }
}
