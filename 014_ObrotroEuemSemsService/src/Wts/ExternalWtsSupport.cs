/*
 * Reads one string-valued property of a Terminal Services session on the local server through the
 * wtsapi32 API. When the call fails it traces the Win32 error code and returns null. On success
 * the native buffer the API allocated is released after its text is copied into a managed string.
 */
using System;
using System.Runtime.InteropServices;
using Obrotro.Euem.Sems.Library;

namespace Obrotro.Euem.Sems.Service.Wts
{
    /// <summary>Session information from the Terminal Services API of this server.</summary>
    public class ExternalWtsSupport : IExternalWtsSupport
    {
        /// <summary>
        /// Zero is the handle value the API takes to mean the server the process runs on.
        /// </summary>
        static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        readonly Obrotro.Diagnostics.Trace trace;

        public ExternalWtsSupport(Obrotro.Diagnostics.Trace trace)
        {
            this.trace = trace;
        }

        /// <summary>Null when the query fails.</summary>
        public string GetWtsSessionStringValue(uint sessionId, WtsQueryType queryItem)
        {
            IntPtr buffer;
            uint bytesReturned;
            // bytesReturned is not used; the string is read from the buffer up to its terminating
            // null instead.
            if (!NativeMethods.WTSQuerySessionInformation(WTS_CURRENT_SERVER_HANDLE, sessionId, queryItem, out buffer, out bytesReturned))
            {
                // GetLastWin32Error gives the failure code only because the import sets
                // SetLastError, and it must be read before any other native call.
                trace.TraceMsg("WTSQuerySessionInformation {0} for session {1} failed with error {2}", queryItem, sessionId, Marshal.GetLastWin32Error());
                return null;
            }
            try
            {
                return Marshal.PtrToStringUni(buffer);
            }
            finally
            {
                // The finally frees the API-allocated buffer even if the string copy throws.
                NativeMethods.WTSFreeMemory(buffer);
            }
        }

        static class NativeMethods
        {
            [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "WTSQuerySessionInformationW")]
            public static extern bool WTSQuerySessionInformation(IntPtr hServer, uint sessionId, WtsQueryType wtsInfoClass,
                out IntPtr ppBuffer, out uint pBytesReturned);

            [DllImport("wtsapi32.dll")]
            public static extern void WTSFreeMemory(IntPtr pMemory);
        }
    }
}
