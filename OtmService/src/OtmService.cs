/*
 * A Windows service that opens a named pipe server and launches a companion client executable when
 * it starts, then kills that process and closes the pipe when it stops. CreateServerNamedPipe
 * wires the pipe events to handlers. A remote close reopens the pipe and listens again, and two
 * exact request strings get version replies. StartOtm and StopOtm share the process field, which
 * is null whenever no client process is tracked. Each step is traced to a log file in the temp
 * folder.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using ValnoZa.Communication;

namespace OtmService
{
    public class OtmService : ServiceBase
    {
        /// <summary>
        /// Opened in the constructor and disposed in Dispose(true); AutoFlush pushes each trace
        /// line to disk as soon as it is written.
        /// </summary>
        private StreamWriter logFile;

        //these are connections to the other processes,
        // so we can monitor their running state.
        private Process m_otmWinClientProc;
        /// <summary>
        /// Created by CreateServerNamedPipe on each service start, so StopService and the pipe
        /// handlers rely on OnStart having run first.
        /// </summary>
        NamedPipeServer m_pipeServer;

        /// <summary>
        /// Sent back as "AppVersion=1.03.1603" when a client asks for GetAppVersion.
        /// </summary>
        private const string MyVersion = "1.03.1603";
        /// <summary>
        /// Sent back as "OtmVersion=..." in reply to GetOtmVersion.
        /// </summary>
        private const string OtmVersion = "1.50.1618";

        private IContainer components;

        public OtmService()
        {
            InitializeComponent();

            m_otmWinClientProc = null;
            m_pipeServer = null;

            // Path.GetTempPath ends with a separator, so the log sits directly in the temp folder,
            // and this StreamWriter constructor overwrites any earlier log.
            logFile = new StreamWriter(Path.GetTempPath() + "OtmService.log");
            logFile.AutoFlush = true;
        }

        //--------------------------------------------------------------------
        // Lots of odd internal functions follow.
        //

        private void CreateServerNamedPipe()
        {
            m_pipeServer = new NamedPipeServer("CalbeRoNetworksService");
            m_pipeServer.OnReceive += OnReceivedMessage;
            m_pipeServer.OnClose += OnRemoteClose;
            m_pipeServer.OnConnected += OnConnected;
            // All three handlers are attached before Listen is called.
            m_pipeServer.Listen();
            logFile.WriteLine("TRACE: CreateServerNamedPipe-Listening for connection to pipe");
        }

        //
        // A service runs as 32-bit code, which behaves as if it is on
        // a 32-bit system -because it is. We need to find Program Files
        // on the "real" system, so use the 32-bit support method to answer
        // that question and get back to the 64-bit real answer so we can
        // pass it to CreateProcess.
        //
        private static String ProgramFilesx86()
        {
            // True for a 64-bit process (pointer size 8) or for a 32-bit process under WOW64,
            // where PROCESSOR_ARCHITEW6432 is set. For example, a 32-bit service on 64-bit Windows
            // has IntPtr.Size 4 with the variable set, so it gets the ProgramFiles(x86) folder.
            if( 8 == IntPtr.Size || !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")) )
            {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }

            return Environment.GetEnvironmentVariable("ProgramFiles");
        }

        /// <summary>
        /// Returns the started Process, or null if Start threw; the exception is logged and not
        /// rethrown. The working directory is set to the executable's own folder so relative paths
        /// resolve there.
        /// </summary>
        private Process CreateProcess(string exePath, string arguments, ProcessWindowStyle pws, bool createNewWindow, bool useShellExecute)
        {
            logFile.WriteLine("CreateProcess-START: exePath='{0}', arguments='{1}'", exePath, arguments);

            Process process = new Process();
            process.StartInfo.WorkingDirectory = Path.GetDirectoryName(exePath);
            process.StartInfo.FileName = exePath;
            process.StartInfo.Arguments = arguments;
            process.StartInfo.WindowStyle = pws;            // So we don't see windows insanely minimized
            process.StartInfo.CreateNoWindow = !createNewWindow;
            process.StartInfo.UseShellExecute = useShellExecute;
            try
            {
                process.Start();
            }
            catch (Exception exc)
            {
                logFile.WriteLine("Exception when creating process. : " + exc.ToString());
                process = null;
            }

            logFile.WriteLine("CreateProcess-END");
            return process;
        }

        /// <summary>
        /// Kills the process and waits for it to exit. Any exception is swallowed so StopOtm still
        /// goes on to Dispose the object and clear the field.
        /// </summary>
        private void TerminateProcess(Process process)
        {
            try
            {
                process.Kill();
                process.WaitForExit();
            }
            catch (Exception) { }
        }

        //===========================================================================
        // Main program methods
        //

        private void StartOtm()
        {
            logFile.WriteLine("TRACE: StartOtm-START");

            //
            // Start OtmWinClient.exe listener process.
            //
            if (m_otmWinClientProc == null)
            {
                String pathOtmWinClientExe = ProgramFilesx86() + "\\CalbeRo Networks Service\\OtmWinClient.exe";
                logFile.WriteLine("TRACE: StartOtm-1: " + pathOtmWinClientExe);
                // Runs only when no process is tracked, so repeated calls do not launch a second
                // copy. A failed start leaves the field null, so the next call tries again.
                m_otmWinClientProc = CreateProcess(pathOtmWinClientExe, "", ProcessWindowStyle.Normal, true, true);
                logFile.WriteLine("TRACE: StartOtm-2");
            }

            logFile.WriteLine("TRACE: StartOtm-END");
        }

        private void StopOtm()
        {
            logFile.WriteLine("TRACE: StopOtm-START");

            if (m_otmWinClientProc != null)
            {
                TerminateProcess(m_otmWinClientProc);
                // The field is cleared after Dispose so a later StartOtm launches a fresh process.
                m_otmWinClientProc.Dispose();
                m_otmWinClientProc = null;
            }

            logFile.WriteLine("TRACE: StopOtm-STOP");
        }

        //===========================================================================
        // Service overrides
        //
        private void StartService()
        {
            logFile.WriteLine("TRACE: StartService-START");

            // The pipe is listening before the client executable is launched.
            CreateServerNamedPipe();
            StartOtm();

            logFile.WriteLine("TRACE: StartService-END");
        }

        private void StopService()
        {
            logFile.WriteLine("TRACE: StopService-START");

            StopOtm();
            // The next start creates the pipe again.
            m_pipeServer.Close();

            logFile.WriteLine("TRACE: StopService-END");
        }

        protected override void OnStart(string[] args)
        {
            StartService();
        }

        protected override void OnStop()
        {
            StopService();
        }

        private void OnConnected()
        {
            logFile.WriteLine("TRACE: OnConnected()");
        }

        private void OnRemoteClose()
        {
            logFile.WriteLine("TRACE: OnRemoteClose()");
            // Closing and listening again lets a new client connect after the previous one
            // disconnects.
            m_pipeServer.Close();
            m_pipeServer.Listen();
            logFile.WriteLine("TRACE: Listening for connection to pipe");
        }

        private void OnReceivedMessage(String message)
        {
            logFile.WriteLine("TRACE: OnReceivedMessage(): \"" + message + "\"");

            // Matching is exact and case-sensitive; any other message is only logged and gets no
            // reply.
            if (message == "GetAppVersion")
            {
                m_pipeServer.Send("AppVersion=" + MyVersion);
            }
            else if (message == "GetOtmVersion")
            {
                m_pipeServer.Send("OtmVersion=" + OtmVersion);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing)
            {
                // The log writer is closed here, so no trace can be written after disposal.
                logFile.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.ServiceName = "CalbeRo Networks Service";
        }

    }
}
