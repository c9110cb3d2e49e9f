/*
 * Sends and receives UDP datagrams asynchronously on a socket bound to a local port. Creating and
 * binding the socket also starts the receive loop: StartAsyncReceiveFrom begins a receive into
 * m_receiveBuffer, and ReceiveFromCallback copies the datagram, queues it with its sender as a
 * deferred call and starts the next receive. A ConnectionReset error rebuilds the socket on the
 * same local endpoint, which restarts the loop on the new socket. Sends go to an endpoint given
 * with each call and report completion as a deferred call; they are skipped while no bound socket
 * exists.
 */
using System;
using System.Net;
using System.Net.Sockets;
using ValnoZa.General;

namespace ValnoZa.Communication
{
    public abstract class AsyncUdpSocket : AsyncSocket
    {
        //----------------------------------------------------------------------
        public AsyncUdpSocket(int localPort = 0)
        {
            // Port 0 lets the system pick a port; CreateSocket records the port actually bound in
            // m_localEndpoint.
            CreateSocket(localPort);
        }

        //----------------------------------------------------------------------
        // Send Functions

        public void StartAsyncSendTo(byte[] data, IPEndPoint remoteEndpoint)
        {
            // The socket is checked before the lock is taken and checked again inside it, since
            // CreateSocket can replace it; a send with no bound socket is dropped without a log
            // entry.
            if (m_socket != null && m_socket.IsBound)
            {
                lock(this)
                {
                    try
                    {
                        if (m_socket != null)
                        {
                            // Each call sends the whole array to remoteEndpoint with one
                            // BeginSendTo; errors are only logged.
                            m_socket.BeginSendTo(data, 0, data.Length, SocketFlags.None, remoteEndpoint, new AsyncCallback(SendToCallback), this);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.GetInstance().Error("Exception: AsyncUdpSocket.StartAsyncSendTo(): " + e.ToString());
                    }
                }
            }
        }

        //----------------------------------------------------------------------
        public void StartAsyncSendTo(String str, IPEndPoint remoteEndpoint)
        {
            if (m_socket != null && m_socket.IsBound)
            {
                Byte[] data = System.Text.Encoding.UTF8.GetBytes(str);
                StartAsyncSendTo(data, remoteEndpoint);
            }
        }

        //----------------------------------------------------------------------
        private void SendToCallback(IAsyncResult ar)
        {
            if (m_socket != null && m_socket.IsBound)
            {
                lock(this)
                {
                    try
                    {
                        // Retrieve the socket from the state object and complete the send call
                        int bytesSent = ((AsyncUdpSocket)ar.AsyncState).m_socket.EndSendTo(ar);

                        // The completion is queued as a deferred call rather than handled on the
                        // socket's completion thread.
                        QueueDeferredFunctionCall(AsyncSocket_MessageDispatcherCallback_HandleSendCompletion, bytesSent);
                    }
                    catch (Exception e)
                    {
                        Logger.GetInstance().Error("Exception: AsyncUdpSocket.SendToCallback(): " + e.ToString());
                    }
                }
            }
        }

        //----------------------------------------------------------------------
        // Receive Functions

        protected void StartAsyncReceiveFrom()
        {
            if (m_socket != null && m_socket.IsBound)
            {
                lock(this)
                {
                    try
                    {
                        // Create the receive from end point
                        EndPoint remoteEndpoint = new IPEndPoint(IPAddress.Any, 0);
                        m_socket.BeginReceiveFrom(m_receiveBuffer, 0, ReceiveBufferSize, SocketFlags.None, ref remoteEndpoint, new AsyncCallback(ReceiveFromCallback), this);
                    }
                    catch (SocketException se)
                    {
                        // A receive that fails at once with ConnectionReset rebuilds the socket,
                        // and CreateSocket starts the new receive.
                        if (se.SocketErrorCode == SocketError.ConnectionReset)
                        {
                            CreateSocket(m_localEndpoint);
                        }
                        else
                        {
                            Logger.GetInstance().Error("SocketException: AsyncUdpSocket.StartAsyncReceiveFrom(): " + se.ToString());
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.GetInstance().Error("Exception: AsyncUdpSocket.StartAsyncReceiveFrom(): " + e.ToString());
                    }
                }
            }
        }

        //----------------------------------------------------------------------
        private void ReceiveFromCallback(IAsyncResult ar)
        {
            byte[] data = null;
            IPEndPoint remoteEndpoint = null;

            lock (this)
            {
                // AsyncState is this instance, so the socket read here is the current m_socket.
                Socket socket = ((AsyncUdpSocket)ar.AsyncState).m_socket;

                if (socket != null && socket.IsBound)
                {
                    try
                    {
                        EndPoint endpoint = new IPEndPoint(IPAddress.Any, 0);
                        // EndReceiveFrom writes the sender's endpoint through the ref parameter.
                        int bytesReceived = socket.EndReceiveFrom(ar, ref endpoint);
                        remoteEndpoint = endpoint as IPEndPoint;

                        if (bytesReceived < 0)
                        {
                            QueueDeferredFunctionCall(AsyncSocket_MessageDispatcherCallback_HandleRemoteClose);
                        }
                        else if (bytesReceived >= 0)
                        {
                            // a datagram may be empty: it is handed on like any other
                            data = new byte[bytesReceived];
                            // Get the data from the buffer
                            Buffer.BlockCopy(m_receiveBuffer, 0, data, 0, bytesReceived);
                        }
                    }
                    catch (SocketException se)
                    {
                        if (se.SocketErrorCode == SocketError.ConnectionReset)
                        {
                            // CreateSocket starts the new socket's receive; a second one would share its buffer
                            CreateSocket(m_localEndpoint);
                            return;
                        }
                        else
                        {
                            Logger.GetInstance().Error("SocketException: AsyncUdpSocket.ReceiveFromCallback(): " + se.ToString());
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.GetInstance().Error("Exception: AsyncUdpSocket.ReceiveFromCallback(): " + e.ToString());
                    }

                    // A datagram is passed on only together with a known sender; after a logged
                    // error, data stays null and nothing is queued.
                    if (data != null && remoteEndpoint != null)
                    {
                        // Inform the MessageDispatcher of the newly arrived data
                        QueueDeferredFunctionCall(AsyncSocket_MessageDispatcherCallback_ProcessIncomingData, data, remoteEndpoint);
                    }
                }
            }
            // Reached after every outcome except a ConnectionReset, logged errors included, so the
            // loop keeps receiving; StartAsyncReceiveFrom itself does nothing without a bound
            // socket.
            StartAsyncReceiveFrom();
        }

        //----------------------------------------------------------------------
        // Create Socket Functions
        //----------------------------------------------------------------------
        private void CreateSocket(int localPort)
        {
            // Binds on every local IPv4 address.
            CreateSocket(new IPEndPoint(IPAddress.Any, localPort));
        }

        //----------------------------------------------------------------------
        private void CreateSocket(IPEndPoint localEndPoint)
        {
            try
            {
                // Any existing socket is closed before its replacement is made.
                if (m_socket != null)
                {
                    m_socket.Close();
                    m_socket = null;
                }
                m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                m_socket.Bind(localEndPoint);
                // The bound endpoint is stored so that a rebuild reuses the same port, including a
                // port the system chose for port 0.
                m_localEndpoint = ((IPEndPoint)m_socket.LocalEndPoint);
                StartAsyncReceiveFrom();
            }
            catch(SocketException se)
            {
                // A ConnectionReset here retries with the stored endpoint.
                if (se.SocketErrorCode == SocketError.ConnectionReset)
                {
                    CreateSocket(m_localEndpoint);
                }
                else
                {
                    Logger.GetInstance().Error("SocketException: AsyncUdpSocket.CreateSocket(): " + se.Message);
                }
            }
            catch(Exception e)
            {
                Logger.GetInstance().Error("Exception: AsyncUdpSocket.CreateSocket(): " + e.ToString());
            }
        }
    }
}
