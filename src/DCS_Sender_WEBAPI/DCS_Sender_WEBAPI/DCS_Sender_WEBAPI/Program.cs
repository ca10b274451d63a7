using System.ServiceProcess;

namespace DCS_Sender_WEBAPI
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
                new DCS_Sender_WEBAPI()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
