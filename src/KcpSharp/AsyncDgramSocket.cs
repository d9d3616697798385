using System;
using System.Net.Sockets;
using UnityEngine;
using System.Threading;

namespace KcpSharp
{
    public class AsyncDgramSocket : DgramSocket
    {
        protected long mSending = 0;
        public AsyncDgramSocket()
        {
        }
        public AsyncDgramSocket(int port) : base(port)
        {
        }
        protected override void OnCreate()
        {
            StartReceive();
        }
        protected override void OnDestroy()
        {
            mSocket.Close();
        }
        protected override void OnPacketQueued()
        {
            StartSend();
        }

        private bool LockSend()
        {
            return Interlocked.CompareExchange(ref mSending, 1, 0) == 0;
        }
        private bool UnlockSend()
        {
            return Interlocked.CompareExchange(ref mSending, 0, 1) == 1;
        }

        /// <summary>
        /// Runs on the thread that queued the packet, with blocking SendTo bounded by the 1000 ms
        /// SendTimeout set in Create.
        /// </summary>
        private void StartSend()
        {
            if (Closed)
                return;
            if (mSendQueue.Empty())
                mSendQueue.Switch();
            while (!mSendQueue.Empty())
            {
                OutgoingPacket op = mSendQueue.Pop();
                // Send already ran the send filters on the queued packet.
                ArraySegment<byte> seg = op.segment;
                try
                {
                    mSocket.SendTo(seg.Array, seg.Offset, seg.Count, SocketFlags.None, op.remote);
                    Interlocked.Increment(ref mPacketSentNum);
                    Interlocked.Increment(ref mTotalPacketSentNum);
                }
                catch (Exception ex)
                {
                    // A failed send is logged and dropped, and the loop goes on with the remaining
                    // packets.
                    Debug.LogWarningFormat("udp async warning:{0}.", ex.Message);
                }
            }
        }
        private void StartReceive()
        {
            if (Closed)
                return;
            // Only one receive is pending at a time, always into the shared mReceiveBuffer.
            mSocket.BeginReceiveFrom(mReceiveBuffer, 0, mReceiveBuffer.Length, SocketFlags.None, ref mReceiveEndpoint, new AsyncCallback(OnReceiveCompleted), mSocket);
        }
        private void OnReceiveCompleted(IAsyncResult ir)
        {
            // An exception in this block, such as a failed receive or one thrown by a handler, is
            // logged, and the catch starts the next receive.
            try
            {
                // After Close, mSocket may be null, and after Close and Create it is another socket,
                // so the callback returns without ending the receive or starting a new one.
                if (Closed || ir.AsyncState != mSocket)
                    return;
                int size = mSocket.EndReceiveFrom(ir, ref mReceiveEndpoint);
                if (size > 0)
                {
                    Interlocked.Increment(ref mPacketRcvdNum);
                    Interlocked.Increment(ref mTotalPacketRcvdNum);
                    // The segment points into mReceiveBuffer, which the next receive overwrites.
                    // Handlers run on this callback thread and must copy whatever they keep.
                    OnReceiveCompleted(mReceiveEndpoint, new ArraySegment<byte>(mReceiveBuffer, 0, size));
                }
                // Restarted only after the handlers return, so the buffer stays intact while they
                // run.
                StartReceive();
            }
            catch (Exception ex)
            {
                Debug.LogErrorFormat("udp recv done,{0}", ex.Message);
                StartReceive();
            }
        }
    }
}
