using System;
using System.Collections.Generic;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Wraps process monitoring: execution paths, the device reader and per-parent child process
    /// callbacks.
    /// </summary>
    public interface IProcessNotificationSupport : IDisposable
    {
        IList<string> GetProcessExecutionPaths(uint processId);

        string GetDirectProcessExecutionPath(uint processId);

        void StartDeviceReader();

        void StopDeviceReader();

        /// <summary>
        /// The cookie identifies the request so SuppressNewChildCallbacks can stop these callbacks
        /// later.
        /// </summary>
        void RequestNewChildCallbacks(uint cookie, uint parentProcessId, System.EventHandler<SemsNewChildProcessEventArgs> newChildHandler);

        void SuppressNewChildCallbacks(uint cookie);

        /// <summary>Set the session number for a process.</summary>
        /// <param name="processId">the id of the process for which the session number is updated.</param>
        /// <param name="sessionId">the new session number.</param>
        void SetProcessSession(uint processId, uint sessionId);
    }
}
