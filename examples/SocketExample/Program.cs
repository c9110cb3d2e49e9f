// An example of ValnoZa's sockets: a TCP server and client exchange TPKT-framed messages over
// loopback, then two UDP sockets exchange a datagram. Usage: SocketExample.exe [port]
using System;
using System.Net;
using System.Text;
using System.Threading;
using ValnoZa.Communication;

namespace SocketExample
{
    /// <summary>
    /// Echoes each message back to the client, with "echo of " in front.
    /// </summary>
    class EchoServer : AsyncTcpServerSocket
    {
        public EchoServer(int localPort) : base(localPort)
        {
            // With TPKT framing, each send carries a header that holds its length, so the receiver
            // passes whole messages to HandleIncomingData. Both ends turn it on.
            UseTpkt(true);
        }

        protected override void HandleIncomingConnection(IPEndPoint remoteEndpoint)
        {
            Console.WriteLine("server: connection from " + remoteEndpoint);
        }

        protected override void HandleIncomingData(byte[] data, IPEndPoint remoteEndpoint)
        {
            string text = Encoding.UTF8.GetString(data);
            Console.WriteLine("server: received \"" + text + "\"");
            // The reply goes back over the same connection, and the client's Arrived is set when
            // it lands.
            StartAsyncSend("echo of " + text);
        }

        protected override void HandleSendCompletion(int bytesSent)
        {
        }

        protected override void HandleRemoteClose()
        {
            Console.WriteLine("server: the client closed the connection");
            // Closes this side once the client has gone.
            Close();
        }
    }

    class Client : AsyncTcpClientSocket
    {
        /// <summary>
        /// Set once when the connect completes and once for each reply, so Main waits for every
        /// step before taking the next.
        /// </summary>
        public AutoResetEvent Arrived = new AutoResetEvent(false);

        public Client()
        {
            UseTpkt(true);
        }

        protected override void HandleOutgoingConnectCompletion(bool connected)
        {
            Console.WriteLine("client: connected " + connected);
            Arrived.Set();
        }

        protected override void HandleIncomingData(byte[] data, IPEndPoint remoteEndpoint)
        {
            Console.WriteLine("client: received \"" + Encoding.UTF8.GetString(data) + "\"");
            Arrived.Set();
        }

        protected override void HandleSendCompletion(int bytesSent)
        {
        }

        protected override void HandleRemoteClose()
        {
            Close();
        }
    }

    class Datagrams : AsyncUdpSocket
    {
        public AutoResetEvent Arrived = new AutoResetEvent(false);

        protected override void HandleIncomingData(byte[] data, IPEndPoint remoteEndpoint)
        {
            Console.WriteLine("udp " + GetLocalEndPoint().Port + ": received \"" + Encoding.UTF8.GetString(data) + "\" from " + remoteEndpoint);
            Arrived.Set();
        }

        protected override void HandleSendCompletion(int bytesSent)
        {
        }

        protected override void HandleRemoteClose()
        {
        }
    }

    static class Program
    {
        static void Main(string[] args)
        {
            // The port comes from the first argument, or is 10102 without one. An argument that is
            // not a number makes int.Parse throw.
            int port = args.Length > 0 ? int.Parse(args[0]) : 10102;

            EchoServer server = new EchoServer(port);
            server.StartListening();
            Client client = new Client();
            client.StartAsyncConnect(IPAddress.Loopback, port);
            // WaitOne gives false after five seconds. The result is ignored, so the example goes
            // on even without a connection.
            client.Arrived.WaitOne(5000);
            foreach (string message in new[] { "Hello", "Goodbye" })
            {
                // Each message is sent only after the reply to the one before has arrived or the
                // wait has run out.
                client.StartAsyncSend(message);
                client.Arrived.WaitOne(5000);
            }
            client.Close();
            // Gives the server time to see the close and print it before it stops listening.
            Thread.Sleep(500);
            server.StopListening();

            Datagrams first = new Datagrams();
            Datagrams second = new Datagrams();
            // The second socket's local port is read before anything is sent, so it is already
            // bound once constructed.
            first.StartAsyncSendTo("Hello over UDP", new IPEndPoint(IPAddress.Loopback, second.GetLocalEndPoint().Port));
            // Main returns once the datagram has arrived, or after five seconds.
            second.Arrived.WaitOne(5000);
        }
    }
}
