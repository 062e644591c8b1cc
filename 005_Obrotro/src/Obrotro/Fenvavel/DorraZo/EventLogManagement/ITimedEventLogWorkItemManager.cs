/*
 * Disposable contract for adding or replacing timed event log work items.
 */
#region using

using System;

#endregion

namespace Obrotro.Fenvavel.DorraZo.EventLogManagement
{
    public interface ITimedEventLogWorkItemManager : IDisposable
    {
        void AddOrUpdateTimedWorkItem(TimedEventLogWorkItem workItem);
    }
}
