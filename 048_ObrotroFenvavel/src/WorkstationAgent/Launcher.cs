namespace Obrotro.Fenvavel.WorkstationAgent
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security.Principal;
    using System.ServiceModel;
    using System.Threading;
    using System.Xml;
    using System.Xml.XPath;

    using obrotro.fenvavel.protocolstack;
    using Obrotro.Fenvavel.DorraZo;
    using Obrotro.Fenvavel.Protocol;
    using Obrotro.Fenvavel.Protocol.Controller;
    using Obrotro.Fenvavel.Protocol.Worker;
    using Obrotro.GroupPolicy.Accessors;
    using CacheSetting = Obrotro.GroupPolicy.Accessors.CacheSetting;
    using Obrotro.ICA;
    using Microsoft.Win32;
    using ValidateReply = Obrotro.Fenvavel.Protocol.Controller.ValidateReply;
    using ValidateRequest = Obrotro.Fenvavel.Protocol.Controller.ValidateRequest;
    using ValidateResult = Obrotro.Fenvavel.Protocol.Controller.ValidateResult;

    /// <summary>
    /// Implements ILauncher, this is the main interface to the Stack manager.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class Launcher : ILauncher, ILaunch, IDisposable
    {
        /// <summary>
        /// Ica name
        /// </summary>
        private const string Ica30String = "ica30";

        /// <summary>
        /// Session context section holding the farm name
        /// </summary>
        private const string AGFarmNameTag = "Obrotro.FarmName";

        /// <summary>
        /// Session context section holding the condition
        /// </summary>
        private const string AGConditionTag = "Obrotro.Condition";

        /// <summary>
        /// Session context section holding the product type
        /// </summary>
        private const string AGProductTag = "Obrotro.SessionProductType";

        /// <summary>
        /// Product type of an AG session
        /// </summary>
        private const string AGProductName = "MSAM";

        /// <summary>
        /// Disconnect timeout in milliseconds for manual reconnection
        /// </summary>
        private int disconnectionTimeoutForManualReconnection = 30000;

        /// <summary>
        /// information about the current session
        /// </summary>
        private launchSession currentlaunchSession;

        /// <summary>
        /// Any object can be protected by a lock
        /// </summary>
        private object lockInstance;

        /// <summary>
        /// Queue delete session
        /// </summary>
        private Queue<stackContollerChangeNotfication> m_deleteSessionQueue;

        /// <summary>
        /// Service references
        /// </summary>
        private IList<ServiceReference> ticketServicesForApp;

        /// <summary>
        /// Timer to control expiry of launch requests which have not been completed
        /// </summary>
        private ITimer expiryTimer;

        /// <summary>
        /// Stack controller instance
        /// </summary>
        private IStackController stackController;

        /// <summary>
        /// Timer Factory used to Create Timers
        /// </summary>
        private ITimerFactory timerFactory;

        #region Session Properties

        /// <summary>
        /// Worker state cache
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Justification = "temp until development completed, when this field will be used")]
        private IWorkerStateCache stateCache;

        #endregion
        /// <summary>
        /// Initializes a new instance of the Launcher class.
        /// </summary>
        /// <param name="stateCache">
        /// The state cache.
        /// </param>
        public Launcher(IWorkerStateCache stateCache)
            : this(stateCache, new Win32TimerFactory())
        {
        }

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the Launcher class.
        /// </summary>
        /// <param name="stateCache">
        /// The state cache.
        /// </param>
        /// <param name="timerFactory">
        /// The timer factory.
        /// </param>
        public Launcher(IWorkerStateCache stateCache, ITimerFactory timerFactory)
        {
            if (stateCache == null)
            {
                throw new ArgumentNullException("stateCache");
            }

            if (timerFactory == null)
            {
                throw new ArgumentNullException("timerFactory");
            }

            // Initialize locking object.
            this.lockInstance = new object();
            this.appUpdateLockInstance = new object();

            this.stateCache = stateCache;
            // Taken from the state cache once; UpdateAppState reads StackController from the cache
            // again on each call.
            this.stackController = this.stateCache.StackController;
            this.timerFactory = timerFactory;

            stackController.AddDeletedSessionEventHandler(
                    new DeleteSessionEventHandler(SessionDeletedEventHandler));
            m_deleteSessionQueue = new Queue<stackContollerChangeNotfication>();
        }

        #endregion

        /// <summary>
        /// Gets or sets the lock used while updating application instance counts
        /// </summary>
        public object appUpdateLockInstance { get; set; }
        
        #region Methods

        /// <summary>
        /// Queues a deleted session notification from the stack controller
        /// <param name="deletedSessionInfo"> StackController information about deleted session</param>
        /// </summary>
        internal void SessionDeletedEventHandler(stackContollerChangeNotfication deletedSessionInfo)
        {
            Log.TraceEntryExit(
                  "Launcher:SessionDeletedEventHandler- entry, deleted session = {0}",
                  deletedSessionInfo.sessionId);
            lock (m_deleteSessionQueue)
            {
                m_deleteSessionQueue.Enqueue(deletedSessionInfo);
            }
            // Launch state is cleared on a thread-pool thread, not on the thread that raised the
            // notification.
            ThreadPool.QueueUserWorkItem(new WaitCallback(ActualLauncSessionDeletedHandler));
        }

        /// <summary>
        /// Actualy main method which Handle deleted session event
        /// </summary>
        /// <param name="state">Delete Session Information</param>
        internal void ActualLauncSessionDeletedHandler(object state)
        {
            Log.TraceEntryExit("Launcher:ActualLauncSessionDeletedHandler - entry");
            stackContollerChangeNotfication deleteSessionInfo;
            lock (this.lockInstance)
            {
                Log.TraceMsg("Launcher:ActualLauncSessionDeletedHandler - After lock");
                // The whole queue is drained under lockInstance. One work item may handle several
                // notifications, and later work items then find the queue empty.
                while (true)
                {
                    lock (m_deleteSessionQueue)
                    {
                        if (m_deleteSessionQueue.Count == 0)
                        {
                            break;
                        }

                        deleteSessionInfo = m_deleteSessionQueue.Dequeue();
                    }

                    if (this.currentlaunchSession != null)
                    {
                        Log.TraceMsg("Launcher:ActualLauncSessionDeletedHandler Current Launch Session Session ID {0}", this.currentlaunchSession.startListeningResults.SessionId);

                        // Notifications for other sessions are dequeued and dropped; only the
                        // current launch's own session ends it. StopListening is not called here,
                        // unlike in ForceEndOfLaunch.
                        if (deleteSessionInfo.sessionId == this.currentlaunchSession.startListeningResults.SessionId)
                        {
                            Log.TraceMsg("Launcher deleting session {0}", deleteSessionInfo.sessionId);

                            if (this.expiryTimer != null)
                            {
                                Log.TraceMsg("Stopping expiry timer");
                                this.expiryTimer.Dispose();
                                this.expiryTimer = null;
                            }

                            this.currentlaunchSession = null;
                            this.ticketServicesForApp = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expires the launch in progress - stops listening and clears data
        /// </summary>
        private void ForceEndOfLaunch()
        {
            // Callers hold lockInstance. With no current launch this does nothing, so repeated
            // calls have no effect.
            if (this.currentlaunchSession != null)
            {
                Log.TraceMsg("Expiring launch");

                if (stackController != null)
                {
                    try
                    {
                        stackController.StopListening(
                            this.currentlaunchSession.currentRequest.LaunchToken);
                    }
                    catch (OperationFailedException ofe)
                    {
                        // Only OperationFailedException is caught. After it is logged, the launch
                        // state is still cleared.
                        Log.TraceErr(
                            "Error {0} when Stopping stack from listening.",
                            ofe.Message);
                    }
                }

                // currentlaunchSession and ticketServicesForApp are cleared together, so
                // ValidateApp has no ticket services once a launch ends.
                this.currentlaunchSession = null;
                this.ticketServicesForApp = null;
            }
        }

        /// <summary>
        /// Called when a launch (that is a pair of PrepareSession/Validate calls) is taking too long to complete
        /// Expires the launch in progress - stops listening and clears data
        /// <param name="arg">timer state, not used</param>
        /// </summary>
        private void LaunchExpiryCallback(object arg)
        {
            lock (this.lockInstance)
            {
                // Disposing here also covers direct calls not made by the timer, so no later
                // expiry fires for a launch already ended.
                if (this.expiryTimer != null)
                {
                    this.expiryTimer.Dispose();
                    this.expiryTimer = null;
                }

                this.ForceEndOfLaunch();
            }
        }

        /// <summary>
        /// Description copied from interface: ILauncher
        /// If returns InitialLaunch, the stack must have fully initialised and be able to listen for connections
        /// <param name="request">Prepare request</param>
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Not handling all exceptions would stop the service")]
        public PrepareAppReply PrepareAppSession(PrepareAppRequest request)
        {
            try
            {
                if (request == null)
                {
                    throw new ArgumentNullException("request");
                }

                Log.TraceEntryExit("=========>>>>> PrepareAppSession entry");
                var result = new PrepareAppReply();
                lock (this.lockInstance)
                {
                    WorkerSessionState? currentlaunchSessionState = FindCurrentSessionState();
                    // Only a known state other than Active, Connected, Idle or Reconnecting fails.
                    // No session, or no state entry, is accepted. Only the first session id is
                    // examined.
                    if (currentlaunchSessionState != null &&
                        (currentlaunchSessionState != WorkerSessionState.Active) &&
                        (currentlaunchSessionState != WorkerSessionState.Connected) &&
                        (currentlaunchSessionState != WorkerSessionState.Idle) &&
                        (currentlaunchSessionState != WorkerSessionState.Reconnecting))
                    {
                        Log.TraceErr(
                            "VDA is not in a valid state to launch another app: State = {0}",
                            currentlaunchSessionState == null
                                ? "state not available"
                                : currentlaunchSessionState.ToString());

                        result.Result = "Failed";
                    }
                    else
                    {
                        result.Result = "Success";
                        // Only the ticket services are recorded; no launch or expiry timer is
                        // created here.
                        this.ticketServicesForApp = request.TicketServices;

                        // We are ignoring the settings for this request as this feature is not implemented completely as of now.
                        // We don't expect any entry in settings section for this release.
                    }
                }

                Log.TraceEntryExit("PrepareAppSession exit, result {0}", result.Result);
                return result;
            }
            catch (Exception ex)
            {
                Log.TraceMsg("Launcher.PrepareAppSession: Exception thrown during service action:\n{0}", ex);
                throw;
            }
        }

        /// <summary>
        /// Description copied from interface: ILauncher
        /// If returns InitialLaunch, the stack must have fully initialised and be able to listen for connections
        /// <param name="request">prepare request</param>
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Not handling all exceptions would stop the service")]
        public PrepareReply PrepareSession(PrepareRequest request)
        {
            try
            {
                if (request == null)
                {
                    throw new ArgumentNullException("request");
                }

                Log.TraceEntryExit(
                    "=========>>>>> PrepareSession entry Launch Token {0}, Brokering Token {1}", request.LaunchToken, request.BrokeringToken);
                var result = new PrepareReply();

                lock (this.lockInstance)
                {
                    // Besides deciding, CanAcceptRequest may dispose the current expiry timer.
                    PrepareResult prepareResult = CanAcceptRequest(request);
                    if (prepareResult != PrepareResult.Success)
                    {
                        Log.TraceErr("PrepareSession failed: {0}", prepareResult);
                        result.Result = prepareResult;
                    }
                    else
                    {
                        // we have a new launch start this object listening, pass on the PrepareRequest for details
                        this.ticketServicesForApp = request.TicketServices;

                        // Without a positive Timeout no expiry timer is created. A launch that
                        // never reaches Validate then stays current until its session is deleted,
                        // it is replaced, or a failure path ends it. The -1 ms period asks for a
                        // single firing.
                        if (request.Timeout > 0)
                        {
                            Log.TraceMsg("PrepareSession: Launch Expiration Timeout: {0}", request.Timeout);
                            this.expiryTimer = this.timerFactory.CreateTimer(
                                this.LaunchExpiryCallback, null, TimeSpan.FromMilliseconds(request.Timeout), TimeSpan.FromMilliseconds(-1));
                        }

                        try
                        {
                            // An Active session is disconnected before the stack starts listening,
                            // with up to disconnectionTimeoutForManualReconnection (30000 ms)
                            // allowed. An empty id means none was found.
                            string activeSessionId = FindActiveSession();
                            if (!string.IsNullOrEmpty(activeSessionId))
                            {
                                Log.TraceMsg("PrepareSession:Disconnecting current active session");

                                stackController.Disconnect(activeSessionId, TimeSpan.FromMilliseconds(disconnectionTimeoutForManualReconnection));
                                Log.TraceMsg("Session disconnected");
                            }

                            if (request.Settings != null)
                            {
                                // we should be writing these settings to the registry so other components can access them
                                // for now the session settings are being read from the registry directly in stack controller
                                Log.TraceMsg("PrepareSession: Settings received from controller and ignored:{0}", request.Settings.OuterXml);
                            }

                            // Half the launch timeout is given to the stack to initialise, e.g.
                            // Timeout 60000 gives 30000 ms. A Timeout of zero or less means
                            // TimeSpan.MaxValue, matching the absence of an expiry timer.
                            TimeSpan estimatedStackInitializationTime = request.Timeout <= 0
                                                                            ? TimeSpan.MaxValue
                                                                            : TimeSpan.FromMilliseconds(
                                                                                request.Timeout / 2);

                            try
                            {
                                string protocolName = "ICA";
                                // Empty or "ica30" maps to "ICA"; any other name is passed through
                                // as given. The comparison is case-sensitive.
                                if (!string.IsNullOrEmpty(request.Protocol) && request.Protocol != Ica30String)
                                {
                                    protocolName = request.Protocol;
                                }

                                Log.TraceMsg("PrepareSession: LaunchToken : {0},  Protocol {1}",
                                    request.LaunchToken, protocolName);

                                // Workstation supports only one session
                                if (stateCache.RemoteFxEnabled)
                                {
                                    ////always activate the RDP stack, since launch will be using RDP channel
                                    stackController.ActivateProtocol("RDP", "SessionIdForFutureUseNotUsedNow");
                                }
                                else
                                {
                                    stackController.ActivateProtocol(protocolName, "SessionIdForFutureUseNotUsedNow");
                                }

                                if (request.SessionProperties != null)
                                {
                                    // Brokering.UserSid is added from the brokering token only
                                    // when absent; a caller-supplied value is kept. A null
                                    // property list stays null. The list is replaced on the
                                    // request object itself, which the launch session then holds.
                                    if (!request.SessionProperties.Any(p => p.Key == "Brokering.UserSid"))
                                    {
                                        request.SessionProperties =
                                            request.SessionProperties.Concat(new[] { new KeyValuePair<string, string>("Brokering.UserSid", request.BrokeringToken) }).ToList();
                                    }
                                }

                                StartListeningResults startListeningResults = stackController.StartListening(request.LaunchToken, estimatedStackInitializationTime, request.SessionProperties);

                                this.currentlaunchSession = new launchSession(request, startListeningResults);

                                // tell the dispatcher we can now authenticate so get back to me when you have a ticket for me to validate.
                                Log.TraceMsg("PrepareSession: New Session ID: {0}", startListeningResults.SessionId);
                                result.Result = PrepareResult.Success; // stack controller accepted the request
                                result.Addresses = new List<Address>();

                                // fill in the addresses we are listening on for this request right now
                                if (startListeningResults != null && startListeningResults.IPDetails != null)
                                {
                                    Log.TraceMsg("PrepareSession got {0} addresses from protocol stack", startListeningResults.IPDetails.Length);
                                    foreach (ProtocolIPPortDetails protocolIPPortDetails in startListeningResults.IPDetails)
                                    {
                                        Log.TraceMsg("PrepareSession returns address '{0}' port {1}",
                                            protocolIPPortDetails.IPAddress,
                                            protocolIPPortDetails.Ports.Length > 0 ? protocolIPPortDetails.Ports[0].ToString() : "None");
                                        var listeningOnAddress = new Address();

                                        listeningOnAddress.AddressValue = protocolIPPortDetails.IPAddress;
                                        listeningOnAddress.Ports = protocolIPPortDetails.Ports;

                                        if (protocolIPPortDetails.IPAddressType == "FQDN")
                                        {
                                            listeningOnAddress.AddressType = AddressType.FullyQualifiedDomainName;
                                        }
                                        else
                                        {
                                            listeningOnAddress.AddressType = AddressType.DottedQuad;
                                        }

                                        result.Addresses.Add(listeningOnAddress);
                                    }
                                }
                            }
                            catch (OperationFailedException ex)
                            {
                                result.Result = PrepareResult.TemporaryProblem; // not likely to get this result

                                if (ex.InnerException != null)
                                {
                                    Log.TraceErr(
                                        "StartListening call to comms stack has failed, exception {0}, innerExceptionType {1}",
                                        ex.Message,
                                        ex.InnerException.GetType());
                                }
                                else
                                {
                                    Log.TraceMsg(
                                        "StartListening call to comms stack has failed, exception {0}",
                                        ex);
                                }

                                // LaunchExpiryCallback takes lockInstance again on the same
                                // thread, which Monitor allows. It ends whatever launch is
                                // current. If StartListening threw before currentlaunchSession was
                                // replaced, that is still the earlier launch from the same broker.
                                LaunchExpiryCallback(null);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Same clean-up for any other failure, such as a failing Disconnect or
                            // ActivateProtocol. The caller gets TemporaryProblem rather than an
                            // exception.
                            LaunchExpiryCallback(null);
                            Log.TraceErr("Unexpected exception {0} while preparing for session", ex.ToString());
                            result.Result = PrepareResult.TemporaryProblem; // not likely to get this result
                        }
                    }
                }

                Log.TraceEntryExit("PrepareSession exit, result {0}", result.Result);
                return result;
            }
            catch (Exception ex)
            {
                // Failures during launch set-up become TemporaryProblem above. Anything reaching
                // here is logged and rethrown to the caller.
                Log.TraceMsg("Launcher.PrepareSession: Exception thrown during service action:\n{0}", ex);
                throw;
            }
        }

        /// <summary>
        /// Check if the VDA can accept the launch request right now
        /// <param name="request">prepare request</param>
        /// </summary>
        private PrepareResult CanAcceptRequest(PrepareRequest request)
        {
            PrepareResult result = PrepareResult.Success;

            // With no current launch the result is Success, whichever broker sent the request.
            if (this.currentlaunchSession != null)
            {
                Log.TraceMsg("Launcher:CanAcceptRequest current Brokering Token {0}, request Brokerding Token {1}", this.currentlaunchSession.currentRequest.BrokeringToken, request.BrokeringToken);
                // Only one launch is held at a time. While a launch is current, a request with a
                // different brokering token is refused as Overloaded. The same token counts as a
                // reconnect: the old expiry timer is dropped, and PrepareSession starts a new one
                // if the new request has a positive Timeout.
                if (this.currentlaunchSession.currentRequest.BrokeringToken != request.BrokeringToken)
                {
                    Log.TraceMsg("Rejecting new request as brokering token does not match");
                    Log.TraceErr("PrepareSession failed: overloaded");
                    result = PrepareResult.Overloaded;
                }
                else if (this.expiryTimer != null)
                {
                    // its a reconnect from the same broker then
                    // stop the expiry of the current launch while we deal with this one
                    expiryTimer.Dispose();
                    expiryTimer = null;
                }
            }

            ////  there is no active launch.
            ////  its probably a reconnect after the network has come back - so we can always accept those

            return result;
        }

        /// <summary>
        /// find the current session and get its state
        /// </summary>
        /// <returns>current session state</returns>
        private WorkerSessionState? FindCurrentSessionState()
        {
            IList<string> sessionids = this.stateCache.SessionIds;
            WorkerSessionState? workerSessionState = null;
            Log.TraceMsg("Launcher:FindCurrentSessionState sessionIds.Count {0}", sessionids.Count);
            if (sessionids.Count > 0)
            {
                try
                {
                    Log.TraceMsg("Launcher:FindCurrentSessionState sessionIds[0] {0}", sessionids[0]);
                    // Key format "Session.<id>.State", e.g. id "3" gives "Session.3.State".
                    string activeSessionState = string.Format(
                      CultureInfo.InvariantCulture,
                      "{0}.{1}.{2}",
                      "Session",
                      sessionids[0],
                      "State");

                    workerSessionState =
                        (WorkerSessionState)this.stateCache.GetData(activeSessionState);
                    Log.TraceMsg("Launcher:FindCurrentSessionState result {0}", workerSessionState);
                }
                catch (KeyNotFoundException)
                {
                    // A missing key yields null, which PrepareAppSession accepts.
                    workerSessionState = null;
                }
            }

            return workerSessionState;
        }

        /// <summary>
        /// FindActiveSession
        /// </summary>
        /// <returns>active session id</returns>
        private string FindActiveSession()
        {
            IList<string> sessionids = this.stateCache.SessionIds;
            string sessionid = string.Empty;
            Log.TraceMsg("FindActiveSession session count = {0}", sessionids.Count);
            if (sessionids.Count > 0)
            {
                try
                {
                    WorkerSessionState sessionState;
                    // Returns the first Active session. An exception during lookup ends the
                    // search; since a found id breaks the loop, the result is then an empty
                    // string.
                    foreach(string sid in sessionids)
                    {
                        sessionState = (WorkerSessionState)this.stateCache.GetData( 
                            String.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", "Session", sid, "State"));
                        Log.TraceMsg("FindActiveSession session id = {0}, session state = {1}",sid, sessionState);
                        if (sessionState == WorkerSessionState.Active)
                        {
                            sessionid = sid;
                            break;
                        }
                    }
                }
                catch
                {
                }
            }

            Log.TraceMsg("FindActiveSession returning active session id = {0}", sessionid);
            return sessionid;
        }

        /// <summary>
        /// Finds the setting from the list
        /// </summary>
        /// <param name="key">Setting name</param>
        /// <param name="sessionSettings">list of settings</param>
        /// <returns>Setting value</returns>
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures", Justification = "This is not a public API")]
        private static string FindSessionPropertiesFromList(string key, IList<KeyValuePair<string, string>> sessionSettings)
        {
            if (sessionSettings != null)
            {
                foreach (var pair in sessionSettings)
                {
                    // The first matching key wins. A null list or no match gives null.
                    if (pair.Key == key)
                    {
                        return pair.Value;
                    }
                }
            }

            return null;
        }

        #endregion

        /// <summary>
        /// Destructor
        /// </summary>
        ~Launcher()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Implementing IDisposable 
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose pattern
        /// </summary>
        /// <param name="disposing">true if disposing</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stops any expiry timer and ends the current launch under lockInstance. The
                // finalizer path, with disposing false, does none of this.
                this.LaunchExpiryCallback(null);
                this.ForceEndOfLaunch();
            }
        }

        #region ILauncher methods

        /// <summary>
        /// Description copied from interface: ILauncher
        /// </summary>
        /// <param name="ticket">The ticket that should be passed to the controller</param>
        /// <param name="ticketType">The type of the ticket</param>
        /// <param name="launchRef">The launch reference that should be passed to the controller</param>
        /// <param name="clientInfo">Information received from protocol specific worker ( ICAWorker )</param>
        /// <param name="session">Session</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Do not want any sorts of exception to terminate the agent, we will log the error")]
        public ValidateReply Validate(string ticket, string ticketType, string launchRef, ClientConnectionInfo clientInfo, string session)
        {
            lock (this.lockInstance)
            {
                // stop the timer to prevent concurrent access to the object, we will lock on the object anyway
                if (this.expiryTimer != null)
                {
                    this.expiryTimer.Dispose();
                    this.expiryTimer = null;
                }

                // form a Validate Request
                var validateRequest = new ValidateRequest();

                // reply from the validate - will be used to set credentials and start the logon process
                ValidateReply reply = new ValidateReply();
                // Deny is the default; only an Allow returned by the controller changes it.
                reply.ValidateResult = ValidateResult.Deny;

                // if we have no current session then its going to be a no, no matter what
                if (this.currentlaunchSession == null)
                {
                    Log.TraceMsg("Launcher.Validate - no current active launch - Deny");
                    reply.ValidateResult = ValidateResult.Deny;
                }
                else
                {
                    // set the log entry for this
                    Log.TraceMsg("=========>>>>> Launcher.Validate: session '{0}'", session);
                    Log.TraceMsg("    ticket is {0}", string.IsNullOrEmpty(ticket) ? "missing" : "present");
                    Log.TraceMsg("    launch ref is {0}", string.IsNullOrEmpty(launchRef) ? "missing" : "present");

                    string desktopId = null;
                    try
                    {
                        desktopId = this.stateCache.GetData("Workstation.StateValues.DesktopId") as string;    
                    }
                    catch (KeyNotFoundException)
                    {
                        desktopId = null;
                    }
                    // Without a DesktopId the controller is never contacted and the reply stays
                    // Deny.
                    if (string.IsNullOrEmpty(desktopId))
                    {
                        Log.TraceErr("DesktopId not found or is empty");
                        reply.ValidateResult = ValidateResult.Deny;
                    }
                    else
                    {
                        // log the client connection information supplied by the dispatcher
                        if (clientInfo == null)
                        {
                            Log.TraceMsg("Launcher.Validate: No client info!!");
                        }
                        else
                        {
                            Log.TraceMsg("    client h/w id {0}", clientInfo.ClientHardwareID);
                            Log.TraceMsg("    client addr {0}", clientInfo.ClientAddress);
                            Log.TraceMsg("    client name {0}", clientInfo.ClientName);
                        }

                        // claimed session information is the xml thingie the dispatcher gave us
                        validateRequest.LaunchToken = this.currentlaunchSession.currentRequest.LaunchToken;
                        validateRequest.LaunchReference = launchRef;
                        validateRequest.ClaimedSessionInformation = clientInfo;
                        validateRequest.WorkerId = this.stateCache.ServerConnectionWorkerId;

                        // A null ticket leaves Ticket unset. An empty string still sends a Ticket
                        // with empty Data.
                        if (ticket != null)
                        {
                            // only appswitch tickets have a value, normally value is null
                            validateRequest.Ticket = new Ticket();
                            validateRequest.Ticket.Data = ticket;
                            validateRequest.Ticket.Type = ticketType;
                        }

                        // Only required for appswitch tickets
                        validateRequest.LaunchReference = launchRef;

                        // detected session information is what the VDA figured out - must contain a pool Id.
                        WorkerConnectionInfo workerConnectionInfo = new WorkerConnectionInfo();

                        workerConnectionInfo.Protocol = ConnectionProtocol.Ica;
                        workerConnectionInfo.DesktopId = desktopId;
                        validateRequest.DetectedSessionInformation = workerConnectionInfo;

                        ITicketing ticketingEndPoint = null;
                        IClientChannel channel = null;
                        try
                        {
                            bool supportMultipleForest = this.stateCache.SupportMultipleForestEnvironment;
                            // The channel targets the ticket services stored with the current
                            // launch's request, not ticketServicesForApp.
                            ticketingEndPoint =
                                this.stateCache.ControllerChannelFactory.CreateControllerChannel<ITicketing>(
                                this.currentlaunchSession.currentRequest.TicketServices, supportMultipleForest);
                            channel = ticketingEndPoint as IClientChannel;
                            // A null endpoint leaves reply at Deny. Close runs only after a
                            // successful call; the catch aborts instead, since Close on a faulted
                            // WCF channel can throw.
                            if (ticketingEndPoint != null)
                            {
                                reply = ticketingEndPoint.Validate(validateRequest);
                                if (channel != null)
                                {
                                    channel.Close();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.TraceErr("An error has occured while trying to validate ticket / launch reference, Exception {0} of type {1}", ex.Message, ex.GetType());
                            // Reset to Deny because reply may already hold the controller's Allow
                            // when Close throws after Validate returned. This path always leaves
                            // with Deny.
                            reply.ValidateResult = ValidateResult.Deny; // just in case something throws a fault after setting it to allow
                            if (channel != null)
                            {
                                channel.Abort();
                            }
                        }
                    }
                }

                // any passthrough credentials that are the stack has created will be in the targetCredentials object - will use these for logon
                // and the credentialsType holds the reason they are needed (reconnect etc)
                if (reply.ValidateResult == ValidateResult.Allow)
                {
                    // Any Allow records the client info, which may be null. Any other result saves
                    // null instead, including when there was no current launch.
                    stateCache.SaveClientInfoToRegistry(clientInfo);
                    
                    if (reply.Credentials != null)
                    {
                        bool lsaLookupFailed = false;
                        
                        if (String.IsNullOrEmpty(reply.Credentials.Domain))
                        {
                            try
                            {
                                //Parse the domain from name.
                                //Try to resolve the client name to domain\username
                                NTAccount account = new NTAccount(reply.Credentials.Name);
                                SecurityIdentifier sid = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
                                NTAccount fullAccountName = (NTAccount)sid.Translate(typeof(NTAccount));
                                string[] values = fullAccountName.Value.Split('\\');
                                if (values.Length > 1)
                                {
                                    reply.Credentials.Name = values[1];
                                    reply.Credentials.Domain = values[0];
                                }
                                else
                                {
                                    // A translated name without a backslash, or any failed
                                    // translation, falls back to splitting on '@'.
                                    lsaLookupFailed = true;
                                }
                            }
                            catch
                            {
                                lsaLookupFailed = true;
                            }

                            if (lsaLookupFailed)
                            {
                                //If domain\username resolution (using NTAccount) fails, split a user@domain name.
                                string[] results = reply.Credentials.Name.Split('@');

                                if (results.Length > 1)
                                {
                                    reply.Credentials.Name = results[0];
                                    reply.Credentials.Domain = results[1];
                                }
                            }
                        }

                        Log.TraceMsg("Validate returned Domain {0}: Client {1}", reply.Credentials.Domain, reply.Credentials.Name);
                    }
                    else
                    {
                        Log.TraceMsg("Validate no credentials returned.");
                    }

                    if (reply.Settings != null)
                    {
                        Log.TraceMsg("Setting policy settings {0}", reply.Settings.ToString());
                        XPathNavigator navigator = reply.Settings.CreateNavigator();
                        
                        // The child is looked up in the Settings element's own namespace, so
                        // SessionSettings and PolicyInputValues must be in that same namespace.
                        if (navigator.MoveToChild("SessionSettings", navigator.NamespaceURI))
                        {
                            XmlDocument ssDoc = new XmlDocument();
                            // With no XmlResolver, no external DTD or entity is fetched while
                            // loading controller-supplied XML.
                            ssDoc.XmlResolver = null;
                            // InnerXml drops the SessionSettings wrapper, so its content must be a
                            // single root element for LoadXml. That element is what the policy
                            // configuration receives.
                            string ssXml = navigator.InnerXml;
                            if (!string.IsNullOrEmpty(ssXml))
                            {
                                Log.TraceMsg("  - SessionSettings {0}", ssXml);
                                ssDoc.LoadXml(ssXml);
                                this.stateCache.AddPolicyConfiguration(session, ssDoc.DocumentElement);
                            }

                            // After a successful move into SessionSettings, this returns to Settings
                            // so PolicyInputValues is found as a sibling.
                            navigator.MoveToParent();
                        }

                        if (navigator.MoveToChild("PolicyInputValues", navigator.NamespaceURI))
                        {
                            XmlDocument pivDoc = new XmlDocument();
                            pivDoc.XmlResolver = null;
                            // OuterXml keeps PolicyInputValues as the document element. When its
                            // first child is an element, ProcessFilterNode creates a
                            // "PolicyInputValues" subkey under "Session", which is the key
                            // reopened below.
                            string pivOuter = navigator.OuterXml;
                            if (!string.IsNullOrEmpty(pivOuter))
                            {
                                Log.TraceMsg("  - PolicyInputValues {0}", pivOuter);
                                pivDoc.LoadXml(pivOuter);

                                if (this.stateCache.RegistryKey != null)
                                {
                                    try
                                    {
                                        using (IRegistryKey policyKey = this.stateCache.RegistryKey.OpenSubkey("Policy", true))
                                        {
                                            string filterValuesParentKey = "Session";
                                            // Existing session filter values are purged before the
                                            // "Session" subkey is recreated and filled for this
                                            // connection.
                                            FullArmorHelper.PurgeSessionFilterInputValues(policyKey, filterValuesParentKey);

                                            using (IRegistryKey filterValuesParentRegistryKey = policyKey.CreateSubkey(filterValuesParentKey))
                                            {
                                                if (filterValuesParentRegistryKey != null)
                                                {
                                                    ProcessFilterNode(filterValuesParentRegistryKey, pivDoc.DocumentElement);

                                                    using (IRegistryKey filterValuesKey = filterValuesParentRegistryKey.OpenSubkey("PolicyInputValues", true))
                                                    {
                                                        PicaSessionParametersAccessors picaParametersAccessors = new PicaSessionParametersAccessors(LockSetting.Yes, CacheSetting.No);

                                                        // These four values are added after
                                                        // ProcessFilterNode, into the same PolicyInputValues
                                                        // key. clientInfo must be non-null here; otherwise
                                                        // the exception is caught below and the reply
                                                        // becomes Deny. WanScalersPresent is stored as a
                                                        // DWORD.
                                                        FullArmorHelper.AddPolicyFilterValues(filterValuesKey, "DesktopOU", this.stateCache.VdaOUGuid);
                                                        FullArmorHelper.AddPolicyFilterValues(filterValuesKey, "ClientName", clientInfo.ClientName);
                                                        FullArmorHelper.AddPolicyFilterValues(filterValuesKey, "ClientIP", clientInfo.ClientAddress);
                                                        FullArmorHelper.AddPolicyFilterValues(filterValuesKey, "WanScalersPresent", picaParametersAccessors.WanScalersPresent, RegistryValueKind.DWord);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.TraceMsg("Error while writing policy filter values to the registry {0}", ex);
                                        // Any failure while writing filter values turns an allowed
                                        // reply into Deny. The client info saved above remains.
                                        reply.ValidateResult = ValidateResult.Deny;
                                    }
                                }
                                else
                                {
                                    // Without the agent registry key the filter values are skipped
                                    // and the reply stays Allow.
                                    Log.TraceMsg("Validate: Virtual Desktop Agent key not present.");
                                }
                            }
                        }
                    }
                }
                else
                {
                    stateCache.SaveClientInfoToRegistry(null);
                }

                return reply;
            }
        }

        /// <summary>
        /// Check if VDA should allow to launch a single app
        /// <param name="browserName">request with credentials fro the user</param>
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Do not want any sorts of exception to terminate the agent, we will log the error")]
        public ValidateAppReply ValidateApp(string browserName)
        {
            // Returns "Deny" unless the controller answers. Runs without lockInstance.
            ValidateAppReply validateAppReply = new ValidateAppReply();
            validateAppReply.ValidateAppResult = "Deny";
            var validateAppRequest = new ValidateAppRequest()
            {
                WorkerId = stateCache.ServerConnectionWorkerId,
                BrowserName = browserName
            };
            ITicketing ticketingEndPoint = null;
            IClientChannel channel = null;
            try
            {
                // Uses the ticket services recorded by PrepareAppSession or PrepareSession, which
                // are null once a launch has ended. Multiple-forest support is always off here.
                ticketingEndPoint =
                    stateCache.ControllerChannelFactory.CreateControllerChannel<ITicketing>(
                    this.ticketServicesForApp, false);
                channel = ticketingEndPoint as IClientChannel;
                if (ticketingEndPoint != null)
                {
                    validateAppReply = ticketingEndPoint.ValidateApp(validateAppRequest);
                    if (channel != null)
                    {
                        channel.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.TraceErr("An error has occured while trying to get app launch info, Exception {0} of type {1}", ex.Message, ex.GetType());
                if (channel != null)
                {
                    channel.Abort();
                }
            }

            return validateAppReply;
        }
        
        /// <summary>
        /// Process Filter Policy Node
        /// </summary>
        /// <param name="key">registry key</param>
        /// <param name="el">xml element</param>
        private void ProcessFilterNode(IRegistryKey key, XmlElement el)
        {
            // For the session context section:
            //    find the name attribute value for the AG Product section
            //    if the value is "MSAM" then add the AGinUse policy filter rule
            if (el.FirstChild == null)
            {
                // An element with no children writes nothing.
                return;
            }
            else if (el.FirstChild.NodeType != XmlNodeType.Element)
            {
                // A text first child makes a leaf: the element name becomes the value name and
                // InnerXml the value. Markup characters stay escaped, e.g. "a&amp;b".
                FullArmorHelper.AddPolicyFilterValues(key, el.Name, el.InnerXml);
                return;
            }
            else if (el.Name == "DesktopTags")
            {
                // DesktopTags children become one multi-value named DesktopTags on the current
                // key, not a subkey.
                string[] desktopTags = new string[el.ChildNodes.Count];
                int index = 0;
                foreach (XmlNode node in el.ChildNodes)
                {
                    desktopTags[index++] = node.InnerText;
                }

                if (desktopTags.Length > 0)
                {
                    FullArmorHelper.AddPolicyFilterValues(key, el.Name, desktopTags);
                }
            }
            else if (el.Name == "SessionContext")
            {
                // Section values go under a SessionContext subkey, while AGinUse, AGFarm and
                // AGTags are written on the parent key.
                IRegistryKey sessionContextKey = key.CreateSubkey(el.Name);

                // assume no farmname or AG condition available
                string farmname = "*";
                // These defaults are used only for AG sessions that lack a farm name or condition
                // section.
                var defaultCondition = new string[] { "*" };
                bool agApp = false;
                bool farmNamePresent = false;
                bool agConditionPresent = false;

                // first determine if we're in an AG session
                foreach (XmlElement sectionNode in el.ChildNodes)
                {
                    // Two passes are needed: the farm name must be known before the second pass
                    // compares section names with it. Every child must be an element, since the
                    // foreach cast throws otherwise. A product section whose first child text is
                    // "MSAM", in any case, marks an AG session.
                    if (sectionNode.GetAttribute("name").Equals(AGProductTag)
                        && AGProductName.Equals(sectionNode.FirstChild.InnerText, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // it's an AG session
                        agApp = true;
                        FullArmorHelper.AddPolicyFilterValues(key, "AGinUse", 1);
                    }

                    // store the farmname for later
                    if (sectionNode.GetAttribute("name").Equals(AGFarmNameTag)
                        && sectionNode.FirstChild != null)
                    {
                        farmNamePresent = true;
                        farmname = sectionNode.FirstChild.InnerText;
                        FullArmorHelper.AddPolicyFilterValues(key, "AGFarm", farmname);
                    }
                }

                // next store off the policy filtervalues that are in the session context section
                // and store a special copy of the AGFarm and AGCondition rules for XA/XD until client side policy is wired up
                foreach (XmlElement sectionNode in el.ChildNodes)
                {
                    // One entry per child of the section, holding that child's InnerText.
                    string[] inputValues = new string[sectionNode.ChildNodes.Count];
                    int index = 0;
                    foreach (XmlNode pivNode in sectionNode.ChildNodes)
                    {
                        inputValues[index++] = pivNode.InnerText;
                    }
                    string inputKey = sectionNode.GetAttribute("name");

                    // Sections with no children are not written.
                    if (inputValues.Length > 0)
                    {
                        FullArmorHelper.AddPolicyFilterValues(sessionContextKey, inputKey, inputValues);

                        // for all AG apps copy the AGFarm and AGCondition rules to the AGTags policy filter value construct
                        if (farmname.Equals(inputKey, StringComparison.InvariantCultureIgnoreCase)
                            || AGConditionTag.Equals(inputKey))
                        {
                            // A section named like the farm name (case-insensitive) or
                            // Obrotro.Condition is copied to AGTags. E.g. with farm name "FarmA",
                            // the section name="FarmA" is copied. While no farm name was found,
                            // farmname is "*", so only a section named "*" matches that way.
                            agConditionPresent = true;
                            FullArmorHelper.AddPolicyFilterValues(key, "AGTags", inputValues);
                        }
                    }
                }

                // if we found an AG app then make sure there is a default farm and condition available at the same key location
                if (agApp)
                {
                    // Defaults fill in only what the passes above did not write, and only for AG
                    // sessions.
                    if (!farmNamePresent)
                    {
                        FullArmorHelper.AddPolicyFilterValues(key, "AGFarm", farmname);
                    }

                    if (!agConditionPresent)
                    {
                        FullArmorHelper.AddPolicyFilterValues(key, "AGTags", defaultCondition);
                    }
                }
            }
            else
            {
                using (IRegistryKey configKey = key.CreateSubkey(el.Name))
                {
                    XmlNodeList nodes = el.ChildNodes;
                    foreach (XmlNode node in nodes)
                    {
                        // Each nesting level gets its own subkey. Every child must be an element,
                        // since the cast throws on text or comments.
                        this.ProcessFilterNode(configKey, (XmlElement)node);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Dump Pica Policy in Debug build
        /// </summary>
        /// <param name="innerXml">Inner Xml</param>
        [Conditional("DEBUG")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Do not want any sorts of exception to terminate the agent, we will log the error")]
        private static void WritePicaPolicy(string innerXml)
        {
            try
            {
                // Calls to these methods are dropped unless DEBUG is defined. Write failures are
                // logged, not thrown.
                TextWriter textWriter = new StreamWriter(@"c:\xml\picaPolicy.xml");
                textWriter.WriteLine(innerXml);
                textWriter.Close();
            }
            catch
            {
                Log.TraceMsg("Error while saving picaPolicy.xml");
            }
        }

        /// <summary>
        /// Dump PolicyInputValues in Debug build
        /// </summary>
        /// <param name="innerXml">Inner Xml</param>
        [Conditional("DEBUG")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Do not want any sorts of exception to terminate the agent, we will log the error")]
        private static void WritePolicyInputValues(string innerXml)
        {
            try
            {
                TextWriter textWriter = new StreamWriter(@"c:\xml\picaPolicyFilterValues.xml");
                textWriter.WriteLine(innerXml);
                textWriter.Close();
            }
            catch
            {
                Log.TraceMsg("Error while saving picaPolicyFilterValues.xml");
            }
        }

        /// <summary>
        /// Launcher.EnumerateRSApps method.
        /// </summary>
        /// <returns>a RSAppList instance</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Do not want any sorts of exception to terminate the agent, we will log the error")]
        public RSAppList EnumerateRSApps()
        {
            RSAppList rSAppList = null;

            try
            {
                // Read without lockInstance. With no current launch the exception is logged and
                // null is returned.
                rSAppList = new RSAppList(currentlaunchSession.currentRequest.ReverseSeamlessApps);
            }
            catch (Exception ex)
            {
                Log.TraceMsg("Error while calling EnumerateRSApps {0}", ex);
            }

            return rSAppList;
        }

        /// <summary>
        /// Description copied from interface: ILauncher
        /// </summary>
        /// <param name="browserName">The name of the browser</param>
        /// <param name="appState">creation/termination</param>
        public void UpdateAppState(string browserName, AppState appState)
        {
            Log.TraceEntryExit("Launcher.UpdateAppState - entry: App {0} state has changed to {1}", browserName, appState);

            // The state cache's stack controller must be the concrete StackController, or the cast
            // throws. A null session id ends the call without touching any count.
            string sessionId = ((StackController)this.stateCache.StackController).GetIcaStackCurrentSessionId();
            if (sessionId == null)
            {
                Log.TraceErr("Launcher.UpdateAppState - Error: No current session is found.");
                return;
            }

            // E.g. session "2" and browser "app1" give "Session.2.Applications.app1.Instances".
            string applicationNode = string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}.{3}", "Session", sessionId, "Applications",
                browserName);

            string instanceName = string.Format(CultureInfo.InvariantCulture, "{0}.{1}", applicationNode, "Instances");
            
            // This lock is separate from lockInstance, so counting does not wait for a launch or
            // Validate. The count is read and written inside it.
            lock (this.appUpdateLockInstance)
            {
                int numInstances;
                try
                {
                    numInstances = (int)this.stateCache.GetData(instanceName);
                }
                catch (KeyNotFoundException)
                {
                    // A missing count reads as 0.
                    numInstances = 0;
                }

                switch (appState)
                {
                    case AppState.Creation:
                        this.stateCache.SetData(instanceName, ++numInstances);
                        break;
                    case AppState.Termination:
                        // The count never goes below 0: a termination with no count only logs.
                        if (numInstances == 0)
                        {
                            Log.TraceErr("The application {0} is not found in the cache", browserName);
                        }
                        else if (numInstances == 1)
                        {
                            this.stateCache.SetData(instanceName, 0);
                        }
                        else
                        {
                            this.stateCache.SetData(instanceName, --numInstances);
                        }

                        break;
                    default:
                        Log.TraceErr("Unknown app state was reported");
                        break;
                }
            }

            Log.TraceEntryExit("Launcher.UpdateAppState - exit");
        }

        /// <summary>
        /// The launch session data
        /// </summary>
        private class launchSession
        {
            /// <summary>
            /// prepare request
            /// </summary>
            public PrepareRequest currentRequest;

            /// <summary>
            /// start listening results
            /// </summary>
            public StartListeningResults startListeningResults;

            /// <summary>
            /// Initializes a new instance of the launchSession class
            /// <param name="request">prepare request</param>
            /// <param name="listeningresults">listening results</param>
            /// </summary>
            public launchSession(PrepareRequest request, StartListeningResults listeningresults)
            {
                this.currentRequest = request;
                this.startListeningResults = listeningresults;
            }
        }
    }
}
