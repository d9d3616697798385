/*
 * Connects two RcpEx in memory through Link and checks end-to-end behaviour. Messages must arrive
 * whole and in order, and each datagram must carry the conv id and a trailing CRC. Delivery must
 * survive loss, repetition and reordering, after which the sender must fall silent. Datagrams that
 * are too short, 10 bytes long or garbled must be handled. Link's Random uses a fixed seed, so the
 * losses repeat on every run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using KcpSharp;
using Xunit;

public class ReliableTests
{
	/// <summary>
	/// Two RcpEx joined in memory: each one's datagrams wait in a list until Pump hands them to the
	/// other's Input, dropped, repeated or reordered as the test asks.
	/// </summary>
	private class Link
	{
		public RcpEx A, B;
		public List<byte[]> ToA = new List<byte[]>(), ToB = new List<byte[]>();
		public uint Now;
		public Random Random = new Random(7);
		public double Drop, Repeat;
		public bool Shuffle;

		public Link()
		{
			// Only the first len bytes of the array passed to the output callback form the
			// datagram.
			A = new RcpEx(42, (data, len) => ToB.Add(data.Take(len).ToArray()));
			B = new RcpEx(42, (data, len) => ToA.Add(data.Take(len).ToArray()));
			A.Init(new IPEndPoint(IPAddress.Loopback, 1));
			B.Init(new IPEndPoint(IPAddress.Loopback, 2));
		}

		public void Pump()
		{
			// Each round moves the clock by 10 ms before both sides update and exchange frames.
			Now += 10;
			A.Update(Now);
			B.Update(Now);
			Deliver(ToB, B);
			Deliver(ToA, A);
		}

		private void Deliver(List<byte[]> frames, RcpEx to)
		{
			// Takes a copy and clears the list, so the list starts the next round empty.
			List<byte[]> copy = Shuffle ? frames.OrderBy(f => Random.Next()).ToList() : frames.ToList();
			frames.Clear();
			foreach (byte[] frame in copy)
			{
				if (Random.NextDouble() < Drop)
					continue;
				to.Input(frame, 0, frame.Length, null);
				if (Random.NextDouble() < Repeat)
					to.Input(frame, 0, frame.Length, null);
			}
		}

		public List<byte> ReceiveAtB(int total, int rounds)
		{
			List<byte> received = new List<byte>();
			byte[] buffer = new byte[300];
			// Stops once total bytes have arrived, or after the given number of rounds.
			for (int round = 0; round < rounds && received.Count < total; ++round)
			{
				Pump();
				int size;
				while ((size = B.PeekSize()) > 0)
				{
					// Reads at most 300 bytes per Recv, and each read must return exactly the
					// count it asked for.
					int count = B.Recv(new ArraySegment<byte>(buffer, 0, Math.Min(size, buffer.Length)));
					Assert.Equal(Math.Min(size, buffer.Length), count);
					received.AddRange(buffer.Take(count));
				}
			}
			return received;
		}
	}

	private static byte[] Bytes(int length, int seed)
	{
		byte[] data = new byte[length];
		new Random(seed).NextBytes(data);
		return data;
	}

	[Fact]
	public void MessagesArriveWholeInOrderInConvIdAndCrcFramedDatagrams()
	{
		Link link = new Link();
		byte[][] messages = { Bytes(5, 1), Bytes(1200, 2), Bytes(40, 3) };
		foreach (byte[] message in messages)
			Assert.Equal(message.Length, link.A.Send(link.Now, new ArraySegment<byte>(message)));
		Assert.Equal(0, link.B.PeekSize());

		link.A.Update(++link.Now);
		// A single Update sends all three messages in four datagrams, each within the MSS.
		Assert.Equal(4, link.ToB.Count);
		foreach (byte[] frame in link.ToB)
		{
			Assert.True(frame.Length <= ReliableDefines.DATAGRAM_MSS_V4);
			// The first 8 bytes hold the conv id 42, and the last 2 bytes hold the CRC-16 of
			// everything before them.
			Assert.Equal(42UL, BitConverter.ToUInt64(frame, 0));
			Crc16 crc = new Crc16();
			crc.ProcessBytes(frame, 0, frame.Length - 2);
			Assert.Equal(crc.Checksum, BitConverter.ToUInt16(frame, frame.Length - 2));
		}

		// 1245 is 5 + 1200 + 40, the total of the three messages.
		List<byte> received = link.ReceiveAtB(1245, 5);
		Assert.Equal(messages.SelectMany(m => m), received);
	}

	[Fact]
	public void DeliveryHoldsWhenDatagramsAreLostRepeatedAndReordered()
	{
		Link link = new Link { Drop = 0.3, Repeat = 0.2, Shuffle = true };
		List<byte> sent = new List<byte>();
		for (int i = 0; i < 80; ++i)
		{
			// Lengths run from 1 to 1100 bytes, so some messages span several pieces.
			byte[] message = Bytes(1 + (i * 97) % 1100, i);
			sent.AddRange(message);
			link.A.Send(link.Now, new ArraySegment<byte>(message));
		}
		List<byte> received = link.ReceiveAtB(sent.Count, 3000);
		Assert.Equal(sent, received);

		// The last ACKs are lost; the resent pieces are acknowledged again, so A goes quiet.
		link.Drop = 1;
		link.Pump();
		link.Drop = 0;
		for (int round = 0; round < 400; ++round)
			link.Pump();
		// 3000 ms later, no piece is left to resend.
		link.A.Update(link.Now += 3000);
		Assert.Empty(link.ToB);
	}

	[Fact]
	public void TenByteDatagramClosesAndShortOrGarbledOnesAreIgnored()
	{
		Link link = new Link();
		int closed = 0;
		// A 9-byte datagram does not trigger the close callback.
		link.A.Input(new byte[9], 0, 9, () => ++closed);
		Assert.Equal(0, closed);
		// Exactly 10 bytes, read from offset 1, triggers the close callback.
		link.A.Input(new byte[12], 1, 10, () => ++closed);
		Assert.Equal(1, closed);

		// A datagram garbled on the way fails its CRC and is dropped; the intact one is taken.
		link.A.Send(0, new ArraySegment<byte>(new byte[] { 1, 2, 3 }));
		link.A.Update(1);
		byte[] frame = link.ToB[0], garbled = (byte[])frame.Clone();
		// Flips one bit in the last byte before the 2 CRC bytes.
		garbled[frame.Length - 3] ^= 1;
		// A CRC mismatch returns -1 and stores nothing; the intact frame returns 0.
		Assert.Equal(-1, link.B.Input(garbled, 0, garbled.Length, null));
		Assert.Equal(0, link.B.PeekSize());
		Assert.Equal(0, link.B.Input(frame, 0, frame.Length, null));
		Assert.Equal(3, link.B.PeekSize());
	}
}
