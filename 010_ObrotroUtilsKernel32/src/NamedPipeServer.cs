using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Threading;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Utils.Kernel32
{
    /// <summary>
    /// Server end of a local named pipe (\\.\pipe\name), one instance, used with overlapped I/O.
    /// </summary>
    public class NamedPipeServer : SafeDispose
    {
        private IntPtr m_handle;

        private NamedPipeServer(IntPtr handle)
        {
            m_handle = handle;
        }

        /// <summary>
        /// Creates the pipe with the given modes, in/out buffers of size bytes and the security of
        /// security; null when the pipe cannot be created.
        /// </summary>
        public static NamedPipeServer Create(string name, OPEN_MODE openMode, PIPE_MODE pipeMode, uint size, FileSecurity security)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            NamedPipeServer server = null;
            byte[] descriptor = security.GetSecurityDescriptorBinaryForm();
            GCHandle pinned = GCHandle.Alloc(descriptor, GCHandleType.Pinned);
            try
            {
                Kernel32.SECURITY_ATTRIBUTES attributes = new Kernel32.SECURITY_ATTRIBUTES();
                attributes.Length = (uint)Marshal.SizeOf(attributes);
                attributes.SecurityDescriptor = pinned.AddrOfPinnedObject();
                IntPtr handle = Kernel32.CreateNamedPipe(Kernel32.PipePrefix + name, openMode, pipeMode, 1, size, size, 0, ref attributes);
                if (handle == Kernel32.INVALID_HANDLE_VALUE || handle == IntPtr.Zero)
                {
                    Error error = Error.Last;
                    trace.Log(FunctionTraceLevel.Error, "CreateNamedPipe {0} failed: {1} {2}", name, error.Code, error.Text);
                }
                else
                {
                    server = new NamedPipeServer(handle);
                }
            }
            finally
            {
                pinned.Free();
            }
            trace.Exit();
            return server;
        }

        /// <summary>
        /// Waits up to timeout ms for a client; false on timeout, failure or when cancel is signalled.
        /// </summary>
        public bool Connect(int timeout, WaitHandle cancel)
        {
            uint actual = 0;
            using (SafeOverlapped overlapped = new SafeOverlapped())
            {
                if (Kernel32.ConnectNamedPipe(m_handle, overlapped.Native))
                {
                    return true;
                }
                if (Marshal.GetLastWin32Error() == Kernel32.ERROR_PIPE_CONNECTED)
                {
                    return true;
                }
                return Kernel32.Complete(m_handle, false, overlapped, ref actual, timeout, cancel);
            }
        }

        public bool Read<T>(ref T msg, int timeout, WaitHandle cancel)
            where T : struct
        {
            return Kernel32.Read<T>(m_handle, ref msg, timeout, cancel);
        }

        public bool Read<T>(ref T msg, int timeout)
            where T : struct
        {
            return Kernel32.Read<T>(m_handle, ref msg, timeout, null);
        }

        public bool Write<T>(T msg, int timeout)
            where T : struct
        {
            using (UnmanagedBuffer data = UnmanagedBuffer.AllocCopy(msg, MethodBase.GetCurrentMethod()))
            {
                return Kernel32.Write(m_handle, data, timeout);
            }
        }

        /// <summary>
        /// Drops the current client so that the next Connect can take a new one.
        /// </summary>
        public bool Disconnect()
        {
            return Kernel32.DisconnectNamedPipe(m_handle);
        }

        protected override void SafeDisposeObj(bool disposing)
        {
            Kernel32.CloseHandle(m_handle);
            m_handle = IntPtr.Zero;
        }
    }
}
