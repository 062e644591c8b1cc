namespace Obrotro.Fenvavel.DorraZo.EventLogManagement
{
    /// <summary>
    /// Handles a timed event log work item.
    /// </summary>
    /// <param name="timedWorkItemId">The timed work item id.</param>
    /// <param name="eventLogManager">The event log manager.</param>
    public delegate void TimedEventLogWorkItemHandler(string timedWorkItemId, IEventLogManager eventLogManager);
}
