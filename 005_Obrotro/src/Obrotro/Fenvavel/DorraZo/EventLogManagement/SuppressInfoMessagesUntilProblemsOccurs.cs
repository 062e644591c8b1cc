using System;
using System.Diagnostics;

namespace Obrotro.Fenvavel.DorraZo.EventLogManagement
{
    /// <summary>
    /// Keeps track of Information events until a Warning or Error event occurs, in which case all info events and the subsequent warning/error events are logged.
    /// When there is no further warning/error events after the info events followed by them, then the info events followed by them will be suppressed the next time an info event occurs.
    /// </summary>
    public class SuppressInfoMessagesUntilProblemsOccurs : IThrottlingBehaviour 
    {
        private bool m_hadProblemRecord = false;

        /// <summary>
        /// Determines whether the specified event should be logged.
        /// </summary>
        /// <param name="manager">The <see cref="IEventLogManager"/> for which this <see cref="IThrottlingBehaviour"/> belongs. </param>
        /// <param name="eventGroupId">The event group ID associated with the event group to which the <see cref="IThrottlingBehaviour"/> belongs to.</param>
        /// <param name="detectedEvent">The detected event.</param>
        /// <returns>
        /// 	<c>true</c> if should log the specified event; otherwise, <c>false</c>.
        /// </returns>
        public bool ShouldLogDetectedEvent(IEventLogManager manager, string eventGroupId, EventDetails detectedEvent)
        {
            if(detectedEvent == null)
            {
                throw new ArgumentNullException("detectedEvent");
            }

            if(manager == null)
            {
                throw new ArgumentNullException("manager");
            }

            bool logThisEvent = false;
            // Warnings and errors are always logged; audit entry types fall to the info branch.
            if(detectedEvent.EventType == EventLogEntryType.Warning || detectedEvent.EventType == EventLogEntryType.Error)
            {
                m_hadProblemRecord = true;
                logThisEvent = true;
            }
            else
            {
                if(m_hadProblemRecord)
                {
                    logThisEvent = true;
                }
                // Any information event ends the problem state, so only the first info event after
                // a warning or error is logged; later ones are suppressed again.
                m_hadProblemRecord = false;
            }

            return logThisEvent;
        }
    }
}
