/*
 * Read-only event data pairing a session ID with an explorer process ID. Only code inside this
 * assembly can construct it, and subscribers read both values through getters.
 */
using System;

namespace Obrotro.Euem.Sems.Library
{
    public class SemsExplorerLaunchEventArgs : EventArgs
    {
        private uint sessionId;
        private uint explorerProcessId;

        internal SemsExplorerLaunchEventArgs(uint sessionId, uint processId)
        {
            this.sessionId = sessionId;
            this.explorerProcessId = processId;
        }

        public uint ExplorerProcessId
        {
            get { return explorerProcessId; }
        }

        public uint SessionId
        {
            get { return sessionId; }
        }
    }
}
