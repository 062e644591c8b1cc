/*
 * Declares an empty trace module tagged with a name and identifier, and builds one shared Trace
 * from that module type for callers to log through.
 */
using System.ComponentModel;
using Obrotro.Diagnostics;

namespace CDE
{
    #region TraceModule

    [TracingModule("ICA_CDE_StressEvents", "BD767837-DAED-400C-82A2-386D0F24F3AB")]
    [RunInstaller(true)]
    public class CdeStressTraceModule : TraceModule
    {

    }
    #endregion


    /// <summary>
    /// This class exposes the trace object
    /// </summary>
    public static class CdeStress
    {
        public static Trace Cdf;

        /// <summary>
        /// The static constructor runs before the first use of CdeStress, so callers never read Cdf
        /// before it is set.
        /// </summary>
        static CdeStress()
        {
            Cdf = new Trace(typeof(CdeStressTraceModule));
        }
    }
}
