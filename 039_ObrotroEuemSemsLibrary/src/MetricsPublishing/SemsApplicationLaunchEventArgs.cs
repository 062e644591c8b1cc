namespace Obrotro.Euem.Sems.Library.MetricsPublishing
{
    using System;

    /// <summary>
    /// SemsMetricsPublishingEventArgs subclass for application launch events.
    /// </summary>
    public class SemsApplicationLaunchEventArgs : SemsMetricsPublishingEventArgs
    {
        /// <summary>
        /// Name of the launchId parameter
        /// </summary>
        private const string launchIdParamName = "LaunchId";

        /// <summary>
        /// Name of the processId parameter
        /// </summary>
        private const string processIdParamName = "ProcessId";

        /// <summary>
        /// Name of the publishedApplicationName parameter
        /// </summary>
        private const string publishedApplicationParamName = "PublishedApplicationName";

        /// <summary>
        /// Name of the processPath parameter
        /// </summary>
        private const string processPathParamName = "ProcessPath";

        /// <summary>
        /// Name of the launchRequestTime parameter
        /// </summary>
        private const string launchRequestTimeParamName = "LaunchRequestTime";

        /// <summary>
        /// Name of the createProcessTime parameter
        /// </summary>
        private const string createProcessTimeParamName = "CreateProcess";

        /// <summary>
        /// Name of the idleDetectedTime parameter
        /// </summary>
        private const string idleDetectedTimeParamName = "IdleDetectedTime";


        /// <summary>
        /// Constructs an instance of the <see cref="SemsApplicationLaunchEventArgs">SemsApplicationLaunchEventArgs</see> class.
        /// </summary>
        /// <param name="timestamp">When the event occurred</param>
        /// <param name="sessionId">What session the event occurred in</param>
        /// <param name="semsSessionId">The middleware working directory session Id the launch occurred in</param>
        /// <param name="launchId">The id of the launch</param>
        /// <param name="processId">The id of the process that was launched</param>
        /// <param name="publishedApplicationName">The name of the published application (if any)</param>
        /// <param name="processPath">The path of the process launched</param>
        /// <param name="launchRequestTime">The time that the launch request was received (in 100ns periods since the
        /// windows epoch)</param>
        /// <param name="createProcessTime">The time that the process launch was received (in 100ns periods since the
        /// windows epoch)</param>
        /// <param name="idleDetectedTime">The time that the application was detected as being idle (in 100ns periods since the
        /// windows epoch)</param>
        protected internal SemsApplicationLaunchEventArgs(DateTime timestamp, uint sessionId, string semsSessionId, uint launchId, uint processId,
                                                          string publishedApplicationName, string processPath,
                                                          DateTime? launchRequestTime, DateTime? createProcessTime, DateTime idleDetectedTime)
            : base(timestamp, sessionId, semsSessionId)
        {
            if (processPath == null)
            {
                throw new ArgumentNullException("processPath");
            }

            // nullable typed DateTimes are used because the procmon isn't always able to capture the time of every event, eg for
            // shared session launches
            this.AddParameter(launchIdParamName, launchId);
            this.AddParameter(processIdParamName, processId);
            this.AddParameter(publishedApplicationParamName, publishedApplicationName);
            this.AddParameter(processPathParamName, processPath);

            // Null times are stored as null values. ContainsParameter then reports them as
            // matching any requested type.
            this.AddParameter(launchRequestTimeParamName, launchRequestTime);
            this.AddParameter(createProcessTimeParamName, createProcessTime);
            this.AddParameter(idleDetectedTimeParamName, idleDetectedTime);
        }

        /// <summary>
        /// Parameter for the id of the launch
        /// </summary>
        public uint LaunchId
        {
            get { return (uint)this.GetParameter(launchIdParamName); }
        }

        /// <summary>
        /// Parameter for the id of the process launched
        /// </summary>
        public uint ProcessId
        {
            get { return (uint)this.GetParameter(processIdParamName); }
        }

        /// <summary>
        /// Parameter for the name of the published application, if it was published
        /// </summary>
        public string PublishedApplicationName
        {
            get { return (string)this.GetParameter(publishedApplicationParamName); }
        }

        /// <summary>
        /// Parameter for the path of the process launched
        /// </summary>
        public string ProcessPath
        {
            get { return (string)this.GetParameter(processPathParamName); }
        }

        /// <summary>
        /// Parameter for the time the launch request was received, in 100ns since the windows epoch
        /// </summary>
        public DateTime? LaunchRequestTime
        {
            get { return (DateTime?)this.GetParameter(launchRequestTimeParamName); }
        }

        /// <summary>
        /// Parameter for the time the process launch was executed, in 100ns since the windows epoch
        /// </summary>
        public DateTime? CreateProcessTime
        {
            get { return (DateTime?)this.GetParameter(createProcessTimeParamName); }
        }

        /// <summary>
        /// Parameter for the time the process was detected as being idle, in 100ns since the windows epoch
        /// </summary>
        public DateTime IdleDetectedTime
        {
            get { return (DateTime)this.GetParameter(idleDetectedTimeParamName); }
        }
    }
}
