/*
 * Lists the kinds of data that can be published, exposed to COM under a fixed GUID with explicit,
 * contiguous integer values 0 through 8, which COM clients see as plain integers.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Euem.Sems.SemsComPluginTypes
{
    [Guid("D5615322-4C1F-4c94-84D4-EF09D9DB6CA6")]
    [ComVisible (true)]
    public enum SemsPublishedDataType
    {
        IcaRoundtripResult       = 0,
        ClientConnect            = 1,
        ClientDisconnect         = 2,
        SessionTerminate         = 3,
        Autoreconnect            = 4,
        ServerStartup            = 5,
        ClientStartup            = 6,
        UnresponsiveApplication  = 7,
        ApplicationLaunch        = 8
    };
}
