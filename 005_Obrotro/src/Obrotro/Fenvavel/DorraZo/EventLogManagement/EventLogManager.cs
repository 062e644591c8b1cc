/*
 * Decides, group by group, whether a detected event is written to the event log, and runs delayed
 * actions added through AddOrUpdateTimedWorkItem. Groups and dynamic-prefix handlers live in two
 * dictionaries guarded by one lock. Detected resolves each group id through FindGroup, runs that
 * group's throttling chain, and calls LogEvent only when no group refused. The nested work item
 * manager keeps items by key and drives a one-shot timer set to the earliest fire time. Due items
 * are removed, then run outside its lock, and each run is handed this manager so it can log or
 * schedule more.
 */
namespace Obrotro.Fenvavel.DorraZo.EventLogManagement
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Threading;

    /// <summary>
    /// The central throttling point of event logging. Events are detected in named groups; each
    /// group has a chain of <see cref="IThrottlingBehaviour"/>s that, in order, decide whether the
    /// event is written (the first one that refuses ends the chain). An event detected in several
    /// groups passes every group and is written once if no group refuses it. An event of a group
    /// that was never added is written unthrottled. Groups whose id starts with a dynamic prefix are
    /// created on first use through the prefix's <see cref="CreateEventLogGroupHandler"/>.
    /// </summary>
    public class EventLogManager : IEventLogManager
    {
        /// <summary>
        /// Guards both m_groups and m_dynamicGroups. FindGroup holds it while a dynamic handler
        /// runs, and because Monitor locks are re-entrant, the handler can call AddEventGroup on
        /// the same thread.
        /// </summary>
        private readonly object m_lock = new object();
        private readonly Dictionary<string, EventLogGroup> m_groups = new Dictionary<string, EventLogGroup>();
        private readonly Dictionary<string, CreateEventLogGroupHandler> m_dynamicGroups = new Dictionary<string, CreateEventLogGroupHandler>();
        private readonly INTEventLog m_eventLog;
        /// <summary>
        /// Owned by this manager and disposed with it.
        /// </summary>
        private readonly TimedEventLogWorkItemManager m_timedWorkItems;

        /// <summary>
        /// Creates a manager that writes to the NT event log under the given source.
        /// </summary>
        public EventLogManager(string eventSource)
            : this(new NTEventLog(eventSource))
        {
        }

        /// <summary>
        /// Dispose disposes the given log if it is IDisposable, so ownership passes to the manager,
        /// whether the log came from the public constructor or from a caller.
        /// </summary>
        internal EventLogManager(INTEventLog eventLog)
        {
            m_eventLog = eventLog;
            m_timedWorkItems = new TimedEventLogWorkItemManager(this);
        }

        #region Groups

        public void AddEventGroup(string groupId, params IThrottlingBehaviour[] throttlingBehaviours)
        {
            if (groupId == null)
                throw new ArgumentNullException("groupId");
            lock (m_lock)
            {
                // The indexer replaces any group with the same id, dropping whatever that group
                // held, such as its LastLogUsage. A null behaviour array becomes an empty chain,
                // so the group never refuses an event.
                m_groups[groupId] = new EventLogGroup(groupId, throttlingBehaviours ?? new IThrottlingBehaviour[0]);
            }
        }

        public bool HasEventGroup(string groupId)
        {
            lock (m_lock)
            {
                return m_groups.ContainsKey(groupId);
            }
        }

        public bool RemoveEventGroup(string groupId)
        {
            lock (m_lock)
            {
                // If the id still matches a dynamic prefix, the next detection in it creates the
                // group again through the handler.
                return m_groups.Remove(groupId);
            }
        }

        public void AddDynamicEventGroup(string groupPrefix, CreateEventLogGroupHandler createEventLogGroupHandler)
        {
            if (groupPrefix == null)
                throw new ArgumentNullException("groupPrefix");
            if (createEventLogGroupHandler == null)
                throw new ArgumentNullException("createEventLogGroupHandler");
            lock (m_lock)
            {
                // Registering the same prefix again replaces its handler.
                m_dynamicGroups[groupPrefix] = createEventLogGroupHandler;
            }
        }

        public bool HasDynamicEventGroup(string groupPrefix)
        {
            lock (m_lock)
            {
                return m_dynamicGroups.ContainsKey(groupPrefix);
            }
        }

        /// <summary>
        /// Finds the group, creating it through its dynamic prefix when needed; null if none.
        /// </summary>
        private EventLogGroup FindGroup(string groupId)
        {
            lock (m_lock)
            {
                EventLogGroup group;
                // The group id must not be null, because the dictionary lookup throws
                // ArgumentNullException for a null key.
                if (m_groups.TryGetValue(groupId, out group))
                    return group;

                // Only the first matching prefix, in the dictionary's enumeration order, is tried.
                // The break ends the search even when its handler adds no group, so an overlapping
                // second prefix is never consulted.
                foreach (KeyValuePair<string, CreateEventLogGroupHandler> dynamicGroup in m_dynamicGroups)
                {
                    if (groupId.StartsWith(dynamicGroup.Key, StringComparison.Ordinal))
                    {
                        // The handler gets the prefix, the rest of the id and this manager. For
                        // example, prefix "Session/" with id "Session/7" gives ("Session/", "7",
                        // manager). The group is found afterwards only if the handler added it
                        // under the full id, for example through AddEventGroup.
                        dynamicGroup.Value(dynamicGroup.Key, groupId.Substring(dynamicGroup.Key.Length), this);
                        if (m_groups.TryGetValue(groupId, out group))
                        {
                            // Set only on the lookup that created the group. Later lookups find it
                            // at the first TryGetValue and skip this branch.
                            group.IsDynamic = true;
                            return group;
                        }
                        break;
                    }
                }
                // Null makes Detected treat the id as unknown, and that group then does not
                // throttle the event.
                return null;
            }
        }

        #endregion

        #region Detection

        /// <summary>
        /// These overloads differ only in severity and in how many group ids they pack into the
        /// array for Detected. Information takes up to four ids, while warnings and errors take up
        /// to three.
        /// </summary>
        public void DetectedInfo(string groupId, Enum eventId, params object[] args)
        {
            Detected(new[] { groupId }, EventLogEntryType.Information, eventId, args);
        }

        public void DetectedInfo(string groupId1, string groupId2, Enum eventId, params object[] args)
        {
            Detected(new[] { groupId1, groupId2 }, EventLogEntryType.Information, eventId, args);
        }

        public void DetectedInfo(string groupId1, string groupId2, string groupId3, Enum eventId, params object[] args)
        {
            Detected(new[] { groupId1, groupId2, groupId3 }, EventLogEntryType.Information, eventId, args);
        }

        public void DetectedInfo(string groupId1, string groupId2, string groupId3, string groupId4, Enum eventId, params object[] args)
        {
            Detected(new[] { groupId1, groupId2, groupId3, groupId4 }, EventLogEntryType.Information, eventId, args);
        }

        public void DetectedWarning(string groupId, Enum eventId, params object[] args)
        {
            Detected(new[] { groupId }, EventLogEntryType.Warning, eventId, args);
        }

        public void DetectedWarning(string groupId1, string groupId2, Enum eventId, params object[] args)
        {
            Detected(new[] { groupId1, groupId2 }, EventLogEntryType.Warning, eventId, args);
        }

        public void DetectedWarning(string groupId1, string groupId2, string groupId3, Enum eventId, params object[] args)
        {
            Detected(new[] { groupId1, groupId2, groupId3 }, EventLogEntryType.Warning, eventId, args);
        }

        public void DetectedError(string groupId, Enum eventId, params object[] args)
        {
            Detected(new[] { groupId }, EventLogEntryType.Error, eventId, args);
        }

        public void DetectedError(string groupId1, string groupId2, Enum eventId, params object[] args)
        {
            Detected(new[] { groupId1, groupId2 }, EventLogEntryType.Error, eventId, args);
        }

        public void DetectedError(string groupId1, string groupId2, string groupId3, Enum eventId, params object[] args)
        {
            Detected(new[] { groupId1, groupId2, groupId3 }, EventLogEntryType.Error, eventId, args);
        }

        private void Detected(string[] groupIds, EventLogEntryType type, Enum eventId, object[] args)
        {
            // One EventDetails instance is shared by every group and behaviour, so all of them see
            // the same Time and arguments. Null args become an empty array.
            EventDetails detectedEvent = new EventDetails(eventId, type, args ?? new object[0]);
            bool shouldLog = true;

            foreach (string groupId in groupIds)
            {
                // FindGroup takes the lock per id, but the behaviours below run outside it, so
                // calls from two threads can run one group's chain at the same time.
                EventLogGroup group = FindGroup(groupId);
                if (group == null)
                {
                    Log.TraceMsg("EventLogManager: event {0} in unknown group {1} is logged unthrottled", eventId, groupId);
                    continue;
                }

                // Set before the chain runs, so an event that is then suppressed still counts as
                // use of the group.
                group.LastLogUsage = detectedEvent.Time;
                foreach (IThrottlingBehaviour behaviour in group.ThrottlingBehaviours)
                {
                    if (!behaviour.ShouldLogDetectedEvent(this, groupId, detectedEvent))
                    {
                        Log.TraceMsg("EventLogManager: event {0} suppressed by {1} in group {2}", eventId, behaviour.GetType().Name, groupId);
                        shouldLog = false;
                        // A refusal ends only this group's chain; the remaining groups are still
                        // visited, and their behaviours see the event as well. For example, with
                        // groups A and B, A refusing and B accepting still means no entry is
                        // written.
                        break;
                    }
                }
            }

            // Also true when every id was unknown or every chain was empty.
            if (shouldLog)
            {
                LogEvent(type, detectedEvent.Id, detectedEvent.Args);
            }
        }

        /// <summary>
        /// Writes straight to the event log with no throttling. Detected ends here once its checks
        /// pass.
        /// </summary>
        public void LogEvent(EventLogEntryType type, long eventId, params object[] args)
        {
            Log.TraceMsg("EventLogManager: logging {0} event {1}", type, eventId);
            m_eventLog.LogEvent(type, eventId, args);
        }

        #endregion

        public void AddOrUpdateTimedWorkItem(TimedEventLogWorkItem workItem)
        {
            m_timedWorkItems.AddOrUpdateTimedWorkItem(workItem);
        }

        public void Dispose()
        {
            // The work item timer is shut down before the event log is released.
            m_timedWorkItems.Dispose();
            IDisposable eventLog = m_eventLog as IDisposable;
            if (eventLog != null)
                eventLog.Dispose();
        }

        /// <summary>
        /// Runs each work item's action once its fire time (UTC) has come; an item added with the
        /// key of a pending one replaces it.
        /// </summary>
        private sealed class TimedEventLogWorkItemManager : ITimedEventLogWorkItemManager
        {
            /// <summary>
            /// The outer manager, passed to each action so the action can log events or add more
            /// items.
            /// </summary>
            private readonly IEventLogManager m_manager;
            private readonly Dictionary<string, TimedEventLogWorkItem> m_items = new Dictionary<string, TimedEventLogWorkItem>();
            private readonly Timer m_timer;
            /// <summary>
            /// Set under the lock by Dispose, and checked both when adding and in the timer
            /// callback.
            /// </summary>
            private bool m_disposed;

            internal TimedEventLogWorkItemManager(IEventLogManager manager)
            {
                m_manager = manager;
                // Created disarmed with an infinite due time. Schedule arms it as a one-shot and
                // never gives it a period.
                m_timer = new Timer(OnTimer, null, Timeout.Infinite, Timeout.Infinite);
            }

            public void AddOrUpdateTimedWorkItem(TimedEventLogWorkItem workItem)
            {
                if (workItem == null)
                    throw new ArgumentNullException("workItem");
                lock (m_items)
                {
                    if (m_disposed)
                        throw new ObjectDisposedException("TimedEventLogWorkItemManager");
                    // An item with the same key replaces the pending one and its fire time, so at
                    // most one item per key is waiting.
                    m_items[workItem.Key] = workItem;
                    // Rescheduled on every add, because the new item may be due earlier than the
                    // current timer.
                    Schedule();
                }
            }

            /// <summary>
            /// Sets the timer to the earliest fire time. Called under the lock.
            /// </summary>
            private void Schedule()
            {
                if (m_items.Count == 0)
                {
                    // With no items, the timer is disarmed rather than left at an old due time.
                    m_timer.Change(Timeout.Infinite, Timeout.Infinite);
                    return;
                }
                DateTime earliest = DateTime.MaxValue;
                foreach (TimedEventLogWorkItem item in m_items.Values)
                {
                    if (item.FireTime < earliest)
                        earliest = item.FireTime;
                }
                // The delay in milliseconds is clamped to 0..int.MaxValue-1. A fire time already
                // past gives 0, so the timer fires at once. One 1.2 ms ahead rounds up to 2, so
                // the timer does not fire just before the item is due. Anything beyond about 24.8
                // days is capped, and when the timer fires with nothing due, OnTimer simply
                // re-arms it.
                double dueMs = Math.Max(0, Math.Min((earliest - DateTime.UtcNow).TotalMilliseconds, int.MaxValue - 1));
                m_timer.Change((long)Math.Ceiling(dueMs), Timeout.Infinite);
            }

            private void OnTimer(object state)
            {
                // Due items are collected and removed under the lock but run after it is released,
                // so a slow action does not block adds.
                List<TimedEventLogWorkItem> due = new List<TimedEventLogWorkItem>();
                lock (m_items)
                {
                    // A callback that was already queued when Dispose ran does nothing.
                    if (m_disposed)
                        return;
                    DateTime now = DateTime.UtcNow;
                    foreach (TimedEventLogWorkItem item in m_items.Values)
                    {
                        if (item.FireTime <= now)
                            due.Add(item);
                    }
                    foreach (TimedEventLogWorkItem item in due)
                    {
                        m_items.Remove(item.Key);
                    }
                    // Re-arms the timer for the items still pending before any due action runs, so
                    // an action that adds an item reschedules from an up-to-date state.
                    Schedule();
                }

                foreach (TimedEventLogWorkItem item in due)
                {
                    try
                    {
                        // An item without an action is simply dropped once it is due.
                        if (item.Action != null)
                            item.Action(item.Key, m_manager);
                    }
                    catch (Exception e)
                    {
                        // A failing action is logged, and the remaining due items still run.
                        Log.TraceErr("Timed event log work item {0} failed: {1}", item.Key, e);
                    }
                }
            }

            public void Dispose()
            {
                lock (m_items)
                {
                    m_disposed = true;
                    m_items.Clear();
                    // Disposed under the lock together with setting m_disposed, so no later add or
                    // timer callback reaches Schedule with a disposed timer.
                    m_timer.Dispose();
                }
            }
        }
    }
}
