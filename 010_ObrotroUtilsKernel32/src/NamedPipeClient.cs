using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Utils.Kernel32
{
    /// <summary>
    /// Client end of a local named pipe (\\.\pipe\name); see NamedPipeServer for its modes.
    /// </summary>
    public class NamedPipeClient : SafeDispose
    {
        private readonly NamedPipeClientStream m_pipe;

        private NamedPipeClient(NamedPipeClientStream pipe)
        {
            m_pipe = pipe;
        }

        /// <summary>
        /// Waits up to timeout ms for a free pipe instance and opens it for reading and writing in
        /// the read mode of mode; null when the pipe cannot be opened.
        /// </summary>
        public static NamedPipeClient Open(string name, PIPE_MODE mode, FILE_FLAGS flags, int timeout)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            NamedPipeClient client = null;
            NamedPipeClientStream pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                pipe.Connect(timeout);
                // A client sets only the read mode; the pipe type belongs to the server.
                if (NamedPipeServer.OnWindows && (mode & PIPE_MODE.PIPE_READMODE_MESSAGE) != 0)
                {
                    pipe.ReadMode = PipeTransmissionMode.Message;
                }
                client = new NamedPipeClient(pipe);
            }
            catch (Exception e) when (e is IOException || e is TimeoutException || e is UnauthorizedAccessException)
            {
                trace.Log(FunctionTraceLevel.Error, "Open pipe {0} failed: {1}", name, e.Message);
                pipe.Dispose();
            }
            trace.Exit();
            return client;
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

        public bool Write(UnmanagedBuffer data, int timeout)
        {
            return Kernel32.Write(m_pipe, data, timeout);
        }

        protected override void SafeDisposeObj(bool disposing)
        {
            m_pipe.Dispose();
        }
    }
}
