/*
 * Opens a device by name for overlapped reading and writing, and wraps the handle in an
 * asynchronous FileStream. IOControl sends requests through DeviceIoControl on that stream's
 * handle. Failures are traced with the Win32 error and reported as null or 0 rather than as
 * exceptions.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Obrotro.Euem.Sems.Library;

namespace Obrotro.Euem.Sems.Service.SystemIntegrationClasses
{
    /// <summary>Opens a device driver as an asynchronous stream and sends it I/O control requests.</summary>
    public class ExternalDeviceSupport : IDeviceExternalSupport
    {
        const uint GENERIC_READ = 0x80000000;
        /// <summary>
        /// GENERIC_WRITE and FILE_FLAG_OVERLAPPED share a value but go to different CreateFile
        /// parameters.
        /// </summary>
        const uint GENERIC_WRITE = 0x40000000;
        const uint OPEN_EXISTING = 3;
        const uint FILE_FLAG_OVERLAPPED = 0x40000000;

        readonly Obrotro.Diagnostics.Trace trace;

        public ExternalDeviceSupport(Obrotro.Diagnostics.Trace trace)
        {
            this.trace = trace;
        }

        /// <summary>Null when the device cannot be opened.</summary>
        public Stream OpenDevice(string deviceName)
        {
            // Share mode 0 asks for exclusive access, and OPEN_EXISTING fails rather than creating
            // anything when the device is absent.
            SafeFileHandle handle = NativeMethods.CreateFile(deviceName, GENERIC_READ | GENERIC_WRITE, 0, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_OVERLAPPED, IntPtr.Zero);
            if (handle.IsInvalid)
            {
                trace.TraceMsg("OpenDevice: '{0}' failed with error {1}", deviceName, Marshal.GetLastWin32Error());
                return null;
            }
            // isAsync true matches FILE_FLAG_OVERLAPPED, and a buffer size of 1 turns off the
            // stream's buffering so data goes straight to the driver.
            return new FileStream(handle, FileAccess.ReadWrite, 1, true);
        }

        public void CloseDevice(Stream device)
        {
            device.Close();
        }

        /// <summary>Returns the number of bytes the driver wrote to optionOutValue; 0 when the request fails.</summary>
        public int IOControl(Stream device, uint ioControlCode, byte[] optionInValue, byte[] optionOutValue)
        {
            uint bytesReturned;
            // The cast throws InvalidCastException for a stream that is not a FileStream; a null
            // buffer is passed with length 0.
            bool ok = NativeMethods.DeviceIoControl(((FileStream)device).SafeFileHandle, ioControlCode,
                optionInValue, optionInValue == null ? 0 : (uint)optionInValue.Length,
                optionOutValue, optionOutValue == null ? 0 : (uint)optionOutValue.Length,
                out bytesReturned, IntPtr.Zero);
            if (!ok)
            {
                trace.TraceMsg("IOControl: code {0:X} failed with error {1}", ioControlCode, Marshal.GetLastWin32Error());
                return 0;
            }
            // A successful request that returns no bytes also gives 0.
            return (int)bytesReturned;
        }

        static class NativeMethods
        {
            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateFileW")]
            public static extern SafeFileHandle CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
                IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

            /// <summary>
            /// SetLastError lets GetLastWin32Error report the failure in the traces.
            /// </summary>
            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool DeviceIoControl(SafeFileHandle hDevice, uint dwIoControlCode, byte[] lpInBuffer, uint nInBufferSize,
                byte[] lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);
        }
    }
}
