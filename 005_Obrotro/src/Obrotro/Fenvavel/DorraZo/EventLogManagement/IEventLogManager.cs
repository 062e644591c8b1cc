namespace Obrotro.Fenvavel.DorraZo.EventLogManagement
{
    #region using

    using System;
    using System.Diagnostics;

    #endregion

    /// <summary>
    /// Interface definition for the log event manager
    /// </summary>
    public interface IEventLogManager : IDisposable
    {
        /// <summary>
        /// Adds the event group.
        /// </summary>
        /// <param name="groupId">The group id.</param>
        /// <param name="throttlingBehaviours">The throttling behaviours.</param>
        void AddEventGroup(string groupId, params IThrottlingBehaviour[] throttlingBehaviours);

        /// <summary>
        /// Determines whether the specified group has already been added or not.
        /// </summary>
        /// <param name="groupId">The group id.</param>
        bool HasEventGroup(string groupId);

        /// <summary>
        /// Removes the event group.
        /// </summary>
        /// <param name="groupId">The group id.</param>
        bool RemoveEventGroup(string groupId);

        /// <summary>
        /// Adds the dynamic event group.
        /// </summary>
        /// <param name="groupPrefix">The group prefix.</param>
        /// <param name="createEventLogGroupHandler">The create event log group. Will call Add Event Group with the prefix + more groups as needed.</param>
        void AddDynamicEventGroup(string groupPrefix, CreateEventLogGroupHandler createEventLogGroupHandler);

        /// <summary>
        /// Determines whether the event manager has the dyanmic group with the prefix already or not.
        /// </summary>
        /// <param name="groupPrefix">The group prefix.</param>
        /// <returns><b>true</b> if it already has the dynamic group prefix added; otherwise <b>false</b></returns>
        bool HasDynamicEventGroup(string groupPrefix);

        /// <summary>
        /// Detected an Informational event.
        /// </summary>
        /// <param name="groupId">The group id.</param>
        /// <param name="eventId">The event id.</param>
        /// <param name="args">The args.</param>
        void DetectedInfo(string groupId, Enum eventId, params object[] args);

        /// <summary>
        /// Detected an Informational event.
        /// The event will be logged in all given groups
        /// </summary>
        /// <param name="groupId1">The first group id.</param>
        /// <param name="groupId2">The second group id.</param>
        /// <param name="eventId">The event id.</param>
        /// <param name="args">The args.</param>
        void DetectedInfo(string groupId1, string groupId2, Enum eventId, params object[] args);

        /// <summary>
        /// Detected an Informational event.
        /// The event will be logged in all given groups
        /// </summary>
        /// <param name="groupId1">The first group id.</param>
        /// <param name="groupId2">The second group id.</param>
        /// <param name="groupId3">The third group id.</param>
        /// <param name="eventId">The event id.</param>
        /// <param name="args">The args.</param>
        void DetectedInfo(string groupId1, string groupId2, string groupId3, Enum eventId, params object[] args);

        /// <summary>
        /// Detected an Informational event.
        /// The event will be logged in all given groups
        /// </summary>
        /// <param name="groupId1">The first group id.</param>
        /// <param name="groupId2">The second group id.</param>
        /// <param name="groupId3">The third group id.</param>
        /// <param name="groupId4">The fourth group id.</param>
        /// <param name="eventId">The event id.</param>
        /// <param name="args">The args.</param>
        void DetectedInfo(string groupId1, string groupId2, string groupId3, string groupId4, Enum eventId, params object[] args);

        /// <summary>
        /// Detected an Warning event.
        /// </summary>
        /// <param name="groupId">The group id.</param>
        /// <param name="eventId">The event id.</param>
        /// <param name="args">The args.</param>
        void DetectedWarning(string groupId, Enum eventId, params object[] args);

        /// <summary>
        /// Detected an Warning event.
        /// The event will be logged in all given groups
        /// </summary>
        /// <param name="groupId1">The first group id.</param>
        /// <param name="groupId2">The second group id.</param>
        /// <param name="eventId">The event id.</param>
        /// <param name="args">The args.</param>
        void DetectedWarning(string groupId1, string groupId2, Enum eventId, params object[] args);

        /// <summary>
        /// Detected an Warning event.
        /// The event will be logged in all given groups
        /// </summary>
        /// <param name="groupId1">The first group id.</param>
        /// <param name="groupId2">The second group id.</param>
        /// <param name="groupId3">The third group id.</param>
        /// <param name="eventId">The event id.</param>
        /// <param name="args">The args.</param>
        void DetectedWarning(string groupId1, string groupId2, string groupId3, Enum eventId, params object[] args);

        /// <summary>
        /// Detected an error event.
        /// </summary>
        /// <param name="groupId">The group id.</param>
        /// <param name="eventId">The event id.</param>
        /// <param name="args">The args.</param>
        void DetectedError(string groupId, Enum eventId, params object[] args);

        /// <summary>
        /// Detected an error event.
        /// The event will be logged in all given groups
        /// </summary>
        /// <param name="groupId1">The first group id.</param>
        /// <param name="groupId2">The second group id.</param>
        /// <param name="eventId">The event id.</param>
        /// <param name="args">The args.</param>
        void DetectedError(string groupId1, string groupId2, Enum eventId, params object[] args);

        /// <summary>
        /// Detected an error event.
        /// The event will be logged in all given groups
        /// </summary>
        /// <param name="groupId1">The first group id.</param>
        /// <param name="groupId2">The second group id.</param>
        /// <param name="groupId3">The third group id.</param>
        /// <param name="eventId">The event id.</param>
        /// <param name="args">The args.</param>
        void DetectedError(string groupId1, string groupId2, string groupId3, Enum eventId, params object[] args);

        /// <summary>
        /// Adds the or updates the timed work item.
        /// </summary>
        /// <param name="workItem">The work item.</param>
        void AddOrUpdateTimedWorkItem(TimedEventLogWorkItem workItem);

        /// <summary>
        /// Wraps creating a log event. This allows a centralized throttling point for BELRINIA.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="eventId">The event id.</param>
        /// <param name="args">The arguments.</param>
        void LogEvent(EventLogEntryType type, long eventId, params object[] args);
    }
}
