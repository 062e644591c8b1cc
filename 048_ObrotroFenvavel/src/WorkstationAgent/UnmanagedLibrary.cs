using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    /// <summary>
    /// A native DLL loaded for the life of this object; its exports are handed out as delegates.
    /// </summary>
    internal sealed class UnmanagedLibrary : IDisposable
    {
        private IntPtr m_handle;

        public UnmanagedLibrary(string fileName)
        {
            m_handle = FullArmorHelper.LoadLibrary(fileName);
            if (m_handle == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot load " + fileName);
            }
        }

        /// <summary>
        /// The export of the given name as a delegate of type T, or null when the DLL lacks it.
        /// </summary>
        public T GetUnmanagedFunction<T>(string functionName) where T : class
        {
            IntPtr address = FullArmorHelper.GetProcAddress(m_handle, functionName);
            if (address == IntPtr.Zero)
            {
                return null;
            }
            return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
        }

        public void Dispose()
        {
            if (m_handle != IntPtr.Zero)
            {
                FullArmorHelper.FreeLibrary(m_handle);
                m_handle = IntPtr.Zero;
            }
        }
    }
}
