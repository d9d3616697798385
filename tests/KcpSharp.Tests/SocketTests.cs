/*
 * Exercises AsyncDgramSocket over loopback on ports taken from EchoEndpoint.FreePort. It checks
 * the XOR filters, the packet counters, recovery after a throwing handler, the pack and unpack
 * filters, closing, and two RcpEx running through EchoEndpoint. Datagrams land in a
 * BlockingCollection and are awaited with a timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using KcpSharp;
using Xunit;

public class SocketTests
{
	private static BlockingCollection<byte[]> Listen(DgramSocket socket)
	{
		BlockingCollection<byte[]> received = new BlockingCollection<byte[]>();
		// Copies each segment, so the collection holds its own bytes.
		socket.EventPacketReceived += (sender, remote, seg) => received.Add(seg.ToArray());
		return received;
	}

	private static byte[] Next(BlockingCollection<byte[]> received)
	{
		// Fails the test if nothing arrives within 5000 ms.
		Assert.True(received.TryTake(out byte[] datagram, 5000));
		return datagram;
	}

	[Fact]
	public void XorFilteredDatagramsArriveAsSentAndAreCounted()
	{
		int portB = EchoEndpoint.FreePort();
		using (AsyncDgramSocket a = new AsyncDgramSocket(EchoEndpoint.FreePort()))
		using (AsyncDgramSocket b = new AsyncDgramSocket(portB))
		{
			foreach (DgramSocket socket in new DgramSocket[] { a, b })
			{
				socket.AddSendFilter(DgramSocket.doXorFilter);
				socket.AddRecvFilter(DgramSocket.doXorFilter);
			}
			BlockingCollection<byte[]> received = Listen(b);
			// The totals are static and shared by every socket, so the checks below allow them to
			// have grown by more than 2.
			long totalSent = DgramSocket.TotalPacketSentNum, totalRcvd = DgramSocket.TotalPacketRcvdNum;

			byte[] data = Encoding.ASCII.GetBytes("--hello");
			// Sends the 5 bytes at offset 2; the next checks show that the caller's array is left
			// unchanged by the filter.
			a.Send("127.0.0.1", portB, new ArraySegment<byte>(data, 2, 5));
			Assert.Equal("hello", Encoding.ASCII.GetString(Next(received)));
			Assert.Equal("--hello", Encoding.ASCII.GetString(data));
			a.Send(new IPEndPoint(IPAddress.Loopback, portB), new ArraySegment<byte>(Encoding.ASCII.GetBytes("world")));
			Assert.Equal("world", Encoding.ASCII.GetString(Next(received)));

			Assert.Equal((2, 0, 0, 2), (a.PacketSentNum, a.PacketRcvdNum, b.PacketSentNum, b.PacketRcvdNum));
			Assert.True(DgramSocket.TotalPacketSentNum >= totalSent + 2);
			Assert.True(DgramSocket.TotalPacketRcvdNum >= totalRcvd + 2);

			// A handler that throws is logged, and the next datagram is still received.
			b.EventPacketReceived += (sender, remote, seg) => throw new InvalidOperationException();
			a.Send(new IPEndPoint(IPAddress.Loopback, portB), new ArraySegment<byte>(new byte[] { 1 }));
			Assert.Equal(new byte[] { 1 }, Next(received));
			a.Send(new IPEndPoint(IPAddress.Loopback, portB), new ArraySegment<byte>(new byte[] { 2 }));
			Assert.Equal(new byte[] { 2 }, Next(received));
		}
	}

	[Fact]
	public void PackFilterMarkerIsDroppedByUnPackFilter()
	{
		int portB = EchoEndpoint.FreePort();
		using (AsyncDgramSocket a = new AsyncDgramSocket(EchoEndpoint.FreePort()))
		using (AsyncDgramSocket b = new AsyncDgramSocket(portB))
		{
			b.AddRecvFilter(DgramSocket.UnPackFilter);
			BlockingCollection<byte[]> received = Listen(b);
			// The pack filter turns one segment into two: a marker and the payload.
			KcpArray<ArraySegment<byte>> segs = DgramSocket.DoPackFilter(new KcpArray<ArraySegment<byte>> { new ArraySegment<byte>(new byte[] { 1, 2, 3 }) });
			Assert.Equal(2, segs.Length);
			// Both segments go out as one datagram, and b's unpack filter removes the marker.
			a.Send(new IPEndPoint(IPAddress.Loopback, portB), segs.First(), segs.Last());
			Assert.Equal(new byte[] { 1, 2, 3 }, Next(received));
		}
	}

	[Fact]
	public void ClosedSocketFreesItsPortAndSendsNothing()
	{
		int port = EchoEndpoint.FreePort();
		AsyncDgramSocket first = new AsyncDgramSocket(port);
		// Creating again on a socket that is already open throws.
		Assert.Throws<Exception>(() => first.Create(EchoEndpoint.FreePort()));
		Assert.Throws<Exception>(() => first.Create(new IPEndPoint(IPAddress.Any, EchoEndpoint.FreePort())));
		first.Close();
		Assert.True(first.Closed);

		using (AsyncDgramSocket second = new AsyncDgramSocket(port))
		{
			BlockingCollection<byte[]> received = Listen(second);
			// A closed socket neither counts the send nor delivers it within 200 ms.
			first.Send(new IPEndPoint(IPAddress.Loopback, port), new ArraySegment<byte>(new byte[] { 1 }));
			Assert.Equal(0, first.PacketSentNum);
			Assert.False(received.TryTake(out _, 200));
		}
	}

	[Fact]
	public void TwoRcpExOverSocketsDeliverMessagesInOrder()
	{
		EchoEndpoint a = new EchoEndpoint(), b = new EchoEndpoint();
		a.Connect(b);
		b.Connect(a);
		byte[] padded = Encoding.ASCII.GetBytes("xxxthree");
		a.Rcp.Send(0, new ArraySegment<byte>(Encoding.ASCII.GetBytes("one")));
		a.Rcp.Send(0, new ArraySegment<byte>(Encoding.ASCII.GetBytes("two")));
		// Sends a slice starting at offset 3 of a larger array.
		a.Rcp.Send(0, new ArraySegment<byte>(padded, 3, 5));

		List<string> messages = new List<string>();
		// The protocol clock advances 10 ms per round, and the sleep gives the sockets time to
		// deliver.
		for (uint now = 0; now < 5000 && messages.Count < 3; now += 10)
		{
			a.Update(now);
			b.Update(now);
			int size;
			while ((size = b.Rcp.PeekSize()) > 0)
			{
				// Receives at offset 2 of a larger buffer, to check that Recv honours the segment
				// offset.
				byte[] message = new byte[size + 2];
				Assert.Equal(size, b.Rcp.Recv(new ArraySegment<byte>(message, 2, size)));
				messages.Add(Encoding.ASCII.GetString(message, 2, size));
			}
			Thread.Sleep(10);
		}
		a.Socket.Close();
		b.Socket.Close();
		Assert.Equal(new[] { "one", "two", "three" }, messages);
	}
}
