using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.CompilerServices;

namespace Obrotro.HDX.WMI.Provider
{
    /// <summary>
    /// The last event a component wrote; an empty entry (all null) when there is none.
    /// </summary>
    internal class ObrotroEventLogEntry
    {
        public string Source { get; set; }
        public long EventID { get; set; }
        public string Level { get; set; }
        public DateTime? TimeCreated { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Reads the last event of a component from its event log.
    /// </summary>
    internal static class ObrotroEventLog
    {
        /// <summary>
        /// The newest event of the provider in the given log or channel (e.g.
        /// "Obrotro-USB-Service/Admin"); null when there is none. Where the event log reader is not
        /// available, the classic event log of that name is read.
        /// </summary>
        public static ObrotroEventLogEntry GetLastEvent(string logName, string providerName)
        {
            try
            {
                return ReadLastEvent(logName, providerName);
            }
            catch (TypeLoadException)
            {
                return GetLastEventLogLegacy(logName, providerName);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static ObrotroEventLogEntry ReadLastEvent(string logName, string providerName)
        {
            EventLogQuery query = new EventLogQuery(logName, PathType.LogName,
                string.Format("*[System/Provider[@Name='{0}']]", providerName));
            query.ReverseDirection = true;
            using (EventLogReader reader = new EventLogReader(query))
            using (EventRecord record = reader.ReadEvent())
            {
                if (record == null)
                {
                    return null;
                }
                return new ObrotroEventLogEntry
                {
                    Source = record.ProviderName,
                    EventID = record.Id,
                    Level = record.LevelDisplayName,
                    TimeCreated = record.TimeCreated,
                    Message = record.FormatDescription()
                };
            }
        }

        /// <summary>
        /// The newest entry of the source in a classic event log; null when the log does not exist
        /// or holds no entry of that source.
        /// </summary>
        public static ObrotroEventLogEntry GetLastEventLogLegacy(string log, string source)
        {
            if (!EventLog.Exists(log))
            {
                return null;
            }
            using (EventLog eventLog = new EventLog(log))
            {
                EventLogEntryCollection entries = eventLog.Entries;
                for (int i = entries.Count - 1; i >= 0; i--)
                {
                    EventLogEntry entry = entries[i];
                    if (entry.Source == source)
                    {
                        return new ObrotroEventLogEntry
                        {
                            Source = entry.Source,
                            EventID = entry.InstanceId,
                            Level = entry.EntryType.ToString(),
                            TimeCreated = entry.TimeGenerated,
                            Message = entry.Message
                        };
                    }
                }
            }
            return null;
        }
    }
}
