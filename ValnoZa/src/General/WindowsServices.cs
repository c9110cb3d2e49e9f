/*
 * Starts, stops and restarts Windows services through ServiceController, waiting up to the given
 * timeout for the target state. Each method ignores exceptions from the operation and answers by
 * querying the status afterwards through CheckServiceIsRunning. The result therefore reflects the
 * final state, not whether the call worked. For example, starting a service that is already
 * running throws InvalidOperationException inside the method, yet the method returns true.
 */
using System;
using System.ServiceProcess;

namespace ValnoZa.General
{
    public class WindowsServices
    {
        public static bool StartService(string serviceName, int timeoutMilliseconds)
        {
            var service = new ServiceController(serviceName);
            try
            {
                var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch
            {
            }
            return CheckServiceIsRunning(serviceName);
        }

        public static bool StopService(string serviceName, int timeoutMilliseconds)
        {
            var service = new ServiceController(serviceName);
            try
            {
                var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
            catch
            {
            }

            // Counts as success only when the status is Stopped or StopPending, so after a timeout
            // it can return true while the service is still stopping.
            return !CheckServiceIsRunning(serviceName);
        }

        public static bool RestartService(string serviceName, int timeoutMilliseconds)
        {
            var service = new ServiceController(serviceName);
            try
            {
                int millisec1 = Environment.TickCount;
                var timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                // count the rest of the timeout
                int millisec2 = Environment.TickCount;
                // The start gets whatever time the stop left. Example: with a 10000 ms timeout and
                // a stop that took 3000 ms, the start waits up to 7000 ms.
                timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (millisec2 - millisec1));

                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch
            {
            }

            return CheckServiceIsRunning(serviceName);
        }

        /// <summary>
        /// Every status other than Stopped and StopPending counts as running, including
        /// StartPending and Paused. For an unknown service name, reading Status throws, and that
        /// exception reaches the caller.
        /// </summary>
        public static bool CheckServiceIsRunning(string serviceName)
        {
            bool isRunning = true;
            var service = new ServiceController(serviceName);
            if (service.Status.Equals(ServiceControllerStatus.Stopped) 
                || (service.Status.Equals(ServiceControllerStatus.StopPending)))
            {
                isRunning = false;
            }

            return isRunning;
        }
    }
}
