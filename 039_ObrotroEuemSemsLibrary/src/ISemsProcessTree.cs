using System.Collections.Generic;
using System;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>ISemsProcessTree provides access to the process tree representation in SEMS.</summary>
    public interface ISemsProcessTree
    {
        /// <summary>AddProcess adds a process to the process tree.</summary>
        /// <param name="processId">The id of the process being added.</param>
        /// <param name="parentProcessId">The id of the parent process.</param>
        /// <param name="processExecPath">The canonical path for the process.</param>
        void AddProcess (uint processId, uint parentProcessId, string processExecPath);
        
        /// <summary>ProcessDied removes a process from the process tree.</summary>
        /// <param name="processId">The id of the process being removed.</param>
        void ProcessDied (uint processId);
        
        /// <summary>Returns a canonical path name of an executable of the specified process.</summary>
        /// <param name="processId">The id of the process.</param>
        /// <returns>Returns a canonical path name of an executable.</returns>
        string GetProcessPath (uint processId);
        
        /// <summary>
        /// Returns a list of canonical path name of executables corresponding to all the parent processes
        /// of the specified process if the specified process is in the processes tree.
        /// </summary>
        /// <param name="processId">The id of the process.</param>
        IList<string> GetTreePaths(uint processId);

        /// <summary>
        /// On a per process basis, registor this new child process handler to receive notification of the new
        /// child process that satisfy the predefined requirement. <see cref="SemsNewChildProcessEventArgs"/>
        /// contains information about the new child process 
        /// </summary>
        /// <param name="cookie">Used to suppress callback when it's no longer need to be called back.</param>
        /// <param name="processId">Specific about the process for which its child process it's interested of.</param>
        /// <param name="newChildEventHandler">A method pointer of the event handler in the client's scope which is called to invoke the notification.</param>
        void RegisterForNewChildProcessNotification(uint cookie,
            uint processId, System.EventHandler<SemsNewChildProcessEventArgs> newChildEventHandler);

        /// <summary>Deregister this process from receiving any type of process notification.</summary>
        /// <param name="processId">The process for which we are no longer interested of its child process.</param>
        void DeregisterForAllNewChildProcessNotification(uint processId);

        /// <summary>Set the session number for a process.</summary>
        /// <param name="processId">the id of the process for which the session number is updated.</param>
        /// <param name="sessionId">the new session number.</param>
        void SetProcessSession(uint processId, uint sessionId);

        /// <summary>Registers for explorer launch notification events.</summary>
        void RegisterForExplorerNotification(System.EventHandler<SemsExplorerLaunchEventArgs> explorerLaunchEventHandler);
    }
}
