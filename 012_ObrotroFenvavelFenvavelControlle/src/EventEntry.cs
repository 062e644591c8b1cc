using System;

namespace Obrotro.Fenvavel.FenvavelController.DynamicDataStore
{
    /// <summary>
    /// Encapsulates a matching event query, event arguments to be supplied
    /// to the event handler, and the event handler itself
    /// </summary>
    internal class EventEntry
    {
        /// <summary>
        /// the event handler to be notified if this entry is notified
        /// </summary>
        private DataStoreEventHandler m_eventHandler;

        /// <summary>
        /// The event arguments to be supplied to the event handler if this
        /// entry is notified
        /// </summary>
        private DataStoreEventArgs m_eventArgs;


        /// <summary>
        /// the event handler to be notified if this entry is notified
        /// </summary>
        public DataStoreEventHandler EventHandler
        {
            get
            {
                return m_eventHandler;
            }
            set
            {
                m_eventHandler = value;
            }
        }

        /// <summary>
        /// The event arguments to be supplied to the event handler if this
        /// entry is notified
        /// </summary>
        public DataStoreEventArgs EventArgs
        {
            get
            {
                return m_eventArgs;
            }
            set
            {
                m_eventArgs = value;
            }
        }


        /// <summary>
        /// Create a new event entry
        /// </summary>
        /// <param name="eventArgs">the event arguments</param>
        public EventEntry(DataStoreEventArgs eventArgs)
        {
            // The handler is left null and is filled in after matching, once the registered
            // handlers are looked up.
            m_eventArgs = eventArgs;
        }
        
        /// <summary>
        /// Create a new event entry
        /// </summary>
        /// <param name="eventHandler">the event handler</param>
        /// <param name="eventArgs">the event arguments</param>
        public EventEntry(DataStoreEventHandler eventHandler, DataStoreEventArgs eventArgs)
        {
            // Used for entries whose handler is known at creation, such as delete completion
            // events.
            m_eventHandler = eventHandler;
            m_eventArgs = eventArgs;
        }

    }
}
