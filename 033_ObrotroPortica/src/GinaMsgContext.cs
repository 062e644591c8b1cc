/*
 * Serves one request and reply at a time over a named pipe server, holding a message and a reply
 * of the same struct type. Receive waits for a client, reads the message and marks the context
 * active. The caller then sets ReplyMessage, and Reply writes it back, disconnects and clears both
 * structs. All state is shared under one lock, except the cancel event that CancelIo signals.
 */
namespace Obrotro.Portica
{
    using System.Reflection;
    using System.Threading;
    using Obrotro.Utils.Kernel32;
    using Obrotro.Utils.Diagnostics;

    internal class GinaMsgContext<T> where T: struct
    {

        public GinaMsgContext(NamedPipeServer server, int connectTimeout, int ioTimeout)
        {
            lock (m_lock)
            {
                m_pipe = server;
                m_msg = new T();
                m_reply = new T();
                m_ioTimeout = ioTimeout;
                m_connectTimeout = connectTimeout;
                // A manual-reset event stays signaled once set, so every wait that is given it
                // returns until it is reset.
                m_cancelEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
            }
        }

        object m_lock = new object();
        /// <summary>
        /// Becomes true only after a successful read in Receive, and gates both the ReplyMessage
        /// setter and Reply.
        /// </summary>
        bool m_active = false;
        NamedPipeServer m_pipe;
        

        T m_msg;
        T m_reply;

        int m_ioTimeout;
        int m_connectTimeout;
        EventWaitHandle m_cancelEvent;

        public bool IsActive
        {
            get
            {
                bool ret = false;
                lock(m_lock)
                    ret = m_active;
                return ret;
            }
        }
        public T Message
        {
            get
            {
                T ret;
                lock (m_lock)
                    ret = m_msg;
                return ret;
            }
        }

        public T ReplyMessage
        {
            // Outside an active exchange the assigned value is silently dropped, so a reply must
            // be set after Receive returns true.
            set
            { 
                lock(m_lock)
                    if(m_active)
                        m_reply = value;
            }

            get
            {
                T ret;
                lock(m_lock)
                    ret = m_reply;
                return ret;
            }
        }

        public void Reset()
        {
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);
            lock (m_lock)
            {
                if (m_active)
                    t.Log("Initing an active message context!");

                // Reply clears the flag before calling Reset, so its warning is logged only when
                // Reset is called directly during an exchange.
                m_active = false;
                m_msg = new T();
                m_reply = new T();
            }
            t.Exit();
        }

        public bool Receive()
        {
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            bool ret = false;
            lock (m_lock)
            {
                if (m_pipe != null)
                {
                    // Both waits take the cancel event, and CancelIo signals it without taking the
                    // lock, so it can end a Receive that is holding the lock.
                    if (m_pipe.Connect(m_connectTimeout, m_cancelEvent))
                    {
                        ret = m_pipe.Read<T>(ref m_msg, m_ioTimeout, m_cancelEvent);
                        m_active = ret;
                        // After a failed read the connection is dropped, so the next Receive can
                        // connect again.
                        if (!ret)
                            m_pipe.Disconnect();
                    }
                }
                else
                {
                    t.Log("Pipe is a null ref!");
                }
            }
            t.Exit("Return:{0}", ret);
            return ret;
        }

        public void Reply()
        {
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            lock (m_lock)
            {
                if (m_pipe != null && m_active)
                {
                    if (!m_pipe.Write<T>(m_reply, m_ioTimeout))
                        t.Log("Could not write back the reply.");

                    // The read result is discarded, and its outcome does not change the disconnect
                    // that follows.
                    T dummy = new T();
                    m_pipe.Read<T>(ref dummy, m_ioTimeout);
                    m_pipe.Disconnect();
                    m_active = false;
                    // The lock is reentrant for the same thread, so calling Reset while holding it
                    // does not block.
                    Reset();
                }
                else
                {
                    t.Log("No current message to reply to.");
                }
            }
            t.Exit();
        }

        public void CancelIo()
        {
            FunctionTrace t = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Nothing in this class resets the event.
            m_cancelEvent.Set();
            t.Exit();
        }
    }
}
