using System;
using System.Diagnostics;

namespace Obrotro.Fenvavel.DorraZo.EventLogManagement
{
    /// <summary>
    /// Defines a <see cref="IThrottlingBehaviour"/> that suppresses repeated <see cref="EventLogEntryType.Information"/> events. Events that are not information events are unaffected.
    /// </summary>
    public class SuppressRepeatedInfoMessages : SuppressRepeatedMessage
    {
        /// <summary>
        /// Defines a <see cref="IThrottlingBehaviour"/> that suppresses repeated <see cref="EventLogEntryType.Information"/> events. Events that are not information events are unaffected.
        /// Repeated messages are defined by the Event ID and arguments.
        /// </summary>
        public SuppressRepeatedInfoMessages()
        {
        }

        /// <summary>
        /// Defines a <see cref="IThrottlingBehaviour"/> that suppresses repeated <see cref="EventLogEntryType.Information"/> events.
        /// Events that are not information events are unaffected.
        /// </summary>
        /// <param name="criteria">The criteria which the throttling behaviour should use to compare events.</param>
        public SuppressRepeatedInfoMessages(EventComparisonCriteria criteria)
            : base(criteria)
        {
        }

        /// <summary>
        /// Determines whether the specified event should be logged.
        /// </summary>
        /// <param name="manager">The <see cref="IEventLogManager"/> for which this <see cref="IThrottlingBehaviour"/> belongs. </param>
        /// <param name="eventGroupId">The event group ID associated with the event group to which the <see cref="IThrottlingBehaviour"/> belongs to.</param>
        ///<param name="detectedEvent">The detected event.</param>
        /// <returns>
        /// 	<c>true</c> if the specified event will be logged; otherwise, <c>false</c>.
        /// </returns>
        public override bool ShouldLogDetectedEvent(IEventLogManager manager, string eventGroupId, EventDetails detectedEvent)
        {
            if (detectedEvent == null)
            {
                throw new ArgumentNullException("detectedEvent");
            }
            // Non-information events return true without reaching the base, so they never update
            // the baseline that repeated information events are compared with.
            return detectedEvent.EventType != EventLogEntryType.Information || base.ShouldLogDetectedEvent(manager, eventGroupId, detectedEvent);
        }
    }
}
