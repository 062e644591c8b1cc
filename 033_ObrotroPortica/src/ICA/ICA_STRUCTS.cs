/*
 * Mirrors native structures as value types whose field order, sizes and padding have to match the
 * native definitions byte for byte. Sequential layout keeps declaration order, and default packing
 * aligns each field to its own size, so a small field before a larger one leaves a gap. Strings
 * are inline character arrays sized from ICA_CONST. The client data, configuration, credential and
 * WAN scaler structures are passed by reference to the Pica declarations, whose native calls read
 * or fill them.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Portica.ICA
{
    #region Structures

    /// <summary>
    /// MaxCookieSize needs two-byte alignment, so one padding byte follows Version: MaxCookieSize
    /// sits at offset 2 and the structure is 4 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct ICA_COOKIE_CAPABILITY
    {
        public byte Version;
        public ushort MaxCookieSize;
    }

    /// <summary>
    /// Carries no StructLayout attribute, but C# structs default to sequential layout, so it
    /// marshals in declared order like the rest.
    /// </summary>
    struct ICA_DISPLAY_IOCTL
    {
        public ICA_CHANNEL_COMMAND Cmd;
        public UInt32 DisplayIOCtlFlags;
        public UInt32 cbDisplayIOCtlData;
    };

    [StructLayout(LayoutKind.Sequential)]
    struct ICA_DISPLAY_SET_TO_LOCAL
    {
        public ICA_CHANNEL_COMMAND Cmd;
        public UInt32 restoreConsole;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ICA_EXTENDED_TERMINATE_REASON
    {
        public Byte reason;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct ICA_KEYBOARD_TYPEINFO
    {
        public UInt32 reserved;
        public UInt32 keyboardType;
        public UInt32 keyboardSubType;
        public UInt32 keyboardFunctionKey;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ICA_MAX_COLOR_DEPTH
    {
        public UInt32 reserved;
        public UInt32 MaxColorDepth;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ICA_REDRAW_RECTANGLE
    {
        public ICA_CHANNEL_COMMAND Cmd;
        public SMALL_RECT Rect;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ICA_SESSIONID_DATA
    {
        public UInt32 Reserved;
        public UInt32 SessionId;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ICA_SESSION_RES_INFO
    {
        public UInt32 reserved;
        public UInt32 RequestedXRes;
        public UInt32 RequestedYRes;
        public UInt32 RequestedBPP;
        public UInt32 SessionXRes;
        public UInt32 SessionYRes;
        public UInt32 SessionBPP;
        public UInt32 Reason; // Use RESOLUTIONCHANGEREASON
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ICA_TIME_SINCE_LAST_INPUT
    {
        public UInt64 timeSinceLastInput;
    }

    /// <summary>
    /// Four 16-bit edges make 8 bytes, the same shape as SMALL_RECT, but the two are separate types
    /// and do not convert into each other.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct ICA_TWRECTI
    {
        public Int16 left;
        public Int16 top;
        public Int16 right;
        public Int16 bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ICA_TW_MONITOR_INFO
    {
        public ICA_TWRECTI Rect;
        public ICA_TWRECTI WorkArea;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct ICA_TW_SETTINGS_DATA
    {
        /// <summary>
        /// Fixes the element count of TwRegSettings at marshal time, so it must equal the native
        /// array length.
        /// </summary>
        const int NUM_OF_THINWIRE_REG_SETTINGS = 15;

        public UInt32 noise;

        /// <summary>
        /// Copied inline as 15 UInt32 values, 60 bytes, making the structure 4 + 60 + 4 + 4 = 72
        /// bytes; a managed array shorter than 15 elements makes marshaling to native throw, and
        /// elements past 15 are not copied.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = NUM_OF_THINWIRE_REG_SETTINGS)]
        public UInt32[] TwRegSettings;

        public UInt32 LargeMemSize;
        public UInt32 LargeMemNum;
    }

    /// <summary>
    /// Structure for reporting server time when sending a KeepAlive message
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct KEEP_ALIVE_INFO
    {
        //
        // Seconds to wait before sending idle keep-alive
        //
        public UInt32 KeepAliveDelay;
        //
        // Whether to force sending the time
        //
        public UInt32 ForcePing;
        //
        // Whether to write the msround trip time into the registry
        //
        public UInt32 WritePingTimeToReg;
        //
        // Tick at last input we received from the client
        //
        public Int64 LastTick; // Last input tick on server/client
    }

    /// <summary>
    /// With CharSet.Unicode each ByValTStr counts UTF-16 characters, so UserName and Domain take
    /// 257 characters (514 bytes) each and ServerName 1025 (2050 bytes), 3078 bytes in all.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    struct PICADDAPI_CLIENT_DATA
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (ICA_CONST.USERNAME_LENGTH + 1))]
        public string UserName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (ICA_CONST.DOMAIN_LENGTH + 1))]
        public string Domain;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (ICA_CONST.SERVERNAME_LENGTH + 1))]
        public string ServerName;
    }

    /// <summary>
    /// Its strings make it non-blittable, so when passed by reference the marshaler copies it to a
    /// native buffer and back instead of pinning it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    struct PICADDAPI_CONFIG
    {
        public UInt32 KeyboardLayout;
        public UInt32 KeyboardType;
        public UInt32 PreferredIconBPP;
        public UInt32 KeyboardSubType;
        public UInt32 KeyboardFunctionKey;
        public UInt32 InputLocale;
        public UInt32 MaxColorDepth;
        public UInt32 HorizontalRes;
        public UInt32 VerticalRes;
        public UInt32 EncodingType;
        public UInt32 SerialNumber;
        public UInt32 ClientBuildNumber;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (ICA_CONST.CLIENTVERSION_LENGTH + 1))]
        public string ClientVersion;

        public UInt32 ClientHardwareId;
        /// <summary>
        /// A two-byte field followed by a four-byte Boolean, so two padding bytes follow it.
        /// </summary>
        public UInt16 ClientProductId;

        /// <summary>
        /// UnmanagedType.Bool marshals each of these flags as a four-byte integer, zero for false
        /// and any nonzero value read back as true.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public Boolean MousePresent;

        [MarshalAs(UnmanagedType.Bool)]
        public Boolean ClientDoubleClickSupport;

        [MarshalAs(UnmanagedType.Bool)]
        public Boolean EnableWindowsKey;

        [MarshalAs(UnmanagedType.Bool)]
        public Boolean IsAutoReconnect;

        [MarshalAs(UnmanagedType.Bool)]
        public Boolean IsPassthrough;

        [MarshalAs(UnmanagedType.Bool)]
        public Boolean PromptForPassword;

        [MarshalAs(UnmanagedType.Bool)]
        public Boolean DisableCtrlAltDel;
        [MarshalAs(UnmanagedType.Bool)]
        public Boolean IsSmartCard;

        [MarshalAs(UnmanagedType.Bool)]
        public Boolean IsSeamless;


        [MarshalAs(UnmanagedType.Bool)]
        public Boolean WantThinwire2;

        /// <summary>
        /// Three bytes in a row followed by a UInt32, so one padding byte comes before
        /// WDVersionHigh.
        /// </summary>
        public Byte HightestSupportedVersion;
        public Byte LowestSupportedVersion;
        public Byte ClientEncryptionLevel;

        #region MRU interface additions
        // Used to track the framework version of the Desktop client. 0 is the baseline.
        public UInt32 WDVersionHigh;
        #endregion
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (ICA_CONST.CLIENTADDRESS_LENGTH + 1))]
        public string ClientAddress; // IP address of client

        public UInt32 ClientAddressFamily; //!< IP address family
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (ICA_CONST.CLIENTNAME_LENGTH + 1))]
        public string ClientName; // Computer name of client
        public UInt32 ICABufferLength;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (ICA_CONST.DIRECTORY_LENGTH + 1))]
        public string ClientDirectory; // Directory to launch client from.

        /// <summary>
        /// Sized without the extra one, so at most 63 characters survive marshaling.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.LAUNCHREF_BASE64LENGTH)]
        public string LaunchRef; // base-64 Encoded session launch ID

        /// <summary>
        /// InitialProgram and WorkDirectory hold 256 characters including the terminator, one fewer
        /// than ClientDirectory above.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.DIRECTORY_LENGTH)]
        public string InitialProgram; // Program to launch on the server

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.DIRECTORY_LENGTH)]
        public string WorkDirectory; // Work directory for specified program
        /// <summary>
        /// Two bytes followed by a UInt32, so two padding bytes precede Tw2MaxCacheObjSize.
        /// </summary>
        public Byte Tw2CachePower;
        public Byte Tw2CacheHandlePower;
        public UInt32 Tw2MaxCacheObjSize;
        public UInt32 Tw2MinDiskCacheObjSize;

        [MarshalAs(UnmanagedType.Bool)]
        public Boolean bWanScalersPresent;
    }


    [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    struct PICADDAPI_CREDENTIALS
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (ICA_CONST.USERNAME_LENGTH + 1))]
        public string UserName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (ICA_CONST.DOMAIN_LENGTH + 1))]
        public string Domain;

        public UInt32 PasswordSize;

        /// <summary>
        /// Only the address is marshaled; the buffer behind it, whose length is PasswordSize, is
        /// not copied and has to be read from unmanaged memory. In a 64-bit process the pointer
        /// takes 8 bytes and is aligned to 8.
        /// </summary>
        public IntPtr PasswordData;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (ICA_CONST.TICKETTYPE_LENGTH + 1))]
        public string TicketType;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = (ICA_CONST.TICKET_LENGTH + 1))]
        public string Ticket;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct SMALL_RECT
    {
        public Int16 Left;
        public Int16 Top;
        public Int16 Right;
        public Int16 Bottom;
    }

    /// <summary>
    /// No CharSet is given, so the ANSI default applies: VcName is an inline 8-byte buffer holding
    /// at most 7 single-byte characters plus the terminator.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct VCNAME
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.VC_NAME_LENGTH + 1)]
        public string VcName;
    }

    /// <summary>
    /// Each byte field is followed by a UInt32, so three padding bytes sit after every byte: four
    /// byte/UInt32 pairs take 32 bytes, and the three Booleans, marshaled as four-byte integers by
    /// default, add 12, for 44 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct WANSCALER_QUERY_OPTIMIZED_OUTBUF
    {
        public byte IcaClientProtocolVersion;

        public UInt32 IcaClientFlags;

        public byte ClientWsProtocolVersion;

        public UInt32 ClientWsFlags;

        public byte ServerWsProtocolVersion;

        public UInt32 ServerWsFlags;

        public byte CpsServerProtocolVersion;

        public UInt32 CpsServerFlags;

        public Boolean bCompressionDisabled;

        public Boolean bPrinterCompressionDisabled;

        public Boolean bWanScalerFlowControlEnabled;
    }
    

    #endregion Structures
}
