using System.ServiceProcess;

namespace LogonSlack
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new LogonSlackService()
            };
            // Blocks until the service stops; the process must be started by the Service Control
            // Manager.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
