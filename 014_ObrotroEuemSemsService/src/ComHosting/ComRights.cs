using System;

namespace Obrotro.Euem.Sems.Service.ComHosting
{
    /// <summary>
    /// DCOM access and launch rights placed in the ACEs of the AppID's AccessPermission and
    /// LaunchPermission security descriptors.
    /// </summary>
    [Flags]
    public enum ComRights
    {
        Execute = 0x00000001,
        ExecuteLocal = 0x00000002,
        ActivateLocal = 0x00000008
    }
}
