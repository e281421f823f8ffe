/*
 * Starts the process as a Windows service running one HAServerService instance.
 */
using System.ServiceProcess;

namespace HAServerService
{
    internal static class Program
    {
        private static void Main()
        {
            ServiceBase[] ServicesToRun = { new HAServerService() };

            ServiceBase.Run(ServicesToRun);
        }
    }
}
