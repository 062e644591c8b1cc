/*
 * These sequential, Unicode-marshalled structs mirror the native stack configuration that the
 * listen and accept calls take. WSCONFIGW nests the winstation creation settings, a fixed inline
 * array of protocol driver entries, the winstation driver settings and the user configuration.
 * Field order and field types define the native layout, so reordering, inserting or retyping a
 * field shifts every later offset. A ByValTStr field with SizeConst N reserves N characters
 * inline, including the terminator.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Creation settings of a protocol driver.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PDCREATEW
    {
        /// <summary>
        /// A SizeConst of DLL_NAME_LENGTH + 1 leaves room for DLL_NAME_LENGTH characters plus the
        /// terminator; the marshaller truncates longer strings.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.DLL_NAME_LENGTH + 1)]
        public string PdName;
        /// <summary>
        /// Marshalled at the size of the SDCLASS enum's underlying type, so that type must match
        /// the native field.
        /// </summary>
        public SDCLASS SdClass;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.DLL_NAME_LENGTH + 1)]
        public string PdDll;
        public UInt32 PdFlag;
        public UInt32 OutBufLength;
        public UInt32 OutBufCount;
        public UInt32 OutBufDelay;
        public UInt32 InteractiveDelay;
        public UInt32 PortNumber;
    }

    /// <summary>
    /// Run-time parameters of a protocol driver.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct PDPARAMSW
    {
        /// <summary>
        /// The run-time parameters carry only the stream driver class here.
        /// </summary>
        public SDCLASS SdClass;
    }

    /// <summary>
    /// One protocol driver of a stack configuration.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct PDCONFIGW
    {
        /// <summary>
        /// Both parts are embedded inline, one after the other, with no pointers between them.
        /// </summary>
        public PDCREATEW Create;
        public PDPARAMSW Params;
    }

    /// <summary>
    /// Winstation creation settings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct WINSTATIONCREATEW
    {
        /// <summary>
        /// This is a 32-bit flag rather than a bool, so it keeps the native 4-byte size.
        /// </summary>
        public UInt32 fEnableWinStation;
        public UInt32 MaxInstanceCount;
    }

    /// <summary>
    /// Winstation driver settings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WDCONFIGW
    {
        /// <summary>
        /// The driver name is sized by WINSTATIONNAME_LENGTH, not by the DLL name length used for
        /// the fields that follow.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.WINSTATIONNAME_LENGTH + 1)]
        public string WdName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.DLL_NAME_LENGTH + 1)]
        public string WdDLL;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.WDPREFIX_LENGTH + 1)]
        public string WdPrefix;
        public UInt32 WdFlag;
        public UInt32 WdInputBufferLength;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.FARM_NAME_LENGTH + 1)]
        public string FarmName;
        public UInt32 IMEFileRemap;
        public UInt32 ModifyUnicodeKeyboard;
        public UInt32 UnicodeInjectionFlag;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.DLL_NAME_LENGTH + 1)]
        public string ReducerDLL;
        /// <summary>
        /// This is the only 16-bit field; with default packing, two padding bytes follow it so that
        /// CookieMaxSize starts on a 4-byte boundary.
        /// </summary>
        public UInt16 ReducerOverrideMask;
        public UInt32 CookieMaxSize;
        public UInt32 CookieQueryTimeout;
        public UInt32 MaxLargeLVBMemSize;
        public UInt32 MaxLargeLVBMemNum;
        public UInt32 MaxServerLVB;
        public UInt32 ThinWireFlags;
        /// <summary>
        /// Unlike the other strings there is no + 1 here, so only VCPRIORITY_LENGTH − 1 characters
        /// fit before the terminator; the same holds for Buffering and Bandwidth.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.VCPRIORITY_LENGTH)]
        public string Priority;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.VCBUFFERING_LENGTH)]
        public string Buffering;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = ICA_CONST.VCBANDWIDTH_LENGTH)]
        public string Bandwidth;
        public UInt32 TWFlowCtrlTimeout;
        public UInt32 CDMFlowCtrlTimeout;
        public UInt32 CPMFlowCtrlTimeout;
        public UInt32 SessionBandwidthCap;
        public UInt32 LineLoadingPercent;
        public UInt32 MaxICAPacketLength;
        public UInt32 CongestionMonitoring;
        public UInt32 V3MediumThresholdKbitsPerSec;
        public UInt32 V3HeavyThresholdKbitsPerSec;
        public UInt32 ActiveLatencyPeriodInSeconds;
        public UInt32 DriveOptimizeDisable;
        public UInt32 DirectoryCachingTimeoutInMs;
        public UInt32 StartThreshold;
        public UInt32 StopThreshold;
        public UInt32 EnableMouseFeedback;
        public UInt32 CredentialsQueryTimeout;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct OEMID
    {
        /// <summary>
        /// Under CharSet.Unicode each char is marshalled as two bytes, so the id takes 8 bytes
        /// inline.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public char[] id;
    }

    /// <summary>
    /// User configuration part of the winstation settings.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WINSTATIONCONFIGW
    {
        public OEMID OEMId;
    }

    /// <summary>
    /// The stack configuration passed to the listen and accept calls.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WSCONFIGW
    {
        public WINSTATIONCREATEW Create;
        /// <summary>
        /// Marshalled as MAX_PDCONFIG consecutive PDCONFIGW entries inline, not as a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = ICA_CONST.MAX_PDCONFIG)]
        public PDCONFIGW[] Pd;
        public WDCONFIGW Wd;
        public WINSTATIONCONFIGW Config;
    }
}
