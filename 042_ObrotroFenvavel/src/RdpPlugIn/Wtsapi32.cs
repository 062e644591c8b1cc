using System;
using System.Runtime.InteropServices;

namespace Obrotro.Fenvavel.RdpPlugIn
{
    class Wtsapi32
    {
        // hServer
        public static IntPtr WTS_CURRENT_SERVER_HANDLE = IntPtr.Zero;

        // sessionid
        public const int WTS_CURRENT_SESSION = -1;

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
        /// Warning, error, information and stop share their values with exclamation, hand and
        /// asterisk; they are aliases rather than separate styles.
        /// </summary>
        public const uint MB_ICONWARNING = 0x00000030;
        public const uint MB_ICONERROR = 0x00000010;
        public const uint MB_ICONINFORMATION = 0x00000040;
        public const uint MB_ICONSTOP = 0x00000010;

        public const uint MB_DEFBUTTON1 = 0x00000000;
        public const uint MB_DEFBUTTON2 = 0x00000100;
        public const uint MB_DEFBUTTON3 = 0x00000200;
        public const uint MB_DEFBUTTON4 = 0x00000300;

        /// <summary>
        /// The connection state of a client session.
        /// </summary>
        public enum WTS_CONNECTSTATE_CLASS
        {
            /// <summary>
            /// A user is logged on to the WinStation. This state occurs when a user is signed in and actively connected to the device.
            ///</summary>
            WTSActive = 0,

            /// <summary>
            /// The WinStation is connected to the client.
            /// </summary>
            WTSConnected = 1,

            ///<summary>
            /// The WinStation is in the process of connecting to the client.
            /// </summary>
            WTSConnectQuery = 2,

            ///<summary>
            /// The WinStation is shadowing another WinStation.
            /// </summary>
            WTSShadow = 3,

            /// <summary>
            /// The WinStation is active but the client is disconnected.
            /// This state occurs when a user is signed in but not actively connected to the device, such as when the user has chosen to exit to the Welcome screen.
            /// </summary>
            WTSDisconnected = 4,

            /// <summary>
            /// The WinStation is waiting for a client to connect.
            /// </summary>
            WTSIdle = 5,

            /// <summary>
            /// The WinStation is listening for a connection. A listener session waits for requests for new client connections. No user is logged on a listener session. A listener session cannot be reset, shadowed, or changed to a regular client session.
            /// </summary>
            WTSListen = 6,

            /// <summary>
            /// The WinStation is being reset.
            /// </summary>
            WTSReset = 7,

            /// <summary>
            /// The WinStation is down due to an error.
            /// </summary>
            WTSDown = 8,

            /// <summary>
            /// The WinStation is initializing.
            /// </summary>
            WTSInit = 9
        }

        /// <summary>
        /// Structure representing the session information.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WTS_SESSION_INFO
        {
            /// <summary>
            /// The field order and types must match the native WTS_SESSION_INFO, because TSManager
            /// walks the native array using this struct's marshalled size.
            /// </summary>
            public Int32 SessionID;

            /// <summary>
            /// Marshalled as a copied Unicode string, which means the native buffer can be freed
            /// after every element has been read.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public String pWinStationName;

            public WTS_CONNECTSTATE_CLASS State;
        }

        /// <summary>
        /// Structure that contains client network address information.
        /// </summary>
        public struct WTS_CLIENT_ADDRESS
        {
            public uint AddressFamily;
            /// <summary>
            /// Fixed at 20 bytes to match the native inline array, so PtrToStructure reads the
            /// record in place without following a pointer.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] Address;
        };

        /// <summary>
        /// Returns int rather than bool; callers treat any non-zero value as success.
        /// </summary>
        [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessionsW", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int WTSEnumerateSessions(
               System.IntPtr hServer,
               [MarshalAs(UnmanagedType.U4)] int Reserved,
               [MarshalAs(UnmanagedType.U4)] int Version,
               ref IntPtr ppSessionInfo,
               [MarshalAs(UnmanagedType.U4)] ref int pCount);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSDisconnectSession(
               System.IntPtr hServer,
               int sessionId,
               bool bWait);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern bool WTSLogoffSession(
               System.IntPtr hServer,
               int SessionId,
               bool bWait);

        /// <summary>
        /// Unicode entry point; the title and message lengths are byte counts of the UTF-16 text.
        /// </summary>
        [DllImport("wtsapi32.dll", EntryPoint = "WTSSendMessageW", SetLastError = true, CharSet = CharSet.Unicode)]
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

        /// <summary>
        /// Only memory handed out by WTSEnumerateSessions or WTSQuerySessionInformation goes here.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        public static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Values run from 0 in the order written, and that ordinal is passed to the native call,
        /// so entries must not be reordered or inserted.
        /// </summary>
        public enum WTS_INFO_CLASS
        {
            WTSInitialProgram, WTSApplicationName, WTSWorkingDirectory,
            WTSOEMId, WTSSessionId, WTSUserName, WTSWinStationName, WTSDomainName,
            WTSConnectState, WTSClientBuildNumber, WTSClientName, WTSClientDirectory,
            WTSClientProductId, WTSClientHardwareId, WTSClientAddress, WTSClientDisplay,
            WTSClientProtocolType
        }

        /// <summary>
        /// Both outputs are valid only when the call returns true; the buffer must then be released
        /// with WTSFreeMemory.
        /// </summary>
        [DllImport("Wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool WTSQuerySessionInformation(
             IntPtr hServer
            , int sessionId
            , WTS_INFO_CLASS wtsInfoClass
            , out IntPtr ppBuffer
            , out uint pBytesReturned
        );
    }
}
