using System;
using System.Runtime.InteropServices;

namespace Obrotro.HDX.WMI.Provider.Wfapi
{
    /// <summary>
    /// Virtual channel calls of the ICA server API (wfapi.dll), used on xa.
    /// </summary>
    internal static class IcaWsAPI
    {
        // HANDLE CtxWSVirtualChannelOpen(HANDLE hServer, DWORD SessionId, LPSTR pVirtualName);
        [DllImport("wfapi.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr CtxWSVirtualChannelOpen(IntPtr hServer, UInt32 sessionId, string virtualName);

        // HANDLE CtxWSGetFileHandleFromChannel(HANDLE hChannelHandle);
        [DllImport("wfapi.dll", SetLastError = true)]
        public static extern IntPtr CtxWSGetFileHandleFromChannel(IntPtr hChannel);

        // BOOL CtxWSVirtualChannelClose(HANDLE hChannelHandle);
        [DllImport("wfapi.dll", SetLastError = true)]
        public static extern bool CtxWSVirtualChannelClose(IntPtr hChannel);
    }
}
