#region using

using System.Diagnostics;

#endregion

namespace Obrotro.Fenvavel.DorraZo.EventLogManagement
{
    /// <summary>
    /// Interface to serve as any event logging
    /// </summary>
    public interface INTEventLog
    {
        /// <summary>
        /// Logs an event with the specified arguments
        /// </summary>
        void LogEvent(EventLogEntryType type, long id, params object[] args);
    }
}
