/*
 * Base for a UDP endpoint that binds one IPv4 datagram socket and passes packets through filters
 * that a caller adds. Create opens and binds the socket, then hands over to the subclass through
 * OnCreate. Close marks the socket closed, lets OnDestroy release it and drops the reference,
 * after which Create may bind again. Send passes the caller's bytes through Utils.CloneSegment,
 * runs the send filters, queues the result with its destination and calls OnPacketQueued so the
 * subclass can write the queue out. A subclass reports each received datagram through
 * OnReceiveCompleted, which runs the receive filters and raises EventPacketReceived.
 */
using System;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

namespace KcpSharp
{
    public abstract class DgramSocket : IDisposable
    {
        /// <summary>
        /// Size of mReceiveBuffer, so a single received datagram is read into at most 2000 bytes.
        /// </summary>
        public const int kMaxPacketSize = 2000;

        /// <summary>
        /// A filtered payload paired with the address it goes to; this is the element type of
        /// mSendQueue.
        /// </summary>
        protected struct OutgoingPacket
        {
            public EndPoint remote;
            public ArraySegment<byte> segment;

            public OutgoingPacket(EndPoint remote_, ArraySegment<byte> segment_)
            {
                remote = remote_;
                segment = segment_;
            }
        }
        /// <summary>
        /// A filter takes one segment and returns the segment to use next, which may be the same
        /// one changed in place or a new one.
        /// </summary>
        public delegate ArraySegment<byte> BlockSingleHandler(ArraySegment<byte> seg);
        public delegate void PacketReceivedHandler(DgramSocket sender, EndPoint remote, ArraySegment<byte> seg);
        public delegate KcpArray<ArraySegment<byte>> StreamFilterHandler(KcpArray<ArraySegment<byte>> seg);
        public event PacketReceivedHandler EventPacketReceived;

        /// <summary>
        /// Per-socket counters, raised with Interlocked by the subclass; the static pair below sums
        /// over every instance.
        /// </summary>
        protected long mPacketSentNum = 0;
        protected long mPacketRcvdNum = 0;

        protected static long mTotalPacketSentNum = 0;
        protected static long mTotalPacketRcvdNum = 0;

        protected Socket mSocket;
        /// <summary>
        /// Set by Close before the socket is released; volatile because a receive callback in the
        /// subclass reads Closed on another thread.
        /// </summary>
        protected volatile bool mSocketClosed;

        protected SwitchQueue<OutgoingPacket> mSendQueue = new SwitchQueue<OutgoingPacket>();
        protected byte[] mReceiveBuffer = new byte[kMaxPacketSize];
        protected EndPoint mReceiveEndpoint = new IPEndPoint(IPAddress.Any, 0);

        protected KcpArray<BlockSingleHandler> mRecvSingleFilters = new KcpArray<BlockSingleHandler>();
        protected KcpArray<BlockSingleHandler> mSendSingleFilters = new KcpArray<BlockSingleHandler>();

        public bool Binded { get { return mSocket != null; } }
        public bool Closed { get { return mSocket == null || mSocketClosed; } }
        public long PacketSentNum { get { return mPacketSentNum; } }
        public long PacketRcvdNum { get { return mPacketRcvdNum; } }
        public static long TotalPacketSentNum { get { return mTotalPacketSentNum; } }
        public static long TotalPacketRcvdNum { get { return mTotalPacketRcvdNum; } }

        /// <summary>
        /// Port 0 leaves the choice of a free port to the operating system.
        /// </summary>
        public DgramSocket() : this(0) { }
        public DgramSocket(int port)
        {
            Create(port);
        }
        #region filter function
        /// <summary>
        /// XORs every byte in place with the same constant and returns the same segment, so running
        /// it twice over the bytes restores them.
        /// </summary>
        public static ArraySegment<byte> doXorFilter(ArraySegment<byte> seg)
        {
            for (var i = 0; i < seg.Count; i++)
            {
                seg.Array[seg.Offset + i] ^= 55;
            }
            return seg;
        }
        /// <summary>
        /// Inserts a new one-byte segment holding 0x20 at the front of the list and returns the
        /// same list.
        /// </summary>
        public static KcpArray<ArraySegment<byte>> DoPackFilter(KcpArray<ArraySegment<byte>> segs)
        {
            var pre = new ArraySegment<byte>(new byte[] { 0x20 });
            segs.InsertAt(pre, 0);
            return segs;
        }
        /// <summary>
        /// Returns a view that skips the first byte without copying; a zero-length segment gives a
        /// count of -1, which the ArraySegment constructor rejects with an exception.
        /// </summary>
        public static ArraySegment<byte> UnPackFilter(ArraySegment<byte> seg)
        {
            return new ArraySegment<byte>(seg.Array, seg.Offset + 1, seg.Count - 1);
        }
        #endregion
        public void Create(int port)
        {
            if (Binded)
                throw new Exception("allready create");
            Create(new System.Net.IPEndPoint(IPAddress.Any, port));
        }
        /// <summary>
        /// Throws if a socket is already held; on any failure during setup, Close releases the
        /// half-made socket and the exception is passed on, leaving the object unbound.
        /// </summary>
        public void Create(System.Net.IPEndPoint endpoint)
        {
            if (Binded)
                throw new Exception("allready create");
            try
            {
                mSocketClosed = false;
                mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                mSocket.Bind(endpoint);
                // Both kernel buffers are asked for 0x40000 bytes (256 KiB), and a blocking send
                // gives up after 1000 ms.
                mSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, 0x40000);
                mSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendBuffer, 0x40000);
                mSocket.SendTimeout = 1000;
                // OnCreate runs last, after the bind, so a subclass starts work on a ready socket;
                // if it throws, the catch below closes the socket.
                OnCreate();
            }
            catch(Exception ex)
            {
                Close();
                throw ex;
            }
        }
        protected abstract void OnCreate();
        protected abstract void OnDestroy();
        protected abstract void OnPacketQueued();

        /// <summary>
        /// Filters run in the order they were added, each getting the previous one's output.
        /// </summary>
        public void AddRecvFilter(BlockSingleHandler filter)
        {
            mRecvSingleFilters.Add(filter);
        }
        public void AddSendFilter(BlockSingleHandler filter)
        {
            mSendSingleFilters.Add(filter);
        }
        /// <summary>
        /// IPAddress.Parse throws on a string that isn't an IP address, before anything is queued.
        /// </summary>
        public void Send(string ip, int port, ArraySegment<byte> seg)
        {
            Send(new System.Net.IPEndPoint(System.Net.IPAddress.Parse(ip), port), seg);
        }
        public void Send(EndPoint remote, ArraySegment<byte> prefix, ArraySegment<byte> seg)
        {
            // When closed, the packet is dropped without an error.
            if (Closed)
                return;
            seg = Utils.CloneSegment(prefix, seg);
            seg = DoSendFilters(seg);
            mSendQueue.Push(new OutgoingPacket(remote, seg));
            // The async subclass writes the queue out on the calling thread from here.
            OnPacketQueued();
        }
        public void Send(EndPoint remote, ArraySegment<byte> seg)
        {
            if (Closed)
                return;
            // The filters run on a copy, so an in-place filter leaves the caller's array as it was.
            seg = DoSendFilters(Utils.CloneSegment(seg));
            mSendQueue.Push(new OutgoingPacket(remote, seg));
            OnPacketQueued();
        }
        public void Close()
        {
            // Logs on every call, even when the socket is already closed.
            UnityEngine.Debug.Log("Socket closed.");
            if (Closed)
                return;
            // The flag is set before OnDestroy so a callback fired by closing the socket already
            // sees Closed as true; the reference is cleared only after OnDestroy has used it.
            mSocketClosed = true;
            OnDestroy();
            mSocket = null;
        }

        /// <summary>
        /// When no receive filter returns a new array, handlers get a segment pointing into
        /// mReceiveBuffer, which the next receive overwrites.
        /// </summary>
        protected void OnReceiveCompleted(EndPoint remote, ArraySegment<byte> seg)
        {
            seg = DoRecvFilters(seg);
            if (EventPacketReceived != null)
                EventPacketReceived(this, remote, seg);
        }
        /// <summary>
        /// With no filters, the segment comes back unchanged.
        /// </summary>
        protected ArraySegment<byte> DoSendFilters(ArraySegment<byte> seg)
        {
            if (mSendSingleFilters != null && mSendSingleFilters.Length > 0)
            {
                foreach (var filter in mSendSingleFilters)
                {
                    seg = filter(seg);
                }
            }
            return seg;
        }
        protected ArraySegment<byte> DoRecvFilters(ArraySegment<byte> seg)
        {
            if (mRecvSingleFilters != null && mRecvSingleFilters.Length > 0)
            {
                foreach (var filter in mRecvSingleFilters)
                {
                    seg = filter(seg);
                }
            }
            return seg;
        }

        #region IDisposable Support
        protected bool disposedValue = false; // 要检测冗余调用

        /// <summary>
        /// disposing true closes the socket once; later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Close();
                }
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
