using System;
using System.Runtime.InteropServices;

namespace Obrotro.Portica.UnmanagedUtils
{
    /// <summary>
    /// Unmanaged memory helpers.
    /// </summary>
    public static class Memory
    {
        /// <summary>
        /// Overwrites size bytes at ptr with zeros (RtlSecureZeroMemory is an inline, so the
        /// bytes are written here one by one through Marshal calls that the JIT cannot drop).
        /// </summary>
        public static void SecureZeroMem(IntPtr ptr, uint size)
        {
            for (uint i = 0; i < size; i++)
            {
                Marshal.WriteByte(ptr, (int)i, 0);
            }
        }
    }
}
