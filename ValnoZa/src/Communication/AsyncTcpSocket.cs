/*
 * Provides asynchronous TCP sending and receiving on the base's m_socket, with optional TPKT
 * framing. A send can prefix the message with a four-byte TPKT header, and then goes out through
 * one BeginSend whose completion is queued as a deferred call. Receiving runs as a loop:
 * StartAsyncReceive begins a read into m_receiveBuffer, and ReceiveCallback copies the bytes,
 * queues them as a deferred call and starts the next read. The loop ends on a remote close or an
 * error. The ProcessIncomingData override either passes each chunk straight on, or rebuilds TPKT
 * packets in a DataFifo and passes each payload to HandleIncomingData.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using ValnoZa.General;

namespace ValnoZa.Communication
{
    /// <summary>
    /// Send and receive paths all lock on this instance, so starting an operation and handling a
    /// completion never overlap on one socket.
    /// </summary>
    public abstract class AsyncTcpSocket : AsyncSocket
    {
        protected bool m_useTpkt = false;
        /// <summary>
        /// Holds the bytes of a TPKT packet that has not fully arrived; UseTpkt creates it whenever
        /// framing is switched on, and ProcessIncomingData relies on it being non-null then.
        /// </summary>
        protected DataFifo m_rxData = null;

        //---------------------- Private Nested Structures -------------------

        // TPKT Packet Structure (RFC-1006)
        //
        // Version	1	Version in use. The current definition of TPKT is version 3.
        // Reserved	1	Reserved for future extension of structure and must be zero (0).
        // PacketLength	2	Total length of the packet in octets, including this header and the User Data.
        // User Data length	n=0 to 65531	Actual data to be transferred.

        private struct TpktHeader
        {
            /// <summary>
            /// One version byte, one reserved byte and two length bytes.
            /// </summary>
            public const int TpktHeaderSize = 4;
            /// <summary>
            /// Marshalling copies the fields in declared order, so this order is the wire layout:
            /// version at byte 0, reserved at byte 1, length at bytes 2 and 3; reordering the
            /// fields changes the bytes sent and read.
            /// </summary>
            private byte    m_version;
            private byte    m_reserved;
            private ushort  m_packetLength;


            // This is a constructor method for encoding TPKT
            public TpktHeader(int payloadLength)
            {
                // The stored length counts the header and is kept in network (big-endian) order,
                // so marshalling writes it as TPKT requires: a 10-byte payload gives 14, stored as
                // bytes 0x00 0x0E.
                m_version       = 3;    // TPT Version 3
                m_reserved      = 0;    // No Reserved value
                // Encode Packet Length in a TPKT Header
                m_packetLength = (ushort)IPAddress.HostToNetworkOrder((short)(TpktHeaderSize + payloadLength));
            }

            public bool IsValid()
            {
                // A header failing these checks makes ProcessIncomingData drop everything
                // buffered, because the stream can no longer be split into packets.
                return m_version == 3 && m_reserved == 0 && m_packetLength > 0;
            }

            public ushort GetPacketLength()
            {
                // Swaps the stored big-endian value back to host order, so bytes 0x00 0x0E read as
                // 14; the short casts only reinterpret the 16 bits, so lengths above 32767 come
                // back unchanged.
                return (ushort)IPAddress.NetworkToHostOrder((short)m_packetLength);
            }

            public ushort GetPayloadLength()
            {
                ushort packetLength = GetPacketLength();
                ushort payloadLength = 0;
                // A length below the header size yields a payload of 0 rather than a negative
                // value.
                if (packetLength >= TpktHeaderSize)
                {
                    payloadLength = (ushort)(packetLength - TpktHeaderSize);
                }
                return payloadLength;
            }

            // This is a class method for decoding TPKT header
            public static TpktHeader DecodeTpktHeader(byte[] data, int startIndex)
            {
                TpktHeader tpktHeader = new TpktHeader();
                // The four bytes are copied to unmanaged memory and read back as the struct, using
                // the field layout above; startIndex must have four bytes after it, or
                // Marshal.Copy throws.
                IntPtr headerPtr = Marshal.AllocHGlobal(TpktHeaderSize);
                Marshal.Copy(data, startIndex, headerPtr, TpktHeaderSize);
                                     
                tpktHeader = (TpktHeader)Marshal.PtrToStructure(headerPtr, tpktHeader.GetType());
                Marshal.FreeHGlobal(headerPtr);
                                        
                return tpktHeader;
            }

            // This is a class method for encoding TPKT header
            public static byte[] EncodeTpktHeader(TpktHeader tpktHeader)
            {
                byte[] tpktHeaderBytes = new byte[TpktHeaderSize];
                IntPtr headerPtr = Marshal.AllocHGlobal(TpktHeaderSize);
                // Reverse of decoding: the struct is written to unmanaged memory and its four
                // bytes are copied out in wire order.
                Marshal.StructureToPtr(tpktHeader, headerPtr, true);
                Marshal.Copy(headerPtr, tpktHeaderBytes, 0, TpktHeaderSize);
                Marshal.FreeHGlobal(headerPtr);
                return tpktHeaderBytes;
            }

        }

        public AsyncTcpSocket()
        {
        }

        /// <summary>
        /// Switching framing on makes a new, empty 64 KiB buffer and drops any partial packet;
        /// switching it off discards the buffer.
        /// </summary>
        public void UseTpkt(bool useTpkt)
        {
            m_useTpkt = useTpkt;
            if (m_useTpkt)
            {
                m_rxData = new DataFifo(65536);
            }
            else
            {
                m_rxData = null;
            }
        }

        //----------------------------------------------------------------------
        // Application Methods
        //----------------------------------------------------------------------
        public bool IsConnected()
        {
            // Socket.Connected reflects the state as of the last I/O operation, not a live check
            // of the peer.
            return (m_socket != null && m_socket.Connected);
        }

        public IPEndPoint GetRemoteEndPoint()
        {
            IPEndPoint remoteEndpoint = null;

            if (m_socket != null)
            {
                remoteEndpoint = (IPEndPoint)m_socket.RemoteEndPoint;
            }
            return remoteEndpoint;
        }

        //----------------------------------------------------------------------
        // Send Methods
        //----------------------------------------------------------------------

        public void StartAsyncSend(byte[] data)
        {
            lock(this)
            {
                try
                {
                    // Send the data asynchronously
                    if (m_socket != null)
                    {
                        // With framing on, a new array is built from header plus payload, so the
                        // caller's array is not altered; a 10-byte message goes out as 14 bytes
                        // starting 03 00 00 0E.
                        if (m_useTpkt)
                        {
                            byte[] tpktHeaderBuffer = TpktHeader.EncodeTpktHeader(new TpktHeader(data.Length));
                            byte[] payloadBuffer = data;

                            data = new byte[TpktHeader.TpktHeaderSize + payloadBuffer.Length];
                            Buffer.BlockCopy(tpktHeaderBuffer, 0, data, 0, TpktHeader.TpktHeaderSize);
                            Buffer.BlockCopy(payloadBuffer, 0, data, TpktHeader.TpktHeaderSize, payloadBuffer.Length);
                        }
                        // The whole buffer goes to a single BeginSend, and SendCallback reports
                        // the completion; without a socket the call does nothing.
                        m_socket.BeginSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(SendCallback), this);
                    }
                }
                catch (Exception e)
                {
                    // Errors are only logged, so the caller gets no sign that the send failed.
                    Logger.GetInstance().Error("Exception: AsyncTcpSocket.StartAsyncSend(): " + e.ToString());
                }
            }
        }

        //----------------------------------------------------------------------
        public void StartAsyncSend(String str)
        {
            Byte[] data = System.Text.Encoding.UTF8.GetBytes(str);
            StartAsyncSend(data);
        }

        //----------------------------------------------------------------------
        private void SendCallback(IAsyncResult ar)
        {
            lock (this)
            {
                try
                {
                    // Retrieve the socket from the state object and complete the send call
                    int bytesSent = ((AsyncTcpSocket)ar.AsyncState).m_socket.EndSend(ar);

                    // The byte count is passed on as a deferred call rather than handled on the
                    // socket's completion thread.
                    QueueDeferredFunctionCall(AsyncSocket_MessageDispatcherCallback_HandleSendCompletion, bytesSent, null);
                }
                catch (Exception e)
                {
                    Logger.GetInstance().Error("Exception: AsyncTcpSocket.SendCallback(): " + e.ToString());
                }
            }
        }

        //----------------------------------------------------------------------
        // Receive Methods
        //----------------------------------------------------------------------

        protected void StartAsyncReceive()
        {
            lock (this)
            {
                try
                {
                    if (m_socket != null)
                    {
                        // Only one receive is outstanding at a time, and it always fills
                        // m_receiveBuffer from its start; ReceiveCallback starts the next one only
                        // after copying the bytes out.
                        m_socket.BeginReceive(m_receiveBuffer, 0, ReceiveBufferSize, SocketFlags.None, new AsyncCallback(ReceiveCallback), this);
                    }
                }
                catch (Exception e)
                {
                    Logger.GetInstance().Error("Exception: AsyncTcpSocket.StartAsyncReceive(): " + e.ToString());
                }
            }
        }

        //----------------------------------------------------------------------
        private void ReceiveCallback(IAsyncResult ar)
        {
            byte[] data = null;

            lock (this)
            {
                try
                {
                    AsyncTcpSocket asyncSocket = (AsyncTcpSocket)ar.AsyncState;
                    if (asyncSocket != null)
                    {
                        Socket socket = asyncSocket.m_socket;
                        if (socket != null)
                        {
                            // EndReceive returns 0 when the remote side has shut down its sending
                            // half of the connection.
                            int bytesReceived = socket.EndReceive(ar);
                            if (socket != null)
                            {
                                if (bytesReceived == 0)
                                {
                                    QueueDeferredFunctionCall(AsyncSocket_MessageDispatcherCallback_HandleRemoteClose, null);
                                    // No receive is started again on the closed connection, here or after
                                    // a failed receive: another remote close would follow and close the
                                    // next connection.
                                    return;
                                }
                                if (bytesReceived > 0)
                                {
                                    // The bytes are copied because the receive restarted below
                                    // refills m_receiveBuffer before the deferred call runs.
                                    data = new byte[bytesReceived];
                                    // Get the data from the buffer
                                    Buffer.BlockCopy(m_receiveBuffer, 0, data, 0, bytesReceived);
                                }
                            }
                            if (data != null)
                            {
                                // Inform the MessageDispatcher of the newly arrived data
                                QueueDeferredFunctionCall(AsyncSocket_MessageDispatcherCallback_ProcessIncomingData, data);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.GetInstance().Error("Exception: AsyncTcpSocket.ReceiveCallback(): " + e.ToString());
                    // A failed receive is treated like a remote close.
                    QueueDeferredFunctionCall(AsyncSocket_MessageDispatcherCallback_HandleRemoteClose, null);
                    return;
                }
            }

            // The next receive is started after the lock is released; StartAsyncReceive takes the
            // lock again itself.
            StartAsyncReceive();
        }

        //----------------------------------------------------------------------
        protected override void ProcessIncomingData(byte[] newData, IPEndPoint sender)
        {
            // Chunks from the stream do not line up with packets, so each chunk is appended to
            // m_rxData. Every complete packet at its front is then cut off and handed on, and a
            // trailing partial packet waits for the next chunk.
            if (m_useTpkt)
            {
                int offset = 0;
                while (offset < newData.Length)
                {
                    // Appends are no larger than the free space, so a chunk bigger than the room
                    // left is handled over several rounds of this loop.
                    int count = Math.Min(m_rxData.GetFreeSpace(), newData.Length - offset);
                    if (count <= 0)
                    {
                        // With no room left, the buffered bytes and the rest of this chunk are
                        // dropped.
                        m_rxData.Purge();
                        break;
                    }
                    m_rxData.AppendData(newData, offset, count);
                    offset += count;

                    byte[] data = m_rxData.GetData();
                    bool purged = false;

                    // Example: 20 buffered bytes hold a 14-byte packet and 6 bytes of the next.
                    // The first pass hands on 10 payload bytes and removes 14. The second pass
                    // decodes the next header, finds fewer bytes than its length and stops.
                    while (data.Length >= TpktHeader.TpktHeaderSize)
                    {
                        TpktHeader tpktHeader = TpktHeader.DecodeTpktHeader(data, 0);

                        if (!tpktHeader.IsValid())
                        {
                            // After an invalid header the packet boundaries are lost, so all
                            // buffered bytes and the rest of this chunk are discarded.
                            m_rxData.Purge();
                            purged = true;
                            break;
                        }

                        // The packet is not complete yet, so its bytes stay buffered for the next
                        // chunk.
                        if (data.Length < tpktHeader.GetPacketLength())
                        {
                            break;
                        }

                        ushort payloadLength = tpktHeader.GetPayloadLength();
                        byte[] payloadBuffer = new byte[payloadLength];
                        Buffer.BlockCopy(data, TpktHeader.TpktHeaderSize, payloadBuffer, 0, payloadLength);

                        HandleIncomingData(payloadBuffer, sender);
                        // The packet is removed only after its payload has been handed on, and the
                        // data is read again because RemoveData shifts the remaining bytes to the
                        // front.
                        m_rxData.RemoveData(tpktHeader.GetPacketLength());
                        data = m_rxData.GetData();
                    }

                    if (purged)
                    {
                        break;
                    }
                }
            }
            else
            {
                // Without framing, each received chunk is passed on as it arrived.
                HandleIncomingData(newData, sender);
            }
        }
    }
}
