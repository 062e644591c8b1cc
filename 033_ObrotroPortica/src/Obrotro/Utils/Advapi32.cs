using System;
using System.Runtime.InteropServices;

namespace Obrotro.Utils.Advapi32
{
    static class Advapi32
    {
        /// <summary>
        /// RtlEncryptMemory: encrypts size bytes (a multiple of 16) in place; returns the NTSTATUS
        /// (0 on success). options 1 lets other processes of the same logon decrypt it.
        /// </summary>
        [DllImport("advapi32", EntryPoint = "SystemFunction040")]
        public static extern UInt32 EncryptMemory(IntPtr memory, UInt32 size, UInt32 options);
    }
}
