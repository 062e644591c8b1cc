using System.ComponentModel;
using Obrotro.Diagnostics;

namespace Obrotro.Euem.Sems.Service
{
    [RunInstaller(true)]
    [TracingModule("MF_Service_SEMS", "6F1D2C3B-4A5E-4F60-8B7C-9D0E1F2A3B4C")]
    public class SemsCdfTraceModule : TraceModule { }

    /// <summary>The service's CDF trace, shared by the service and the classes it hands to the library.</summary>
    public static class SEMSTracer
    {
        public static readonly Trace CDFTrace = new Trace(typeof(SemsCdfTraceModule));

        public static void Trace(string msg, params object[] args)
        {
            CDFTrace.TraceMsg(msg, args);
        }
    }
}
