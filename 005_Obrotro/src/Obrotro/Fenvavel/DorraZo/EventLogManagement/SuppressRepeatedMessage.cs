using System;
using System.Diagnostics;
using System.Globalization;

namespace Obrotro.Fenvavel.DorraZo.EventLogManagement
{
    /// <summary>
    /// Suppresses an event that matches the last logged one by id, arguments and/or message text; the first event
    /// and every differing event are logged.
    /// </summary>
    public class SuppressRepeatedMessage : IThrottlingBehaviour
    {
        /// <summary>
        /// Last message logged, used as a base for comparison
        /// </summary>
        EventDetails m_previouslyLoggedEvent;

        /// <summary>
        /// Comparison criteria
        /// </summary>
        EventComparisonCriteria m_criteria;

        /// <summary>
        /// Allows recording an event when suppression occurs
        /// </summary>
        long m_suppressEventId;

        Enum m_suppressEventIdEnum;

        /// <summary>
        /// Defines what args user wants to pass to the suppress event.
        /// </summary>
        SuppressEventArg m_suppressEventArg;

        bool m_loggedSuppressEvent;

        /// <summary>
        /// Creates a new instance of <see cref="SuppressRepeatedMessage"/>.
        /// Repeated message are defined by the Event ID and arguments
        /// </summary>
        public SuppressRepeatedMessage()
            : this(EventComparisonCriteria.All)
        {
        }
 
        /// <summary>
        /// Creates a new instance of <see cref="SuppressRepeatedMessage"/>.
        /// </summary>
        /// <param name="criteria">The criteria which the throttling behaviour should use to compare events.</param>
        public SuppressRepeatedMessage(EventComparisonCriteria criteria)
        {
            if (criteria == EventComparisonCriteria.EventArgs)
            {
                // Args alone is rejected; with both flags, an id mismatch decides first and
                // arguments are compared only when ids match.
                throw new ArgumentException("Event comparison criteria cannot be just EventArg", "criteria");
            }
            m_criteria = criteria;
        }

        /// <summary>
        /// Creates a new instance of <see cref="SuppressRepeatedMessage"/>.
        /// </summary>
        /// <param name="criteria">The event compare criteria.</param>
        /// <param name="suppressEventId">The suppress event id.</param>
        /// <param name="suppressEventArg">The suppress event arg.</param>
        public SuppressRepeatedMessage(EventComparisonCriteria criteria, Enum suppressEventId, SuppressEventArg suppressEventArg)
            : this(criteria)
        {
            m_suppressEventIdEnum = suppressEventId;
            m_suppressEventId = Convert.ToInt64(suppressEventId, CultureInfo.InvariantCulture);
            m_suppressEventArg = suppressEventArg;
        }

        public virtual bool ShouldLogDetectedEvent(IEventLogManager manager, string eventGroupId, EventDetails detectedEvent)
        {
            if (detectedEvent == null)
            {
                throw new ArgumentNullException("detectedEvent");
            }

            if (manager == null)
            {
                throw new ArgumentNullException("manager");
            }

            bool isDifferent = false;
            // no previous event to compare with - definitely loggable
            if (m_previouslyLoggedEvent == null)
            {
                isDifferent = true;
            }
            else if ((m_criteria & EventComparisonCriteria.EventId) != 0 && m_previouslyLoggedEvent.Id != detectedEvent.Id)
            {
                isDifferent = true;
            }
            else if ((m_criteria & EventComparisonCriteria.Message) != 0 && MessageText(m_previouslyLoggedEvent) != MessageText(detectedEvent))
            {
                isDifferent = true;
            }
            else if ((m_criteria & EventComparisonCriteria.EventArgs) != 0)
            {
                // A null Args array on either event throws NullReferenceException here.
                if (m_previouslyLoggedEvent.Args.Length != detectedEvent.Args.Length)
                {
                    isDifferent = true;
                }
                else
                {
                    for(int i=0; i< detectedEvent.Args.Length; ++i)
                    {
                        if (!Same(m_previouslyLoggedEvent.Args[i], detectedEvent.Args[i]))
                        {
                            isDifferent = true;
                            break;
                        }
                    }
                }
            }

            if (isDifferent)
            {
                // Only differing events become the new baseline, so a run of repeats is always
                // compared with the first of the run.
                m_previouslyLoggedEvent = detectedEvent;
                m_loggedSuppressEvent = false;
            }
            else if (!m_loggedSuppressEvent && m_suppressEventIdEnum != null)
            {
                SuppressEventArg flag = m_suppressEventArg;
                if (flag == SuppressEventArg.SameAsSuppressedEvent)
                {
                    manager.LogEvent(EventLogEntryType.Warning, m_suppressEventId, detectedEvent.Args);
                }
                else if (flag == SuppressEventArg.FirstArgument)
                {
                    manager.LogEvent(EventLogEntryType.Warning, m_suppressEventId, detectedEvent.Args.Length > 0 ? new object[] { detectedEvent.Args[0] } : new object[0]);
                }
                else
                {
                    manager.LogEvent(EventLogEntryType.Warning, m_suppressEventId);
                }
                m_loggedSuppressEvent = true;
            }

            return isDifferent;
        }

        /// <summary>
        /// The message an event reads as: its id and its arguments as text.
        /// </summary>
        static string MessageText(EventDetails details)
        {
            string[] parts = new string[details.Args == null ? 1 : details.Args.Length + 1];
            parts[0] = details.Id.ToString(CultureInfo.InvariantCulture);
            for (int i = 1; i < parts.Length; ++i)
            {
                parts[i] = Convert.ToString(details.Args[i - 1], CultureInfo.InvariantCulture);
            }
            return string.Join("\0", parts);
        }

        static bool Same(object o1, object o2)
        {
            bool same = false;
            // Reference equality covers two nulls; otherwise Equals is used, so boxed numbers of
            // different types, e.g. 1 and 1L, count as different.
            if (o1 == o2)
            {
                same = true;
            }
            else if (o1 != null && o1.Equals(o2))
            {
                same = true;
            }

            return same;
        }
    }
}
