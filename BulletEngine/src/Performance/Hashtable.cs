using System;
using System.Collections;
using System.Collections.Generic;

namespace BulletEngine.Performance
{
    /// <summary>
    /// A small table whose keys are matched by the comparer given to it (threads by id, say)
    /// rather than by hash, so it suits a few entries such as one per processor.
    /// </summary>
    public class Hashtable<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        private readonly List<KeyValuePair<TKey, TValue>> m_Entries;
        private readonly Func<TKey, TKey, bool> m_Comparer;

        public Hashtable(int capacity, Func<TKey, TKey, bool> comparer)
        {
            m_Entries = new List<KeyValuePair<TKey, TValue>>(capacity);
            m_Comparer = comparer;
        }

        public bool TryGet(TKey key, out TValue value)
        {
            lock (m_Entries)
            {
                int i = IndexOf(key);
                value = i >= 0 ? m_Entries[i].Value : default(TValue);
                return i >= 0;
            }
        }

        /// <summary>
        /// Adds or replaces the entry without locking, so only the thread that owns the key should
        /// set it.
        /// </summary>
        public void UnsafeSet(TKey key, TValue value)
        {
            int i = IndexOf(key);
            if (i >= 0)
                m_Entries[i] = new KeyValuePair<TKey, TValue>(key, value);
            else
                m_Entries.Add(new KeyValuePair<TKey, TValue>(key, value));
        }

        private int IndexOf(TKey key)
        {
            for (int i = 0; i < m_Entries.Count; i++)
                if (m_Comparer(m_Entries[i].Key, key))
                    return i;
            return -1;
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() { return m_Entries.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
