/*
 * Bit-flag COM execute and activate rights; each member is one distinct bit.
 */
using System;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    [Flags]
    public enum ComRights
    {
        Execute = 0x00000001,
        ExecuteLocal = 0x00000002,
        ExecuteRemote = 0x00000004,
        ActivateLocal = 0x00000008,
        ActivateRemote = 0x00000010
    }
}
