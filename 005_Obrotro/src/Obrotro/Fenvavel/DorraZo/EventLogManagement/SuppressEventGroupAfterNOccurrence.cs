using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace Obrotro.Fenvavel.DorraZo.EventLogManagement
{
    /// <summary>
    /// Represents a basic <see cref="IThrottlingBehaviour"/> that provides the basis for suppression of an event
    /// group once it as occured a specified number of times within a specified period of time, and restore events from that
    /// group once a following period of time passes.
    /// </summary>
    public class SuppressEventGroupAfterNOccurrence : IThrottlingBehaviour
    {
        int m_eventThreshold;

        /// <summary>
        /// For mutable variable.
        /// </summary>
        object m_stateLock = new object();

        TimeSpan m_idleResetPeriod;

        long m_idleResetMessage;

        Enum m_idleResetMessageEnum;

        object[] m_idleResetMessageArguments;

        TimeSpan m_throttleThresholdPeriod;

        long m_throttleThresholdReachedMessage;

        Enum m_throttleThresholdReachedMessageEnum;

        object[] m_throttleThresholdMessageArguments;

        /// <summary>
        /// Once set, stays true until RemoveThrottleForEventGroup runs from the timed work item; no
        /// event path clears it.
        /// </summary>
        bool m_isThrottled;

        /// <summary>
        /// Kept in arrival order, which DiscardExpiredOccurrences relies on to stop at the first
        /// unexpired entry.
        /// </summary>
        List<DateTime> m_occurrenceHistory;

        /// <summary>
        /// Creates a new instance of <see cref="SuppressEventGroupAfterNOccurrence"/>.
        /// </summary>
        /// <param name="n">The number of occurrences within a time period to initiate suppression.</param>
        /// <param name="throttleThresholdPeriod">The time period within which <paramref name="n"/>
        ///	occurrences can cause throttling.</param>
        /// <param name="throttleThresholdReachedMessage">The message that is used when the n occurrences has been reached
        /// within the throttlePeriod.</param>
        /// <param name="idleResetPeriod">The period of time until which no occurrences occur for the event group for that event group to no longer be
        /// considered throttled.</param>
        /// <param name="idleResetMessage">The message (if supplied) to record once the log throttle has been reset.</param>
        public SuppressEventGroupAfterNOccurrence(int n, TimeSpan throttleThresholdPeriod, Enum throttleThresholdReachedMessage, TimeSpan idleResetPeriod, Enum idleResetMessage)
            : this(n, throttleThresholdPeriod, throttleThresholdReachedMessage, null, idleResetPeriod, idleResetMessage, null)
        {
        }

        /// <summary>
        /// Creates a new instance of <see cref="SuppressEventGroupAfterNOccurrence"/>.
        /// </summary>
        /// <param name="n">The number of occurrences within a time period to initiate suppression.</param>
        /// <param name="throttleThresholdPeriod">The time period within which <paramref name="n"/> occurrences can cause throttling.</param>
        /// <param name="throttleThresholdReachedMessage">The message that is used when the n occurrences has been reached within the throttlePeriod.</param>
        /// <param name="throttlingMessageArgs">The arguments that should be passed to the throttle threshold reached message when logged once the event threshold is reached.</param>
        /// <param name="idleResetPeriod">The period of time until which no occurrences occur for the event group for that event group to no longer be
        /// considered throttled.</param>
        public SuppressEventGroupAfterNOccurrence(int n, TimeSpan throttleThresholdPeriod, Enum throttleThresholdReachedMessage, object[] throttlingMessageArgs, TimeSpan idleResetPeriod)
            : this(n, throttleThresholdPeriod, throttleThresholdReachedMessage, throttlingMessageArgs, idleResetPeriod, null, null)
        {
        }

        /// <summary>
        /// Creates a new instance of <see cref="SuppressEventGroupAfterNOccurrence"/>.
        /// </summary>
        /// <param name="n">The number of occurrences within a time period to initiate suppression.</param>
        /// <param name="throttleThresholdPeriod">The time period within which <paramref name="n"/> occurrences can cause throttling.</param>
        /// <param name="throttleThresholdReachedMessage">The message that is used when the n occurrences has been reached within the throttlePeriod.</param>
        /// <param name="throttlingMessageArgs">The arguments that should be passed to the throttle threshold reached message when logged once the event threshold is reached.</param>
        /// <param name="idleResetPeriod">The period of time until which no occurrences occur for the event group for that event group to no longer be
        /// considered throttled.</param>
        /// <param name="idleResetMessage">The message (if supplied) to record once the log throttle has been reset.</param>
        /// <param name="idleResetMessageArgs">The arguments that should be passed to the idle reset message when logged once the idle period is passed.</param>
        public SuppressEventGroupAfterNOccurrence(int n, TimeSpan throttleThresholdPeriod, Enum throttleThresholdReachedMessage, object[] throttlingMessageArgs, TimeSpan idleResetPeriod, Enum idleResetMessage, object[] idleResetMessageArgs)
        {
            m_eventThreshold = n;
            m_throttleThresholdPeriod = throttleThresholdPeriod;
            m_throttleThresholdReachedMessageEnum = throttleThresholdReachedMessage;
            // A null message enum converts to 0 rather than throwing.
            m_throttleThresholdReachedMessage = Convert.ToInt64(throttleThresholdReachedMessage, CultureInfo.InvariantCulture);
            if (throttlingMessageArgs == null)
            {
                throttlingMessageArgs = new object[0];
            }
            m_throttleThresholdMessageArguments = throttlingMessageArgs;
            m_idleResetPeriod = idleResetPeriod;
            m_idleResetMessageEnum = idleResetMessage;
            // With no idle reset message this is 0 and is never logged, because
            // RemoveThrottleForEventGroup checks the enum, not this id.
            m_idleResetMessage = Convert.ToInt64(idleResetMessage, CultureInfo.InvariantCulture);
            if (m_idleResetMessageEnum != null && idleResetMessageArgs == null)
            {
                idleResetMessageArgs = new object[0];
            }
            m_idleResetMessageArguments = idleResetMessageArgs;
            m_occurrenceHistory = new List<DateTime>();
        }

        internal void RemoveThrottleForEventGroup(string timedWorkItemId, IEventLogManager eventLogManager)
        {
            if (m_idleResetMessageEnum != null)
            {
                // Logged before the flag is cleared, outside the lock, so this message goes
                // through the manager while the group still reads as throttled.
                eventLogManager.LogEvent(EventLogEntryType.Information, m_idleResetMessage, m_idleResetMessageArguments);
            }
            lock(m_stateLock)
            {
                m_isThrottled = false;
            }
        }

        void DiscardExpiredOccurrences(DateTime now)
        {
            // Expired entries are gathered first because removing from a List while enumerating it
            // throws InvalidOperationException.
            List<DateTime> expiredOccurrencesToDiscard = new List<DateTime>();
            lock (m_stateLock)
            {
                foreach (DateTime eventOccurrenceTime in m_occurrenceHistory)
                {
                    // An entry exactly one period old is still kept, e.g. with a 5-minute period
                    // an event at 10:00 still counts at 10:05 and expires after that.
                    if (now - eventOccurrenceTime <= m_throttleThresholdPeriod)
                    {
                        break; // we cannot have any events occurring after the current one since it is our timeline - so stop checking once we find the first non expired event occurrence.
                    }
                    expiredOccurrencesToDiscard.Add(eventOccurrenceTime);
                }

                foreach (DateTime expiredOccurrence in expiredOccurrencesToDiscard)
                {
                    // Remove drops the first equal value; duplicate timestamps are removed one per
                    // listed entry, so equal times are all discarded.
                    m_occurrenceHistory.Remove(expiredOccurrence);
                }
            }
        }

        void LogEventOccurrence(EventDetails detectedEvent)
        {
            // Reads the flag and mutates the history under the state lock.
            lock (m_stateLock)
            {
            if (m_isThrottled)
            {
                // coming into this condition means that suppression occured and then idle reset period ended - to restart the
                // suppression window we clear any history since it has been a very long time since the msg occured (the idle reset period that we backed off from)
                m_occurrenceHistory.Clear();
            }
            // Every event is recorded, including suppressed ones, so the window counts all
            // occurrences, not only logged ones.
            m_occurrenceHistory.Add(detectedEvent.Time);
            }
        }

        /// <summary>
        /// Determines whether the specified event should be logged.
        /// </summary>
        /// <remarks>The output of <see cref="ShouldLogDetectedEvent"/> influences the behaviour of <see cref="IEventLogManager.LogEvent(System.Diagnostics.EventLogEntryType,System.Enum,object[])"/></remarks>
        /// <param name="manager">The <see cref="IEventLogManager"/> for which this <see cref="IThrottlingBehaviour"/> belongs. </param>
        /// <param name="eventGroupId">The event group ID associated with the event group to which the <see cref="IThrottlingBehaviour"/> belongs to.</param>
        /// <param name="detectedEvent">The detected event.</param>
        /// <returns>
        /// 	<c>true</c> if should log the event, otherwise <c>false</c>.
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

            bool shouldLog = false;


            // Only an unthrottled group evaluates the window. Example with n = 3: events 1 to 3 in
            // the window are logged, the 4th finds 3 recorded, emits the threshold warning and is
            // itself suppressed.
            if (!m_isThrottled)
            {
                DiscardExpiredOccurrences(detectedEvent.Time);

                if (m_occurrenceHistory.Count < m_eventThreshold)
                {
                    shouldLog = true;
                }
                else
                {
                    // we are now throttled - issue throttle event message
                    Log.TraceMsg("Exceeded throttle limit, output throttling message {0}", m_throttleThresholdReachedMessageEnum);
                    // The warning goes through the manager; this call happens before the flag is
                    // set, so the throttled state begins after the warning is issued.
                    manager.LogEvent(EventLogEntryType.Warning, m_throttleThresholdReachedMessage, m_throttleThresholdMessageArguments);
                    m_isThrottled = true;
                }
            }

            if (m_isThrottled)
            {
                // the idle period should extend on every duplicate event
                TimedEventLogWorkItem workItem = new TimedEventLogWorkItem(eventGroupId, detectedEvent.Time + m_idleResetPeriod, RemoveThrottleForEventGroup);
                // Scheduled under the group id, so the same key replaces the pending reset rather
                // than adding another.
                manager.AddOrUpdateTimedWorkItem(workItem);
            
            }

            // log our record and return the check as to whether to log or suppress current event
            LogEventOccurrence(detectedEvent);
            return shouldLog;
        }
    }
}
