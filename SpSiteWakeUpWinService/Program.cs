/*
 * Starts the SiteWakeUpService as the only Windows service in this process and hands control to
 * the service control manager.
 */
using System.ServiceProcess;

namespace SpSiteWakeUpWinService
{
    static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
			{
				new SiteWakeUpService()
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
