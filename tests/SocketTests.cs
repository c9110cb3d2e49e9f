/*
 * Tests of ValnoZa's asynchronous sockets over loopback. Each test gets a fresh server on a free
 * port and one client already connected to it. The server uses TPKT framing while the client sends
 * raw bytes, so tests can build, split or corrupt frames. Every handler only adds a string to its
 * BlockingCollection, and Next takes from it with a timeout.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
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
        // Close listens again, before the test is told.
        protected override void HandleRemoteClose() { Close(); Events.Add("closed"); }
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
        // Binding port 0 lets the system choose a free port, which is then released for the server
        // to take.
        m_port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        m_server = new Server(m_port);
        m_server.StartListening();
        // Connect waits for both sides to report the connection before any test sends.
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
        Assert.Equal("connected True", Next(client.Events));
        Assert.Equal("connected", Next(m_server.Events));
        return client;
    }

    private static string Next(BlockingCollection<string> events, int timeout = 5000)
    {
        string taken;
        // Null on timeout, so a missing event fails an assert instead of hanging.
        return events.TryTake(out taken, timeout) ? taken : null;
    }

    private static byte[] Tpkt(string text)
    {
        // A TPKT header is four bytes: version 3, a reserved byte, then the total length as a
        // 16-bit big-endian number. For "one" the frame is 3,0,0,7,'o','n','e'. Only the low
        // length byte is set, so texts stay under 252 characters.
        byte[] frame = new byte[4 + text.Length];
        frame[0] = 3;
        frame[3] = (byte)frame.Length;
        Encoding.ASCII.GetBytes(text, 0, text.Length, frame, 4);
        return frame;
    }

    [Fact]
    public void TpktSplitsTwoMessagesThatArriveTogether()
    {
        // Both frames go out in one send, so the server must split them by their length fields.
        byte[] first = Tpkt("one"), second = Tpkt("two"), both = new byte[first.Length + second.Length];
        first.CopyTo(both, 0);
        second.CopyTo(both, first.Length);
        m_client.StartAsyncSend(both);
        Assert.Equal("one", Next(m_server.Events));
        Assert.Equal("two", Next(m_server.Events));
    }

    [Fact]
    public void TpktJoinsAMessageSplitAcrossReads()
    {
        byte[] frame = Tpkt("joined");
        // Sends the header and the first letter only. The length, 10, tells the server that five
        // bytes are still to come.
        m_client.StartAsyncSend(new byte[] { frame[0], frame[1], frame[2], frame[3], frame[4] });
        // The pause keeps the two sends from arriving as one read.
        Thread.Sleep(300);
        m_client.StartAsyncSend(Encoding.ASCII.GetBytes("oined"));
        Assert.Equal("joined", Next(m_server.Events));
    }

    [Fact]
    public void TpktPurgesTheBufferOnAnInvalidHeader()
    {
        // The first byte is not version 3, so the header is invalid. The server is expected to
        // drop what it holds rather than wait for the nine bytes the length claims.
        m_client.StartAsyncSend(new byte[] { 4, 0, 0, 9, 1 });
        Thread.Sleep(300);
        m_client.StartAsyncSend(Tpkt("valid"));
        Assert.Equal("valid", Next(m_server.Events));
    }

    [Fact]
    public void ServerServesASecondClientAfterTheFirstCloses()
    {
        m_client.Close();
        Assert.Equal("closed", Next(m_server.Events));
        m_client = Connect();
        m_client.StartAsyncSend(Tpkt("second"));
        Assert.Equal("second", Next(m_server.Events));
    }

    [Fact]
    public void ServerIsToldOnceOfAResetConnection()
    {
        m_client.Close();
        Assert.Equal("closed", Next(m_server.Events));
        Socket reset = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        reset.Connect(IPAddress.Loopback, m_port);
        Assert.Equal("connected", Next(m_server.Events));
        // Lingering with a zero timeout makes Close send a reset instead of the usual close.
        reset.LingerState = new LingerOption(true, 0);
        reset.Close();
        Assert.Equal("closed", Next(m_server.Events));
        // No second "closed" may follow within half a second.
        Assert.Null(Next(m_server.Events, 500));
    }

    [Fact]
    public void ServerListensOnceAPortItCouldNotBindIsFree()
    {
        TcpListener holder = new TcpListener(IPAddress.Any, 0);
        holder.Start();
        int port = ((IPEndPoint)holder.LocalEndpoint).Port;
        Server server = new Server(port);
        // The port is still held, so this attempt cannot bind. Listening is asked for again once
        // the holder has let go.
        server.StartListening();
        holder.Stop();
        server.StartListening();
        Client client = new Client();
        client.StartAsyncConnect(IPAddress.Loopback, port);
        Assert.Equal("connected True", Next(client.Events));
        client.Close();
        server.StopListening();
    }

    [Fact]
    public void ClientIsToldOfARemoteClose()
    {
        // Stopping the server ends the connection, which the client sees as a remote close.
        m_server.StopListening();
        Assert.Equal("closed", Next(m_client.Events));
    }

    [Fact]
    public void UdpSocketsSendAndReceiveDatagrams()
    {
        Udp first = new Udp(), second = new Udp();
        // Each socket has its local port before sending, so the address that reaches it is known
        // up front.
        first.StartAsyncSendTo("ping", new IPEndPoint(IPAddress.Loopback, second.GetLocalEndPoint().Port));
        Assert.Equal("ping from " + first.GetLocalEndPoint().Port, Next(second.Events));
        second.StartAsyncSendTo("pong", new IPEndPoint(IPAddress.Loopback, first.GetLocalEndPoint().Port));
        Assert.Equal("pong from " + second.GetLocalEndPoint().Port, Next(first.Events));
        first.Close();
        second.Close();

        // Close lets go of the socket, although an unconnected one cannot be shut down.
        int openFiles = Directory.GetFiles("/proc/self/fd").Length;
        // Twenty sockets opened and closed may leave at most five more open descriptors than
        // before.
        for (int i = 0; i < 20; i++)
        {
            new Udp().Close();
        }
        Assert.InRange(Directory.GetFiles("/proc/self/fd").Length, 0, openFiles + 5);
    }

    [Fact]
    public void GetLocalIpAddressGivesLoopbackForLoopback()
    {
        Assert.Equal(IPAddress.Loopback, AsyncSocket.GetLocalIpAddress(IPAddress.Loopback));
    }
}
