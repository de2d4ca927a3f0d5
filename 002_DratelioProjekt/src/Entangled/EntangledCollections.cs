/*
 * Array-backed list that guards reads and writes with a lock on the instance itself. Inserts grow
 * the backing array by doubling, and removals shift later elements left. The lock is re-entrant,
 * so Add, Remove and Contains can call Insert, IndexOf and RemoveAt while already holding it.
 * Count and Capacity read without the lock.
 */
using System;
using System.Collections.Generic;

namespace Entangled
{
    /// <summary>
    /// Liste für Datenen, die im UDP-Empfangs-Thread abgelegt werden: Read-Ergebnisse und Events
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ThreadSafeList<T> : IList<T>
    {
        #region Implementierung des IList-Interfaces

        /// <summary>
        /// Slots at or beyond _count are not part of the list; Capacity is the array length.
        /// </summary>
        private T[] _innerArray;
        private int _count;

        public T this[int index]
        {
            get
            {
                lock (this)
                {
                    // Only the upper bound is checked; a negative index fails on the array access
                    // with the same exception type.
                    if (index >= _count)
                        throw new IndexOutOfRangeException();
                    return _innerArray[index];
                }
            }
            set
            {
                lock (this)
                {
                    if (index >= _count)
                        throw new IndexOutOfRangeException();
                    this._innerArray[index] = value;
                }
            }
        }

        public int Count
        {
            get { return _count; }
        }

        public int Capacity
        {
            get { return _innerArray.Length; }
        }

        public ThreadSafeList()
            : this(4)
        {
        }

        public ThreadSafeList(int capacity)
        {
            _innerArray = new T[capacity];
        }

        public ThreadSafeList(IEnumerable<T> collection) : this()
        {
            // The source is copied into a List first because AddRange takes an ICollection.
            AddRange(new List<T>(collection));
        }

        public void Add(T item)
        {
            lock (this)
            {
                Insert(_count, item);
            }
        }

        public void AddRange(ICollection<T> collection)
        {
            // Each item takes the lock on its own, so other threads can interleave between items.
            foreach (T item in collection)
                this.Add(item);
        }

        public bool Remove(T item)
        {
            lock (this)
            {
                int index = IndexOf(item);
                if (index == -1)
                    return false;
                RemoveAt(index);
                return true;
            }
        }

        public void RemoveAt(int index)
        {
            lock (this)
            {
                if (index < 0 || index >= _count)
                    throw new ArgumentOutOfRangeException();

                // For example, with count 5 and index 1, slots 2 to 4 move into 1 to 3.
                Array.Copy(_innerArray, index + 1, _innerArray, index, _count - index - 1);
            
                _count--;
            }
        }

        public int IndexOf(T item)
        {
            lock (this)
            {
                for (int i = 0; i < _count; i++)
                {
                    // Uses the stored element's Equals from index 0 on, so the first match wins.
                    if (_innerArray[i].Equals(item))
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        public void Insert(int index, T item)
        {
            lock (this)
            {
                // An index equal to _count is allowed and appends, which is how Add uses it.
                if (index < 0 || index > _count)
                    throw new ArgumentOutOfRangeException();

                T[] oldArray = _innerArray;
                T[] newArray = _innerArray;

                // When full, the new array has twice the count, at least 4 so capacity 0 still
                // grows. Otherwise newArray is the same array, and the shift below runs in place
                // because Array.Copy handles overlapping ranges.
                if (_count == Capacity)
                {
                    //get a new innerArray and resize it
                    newArray = new T[Math.Max(_count * 2, 4)];

                    //copy elements before index
                    Array.Copy(oldArray, 0, newArray, 0, index);
                }

                // Example: count 4, full, insert at 1 gives a new length of 8; slot 0 was copied
                // above, slots 1 to 3 land in 2 to 4, and the item goes in 1.
                Array.Copy(oldArray, index, newArray, index + 1, _count - index);
                _innerArray = newArray;
                _innerArray[index] = item;
                _count++;
            }
        }

        public void Clear()
        {
            lock (this)
            {
                // The array is replaced, so capacity drops back to 4.
                _innerArray = new T[4];
                _count = 0;
            }
        }

        public bool Contains(T item)
        {
            return !(IndexOf(item) == -1);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            lock (this)
            {
                if (arrayIndex < 0 || arrayIndex + _count > array.Length)
                    throw new IndexOutOfRangeException();

                Array.Copy(_innerArray, 0, array, arrayIndex, _count);
            }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            // The lock is held from the first MoveNext until the loop ends or the enumerator is
            // disposed.
            lock (this)
            {
                for (int i = 0; i < _count; i++)
                {
                    yield return _innerArray[i];
                }
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }
}
