using System;
using System.Linq;

namespace BulletEngine
{
    /// <summary>
    /// Fixed-size FIFO that never grows; Head and Tail wrap modulo Capacity, and Length tells an
    /// empty queue from a full one since Head equals Tail in both cases.
    /// </summary>
    public class CircularArrayQueue<T>
    {
        protected T[] m_Array;

        public int Head { get; private set; }	// index where the next value is written (back of the queue)
        public int Tail { get; private set; }	// index of the front of the queue
        public int Capacity { get; private set; }
        public int Length { get; private set; }

        public bool IsEmpty { get { return Length == 0; } }
        public bool IsFull { get { return Length == Capacity; } }

        // creates a queue having the specified starting capacity
        // the starting capacity must be greater than or equal to 1
        public CircularArrayQueue(int startingCapacity)
        {
            Capacity = startingCapacity;
            m_Array = new T[startingCapacity];
            Length = 0;
            Head = 0;
            Tail = 0;
        }

        // return: the value at the front of the queue
        // throw: an InvalidOperationException when the queue is empty.
        public T PeekFirst
        {
            get
            {
                if (IsEmpty)
                {
                    throw new InvalidOperationException();
                }
                return m_Array[Tail];
            }
        }

        // return: the element at 'index'.
        // index is a left to right index running from 0 to the current size of the queue minus 1.
        // throw: an InvalidOperationException when the index is < 0 or >= queue size.
        public T Peek(int index)
        {
            if (index >= Length || index < 0)
            {
                throw new InvalidOperationException();
            }
            else
            {
                // Index 0 is the front, so with Capacity 4, Tail 3 and index 2 this reads slot (3
                // + 2) % 4 = 1.
                return m_Array[(Tail + index) % Capacity];
            }
        }

        // add 'val' to the back of the queue.
        // throw: an InvalidOperationException when the queue is full.
        public void Enqueue(T val)
        {
            if (IsFull)
            {
                throw new InvalidOperationException();
            }

            m_Array[Head] = val;
            // The wrap lets the back of the queue reuse slots freed by Pop instead of running off
            // the end of the array.
            Head = (Head + 1) % Capacity;
            Length++;
        }

        // remove the value at the front of the queue. 
        // throw: an InvalidOperationException when the queue is empty.
        public void Pop()
        {
            if (IsEmpty)
            {
                throw new InvalidOperationException();
            }
            // The popped slot keeps its old value until an Enqueue overwrites it, so a reference
            // type stays reachable until then.
            Tail = (Tail + 1) % Capacity;
            Length--;
        }
    }
}
