using System;
using System.Reflection;
using System.Threading;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Utils.Kernel32
{
    /// <summary>
    /// Client end of a local named pipe (\\.\pipe\name).
    /// </summary>
    public class NamedPipeClient : SafeDispose
    {
        private IntPtr m_handle;

        private NamedPipeClient(IntPtr handle)
        {
            m_handle = handle;
        }

        /// <summary>
        /// Waits up to timeout ms for a free pipe instance and opens it for reading and writing in
        /// the read mode of mode; null when the pipe cannot be opened.
        /// </summary>
        public static NamedPipeClient Open(string name, PIPE_MODE mode, FILE_FLAGS flags, int timeout)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            NamedPipeClient client = null;
            string path = Kernel32.PipePrefix + name;
            if (Kernel32.WaitNamedPipe(path, unchecked((uint)timeout)))
            {
                IntPtr handle = Kernel32.CreateFile(path, Kernel32.GENERIC_READ | Kernel32.GENERIC_WRITE, 0, IntPtr.Zero,
                    CREATE_MODE.OPEN_EXISTING, (uint)flags, IntPtr.Zero);
                if (handle != Kernel32.INVALID_HANDLE_VALUE && handle != IntPtr.Zero)
                {
                    client = new NamedPipeClient(handle);
                    // A client sets only the read mode; the pipe type belongs to the server.
                    PIPE_MODE readMode = mode & PIPE_MODE.PIPE_READMODE_MESSAGE;
                    if (!Kernel32.SetNamedPipeHandleState(handle, ref readMode, IntPtr.Zero, IntPtr.Zero))
                    {
                        client.Dispose();
                        client = null;
                    }
                }
            }
            if (client == null)
            {
                Error error = Error.Last;
                trace.Log(FunctionTraceLevel.Error, "Open pipe {0} failed: {1} {2}", name, error.Code, error.Text);
            }
            trace.Exit();
            return client;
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

        public bool Write(UnmanagedBuffer data, int timeout)
        {
            return Kernel32.Write(m_handle, data, timeout);
        }

        protected override void SafeDisposeObj(bool disposing)
        {
            Kernel32.CloseHandle(m_handle);
            m_handle = IntPtr.Zero;
        }
    }
}
