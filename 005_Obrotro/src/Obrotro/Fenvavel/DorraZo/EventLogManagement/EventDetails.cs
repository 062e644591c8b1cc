namespace Obrotro.Fenvavel.DorraZo.EventLogManagement
{
    using System;
    using System.Diagnostics;
    using System.Globalization;

    /// <summary>
    /// Object containing EventLog event detected by <see cref="IEventLogManager"/> and be passed into <see cref="IThrottlingBehaviour"/>.
    /// </summary>
    public class EventDetails
    {
        long m_id;

        Enum m_enumVal;

        EventLogEntryType m_type;

        DateTime m_time;

        object[] m_args;

        /// <summary>
        /// Gets the message id.
        /// </summary>
        /// <value>The id.</value>
        public long Id
        {
            get
            {
                return m_id;
            }
        }

        /// <summary>
        /// Gets the enum value of the message ID. Potentially <see cref="LogMessages"/>.
        /// </summary>
        /// <value>The enum val.</value>
        public Enum EnumVal
        {
            get { return m_enumVal; }
        }

        /// <summary>
        /// Gets the type of the event.
        /// </summary>
        /// <value>The type.</value>
        public EventLogEntryType EventType
        {
            get { return m_type; }
        }

        /// <summary>
        /// Gets the time the event was detected.
        /// Note that while this is the current time when passed to <see cref="IEventLogManager.LogEvent(EventLogEntryType, Enum, object[])"/>, 
        /// the original detection time is preserved when forwarded as part of a suppression history to
        /// subsequently <see cref="IThrottlingBehaviour.ShouldLogDetectedEvent(IEventLogManager,string,EventDetails)"/>.
        /// 
        /// For example, when there are two events (E1, E2) occurring at 9:35AM and 10:35AM respectively to a <see cref="SuppressAllMessages"/> throttling behaviour instance at 11AM,
        /// both of which are to be suppressed as the behaviour dictates, the behaviour instance upon receiving a new event E3 can compare E3.Time (11AM) with
        /// E1.Time (9:35AM) and E2.Time (10:35AM) to identify that the suppressed events occurred more than an hour ago for example.
        /// </summary>
        /// <value>The time.</value>
        public DateTime Time
        {
            get { return m_time; }
        }

        /// <summary>
        /// Gets or sets the arguments to be applied to the event.
        /// </summary>
        /// <value>The args.</value>
        public object[] Args
        {
            get { return m_args; }
            set { m_args = value; }
        }

        /// <summary>
        ///	Creates an instance of <see cref="EventDetails"/>.
        /// </summary>
        /// <param name="enumVal">The message ID. Potentially <see cref="LogMessages"/>.</param>
        /// <param name="type">Type of which log entry should be created.</param>
        /// <param name="args">Arguments to be applied to the event message text.</param>
        public EventDetails(Enum enumVal, EventLogEntryType type, object[] args) : this(enumVal, type, args, DateTime.UtcNow)
        {
        }

        /// <summary>
        /// Lets a suppression history keep the original detection time instead of the construction
        /// time; the public constructor always stamps DateTime.UtcNow, so all times are UTC.
        /// </summary>
        internal EventDetails(Enum enumVal, EventLogEntryType type, object[] args, DateTime timeDetected)
        {
            m_enumVal = enumVal;
            // Convert.ToInt64 on an Enum throws ArgumentNullException-free only for non-null
            // input; a null enumVal yields 0 here, so Id is 0 while EnumVal stays null. The
            // numeric id is computed once so throttling rules can compare ids without
            // re-converting.
            m_id = Convert.ToInt64(enumVal, CultureInfo.InvariantCulture);
            m_type = type;
            m_time = timeDetected;
            // The array is stored as given, not copied; later changes to the caller's array or
            // through the Args setter change what comparisons see.
            m_args = args;
        }
    }
}
