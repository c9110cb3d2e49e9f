/*
 * Accepts incoming TCP connections for instances that share a local port. A static table keyed by
 * port holds one listener socket per port and a queue of instances waiting for a connection.
 * StartListening binds the port on first use, adds the instance to the queue, and starts accepting
 * when the queue grows from empty. AcceptCallback gives each accepted socket to the first waiting
 * instance, queues HandleIncomingConnection on that instance's dispatcher, and starts its receive.
 * It then accepts again, or closes the listener when nobody is waiting. Close puts a
 * still-listening instance back in the queue, so each instance serves one connection at a time.
 */
using ValnoZa.General;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace ValnoZa.Communication
{
    public abstract class AsyncTcpServerSocket : AsyncTcpSocket
    {
        /// <summary>
        /// True between StartListening and StopListening; Close reads it to decide whether to
        /// rejoin the queue.
        /// </summary>
        private bool m_listening;

        /// <summary>
        /// One per bound port; ServerSocketList is a first-in, first-out queue of instances waiting
        /// for their next connection.
        /// </summary>
        private class ListenerEntry
        {
            public ListenerEntry(int localPort)
            {
                try
                {
                    ServerSocketList = new List<AsyncTcpServerSocket>();
                    LocalPort = localPort;
                    ListenerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // Binds on all IPv4 interfaces; Listen is called later, in StartAsyncListen.
                    ListenerSocket.Bind(new IPEndPoint(IPAddress.Any, localPort));
                }
                catch (Exception e)
                {
                    Logger.GetInstance().Error("Exception: AsyncTcpServerSocket.ListenerEntry(): Bind failed: " + e.ToString());
                    // not stored, so that StartListening tries the port again
                    throw;
                }
            }
            public int LocalPort { get; set; }
            public List<AsyncTcpServerSocket> ServerSocketList { get; set; }
            public Socket ListenerSocket { get; set; }
        }

        /// <summary>
        /// Keyed by the boxed int port and shared by every instance in the process; all access goes
        /// through the_listenersLock.
        /// </summary>
        private static Hashtable the_listeners = new Hashtable();
        private static System.Object the_listenersLock = new System.Object();

        protected abstract void HandleIncomingConnection(IPEndPoint remoteEndpoint);


        /// <summary>
        /// Only records the port; nothing is bound until StartListening.
        /// </summary>
        public AsyncTcpServerSocket(int localPort) : base()
        {
            m_localEndpoint = new IPEndPoint(IPAddress.Any, localPort);
            m_listening = false;
        }


        /// <summary>
        /// base.Close releases the current connection. An instance still marked as listening then
        /// waits in the queue for the next one.
        /// </summary>
        public override void Close()
        {
            base.Close();

            if (m_listening)
            {
                // listen again
                StartListening();
            }
        }

        public void StartListening()
        {
            try
            {
                lock (the_listenersLock)
                {
                    if (!the_listeners.ContainsKey(m_localEndpoint.Port))
                    {
                        // If the ListenerEntry constructor throws, for example because the port is
                        // taken, no entry is stored and the exception is logged below, so
                        // m_listening keeps its old value.
                        the_listeners[m_localEndpoint.Port] = new ListenerEntry(m_localEndpoint.Port);
                    }

                    ListenerEntry listenerEntry = (ListenerEntry)the_listeners[m_localEndpoint.Port];

                    if (listenerEntry != null)
                    {
                        int oldSize = listenerEntry.ServerSocketList.Count;

                        // only add ourselves to the list of sockets if not already present
                        if (!listenerEntry.ServerSocketList.Contains(this))
                        {
                            listenerEntry.ServerSocketList.Add(this);

                            // Do an async accept if we weren't listening before
                            if ((oldSize == 0) && (listenerEntry.ServerSocketList.Count > 0))
                            {
                                StartAsyncListen(listenerEntry);
                            }
                        }

                        // Also set when the instance was already queued, so calling StartListening
                        // twice has no further effect.
                        m_listening = true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.GetInstance().Error("Exception: AsyncTcpServerSocket.StartListening(): " + e.Message);
            }
        }

        public void StopListening()
        {
            // Cleared first, so that a later Close does not put this instance back in the queue.
            m_listening = false;
            try
            {
                // Calls the base Close directly, so the override above cannot requeue the instance
                // while it is leaving.
                base.Close();

                lock (the_listenersLock)
                {
                    if (the_listeners.ContainsKey(m_localEndpoint.Port))
                    {
                        ListenerEntry listenerEntry = (ListenerEntry)the_listeners[m_localEndpoint.Port];

                        if (listenerEntry != null)
                        {
                            // The last instance to leave closes the listener and drops the port's
                            // entry, so the next StartListening binds the port again.
                            listenerEntry.ServerSocketList.Remove(this);
                            if (listenerEntry.ServerSocketList.Count == 0)
                            {
                                // close the listening socket
                                listenerEntry.ListenerSocket.Close();
                                listenerEntry.ListenerSocket = null;

                                // remove the listener entry
                                the_listeners.Remove(m_localEndpoint.Port);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.GetInstance().Error("Exception: AsyncTcpServerSocket.StopListening(): " + e.Message);
            }
        }

        void StartAsyncListen(ListenerEntry listenerEntry)
        {
            // The backlog allows 100 pending connections. The async state is only the port, so
            // AcceptCallback finds the entry by port and serves the head of the queue, which need
            // not be the instance whose callback runs.
            listenerEntry.ListenerSocket.Listen(100);
            listenerEntry.ListenerSocket.BeginAccept(AcceptCallback, m_localEndpoint.Port);
        }

        void AcceptCallback(IAsyncResult ar)
        {
            try
            {
                lock (the_listenersLock)
                {
                    // The entry may already be gone, because a Hashtable lookup of a missing key
                    // yields null; the null check then skips all work.
                    ListenerEntry listenerEntry = (ListenerEntry)the_listeners[m_localEndpoint.Port];

                    if (listenerEntry != null)
                    {
                        Socket newSocket = listenerEntry.ListenerSocket.EndAccept(ar);

                        // The head of the queue gets the connection, so instances are served in
                        // the order they started or resumed listening.
                        if (listenerEntry.ServerSocketList.Count > 0)
                        {
                            // next call is most likely for me
                            AsyncTcpServerSocket serverSocket = listenerEntry.ServerSocketList[0];
                            listenerEntry.ServerSocketList.RemoveAt(0);

                            // set the new connection
                            lock (serverSocket)
                            {
                                // Taken under the receiving instance's own lock, the one Close
                                // holds, so m_socket is not replaced while a close is in progress.
                                serverSocket.m_socket = newSocket;
                            }

                            if (m_messageDispatcher != null)
                            {
                                // The handler runs later on that instance's dispatcher and reads
                                // the remote endpoint from m_socket at that time.
                                serverSocket.QueueDeferredFunctionCall(serverSocket.AsyncTcpServerSocket_MessageDispatcherCallback_HandleIncomingConnection);
                            }
                            
                            serverSocket.StartAsyncReceive();
                        }

                        // Example: with three instances waiting, the first connection goes to the
                        // first instance, two remain, and another accept is begun; with none left,
                        // the listener is closed.
                        if (listenerEntry.ServerSocketList.Count > 0)
                        {
                            StartAsyncListen(listenerEntry);
                        }
                        else
                        {
                            listenerEntry.ListenerSocket.Close();
                            the_listeners.Remove(listenerEntry.LocalPort);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.GetInstance().Error("Exception: AsyncTcpServerSocket.AcceptCallback(): " + e.Message);
            }
        }

        /// <summary>
        /// Reads RemoteEndPoint when the dispatcher runs this, not when the connection was
        /// accepted.
        /// </summary>
        void AsyncTcpServerSocket_MessageDispatcherCallback_HandleIncomingConnection(Object param1, Object param2)
        {
            IPEndPoint remoteEndpoint = m_socket.RemoteEndPoint as IPEndPoint;
            HandleIncomingConnection(remoteEndpoint);
        }
    }
}
