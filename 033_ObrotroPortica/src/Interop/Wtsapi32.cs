/*
 * Wraps two Wtsapi32 calls so callers receive managed data: an array of session records, or a
 * session's client protocol type. Each wrapper copies out of the buffer the native call allocated,
 * then frees that buffer with WTSFreeMemory.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Portica.Interop
{
    class Wtsapi32
    {
        /// <summary>
        /// Zero is the handle value the WTS functions accept for the server the process runs on.
        /// </summary>
        public static readonly IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        [DllImport("Wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern void WTSFreeMemory(IntPtr pMemory);
        [DllImport("Wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool WTSEnumerateSessions(IntPtr hServer,
                                                UInt32 Reserved,    // must be 0
                                                UInt32 Version ,    // must be 1
                                                out IntPtr ppSessionInfo,
                                                out UInt32 count);

        [DllImport("Wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool WTSQuerySessionInformation(
            IntPtr hServer,
            UInt32 sessionId,
            WTS_INFO_CLASS wtsInfoClass,
            out IntPtr ppBuffer,
            out UInt32 bytesReturned);

        /// <summary>
        /// On success, the native array is read entry by entry, advancing the pointer by the
        /// marshalled struct size; on failure, sessionInfos stays null. For example, three sessions
        /// are read at offsets 0, S and 2S, where S is that size.
        /// </summary>
        public static bool WTSEnumerateSessions(
            IntPtr hServer,
            UInt32 reserved,
            UInt32 version,
            out WTS_SESSION_INFO[] sessionInfos)
        {
            bool statRet = false;
            sessionInfos = null;

            UInt32 count;
            IntPtr pPtr;
            statRet = WTSEnumerateSessions(hServer, reserved, version, out pPtr, out count);
            if (statRet)
            {
                sessionInfos = new WTS_SESSION_INFO[count];
                IntPtr loc = pPtr;
                for (int i = 0; i < count; i++)
                {
                    sessionInfos[i] = (WTS_SESSION_INFO)Marshal.PtrToStructure(loc,typeof(WTS_SESSION_INFO));
                    loc += Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                }
                WTSFreeMemory(pPtr);
            }
            return statRet;
        }

        /// <summary>
        /// WTSClientProtocolType returns a 16-bit value, so any other byte count is reported as
        /// failure. protocolType stays Console whenever the call fails or the size is wrong, and
        /// the buffer is freed whenever the native call succeeded.
        /// </summary>
        public static bool WTSQuerySessionProtocolType(
            IntPtr hServer,
            UInt32 sessionId,
            out WTS_CLIENTPROTOCOLTYPE protocolType)
        {
            protocolType = WTS_CLIENTPROTOCOLTYPE.Console; // assume console for now
            UInt32 bytesReturned;
            IntPtr pData;
            bool statRet = WTSQuerySessionInformation(hServer, sessionId, WTS_INFO_CLASS.WTSClientProtocolType,
                                                out pData, out bytesReturned);
            if (statRet)
            {
                if (bytesReturned == 2)
                {
                    Int16 t = Marshal.ReadInt16(pData);
                    protocolType = (WTS_CLIENTPROTOCOLTYPE)t;
                }
                else
                {
                    statRet = false;
                }
                // cleanup pData
                WTSFreeMemory(pData);
            }
            return statRet;

        }
    }
}
