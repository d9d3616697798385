/*
 * Packs head, ACK and data commands into one shared byte buffer and hands full frames to a
 * callback. Start resets the write position and writes the head. Each Push first checks whether
 * its command still fits within mssSize bytes of the frame; if not, it flushes the current frame
 * and starts a new one with the same head. End flushes what is left, and after any flush the
 * position returns to startIndex, so bytes before startIndex stay free for the callback to fill.
 */
using System;

public class ReliableFlusher
{
    public delegate void FlusherHandler(byte[] buffer, int offset, int length);
    private readonly int mssSize;
    private readonly byte[] buffer;
    private readonly int startIndex;
    private readonly int stopIndex;
    private int offset;

    private FlusherHandler m_flusher;

    public int MssSize { get { return mssSize; } }
    /// <summary>
    /// Bytes written so far in the current frame.
    /// </summary>
    public int Count { get { return offset - startIndex; } }

    /// <summary>
    /// offset is where frames start in buffer; the callback later gets (buffer, offset, bytes
    /// written).
    /// </summary>
    public ReliableFlusher(int mssSize, byte[] buffer, int offset, int length, FlusherHandler flusher)
    {
        this.mssSize = mssSize;
        this.buffer = buffer;
        startIndex = offset;
        stopIndex = startIndex + length;
        this.offset = startIndex;
        m_flusher = flusher;
    }

    public bool Ensure(int n)
    {
        return offset + n < stopIndex;
    }

    /// <summary>
    /// Must come before the first Push of a frame, since Push writes a head only after a flush.
    /// </summary>
    public void Start(ReliableDefines.DatagramHead head)
    {
        Clear();
        offset = ReliableDefines.Serialize(head.ts, buffer, offset);
        offset = ReliableDefines.Serialize(head.una, buffer, offset);
        offset = ReliableDefines.Serialize(head.wnd, buffer, offset);
    }
    public void Push(ReliableDefines.DatagramHead head, ReliableDefines.DatagramAck ack)
    {
        check(head, ReliableDefines.DATAGRAM_CMD_SIZEOF + ReliableDefines.DATAGRAM_ACK_SIZEOF);
        byte cmd = ReliableDefines.DATAGRAM_CMD_ACK;
        offset = ReliableDefines.Serialize(cmd, buffer, offset);
        offset = ReliableDefines.Serialize(ack.sn, buffer, offset);
        offset = ReliableDefines.Serialize(ack.ts, buffer, offset);
    }
    public void Push(ReliableDefines.DatagramHead head, ReliableDefines.DatagramSendData data)
    {
        // For a data command the size checked is 1 + 6 + len, so an 11-byte payload needs 18
        // bytes.
        check(head, ReliableDefines.DATAGRAM_CMD_SIZEOF + ReliableDefines.DATAGRAM_DATA_HEAD_SIZEOF + data.len);
        byte cmd = ReliableDefines.DATAGRAM_CMD_PSH;
        offset = ReliableDefines.Serialize(cmd, buffer, offset);
        offset = ReliableDefines.Serialize(data.sn, buffer, offset);
        offset = ReliableDefines.Serialize(data.len, buffer, offset);
        // Copies data.len bytes from the start of data.data.
        push(data.data, data.len);
    }

    public void End()
    {
        flush();
    }
    public void Clear()
    {
        offset = startIndex;
    }

    /// <summary>
    /// With mssSize 538 and 530 bytes used, an 18-byte command overflows, so the 530 bytes go out
    /// and the command starts the next frame after a fresh 10-byte head.
    /// </summary>
    private void check(ReliableDefines.DatagramHead head, int len)
    {
        if (offset + len > (startIndex + mssSize))
        {
            flush();
            Start(head);
        }
    }

    private void push(byte[] data, int len)
    {
        Array.Copy(data, 0, buffer, offset, len);
        offset += len;
    }

    private void flush()
    {
        // The callback runs even for an empty frame, and the position is reset either way.
        if (m_flusher != null)
        {
            m_flusher(buffer, startIndex, offset - startIndex);
        }
        Clear();
    }
}
