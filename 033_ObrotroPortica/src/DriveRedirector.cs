/*
 * Reads the client drive mapping settings through the group policy accessors and packs them into a
 * fixed structure of ten 32-bit values. It sends that structure with its own device control code
 * through the Send method inherited from LegacyCdmRedirector and returns what Send reports.
 * Everything else comes from the base class.
 */
using System;
using System.Runtime.InteropServices;
using Obrotro.ICA;
using Obrotro.GroupPolicy.Accessors;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica
{
    /// <summary>
    /// The client drive mapping driver: bound and unbound like the legacy redirectors, and also
    /// configured with the drive mapping settings.
    /// </summary>
    class DriveRedirector : LegacyCdmRedirector
    {
        /// <summary>
        /// Built like the Windows CTL_CODE macro: the device type in the top 16 bits, function
        /// number 0x803 shifted left by 2, and zero access and method bits.
        /// </summary>
        private const uint IOCTL_CDM_SET_CONFIGURATION = ((uint)DEVICE_TYPE.UNKNOWN << 16) | (0x803 << 2);

        /// <summary>
        /// Sequential layout marshals the fields in declaration order as ten 32-bit values, so
        /// adding, removing or reordering a field changes the bytes sent.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CDM_CONFIGURATION
        {
            public UInt32 RequestTimeout;
            public UInt32 MaxNetCmds;
            public UInt32 CacheTimeout;
            public UInt32 DirCacheTimeout;
            public UInt32 RemovableCacheTimeout;
            public UInt32 CacheSize;
            public UInt32 CacheFlags;
            public UInt32 ExecuteFromMappedDrive;
            public UInt32 DisableAsyncRead;
            public UInt32 DisableAsyncWrite;
        }

        public DriveRedirector(string name, string path) : base(name, path)
        {
        }

        public override bool SetConfiguration()
        {
            CDMSettingsAccessors settings = new CDMSettingsAccessors(LockSetting.Automatic, CacheSetting.No);
            CDM_CONFIGURATION config = new CDM_CONFIGURATION();
            // The numeric settings are cast straight to UInt32. Under the default unchecked
            // context, an out-of-range value wraps instead of throwing.
            config.RequestTimeout = (UInt32)settings.RequestTimeout;
            config.MaxNetCmds = (UInt32)settings.MaxNetCmds;
            config.CacheTimeout = (UInt32)settings.CacheTimeout;
            config.DirCacheTimeout = (UInt32)settings.DirCacheTimeout;
            config.RemovableCacheTimeout = (UInt32)settings.RemovableCacheTimeout;
            config.CacheSize = (UInt32)settings.CacheSize;
            config.CacheFlags = (UInt32)settings.CacheFlags;
            // The flags are sent as 1 for true and 0 for false because the structure holds only
            // 32-bit integers.
            config.ExecuteFromMappedDrive = settings.ExecuteFromMappedDrive ? 1u : 0u;
            config.DisableAsyncRead = settings.DisableAsyncRead ? 1u : 0u;
            config.DisableAsyncWrite = settings.DisableAsyncWrite ? 1u : 0u;
            return Send(IOCTL_CDM_SET_CONFIGURATION, config);
        }
    }
}
