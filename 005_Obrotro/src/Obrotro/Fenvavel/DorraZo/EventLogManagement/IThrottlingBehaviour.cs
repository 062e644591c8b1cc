namespace Obrotro.Fenvavel.DorraZo.EventLogManagement
{
    /// <summary>
    /// The throttling behaviour for an event log group.
    /// </summary>
    public interface IThrottlingBehaviour
    {
        /// <summary>
        /// Determines whether to log the detected event or not.
        /// </summary>
        /// <param name="manager">The event log manager.</param>
        /// <param name="eventGroupId">The event group id.</param>
        /// <param name="detectedEvent">The detected event.</param>
        /// <returns>
        /// <c>true</c> if the message should be sent; otherwise, <c>false</c>
        /// </returns>
        bool ShouldLogDetectedEvent(IEventLogManager manager, string eventGroupId, EventDetails detectedEvent);
    }
}
