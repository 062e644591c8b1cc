using System;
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
        internal const int ERROR_PIPE_CONNECTED = 535;
        internal const string PipePrefix = @"\\.\pipe\";
        internal static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [DllImport("kernel32", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool IsWow64Process(IntPtr hProcess, [MarshalAs(UnmanagedType.Bool)] out bool wow64Process);

        [DllImport("kernel32", EntryPoint = "RtlMoveMemory")]
        public static extern void CopyMemory(IntPtr destination, IntPtr source, uint length);

        /// <summary>
        /// ReadFile into unmanaged memory, optionally overlapped (see SafeOverlapped.Native).
        /// </summary>
        [DllImport("kernel32", EntryPoint = "ReadFile", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool ReadPtr(IntPtr hFile, IntPtr buffer, uint numberOfBytesToRead, ref uint numberOfBytesRead, IntPtr overlapped);

        [DllImport("kernel32", EntryPoint = "WriteFile", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool WritePtr(IntPtr hFile, IntPtr buffer, uint numberOfBytesToWrite, ref uint numberOfBytesWritten, IntPtr overlapped);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr OpenFileMapping(uint desiredAccess, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, string name);

        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr MapViewOfFile(IntPtr fileMappingObject, FileMapAccess desiredAccess, uint fileOffsetHigh, uint fileOffsetLow, uint numberOfBytesToMap);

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

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr CreateNamedPipe(string name, OPEN_MODE openMode, PIPE_MODE pipeMode, uint maxInstances,
            uint outBufferSize, uint inBufferSize, uint defaultTimeOut, ref SECURITY_ATTRIBUTES securityAttributes);

        [DllImport("kernel32", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ConnectNamedPipe(IntPtr namedPipe, IntPtr overlapped);

        [DllImport("kernel32", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DisconnectNamedPipe(IntPtr namedPipe);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool WaitNamedPipe(string name, uint timeOut);

        [DllImport("kernel32", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool SetNamedPipeHandleState(IntPtr namedPipe, ref PIPE_MODE mode, IntPtr maxCollectionCount, IntPtr collectDataTimeout);

        [DllImport("kernel32", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetOverlappedResult(IntPtr file, IntPtr overlapped, ref uint numberOfBytesTransferred, [MarshalAs(UnmanagedType.Bool)] bool wait);

        [DllImport("kernel32", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool CancelIo(IntPtr file);

        [StructLayout(LayoutKind.Sequential)]
        internal struct SECURITY_ATTRIBUTES
        {
            public uint Length;
            public IntPtr SecurityDescriptor;
            [MarshalAs(UnmanagedType.Bool)]
            public bool InheritHandle;
        }

        /// <summary>
        /// Waits for an overlapped operation that ReadFile/WriteFile/ConnectNamedPipe started on
        /// handle: true once it completed within timeout (ms) and before cancel was signalled;
        /// otherwise the I/O is cancelled and false returned.
        /// </summary>
        internal static bool Complete(IntPtr handle, bool started, SafeOverlapped overlapped, ref uint actual, int timeout, WaitHandle cancel)
        {
            if (started)
            {
                return overlapped.GetResult(handle, true, ref actual);
            }
            if (Marshal.GetLastWin32Error() != Error.ERROR_IO_PENDING)
            {
                return false;
            }
            WaitHandle[] handles = cancel == null
                ? new WaitHandle[] { overlapped.Event }
                : new WaitHandle[] { overlapped.Event, cancel };
            if (WaitHandle.WaitAny(handles, timeout) == 0)
            {
                return overlapped.GetResult(handle, false, ref actual);
            }
            CancelIo(handle);
            overlapped.GetResult(handle, true, ref actual);
            return false;
        }

        /// <summary>
        /// Writes the whole buffer (Length bytes, or Size when Length was never set) as one message.
        /// </summary>
        internal static bool Write(IntPtr handle, UnmanagedBuffer data, int timeout)
        {
            uint length = data.Length > 0 ? data.Length : data.Size;
            uint actual = 0;
            using (SafeOverlapped overlapped = new SafeOverlapped())
            {
                bool started = WritePtr(handle, data.Address, length, ref actual, overlapped.Native);
                return Complete(handle, started, overlapped, ref actual, timeout, null) && actual == length;
            }
        }

        /// <summary>
        /// Reads one structure of type T.
        /// </summary>
        internal static bool Read<T>(IntPtr handle, ref T msg, int timeout, WaitHandle cancel)
            where T : struct
        {
            uint actual = 0;
            using (SafeOverlapped overlapped = new SafeOverlapped())
            using (UnmanagedBuffer buffer = new UnmanagedBuffer((uint)Marshal.SizeOf(typeof(T)), System.Reflection.MethodBase.GetCurrentMethod()))
            {
                bool started = ReadPtr(handle, buffer.Address, buffer.Size, ref actual, overlapped.Native);
                if (!Complete(handle, started, overlapped, ref actual, timeout, cancel))
                {
                    return false;
                }
                buffer.Length = actual;
                return buffer.ToStructure<T>(0, ref msg);
            }
        }
    }
}
