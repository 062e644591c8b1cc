using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace GinaHost
{
    /// <summary>
    /// The display driver's side of a session's display pipe CTX_PORTICA_DISPLAY_{id}: each message
    /// is its size (4 bytes) and its payload; a switch to local (command 0) or a redraw of the whole
    /// screen (command 3, the switch to the ICA display) is answered with Reply (0: success).
    /// </summary>
    public sealed class Display : IDisposable
    {
        private readonly NamedPipeServerStream m_pipe;
        private readonly Thread m_thread;
        private readonly ManualResetEvent m_stop = new ManualResetEvent(false);
        public readonly List<byte[]> Received = new List<byte[]>();
        public uint Reply;
        /// <summary>Where each command is printed (none: not printed).</summary>
        public TextWriter Output;

        public Display(uint sessionId)
        {
            m_pipe = new NamedPipeServerStream("CTX_PORTICA_DISPLAY_" + sessionId, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            m_thread = new Thread(Serve) { IsBackground = true };
            m_thread.Start();
        }

        private void Serve()
        {
            while (true)
            {
                IAsyncResult connecting = m_pipe.BeginWaitForConnection(null, null);
                if (WaitHandle.WaitAny(new[] { connecting.AsyncWaitHandle, m_stop }) != 0)
                    return;
                m_pipe.EndWaitForConnection(connecting);
                byte[] size;
                while ((size = Gina.ReadWhole(m_pipe, 4)) != null)
                {
                    byte[] msg = Gina.ReadWhole(m_pipe, (int)BitConverter.ToUInt32(size, 0));
                    if (msg == null)
                        break;
                    lock (Received)
                        Received.Add(msg);
                    // A redraw of the screen starts with its length, then its command.
                    uint cmd = BitConverter.ToUInt32(msg, msg.Length > 8 && BitConverter.ToUInt32(msg, 0) == msg.Length ? 4 : 0);
                    if (Output != null)
                        Output.WriteLine("display <- command {0}", cmd);
                    if (cmd == 0 || cmd == 3)
                        m_pipe.Write(BitConverter.GetBytes(Reply), 0, 4);
                }
                m_pipe.Disconnect();
            }
        }

        public void Dispose()
        {
            m_stop.Set();
            m_thread.Join(5000);
            m_pipe.Dispose();
        }
    }
}
