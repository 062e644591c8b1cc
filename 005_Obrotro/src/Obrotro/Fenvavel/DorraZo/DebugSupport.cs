using System;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;

namespace Obrotro.Fenvavel.DorraZo
{
    /// <summary>
    /// Lets a service wait for a debugger at start-up: the DWORD value WaitForDebugger under
    /// HKLM\RegistryPath gives the number of seconds to wait (0 or missing: no wait).
    /// </summary>
    public static class DebugSupport
    {
        private const string WaitForDebuggerValueName = "WaitForDebugger";

        private static string s_registryPath;

        public static string RegistryPath
        {
            set { s_registryPath = value; }
        }

        public static void WaitForDebuggerAttached()
        {
            if (string.IsNullOrEmpty(s_registryPath))
                return;

            int seconds;
            using (IRegistryKey key = new Win32Registry().LocalMachine.OpenSubkey(s_registryPath))
            {
                seconds = key == null ? 0 : Convert.ToInt32(key.GetValue(WaitForDebuggerValueName, 0));
            }

            if (seconds <= 0)
                return;

            Log.TraceMsg("Waiting up to {0} seconds for a debugger to attach", seconds);
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!Debugger.IsAttached && DateTime.UtcNow < end)
            {
                Thread.Sleep(500);
            }
            Log.TraceMsg("Debugger attached: {0}", Debugger.IsAttached);
        }
    }
}
