using System.ServiceProcess;

namespace OtmService
{
    static class Program
    {
        /// <summary>
        ///  The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new OtmService() };
            // Run blocks until the service stops and works only when the service control manager
            // starts the program.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
