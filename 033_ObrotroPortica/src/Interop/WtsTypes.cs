using System;
using System.Runtime.InteropServices;

namespace Obrotro.Portica.Interop
{
    /// <summary>
    /// Information classes of WTSQuerySessionInformation; the values follow the native enum.
    /// </summary>
    enum WTS_INFO_CLASS
    {
        WTSClientProtocolType = 16,
    }

    /// <summary>
    /// Connection states of a session, numbered as in the native enum.
    /// </summary>
    enum WTS_CONNECTSTATE_CLASS
    {
        WTSActive,
        WTSConnected,
        WTSConnectQuery,
        WTSShadow,
        WTSDisconnected,
        WTSIdle,
        WTSListen,
        WTSReset,
        WTSDown,
        WTSInit,
    }

    /// <summary>
    /// One entry of the array that WTSEnumerateSessions returns (native layout).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WTS_SESSION_INFO
    {
        public UInt32 SessionId;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string WinStationName;
        public WTS_CONNECTSTATE_CLASS State;
    }
}
