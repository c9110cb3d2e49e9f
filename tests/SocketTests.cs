using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ValnoZa.Communication;
using Xunit;

public class SocketTests : IDisposable
{
    private class Server : AsyncTcpServerSocket
    {
        public BlockingCollection<string> Events = new BlockingCollection<string>();
        public Server(int localPort) : base(localPort) { UseTpkt(true); }
        protected override void HandleIncomingConnection(IPEndPoint remoteEndpoint) { Events.Add("connected"); }
        protected override void HandleIncomingData(byte[] data, IPEndPoint remoteEndpoint) { Events.Add(Encoding.ASCII.GetString(data)); }
        protected override void HandleSendCompletion(int bytesSent) { }
        protected override void HandleRemoteClose() { Events.Add("closed"); Close(); }
    }

    // Sends raw bytes, so that a test frames them itself.
    private class Client : AsyncTcpClientSocket
    {
        public BlockingCollection<string> Events = new BlockingCollection<string>();
        protected override void HandleOutgoingConnectCompletion(bool connected) { Events.Add("connected " + connected); }
        protected override void HandleIncomingData(byte[] data, IPEndPoint remoteEndpoint) { Events.Add(Encoding.ASCII.GetString(data)); }
        protected override void HandleSendCompletion(int bytesSent) { }
        protected override void HandleRemoteClose() { Events.Add("closed"); Close(); }
    }

    private class Udp : AsyncUdpSocket
    {
        public BlockingCollection<string> Events = new BlockingCollection<string>();
        protected override void HandleIncomingData(byte[] data, IPEndPoint remoteEndpoint) { Events.Add(Encoding.ASCII.GetString(data) + " from " + remoteEndpoint.Port); }
        protected override void HandleSendCompletion(int bytesSent) { }
        protected override void HandleRemoteClose() { }
    }

    private int m_port;
    private Server m_server;
    private Client m_client;

    public SocketTests()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        m_port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        m_server = new Server(m_port);
        m_server.StartListening();
        m_client = Connect();
    }

    public void Dispose()
    {
        m_client.Close();
        m_server.StopListening();
    }

    private Client Connect()
    {
        Client client = new Client();
        client.StartAsyncConnect(IPAddress.Loopback, m_port);
        Assert.True(Expect(client.Events, "connected True"));
        Assert.True(Expect(m_server.Events, "connected"));
        return client;
    }

    // Takes events until the one expected; a remote close may be reported more than once.
    private static bool Expect(BlockingCollection<string> events, string expected)
    {
        string taken;
        while (events.TryTake(out taken, 5000))
        {
            if (taken == expected)
            {
                return true;
            }
        }
        return false;
    }

    private static byte[] Tpkt(string text)
    {
        byte[] frame = new byte[4 + text.Length];
        frame[0] = 3;
        frame[3] = (byte)frame.Length;
        Encoding.ASCII.GetBytes(text, 0, text.Length, frame, 4);
        return frame;
    }

    [Fact]
    public void TpktSplitsTwoMessagesThatArriveTogether()
    {
        byte[] first = Tpkt("one"), second = Tpkt("two"), both = new byte[first.Length + second.Length];
        first.CopyTo(both, 0);
        second.CopyTo(both, first.Length);
        m_client.StartAsyncSend(both);
        Assert.True(Expect(m_server.Events, "one"));
        Assert.True(Expect(m_server.Events, "two"));
    }

    [Fact]
    public void TpktJoinsAMessageSplitAcrossReads()
    {
        byte[] frame = Tpkt("joined");
        m_client.StartAsyncSend(new byte[] { frame[0], frame[1], frame[2], frame[3], frame[4] });
        Thread.Sleep(300);
        m_client.StartAsyncSend(Encoding.ASCII.GetBytes("oined"));
        Assert.True(Expect(m_server.Events, "joined"));
    }

    [Fact]
    public void TpktPurgesTheBufferOnAnInvalidHeader()
    {
        m_client.StartAsyncSend(new byte[] { 4, 0, 0, 9, 1 });
        Thread.Sleep(300);
        m_client.StartAsyncSend(Tpkt("valid"));
        Assert.True(Expect(m_server.Events, "valid"));
    }

    [Fact]
    public void ServerServesASecondClientAfterTheFirstCloses()
    {
        m_client.Close();
        Assert.True(Expect(m_server.Events, "closed"));
        m_client = Connect();
        m_client.StartAsyncSend(Tpkt("second"));
        Assert.True(Expect(m_server.Events, "second"));
    }

    [Fact]
    public void ClientIsToldOfARemoteClose()
    {
        m_server.StopListening();
        Assert.True(Expect(m_client.Events, "closed"));
    }

    [Fact]
    public void UdpSocketsSendAndReceiveDatagrams()
    {
        Udp first = new Udp(), second = new Udp();
        first.StartAsyncSendTo("ping", new IPEndPoint(IPAddress.Loopback, second.GetLocalEndPoint().Port));
        Assert.True(Expect(second.Events, "ping from " + first.GetLocalEndPoint().Port));
        second.StartAsyncSendTo("pong", new IPEndPoint(IPAddress.Loopback, first.GetLocalEndPoint().Port));
        Assert.True(Expect(first.Events, "pong from " + second.GetLocalEndPoint().Port));
        first.Close();
        second.Close();
    }

    [Fact]
    public void GetLocalIpAddressGivesLoopbackForLoopback()
    {
        Assert.Equal(IPAddress.Loopback, AsyncSocket.GetLocalIpAddress(IPAddress.Loopback));
    }
}
