using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;

namespace Obrotro.Portica.Sdk
{
    /// <summary>
    /// Mono mend for the SDK hosts: on Mono, a two-way callback to a client (PresentPrelogonData,
    /// GetLicense) sends its request and then reads the session channel for the reply, while the
    /// host's own receive loop reads the same channel; the loop mostly wins and drops the reply.
    /// This element sits on top of the transport and lets one reader at a time read the channel:
    /// replies (messages that relate to a request) go to the callback that waits for them, all other
    /// messages to the receive loop.
    /// </summary>
    internal sealed class CallbackReplyBindingElement : BindingElement
    {
        /// <summary>The binding with this element on top.</summary>
        public static Binding Bind(Binding binding)
        {
            CustomBinding custom = new CustomBinding(binding);
            // Inserting at index 0 makes this the topmost element, above every other element of
            // the given binding.
            custom.Elements.Insert(0, new CallbackReplyBindingElement());
            return custom;
        }

        public override BindingElement Clone()
        {
            return new CallbackReplyBindingElement();
        }

        public override T GetProperty<T>(BindingContext context)
        {
            return context.GetInnerProperty<T>();
        }

        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            // Only duplex session listeners are offered; any other channel shape gets false.
            return typeof(TChannel) == typeof(IDuplexSessionChannel) && context.CanBuildInnerChannelListener<TChannel>();
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            // The cast goes through object because Listener is not statically a TChannel;
            // CanBuildChannelListener limits TChannel to IDuplexSessionChannel.
            return (IChannelListener<TChannel>)(object)new Listener(context);
        }

        private sealed class Listener : ChannelListenerBase<IDuplexSessionChannel>
        {
            private readonly IChannelListener<IDuplexSessionChannel> m_inner;

            public Listener(BindingContext context)
                : base(context.Binding)
            {
                m_inner = context.BuildInnerChannelListener<IDuplexSessionChannel>();
            }

            public override Uri Uri { get { return m_inner.Uri; } }

            public override T GetProperty<T>() { return m_inner.GetProperty<T>() ?? base.GetProperty<T>(); }

            private IDuplexSessionChannel Wrap(IDuplexSessionChannel channel)
            {
                // A null from the inner accept stays null rather than being wrapped.
                return channel == null ? null : new Channel(this, channel);
            }

            protected override IDuplexSessionChannel OnAcceptChannel(TimeSpan timeout) { return Wrap(m_inner.AcceptChannel(timeout)); }
            /// <summary>
            /// Begin hands back the inner async result unchanged; only the End call wraps the
            /// channel.
            /// </summary>
            protected override IAsyncResult OnBeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, object state) { return m_inner.BeginAcceptChannel(timeout, callback, state); }
            protected override IDuplexSessionChannel OnEndAcceptChannel(IAsyncResult result) { return Wrap(m_inner.EndAcceptChannel(result)); }
            protected override bool OnWaitForChannel(TimeSpan timeout) { return m_inner.WaitForChannel(timeout); }
            protected override IAsyncResult OnBeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, object state) { return m_inner.BeginWaitForChannel(timeout, callback, state); }
            protected override bool OnEndWaitForChannel(IAsyncResult result) { return m_inner.EndWaitForChannel(result); }
            protected override void OnOpen(TimeSpan timeout) { m_inner.Open(timeout); }
            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { return m_inner.BeginOpen(timeout, callback, state); }
            protected override void OnEndOpen(IAsyncResult result) { m_inner.EndOpen(result); }
            protected override void OnClose(TimeSpan timeout) { m_inner.Close(timeout); }
            protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) { return m_inner.BeginClose(timeout, callback, state); }
            protected override void OnEndClose(IAsyncResult result) { m_inner.EndClose(result); }
            protected override void OnAbort() { m_inner.Abort(); }
        }

        private sealed class Channel : ChannelBase, IDuplexSessionChannel
        {
            private delegate bool TryReceiveHandler(TimeSpan timeout, out Message message);

            // The request that this thread sent last: a callback reads its reply right after sending.
            [ThreadStatic]
            private static UniqueId t_request;

            private readonly IDuplexSessionChannel m_inner;
            private readonly object m_read = new object();
            private readonly Queue<Message> m_incoming = new Queue<Message>();
            private readonly Dictionary<UniqueId, Message> m_replies = new Dictionary<UniqueId, Message>();
            private readonly TryReceiveHandler m_tryReceive;

            public Channel(ChannelManagerBase manager, IDuplexSessionChannel inner)
                : base(manager)
            {
                m_inner = inner;
                m_tryReceive = TryReceive;
                // A fault of the inner channel faults this wrapper too.
                m_inner.Faulted += delegate { Fault(); };
            }

            public IDuplexSession Session { get { return m_inner.Session; } }
            public EndpointAddress LocalAddress { get { return m_inner.LocalAddress; } }
            public EndpointAddress RemoteAddress { get { return m_inner.RemoteAddress; } }
            public Uri Via { get { return m_inner.Via; } }

            public override T GetProperty<T>() { return m_inner.GetProperty<T>() ?? base.GetProperty<T>(); }

            public void Send(Message message) { Send(message, DefaultSendTimeout); }

            public void Send(Message message, TimeSpan timeout)
            {
                // Only a message without RelatesTo counts as a request. Sending a reply sets
                // t_request to null, so a Receive that follows on this thread matches nothing.
                t_request = message.Headers.RelatesTo == null ? message.Headers.MessageId : null;
                m_inner.Send(message, timeout);
            }

            /// <summary>
            /// Asynchronous sends do not record t_request.
            /// </summary>
            public IAsyncResult BeginSend(Message message, AsyncCallback callback, object state) { return m_inner.BeginSend(message, callback, state); }
            public IAsyncResult BeginSend(Message message, TimeSpan timeout, AsyncCallback callback, object state) { return m_inner.BeginSend(message, timeout, callback, state); }
            public void EndSend(IAsyncResult result) { m_inner.EndSend(result); }

            /// <summary>Reads one message; a reply is kept for its callback (true), any other is queued for the loop.</summary>
            private bool ReadOne(TimeSpan timeout, out Message message)
            {
                if (!m_inner.TryReceive(timeout, out message) || message == null)
                {
                    return false;
                }
                UniqueId relatesTo = message.Headers.RelatesTo;
                lock (m_replies)
                {
                    // A second message with the same RelatesTo replaces the first. A reply that no
                    // one waits for stays in m_replies.
                    if (relatesTo != null) m_replies[relatesTo] = message;
                    else m_incoming.Enqueue(message);
                }
                return true;
            }

            /// <summary>The receive loop's read: the next message that is not a callback's reply.</summary>
            public bool TryReceive(TimeSpan timeout, out Message message)
            {
                while (true)
                {
                    // m_replies also guards m_incoming, so both collections change under one lock.
                    lock (m_replies)
                    {
                        if (m_incoming.Count > 0)
                        {
                            message = m_incoming.Dequeue();
                            return true;
                        }
                    }
                    // The 50 ms wait on m_read lets the loop go back and dequeue a message that
                    // the reading thread has queued in the meantime.
                    if (Monitor.TryEnter(m_read, 50))
                    {
                        try
                        {
                            // Checked again after taking m_read, because another reader may have
                            // queued a message. A reply that is read leaves the queue empty, and
                            // the loop goes on.
                            if (m_incoming.Count == 0 && !ReadOne(timeout, out message))
                            {
                                return false;
                            }
                        }
                        finally
                        {
                            Monitor.Exit(m_read);
                        }
                    }
                }
            }

            /// <summary>A callback's read: the reply to the request that this thread sent.</summary>
            public Message Receive(TimeSpan timeout)
            {
                // Taken once at entry: the request this thread last sent through the synchronous
                // Send.
                UniqueId request = t_request;
                DateTime deadline = DateTime.UtcNow + timeout;
                while (true)
                {
                    Message reply;
                    lock (m_replies)
                    {
                        if (request != null && m_replies.TryGetValue(request, out reply))
                        {
                            m_replies.Remove(request);
                            return reply;
                        }
                    }
                    // The deadline is computed once, so each pass waits only for the time that is
                    // left.
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        throw new TimeoutException();
                    }
                    if (Monitor.TryEnter(m_read, 50))
                    {
                        try
                        {
                            lock (m_replies)
                            {
                                // continue inside try still runs finally, which releases m_read
                                // before the loop checks the dictionary again.
                                if (m_replies.ContainsKey(request)) continue;
                            }
                            // A message meant for another reader is stored or queued by ReadOne,
                            // and this loop keeps waiting for its own reply.
                            if (!ReadOne(left, out reply))
                            {
                                throw new CommunicationException("The session ended before the reply came.");
                            }
                        }
                        finally
                        {
                            Monitor.Exit(m_read);
                        }
                    }
                }
            }

            public Message Receive() { return Receive(DefaultReceiveTimeout); }
            /// <summary>
            /// Runs TryReceive on a thread-pool thread through the delegate's BeginInvoke; the
            /// message comes back from EndInvoke.
            /// </summary>
            public IAsyncResult BeginTryReceive(TimeSpan timeout, AsyncCallback callback, object state) { Message message; return m_tryReceive.BeginInvoke(timeout, out message, callback, state); }
            public bool EndTryReceive(IAsyncResult result, out Message message) { return m_tryReceive.EndInvoke(out message, result); }
            // Nothing calls these on a host's session channel.
            public IAsyncResult BeginReceive(AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public IAsyncResult BeginReceive(TimeSpan timeout, AsyncCallback callback, object state) { throw new NotSupportedException(); }
            public Message EndReceive(IAsyncResult result) { throw new NotSupportedException(); }
            public bool WaitForMessage(TimeSpan timeout) { return m_inner.WaitForMessage(timeout); }
            public IAsyncResult BeginWaitForMessage(TimeSpan timeout, AsyncCallback callback, object state) { return m_inner.BeginWaitForMessage(timeout, callback, state); }
            public bool EndWaitForMessage(IAsyncResult result) { return m_inner.EndWaitForMessage(result); }

            protected override void OnOpen(TimeSpan timeout) { m_inner.Open(timeout); }
            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state) { return m_inner.BeginOpen(timeout, callback, state); }
            protected override void OnEndOpen(IAsyncResult result) { m_inner.EndOpen(result); }
            protected override void OnClose(TimeSpan timeout) { m_inner.Close(timeout); }
            protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state) { return m_inner.BeginClose(timeout, callback, state); }
            protected override void OnEndClose(IAsyncResult result) { m_inner.EndClose(result); }
            protected override void OnAbort() { m_inner.Abort(); }
        }
    }
}
