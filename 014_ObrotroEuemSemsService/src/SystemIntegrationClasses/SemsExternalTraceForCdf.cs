/*
 * Adapts the library's trace interface to the service's CDF trace, forwarding each message, with
 * or without format arguments, to the Trace it was given.
 */
using Obrotro.Euem.Sems.Library.Tracing;

namespace Obrotro.Euem.Sems.Service.SystemIntegrationClasses
{
    /// <summary>Passes the library's trace lines to the service's CDF trace.</summary>
    public class SemsExternalTraceForCdf : ISemsExternalTrace
    {
        readonly Obrotro.Diagnostics.Trace cdfTrace;

        public SemsExternalTraceForCdf(Obrotro.Diagnostics.Trace cdfTrace)
        {
            this.cdfTrace = cdfTrace;
        }

        public void TraceMsg(string msg)
        {
            // The message is passed without format arguments.
            cdfTrace.TraceMsg(msg);
        }

        public void TraceMsg(string msg, params object[] args)
        {
            cdfTrace.TraceMsg(msg, args);
        }
    }
}
