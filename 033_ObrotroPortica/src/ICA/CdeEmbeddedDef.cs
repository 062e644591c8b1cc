/*
 * Declares the sequential Unicode structures for channel bind and channel status information.
 */
using Obrotro.Portica.ICA;
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Portica.ICA
{
    /// <summary>
    /// Structure to hold information on opening channel
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal unsafe struct IOCTL_ICA_CHANNEL_BIND_INFO
    {
        public uint Version;
        public uint Status;
        public uint ChannelNo;
        public uint LocalHandle;
        public uint MemberPort;
        public uint LoVChannelCount;
        /// <summary>
        /// A raw pointer, which is why the struct is unsafe; its size is 4 or 8 bytes depending on
        /// process bitness, so the offsets of the two name buffers that follow differ between
        /// 32-bit and 64-bit builds.
        /// </summary>
        public void* ModuleInfoPtr;
        /// <summary>
        /// A fixed inline buffer whose length in characters comes from
        /// VirtualChannelConstants.IOCTLCORE_DRIVERNAME_LENGTH; longer strings are truncated.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = VirtualChannelConstants.IOCTLCORE_DRIVERNAME_LENGTH)]
        public string ChannelName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = VirtualChannelConstants.IOCTLCORE_DRIVERNAME_LENGTH)]
        public string DriverName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal unsafe struct IOCTL_ICA_CHANNEL_STATUS_INFO
    {
        public uint Command;
        public uint VersionLow;
        public uint VersionHigh;
        public uint EntryPointCount;
    }
}
