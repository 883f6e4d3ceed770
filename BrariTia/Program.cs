using System.ServiceProcess;

namespace BrariTia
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
				new BrariTia() 
			};
            // Blocks until the service stops; only works when started by the service control
            // manager.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
