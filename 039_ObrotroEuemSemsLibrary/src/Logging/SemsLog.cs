using System.Diagnostics;
using Microsoft.Win32;
using Obrotro.Euem.Sems.Library.Tracing;

namespace Obrotro.Euem.Sems.Library.Logging
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Diagnostics.Eventing.Reader;

    /// <summary>
    /// A system event-log-based logger for DC and agent plugin (will be registered separately to as.exe).
    /// </summary>
    /// <remarks>
    /// This is one of the few things that has no hooks for mocking, because its core concern is OS interactions...
    /// but it works by calling <see cref="ISemsExternalEventLog"/> and <see cref="ISemsExternalRegistryAccess"/>
    /// which both have mocks for testing (self or other clients).
    /// </remarks>
    internal class SemsLog : ISemsLog
    {
        /// <summary>
        /// Name of suppression subkey for events that have already been logged
        /// </summary>
        public const string LogSuppressionSubkey = "LoggedEvents";

        /// <summary>
        /// Actual system event log writer.
        /// </summary>
        private readonly ISemsExternalEventLog systemLog;

        /// <summary>
        /// Registry mediator.
        /// </summary>
        private readonly ISemsExternalRegistryAccess extRegistry;

        /// <summary>
        /// Creates a trace log object.
        /// </summary>
        /// <param name="systemLog">System Log implementation for logging at external operation level</param>
        /// <param name="extRegistry">External registry access implementation for logging at external operation level</param>
        public SemsLog(ISemsExternalEventLog systemLog, ISemsExternalRegistryAccess extRegistry)
        {
            if (systemLog == null)
            {
                throw new ArgumentNullException("systemLog");
            }

            if (extRegistry == null)
            {
                throw new ArgumentNullException("extRegistry");
            }

            this.systemLog = systemLog;
            this.extRegistry = extRegistry;
        }

        /// <summary>
        /// Log an error message to the Event Log.
        /// </summary>
        /// <param name="id">The error message number from the Message file</param>
        /// <param name="args">The parameters of the error message</param>
        public void LogError(LogId id, params object[] args)
        {
            // The numeric value of the LogId is the event id written to the log, and args fill in
            // the event's message parameters.
            this.systemLog.WriteEvent((int)id, args, EventLogEntryType.Error);    
        }

        /// <summary>
        /// Log a warning to the Event Log.
        /// </summary>
        /// <param name="id">The warning message number from the Message file</param>
        /// <param name="args">The parameters of the warning message</param>
        public void LogWarning(LogId id, params object[] args)
        {
            this.systemLog.WriteEvent((int)id, args, EventLogEntryType.Warning);    
        }

        /// <summary>
        /// Log an information message to the Event Log.
        /// </summary>
        /// <param name="id">The information message number from the Message file</param>
        /// <param name="args">The parameters of the information message</param>
        public void LogInfo(LogId id, params object[] args)
        {
            this.systemLog.WriteEvent((int)id, args, EventLogEntryType.Information);    
        }

        /// <summary>
        /// Removes all the event log keys that stop events being logged multiple times
        /// </summary>
        public void ClearSuppression()
        {
            // open the key for LogSuppressionSubkey and delete all its contents
            var eumKey = this.extRegistry.OpenHklmRegistry("Software\\Obrotro\\EUEM");
            if (eumKey == null)
            {
                return;
            }

            // open the key
            var suppressionKey = eumKey.OpenSubKey(SemsLog.LogSuppressionSubkey, 
                RegistryKeyPermissionCheck.ReadWriteSubTree,
                System.Security.AccessControl.RegistryRights.SetValue |
                System.Security.AccessControl.RegistryRights.QueryValues);

            if (suppressionKey != null)
            {
                // delete all the values
                foreach (string key in suppressionKey.GetValueNames())
                {
                    // Only values are deleted. Subkeys under the suppression key, and the key
                    // itself, are kept.
                    suppressionKey.DeleteValue(key);
                }

                suppressionKey.Close();
            }

            // Mono shares one handle between all open keys of a path, so closing this key there would
            // also close the registry accessor's open EUEM key; on Mono it is left to the collector.
            if (Type.GetType("Mono.Runtime") == null)
            {
                eumKey.Close();
            }
        }
    }
}
