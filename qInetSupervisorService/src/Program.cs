/*
 * Entry point that hands a single Service1 instance to the service control manager through
 * ServiceBase.Run, which blocks until the service ends.
 */
using System.ServiceProcess;

namespace qInetSupervisorService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
