namespace Obrotro.Fenvavel.DorraZo.EventLogManagement
{
    /// <summary>
    /// Defines a <see cref="IThrottlingBehaviour"/> that suppresses all events as soon as it is applied.
    /// </summary>
    public class SuppressAllMessages : IThrottlingBehaviour
    {
        /// <summary>
        /// Every event is suppressed regardless of type or history, and no state is kept.
        /// </summary>
        public bool ShouldLogDetectedEvent(IEventLogManager manager, string eventGroupId, EventDetails detectedEvent)
        {
            return false;
        }
    }
}
