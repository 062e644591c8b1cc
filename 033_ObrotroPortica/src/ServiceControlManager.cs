using System;
using System.Runtime.InteropServices;

namespace NativeSecurity
{
    /// <summary>
    /// Service control manager calls (advapi32) used to give a service its own SID.
    /// </summary>
    static class ServiceControlManager
    {
        public const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
        public const uint SERVICE_CHANGE_CONFIG = 0x0002;
        public const uint SERVICE_CONFIG_SERVICE_SID_INFO = 5;

        [StructLayout(LayoutKind.Sequential)]
        public struct SERVICE_SID_INFO
        {
            public uint dwServiceSidType;
        }

        [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr OpenSCManager(string machineName, string databaseName, uint desiredAccess);

        [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr OpenService(IntPtr scManager, string serviceName, uint desiredAccess);

        [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool QueryServiceConfig2(IntPtr service, uint infoLevel, IntPtr buffer, int bufferSize, out uint bytesNeeded);

        [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool ChangeServiceConfig2(IntPtr service, uint infoLevel, IntPtr info);

        [DllImport("advapi32", SetLastError = true)]
        public static extern bool CloseServiceHandle(IntPtr handle);
    }
}
