namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    using System;
    using Obrotro.Euem.Sems.ComLibrary;

    /// <summary>
    /// SemsMetricsPublishingEventArgs subclass for autoreconnect events.
    /// </summary>
    public class SemsAutoreconnectEventArgs : SemsMetricsPublishingEventArgs
    {
        /// <summary>
        /// Name of the reconnectCount parameter
        /// </summary>
        private const string reconnectCountParamName = "reconnectCount";

        /// <summary>
        /// Name of the reconnectType parameter
        /// </summary>
        private const string reconnectTypeParamName = "reconnectType";

        /// <summary>
        /// Constructs an instance of the <see cref="SemsAutoreconnectEventArgs">SemsAutoreconnectEventArgs</see> class.
        /// </summary>
        /// <param name="timestamp">When the event occurred</param>
        /// <param name="sessionId">What session the event occurred in</param>
        /// <param name="semsSessionId">The middleware working directory session Id the reconnect occurred in</param>
        /// <param name="reconnectCount">Number of reconnects attempted so far.</param>
        /// <param name="reconnectType">The autoreconnect mode.
        /// 
        /// Value of <see cref="EUEMVDReconnectType.EUEM_RECONNECT_INACTIVE"/> means this connection was autostarted.
        /// Value of <see cref="EUEMVDReconnectType.EUEM_RECONNECT_VIRTUAL_CHANNEL_FAILURE"/> means this reconnection
        /// was initiated by a virtual channel failure.
        /// </param>
        protected internal SemsAutoreconnectEventArgs(DateTime timestamp, uint sessionId, string semsSessionId, int reconnectCount,
            EUEMVDReconnectType reconnectType)
            : base(timestamp, sessionId, semsSessionId)
        {
            this.AddParameter<int>(reconnectCountParamName, reconnectCount);
            // The value is stored as the boxed enum type. The int ReconnectType getter unboxes it
            // as int, which the runtime allows only because the enum's underlying type is int.
            this.AddParameter<EUEMVDReconnectType>(reconnectTypeParamName, reconnectType);
        }

        /// <summary>
        /// Parameter for the reconnect count.
        /// </summary>
        public int ReconnectCount
        {
            get { return (int)this.GetParameter(reconnectCountParamName); }
        }

        /// <summary>
        /// Parameter for the reconnect type.
        /// </summary>
        public int ReconnectType
        {
            get { return (int)this.GetParameter(reconnectTypeParamName); }
        }
    }
}
