using System;
using System.Runtime.InteropServices;

namespace Obrotro.HDX.WMI.Provider
{
    /// <summary>
    /// ICA device control codes.
    /// </summary>
    internal static class Ioctl
    {
        /// <summary>Base value for private device commands (device type 0x8001).</summary>
        const uint IOCTL_PRIVATE_BASE = 0x80010000;

        /// <summary>
        /// A private ICA control code: the function number above the two method bits, e.g.
        /// (101, 3) gives 0x80010197.
        /// </summary>
        public static uint _ICA_CTL_PRIVATE_CODE(int function, int method)
        {
            return IOCTL_PRIVATE_BASE | ((uint)function << 2) | (uint)method;
        }
    }

    /// <summary>
    /// OSVERSIONINFO (winnt.h), ANSI form.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct OSVERSIONINFO
    {
        public int dwOSVersionInfoSize;
        public int dwMajorVersion;
        public int dwMinorVersion;
        public int dwBuildNumber;
        public int dwPlatformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szCSDVersion;
    }
}
