/*
 * Wraps a ReliableBuffer in datagram framing: each outgoing frame carries an 8-byte conversation
 * id in front and, with checksums on, a 2-byte CRC16 behind. Send only queues data. Update, driven
 * with the current time, moves queued data into the buffer and lets it flush frames through a
 * ReliableFlusher, whose handler adds the id and CRC and calls the output callback. Input checks
 * the CRC of an arriving datagram and hands its body to the buffer, and Recv reads delivered data
 * back out. Init must run before Update, Input, Recv or PeekSize, since it creates the buffer and
 * flusher they use.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace KcpSharp
{
    public class RcpEx
    {
        /// <summary>
        /// Defaults are a window of 64 and a redundancy of 2, the count passed to each
        /// ReliableBuffer.Update.
        /// </summary>
        public struct Configure
        {
            public ushort maxWindowSize;
            public ushort redundant;
            public static Configure ModeDefault()
            {
                return new Configure()
                {
                    maxWindowSize = 64,
                    redundant = 2,
                };
            }
        }
        private ushort m_maxWindowSize;
        private ReliableBuffer m_buffer;
        private ReliableFlusher m_flusher;
        private Crc16 m_inputCrc16 = new Crc16();
        private Crc16 m_outputCrc16 = new Crc16();
        public ulong m_convId;
        private bool m_enableChecksum;
        private ushort m_redundant;
        private bool m_enableDelayAck;
        private uint m_delayAckTime;
        private uint current;
        private Action<byte[], int> output;
        private struct PutCmd
        {
            public uint nowTs;
            public ArraySegment<byte> data;
        }
        /// <summary>
        /// Send pushes here and Update empties the queue, so data reach the buffer only during
        /// Update.
        /// </summary>
        private SwitchQueue<PutCmd> m_atomDataCache = new SwitchQueue<PutCmd>();

        /// <summary>
        /// Checksums are always on here; window and redundancy come from ModeDefault.
        /// </summary>
        public RcpEx(ulong conv, Action<byte[], int> output_)
        {
            Configure config = Configure.ModeDefault();
            this.m_maxWindowSize = config.maxWindowSize;
            m_enableChecksum = true;
            m_redundant = config.redundant;
            m_convId = conv;
            output = output_;
        }

        public void Init(EndPoint remoteEndpoint)
        {
            _MakeReliableBuffer(remoteEndpoint);
        }

        private void _MakeReliableBuffer(EndPoint remoteEndpoint)
        {
            // An IPv4 remote picks the V4 sizes and any other family the V6 ones; for IPv4 that is
            // mss 548, pack 521 and buffersize 538.
            var mss = (remoteEndpoint.AddressFamily == AddressFamily.InterNetwork) ? ReliableDefines.DATAGRAM_MSS_V4 : ReliableDefines.DATAGRAM_MSS_V6;
            var pack = (remoteEndpoint.AddressFamily == AddressFamily.InterNetwork) ? ReliableDefines.DATAGRAM_PACK_SIZE_V4 : ReliableDefines.DATAGRAM_PACK_SIZE_V6;
            var buffersize = (remoteEndpoint.AddressFamily == AddressFamily.InterNetwork) ? ReliableDefines.DATAGRAM_BUFFER_SIZE_V4 : ReliableDefines.DATAGRAM_BUFFER_SIZE_V6;
            m_buffer = new ReliableBuffer(m_maxWindowSize, pack);
            m_buffer.AckDelay = m_enableDelayAck;
            m_buffer.AckDelayTime = m_delayAckTime;
            byte[] flushBuffer = new byte[mss];
            // The flusher writes after the first 8 bytes, left for the conv id, and starts a new
            // frame once one would pass buffersize bytes, so an IPv4 frame is at most 8 + 538 + 2
            // = 548 bytes, the whole flushBuffer.
            m_flusher = new ReliableFlusher(buffersize, flushBuffer, ReliableDefines.DATAGRAM_CONV_SIZEOF, mss - ReliableDefines.DATAGAM_CRC_SIZEOF,
                (byte[] buffer, int startIndex, int length) =>
                {
                    // startIndex is the 8-byte conv prefix the flusher skipped, so the CRC lands
                    // right after the body.
                    int outputOffset = startIndex + length;
                    ReliableDefines.Serialize(m_convId, buffer, 0);
                    if (m_enableChecksum)
                    {
                        m_outputCrc16.Reset();
                        // The CRC covers the conv id and the body, the same span Input checks.
                        m_outputCrc16.ProcessBytes(buffer, 0, startIndex + length);
                        ReliableDefines.Serialize(m_outputCrc16.Checksum, buffer, outputOffset);
                        outputOffset += ReliableDefines.DATAGAM_CRC_SIZEOF;
                    }
                    if (output != null)
                        output(buffer, outputOffset);
                });
        }
        /// <summary>
        /// Returns data.Count at once; the queue holds the segment by reference until Update, so
        /// the caller's array must stay unchanged until then.
        /// </summary>
        public int Send(UInt32 nowTs, ArraySegment<byte> data)
        {
            PutCmd cmd;
            cmd.nowTs = nowTs;
            cmd.data = data;
            m_atomDataCache.Push(cmd);
            return data.Count;
        }
        public int Recv(ArraySegment<byte> data)
        {
            return m_buffer.Get(data.Array, data.Offset, data.Count);
        }
        public void Update(uint current_)
        {
            current = current_;
            m_atomDataCache.Switch();
            while (!m_atomDataCache.Empty())
            {
                PutCmd cmd = m_atomDataCache.Pop();
                // Each command keeps the timestamp it was sent with, not the one given to Update.
                m_buffer.Put(cmd.nowTs, cmd.data.Array, cmd.data.Offset, cmd.data.Count);
            }
            // Runs after the queue is emptied so data queued since the last tick can go out in
            // this flush.
            m_buffer.Update(current_, m_flusher, m_redundant);
        }
        // 当你收到一个底层下收到一个数据包时
        // 你应当调用 Input 将对应的数据包传递给 kcp:
        public int Input(byte[] data, int offset, int datalen, Action onClose)
        {
            // Body length without the 8-byte conv id and 2-byte CRC; a 60-byte datagram gives 50.
            int size = datalen - ReliableDefines.DATAGRAM_CONV_SIZEOF - ReliableDefines.DATAGAM_CRC_SIZEOF;
            if (size > 0)
            {
                if (m_enableChecksum)
                {
                    // A datagram whose CRC doesn't match its conv id and body is dropped.
                    ushort checksum = 0;
                    // The CRC is read little-endian from the last two bytes and compared with a
                    // CRC over everything before them.
                    ReliableDefines.Deserialize(ref checksum, data, offset + datalen - ReliableDefines.DATAGAM_CRC_SIZEOF);
                    m_inputCrc16.Reset();
                    m_inputCrc16.ProcessBytes(data, offset, datalen - ReliableDefines.DATAGAM_CRC_SIZEOF);
                    if (m_inputCrc16.Checksum != checksum)
                        return -1;
                }
                // current is the time from the last Update, not the moment this datagram arrived.
                m_buffer.Input(current, data, offset + ReliableDefines.DATAGRAM_CONV_SIZEOF, size);
            }
            else if (size == 0)
            {
                // A datagram of exactly 10 bytes, conv id and CRC with no body, is taken as a
                // close signal.
                if(onClose!=null)
                    onClose();
            }
            // Anything shorter than 10 bytes is ignored; only a CRC mismatch returns -1.
            return 0;
        }
        public uint Check(uint current_)
        {
            // Returns its argument unchanged.
            return current_;
        }
        public int PeekSize()
        {
            return m_buffer.peekSize();
        }
    }
    
}
