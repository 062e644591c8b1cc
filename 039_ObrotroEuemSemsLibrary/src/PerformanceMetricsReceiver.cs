using Obrotro.Euem.Sems.ComLibrary;
using Obrotro.Euem.Sems.Library.Logging;
using Obrotro.Euem.Sems.Library.MetricsPublishing;
using Obrotro.Euem.Sems.Library.Tracing;
using System;
using System.Diagnostics.CodeAnalysis;
using Obrotro.ICA;
using System.Collections.Generic;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Receives client metrics for one session over remoting and pairs each ICA roundtrip result
    /// with the SMC sample taken when that measurement began. Samples queue in sequence order, and
    /// every queued sample is published exactly once: with its roundtrip time, or with -1 and no
    /// element values when it is flushed or overtaken.
    /// </summary>
    internal class PerformanceMetricsReceiver : MarshalByRefObject, IPerformanceMetrics
    {
        /// <summary>
        /// The value of the ICA round trip period that the client should receive when ICA round trip is disabled.
        /// </summary>
        public const uint IcaRoundTripCheckPeriodClientDisableValue = 0;

        /// <summary>
        /// The value of the ICA round trip timer period that will be provided to the VD component to
        /// denote that the ICA roundtrip check has been disabled.
        /// </summary>
        public const uint IcaRoundTripCheckPeriodDisableValue = 0xFFFFFFFF;

        /// <summary>
        /// The lowest value of the ICA round trip period allowed.
        /// This is used to check whether registry values are permissible.
        /// </summary>
        public const uint IcaRoundTripCheckPeriodLowestValueInSeconds = 1;

        /// <summary>
        /// The default setting for the ICA round trip check period, in seconds.
        /// This is used to check whether registry values are permissible.
        /// </summary>
        public const uint IcaRoundTripCheckPeriodDefaultValueInSeconds = 15;

        /// <summary>
        /// The highest value of the ICA round trip period allowed.
        /// This is used to check whether registry values are permissible.
        /// </summary>
        public const uint IcaRoundTripCheckPeriodHighestValueInSeconds = 3600;

        /// <summary>
        /// The name under which the ICA round trip period time is stored.
        /// </summary>
        public const string IcaRoundTripCheckPeriodKeyName = "IcaRoundTripCheckPeriod";

        /// <summary>
        /// The value of the unresponsive application check period that the client should receive when unresponsive application is disabled.
        /// </summary>
        public const uint UnresponsiveApplicationCheckPeriodClientDisableValue = 0;

        /// <summary>
        /// The value of the unresponsive application check period that will be provided to the VD component to
        /// denote that the unresponsive application check has been disabled.
        /// </summary>
        public const uint UnresponsiveApplicationCheckPeriodDisableValue = 0xFFFFFFFF;

        /// <summary>
        /// The lowest value of the unresponsive application check period allowed.
        /// This is used to check whether registry values are permissible.
        /// </summary>
        public const uint UnresponsiveApplicationCheckPeriodLowestValueInSeconds = 1;

        /// <summary>
        /// The default setting for the unresponsive application check period, in seconds.
        /// This is used to check whether registry values are permissible.
        /// </summary>
        public const uint UnresponsiveApplicationCheckPeriodDefaultValueInSeconds = 0xFFFFFFFF;

        /// <summary>
        /// The highest value of the unresponsive application check period allowed.
        /// This is used to check whether registry values are permissible.
        /// </summary>
        public const uint UnresponsiveApplicationCheckPeriodHighestValueInSeconds = 3600;

        /// <summary>
        /// The name under which the unresponsive application check period time is stored.
        /// </summary>
        public const string UnresponsiveApplicationCheckPeriodKeyName = "UnresponsiveApplicationCheckPeriod";

        /// <summary>
        /// The value of the PICA roundtrip idle checking setting that denotes that the client
        /// wishes to disable idle period roundtrip.
        /// </summary>
        public const bool IcaRoundTripIdleCheckClientDisableValue = false;

        /// <summary>
        /// The value of the PICA roundtrip idle checking setting that denotes that the client
        /// wishes to enable idle period roundtrip.
        /// </summary>
        public const bool IcaRoundTripIdleCheckClientEnableValue = true;

        /// <summary>
        /// The value of the PICA roundtrip idle checking option that denotes that the
        /// idle period roundtrip facility should be disabled.
        /// </summary>
        public const uint IcaRoundTripIdleCheckDisableValue = 0;

        /// <summary>
        /// The value of the PICA roundtrip idle checking option that denotes that the
        /// idle period roundtrip facility should be enabled.
        /// </summary>
        public const uint IcaRoundTripIdleCheckEnableValue = 1;

        /// <summary>
        /// The default value of the PICA idle period roundtrip setting.
        /// </summary>
        public const uint IcaRoundTripIdleCheckDefaultValue = IcaRoundTripIdleCheckDisableValue;

        /// <summary>
        /// The name under which the PICA ICA idle period roundtrip facility is stored.
        /// </summary>
        public const string IcaRoundTripIdlePeriodKeyName = "IcaRoundTripCheckWhenIdle";

        private readonly uint sessionId;
        private readonly string semsSessionId;
        private readonly ISemsMetricsPublisher publisher;
        private readonly ISemsTrace trace;
        private readonly ISemsRegistryAccessor registryAccessor;
        private readonly ISmcSession smcSession;
        private readonly ITimestampSource timestampSource;
        private readonly ISessionActivityActivation sessionActivity;
        /// <summary>
        /// FIFO of SMC samples waiting for their roundtrip result. Notify enqueues, and each
        /// publish dequeues the head, so the head is always the oldest outstanding sequence.
        /// </summary>
        private readonly Queue<SmcMetricSample> recentSmcSamples;
        private readonly IProcessNotificationSupport processNotification;

        /// <summary>
        /// Not readonly: SetCallback and UnregisterSessionCallback replace it, and after
        /// unregistering it is null, so SetSettingsViaCallback would then throw a
        /// NullReferenceException.
        /// </summary>
        private ISemsPerformanceCallback callback;

        /// <summary>
        /// Constructs a PerformanceMetricsReceiver.
        /// </summary>
        /// <param name="objectFactory"> Used to construct object instances that this instance depends on.</param>
        /// <param name="sessionId">The identity of the session that reports to this channel.</param>
        /// <param name="semsSessionId">The session identifier used by the SMC.</param>
        /// <param name="callback">An object that will be invoked in the client component to configure client settings.</param>
        /// <param name="sessionActivity">An interface to the session activation object that helps to determine whether a session is active.</param>
        /// <param name="processNotification">An interface to the process notification support service for looking up process paths.</param>
        internal PerformanceMetricsReceiver(ISemsObjectFactory objectFactory, uint sessionId, string semsSessionId,
            ISemsPerformanceCallback callback, ISessionActivityActivation sessionActivity, IProcessNotificationSupport processNotification)
        {
            // sanity check our inputs;
            if (objectFactory == null)
            {
                throw new ArgumentNullException("objectFactory", "The objectFactory parameter may not be null.");
            }
            if (callback == null)
            {
                throw new ArgumentNullException("callback", "The callback parameter may not be null.");
            }
            if (sessionActivity == null)
            {
                throw new ArgumentNullException("sessionActivity", "The sessionActivity parameter may not be null.");
            }
            if (processNotification == null)
            {
                throw new ArgumentNullException("processNotification");
            }
            if (semsSessionId == null)
            {
                throw new ArgumentNullException("semsSessionId");
            }

            // The SMC session is created for this session id and disposed in closeDown, so this
            // instance owns it.
            this.sessionId = sessionId;
            this.semsSessionId = semsSessionId;
            this.registryAccessor = objectFactory.RegistryAccess;
            this.publisher = objectFactory.EventPublisher;
            this.callback = callback;
            this.trace = objectFactory.CreateISemsTrace();
            this.timestampSource = objectFactory.TimestampSource;
            this.smcSession = objectFactory.CreateSmcSession(sessionId);
            this.recentSmcSamples = new Queue<SmcMetricSample>();
            this.sessionActivity = sessionActivity;
            this.processNotification = processNotification;

            // fetch and propagate the settings via the callback
            this.SetSettingsViaCallback();

            // register for disconnection and termination events
            this.sessionActivity.ClientDisconnectionEventHandler += this.ClientDisconnectedHandler;
            // Both handlers are removed again in closeDown. Without that, the session activity
            // object would keep this instance reachable and could call it after the SMC session is
            // disposed.
            this.sessionActivity.SessionTerminationEventHandler += this.SessionTerminatedHandler;
        }

        /// <summary>
        /// Obtain settings from the service configuration and
        /// propagate them to the client via the session callback.
        /// </summary>
        public void SetSettingsViaCallback()
        {
            // fetch and propagate the settings via the callback
            this.callback.SetIcaRoundtripPeriod(GetIcaRoundTripPeriodValue());
            // The order matches the callback interface calls. Each getter clamps its own value
            // before it is sent, so the client never gets the internal 0xFFFFFFFF disable marker.
            this.callback.SetUnresponsiveApplicationCheckPeriod(GetUnresponsiveApplicationPeriodValue());
            this.callback.SetIcaRoundtripMeasureWhenIdle(GetIcaRoundIdleBehaviour());
        }

        [SuppressMessage(
            "Microsoft.Globalization",
            "CA1304:SpecifyCultureInfo",
            MessageId = "Obrotro.Euem.Sems.Library.Tracing.SemsTrace.WriteLine(Obrotro.Euem.Sems.Library.Tracing.SemsTraceComponent,Obrotro.Euem.Sems.Library.Tracing.SemsTraceMetric,System.String,System.Object[])",
            Justification = "WriteLine is designed to be culture insensitive"),
        ]
        private uint GetUnresponsiveApplicationPeriodValue()
        {
            // This default is overwritten on both branches. For XenDesktop the check is always
            // reported to the client as disabled.
            uint period = UnresponsiveApplicationCheckPeriodDisableValue;

            if ( ProductInformation.Product == ProductType.XenDesktop )
            {
                period = UnresponsiveApplicationCheckPeriodDisableValue;
            }
            else
            {
                // XenApp uses the 'standard' mechanism of reading from registry
                period = this.registryAccessor.GetDwordEntry(UnresponsiveApplicationCheckPeriodKeyName, UnresponsiveApplicationCheckPeriodDisableValue);
            }

            // The disable marker is mapped to 0, which is the value the client reads as disabled.
            // The registry default is also the marker, so a missing entry ends up disabled too.
            if (period == UnresponsiveApplicationCheckPeriodDisableValue)
            {
                trace.WriteLine(SemsTraceComponent.Infrastructure,
                    SemsTraceMetric.UnresponsiveApplication,
                    "Unresponsive Application check period value (taken from registry for XenApp) {0} is equal to the disable special value.",
                    period);
                period = UnresponsiveApplicationCheckPeriodClientDisableValue;
            }
            else if ((period < UnresponsiveApplicationCheckPeriodLowestValueInSeconds) ||
                (period > UnresponsiveApplicationCheckPeriodHighestValueInSeconds))
            {
                trace.WriteLine(SemsTraceComponent.Infrastructure,
                    SemsTraceMetric.UnresponsiveApplication,
                    "Unresponsive Application check period value taken from registry {0} was outside boundaries {1} to {2} so using default value of {3}.",
                    period, UnresponsiveApplicationCheckPeriodLowestValueInSeconds, UnresponsiveApplicationCheckPeriodHighestValueInSeconds,
                    UnresponsiveApplicationCheckPeriodDefaultValueInSeconds);
                period = UnresponsiveApplicationCheckPeriodDefaultValueInSeconds;
            }
            else
            {
                trace.WriteLine(SemsTraceComponent.Infrastructure,
                    SemsTraceMetric.UnresponsiveApplication,
                    "Unresponsive Application check period value taken from registry {0} is valid.",
                    period);
            }

            return period;
        }

        [SuppressMessage(
            "Microsoft.Globalization",
            "CA1304:SpecifyCultureInfo",
            MessageId = "Obrotro.Euem.Sems.Library.Tracing.SemsTrace.WriteLine(Obrotro.Euem.Sems.Library.Tracing.SemsTraceComponent,Obrotro.Euem.Sems.Library.Tracing.SemsTraceMetric,System.String,System.Object[])",
            Justification = "WriteLine is designed to be culture insensitive"),
        ]
        private uint GetIcaRoundTripPeriodValue()
        {
            // Starts as the disable marker, so a disabled policy or any exception while reading
            // policy sends 0 (disabled) to the client.
            uint period = IcaRoundTripCheckPeriodDisableValue;
            bool configuredEnable = false;

            try
            {
                // Policy settings are initialised lazily on first use. Initialize(false) runs only
                // when Settings is still null.
                if (EUEMPoliciesAccessors.Settings == null)
                {
                    EUEMPoliciesAccessors.Initialize(false);
                }

                configuredEnable = EUEMPoliciesAccessors.Settings.IcaRoundTripCheckEnabled;
                if (configuredEnable)
                {
                    // The cast to uint makes a negative policy value wrap to a large number. That
                    // is then caught by the range check below and replaced with the 15-second
                    // default.
                    period = (uint)EUEMPoliciesAccessors.Settings.IcaRoundTripCheckPeriod;
                }

                trace.WriteLine(SemsTraceComponent.Infrastructure, SemsTraceMetric.IcaRoundtrip,
                    "Retrieving ICA RoundTrip settings from Policies:" + configuredEnable.ToString() + " " + period.ToString());
            }
            catch (Exception e)
            {
                trace.WriteLine(SemsTraceComponent.Infrastructure,
                    SemsTraceMetric.IcaRoundtrip,
                    "Error retrieving ICA RoundTrip settings from Policies:" + e.ToString());
            }

            // The policy value maps as follows: disable marker gives 0, 0 or more than 3600 gives
            // 15, and 1..3600 passes through unchanged. For example, 4000 becomes 15.
            if (period == IcaRoundTripCheckPeriodDisableValue)
            {
                trace.WriteLine(SemsTraceComponent.Infrastructure,
                    SemsTraceMetric.IcaRoundtrip,
                    "ICA RoundTrip check period value taken from registry or Pica configuration {0} is equal to the disable special value.",
                    period);
                period = IcaRoundTripCheckPeriodClientDisableValue;
            }
            else if ((period < IcaRoundTripCheckPeriodLowestValueInSeconds) ||
                (period > IcaRoundTripCheckPeriodHighestValueInSeconds))
            {
                trace.WriteLine(SemsTraceComponent.Infrastructure,
                    SemsTraceMetric.IcaRoundtrip,
                    "ICA RoundTrip check period value taken from registry or Pica configuration {0} was outside boundaries {1} to {2} so using default value of {3}.",
                    period, IcaRoundTripCheckPeriodLowestValueInSeconds, IcaRoundTripCheckPeriodHighestValueInSeconds, IcaRoundTripCheckPeriodDefaultValueInSeconds);
                period = IcaRoundTripCheckPeriodDefaultValueInSeconds;
            }
            else
            {
                trace.WriteLine(SemsTraceComponent.Infrastructure,
                    SemsTraceMetric.IcaRoundtrip,
                    "ICA RoundTrip check period value taken from registry or Pica configuration {0} is valid.",
                    period);
            }

            return period;
        }

        [SuppressMessage(
            "Microsoft.Globalization",
            "CA1304:SpecifyCultureInfo",
            MessageId = "Obrotro.Euem.Sems.Library.Tracing.SemsTrace.WriteLine(Obrotro.Euem.Sems.Library.Tracing.SemsTraceComponent,Obrotro.Euem.Sems.Library.Tracing.SemsTraceMetric,System.String,System.Object[])",
            Justification = "WriteLine is designed to be culture insensitive"),
        ]
        [SuppressMessage(
            "Microsoft.Usage",
            "CA2241:ProvideCorrectArgumentsToFormattingMethods",
            MessageId = "0",
            Justification = "Meaning of format codes understood"),
        ]
        private bool GetIcaRoundIdleBehaviour()
        {
            // Defaults to disabled, so a failure to read policy leaves idle roundtrip checking
            // off.
            uint idleRoundTripValue = IcaRoundTripIdleCheckDisableValue;

            try
            {
                bool configuredEnable = false;

                if (EUEMPoliciesAccessors.Settings == null)
                {
                    EUEMPoliciesAccessors.Initialize(false);
                }

                configuredEnable = EUEMPoliciesAccessors.Settings.IcaRoundTripCheckWhenIdle;
                if (configuredEnable)
                {
                    idleRoundTripValue = IcaRoundTripIdleCheckEnableValue;
                }
            }
            catch (Exception e)
            {
                trace.WriteLine(SemsTraceComponent.Infrastructure,
                    SemsTraceMetric.IcaRoundtrip,
                    "Error retrieving ICA RoundTrip settings from Portica:" + e.ToString());
            }

            bool idleRoundtripEnabled;
            // Only the two constants can reach this point, so any value other than 0 means
            // enabled.
            if (idleRoundTripValue == IcaRoundTripIdleCheckDisableValue)
            {
                trace.WriteLine(SemsTraceComponent.Infrastructure,
                    SemsTraceMetric.IcaRoundtrip,
                    "ICA RoundTrip on idle value taken from registry or Pica configuration {0} is equal to the disable value.",
                    idleRoundTripValue);
                idleRoundtripEnabled = false;
            }
            else
            {
                trace.WriteLine(SemsTraceComponent.Infrastructure,
                    SemsTraceMetric.IcaRoundtrip,
                    "ICA RoundTrip on idle value taken from registry or Pica configuration {0} implies roundtrip enabled when idle.",
                    idleRoundTripValue);
                idleRoundtripEnabled = true;
            }

            return idleRoundtripEnabled;
        }

        /// <summary>
        /// Sets the callback object.  This is used by SEMS.Library and used when running internal tests.
        /// </summary>
        public void SetCallback(ISemsPerformanceCallback callback)
        {
            this.callback = callback;
        }

        /// <summary>
        /// Gets the callback object.  This is used by SEMS.Library and used when running internal tests.
        /// </summary>
        public ISemsPerformanceCallback Callback { get { return this.callback; } }

        /// <summary>
        /// Sample the current values provided the legacy SMC data.  Push the data onto the
        /// sample queue for handling when the ICA roundtrip data is found.
        /// </summary>
        /// <param name="sequenceId">The association identity for the sample of data collected.</param>
        private void SampleSmcValues(Int32 sequenceId)
        {
            // The timestamp is taken here, when the measurement begins, not when the result
            // arrives. The published event then carries the time the network figures were sampled.
            SmcMetricSample newSample = new SmcMetricSample(
                this.timestampSource.Timestamp, // this must be captured here
                sequenceId,
                this.smcSession.Latency,
                this.smcSession.ThroughputSent,
                this.smcSession.ThroughputReceived,
                this.smcSession.OutputBandwidth,
                this.smcSession.InputBandwidth);

            // Samples must be enqueued in rising sequence order. RecordIcaRoundtripResult discards
            // heads with lower ids on the basis of that order.
            this.recentSmcSamples.Enqueue(newSample);

            trace.WriteLine(SemsTraceComponent.MetricProcessing, SemsTraceMetric.IcaRoundtrip,
                "SampleSmcValues : sampled for sequence {0}, at {1}, latency:{2}, usedBwOut:{3}, usedBwIn:{4}, availBwOut:{5}, availBwIn:{6}",
                sequenceId, newSample.Timestamp, newSample.Latency,
                newSample.ThroughputSent, newSample.ThroughputReceived,
                newSample.OutputBandwidth, newSample.InputBandwidth);
        }

        /// <summary>
        /// Fetch the session activity status and if its marked as active then publish
        /// a performance sample.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Globalization",
            "CA1304:SpecifyCultureInfo",
            MessageId = "Obrotro.Euem.Sems.Library.Tracing.SemsTrace.WriteLine(Obrotro.Euem.Sems.Library.Tracing.SemsTraceComponent,Obrotro.Euem.Sems.Library.Tracing.SemsTraceMetric,System.String,System.Object[])",
            Justification = "WriteLine is designed to be culture insensitive"),
        ]
        private void PublishMetrics(Int32 roundtripTimeInMs, Int32[] elementValues)
        {
            // Dequeue throws InvalidOperationException on an empty queue. Every caller checks
            // Count or Peek before calling.
            SmcMetricSample smcData = this.recentSmcSamples.Dequeue();

            this.trace.WriteLine(SemsTraceComponent.MetricPublication, SemsTraceMetric.IcaRoundtrip,
                "Publishing performance metrics: session:{0}, at {1}, ICA roundtrip:{2}, latency:{3}, "
                + "usedBwSent:{4}, usedBwRcv:{5}, availBwOut:{6}, availBwIn:{7}",
                this.sessionId, smcData.Timestamp, roundtripTimeInMs,
                smcData.Latency, smcData.ThroughputSent, smcData.ThroughputReceived,
                smcData.OutputBandwidth, smcData.InputBandwidth);

            SemsMetricsPublishingEventArgs eventData = new SemsRoundtripEventArgs(
                smcData.Timestamp, this.sessionId, this.semsSessionId,
                roundtripTimeInMs, smcData.Latency, smcData.ThroughputSent, smcData.ThroughputReceived,
                smcData.OutputBandwidth, smcData.InputBandwidth, elementValues);

            this.publisher.Publish(this, eventData);
        }

        /// <summary>
        /// Generate metrics from each SMC sample remaining.
        /// </summary>
        private void flushSmcData()
        {
            // Each PublishMetrics call dequeues one sample, so this loop ends once the queue is
            // empty. Every pending sample is published with roundtrip -1.
            while (this.recentSmcSamples.Count > 0)
            {
                this.PublishMetrics(SemsRoundtripEventArgs.RoundtripUnavailable, null);
            }
        }

        /// <summary>
        /// Cleanup before closing down.
        /// </summary>
        private void closeDown()
        {
            this.sessionActivity.ClientDisconnectionEventHandler -= this.ClientDisconnectedHandler;
            this.sessionActivity.SessionTerminationEventHandler -= this.SessionTerminatedHandler;

            // The SMC session is disposed after the handlers are removed, so no further disconnect
            // or termination event can flush through it.
            this.smcSession.Dispose();
        }

        /// <summary>
        /// Check the session identity provided.
        /// </summary>
        private void checkCorrectSessionId(Int32 sessionIdParam)
        {
            // The cast compares the COM-supplied signed id with the stored uint id. An id with the
            // high bit set only matches when its bit pattern is the same.
            if (sessionIdParam != (Int32)this.sessionId)
            {
                throw new ArgumentException("sessionIdParam");
            }
        }


        /// <summary>
        /// Notifies the SEMS component that an roundtrip measurement has begun.
        /// The metrics should all be left at NoValue or -1 if not available.
        /// This method must be called in process order (on the main event thread
        /// in each session).
        /// </summary>
        /// <param name="sessionIdParam"> The identification of the session.</param>
        /// <param name="sequenceId">The sequence identity unique amongst queued roundtrip measurements
        /// for this session.  Not used to derive any SMC metrics.</param>
        public void NotifyIcaRoundtripMeasurement(Int32 sessionIdParam, Int32 sequenceId)
        {
            checkCorrectSessionId(sessionIdParam);

            this.trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.IcaRoundtrip,
                "NotifyIcaRoundtripMeasurement : session {0} measuring for sequence {1}", sessionIdParam, sequenceId);

            // actually get the library to update the SMC data for us.
            // NOTE : don't be tempted to put this around the following flushes!
            // We want to ensure we get fresh data in case something goes wrong,
            // such as not publishing some important metric data.
            this.smcSession.Refresh();

            // do some simple housekeeping if we have equal sequence identities.
            // This can happen occasionally due to the order of caches.
            if (this.recentSmcSamples.Count > 0 && this.recentSmcSamples.Peek().SequenceId == sequenceId)
            {
                // publish the data before preparing to store the sample
                // for the next roundtrip time
                this.PublishMetrics(SemsRoundtripEventArgs.RoundtripUnavailable, null);
            }

            // The sample is queued after any duplicate has been published. This keeps at most one
            // queued sample per sequence id at the head.
            SampleSmcValues(sequenceId);
        }

        /// <summary>
        /// Records an ICA roundtrip measurement for the given session.
        /// The metrics should all be left at NoValue or -1 if not available.
        /// This method must be called in process order (on the main event thread
        /// in each session).
        /// </summary>
        /// <param name="sessionIdParam">The identification of the session.</param>
        /// <param name="roundtripTimeInMs">The roundtrip measurement of the session for this timestamp.</param>
        /// <param name="sequenceId">The sequence identity unique amongst queued roundtrip measurements
        /// for this session.  Not used to derive any SMC metrics.</param>
        /// <param name="elementValues">An ordered list of Port Client Activity element roundtrip values.</param>
        public void RecordIcaRoundtripResult(Int32 sessionIdParam, Int32 roundtripTimeInMs,
            Int32 sequenceId, Int32[] elementValues)
        {
            checkCorrectSessionId(sessionIdParam);

            this.trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.IcaRoundtrip,
                "RecordIcaRoundtripResult : session {0} received roundtrip result {1} ms for sequence {2}",
                sessionIdParam, roundtripTimeInMs,
                sequenceId);

            // do some simple housekeeping if we are behind.
            // This can happen occasionally due to the ordering of the packets from the Endpoint.
            while (this.recentSmcSamples.Count > 0 &&
                this.recentSmcSamples.Peek().SequenceId < sequenceId)
            {
                // publish the data before preparing to store the sample
                // for the next roundtrip time
                this.PublishMetrics(SemsRoundtripEventArgs.RoundtripUnavailable, null);
            }

            // A result with no queued sample, or one older than the head, is rejected. The queue
            // is left unchanged in that case.
            if (this.recentSmcSamples.Count == 0 ||
                this.recentSmcSamples.Peek().SequenceId != sequenceId)
            {
                throw new InvalidOperationException("sequence mismatch");
            }

            this.PublishMetrics(roundtripTimeInMs, elementValues);
        }

        /// <summary>
        /// Records that the client has reported that a session has been though some automatic
        /// reconnects. If the metrics warrant it then send event-driven metric back to the
        /// metrics analysis subsystem.
        /// </summary>
        /// <param name="sessionIdParam"> The identity of the session to be examined. </param>
        /// <param name="reconnectCount"> The count of outstanding reconnects that the client
        /// is telling us about.  This is probably a transient figure, but is what is available.
        /// The number of reconnects will be 0 if there was difficulty during auto-reconnect,
        /// otherwise it should be 1.</param>
        /// <param name="reconnectType"> The type of reconnect that made this event.</param>
        public void RecordAutoreconnects(Int32 sessionIdParam, Int32 reconnectCount, EUEMVDReconnectType reconnectType)
        {
            checkCorrectSessionId(sessionIdParam);

            this.trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Autoreconnects,
                "RecordAutoreconnects : session {0} received notification of {1} auto-reconnections",
                sessionIdParam, reconnectCount);

            // Only a session reconnect is passed on to session activity. Every reconnect type is
            // still published below.
            if (EUEMVDReconnectType.EUEMVIEW_VD_SESSION_RECONNECT == reconnectType)
            {
                this.sessionActivity.SessionReconnected(this);
            }

            // if this needs to be threshold crossing, then that is dealt with elsewhere.  We can just publish the fact.

            SemsMetricsPublishingEventArgs eventData = new SemsAutoreconnectEventArgs(
               this.timestampSource.Timestamp, this.sessionId, this.semsSessionId,
                    reconnectCount, reconnectType);

            this.publisher.Publish(this, eventData);
        }

        /// <summary>
        /// Records that the client has reported that a session has a top-level window
        /// that is blocked for a period of time.  If metrics warrant this publish that this
        /// occurrence has happened.
        /// The client describes the nature of the notification in the unresponsive state.
        /// </summary>
        /// <param name="sessionIdParam"> The identity of the session to be examined.</param>
        /// <param name="cookie"> A value unique for the session representative of the unresponsive application,
        /// usually derived from the top level window handle by the client.</param>
        /// <param name="windowTitle"> The window title of the unresponsive application.</param>
        /// <param name="processId"> The identity of the process that owns the blocked window.</param>
        /// <param name="unresponsiveState"> The index of the UnresponsiveState cast to an int,
        /// per enum UnresponsiveState.</param>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "1",
            Justification = "Crucially windowTitle may not be null in the case of state > 0, based on the checking immediately preceeding."),
        ]
        public void RecordUnresponsiveApplication(Int32 sessionIdParam, Int32 cookie, string windowTitle, UInt32 processId, Int32 unresponsiveState)
        {
            checkCorrectSessionId(sessionIdParam);

            // check state within bounds
            if (0 > unresponsiveState || (Int32)SemsUnresponsiveApplicationEventArgs.UnresponsiveState.ContinueBlocked < unresponsiveState)
            {
                throw new ArgumentOutOfRangeException("unresponsiveState");
            }
            SemsUnresponsiveApplicationEventArgs.UnresponsiveState state = (SemsUnresponsiveApplicationEventArgs.UnresponsiveState)unresponsiveState;
            // Only Unblocked may arrive with a null title. Every other state needs the
            // window title for the published event.
            if (SemsUnresponsiveApplicationEventArgs.UnresponsiveState.Unblocked != state && null == windowTitle)
            {
                throw new ArgumentNullException("windowTitle");
            }

            IList<string> procPaths = this.processNotification.GetProcessExecutionPaths(processId);
            // Assumes GetProcessExecutionPaths never returns null. An empty list is replaced so
            // that procPaths[0] in the trace below always exists.
            if ( procPaths.Count == 0 )
            {
                // set a default value for the path as we have no idea what it is
                procPaths = new string[] { "<unknown>" };
            }

            this.trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.UnresponsiveApplication,
                "RecordUnresponsiveApplication : session {0} received notification "
                + "of blocked window '{1}', cookie {2}, owned by process {3} '{5}', state now {4}",
                sessionIdParam, windowTitle, cookie, processId, unresponsiveState, procPaths[0]);

            SemsMetricsPublishingEventArgs eventData = new SemsUnresponsiveApplicationEventArgs(
               this.timestampSource.Timestamp, this.sessionId, this.semsSessionId,
                    cookie, state, windowTitle, procPaths);

            this.publisher.Publish(this, eventData);
        }

        /// <summary>
        /// Removes the callback channel from the client that issued it.  This
        /// will stop the callback from being called.
        /// </summary>
        public void UnregisterSessionCallback()
        {
            // A second unregister throws, so callers must call this once per registered callback.
            if (this.callback == null)
            {
                throw new InvalidOperationException("SEMS performance callback already unregistered");
            }
            this.callback = null;
        }

        /// <summary>
        /// Called when SessionActivationLibrary posts notification (that a session received a disconnection event)
        /// </summary>
        /// <param name="sender">Who sent the notification</param>
        /// <param name="e">Event arguments</param>
        internal void ClientDisconnectedHandler(Object sender, SemsClientDisconnectionNotificationEventArgs e)
        {
            // A client disconnect only flushes pending samples. The SMC session stays open and the
            // handlers stay registered.
            this.flushSmcData();
        }

        /// <summary>
        /// Called when SessionActivationLibrary posts notification (that a session is now disconnected)
        /// </summary>
        /// <param name="sender">Who sent the notification</param>
        /// <param name="e">Event arguments</param>
        internal void SessionDisconnectedHandler(Object sender, EventArgs e)
        {
            // even though clients can disconnect (and reconnect) the SMC data may
            // have been invalidated on the client in the meantime.  To make sure we
            // have no data - push out any remaining SMC data.
            this.flushSmcData();

            // Flush runs before closeDown because publishing needs nothing from the SMC session.
            // The order keeps pending samples from being lost.
            closeDown();
        }

        /// <summary>
        /// Called when SessionActivationLibrary posts notification (that a session is now terminated)
        /// </summary>
        /// <param name="sender">Who sent the notification</param>
        /// <param name="e">Event arguments</param>
        internal void SessionTerminatedHandler(Object sender, EventArgs e)
        {
            // even though clients can terminate (and reconnect) the SMC data may
            // have been invalidated on the client in the meantime.  To make sure we
            // have no data - push out any remaining SMC data.
            this.flushSmcData();

            // After this the instance no longer receives session events, and its SMC session is
            // disposed.
            closeDown();
        }

        /// <summary>
        /// Immutable helper structure for isolating and scoping smc sample data.
        /// </summary>
        private struct SmcMetricSample
        {
            /// <summary>
            /// Timestamp for the sample.
            /// </summary>
            public readonly DateTime Timestamp;
            /// <summary>
            /// Unique identifier associating this smc sample, for association with a results report.
            /// </summary>
            public readonly Int32 SequenceId;
            /// <summary>
            /// Latency as sampled from SMC.
            /// </summary>
            public readonly Int32 Latency;
            /// <summary>
            /// Bandwidth used to send packets sampled from SMC.
            /// </summary>
            public readonly UInt32 ThroughputSent;
            /// <summary>
            /// Bandwidth used to receive packets sampled from SMC.
            /// </summary>
            public readonly UInt32 ThroughputReceived;
            /// <summary>
            /// Bandwidth allocated to sent packets sampled from SMC.
            /// </summary>
            public readonly UInt32 OutputBandwidth;
            /// <summary>
            /// Bandwidth allocated to received packets sampled from SMC.
            /// </summary>
            public readonly UInt32 InputBandwidth;

            /// <summary>
            /// Constructs a new instance
            /// </summary>
            /// <param name="timestamp">Timestamp for the sample.</param>
            /// <param name="sequenceId">Unique identifier associating this smc sample, for association with a results report.</param>
            /// <param name="latency">Latency as sampled from SMC.</param>
            /// <param name="throughputSent">Bandwidth used to send packets sampled from SMC.</param>
            /// <param name="throughputReceived">Bandwidth used to receive packets sampled from SMC.</param>
            /// <param name="outputBandwidth">Bandwidth allocated to sent packets sampled from SMC.</param>
            /// <param name="inputBandwidth">Bandwidth allocated to received packets sampled from SMC.</param>
            public SmcMetricSample(DateTime timestamp, Int32 sequenceId, Int32 latency,
                UInt32 throughputSent, UInt32 throughputReceived, UInt32 outputBandwidth, UInt32 inputBandwidth)
            {
                this.Timestamp = timestamp;
                this.SequenceId = sequenceId;
                this.Latency = latency;
                this.ThroughputSent = throughputSent;
                this.ThroughputReceived = throughputReceived;
                this.OutputBandwidth = outputBandwidth;
                this.InputBandwidth = inputBandwidth;
            }
        }
    }
}
