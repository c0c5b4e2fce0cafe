using System.ServiceProcess;

namespace TivoOffloadService
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            // Runs the single shared service instance under the Windows service control manager.
            var servicesToRun = new ServiceBase[] 
			{ 
                TivoOffloadService.GetInstance()
			};
            ServiceBase.Run(servicesToRun);
        }
    }
}
