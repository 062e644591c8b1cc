/*
 * Read-only event data pairing a cookie with a child process ID. Construction is internal to the
 * assembly, and handlers read both values through getters.
 */
using System;

namespace Obrotro.Euem.Sems.Library
{
    public class SemsNewChildProcessEventArgs : EventArgs
    {
        private uint cookie;
        private uint childProcessId;

        internal SemsNewChildProcessEventArgs(uint cookie, uint childId)
        {
            this.cookie = cookie;
            this.childProcessId = childId;
        }

        public uint ChildProcessId
        {
            get { return childProcessId; }
        }

        public uint Cookie
        {
            get { return cookie; }
        }
    }
}
