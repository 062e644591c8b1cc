using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;

namespace Obrotro.Utils.Kernel32
{
    /// <summary>
    /// kernel32 calls used by the wrappers and their callers.
    /// </summary>
    public static class Kernel32
    {
        /// <summary>
        /// Access to a file mapping view (FILE_MAP_*).
        /// </summary>
        public enum FileMapAccess : uint
        {
            FileMapRead = 0x0004,
        }

        internal const uint GENERIC_READ = 0x80000000;
        internal const uint GENERIC_WRITE = 0x40000000;
        internal static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [DllImport("kernel32", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWow64Process(IntPtr hProcess, [MarshalAs(UnmanagedType.Bool)] out bool wow64Process);

        [DllImport("kernel32", EntryPoint = "RtlMoveMemory")]
        public static extern void CopyMemory(IntPtr destination, IntPtr source, uint length);

        [DllImport("kernel32", EntryPoint = "ReadFile", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ReadFile(IntPtr hFile, IntPtr buffer, uint numberOfBytesToRead, ref uint numberOfBytesRead, IntPtr overlapped);

        /// <summary>
        /// ReadFile into unmanaged memory, optionally overlapped (see SafeOverlapped.Native). Off
        /// Windows the kernel32 stand-in reads only synchronously: an overlapped read then runs on
        /// a thread of its SafeOverlapped and is pending (false) until its event is signalled.
        /// </summary>
        public static bool ReadPtr(IntPtr hFile, IntPtr buffer, uint numberOfBytesToRead, ref uint numberOfBytesRead, IntPtr overlapped)
        {
            if (overlapped != IntPtr.Zero && !NamedPipeServer.OnWindows && SafeOverlapped.ReadOnThread(hFile, buffer, numberOfBytesToRead, overlapped))
            {
                return false;
            }
            return ReadFile(hFile, buffer, numberOfBytesToRead, ref numberOfBytesRead, overlapped);
        }

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr OpenFileMapping(uint desiredAccess, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, string name);

        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr MapViewOfFile(IntPtr fileMappingObject, FileMapAccess desiredAccess, uint fileOffsetHigh, uint fileOffsetLow, uint numberOfBytesToMap);

        [DllImport("kernel32", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool UnmapViewOfFile(IntPtr baseAddress);

        [DllImport("kernel32", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DeviceIoControl(IntPtr device, uint ioControlCode, IntPtr inBuffer, uint inBufferSize,
            IntPtr outBuffer, uint outBufferSize, ref uint bytesReturned, IntPtr overlapped);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
            CREATE_MODE creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetOverlappedResult(IntPtr file, IntPtr overlapped, ref uint numberOfBytesTransferred, [MarshalAs(UnmanagedType.Bool)] bool wait);

        /// <summary>
        /// Waits for an I/O that was started on pipe: true once it completed within timeout (ms)
        /// and before cancel was signalled; otherwise the I/O is abandoned (a server drops its
        /// client, a client closes) and false returned.
        /// </summary>
        internal static bool Complete(PipeStream pipe, IAsyncResult pending, int timeout, WaitHandle cancel)
        {
            WaitHandle[] handles = cancel == null
                ? new WaitHandle[] { pending.AsyncWaitHandle }
                : new WaitHandle[] { pending.AsyncWaitHandle, cancel };
            if (WaitHandle.WaitAny(handles, timeout) == 0)
            {
                return true;
            }
            if (pipe is NamedPipeServerStream server && server.IsConnected)
            {
                server.Disconnect();
            }
            else if (!(pipe is NamedPipeServerStream))
            {
                pipe.Dispose();
            }
            return false;
        }

        /// <summary>
        /// Writes the whole buffer (Length bytes, or Size when Length was never set) as one message.
        /// </summary>
        internal static bool Write(PipeStream pipe, UnmanagedBuffer data, int timeout)
        {
            byte[] bytes = new byte[data.Length > 0 ? data.Length : data.Size];
            Marshal.Copy(data.Address, bytes, 0, bytes.Length);
            try
            {
                IAsyncResult writing = pipe.BeginWrite(bytes, 0, bytes.Length, null, null);
                if (!Complete(pipe, writing, timeout, null))
                {
                    return false;
                }
                pipe.EndWrite(writing);
                return true;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                return false;
            }
            finally
            {
                Array.Clear(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Reads one structure of type T: one message of a message-mode pipe, or as many bytes as
        /// T has from a byte-mode pipe (Mono has no message mode).
        /// </summary>
        internal static bool Read<T>(PipeStream pipe, ref T msg, int timeout, WaitHandle cancel)
            where T : struct
        {
            byte[] bytes = new byte[Marshal.SizeOf(typeof(T))];
            int actual = 0;
            try
            {
                while (actual < bytes.Length)
                {
                    IAsyncResult reading = pipe.BeginRead(bytes, actual, bytes.Length - actual, null, null);
                    if (!Complete(pipe, reading, timeout, cancel))
                    {
                        return false;
                    }
                    int got = pipe.EndRead(reading);
                    if (got == 0)
                    {
                        break;
                    }
                    actual += got;
                    if (pipe.ReadMode == PipeTransmissionMode.Message && pipe.IsMessageComplete)
                    {
                        break;
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                return false;
            }
            using (UnmanagedBuffer buffer = new UnmanagedBuffer((uint)bytes.Length, System.Reflection.MethodBase.GetCurrentMethod()))
            {
                Marshal.Copy(bytes, 0, buffer.Address, actual);
                Array.Clear(bytes, 0, bytes.Length);
                buffer.Length = (uint)actual;
                return actual > 0 && buffer.ToStructure<T>(0, ref msg);
            }
        }
    }
}
