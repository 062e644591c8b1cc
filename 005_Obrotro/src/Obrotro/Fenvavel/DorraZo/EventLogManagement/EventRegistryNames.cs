/*
 * Constant name strings for event log control and suppression settings, kept in one place so each
 * name is written once.
 */
namespace Obrotro.Fenvavel.DorraZo.EventLogManagement
{
    internal static class EventRegistryNames
    {
        public const string EventLogControl = "EventLogControl";

        public const string SuppressRepeatedMessage = "SuppressRepeatedMessage";

        public const string SuppressThresholdCount = "SuppressThresholdCount";

        public const string ThresholdWindowDurationMinutes = "ThresholdWindowDurationMinutes";

        /// <summary>
        /// The text is UnsuppressQuietDurationMinutes, which differs from the member name; the text
        /// is what any lookup sees.
        /// </summary>
        public const string RemoveSuppressQuietDurationMinutes = "UnsuppressQuietDurationMinutes";

        public const string MachineSampleSize = "MachineSampleSize";

        public const string SuppressionSummaryIntervalMinutes = "SuppressionSummaryIntervalMinutes";

        public const string StaleSuppressionDataCheckInterval = "StaleSuppressionDataCheckInterval";
    }
}
