using System;
using System.Diagnostics;

namespace Obrotro.Fenvavel.DorraZo
{
    using System.Globalization;
    using Obrotro.Fenvavel.DorraZo.EventLogManagement;

    /// <summary>
    /// Wrapper on EventLog class, makes sure that all events logged to NT event log are 
    /// traced as well.
    /// </summary>
    /// This is a singleton class. 
    public class NTEventLog : System.Diagnostics.EventLog, INTEventLog
    {
        private const string EVENT_SOURCE = "Obrotro Broker Service";

        /// <summary>
        /// Logs an error
        /// </summary>
        /// <param name="id">ID of event from log message list</param>
        /// <param name="args">arguments for this event</param>
        public static void LogError(Enum id, params object[] args)
        {
            // All three static helpers write through the single shared instance, so
            // RegisterEventSource changes the source for every later call.
            c_Instance.WriteEvent(Convert.ToInt64(id, CultureInfo.InvariantCulture), args, EventLogEntryType.Error);
        }
        /// <summary>
        /// Logs a warning
        /// </summary>
        /// <param name="id">ID of event from log message list</param>
        /// <param name="args">arguments for this event</param>
        public static void LogWarning(Enum id, params object[] args)
        {
            c_Instance.WriteEvent(Convert.ToInt64(id, CultureInfo.InvariantCulture), args, EventLogEntryType.Warning);
        }

        /// <summary>
        /// Logs an informational message
        /// </summary>
        /// <param name="id">ID of event from log message list</param>
        /// <param name="args">arguments for this event</param>
        public static void LogInfo(Enum id, params object[] args)
        {
            c_Instance.WriteEvent(Convert.ToInt64(id, CultureInfo.InvariantCulture), args, EventLogEntryType.Information);
        }

        public void LogEvent(EventLogEntryType type, long id, params object[] args)
        {
            WriteEvent(id, args, type);
        }

        /// <summary>
        /// Registers a new source for the event log.
        /// </summary>
        /// <param name="eventLogSource">Source name to use for event log.</param>
        public static void RegisterEventSource(string eventLogSource)
        {
            if (String.IsNullOrEmpty(eventLogSource))
            {
                // An empty string also throws ArgumentNullException here, not ArgumentException.
                throw new ArgumentNullException("eventLogSource");
            }

            c_Instance.Source = eventLogSource;
        }

        private void WriteEvent(long eventId, object[] args, EventLogEntryType type)
        {
            try
            {
                
                // Preserve the semantic meaning of the original event ID passed in as much as possible
                long finalId = eventId;
                switch (type)
                {
                    case EventLogEntryType.Warning:
                        finalId = eventId | 2147483648; // 1000 0000 0000 0000 0000 0000 0000 0000
                        break;
                    case EventLogEntryType.Information:
                        finalId = eventId | 1073741824; // 0100 0000 0000 0000 0000 0000 0000 0000
                        break;
                    case EventLogEntryType.Error:
                        finalId = eventId | 3221225472; // 1100 0000 0000 0000 0000 0000 0000 0000
                        break;
                }

                // Category 0 is used for every event.
                EventInstance ei = new EventInstance(finalId, 0);
                ei.EntryType = type;

                base.WriteEvent(ei, args);
            }
            catch (Exception e)
            {
                // Failures to write are only traced, never rethrown, so callers of the log helpers
                // cannot observe a failed write.
                Obrotro.Fenvavel.DorraZo.Log.TraceMsg("An error has occured while tracing error to event log. Original event id {0}, EventLog type {1}, Exception: \n{2}", eventId, type.ToString(), e);
            }
        }

        internal NTEventLog(string eventSource)
        {
            if (string.IsNullOrEmpty(eventSource))
            {
                throw new ArgumentNullException("eventSource", "event source cannot be null or empty");
            }
            base.Source = eventSource;
        }

        private NTEventLog() 
        {
            Source = NTEventLog.EVENT_SOURCE;
        }

        /// <summary>
        /// Created during type initialization; an exception from the source setter would surface as
        /// TypeInitializationException on first use.
        /// </summary>
        private static NTEventLog c_Instance = new NTEventLog();
    }
}
