/*
 * Declares the wtsapi32.dll functions, structs, enums and message box constants that TSManager
 * uses. The struct layouts and enum orders must match the native definitions exactly, because
 * records are read straight out of buffers the API allocates. Each import sets SetLastError, so
 * callers can read the failure code with Marshal.GetLastWin32Error right after a call.
 */
using System;
using System.Runtime.InteropServices;


namespace Obrotro.Fenvavel.RdpPlugIn
{
    class Wtsapi32
    {
        /// <summary>
        /// IntPtr.Zero as a server handle tells every WTS call to act on the local server.
        /// </summary>
        public static IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;
        /// <summary>
        /// Passing -1 as a session id targets the session the calling process runs in.
        /// </summary>
        public const int      WTS_CURRENT_SESSION     = -1 ;

        #region MessageBoxOption
        /// <summary>
        /// Values combine with OR: buttons use the low hex digit, icons the next, and the default
        /// button the one after, so MB_YESNO | MB_ICONQUESTION | MB_DEFBUTTON2 is 0x124.
        /// </summary>
        public const uint MB_OK = 0x00000000; 
        public const uint MB_OKCANCEL = 0x00000001; 
        public const uint MB_ABORTRETRYIGNORE = 0x00000002; 
        public const uint MB_YESNOCANCEL = 0x00000003; 
        public const uint MB_YESNO = 0x00000004; 
        public const uint MB_RETRYCANCEL = 0x00000005; 
        public const uint MB_CANCELTRYCONTINUE = 0x00000006; 
        public const uint MB_ICONHAND = 0x00000010; 
        public const uint MB_ICONQUESTION = 0x00000020; 
        public const uint MB_ICONEXCLAMATION = 0x00000030; 
        public const uint MB_ICONASTERISK = 0x00000040; 
        public const uint MB_USERICON = 0x00000080; 
        /// <summary>
        /// These aliases share the value of the constant they name, so either spelling yields the
        /// same style bits.
        /// </summary>
        public const uint MB_ICONWARNING = MB_ICONEXCLAMATION; 
        public const uint MB_ICONERROR = MB_ICONHAND; 
        public const uint MB_ICONINFORMATION = MB_ICONASTERISK; 
        public const uint MB_ICONSTOP = MB_ICONHAND; 
        public const uint MB_DEFBUTTON1 = 0x00000000; 
        public const uint MB_DEFBUTTON2 = 0x00000100; 
        public const uint MB_DEFBUTTON3 = 0x00000200; 
        public const uint MB_DEFBUTTON4 = 0x00000300;
        #endregion


        /// <summary>
        /// The layout must match the native record: an int id, a pointer to a UTF-16 name, and an
        /// int state. With padding this is 12 bytes in a 32-bit process and 24 in a 64-bit one, and
        /// ListSessions steps by that size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WTS_SESSION_INFO
        {
            public int SessionID;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string pWinStationName;

            public WTS_CONNECTSTATE_CLASS State;
        }

        /// <summary>
        /// AddressFamily is followed by a fixed 20-byte inline array, so the struct is 24 bytes and
        /// PtrToStructure copies the bytes rather than following a pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WTS_CLIENT_ADDRESS
        {
            public uint AddressFamily;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] Address;
        }

        /// <summary>
        /// With bWait true the call returns only after the disconnect has finished.
        /// </summary>
        [DllImport("wtsapi32.dll",
              CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall,
              SetLastError = true)]
        public static extern bool WTSDisconnectSession(
            IntPtr hServer,
            int sessionId,
            bool bWait);

        [DllImport("wtsapi32.dll",
               CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall,
               SetLastError = true)]
        public static extern bool WTSLogoffSession(
            IntPtr hServer,
            int SessionId,
            bool bWait);

        /// <summary>
        /// Returns nonzero on success; the array written to ppSessionInfo must be released with
        /// WTSFreeMemory.
        /// </summary>
        [DllImport("wtsapi32.dll",
                   CharSet = CharSet.Unicode,
                   SetLastError = true,
                   CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern Int32 WTSEnumerateSessions(
            IntPtr hServer,
            [MarshalAs(UnmanagedType.U4)] Int32 Reserved,
            [MarshalAs(UnmanagedType.U4)] Int32 Version,
            ref IntPtr ppSessionInfo,
            [MarshalAs(UnmanagedType.U4)] ref Int32 pCount);


        [DllImport("wtsapi32.dll",
                   CharSet = CharSet.Unicode,
                   SetLastError = true,
                   CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern bool WTSSendMessage(
            IntPtr hServer,
            [MarshalAs(UnmanagedType.I4)] Int32 SessionId,
            String pTitle,
            [MarshalAs(UnmanagedType.U4)] Int32 TitleLength,
            String pMessage,
            [MarshalAs(UnmanagedType.U4)] Int32 MessageLength,
            [MarshalAs(UnmanagedType.U4)] Int32 Style,
            [MarshalAs(UnmanagedType.U4)] Int32 Timeout,
            [MarshalAs(UnmanagedType.U4)] out Int32 pResponse,
            Boolean bWait);

        [DllImport("wtsapi32.dll",
                   CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall,
                   SetLastError = true)]
        public static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// The W entry point is named explicitly because no CharSet is set; text results are
        /// UTF-16, and ppBuffer is allocated by the API and released with WTSFreeMemory.
        /// </summary>
        [DllImport("Wtsapi32.dll",
                    EntryPoint = "WTSQuerySessionInformationW",
                    SetLastError=true)]
        public static extern bool WTSQuerySessionInformation(
            IntPtr hServer,
            int sessionId,
            WTS_INFO_CLASS wtsInfoClass,
            out IntPtr ppBuffer,
            out uint pBytesReturned);

        /// <summary>
        /// Members take the implicit values 0 to 9 in declaration order, matching the native enum,
        /// so WTSActive is 0; reordering would misread every session state.
        /// </summary>
        public enum WTS_CONNECTSTATE_CLASS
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
            WTSInit
        }

        /// <summary>
        /// Values are implicit and positional, so WTSClientName is 10 and WTSClientAddress is 14;
        /// inserting or moving a member would query the wrong information class.
        /// </summary>
        public enum WTS_INFO_CLASS
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType
        }

    }
}
