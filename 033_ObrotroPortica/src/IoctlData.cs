/*
 * Declares the sequential Unicode structures carried in bind and unbind requests, each ending with
 * a 32-character transport name buffer.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Portica
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct IOCTL_CDM_BIND_INFO
    {
        public UInt32   Status;
        public UInt32   FaultParameter;
        public UInt32   LogonId;
        /// <summary>
        /// A UInt64 that follows three UInt32 fields is aligned to 8 bytes under default packing,
        /// so 4 bytes of padding follow LogonId and the handle starts at offset 16, not 12.
        /// </summary>
        public UInt64   IcaDeviceHandle;
        public UInt32   Version;
        public UInt32   QualityOfService;
        public UInt32   CacheSize;
        public UInt32   CacheAlwaysWT;
        public UInt32   UserPolicy_Driver;
        public UInt32   TransportNameLength;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string TransportName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct IOCTL_CDM_UNBIND_INFO
    {
        public UInt32 Status;
        public UInt32 FaultParameter;
        public UInt32 LogonId;
        public UInt64 IcaDeviceHandle;
        public UInt32 ForceLevel;
        public UInt32 TransportNameLength;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string TransportName;
    }
}
