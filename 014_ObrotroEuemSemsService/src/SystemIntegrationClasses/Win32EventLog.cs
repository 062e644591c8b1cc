using System;
using System.Diagnostics;
using System.Globalization;
using System.Security.AccessControl;
using Microsoft.Win32;
using Obrotro.Euem.Sems.Library.Logging;

namespace Obrotro.Euem.Sems.Service.SystemIntegrationClasses
{
    /// <summary>
    /// Writes SEMS events to a Windows event log, with the event ids moved up by a fixed offset.
    /// An error or warning is written once per 24 hours: the time it was last written is kept
    /// under Software\Obrotro\EUEM\LoggedEvents, which SemsLog.ClearSuppression empties at start.
    /// </summary>
    public class Win32EventLog : ISemsExternalEventLog
    {
        const string SourceName = "Obrotro EUEM";
        const string SuppressionKeyName = @"Software\Obrotro\EUEM\LoggedEvents";
        static readonly TimeSpan SuppressionPeriod = TimeSpan.FromHours(24);

        readonly string logName;
        readonly long idOffset;

        public Win32EventLog(string logName, long idOffset)
        {
            this.logName = logName;
            this.idOffset = idOffset;
        }

        public void WriteEvent(long instanceId, object[] values, EventLogEntryType type)
        {
            if (type != EventLogEntryType.Information && IsSuppressed(instanceId))
            {
                return;
            }
            if (!EventLog.SourceExists(SourceName))
            {
                EventLog.CreateEventSource(SourceName, logName);
            }
            EventLog.WriteEvent(SourceName, new EventInstance(instanceId + idOffset, 0, type), values);
        }

        /// <summary>True when the event was written less than 24 hours ago; otherwise records it as written now.</summary>
        static bool IsSuppressed(long instanceId)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SuppressionKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.QueryValues | RegistryRights.SetValue))
            {
                if (key == null)
                {
                    return false;
                }
                string valueName = instanceId.ToString(CultureInfo.InvariantCulture);
                object lastLogged = key.GetValue(valueName);
                DateTime now = DateTime.UtcNow;
                if (lastLogged is long && now - new DateTime((long)lastLogged, DateTimeKind.Utc) < SuppressionPeriod)
                {
                    return true;
                }
                key.SetValue(valueName, now.Ticks, RegistryValueKind.QWord);
                return false;
            }
        }
    }
}
