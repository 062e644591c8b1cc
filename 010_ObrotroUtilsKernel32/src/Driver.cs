/*
 * Wraps a device handle opened by path. Open creates the handle once with read/write access and
 * shared read/write, and later calls reuse it. Close or disposal releases it, and DeviceIoControl
 * passes the stored handle straight to kernel32, so Open must succeed first.
 */
using System;

namespace Obrotro.Utils.Kernel32
{
    /// <summary>
    /// A device (e.g. \\.\PicaMouse) opened by path for DeviceIoControl.
    /// </summary>
    public class Driver : SafeDispose
    {
        private readonly string m_path;
        private IntPtr m_handle = IntPtr.Zero;

        public Driver(string name, string path)
        {
            Name = name;
            m_path = path;
        }

        public string Name { get; }

        public bool Open()
        {
            if (m_handle == IntPtr.Zero)
            {
                IntPtr handle = Kernel32.CreateFile(m_path, Kernel32.GENERIC_READ | Kernel32.GENERIC_WRITE, 3 /* FILE_SHARE_READ | FILE_SHARE_WRITE */,
                    IntPtr.Zero, CREATE_MODE.OPEN_EXISTING, 0, IntPtr.Zero);
                // A failed CreateFile gives INVALID_HANDLE_VALUE (-1), not zero, so it is never
                // stored; Open then returns false and may be retried.
                if (handle != Kernel32.INVALID_HANDLE_VALUE)
                {
                    m_handle = handle;
                }
            }
            return m_handle != IntPtr.Zero;
        }

        public void Close()
        {
            if (m_handle != IntPtr.Zero)
            {
                Kernel32.CloseHandle(m_handle);
                // Resetting to zero lets Close run twice and lets Open reopen.
                m_handle = IntPtr.Zero;
            }
        }

        public bool DeviceIoControl(uint code, IntPtr inBuffer, uint inSize, IntPtr outBuffer, uint outSize, ref uint returned, IntPtr overlapped)
        {
            return Kernel32.DeviceIoControl(m_handle, code, inBuffer, inSize, outBuffer, outSize, ref returned, overlapped);
        }

        protected override void SafeDisposeObj(bool disposing)
        {
            Close();
        }
    }
}
