using System.Diagnostics;

namespace Obrotro.Euem.Sems.Library.Logging
{
    /// <summary>
    /// Wrapper interface permitting us to perform unmanaged access to the Windows event log.
    /// Defines an interface which the SEMS Log Helper uses to log events.
    /// </summary>
    public interface ISemsExternalEventLog
    {
        /// <summary>
        /// WriteEvent writes this specified log event to the local machine with the supplied string substitutions.
        /// </summary>
        /// <param name="instanceId">The instance ID of mccwsconf.mc event, for example, 59686.</param>
        /// <param name="values">The string substitutions that will be made within the event.</param>
        /// <param name="type">The type of event this is, from <see cref="System.Diagnostics.EventLogEntryType"/>.</param>
        void WriteEvent(long instanceId, object[] values, EventLogEntryType type);
    }
}
