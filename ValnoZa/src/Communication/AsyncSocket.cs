/*
 * Runs asynchronous sockets whose events are handed to a per-instance MessageDispatcher, so
 * subclass handlers run on the dispatcher rather than on the socket's callback thread. The
 * constructor creates and starts the dispatcher. Subclass socket callbacks queue one of the
 * protected dispatcher callbacks, which unpack their two object parameters and call the abstract
 * Handle methods. Dispose stops the dispatcher and closes the socket; after that, queued calls are
 * silently dropped. Close shuts the socket down under a lock on the instance, the same lock that
 * subclasses take when they replace m_socket. GetLocalIpAddress is a static helper that needs no
 * instance.
 */
using ValnoZa.General;
using System;
using System.Net;
using System.Net.Sockets;

namespace ValnoZa.Communication
{
    public abstract class AsyncSocket : IDisposable
    {
        /// <summary>
        /// When true, NoDelay is false, so small writes may be coalesced; subclasses read this flag
        /// when they create a socket.
        /// </summary>
        protected bool m_useNagle;
        protected IPEndPoint m_localEndpoint;
        protected Socket m_socket;

        /// <summary>
        /// Allocated once per instance and reused by every receive, so its contents are only valid
        /// until the next receive completes.
        /// </summary>
        protected const int ReceiveBufferSize = 4096;
        protected byte[] m_receiveBuffer = new byte[ReceiveBufferSize];

        /// <summary>
        /// Set to null by Dispose; QueueDeferredFunctionCall checks for null, so calls made after
        /// Dispose are dropped instead of failing.
        /// </summary>
        protected MessageDispatcher m_messageDispatcher;
        protected abstract void HandleSendCompletion(int bytesSent);
        protected abstract void HandleIncomingData(byte[] data, IPEndPoint remoteEndpoint);
        protected abstract void HandleRemoteClose();


        public AsyncSocket()
        {
            m_useNagle = true;
            m_localEndpoint = null;
            m_socket = null;

            // The name comes from the concrete type, so a subclass named Foo gets a dispatcher
            // named "Foo_MessageDispatcher".
            m_messageDispatcher = new MessageDispatcher(GetType().Name + "_MessageDispatcher");
            m_messageDispatcher.Start();
        }

        /// <summary>
        /// The finalizer reaches Dispose too, so an instance that was never disposed still stops
        /// its dispatcher thread.
        /// </summary>
        ~AsyncSocket()
        {
            Dispose();
        }

        /// <summary>
        /// Works before or after a socket exists: the flag is kept for sockets created later and is
        /// also applied at once to a live one.
        /// </summary>
        public void UseNagleAlgorithm(bool useNagle)
        {
            m_useNagle = useNagle;
            if (m_socket != null)
            {
                // NoDelay is the inverse of Nagle: NoDelay = true turns the coalescing off.
                m_socket.NoDelay = !m_useNagle;
            }
        }

        /// <summary>
        /// m_socket is null before a connect or accept and again after Close, so call this only
        /// while a socket exists.
        /// </summary>
        public IntPtr GetSocketHandle()
        {
            return m_socket.Handle;
        }

        public void Dispose()
        {
            if (m_messageDispatcher != null)
            {
                m_messageDispatcher.Stop();
                m_messageDispatcher = null;
            }
            if (m_socket != null)
            {
                m_socket.Close();
            }
        }

        public IPEndPoint GetLocalEndPoint()
        {
            return m_localEndpoint;
        }


        /// <summary>
        /// Virtual so that the server subclass can rejoin its listening queue after a connection is
        /// closed.
        /// </summary>
        public virtual void Close()
        {
            lock (this)
            {
                // always do this
                try
                {
                    if (m_socket != null)
                    {
                        m_socket.Shutdown(SocketShutdown.Both);
                        m_socket.Close();
                    }
                    // Clearing the field lets later Close calls skip the socket and lets
                    // subclasses detect that no connection exists.
                    m_socket = null;
                }
                catch (Exception e)
                {
                    Logger.GetInstance().Error("Exception: AsyncSocket.Close(): " + e.ToString());
                    // Shutdown fails on a socket that is not connected or was reset: close it all the same
                    m_socket.Close();
                    m_socket = null;
                }
            }
        }


        /// <summary>
        /// Both parameters default to null; callbacks that use fewer values simply ignore the rest.
        /// </summary>
        protected void QueueDeferredFunctionCall(MessageDispatcher.MessageDispatcherCallBack callBack,
                                                 Object param1 = null,
                                                 Object param2 = null)
        {
            if (m_messageDispatcher != null)
            {
                m_messageDispatcher.QueueDeferredFunctionCall(callBack, param1, param2);
            }
        }


        /// <summary>
        /// Runs on the dispatcher; param1 is the boxed int of bytes sent, queued by the subclass's
        /// send callback.
        /// </summary>
        protected void AsyncSocket_MessageDispatcherCallback_HandleSendCompletion(Object param1, Object param2)
        {
            int bytesSent = (int)param1;
            HandleSendCompletion(bytesSent);
        }

        protected void AsyncSocket_MessageDispatcherCallback_ProcessIncomingData(Object param1, Object param2)
        {
            byte[] data = (byte[])param1;
            IPEndPoint remoteEndpoint = (IPEndPoint)param2;
            ProcessIncomingData(data, remoteEndpoint);
        }

        /// <summary>
        /// Virtual hook between the dispatcher and HandleIncomingData, so a subclass can rework
        /// received bytes first; by default the bytes are passed on unchanged.
        /// </summary>
        protected virtual void ProcessIncomingData(byte[] newData, IPEndPoint sender)
        {
            HandleIncomingData(newData, sender);
        }

        protected void AsyncSocket_MessageDispatcherCallback_HandleRemoteClose(Object param1, Object param2)
        {
            HandleRemoteClose();
        }


        /// <summary>
        /// Find out what the local ip address is that would be used to connect to a given destination ip address
        /// </summary>
        public static IPAddress GetLocalIpAddress(IPAddress destinationAddress)
        {
            IPAddress localIpAddress;

            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP))
            {
                // Connecting a UDP socket sends no packet; it only makes the OS pick a route and a
                // source address, which LocalEndPoint then reports. Port 0 is fine because nothing
                // is sent, and only IPv4 destinations fit this socket.
                socket.Connect(destinationAddress, 0);
                localIpAddress = (socket.LocalEndPoint as IPEndPoint).Address;
            }

            return localIpAddress;
        }
    }
}
