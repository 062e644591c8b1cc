using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace GinaHost
{
    /// <summary>
    /// The logon component's side of PicaSvc's GINA pipes for one session: it owns the
    /// service-to-GINA event and pipe (answers each message with the reply flags that Replies gives
    /// for its type, QueryState: logged out), and sends GINA-to-service messages. Messages are
    /// GINA_MSG structures (UTF-16 names of 257 characters), read and written whole.
    /// </summary>
    public sealed class Gina : IDisposable
    {
        public const int IncomingSize = 16 + 514 + 514;      // GINA to service
        public const int OutgoingSize = 12 + 514 + 514 + 528; // service to GINA

        private readonly uint m_sessionId;
        private readonly EventWaitHandle m_notify;
        private readonly NamedPipeServerStream m_pipe;
        private readonly Thread m_thread;
        private readonly ManualResetEvent m_stop = new ManualResetEvent(false);

        public readonly Dictionary<uint, uint> Replies = new Dictionary<uint, uint> { { 7, 1 } };
        public readonly List<byte[]> Received = new List<byte[]>();
        /// <summary>Where each message from the service is printed (none: not printed).</summary>
        public TextWriter Output;
        /// <summary>Whether an auto logon (message 0) is carried out: the user's logon is then reported (NotifyLogon).</summary>
        public bool LogsOn;

        public Gina(uint sessionId)
        {
            m_sessionId = sessionId;
            m_notify = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\CTX_PICA_SVC_TO_GINA_MSG_" + sessionId);
            m_pipe = new NamedPipeServerStream("CTX_PICA_SVC_TO_GINA_" + sessionId, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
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
                byte[] msg = ReadWhole(m_pipe, OutgoingSize);
                if (msg != null)
                {
                    lock (Received)
                        Received.Add(msg);
                    uint type = BitConverter.ToUInt32(msg, 0), flags;
                    if (Output != null)
                        Output.WriteLine("GINA {0} <- message {1}, user {2}\\{3}", m_sessionId, type, Text(msg, 12 + 514), Text(msg, 12));
                    byte[] reply = new byte[OutgoingSize];
                    if (Replies.TryGetValue(type, out flags))
                        BitConverter.GetBytes(flags).CopyTo(reply, 8);
                    m_pipe.Write(reply, 0, reply.Length);
                    if (LogsOn && type == 0)
                        ThreadPool.QueueUserWorkItem(delegate
                        {
                            Send(0, Text(msg, 12), Text(msg, 12 + 514));
                            if (Output != null)
                                Output.WriteLine("GINA {0} -> logon of {1}\\{2} reported", m_sessionId, Text(msg, 12 + 514), Text(msg, 12));
                        });
                }
                m_pipe.Disconnect();
            }
        }

        public byte[] WaitFor(uint type, int timeout = 10000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeout);
            while (DateTime.UtcNow < end)
            {
                lock (Received)
                    foreach (byte[] msg in Received)
                        if (BitConverter.ToUInt32(msg, 0) == type)
                            return msg;
                Thread.Sleep(20);
            }
            return null;
        }

        public static byte[] ReadWhole(Stream stream, int size)
        {
            byte[] data = new byte[size];
            int done = 0, got;
            while (done < size && (got = stream.Read(data, done, size - done)) > 0)
                done += got;
            return done == size ? data : null;
        }

        public static string Text(byte[] msg, int offset)
        {
            string text = Encoding.Unicode.GetString(msg, offset, 514);
            int end = text.IndexOf('\0');
            return end < 0 ? text : text.Substring(0, end);
        }

        /// <summary>
        /// One GINA-to-service message on the session's pipe (after its event); returns the reply.
        /// </summary>
        public byte[] Send(uint type, string user = "", string domain = "", uint flags = 0, uint sequenceId = 1)
        {
            byte[] msg = new byte[IncomingSize];
            BitConverter.GetBytes(type).CopyTo(msg, 0);
            BitConverter.GetBytes(sequenceId).CopyTo(msg, 4);
            BitConverter.GetBytes(m_sessionId).CopyTo(msg, 8);
            BitConverter.GetBytes(flags).CopyTo(msg, 12);
            Encoding.Unicode.GetBytes(user).CopyTo(msg, 16);
            Encoding.Unicode.GetBytes(domain).CopyTo(msg, 16 + 514);
            return Exchange("CTX_PICA_GINA_TO_SVC_" + m_sessionId, @"Global\CTX_PICA_GINA_TO_SVC_MSG_" + m_sessionId, msg);
        }

        /// <summary>
        /// Signals the service's event, writes msg on its pipe and reads the reply of the same size.
        /// </summary>
        public static byte[] Exchange(string pipe, string eventName, byte[] msg)
        {
            using (EventWaitHandle notify = EventWaitHandle.OpenExisting(eventName))
                notify.Set();
            using (NamedPipeClientStream client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut))
            {
                client.Connect(10000);
                client.Write(msg, 0, msg.Length);
                return ReadWhole(client, msg.Length);
            }
        }

        public void Dispose()
        {
            m_stop.Set();
            m_thread.Join(5000);
            m_pipe.Dispose();
            m_notify.Dispose();
        }
    }
}
