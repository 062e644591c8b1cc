namespace Obrotro.Fenvavel.DorraZo.EventLogManagement
{
    using System;
    /// <summary>
    /// Used to specify an action to occur at a particular point in the future
    /// whose execution is scheduled based on a user defined key that is also used 
    /// for tracking purposes.
    /// </summary>
    /// <remarks>Default behaviour implements the Event Logging Mechanism.</remarks>
    public class TimedEventLogWorkItem
    {
        string m_key;

        DateTime m_fireTime;

        TimedEventLogWorkItemHandler m_action;

        /// <summary>
        /// Gets the key used to index the timed event.
        /// </summary>
        /// <value>The key.</value>
        internal string Key
        {
            get { return m_key; }
        }

        /// <summary>
        /// Gets the fire time.
        /// </summary>
        /// <value>The fire time.</value>
        internal DateTime FireTime
        {
            get { return m_fireTime; }
        }

        /// <summary>
        /// Gets the action to perform when the work item becomes active.
        /// </summary>
        /// <value>The action.</value>
        internal TimedEventLogWorkItemHandler Action
        {
            get { return m_action; }
        }

        /// <summary>
        /// Creates a new instance of <see cref="TimedEventLogWorkItem"/>.
        /// </summary>
        /// <param name="key">Unique detection key</param>
        /// <param name="fireTime">The time to perform the defined actions.</param>
        /// <param name="action">What action to perform at <paramref name="fireTime"/>.</param>
        public TimedEventLogWorkItem(string key, DateTime fireTime, TimedEventLogWorkItemHandler action)
        {
            // Only the key is checked; a null action is accepted here.
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            m_key = key;
            // Stored as given; SuppressEventGroupAfterNOccurrence passes a UTC detection time plus
            // the idle period.
            m_fireTime = fireTime;
            m_action = action;
        }
    }
}
