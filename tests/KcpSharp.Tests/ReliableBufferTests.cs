/*
 * Drives ReliableBuffer directly, without sockets. A flusher records every frame it writes, and
 * the tests pass frames between buffers by hand at chosen clock values. This checks resend timing,
 * rto back-off, redundant copies, una clearing, cut frames and delayed ACKs by the exact frame
 * lengths.
 */
using System;
using System.Collections.Generic;
using Xunit;

public class ReliableBufferTests
{
	private readonly List<byte[]> m_frames = new List<byte[]>();
	private readonly ReliableFlusher m_flusher;

	public ReliableBufferTests()
	{
		// No space is reserved before the head, so each recorded length is 10 bytes of head plus
		// the commands.
		m_flusher = new ReliableFlusher(ReliableDefines.DATAGRAM_BUFFER_SIZE_V4, new byte[ReliableDefines.DATAGRAM_MSS_V4], 0, ReliableDefines.DATAGRAM_BUFFER_SIZE_V4,
			(data, offset, length) => m_frames.Add(new ArraySegment<byte>(data, offset, length).ToArray()));
	}

	/// <summary>
	/// Clears the frames of earlier calls, so the result lists only what this Update wrote.
	/// </summary>
	private List<int> UpdateAt(ReliableBuffer buffer, uint now, ushort redundant = 0)
	{
		m_frames.Clear();
		buffer.Update(now, m_flusher, redundant);
		return m_frames.ConvertAll(f => f.Length);
	}

	[Fact]
	public void SenderResendsOnTheRtoWithBackOffAndAddsRedundantCopiesToNewPieces()
	{
		ReliableBuffer sender = new ReliableBuffer(64, ReliableDefines.DATAGRAM_PACK_SIZE_V4);
		sender.Put(0, new byte[] { 1, 2, 3, 4 }, 0, 4);
		// 21 = 10 head + 1 command byte + 6 bytes of sn and length + 4 data bytes.
		Assert.Equal(new[] { 21 }, UpdateAt(sender, 0));
		Assert.Empty(UpdateAt(sender, 199));
		Assert.Equal(new[] { 21 }, UpdateAt(sender, 200));
		Assert.Empty(UpdateAt(sender, 499));
		Assert.Equal(new[] { 21 }, UpdateAt(sender, 500));

		sender.Put(510, new byte[] { 5, 6, 7, 8 }, 0, 4);
		// The new piece plus one redundant copy of piece 0 adds 11 bytes, giving 32; there is no
		// third piece to copy.
		Assert.Equal(new[] { 32 }, UpdateAt(sender, 510, 2));
		// Piece 1 is due again at 510 + 200. No new piece goes with it, so no redundant copy is
		// added, and this frame carries piece 1 alone.
		Assert.Equal(new[] { 21 }, UpdateAt(sender, 710, 2));

		ReliableBuffer receiver = new ReliableBuffer(64, ReliableDefines.DATAGRAM_PACK_SIZE_V4);
		receiver.Input(720, m_frames[0], 0, m_frames[0].Length);
		Assert.Equal(0, receiver.peekSize());
		// The receiver holds piece 1 but not piece 0, so nothing is readable, yet it still sends
		// one 19-byte ACK frame.
		Assert.Equal(new[] { 19 }, UpdateAt(receiver, 720));
		// The ACK's round trip of 20 ms brings the rto down to 25 for pieces sent from now on.
		sender.Input(730, m_frames[0], 0, m_frames[0].Length);
		sender.Put(900, new byte[] { 9 }, 0, 1);
		// Piece 2 is sent together with a resend of piece 0.
		Assert.Equal(new[] { 29 }, UpdateAt(sender, 900));
		receiver.Input(910, m_frames[0], 0, m_frames[0].Length);
		Assert.Empty(UpdateAt(sender, 924));
		// Piece 2 was sent at 900 with the rto of 25, so it is due at 925; 18 bytes is a head plus
		// a 1-byte piece.
		Assert.Equal(new[] { 18 }, UpdateAt(sender, 925));

		byte[] read = new byte[9];
		// Pieces 0, 1 and 2 are now all stored, so a single Get spans them.
		Assert.Equal(9, receiver.Get(read, 0, 9));
		Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 }, read);

		// With the ACKs lost, the una of a later head alone clears the send window.
		byte[] head = new byte[ReliableDefines.DATAGRAM_HEAD_SIZEOF];
		// Writes una 3 just after the 4-byte ts; ts and wnd stay 0.
		ReliableDefines.Serialize(3u, head, 4);
		sender.Input(940, head, 0, head.Length);
		// With the window empty, nothing is resent even far past any rto.
		Assert.Empty(UpdateAt(sender, 5000));
	}

	[Fact]
	public void ReceiverTakesWholeCommandsOnlyAndHoldsAcksForTheDelay()
	{
		ReliableBuffer sender = new ReliableBuffer(64, ReliableDefines.DATAGRAM_PACK_SIZE_V4);
		sender.Put(0, new byte[] { 1, 2, 3, 4 }, 0, 4);
		UpdateAt(sender, 0);
		byte[] frame = m_frames[0];

		ReliableBuffer receiver = new ReliableBuffer(64, ReliableDefines.DATAGRAM_PACK_SIZE_V4);
		receiver.AckDelay = true;
		receiver.AckDelayTime = 20;
		// Data shorter than a head is ignored.
		receiver.Input(100, frame, 0, ReliableDefines.DATAGRAM_HEAD_SIZEOF - 1);
		// The PSH is cut one byte short, so nothing is stored and no ACK is queued.
		receiver.Input(100, frame, 0, frame.Length - 1);
		Assert.Equal(0, receiver.peekSize());
		Assert.Empty(UpdateAt(receiver, 100));

		receiver.Input(100, frame, 0, frame.Length);
		Assert.Equal(4, receiver.peekSize());
		// The ACK queued at 100 is held until 20 ms have passed.
		Assert.Empty(UpdateAt(receiver, 119));
		Assert.Equal(new[] { 19 }, UpdateAt(receiver, 120));

		byte[] read = new byte[4];
		// A partial read leaves 1 byte of the piece for the next Get.
		Assert.Equal(3, receiver.Get(read, 0, 3));
		Assert.Equal(1, receiver.peekSize());
		Assert.Equal(1, receiver.Get(read, 3, 4));
		Assert.Equal(new byte[] { 1, 2, 3, 4 }, read);
		Assert.Equal(0, receiver.peekSize());
	}
}
