#region using

using System.Diagnostics;

#endregion using

namespace Obrotro.Utils.Diagnostics
{
    /// <summary>
    /// EventTraceListener class, customized to write only Information
    /// , Warning and Error events.
    /// </summary>
    public class EventTraceListener : TraceListener
    {
        /// <summary>
        /// May be null, in which case every write is a no-op.
        /// </summary>
        private EventLog m_log;

        /// <summary>
        /// Kept private so that instances are only made through the constructor that takes a log.
        /// </summary>
        private EventTraceListener()
        {
            m_log = null;
        }

        /// <summary>
        /// A public constructor of the EventTraceListener class.
        /// </summary>
        /// <param name="log">Windows system EventLog.</param>
        public EventTraceListener(EventLog log) 
            : base()
        {
            m_log = log;
        }

        /// <summary>
        /// An empty Write since all logs are classified by category.
        /// </summary>
        /// <param name="message">Message to write, ignored.</param>
        public override void Write(string message)
        {
        }

        /// <summary>
        /// An empty WriteLine since all logs are classified by category.
        /// </summary>
        /// <param name="message">Message to write, ignored.</param>
        public override void WriteLine(string message)
        {
        }

        /// <summary>
        /// Write a classified message to the EventLog.
        /// </summary>
        /// <param name="message">A message to write.</param>
        /// <param name="category">A category of the message, only writes when the category is Info, Warn or Error.</param>
        public override void WriteLine(string message, string category)
        {
            // Goes through Write without adding a line break, because each event log entry is
            // already a separate record.
            Write(message, category);
        }

        /// <summary>
        /// Write a classified message to the EventLog.
        /// </summary>
        /// <param name="message">A message to write.</param>
        /// <param name="category">A category of the message, only writes when the category is Info, Warn or Error.</param>
        public override void Write(string message, string category)
        {
            if (m_log != null)
            {
                // Comparison is exact and case-sensitive; categories with level digits such as
                // "Trace5", "Entry5" or "Exit5" never reach the event log.
                if (category == "Info")
                {
                    m_log.WriteEntry(message, EventLogEntryType.Information);
                }
                else if (category == "Warn")
                {
                    m_log.WriteEntry(message, EventLogEntryType.Warning);
                }
                else if (category == "Error")
                {
                    m_log.WriteEntry(message, EventLogEntryType.Error);
                }
            }
        }
    }
}
