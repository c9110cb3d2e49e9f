// Stand-in for the Windows Service Control Manager, which this machine lacks (under Mono on Linux
// the real ServiceController throws NotImplementedException). ValnoZa compiles it where the build
// is not on Windows. The service named N is the program N.exe in the folder of the program that
// asks; it runs under mono-service, whose lock file <temp>/N.lock holds its process id.
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.ServiceProcess
{
    internal enum ServiceControllerStatus
    {
        Stopped = 1,
        StopPending = 3,
        Running = 4
    }

    internal class ServiceController
    {
        private string m_name;
        private string m_exePath;
        private string m_lockPath;

        public ServiceController(string name)
        {
            m_name = name;
            m_exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".exe");
            m_lockPath = Path.Combine(Path.GetTempPath(), name + ".lock");
        }

        public ServiceControllerStatus Status
        {
            get { return GetServiceProcessId() != 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; }
        }

        public void Start()
        {
            if (!File.Exists(m_exePath))
            {
                throw new InvalidOperationException("Service " + m_name + " was not found on computer '.'.");
            }
            if (Status == ServiceControllerStatus.Running)
            {
                throw new InvalidOperationException("An instance of the service " + m_name + " is already running.");
            }

            // A lock file left by a service that did not stop cleanly keeps mono-service from starting.
            File.Delete(m_lockPath);

            // mono directly, not the /bin/sh wrapper, which drops the variable ProgramFiles(x86).
            // mono-service stays in the foreground until SIGTERM, so it is not waited for.
            string monoService = Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "mono-service.exe");
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + monoService + "\" \"-l:" + m_lockPath + "\" \"" + m_exePath + "\"");
            startInfo.UseShellExecute = false;
            Process.Start(startInfo).Dispose();
        }

        public void Stop()
        {
            int processId = GetServiceProcessId();
            if (processId != 0)
            {
                // mono-service calls the service's OnStop on SIGTERM
                Process.Start("kill", "-TERM " + processId).WaitForExit();
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime endTime = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now > endTime)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(100);
            }
        }

        // As with the Service Control Manager, the service runs once its OnStart has returned:
        // only from then on does mono-service catch SIGTERM (bit 15 of SigCgt).
        private int GetServiceProcessId()
        {
            try
            {
                int processId = int.Parse(File.ReadAllText(m_lockPath).Trim());
                foreach (string line in File.ReadAllLines("/proc/" + processId + "/status"))
                {
                    if (line.StartsWith("SigCgt:") && (Convert.ToUInt64(line.Substring(7).Trim(), 16) & 0x4000) != 0)
                    {
                        return processId;
                    }
                }
            }
            catch (Exception)
            {
            }
            return 0;
        }
    }
}
