using System.Linq;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.Diagnostics.Events.Library
{
    /// <summary>
    /// A class that provides a monotonically increasing time stamp.
    /// </summary>
    /// <remarks>
    /// This implementation uses Performance Counter APIs from Windows, which are known to be
    /// problematic on multiprocessor and multicore systems with some vendors CPUs.
    /// </remarks>
    public static class HighResolutionTime
    {
        private static bool m_usePerfCounter = false;

        [DllImport("kernel32.dll")]
        private static extern short QueryPerformanceCounter(ref long x);

        [DllImport("kernel32.dll")]
        private static extern short QueryPerformanceFrequency(ref long x);

        /// <summary>
        /// Returns the current value of the counter, potentially a time stamp.
        /// </summary>
        public static long Now
        {
            get
            {
                // Callers cannot tell a failed probe from a real reading, because when the
                // frequency query reported failure the counter is never read and the result is 0.
                if (m_usePerfCounter)
                {
                    long count = 0;
                    // The return value of QueryPerformanceCounter is ignored, so if the call fails
                    // the result is 0.
                    QueryPerformanceCounter(ref count);
                    return count;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// The constructor verifies that the counter is available and working.
        /// </summary>
        static HighResolutionTime()
        {
            m_usePerfCounter = false;

            long freq = 0;

            // A zero result means no performance counter is available. The frequency value itself
            // is never used, so Now returns raw counter ticks, not a time unit.
            if (QueryPerformanceFrequency(ref freq) == 0)
            {
                m_usePerfCounter = false;
            }
            else
            {
                m_usePerfCounter = true;
            }
        }
    }
}
