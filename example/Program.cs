// The library's example: two reliable endpoints over loopback UDP, driven the way a game drives
// them from its update loop. Side A sends each command-line argument, side B echoes it back.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using KcpSharp;

/// <summary>
/// One socket with the XOR filter both ways and one RcpEx on it.
/// </summary>
public class EchoEndpoint
{
    public readonly AsyncDgramSocket Socket;
    public readonly int Port;
    public RcpEx Rcp;
    private readonly SwitchQueue<byte[]> m_received = new SwitchQueue<byte[]>();

    public EchoEndpoint()
    {
        Port = FreePort();
        Socket = new AsyncDgramSocket(Port);
        Socket.AddSendFilter(DgramSocket.doXorFilter);
        Socket.AddRecvFilter(DgramSocket.doXorFilter);
        // The receive callback runs on the socket's thread and its buffer is reused: copy the
        // datagram and hand it to the loop's thread.
        Socket.EventPacketReceived += (sender, remote, seg) => m_received.Push(Utils.CloneSegment(seg).Array);
    }

    public void Connect(EchoEndpoint peer)
    {
        IPEndPoint remote = new IPEndPoint(IPAddress.Loopback, peer.Port);
        Rcp = new RcpEx(1, (data, length) => Socket.Send(remote, new ArraySegment<byte>(data, 0, length)));
        Rcp.Init(remote);
    }

    public void Update(uint now)
    {
        m_received.Switch();
        while (!m_received.Empty())
        {
            byte[] datagram = m_received.Pop();
            Rcp.Input(datagram, 0, datagram.Length, null);
        }
        Rcp.Update(now);
    }

    public static int FreePort()
    {
        using (Socket probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
        {
            probe.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            return ((IPEndPoint)probe.LocalEndPoint).Port;
        }
    }
}

public static class Program
{
    public static int Main(string[] args)
    {
        EchoEndpoint a = new EchoEndpoint(), b = new EchoEndpoint();
        a.Connect(b);
        b.Connect(a);

        Queue<string> expected = new Queue<string>();
        foreach (string arg in args)
        {
            if (arg.Length == 0)
            {
                Console.WriteLine("skipped an empty argument: an empty message sends nothing");
                continue;
            }
            expected.Enqueue(arg);
            a.Rcp.Send(0, new ArraySegment<byte>(Encoding.UTF8.GetBytes(arg)));
        }

        // A reads the echoes as one stream of bytes and cuts it by the lengths it sent.
        List<byte> echoed = new List<byte>();
        byte[] buffer = new byte[ReliableDefines.DATAGRAM_PACK_SIZE];
        Stopwatch clock = Stopwatch.StartNew();
        while (expected.Count > 0 && clock.ElapsedMilliseconds < 5000)
        {
            uint now = (uint)clock.ElapsedMilliseconds;
            a.Update(now);
            b.Update(now);
            int size;
            while ((size = b.Rcp.PeekSize()) > 0)
            {
                byte[] message = new byte[size];
                b.Rcp.Recv(new ArraySegment<byte>(message));
                b.Rcp.Send(now, new ArraySegment<byte>(message));
            }
            while ((size = a.Rcp.Recv(new ArraySegment<byte>(buffer))) > 0)
                echoed.AddRange(new ArraySegment<byte>(buffer, 0, size));
            while (expected.Count > 0 && echoed.Count >= Encoding.UTF8.GetByteCount(expected.Peek()))
            {
                int length = Encoding.UTF8.GetByteCount(expected.Dequeue());
                Console.WriteLine("echo: " + Encoding.UTF8.GetString(echoed.GetRange(0, length).ToArray()));
                echoed.RemoveRange(0, length);
            }
            Thread.Sleep(5);
        }

        Console.WriteLine("A sent {0} and received {1} datagrams, B sent {2} and received {3}",
            a.Socket.PacketSentNum, a.Socket.PacketRcvdNum, b.Socket.PacketSentNum, b.Socket.PacketRcvdNum);
        a.Socket.Close();
        b.Socket.Close();
        if (expected.Count > 0)
        {
            Console.Error.WriteLine("{0} echoes did not come back in time", expected.Count);
            return 1;
        }
        return 0;
    }
}
