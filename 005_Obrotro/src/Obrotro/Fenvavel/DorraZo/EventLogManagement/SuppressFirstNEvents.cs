using System;

namespace Obrotro.Fenvavel.DorraZo.EventLogManagement
{
    /// <summary>
    /// Suppresses the first n events, after which time all events will be logged.
    /// </summary>
    public class SuppressFirstNEvents : IThrottlingBehaviour
    {
        DateTime? m_firstEventLogTime;
        TimeSpan m_suppressionTimeSpan;
        int m_eventCap;
        int m_suppressedEventCount;
        /// <summary>
        /// Initializes a new instance of the <see cref="SuppressFirstNEvents"/> class.
        /// </summary>
        /// <param name="n">The first n events, ie if n is 1 the first event will be suppressed.</param>
        public SuppressFirstNEvents(int n) : this(n, TimeSpan.MaxValue)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SuppressFirstNEvents"/> class.
        /// </summary>
        /// <param name="n">The first n events, ie if n is 1 the first event will be suppressed.</param>
        /// <param name="suppressionTimeSpan">The suppression time span from the first event occurance before any other events will be logged.</param>
        public SuppressFirstNEvents(int n, TimeSpan suppressionTimeSpan)
        {
            m_suppressionTimeSpan = suppressionTimeSpan;
            // With n of 0 or less every event is logged from the start, since the count check at
            // the top already passes.
            m_eventCap = n;
        }
        /// <summary>
        /// Determines whether the specified event should be logged.
        /// </summary>
        /// <param name="manager">The event log manager.</param>
        /// <param name="eventGroupId">The event group ID.</param>
        /// <param name="detectedEvent">The detected event.</param>
        /// <returns>
        /// 	<c>true</c> if should log the specified event; otherwise, <c>false</c>.
        /// </returns>
        public bool ShouldLogDetectedEvent(IEventLogManager manager, string eventGroupId, EventDetails detectedEvent)
        {
            if (detectedEvent == null)
            {
                throw new ArgumentNullException("detectedEvent");
            }

            if (manager == null)
            {
                throw new ArgumentNullException("manager");
            }

            // throttling
            if (m_suppressedEventCount >= m_eventCap)
            {
                return true;
            }

            // init
            if (m_firstEventLogTime == null)
            {   
                m_firstEventLogTime = detectedEvent.Time;
                m_suppressedEventCount++;
                return false;
            }
            //check suppression time
            if (detectedEvent.Time - m_firstEventLogTime > m_suppressionTimeSpan || m_suppressedEventCount >= m_eventCap)
            {
                return true;
            }
            m_suppressedEventCount++;
            return false;
            
        }
    }
}
