using System.ServiceProcess;
using log4net.Config;

namespace WindowsServiceTasaCambio
{
    static class Program
    {
        /// <summary>
        /// El punto de entrada principal para la aplicación.
        /// </summary>
        static void Main()
        {
            // Configurar Log4net
            XmlConfigurator.Configure();

            // The service only runs under the Service Control Manager, and starting it directly as
            // a console exe does not host it.
            ServiceBase[] ServicesToRun = new ServiceBase[] { new ServicioTasaCambio() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
