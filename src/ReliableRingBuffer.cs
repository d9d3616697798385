/*
 * Fixed-capacity FIFO over a list whose slots are all filled with new T objects up front. Push
 * adds at the tail, Pop drops the head, and Top and Tail read the two ends; the indexer counts
 * from the oldest element. Pushing when full or reading or popping when empty throws
 * ArgumentOutOfRangeException, and Reserve grows the capacity while keeping stored elements in
 * order.
 */
using System.Collections.Generic;
using System;

public class ReliableRingBuffer<T> where T : new()
{
    private List<T> buffer;
    private int startIndex;
    private int stopIndex;
    private int count;

    public int Count { get { return count; } }
    public int MaxCount { get { return buffer.Count; } }
    public bool Empty { get { return count == 0; } }
    public bool Full { get { return count == buffer.Count; } }

    public ReliableRingBuffer(int maxSize)
    {
        buffer = new List<T>(maxSize);
        for (int index = 0; index < maxSize; ++index)
            buffer.Add(new T());
        startIndex = 0;
        stopIndex = 0;
        count = 0;
    }

    public T this[int index]
    {
        get { return buffer[(startIndex + index) % buffer.Count]; }
    }

    public void Push(T element)
    {
        assert(count < buffer.Count, "Push out of range");
        buffer[stopIndex] = element;
        stopIndex = (stopIndex + 1) % buffer.Count;
        ++count;
    }
    /// <summary>
    /// Claims the next slot and returns the object already in it, so a reference-type T is reused
    /// and filled in place rather than replaced.
    /// </summary>
    public T Push()
    {
        assert(count < buffer.Count, "Push out of range");
        int index = stopIndex;
        stopIndex = (stopIndex + 1) % buffer.Count;
        ++count;
        return buffer[index];
    }
    public T Top()
    {
        assert(count > 0, "Buffer is empty");
        return buffer[startIndex];
    }
    public T Tail()
    {
        assert(count > 0, "Buffer is empty");
        // stopIndex is one past the newest element, so at 0 the newest sits in the last slot: with
        // 4 slots, after 4 pushes Tail is slot 3.
        if (stopIndex == 0)
            return buffer[buffer.Count - 1];
        else
            return buffer[stopIndex - 1];
    }
    /// <summary>
    /// Only the start moves; the slot keeps its object for a later Push() to reuse.
    /// </summary>
    public void Pop()
    {
        assert(count > 0, "Buffer is empty");
        startIndex = (startIndex + 1) % buffer.Count;
        --count;
    }

    public void Clear()
    {
        startIndex = 0;
        stopIndex = 0;
        count = 0;
    }

    /// <summary>
    /// Copies stored elements oldest first into slots 0 to count-1, so startIndex becomes 0 and
    /// stopIndex count; a size not larger than the current one does nothing.
    /// </summary>
    public void Reserve(int maxSize)
    {
        if (buffer.Count < maxSize)
        {
            List<T> temp = new List<T>(maxSize);
            for (int index = 0; index != count; ++index)
                temp.Add(buffer[(startIndex + index) % buffer.Count]);
            while (temp.Count < maxSize)
                temp.Add(new T());
            buffer = temp;
            startIndex = 0;
            stopIndex = count;
        }
    }
    private void assert(bool condation, string message)
    {
        if (!condation)
            throw new ArgumentOutOfRangeException(message);
    }
}
