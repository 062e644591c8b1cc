namespace Obrotro.Fenvavel.DorraZo.EventLogManagement
{
    /// <summary>
    /// Creates the event log groups for a dynamic group prefix.
    /// </summary>
    /// <param name="prefix">The group prefix.</param>
    /// <param name="instanceName">The instance name.</param>
    /// <param name="manager">The event log manager.</param>
    public delegate void CreateEventLogGroupHandler(string prefix, string instanceName, IEventLogManager manager);
}
