namespace Obrotro.Fenvavel.DorraZo.EventLogManagement
{
    using System;

    /// <summary>
    /// Reads the event log throttling settings of an event group from the registry.
    /// </summary>
    public class EventRegistryAccess
    {
        private IRegistryAccess baseAccess;

        /// <summary>
        /// Creates a new instance of <see cref="EventRegistryAccess"/>.
        /// </summary>
        /// <param name="baseAccess">The registry access used to read the values.</param>
        public EventRegistryAccess(IRegistryAccess baseAccess)
        {
            this.baseAccess = baseAccess;
        }

        /// <summary>
        /// Builds a path such as EventLogControl\Printing\SuppressRepeatedMessage for group
        /// "Printing"; a group name holding a backslash adds an extra path level.
        /// </summary>
        private static string MakePath(string groupName, string valueName)
        {
            return string.Join("\\", new string[] { "EventLogControl", groupName, valueName });
        }

        /// <summary>
        /// Determines whether repeated messages of the given event group are to be suppressed.
        /// </summary>
        /// <param name="groupName">The event group name.</param>
        /// <param name="defaultValue">The value used when no setting is present.</param>
        /// <returns><c>true</c> if repeated messages are to be suppressed; otherwise, <c>false</c>.</returns>
        public bool IsSectionToBeSuppressed(string groupName, bool defaultValue)
        {
            // The stored value is cast straight to int, so a setting stored as a string or other
            // non-integer type throws InvalidCastException. Any non-zero value counts as true.
            int setting = (int)baseAccess.ReadValue(MakePath(groupName, "SuppressRepeatedMessage"), RegistryAccessCacheSetting.Automatic, defaultValue ? 1 : 0);
            return setting != 0;
        }

        /// <summary>
        /// Gets the time-throttling configuration of the given event group.
        /// </summary>
        /// <param name="groupName">The event group name.</param>
        /// <param name="defaultValues">The values used when no setting is present.</param>
        /// <returns>The time-throttling configuration.</returns>
        public TimeBasedSuppressConfig GetTimeBasedConfig(string groupName, TimeBasedSuppressConfig defaultValues)
        {
            int thresholdCount = (int)baseAccess.ReadValue(MakePath(groupName, "SuppressThresholdCount"), RegistryAccessCacheSetting.Automatic, defaultValues.SuppressThresholdCount);

            // Minutes are rounded to a whole number for the registry default, e.g. a 90-second
            // window becomes 2 minutes, so sub-minute defaults do not survive a round trip.
            int defaultWindowMinutes = Convert.ToInt32(defaultValues.ThresholdWindowDuration.TotalMinutes);
            int windowMinutes = (int)baseAccess.ReadValue(MakePath(groupName, "ThresholdWindowDurationMinutes"), RegistryAccessCacheSetting.Automatic, defaultWindowMinutes);

            int defaultQuietMinutes = Convert.ToInt32(defaultValues.RemoveSuppressQuietDuration.TotalMinutes);
            int quietMinutes = (int)baseAccess.ReadValue(MakePath(groupName, "UnsuppressQuietDurationMinutes"), RegistryAccessCacheSetting.Automatic, defaultQuietMinutes);

            // Values read are not range-checked; a zero or negative count or duration passes
            // straight into the config.
            return new TimeBasedSuppressConfig(thresholdCount, TimeSpan.FromMinutes(windowMinutes), TimeSpan.FromMinutes(quietMinutes));
        }
    }
}
