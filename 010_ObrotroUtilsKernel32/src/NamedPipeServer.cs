using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security.AccessControl;
using System.Threading;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Utils.Kernel32
{
    /// <summary>
    /// Server end of a local named pipe (\\.\pipe\name), one instance, used with asynchronous I/O.
    /// Message mode and pipe ACLs exist only on Windows: elsewhere (Mono) the pipe is byte mode
    /// and each message is one fixed-size structure.
    /// </summary>
    public class NamedPipeServer : SafeDispose
    {
        private readonly NamedPipeServerStream m_pipe;
        private IAsyncResult m_connecting;

        private NamedPipeServer(NamedPipeServerStream pipe)
        {
            m_pipe = pipe;
        }

        internal static bool OnWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// Creates the pipe with the given modes, in/out buffers of size bytes and the security of
        /// security; null when the pipe cannot be created (one instance only: also when it exists).
        /// </summary>
        public static NamedPipeServer Create(string name, OPEN_MODE openMode, PIPE_MODE pipeMode, uint size, FileSecurity security)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            NamedPipeServer server = null;
            try
            {
                PipeSecurity pipeSecurity = null;
                if (OnWindows)
                {
                    pipeSecurity = new PipeSecurity();
                    pipeSecurity.SetSecurityDescriptorBinaryForm(security.GetSecurityDescriptorBinaryForm());
                }
                PipeTransmissionMode mode = OnWindows && (pipeMode & PIPE_MODE.PIPE_TYPE_MESSAGE) != 0 ? PipeTransmissionMode.Message : PipeTransmissionMode.Byte;
                server = new NamedPipeServer(new NamedPipeServerStream(name, PipeDirection.InOut, 1, mode, PipeOptions.Asynchronous, (int)size, (int)size, pipeSecurity));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                trace.Log(FunctionTraceLevel.Error, "Create pipe {0} failed: {1}", name, e.Message);
            }
            trace.Exit();
            return server;
        }

        /// <summary>
        /// Waits up to timeout ms for a client; false on timeout, failure or when cancel is signalled
        /// (a wait that ends so stays pending for the next Connect).
        /// </summary>
        public bool Connect(int timeout, WaitHandle cancel)
        {
            try
            {
                if (m_pipe.IsConnected)
                {
                    return true;
                }
                if (m_connecting == null)
                {
                    m_connecting = m_pipe.BeginWaitForConnection(null, null);
                }
                WaitHandle[] handles = cancel == null
                    ? new WaitHandle[] { m_connecting.AsyncWaitHandle }
                    : new WaitHandle[] { m_connecting.AsyncWaitHandle, cancel };
                if (WaitHandle.WaitAny(handles, timeout) != 0)
                {
                    return false;
                }
                IAsyncResult connected = m_connecting;
                m_connecting = null;
                m_pipe.EndWaitForConnection(connected);
                return true;
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                return false;
            }
        }

        public bool Read<T>(ref T msg, int timeout, WaitHandle cancel)
            where T : struct
        {
            return Kernel32.Read<T>(m_pipe, ref msg, timeout, cancel);
        }

        public bool Read<T>(ref T msg, int timeout)
            where T : struct
        {
            return Kernel32.Read<T>(m_pipe, ref msg, timeout, null);
        }

        public bool Write<T>(T msg, int timeout)
            where T : struct
        {
            using (UnmanagedBuffer data = UnmanagedBuffer.AllocCopy(msg, MethodBase.GetCurrentMethod()))
            {
                return Kernel32.Write(m_pipe, data, timeout);
            }
        }

        /// <summary>
        /// Drops the current client so that the next Connect can take a new one.
        /// </summary>
        public bool Disconnect()
        {
            try
            {
                m_pipe.Disconnect();
                return true;
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException)
            {
                return false;
            }
        }

        protected override void SafeDisposeObj(bool disposing)
        {
            m_pipe.Dispose();
        }
    }
}
