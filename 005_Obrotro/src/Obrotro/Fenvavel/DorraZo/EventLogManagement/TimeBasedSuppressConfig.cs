namespace Obrotro.Fenvavel.DorraZo.EventLogManagement
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Contains the time-throttling configuration parameters
    /// </summary>
    public class TimeBasedSuppressConfig
    {
        private int m_suppressThresholdCount;
        private TimeSpan m_thresholdWindowDuration;
        private TimeSpan m_removeSuppressQuietDuration;

        /// <summary>
        /// Gets or sets the remove suppress quiet duration.
        /// </summary>
        /// <value>The remove suppress quiet duration.</value>
        public TimeSpan RemoveSuppressQuietDuration
        {
            get { return m_removeSuppressQuietDuration; }
            set { m_removeSuppressQuietDuration = value; }
        }

        /// <summary>
        /// Gets or sets the suppress threshold count.
        /// </summary>
        /// <value>The suppress threshold count.</value>
        public int SuppressThresholdCount
        {
            get { return m_suppressThresholdCount; }
            set { m_suppressThresholdCount = value; }
        }

        /// <summary>
        /// Gets or sets the threshold window duration.
        /// </summary>
        /// <value>The threshold window duration.</value>
        public TimeSpan ThresholdWindowDuration
        {
            get { return m_thresholdWindowDuration; }
            set { m_thresholdWindowDuration = value; }
        }
        
        /// <summary>
        /// Values are stored as given without validation; zero or negative counts and durations are
        /// accepted.
        /// </summary>
        public TimeBasedSuppressConfig(int thresholdCount, TimeSpan thresholdWindow, TimeSpan quietDuration)
        {
            m_suppressThresholdCount = thresholdCount;
            m_thresholdWindowDuration = thresholdWindow;
            m_removeSuppressQuietDuration = quietDuration;
        }

        /// <summary>
        /// Converts this object to its equivalent string representation.
        /// </summary>
        /// <returns>A string representation of value of this instance</returns>
        public override string ToString()
        {
            // Uses invariant culture so the text is the same on every machine, e.g.
            // SuppressThresholdCount:'3', ThresholdWindowDuration:'00:05:00',
            // UnsuppressQuietDuration:'01:00:00'.
            return string.Format(CultureInfo.InvariantCulture, "SuppressThresholdCount:'{0}', ThresholdWindowDuration:'{1}', UnsuppressQuietDuration:'{2}'", m_suppressThresholdCount, m_thresholdWindowDuration, m_removeSuppressQuietDuration);
        }

    }
}
