/*
 * Process entry point that hands a single SemsService instance to the Windows service control
 * dispatcher.
 */
using System.ServiceProcess;

namespace Obrotro.Euem.Sems.Service
{
    static class ServiceEntryPoint
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] { new SemsService() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
