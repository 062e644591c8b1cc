using Obrotro.Euem.Sems.ComLibrary;
using Obrotro.Euem.Sems.Library;
using Obrotro.Euem.Sems.Library.MetricsPublishing;
using Obrotro.Euem.Sems.Library.Tracing;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>SessionStatusReceiver is reponsible for receiving noification 
    /// from WF_ICA for session state event such as client connection, client disconnection and
    /// session termination.</summary>
    internal class SessionStatusReceiver : System.MarshalByRefObject, ISessionStatus
    {
        /// <summary>
        /// Every dependency below is required; the constructor throws ArgumentNullException for any
        /// null argument, so methods use these fields without null checks.
        /// </summary>
        ISemsMetricsPublisher publisher = null;

        ISemsTrace trace = null;

        ITimestampSource timestampSource= null;

        ISessionActivityActivation sessionActivity = null;

        ISemsUserNameProvider userNameProvider = null;

        /// <summary>semsSessionId is the SEMS session ID that this instance is serving.
        /// This value is published in event args for the session metrics.</summary>
        string semsSessionId;

        IProcessNotificationSupport processNotification = null;

        /// <summary>
        /// The trace is not passed in but created from the factory, so the factory is only used
        /// during construction and is not kept.
        /// </summary>
        public SessionStatusReceiver(string semsSessionId,
            ISemsObjectFactory factory,
            ISemsMetricsPublisher publisher,
            ITimestampSource timestampSource,
            ISessionActivityActivation sessionActivity,
            ISemsUserNameProvider userNameProvider,
            IProcessNotificationSupport processNotification)
        {
            if (null == publisher)
            {
                throw new System.ArgumentNullException("publisher");
            }
            this.publisher = publisher;

            if (null == factory)
            {
                throw new System.ArgumentNullException("factory");
            }
            this.trace = factory.CreateISemsTrace();

            if (null == timestampSource)
            {
                throw new System.ArgumentNullException("timestampSource");
            }
            this.timestampSource = timestampSource;

            if (null == sessionActivity)
            {
                throw new System.ArgumentNullException("sessionActivity");
            }
            this.sessionActivity = sessionActivity;

            if (null == userNameProvider)
            {
                throw new System.ArgumentNullException("userNameProvider");
            }
            this.userNameProvider= userNameProvider;

            if (null == processNotification)
            {
                throw new System.ArgumentNullException("processNotification");
            }
            this.processNotification = processNotification;

            if (null == semsSessionId)
            {
                throw new System.ArgumentNullException("semsSessionId");
            }
            this.semsSessionId = semsSessionId;
        }

        /// <summary>
        /// Returns "&lt;UNKNOWN&gt;" when the provider has no name yet, so connection and
        /// disconnection events always carry a non-null user name.
        /// </summary>
        string GetUserName(int sessionId)
        {
            // The signed session id is cast to uint unchecked; a negative id wraps to a large
            // value rather than failing.
            string userName = userNameProvider.GetUserName((uint)sessionId);
            if (null == userName)
            {
                trace.WriteLine(SemsTraceComponent.MetricCollation, SemsTraceMetric.Startup,
                    "User name value still unknown at the time of publishing client connection/disconnection");
                userName = "<UNKNOWN>";
            }
            return userName;
        }

        /// <summary>RecordClientConnection is responsible for receiving client connection notification from WF_ICA,
        /// constructing an instance of SemsClientConnectionEventArgs and sending it to MONSERVICE via
        /// SemsMetricsPublisher.</summary>
        /// <param name="sessionId">This is the session ID the client connection happens on.</param>
        /// <param name="winStationId">This is the winstation ID, e.g. ICA-tcp02#2, for WF_ICA to notify SEMS of the-
        /// client connecting to After client connected to server, SEMS creates the winstation, ICA-tcp02#1 for
        /// example, for WF_ICA to use. But only until the client session starts does SEMS obtain the value from
        /// the Obrotro Session Manager, "ICA-tcp02#2", which is the updated winstation name.</param>
        /// <param name="euemVersion">EUEM version value, only valid for EUEM 4.0 for now. CR for updated client.</param>
        public void RecordClientConnection(int sessionId, string winStationId, int euemVersion, string clientMachineName, string clientMachineAddress, int passthroughClientSessionId, int passthroughClientSessionIdTimestamp)
        {
            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.NotMetricRelated,
                "RecordClientConnection: session {0} connected on winstation {1} with EUEM version {2}",
                sessionId, winStationId, euemVersion);

            // The timestamp is read before the user name lookup, so it marks when the notification
            // arrived.
            SemsClientConnectionEventArgs eventArgs = new SemsClientConnectionEventArgs(timestampSource.Timestamp,
                (uint)sessionId, this.semsSessionId, winStationId, GetUserName(sessionId), euemVersion, clientMachineName, clientMachineAddress, passthroughClientSessionId, passthroughClientSessionIdTimestamp);
            publisher.Publish(this, eventArgs);
        }

        public void RecordClientDisconnection(int sessionId, string winStationId)
        {
            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.NotMetricRelated,
                "RecordClientDisconnection: session {0} disconnected from winstation {1}",
                sessionId, winStationId);

            SemsClientDisconnectionEventArgs eventArgs = new SemsClientDisconnectionEventArgs(timestampSource.Timestamp,
                (uint)sessionId, this.semsSessionId, winStationId, GetUserName(sessionId));
            // The disconnection metric is published before session activity listeners are told, so
            // the event is queued ahead of any handler work.
            publisher.Publish(this, eventArgs);

            sessionActivity.ClientDisconnected(this, winStationId);
        }

        public void RecordSessionDisconnection(int sessionId)
        {
            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.NotMetricRelated,
                "RecordSessionDisconnection: session {0} disconnected from SEMS",
                sessionId);
            // Session disconnection only notifies session activity; no metric is published for it.
            sessionActivity.SessionDisconnected(this);
        }
        
        public void RecordSessionTermination(int sessionId)
        {
            trace.WriteLine(SemsTraceComponent.ComInterface, SemsTraceMetric.NotMetricRelated,
                "RecordSessionTermination: session {0} terminated",
                sessionId);
            SemsSessionTerminationEventArgs e = new SemsSessionTerminationEventArgs(
                timestampSource.Timestamp, (uint)sessionId, this.semsSessionId);
            // Termination is published before SessionTerminated fires, matching the order used for
            // client disconnection.
            publisher.Publish(this, e);

            sessionActivity.SessionTerminated(this);
        }

        /// <summary>Record the process id of WfShell.exe process for notification of new child process.</summary>
        /// <param name="sessionId">the session of wfshell.exe.</param>
        /// <param name="processId">the process id of wfshell.exe.</param>
        public void RecordWfShellProcess(int sessionId, uint processId)
        {
            // Associates the shell process with the session so its later child processes can be
            // attributed to that session.
            processNotification.SetProcessSession(processId, (uint)sessionId);
        }
    }
}
