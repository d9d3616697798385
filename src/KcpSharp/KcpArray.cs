using System.Collections;
using System.Collections.Generic;

namespace KcpSharp
{
    /// <summary>
    /// Growable list of filters or segments, in the order they were added.
    /// </summary>
    public class KcpArray<T> : IEnumerable<T>
    {
        private List<T> mItems = new List<T>();

        public int Length { get { return mItems.Count; } }

        public void Add(T item)
        {
            mItems.Add(item);
        }
        public void InsertAt(T item, int index)
        {
            mItems.Insert(index, item);
        }
        public IEnumerator<T> GetEnumerator()
        {
            return mItems.GetEnumerator();
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
