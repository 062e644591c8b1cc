/*
 * Sets the debug-support registry path and starts logging, then passes the agent service to
 * ServiceBase.Run, which blocks while the Windows service runs.
 */
using System.ServiceProcess;
using Obrotro.Fenvavel.DorraZo;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    internal static class Program
    {
        private static void Main()
        {
            DebugSupport.RegistryPath = @"Software\Obrotro\VirtualDesktopAgent";
            Log.Init( typeof( CdfModule ), "Workstation Agent" );

            ServiceBase[] servicesToRun = new ServiceBase[] { new AgentService() };
            ServiceBase.Run( servicesToRun );
        }
    }
}
