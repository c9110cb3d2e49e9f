/*
 * Exchanges UTF-8 text over a local named pipe, with a client and a server variant that share the
 * send, read and close logic. After the client connects or the server accepts a connection,
 * OnConnected is raised and a read loop starts. Each completed read decodes its bytes, raises
 * OnReceive and starts the next read, until a zero-byte read raises OnClose. Failures in the read
 * and write paths close the stream, and sends are asynchronous writes whose result the caller
 * never sees.
 */
using System;
using System.IO.Pipes;
using System.Security.AccessControl;

namespace ValnoZa.Communication
{
    public abstract class NamedPipe
    {
        public delegate void MessageEventHandler(string msgText);
        public delegate void RemoteCloseEventHandler();
        public delegate void ConnectedEventHandler();

        /// <summary>
        /// OnReceive and OnClose are raised from read completion callbacks. The text in one
        /// OnReceive is whatever one read returned, so a message may be split across calls or
        /// several may arrive joined.
        /// </summary>
        public event MessageEventHandler        OnReceive   = null;
        public event RemoteCloseEventHandler    OnClose     = null;
        public event ConnectedEventHandler      OnConnected = null;
 

        protected PipeStream m_pipeStream;
        protected String m_pipeName;

        private Byte[] m_rxBuffer;
        private System.Text.Decoder m_rxDecoder;
        /// <summary>
        /// Each read takes at most this many bytes.
        /// </summary>
        private const int RxBufferSize = 1024;

        public NamedPipe(String name)
        {
            m_pipeStream = null;
            m_pipeName = name;
            m_rxBuffer = new Byte[RxBufferSize];
            m_rxDecoder = System.Text.Encoding.UTF8.GetDecoder();
        }

        public void Send(String sendStr)
        {
            try
            {
                // Send the data asynchronously
                Byte[] sendBuffer = System.Text.Encoding.UTF8.GetBytes(sendStr);
                // Only a TimeoutException closes the pipe here, and other exceptions reach the
                // caller; a write that fails later is handled in AsyncSendCallback.
                m_pipeStream.BeginWrite(sendBuffer, 0, sendBuffer.Length, new AsyncCallback(AsyncSendCallback), m_pipeStream);
            }
            catch (TimeoutException)
            {
                Close();
            }
        }

        private void AsyncSendCallback(IAsyncResult iar)
        {
            try
            {
                PipeStream pipeStream = (PipeStream)iar.AsyncState;
                pipeStream.EndWrite(iar);
            }
            catch (Exception)
            {
                Close();
            }
        }

        protected void StartAsyncRead()
        {
            try
            {
                m_pipeStream.BeginRead(m_rxBuffer, 0, RxBufferSize, new AsyncCallback(AsyncReadCallback), m_pipeStream);
            }
            catch (Exception)
            {
                Close();
            }
        }

        private void AsyncReadCallback(IAsyncResult iar)
        {
            try
            {
                // AsyncState carries the stream the operation began on, so completion still uses
                // it after Close has cleared m_pipeStream.
                PipeStream pipeStream = (PipeStream)iar.AsyncState;
                int bytesRead = pipeStream.EndRead(iar);

                if (bytesRead > 0)
                {
                    // the decoder keeps the start of a character that the read boundary split
                    char[] rxChars = new char[System.Text.Encoding.UTF8.GetMaxCharCount(bytesRead)];
                    String receivedStr = new String(rxChars, 0, m_rxDecoder.GetChars(m_rxBuffer, 0, bytesRead, rxChars, 0));
                    if (OnReceive != null)
                    {
                        OnReceive(receivedStr);
                    }
                    // The next read starts only after OnReceive returns, so handlers for one pipe
                    // never run at the same time.
                    StartAsyncRead();
                }
                else
                {
                    // No data read... That means the other side has closed the pipe.
                    if (OnClose != null)
                    {
                        // The read loop ends here, and no further read is started.
                        OnClose();
                    }
                }
            }
            catch (Exception)
            {
                Close();
            }
        }

        public void Close()
        {
            // The stream is let go first: a read still pending when it closes calls Close again,
            // and then finds nothing left to close.
            PipeStream pipeStream = m_pipeStream;
            m_pipeStream = null;
            if (pipeStream != null)
            {
                // Flush throws on a pipe that is not (or no longer) connected
                if (pipeStream.IsConnected)
                {
                    pipeStream.Flush();
                }
                pipeStream.Close();
                pipeStream.Dispose();
            }
        }

        protected void SendOnConnectedEvent()
        {
            if (OnConnected != null)
            {
                OnConnected();
            }
        }

    }

    public class NamedPipeClient : NamedPipe
    {
        public NamedPipeClient(String name)
            : base(name)
        {
        }

        public void Connect(int TimeOut = 100)
        {
            if (m_pipeStream == null)
            {
                // "." names the local machine; the stream is made once and reused across Connect
                // calls until Close clears it.
                m_pipeStream = new NamedPipeClientStream(".", m_pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            }
            try
            {
                (m_pipeStream as NamedPipeClientStream).Connect(TimeOut);
                
                // OnConnected runs on the caller's thread, before the first read is started.
                SendOnConnectedEvent();

                StartAsyncRead();
            }
            catch (Exception)
            {
                Close();
                // The stream has been closed and cleared before the rethrow, so the next Connect
                // starts with a fresh one.
                throw;
            }
        }
    }
    public class NamedPipeServer : NamedPipe
    {
        public NamedPipeServer(String name)
            : base(name)
        {
        }

        public void Listen()
        {
            try
            {
                if (m_pipeStream == null)
                {
                    // Pipe access rules exist only on Windows; elsewhere the stream is made without one.
                    PipeSecurity pipeSa = null;
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    {
                        pipeSa = new PipeSecurity();
                        // On Windows, every user is allowed to read and write the pipe.
                        pipeSa.SetAccessRule(new PipeAccessRule("Everyone", PipeAccessRights.ReadWrite, AccessControlType.Allow));
                    }

                    // One server instance per name, in byte mode, so message boundaries are not
                    // kept.
                    m_pipeStream = new NamedPipeServerStream(m_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, pipeSa);
                    
                }

                (m_pipeStream as NamedPipeServerStream).BeginWaitForConnection(new AsyncCallback(WaitForConnectionCallBack), m_pipeStream);
            }
            catch (Exception )
            {
                // A failure to start listening closes the pipe without reporting it.
                Close();
            }
        }

        private void WaitForConnectionCallBack(IAsyncResult iar)
        {
            // Failures completing the wait are ignored, so no event is raised and no read starts.
            try
            {
                (iar.AsyncState as NamedPipeServerStream).EndWaitForConnection(iar);

                // OnConnected and the read loop start only after a client has connected, on the
                // completion callback.
                SendOnConnectedEvent();

                StartAsyncRead();
            }
            catch (Exception )
            {
            }
        }
    }
}
