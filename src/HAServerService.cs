/*
 * Windows service entry: OnStart only builds a ServerServiceController, and OnStop hands it true
 * through StoptHAServerService.
 */
using System.ServiceProcess;
using HAServerService.Controller;

[assembly: log4net.Config.XmlConfigurator(Watch = false)]

namespace HAServerService
{
    /// <summary>
    /// The Windows service; under Mono, mono-service hosts it.
    /// </summary>
    public class HAServerService : ServiceBase
    {
        private ServerServiceController controller;

        public HAServerService()
        {
            // This name must match the one the service is installed under.
            ServiceName = "HAServerService";
        }

        protected override void OnStart(string[] args)
        {
            controller = new ServerServiceController();
        }

        protected override void OnStop()
        {
            controller.StoptHAServerService(true);
        }
    }
}
