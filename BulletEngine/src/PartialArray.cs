/*
 * Keeps items in a backing array plus a count, so only the first Length slots are live and the
 * rest is spare capacity. Plain Append adds without growing, while AppendWithResize reallocates
 * and copies. ClaimReleaseArray builds a locked pool of reusable objects on it, and
 * PartialArrayList adds removal from the middle. The struct enumerator lets foreach run without
 * allocating and throws if Length changes during the loop.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Microsoft.Xna.Framework;

namespace BulletEngine
{
    public class PartialArray<T> : IEnumerable<T>
    {
        /// <summary>
        /// Walks the first Length items as counted when enumeration began.
        /// </summary>
        public struct PAEnumerator : IEnumerator<T>
        {
            PartialArray<T> m_PA;
            private int m_Index;
            private int m_Size;
            public PAEnumerator(PartialArray<T> pa)
            {
                m_PA = pa;
                m_Index = -1;
                m_Size = m_PA.Length;
            }

            #region IEnumerator<T> Members

            public void Dispose() { }

            #endregion

            #region IEnumerator Members

            public bool MoveNext()
            {
                // Only a change in Length is detected; replacing an item in place goes unnoticed.
                if(m_Size != m_PA.Length)
                    throw new Exception("Collection was modified");
                m_Index++;
                if (m_Index >= m_Size)
                    return false;

                return true;
            }

            void IEnumerator.Reset()
            {
                m_Index = -1;
            }

            public T Current
            {
                get { return m_PA[m_Index]; }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            #endregion
        }

        /// <summary>
        /// Length of m_Array; m_Size of its slots are in use and never more than this.
        /// </summary>
        int m_Capacity;
        protected int m_Size;
        protected T[] m_Array;

        public int Capacity { get { return m_Capacity; } set { SetCapacity(value); } }
        public int Length { get { return m_Size; } }

        public PartialArray(int startingCapacity)
        {
            this.m_Capacity = 0;
            this.m_Size = 0;
            this.m_Array = null;
            SetCapacity(startingCapacity);
        }

        public T this[int index]
        {
            // Checked against the backing array, not Length, so slots past Length can be read and
            // written.
            get { return m_Array[index]; }
            set { m_Array[index] = value; }
        }

        // Array control
        public void Clear()
        {
            // "Destructor" like function
            m_Size = 0;
        }

        /// <summary>
        /// Unlike Clear, which leaves old references in the array, this writes default into every
        /// slot, including those past Length.
        /// </summary>
        public void ClearToNull()
        {
            // "Destructor" like function but nullsout the references in the array
            for (int i = 0; i < m_Array.Length; m_Array[i] = default(T), i++) ;
            m_Size = 0;
        }

        public void Append(T elem)
        {
            // No capacity check: on a full array the index throws IndexOutOfRangeException.
            m_Array[m_Size] = elem;

            m_Size++;
        }
        
        public void Append(T[] elems)
        {
            Append(elems, 0, elems.Length);
        }

        public void Append(PartialArray<T> other)
        {
            Append(other.m_Array, 0, other.Length);
        }

        public void Append(T[] elems, int start, int count)
        {
            if (m_Size + count > m_Capacity)
                throw new Exception("Capacity filled");

            for (int i = 0; i < count; i++)
                m_Array[m_Size + i] = elems[i + start];

            m_Size += count;
        }

        public void AppendWithResize(T elem)
        {
            // Grows to twice plus one, so capacity 0 becomes 1 and 16 becomes 33.
            if ((m_Size + 1) > m_Capacity)
                SetCapacity((m_Capacity * 2) + 1);
            m_Array[m_Size] = elem;

            m_Size++;
        }

        public void AppendWithResize(T[] elems, int start, int count)
        {
            // Grows to twice the needed size: 3 items plus 5 more with capacity 4 gives 16.
            if ((m_Size + count) > m_Capacity)
                SetCapacity((m_Size + count) * 2);

            for (int i = 0; i < count; i++)
                m_Array[m_Size + i] = elems[i + start];

            m_Size += count;
        }

        public void AppendWithResize(T[] elems)
        {
            AppendWithResize(elems, 0, elems.Length);
        }

        public void AppendWithResize(PartialArray<T> other)
        {
            AppendWithResize(other.m_Array, 0, other.Length);
        }

        public T RemoveLast()
        {
            if (m_Size <= 0)
                throw new Exception("Nothing to remove");

            m_Size--;

            // The removed item stays in its slot; only the count shrinks.
            return m_Array[m_Size];
        }

        /// <summary>
        /// Copies the first min(newCapacity, Length) items into a new array and cuts Length down
        /// when the capacity shrinks below it.
        /// </summary>
        public void SetCapacity(int newCapacity)
        {
            T[] newArr = new T[newCapacity];

            if (m_Array != null)
                for (int i = 0; i < newCapacity && i < m_Size; i++)
                    newArr[i] = m_Array[i];

            m_Capacity = newCapacity;
            m_Array = newArr;

            if (m_Capacity < m_Size)
                m_Size = m_Capacity;
        }

        public void SetLength(int newSize)
        {
            if (newSize > m_Capacity || newSize < 0)
                throw new Exception("newSize > m_Capacity");

            m_Size = newSize;
        }

        public bool Contains(T item)
        {
            EqualityComparer<T> c = EqualityComparer<T>.Default;
            for (int i = 0; i < m_Size && i < m_Array.Length; i++)
            {
                if (c.Equals(item, m_Array[i]))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the live backing array, spare slots included; a capacity change replaces it.
        /// </summary>
        public T[] GetRawArray() { return m_Array; }
        public T[] ToArray()
        {
            // makes an array using the internal count/size to return a perfect size array
            // of all the elements
            T[] arr = new T[m_Size];
            for (int i = 0; i < m_Size && i < m_Array.Length; i++)
                arr[i] = m_Array[i];
            return arr;
        }

        // common operations
        public void Sort()
        {
            // Sorts only the live items.
            Array.Sort<T>(m_Array, 0, m_Size);
        }

        public void Sort(IComparer<T> comparer)
        {
            Array.Sort<T>(m_Array, 0, m_Size, comparer);
        }

        public void Shuffle(Random randGen)
        {
            int cnt = this.Length;
            // An empty array skips the loop, so the modulo never divides by zero; each slot swaps
            // with a random position among the live items.
            for (int i = 0; i < cnt && i < m_Array.Length; i++)
            {
                int swap = randGen.Next() % cnt;
                if (swap < m_Array.Length)
                {
                    T temp = m_Array[i];
                    m_Array[i] = m_Array[swap];
                    m_Array[swap] = temp;
                }
            }
        }

        // enumerable
        public PAEnumerator GetEnumerator()
        {
            return new PAEnumerator(this);
        }

        IEnumerator<T> IEnumerable<T>.GetEnumerator() { return GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

    }

    /// <summary>
    /// Pool of reusable objects: GetClaim hands back the most recently released object or makes a
    /// new one with the factory, and ReleaseClaim returns one; both lock on the instance.
    /// </summary>
    public class ClaimReleaseArray<T> : PartialArray<T> where T : class
    {
        private Func<T> m_ValueFactory;

        public ClaimReleaseArray(int startingCapacity, Func<T> valueFactory)
            : base(startingCapacity)
        {
            m_ValueFactory = valueFactory;
        }

        public T GetClaim()
        {
            T retVal = default(T);
            lock (this)
            {
                if (Length > 0)
                {
                    retVal = RemoveLast();
                }
                else
                {
                    retVal = m_ValueFactory();
                }
            }

            return retVal;
        }

        public void ReleaseClaim(T val)
        {
            lock(this)
            {
                AppendWithResize(val);
            }
        }
    }

    public class PartialArrayList<T> : PartialArray<T>
    {
        public PartialArrayList(int startingCapacity)
            : base(startingCapacity) { }

        /// <summary>
        /// Throws ArgumentException for an index at or past Length. Example with a b c d and index
        /// 1: swapping the last gives a d c, while shifting keeps order and gives a c d.
        /// </summary>
        public void RemoveAt(int index, bool bSwapLast)
        {
            if (index >= m_Size)
                throw new ArgumentException("index >= Size");

            int i;
            // Eat values up into the area removed or swap with the last one, depending on bSwapLast parameter
            if (index != (m_Size - 1))
            {
                if (bSwapLast == true)
                    m_Array[index] = m_Array[m_Size - 1];
                else
                    for (i = index; i < (m_Size - 1); i++)
                        m_Array[i] = m_Array[i + 1];
            }

            // Clears the vacated last slot so it keeps no old reference.
            m_Array[m_Size - 1] = default(T);
            m_Size--;
        }

        private void SwapIndices(int a, int b)
        {
            T temp = m_Array[a];
            m_Array[a] = m_Array[b];
            m_Array[b] = temp;
        }

    }
}
