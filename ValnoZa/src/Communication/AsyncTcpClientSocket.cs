/*
 * Opens an outgoing IPv4 TCP connection. The host-name and address overloads funnel into the
 * endpoint form, which replaces any existing socket with a new one and begins an asynchronous
 * connect. ConnectCallback finishes the connect on the socket's callback thread and starts
 * receiving if the connection succeeded. It then queues HandleOutgoingConnectCompletion on the
 * dispatcher with the result. m_connectionInProgress keeps a second connect from starting while
 * one is pending. A failure to start the connect is also reported as false through the dispatcher.
 */
using ValnoZa.General;
using System;
using System.Net;
using System.Net.Sockets;

namespace ValnoZa.Communication
{
    public abstract class AsyncTcpClientSocket : AsyncTcpSocket
    {
        /// <summary>
        /// Set when a connect begins; cleared in ConnectCallback or when starting the connect
        /// fails.
        /// </summary>
        private bool m_connectionInProgress;
        private IPEndPoint m_remoteEndPoint;
        private IAsyncResult m_asyncResult;

        /// <summary>
        /// Called on the dispatcher with the connected state read just after the connect finished.
        /// </summary>
        protected abstract void HandleOutgoingConnectCompletion(bool connected);


        public AsyncTcpClientSocket() : base()
        {
            m_socket = null;
            m_connectionInProgress = false;
            m_asyncResult = null;
        }


        public void StartAsyncConnect(IPEndPoint ipEndPoint)
        {
            m_remoteEndPoint = ipEndPoint;

            // Returns without doing anything, and reports no completion, if a connect is pending
            // or the address is Any; m_remoteEndPoint is still overwritten.
            if (!m_connectionInProgress && !ipEndPoint.Address.Equals(IPAddress.Any))
            {
                try
                {
                    lock (this)
                    {
                        m_connectionInProgress = true;

                        // Any previous socket, connected or not, is closed and replaced, so each
                        // attempt starts on a fresh socket.
                        if (m_socket != null)
                        {
                            m_socket.Close();
                            m_socket = null;
                        }

                        m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                        // Set before connecting so that the Nagle choice holds from the first byte
                        // sent.
                        m_socket.NoDelay = !m_useNagle;
                        // this is passed as the async state; ConnectCallback reads m_socket
                        // through it.
                        m_asyncResult = m_socket.BeginConnect(ipEndPoint, ConnectCallback, this);
                    }
                }
                catch (Exception e)
                {
                    Logger.GetInstance().Error("Exception: AsyncTcpClientSocket.StartAsyncConnect():" + e.ToString());
                    // Reset so that a later call can retry; the caller then hears false through
                    // the dispatcher, just as for a failed connect.
                    m_connectionInProgress = false;
                    QueueDeferredFunctionCall(AsyncTcpClientSocket_MessageDispatcherCallback_HandleOutgoingConnectCompletion, false);
                }
            }
        }

        public void StartAsyncConnect(IPAddress ipAddress, int port)
        {
            m_remoteEndPoint = new IPEndPoint(ipAddress, port);
            StartAsyncConnect(m_remoteEndPoint);
        }

        public void StartAsyncConnect(string hostName, int port)
        {
            // Dns.GetHostEntry blocks the caller during the lookup. If the host has no IPv4
            // address, nothing is started and no completion is reported; lookup errors are only
            // logged.
            try
            {
                // the socket is IPv4, so only the host's IPv4 addresses can be connected to
                IPAddress[] addresses = Array.FindAll(Dns.GetHostEntry(hostName).AddressList, address => address.AddressFamily == AddressFamily.InterNetwork);
                if (addresses.Length > 0)
                {
                    StartAsyncConnect(addresses[0], port);
                }
            }
            catch (Exception e)
            {
                Logger.GetInstance().Error("Exception: AsyncTcpClientSocket.StartAsyncConnect(): " + e.ToString());
            }

        }


        void ConnectCallback(IAsyncResult ar)
        {
            // Takes the same lock as StartAsyncConnect, so m_socket cannot be replaced while the
            // connect is being finished.
            lock (this)
            {
                try
                {
                    Socket socket = ((AsyncTcpClientSocket)ar.AsyncState).m_socket;

                    // If Close cleared m_socket before this ran, EndConnect is skipped.
                    if (socket != null)
                    {
                        // Cleared before EndConnect, because a failed connect throws from
                        // EndConnect and the flag must still be reset for the next attempt.
                        m_connectionInProgress = false;
                        socket.EndConnect(ar);
                        if (socket.IsBound && IsConnected())
                        {
                            // start the first async receive operation
                            StartAsyncReceive();
                        }
                    }
                }
                catch (SocketException e)
                {
                    // Timeouts and refusals are expected when the peer is down, so only other
                    // socket errors are logged.
                    if ((e.SocketErrorCode != SocketError.TimedOut) && (e.SocketErrorCode != SocketError.ConnectionRefused))
                    {
                        Logger.GetInstance().Error("SocketException: AsyncTcpClientSocket.ConnectCallback(): " + e.ToString());
                    }
                }
                catch (Exception e)
                {
                    Logger.GetInstance().Error("Exception: AsyncTcpClientSocket.ConnectCallback(): " + e.ToString());
                }
            }

            // Runs outside the lock for both success and failure; the reported value comes from
            // IsConnected at this point, not from EndConnect.
            QueueDeferredFunctionCall(AsyncTcpClientSocket_MessageDispatcherCallback_HandleOutgoingConnectCompletion, IsConnected());
        }
        
        void AsyncTcpClientSocket_MessageDispatcherCallback_HandleOutgoingConnectCompletion(Object param1, Object param2)
        {
            bool connected = (bool)param1;
            HandleOutgoingConnectCompletion(connected);
        }
    }
}
