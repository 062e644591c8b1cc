namespace Obrotro.Euem.Sems.Library
{
    using System;
    using Obrotro.Euem.Sems.ComLibrary;
    using Obrotro.Euem.Sems.Library.MetricsPublishing;
    using Obrotro.Euem.Sems.Library.Tracing;

    /// <summary>
    /// Class implementation of the IClientStartupMetrics interface, designed for using with
    /// .NET remoting.
    /// 
    /// Provides the RecordClientStartupTimes call to receive the client startup data.
    /// </summary>
    internal class ClientStartupTimesReceiver : MarshalByRefObject, IClientStartupMetrics
    {
        /// <summary>
        /// The trace log
        /// </summary>
        private readonly ISemsTrace trace;

        /// <summary>
        /// The time source we are using for timestamps
        /// </summary>
        private readonly ITimestampSource timestampSource;

        /// <summary>
        /// The metrics publisher we will be publishing events to
        /// </summary>
        private readonly ISemsMetricsPublisher publisher;

        /// <summary>
        /// The working directory session Id to use in all publications
        /// </summary>
        private readonly string semsSessionId;

        /// <summary>
        /// Constructs a new ClientStartupTimesReceiver instance using the provided information.
        /// </summary>
        /// <param name="factory">Factory for creating instances</param>
        /// <param name="publisher">Publisher to publish event to</param>
        /// <param name="timestampSource">Source to use for timestamps</param>
        /// <param name="semsSessionId">The working directory session Id to use</param>
        internal ClientStartupTimesReceiver(ISemsObjectFactory factory, ISemsMetricsPublisher publisher, ITimestampSource timestampSource, string semsSessionId)
        {
            if (factory == null)
            {
                throw new ArgumentNullException("factory");
            }

            if (publisher == null)
            {
                throw new ArgumentNullException("publisher");
            }

            if (timestampSource == null)
            {
                throw new ArgumentNullException("timestampSource");
            }

            if (semsSessionId == null)
            {
                throw new ArgumentNullException("semsSessionId");
            }

            // The trace writer is created from the factory, so the factory is only needed during
            // construction and is not kept.
            this.trace = factory.CreateISemsTrace();
            this.timestampSource = timestampSource;
            this.publisher = publisher;
            this.semsSessionId = semsSessionId;
        }

        /// <summary>
        /// Records the specified startup times, and publishes the event for them. The startup times
        /// are specified as a series of value pairs. The first value of each pair specifies the
        /// <see cref="T:Obrotro.Euem.Sems.Library.MetricsPublishing.ClientStartupTimesMilestone">ClientStartupTimesMilestone</see>,
        /// and the second value of the pair is the time (in units of 100ns) that the milestone
        /// occurred.
        /// 
        /// This interface is for use when running in a shared session.
        /// </summary>
        /// <param name="sessionId">The session Id the event was recorded in</param>
        /// <param name="launchType">The means by which the application was launched (unknown,
        /// content redirection, UI)</param>
        /// <param name="launchTypeName">The name of the means by which the application was
        /// launched. If this is an empty string, a value will be provided for it based on the numeric value
        /// passed in <c>launchType</c>. If this is null it is ignored and the value passed in
        /// <c>launchType</c> is used.</param>
        /// <param name="isSharedSession">True if launched from a shared session,
        /// false if in a non-shared application</param>
        /// <param name="applicationName">The name of the started application</param>
        /// <param name="valuePairs">The array of time pairs specifying the recorded times
        /// for a series of milestones. The first value of each pair is a member of the
        /// <see cref="T:Obrotro.Euem.Sems.Library.MetricsPublishing.ClientStartupTimesMilestone">ClientStartupTimesMilestone</see>
        /// enumeration specifying the milestone, the second is the time the milestone occurred,
        /// in units of 100ns.</param>
        public void RecordClientStartupTimes(int sessionId, int launchType, string launchTypeName, bool isSharedSession,
                                             string applicationName, int[] valuePairs)
        {
            // Convert.ToUInt32 throws OverflowException for a negative session id, and that
            // exception is not caught by the handler below.
            uint session = Convert.ToUInt32(sessionId);
            // A null name is derived from the numeric launch type. A launch type value with no
            // named member in the enum formats as its number.
            if (launchTypeName == null)
            {
                launchTypeName = ((ClientStartupLaunchType)launchType).ToString();
            }
            else if (launchTypeName.Length == 0)
            {
                launchTypeName = ClientStartupLaunchType.Unknown.ToString();
            }

            // valuePairs is read here before any guard, so a null array throws
            // NullReferenceException. An odd-length array reports the rounded-down pair count, so
            // 7 values give 3.
            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup,
                            "RecordClientStartupTimes: session {0}, \"{1}\" launched by {2} {3}, with {4} time values",
                            session, applicationName, launchType, isSharedSession ? "in a shared session" : "in a new session", (valuePairs.Length / 2));

            // Only ArgumentOutOfRangeException is traced before it is rethrown. Every other
            // exception from construction or publishing propagates untraced.
            try
            {
                // The receiver's own timestamp source stamps the event, not any milestone time
                // carried inside valuePairs.
                SemsClientStartupTimesEventArgs args = new SemsClientStartupTimesEventArgs(timestampSource.Timestamp,
                                                                                           session,
                                                                                           this.semsSessionId,
                                                                                           launchTypeName,
                                                                                           isSharedSession,
                                                                                           applicationName,
                                                                                           valuePairs);
                publisher.Publish(this, args);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // The exception is traced and then rethrown so the remoting caller still sees the
                // failure.
                trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.Startup,
                    "ArgumentOutOfRangeException in event publication {0}", ex);
                // remoting should catch this and log it
                throw;
            }
        }
    }
}
