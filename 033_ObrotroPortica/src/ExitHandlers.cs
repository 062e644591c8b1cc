/*
 * Keeps an ordered list of callbacks that all receive the same exception when Handle runs.
 * Register skips null and any delegate equal to one already listed. Unregister removes the first
 * match, and Handle calls the handlers in registration order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Obrotro.Portica
{
    class ExitHandlers
    {
        public delegate void Handler(Exception exception);

        List<Handler> m_handlers;

        public ExitHandlers()
        {
            m_handlers = new List<Handler>();
        }

        public void Register(Handler handler)
        {
            Trace.Assert(!(null == handler));
            if (null != handler)
            {
                Trace.WriteLine(string.Format("ExitHandlers.Register:{0}", handler.Method.Name));
                // Delegate equality compares target and method, so the same handler registered
                // twice still runs once.
                if (!m_handlers.Contains(handler))
                {
                    m_handlers.Add(handler);
                }
            }
        }

        public void Unregister(Handler handler)
        {
            Trace.Assert(!(null == handler));
            if (null != handler)
            {
                Trace.WriteLine(string.Format("ExitHandlers.Unregister:{0}", handler.Method.Name));
                m_handlers.Remove(handler);
            }
        }

        public void Handle(Exception exception)
        {
            Trace.WriteLine(string.Format("ExitHandlers.Handle Entry"));
            // A handler that throws stops the rest. Registering or unregistering from inside a
            // handler changes the list mid-enumeration and throws InvalidOperationException.
            foreach (Handler handler in m_handlers)
            {
                if (null != handler)
                {
                    handler(exception);
                }
            }
            Trace.WriteLine(string.Format("ExitHandlers.Handle Exit"));
        }
    }
}
