/*
 * Splits outgoing bytes into numbered pieces and reassembles incoming pieces in order. The caller
 * moves it along by clock time. Put queues pieces, and Update writes the pending ACKs and the due
 * pieces through a ReliableFlusher. Input reads a peer's frame body: it clears acknowledged pieces
 * from the send window, stores data in the receive window and queues ACKs for the next Update. Get
 * and peekSize read what has arrived in order. The instance is not locked, so all calls are
 * expected on one thread.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Send and receive windows of one reliable stream. Put cuts bytes into numbered pieces, Update
/// writes ACKs and due pieces through the flusher, Input reads the peer's frames, and Get hands
/// the received bytes on in order.
/// </summary>
public class ReliableBuffer
{
    /// <summary>
    /// Sizes all three rings, and is the span NeedAckSequenceNo is given.
    /// </summary>
    private readonly ushort m_maxWindowSize;
    private readonly ushort m_packSize;

    /// <summary>
    /// Pieces in flight, oldest first; slot i holds sequence number Top().sn + i.
    /// </summary>
    private ReliableRingBuffer<ReliableDefines.DatagramSendData> m_sendWindow;
    /// <summary>
    /// Pieces cut by Put while the send window was full; fillSendWindow moves them in, in order.
    /// </summary>
    private Queue<ReliableDefines.DatagramSendData> m_sendWaiting = new Queue<ReliableDefines.DatagramSendData>();
    /// <summary>
    /// Sequence numbers are assigned in Put, so pieces still waiting already have their numbers and
    /// the window stays consecutive.
    /// </summary>
    private uint m_sendNextSn;

    private ReliableRingBuffer<ReliableDefines.DatagramRecvData> m_recvWindow;
    // Sequence number of the receive window's first slot, the next piece Get reads.
    private uint m_recvStartSn;
    /// <summary>
    /// Bytes of the top receive piece already handed out by Get; reset to 0 when that piece is
    /// popped.
    /// </summary>
    private int m_recvReadOffset;

    /// <summary>
    /// ACKs waiting for the next Update, capped at maxWindowSize; when it is full, further ACKs are
    /// dropped and only the una in later heads covers those pieces.
    /// </summary>
    private ReliableRingBuffer<ReliableDefines.DatagramAck> m_ackQueue;
    /// <summary>
    /// Time the first ACK went into an empty queue; the delay is measured from it, not from the
    /// newest ACK.
    /// </summary>
    private uint m_ackQueuedTs;

    private ReliableRtoCalc m_rtoCalc;

    /// <summary>
    /// When true, queued ACKs stay until AckDelayTime ms have passed since m_ackQueuedTs; when
    /// false, every Update that has ACKs sends them.
    /// </summary>
    public bool AckDelay { get; set; }
    public uint AckDelayTime { get; set; }

    public ReliableBuffer(ushort maxWindowSize, ushort packSize)
    {
        m_maxWindowSize = maxWindowSize;
        m_packSize = packSize;
        m_sendWindow = new ReliableRingBuffer<ReliableDefines.DatagramSendData>(maxWindowSize);
        m_recvWindow = new ReliableRingBuffer<ReliableDefines.DatagramRecvData>(maxWindowSize);
        m_ackQueue = new ReliableRingBuffer<ReliableDefines.DatagramAck>(maxWindowSize);
        m_rtoCalc = new ReliableRtoCalc(ReliableDefines.DATAGRAM_RTO_MIN, ReliableDefines.DATAGRAM_RTO_MAX, ReliableDefines.DATAGRAM_RTO_DEFAULT);
    }

    /// <summary>
    /// Cuts the bytes into pieces of at most packSize, due at nowTs. Pieces that do not fit in the
    /// send window wait in order.
    /// </summary>
    public void Put(uint nowTs, byte[] buffer, int offset, int len)
    {
        while (len > 0)
        {
            ReliableDefines.DatagramSendData data = new ReliableDefines.DatagramSendData();
            data.sn = m_sendNextSn;
            // Pieces are at most m_packSize bytes; for example, 10 bytes with packSize 4 give
            // pieces of 4, 4 and 2 on three consecutive sequence numbers. A len of 0 makes no
            // piece and sends nothing.
            data.len = (ushort)Math.Min(len, m_packSize);
            // rto stays 0 and resendts is nowTs, so the first Update at or after nowTs sends the
            // piece and counts it as new.
            data.resendts = nowTs;
            data.data = new byte[data.len];
            Array.Copy(buffer, offset, data.data, 0, data.len);
            m_sendWaiting.Enqueue(data);
            m_sendNextSn = ReliableDefines.CalcNextSequenceNo(m_sendNextSn);
            offset += data.len;
            len -= data.len;
        }
        fillSendWindow();
    }

    /// <summary>
    /// Copies in-order bytes, across pieces, up to len, and returns the count.
    /// </summary>
    public int Get(byte[] buffer, int offset, int len)
    {
        int count = 0;
        // Stops at the first hole, so bytes are never handed out past a missing piece even if
        // later pieces are stored.
        while (count < len && !m_recvWindow.Empty && m_recvWindow.Top().available)
        {
            ReliableDefines.DatagramRecvData data = m_recvWindow.Top();
            // A piece can be read over several calls: with a 4-byte piece, Get of 3 leaves
            // m_recvReadOffset at 3 and peekSize at 1.
            int n = Math.Min(len - count, data.len - m_recvReadOffset);
            Array.Copy(data.data, m_recvReadOffset, buffer, offset + count, n);
            count += n;
            m_recvReadOffset += n;
            if (m_recvReadOffset == data.len)
            {
                m_recvWindow.Pop();
                m_recvStartSn = ReliableDefines.CalcNextSequenceNo(m_recvStartSn);
                m_recvReadOffset = 0;
            }
        }
        return count;
    }

    /// <summary>
    /// Bytes left in the next in-order piece, 0 while it is missing.
    /// </summary>
    public int peekSize()
    {
        if (m_recvWindow.Empty || !m_recvWindow.Top().available)
            return 0;
        // Only the rest of the top piece, not all contiguous bytes, which lets a caller read one
        // message-sized piece at a time.
        return m_recvWindow.Top().len - m_recvReadOffset;
    }

    public void Update(uint now, ReliableFlusher flusher, ushort redundant)
    {
        ReliableDefines.DatagramHead head;
        head.ts = now;
        head.una = recvUna();
        // Advertises the free receive slots.
        head.wnd = (ushort)(m_recvWindow.MaxCount - m_recvWindow.Count);
        // Every frame of this Update carries this same head.
        flusher.Start(head);
        bool pushed = false;

        // `now - m_ackQueuedTs` is unsigned, so the delay still measures correctly when the clock
        // value wraps.
        if (!m_ackQueue.Empty && (!AckDelay || now - m_ackQueuedTs >= AckDelayTime))
        {
            for (; !m_ackQueue.Empty; m_ackQueue.Pop())
                flusher.Push(head, m_ackQueue.Top());
            pushed = true;
        }

        bool firstSent = false;
        for (int index = 0; index < m_sendWindow.Count; ++index)
        {
            ReliableDefines.DatagramSendData data = m_sendWindow[index];
            // The signed cast of the unsigned difference skips pieces not yet due, and stays
            // correct across clock wrap.
            if (data.ack || (int)(now - data.resendts) < 0)
                continue;
            // rto 0 marks a piece never sent; only such pieces allow the redundant copies below.
            if (data.rto == 0)
                firstSent = true;
            else
                ++data.resent;
            // NextRto backs off from the piece's last rto. In the tests, with a default of 200, it
            // gives 200 and then 300, so a piece sent at 0 goes again at 200 and at 500.
            data.rto = m_rtoCalc.NextRto(data.rto);
            data.sentts = now;
            data.resendts = now + data.rto;
            flusher.Push(head, data);
            pushed = true;
        }

        // Redundant copies of pieces already in flight ride along with a new piece, in the room
        // left in the current frame; their timers stay as they are.
        for (int index = 0; firstSent && redundant > 0 && index < m_sendWindow.Count; ++index)
        {
            ReliableDefines.DatagramSendData data = m_sendWindow[index];
            // Skips pieces already written at this `now`, including the ones just sent, so no
            // piece appears twice in one pass.
            if (data.ack || data.sentts == now)
                continue;
            // Stops at the first piece that will not fit in the frame's remaining room, so
            // redundancy never opens an extra frame.
            if (!flusher.Ensure(ReliableDefines.DATAGRAM_CMD_SIZEOF + ReliableDefines.DATAGRAM_DATA_HEAD_SIZEOF + data.len))
                break;
            flusher.Push(head, data);
            --redundant;
        }

        // An Update with nothing to write sends nothing, not even a bare head.
        if (pushed)
            flusher.End();
    }

    /// <summary>
    /// Reads one frame body: head, then ACK and PSH commands until the data ends or a command is
    /// cut short.
    /// </summary>
    public void Input(uint now, byte[] buffer, int offset, int len)
    {
        if (len < ReliableDefines.DATAGRAM_HEAD_SIZEOF)
            return;
        int end = offset + len;
        ReliableDefines.DatagramHead head = new ReliableDefines.DatagramHead();
        offset = ReliableDefines.Deserialize(ref head.ts, buffer, offset);
        offset = ReliableDefines.Deserialize(ref head.una, buffer, offset);
        offset = ReliableDefines.Deserialize(ref head.wnd, buffer, offset);

        // The una in the head acknowledges every piece before it, which lets the window clear even
        // when individual ACKs were lost.
        if (!m_sendWindow.Empty)
        {
            // A una behind the window's first piece is stale and drops nothing.
            uint acked = ReliableDefines.CalcDiffSequenceNo(m_sendWindow.Top().sn, head.una);
            // For example, with a top sn of 0, a Count of 3 and a una of 3, acked is 3 and the
            // whole window is popped.
            if (acked <= m_sendWindow.Count)
                for (uint index = 0; index < acked; ++index)
                    m_sendWindow.Pop();
        }

        while (offset < end)
        {
            byte cmd = 0;
            offset = ReliableDefines.Deserialize(ref cmd, buffer, offset);
            // Each command is taken only if all of its fixed part lies within the data; a cut
            // command ends parsing, and commands before it stay applied.
            if (cmd == ReliableDefines.DATAGRAM_CMD_ACK && offset + ReliableDefines.DATAGRAM_ACK_SIZEOF <= end)
            {
                ReliableDefines.DatagramAck ack = new ReliableDefines.DatagramAck();
                offset = ReliableDefines.Deserialize(ref ack.sn, buffer, offset);
                offset = ReliableDefines.Deserialize(ref ack.ts, buffer, offset);
                inputAck(now, ack);
            }
            else if (cmd == ReliableDefines.DATAGRAM_CMD_PSH && offset + ReliableDefines.DATAGRAM_DATA_HEAD_SIZEOF <= end)
            {
                uint sn = 0;
                ushort dataLen = 0;
                offset = ReliableDefines.Deserialize(ref sn, buffer, offset);
                offset = ReliableDefines.Deserialize(ref dataLen, buffer, offset);
                // A PSH whose payload runs past the end is dropped without being stored or ACKed.
                if (offset + dataLen > end)
                    break;
                inputData(now, head, sn, buffer, offset, dataLen);
                offset += dataLen;
            }
            else
                break;
        }

        // Only a prefix of ACKed pieces can leave; an ACKed piece behind an unacknowledged one
        // waits until the front piece is acknowledged.
        while (!m_sendWindow.Empty && m_sendWindow.Top().ack)
            m_sendWindow.Pop();
        // Pieces freed by this frame let waiting pieces into the window; they go out at the next
        // Update.
        fillSendWindow();
    }

    private void inputAck(uint now, ReliableDefines.DatagramAck ack)
    {
        // ack.ts echoes the head ts of the frame that carried the piece, so now - ack.ts is one
        // round trip. In the tests, a 20 ms sample brings the rto to 25. The sample is taken even
        // when the piece is already gone.
        m_rtoCalc.Update(now - ack.ts);
        if (m_sendWindow.Empty)
            return;
        // A stale or out-of-range sn gives a difference of Count or more, which is ignored.
        uint index = ReliableDefines.CalcDiffSequenceNo(m_sendWindow.Top().sn, ack.sn);
        if (index < m_sendWindow.Count)
            m_sendWindow[(int)index].ack = true;
    }

    private void inputData(uint now, ReliableDefines.DatagramHead head, uint sn, byte[] buffer, int offset, ushort len)
    {
        // Slot index relative to the next unread sn; a piece behind it wraps to a large index and
        // is not stored.
        uint index = ReliableDefines.CalcDiffSequenceNo(m_recvStartSn, sn);
        if (index < m_recvWindow.MaxCount)
        {
            // Fills the gap up to the piece with empty slots marked unavailable, so later pieces
            // keep their positions.
            while (m_recvWindow.Count <= index)
                m_recvWindow.Push().available = false;
            ReliableDefines.DatagramRecvData data = m_recvWindow[(int)index];
            // A repeated piece does not overwrite the stored copy.
            if (!data.available)
            {
                data.sn = sn;
                data.len = len;
                // Slot objects can keep an older buffer; it is reused when long enough, and
                // data.len records the real length.
                if (data.data == null || data.data.Length < len)
                    data.data = new byte[len];
                Array.Copy(buffer, offset, data.data, 0, len);
                data.available = true;
            }
        }
        // The last sequence number the receive window can hold.
        uint lastSn = ReliableDefines.CalcNextSequenceNo(m_recvStartSn, (uint)m_recvWindow.MaxCount - 1);
        // In the tests this is true for an sn at or before lastSn and false for one after it.
        // Pieces already read are therefore ACKed again when resent, while pieces beyond the
        // window get no ACK.
        if (ReliableDefines.NeedAckSequenceNo(lastSn, sn, m_maxWindowSize) && !m_ackQueue.Full)
        {
            if (m_ackQueue.Empty)
                m_ackQueuedTs = now;
            ReliableDefines.DatagramAck ack = m_ackQueue.Push();
            ack.sn = sn;
            ack.ts = head.ts;
        }
    }

    /// <summary>
    /// First sequence number not yet received.
    /// </summary>
    private uint recvUna()
    {
        // Counts the available slots at the front; for example, with a start sn of 5 and slots
        // available, available, missing, una is 7.
        int index = 0;
        while (index < m_recvWindow.Count && m_recvWindow[index].available)
            ++index;
        return ReliableDefines.CalcNextSequenceNo(m_recvStartSn, (uint)index);
    }

    private void fillSendWindow()
    {
        while (m_sendWaiting.Count > 0 && !m_sendWindow.Full)
            m_sendWindow.Push(m_sendWaiting.Dequeue());
    }
}
