/*
 * Checks the small parts of the protocol on their own: the 16-bit CRC, little-endian field
 * encoding, sequence-number arithmetic, the RTO calculator, the ring buffer, how the flusher
 * splits frames, and Swap. Each test builds its own instances and checks exact values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Xunit;

public class PartsTests
{
	[Fact]
	public void Crc16GivesTheArcCheckValueWholeRangedAndByByte()
	{
		byte[] check = Encoding.ASCII.GetBytes("123456789");
		Crc16 crc = new Crc16();
		// The CRC must agree whether it is fed a whole array, a sub-range or single bytes, and
		// Reset must clear it between runs.
		crc.ProcessBytes(check);
		Assert.Equal(0xBB3D, crc.Checksum);

		crc.Reset();
		byte[] padded = Encoding.ASCII.GetBytes("xx123456789x");
		// Offset 2 with a count of 9 selects exactly the nine check bytes inside the padding.
		crc.ProcessBytes(padded, 2, 9);
		Assert.Equal(0xBB3D, crc.Checksum);

		crc.Reset();
		foreach (byte b in check)
			crc.ProcessByte(b);
		Assert.Equal(0xBB3D, crc.Checksum);
	}

	[Fact]
	public void FieldsRoundTripLittleEndian()
	{
		// The fields take 1 + 2 + 4 + 8 = 15 bytes.
		byte[] buffer = new byte[15];
		int index = ReliableDefines.Serialize((byte)0xAB, buffer, 0);
		index = ReliableDefines.Serialize((ushort)0x1234, buffer, index);
		index = ReliableDefines.Serialize(0x89ABCDEFu, buffer, index);
		index = ReliableDefines.Serialize(0x0102030405060708UL, buffer, index);
		Assert.Equal(15, index);
		// Each field is written least significant byte first.
		Assert.Equal(new byte[] { 0xAB, 0x34, 0x12, 0xEF, 0xCD, 0xAB, 0x89, 8, 7, 6, 5, 4, 3, 2, 1 }, buffer);

		byte b = 0; ushort u16 = 0; uint u32 = 0; ulong u64 = 0;
		index = ReliableDefines.Deserialize(ref b, buffer, 0);
		index = ReliableDefines.Deserialize(ref u16, buffer, index);
		index = ReliableDefines.Deserialize(ref u32, buffer, index);
		index = ReliableDefines.Deserialize(ref u64, buffer, index);
		Assert.Equal(15, index);
		Assert.Equal((0xAB, 0x1234, 0x89ABCDEFu, 0x0102030405060708UL), (b, u16, u32, u64));
	}

	[Fact]
	public void SequenceNumbersWrapModulo0xffffffff()
	{
		Assert.Equal(0u, ReliableDefines.CalcNextSequenceNo(0xfffffffe));
		// Numbers wrap modulo 0xffffffff, so 0xfffffffe is the largest value. 0xfffffffe plus 4 is
		// 3, and 2 minus 5 is 0xfffffffc.
		Assert.Equal(3u, ReliableDefines.CalcNextSequenceNo(0xfffffffe, 4));
		Assert.Equal(0xfffffffcu, ReliableDefines.CalcEarliestSequenceNo(2, 5));
		// From 0xfffffffd to 1 takes three steps: to 0xfffffffe, then 0, then 1.
		Assert.Equal(3u, ReliableDefines.CalcDiffSequenceNo(0xfffffffd, 1));
		// An ACK is wanted for an sn at or before the first argument, also across the wrap, and
		// not for one after it.
		Assert.True(ReliableDefines.NeedAckSequenceNo(10, 10, 64));
		Assert.False(ReliableDefines.NeedAckSequenceNo(100, 101, 64));
		Assert.True(ReliableDefines.NeedAckSequenceNo(5, 0xfffffff0, 64));
		Assert.False(ReliableDefines.NeedAckSequenceNo(5, 6, 64));
		Assert.True(ReliableDefines.NeedAckSequenceNo(0xfffffff0, 0xffffffe0, 64));
		Assert.False(ReliableDefines.NeedAckSequenceNo(0xfffffff0, 0xfffffff5, 64));
		Assert.False(ReliableDefines.NeedAckSequenceNo(0xfffffff0, 3, 64));
	}

	[Fact]
	public void RtoFollowsSamplesAndBacksOffToTheCap()
	{
		// Minimum 20, maximum 3000, default 200. NextRto(0) returns the current rto, a previous
		// rto of 200 backs off to 300, and growth stops at the cap.
		ReliableRtoCalc calc = new ReliableRtoCalc(20, 3000, 200);
		Assert.Equal(200u, calc.NextRto(0));
		Assert.Equal(300u, calc.NextRto(200));
		Assert.Equal(3000u, calc.NextRto(2950));
		calc.Update(100);
		Assert.Equal(115u, calc.Rto);

		// Narrowing the bounds to 150 to 500 lifts the current rto from 115 to the new minimum.
		// Raising MinRto to 200 lifts it again.
		calc.SetRtoBound(500, 150);
		Assert.Equal((150u, 500u, 150u), (calc.MinRto, calc.MaxRto, calc.Rto));
		calc.MinRto = 200;
		Assert.Equal(200u, calc.Rto);
	}

	[Fact]
	public void RingBufferKeepsOrderAcrossTheWrapAndReserve()
	{
		ReliableRingBuffer<ReliableDefines.DatagramAck> ring = new ReliableRingBuffer<ReliableDefines.DatagramAck>(3);
		Assert.Throws<ArgumentOutOfRangeException>(() => ring.Top());
		for (uint i = 0; i < 3; ++i)
			ring.Push(new ReliableDefines.DatagramAck { sn = i });
		// A full ring throws rather than overwriting its oldest item.
		Assert.Throws<ArgumentOutOfRangeException>(() => ring.Push(new ReliableDefines.DatagramAck()));
		ring.Pop();
		ring.Pop();
		// After two pops, the new item goes into a freed slot, yet Top and Tail still read in push
		// order.
		ring.Push().sn = 3;
		Assert.Equal((2u, 3u), (ring.Top().sn, ring.Tail().sn));

		// Reserve grows the capacity while keeping the two items in order.
		ring.Reserve(5);
		Assert.Equal((5, 2), (ring.MaxCount, ring.Count));
		ring.Push(new ReliableDefines.DatagramAck { sn = 4 });
		Assert.Equal(new[] { 2u, 3u, 4u }, new[] { ring[0].sn, ring[1].sn, ring[2].sn });
		ring.Clear();
		Assert.True(ring.Empty);
		Assert.Throws<ArgumentOutOfRangeException>(() => ring.Tail());
		Assert.Throws<ArgumentOutOfRangeException>(() => ring.Pop());
	}

	[Fact]
	public void FlusherSplitsCommandsAtTheMssWithTheSameHead()
	{
		List<byte[]> frames = new List<byte[]>();
		byte[] buffer = new byte[64];
		ReliableFlusher flusher = new ReliableFlusher(30, buffer, 4, 60,
			(data, offset, length) => frames.Add(new ArraySegment<byte>(data, offset, length).ToArray()));
		ReliableDefines.DatagramHead head = new ReliableDefines.DatagramHead { ts = 7, una = 1, wnd = 2 };
		flusher.Start(head);
		// The head takes 10 bytes and each ACK command 9, so two ACKs fill 28 of the 30 bytes.
		flusher.Push(head, new ReliableDefines.DatagramAck { sn = 1, ts = 7 });
		flusher.Push(head, new ReliableDefines.DatagramAck { sn = 2, ts = 7 });
		// Nothing is emitted until a frame is full or End is called.
		Assert.Empty(frames);
		Assert.True(flusher.Ensure(10));
		// The 10-byte PSH does not fit in the 2 bytes left, so it goes into a second frame of 20
		// bytes that repeats the same head.
		flusher.Push(head, new ReliableDefines.DatagramSendData { sn = 5, len = 3, data = new byte[] { 1, 2, 3 } });
		flusher.End();

		Assert.Equal(new[] { 28, 20 }, frames.ConvertAll(f => f.Length));
		Assert.Equal(frames[0][..10], frames[1][..10]);
		// A PSH is the command byte, sn 5 in four bytes, length 3 in two bytes, then the payload.
		Assert.Equal(new byte[] { ReliableDefines.DATAGRAM_CMD_PSH, 5, 0, 0, 0, 3, 0, 1, 2, 3 }, frames[1][10..]);
	}

	[Fact]
	public void SwapExchangesValues()
	{
		string a = "a", b = "b";
		Utility.Swap(ref a, ref b);
		Assert.Equal(("b", "a"), (a, b));
	}
}
