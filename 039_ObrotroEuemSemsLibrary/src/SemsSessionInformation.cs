using System;
using Obrotro.Euem.Sems.ComLibrary;

namespace Obrotro.Euem.Sems.Library
{
    /// <summary>
    /// Data about a session that may be required for a user level application
    /// to make a data packed back to this SEMS engine
    /// </summary>
    internal class SemsSessionInformation
    {
        /// <summary>
        /// Receiver for performance metrics of this session
        /// </summary>
        public IPerformanceMetrics perfMetricsReceiver;

        /// <summary>
        /// User logon name or details
        /// </summary>
        public string userName;

        /// <summary>
        /// Receiver for data packets from local or remote clients
        /// </summary>
        public ISessionStatus sessionStatusReceiver;

        public IClientStartupMetrics clientStartupMetricsReceiver;

        public IServerStartupReceiver serverStartupMetricsReceiver;

        // this interface holds an instance of a local proxy
        public IServerStartupMetrics serverStartupMetricProxy;

        /// <summary>
        /// Object for reporting session events
        /// </summary>
        public ISessionActivityActivation sessionActivity;

        /// <summary>
        /// The Win station name for this session
        /// </summary>
        public string WinstationName;

        /// <summary>
        /// The SEMS runtime identifier for this session. Constructed from the Windows
        /// Terminal Server session id, and a SEMS timestamp (to account for 
        /// the fact that people may log off and back on repeatedly)
        /// </summary>
        public readonly string semsSessionId;

        /// <summary>
        /// Windows Terminal Server session identifier
        /// </summary>
        private readonly uint sessionId;

        /// <summary>
        /// Local reference to the session manager. Allows session information
        /// objects to notify the session manager of disconnection and
        /// termination events
        /// </summary>
        private readonly ISessionManager sessionManager;

        /// <summary>
        /// Constructs an empty SemsSessionInformation object
        /// </summary>
        /// <param name="sessionId">Obrotro WinStation session identifier</param>
        /// <param name="userName">Domain qualified username for the session</param>
        /// <param name="factory">Factory for acquiring SEMS resources</param>
        /// <param name="sessionManager">Session Manager reference</param>
        public SemsSessionInformation(uint sessionId, string userName, ISemsObjectFactory factory, ISessionManager sessionManager)
        {
            // The factory is not null-checked; a null factory throws here.
            sessionActivity = factory.CreateSessionActivity();

            // Logoff is forwarded to the session manager; disconnect handling is not wired up
            // here.
            sessionActivity.SessionTerminationEventHandler +=
                new EventHandler<SemsSessionTerminationNotificationEventArgs>(sessionTerminateHandler);

            this.sessionId = sessionId;
            this.sessionManager = sessionManager;
            // Without the timestamp, two logons reusing one Windows session id would get the same
            // SEMS id.
            this.userName = userName;

            // get a unique session id, albeit a friendly looking one
            semsSessionId = sessionId.ToString() + ":" + factory.TimestampSource.Timestamp.Ticks.ToString();
        }

        // internal event handlers, will forward requests to the 
        // session manager in this library

        internal void sessionDisconnectHandler(object sender, EventArgs e)
        {
            // Uses the stored Windows session id, not semsSessionId.
            this.sessionManager.DisconnectSession(sessionId);
        }

        internal void sessionTerminateHandler(object sender, EventArgs e)
        {
            // Also runs for the termination event hooked up in the constructor.
            this.sessionManager.TerminateSession(sessionId);
        }
    }
}
