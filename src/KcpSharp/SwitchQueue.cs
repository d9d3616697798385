using System.Collections.Generic;

namespace KcpSharp
{
    /// <summary>
    /// Two queues: producers Push from any thread, and Switch hands what was pushed so far to the
    /// consumer side, where Empty and Pop run on one thread. Switch expects the consumer side to be
    /// drained.
    /// </summary>
    public class SwitchQueue<T>
    {
        private Queue<T> mProduceQueue = new Queue<T>();
        private Queue<T> mConsumeQueue = new Queue<T>();
        private readonly object mLock = new object();

        public void Push(T item)
        {
            lock (mLock)
                mProduceQueue.Enqueue(item);
        }
        public void Switch()
        {
            lock (mLock)
                Utility.Swap(ref mProduceQueue, ref mConsumeQueue);
        }
        public bool Empty()
        {
            return mConsumeQueue.Count == 0;
        }
        public T Pop()
        {
            return mConsumeQueue.Dequeue();
        }
    }
}
