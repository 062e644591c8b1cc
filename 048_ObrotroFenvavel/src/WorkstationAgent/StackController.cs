using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;
using Obrotro.Fenvavel.ADSupport;
using Obrotro.Fenvavel.FenvavelController.DynamicDataStore;
using Obrotro.Fenvavel.DorraZo;
using Obrotro.Fenvavel.Protocol;
using Obrotro.Fenvavel.Protocol.Controller;
using Obrotro.Fenvavel.Protocol.Worker;
using obrotro.fenvavel.protocolstack;
using Obrotro.Fenvavel.StackManager;
using System.Globalization;
using System.ServiceProcess;
using System.IO;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;
using System.Xml.XPath;
using Obrotro.GroupPolicy.Accessors;
using CacheSetting = Obrotro.GroupPolicy.Accessors.CacheSetting;
using Obrotro.ICA;

namespace Obrotro.Fenvavel.WorkstationAgent
{
    /// <summary>
    /// Manages the VDA policy and security stacks
    ///
    /// Creates and destroys sessions on the VirtualDesktopAgent in turn creating/destroying the respective
    /// sessions in the protocol stack and keeps the two sessions in sync
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Reentrant)]
    public class StackController : IStackController, IStackManager, IDisposable
    {
        /// <summary>
        /// This is in milliseconds, as WaitOne expects.
        /// </summary>
        private const int FailedAnnoyanceMessageRetryInterval = 5000; // milli seconds
        private const string UnknownStackName = "UNKNOWN";
        private const string DesktopSessionRequestType = "DesktopSession";
        private const string AppSessionRequestType = "AppSession";

        // cache is not owned by this class, do not Dispose as unexpected side effects (Micosoft StyleCop C#)
        private IWorkerStateCache m_cache;
        // Sessions are owned by the class and will be disposed on Dispose here and when a session is deleted (Micosoft StyleCop C#)
        private Dictionary<string, WorkerSession> m_sessions;
        // Assigned by caller (so not disposed here)
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures")]
        private IList<KeyValuePair<string, string>> m_prepareBrokeredSessionData;

        private Thread m_annoyanceThread;
        // m_annoyanceProfile is Disposed of (if not null) by m_annoyanceThread in its ThreadBody method (Micosoft StyleCop C#)
        private AnnoyanceProfile m_annoyanceProfile;
        // m_annoyanceThreadEvent is Disposed of in StackController.Dispose (Micosoft StyleCop C#)
        private AutoResetEvent m_annoyanceThreadEvent;
        private object m_annoyanceLock;
        /// <summary>
        /// "0" never equals a generated id, which always has the "0:ticks" form. The first
        /// UserChanged or SessionStateChanged therefore always creates a session.
        /// </summary>
        private string m_currentSessionId = "0";
        private ITimerFactory m_timerFactory;
        private int m_protocolLoadCount;
        private List<string> m_validSessionMonitoringKeys;
        private ProtocolStackMember m_activeProtocolStack;

        // Owned by StackController (and Disposed in StackController.Dispose) (Micosoft StyleCop C#)
        protected PorticaStackController m_porticaStackController;

        private Dictionary<string, ProtocolStackMember> m_protocolStacks;

        protected bool m_IcaLoaded;
        private bool m_RdpLoaded;
        private bool m_InHighAvailabilityMode;
        private event DeleteSessionEventHandler m_RemoveSessionEvent;

        /// <summary>
        /// Creates the Single Instance of the StackController (Singleton Pattern)
        /// </summary>
        /// <param name="cache">reference to current worker cache</param>
        public StackController(IWorkerStateCache cache) : this(cache, new Win32TimerFactory())
        {
        }

        /// <summary>
        /// Creates the Single Instance of the StackController (Singleton Pattern)
        /// Test method: Unit test uses a frozen time injected as the timer factory
        /// </summary>
        /// <param name="cache">reference to current worker cache</param>
        /// <param name="timerFactory">factory for creating ITimer instances implemented by Win32 or frozen time</param>
        internal StackController(IWorkerStateCache cache, ITimerFactory timerFactory)
        {
            Log.TraceEntryExit("StackController constructor - entry: stack ");

            m_cache = cache;
            m_sessions = new Dictionary<string, WorkerSession>();            
            m_timerFactory = timerFactory;

            m_protocolStacks = new Dictionary<string, ProtocolStackMember>();

            m_annoyanceLock = new object();
            m_annoyanceThreadEvent = new AutoResetEvent(false);
            m_IcaLoaded = false;
            m_RdpLoaded = false;
            m_InHighAvailabilityMode = false;

            // Only these keys are published per active session. Any listed key the stack omits is
            // written as empty.
            m_validSessionMonitoringKeys = new List<string>();
            m_validSessionMonitoringKeys.Add("Client.Address");
            m_validSessionMonitoringKeys.Add("Client.Name");
            m_validSessionMonitoringKeys.Add("Client.HardwareId");
            m_validSessionMonitoringKeys.Add("Connection.EncryptionLevel");
            m_validSessionMonitoringKeys.Add("Display.HorizontalResolution");
            m_validSessionMonitoringKeys.Add("Display.VerticalResolution");
            m_validSessionMonitoringKeys.Add("Client.Version");
            m_validSessionMonitoringKeys.Add("Client.ClientBuildNumber");
        }

        #region IStackManager Members

        /// <summary>
        /// Injection interface for a protocol to load any additional protocol (based on config or discovery)
        /// </summary>
        public void Initialize()
        {
            LoadProtocols();
        }

        public void Uninitialize()
        {
            UnloadProtocols();
        }

        public ServiceAuthorizationManager CreateAuthorizationManager()
        {
            // Only the account this process runs as is authorized on the pipe. If the SID cannot
            // be read, null is returned.
            List<SecurityIdentifier> authorizedPrincipals = new List<SecurityIdentifier>();

            ServiceAuthorizationManager authorizationManager = null;
            
            try
            {
                // This NamedPipe is allows the local user who the VDA agent is running as to have access. This is done
                // This is done because some stack may need additional time to load, and therefore will not be ready
                // to accept requests before the stack controller is ready to respond to requests.
                //

                authorizedPrincipals.Add(WindowsIdentity.GetCurrent().User);
                authorizationManager = new SidBasedAuthorizationManager(authorizedPrincipals);
            }
            catch (Exception exception)
            {
                Log.TraceErr("StackController.GetProcessInfoByPID failed with exception {0}", exception);
            }

            return authorizationManager;
        }

        /// <summary>
        /// Indicates that a remote connection has been made to the workstation
        /// </summary>
        /// <param name="protocolStack">stack's unique identifier</param>
        /// <param name="protocolSession">protocol session parameters</param>
        /// <param name="token">will be set to the method parameter; not used by the stack</param>
        /// <param name="callersClientDetails">details of the connecting client</param>
        /// <returns>validation result</returns>
        public ValidationResult ValidateConnection(string protocolStack, ProtocolSession protocolSession, string token, ClientDetails callersClientDetails)
        {
            Log.TraceEntryExit("=========>>>>> StackController.ValidateConnection - entry: {0} validation {1}, ticket type {2} ", GetStackName(protocolStack), callersClientDetails.Ticket, callersClientDetails.TicketType);

            ValidateReply reply = null;            
            ValidationResult validationResult = null;

            ProtocolStackMember thisProtocalMember;
            if (m_protocolStacks.TryGetValue(protocolStack, out thisProtocalMember))
            {
                validationResult = new ValidationResult();

                switch (m_cache.VdaEnvironment.VdaOperationModeValue)
                {
                    case VdaEnvironmentClass.VdaOperationMode.Brokered:
                    case VdaEnvironmentClass.VdaOperationMode.BrokeredHA:
                        if (m_InHighAvailabilityMode == false)
                        {
                            // retain copy of callers out here because ValidateConnection is called before the session is created
                            m_activeProtocolStack.StackClientDetails = callersClientDetails;
                            m_activeProtocolStack.StackProtocolSession = protocolSession;
                            try
                            {
                                ClientConnectionInfo clientInfo = new ClientConnectionInfo();
                                clientInfo.ClientAddress = callersClientDetails.ClientAddress;
                                clientInfo.ClientHardwareID = callersClientDetails.ClientHardwareID;
                                clientInfo.ClientName = callersClientDetails.ClientName;

                                // A failed broker call is logged and rethrown, so reply is never
                                // null below.
                                reply = m_cache.Launcher.Validate(callersClientDetails.Ticket, callersClientDetails.TicketType, callersClientDetails.LaunchRef, clientInfo, protocolSession.Id);

                            }
                            catch (Exception exception)
                            {
                                Log.TraceErr("failed during ticket validate with exception {0}", exception);
                                throw;
                            }
                            //ValidateResult reply and validationResult
                            //Default (if not supplied) Desktop Session
                            if (String.IsNullOrEmpty(reply.RequestType))
                            {
                                reply.RequestType = DesktopSessionRequestType;
                            }

                            if (reply.Credentials != null)
                            {
                                validationResult.Credentials = new ProtocolCredentials();
                                validationResult.Credentials.Domain = reply.Credentials.Domain;
                                validationResult.Credentials.Name = reply.Credentials.Name;
                                validationResult.Credentials.Password = reply.Credentials.Password;

                                Log.TraceMsg("ValidateConnection Reply Domain: {0}, User Name: {1}", reply.Credentials.Domain, reply.Credentials.Name);
                            }
                        }
                        else
                        {
                            // In high-availability mode the broker is not asked. The connection is
                            // allowed as a desktop session with no credentials or settings.
                            reply = new ValidateReply();
                            reply.ValidateResult = ValidateResult.Allow;
                            reply.Credentials = null;
                            reply.ExtensionData = null;
                            reply.RequestType = DesktopSessionRequestType;
                            reply.Settings = null;

                            Log.TraceMsg("ValidateConnection: In High Availability mode");
                        }

                        if (reply.ValidateResult != ValidateResult.Deny)
                        {
                            if (reply.Settings != null)
                            {
                                Log.TraceMsg("ValidateConnection Settings :{0}", reply.Settings.OuterXml);
                            }

                            // stack controller does not own session so do dispose
                            WorkerSession session;
                            // The license result is updated only when protocolSession.Id names the
                            // current session (the "0:ticks" form) and a user is set. A Deny
                            // leaves the earlier result untouched.
                            if (m_sessions.TryGetValue(protocolSession.Id, out session))
                            {
                                // Local variable to be used with lock
                                //
                                if (session.User != null)
                                {                                    
                                    XPathNavigator navigator = null;

                                    session.LicenseResult = (ValidateResult.Allow == reply.ValidateResult);                                    
                                    // update session with new licensing result; license check will need this result
                                    //
                                    if (session.LicenseResult)
                                    {
                                        if (reply.Settings != null)
                                        {
                                            navigator = reply.Settings.CreateNavigator();
                                        }

                                        if (navigator != null)
                                        {
                                            try
                                            {
                                                //
                                                // Annoyance profile must handled first since it could
                                                // be extracted from the Settings and replace the current
                                                // annoyance profile.
                                                //
                                                if (navigator.MoveToChild("LicensingResult", navigator.NamespaceURI))
                                                {
                                                    if (navigator.MoveToChild("AnnoyanceProfile", navigator.NamespaceURI))
                                                    {
                                                        session.AnnoyanceProfile = navigator.Value;
                                                        navigator.MoveToParent();
                                                    }

                                                    navigator.MoveToParent();
                                                }

                                                // We want to do the assign and leave the Local GPO policy cache as default
                                                //
                                                PicaSessionParametersAccessors picaSessionParametersAccessors = new PicaSessionParametersAccessors(LockSetting.Automatic, CacheSetting.Yes);
                                                if (navigator.MoveToChild("EncryptionLevel", navigator.NamespaceURI))
                                                {
                                                    string encryptionLevel = navigator.Value;
                                                    //
                                                    // Convert from Encryption Names to IDs: if there is not a match ignore the operation
                                                    // since this setting was added for VDI-2258
                                                    //
                                                    int encryptionID = 0;
                                                    // The comparison ignores case. A missing or
                                                    // unmatched name leaves the id at 0, so the local
                                                    // default is not changed.
                                                    switch (encryptionLevel.ToUpperInvariant())
                                                    {
                                                        case "BASIC":                                                            
                                                            encryptionID = 1;
                                                            break;
                                                        case "RC5LOGIN":
                                                            encryptionID = 2;
                                                            break;
                                                        case "RC540":
                                                            encryptionID = 3;
                                                            break;
                                                        case "RC556":
                                                            encryptionID = 4;
                                                            break;
                                                        case "RC5128":
                                                            encryptionID = 5;
                                                            break;
                                                    }

                                                    if (encryptionID > 0)
                                                    {
                                                        PolicyWriter.SetSettingLocalDefault(picaSessionParametersAccessors, "PicaMinEncryptionLevel", encryptionID);
                                                    }

                                                    navigator.MoveToParent();
                                                }

                                                Log.TraceMsg ("BEFORE FA Setting SessionRequestType {0}", reply.RequestType);

                                                PolicyWriter.SetSettingLocalDefault(picaSessionParametersAccessors, "SessionRequestType", reply.RequestType);
                                                //
                                                // SessionRequestType can be set by third party protocol (RDP Plugin)
                                                // Obrotro ICA and RDP stack will always pass "DesktopSession" to VDA
                                                // non-Obrotro-ICA or non-RDP protocol can pass "DesktopSession" or "AppSession"
                                                // we treat any session request other than AppSession to be DesktopSession
                                                bool isPublishedApp = false;
                                                // The match is exact and case-sensitive. Any other
                                                // request type counts as a desktop session.
                                                if (reply.RequestType == AppSessionRequestType)
                                                {
                                                    isPublishedApp = true;
                                                }

                                                PolicyWriter.SetSetting(picaSessionParametersAccessors, "IsPublishedApp", isPublishedApp);
                                            }
                                            catch (Exception e)
                                            {
                                                // A failure while writing policy is only logged, and
                                                // validation still returns the broker's result.
                                                Log.TraceMsg(e.ToString());
                                            }

                                            // This runs after the policy write has used the
                                            // broker's request type.
                                            reply.RequestType = DesktopSessionRequestType;
                                        }
                                    }
                                }
                            }
                        }

                        validationResult.ExtensionData = reply.ExtensionData;
                        validationResult.Settings = reply.Settings;
                        validationResult.ValidateResult = reply.ValidateResult.ToString();

                        break;

                    // Stand-alone and demo modes always allow. Any other mode returns a
                    // ValidationResult with no result set, which AllowUser treats as not allowed.
                    case VdaEnvironmentClass.VdaOperationMode.StandAlone:
                    case VdaEnvironmentClass.VdaOperationMode.HdxDemo:
                        Log.TraceMsg("ValidateConnection: In Stand-Alone / Demo mode"); // Be quiet
                        validationResult.ExtensionData = null;
                        validationResult.Settings = null;
                        validationResult.ValidateResult = ValidateResult.Allow.ToString();

                        break;
                }
            }
            else
            {
                // An unknown token returns null, which AllowUser also treats as not allowed.
                Log.TraceMsg("Protocol token is invalid or protocol is not loaded {0}", protocolStack);
            }
            Log.TraceEntryExit("StackController.ValidateConnection - exit: result {0}", validationResult != null ? validationResult.ValidateResult : null);
            return validationResult;
        }

        /// <summary>
        /// Dermines if the user should be permitted access given license checks
        /// </summary>
        /// <param name="protocolStack">id of stack making request</param>
        /// <param name="session">the protocol specific session identifier</param>
        /// <param name="token">not used by Workstation Agent</param>
        /// <param name="callersClientDetails">the details of the client that has made the connection request</param>
        /// <returns>true: the connection is to be allowed</returns>
        public bool AllowUser(string protocolStack, ProtocolSession session, string token, ClientDetails callersClientDetails)
        {
            Log.TraceEntryExit("StackController.AllowUser- entry: stack {0} validation", GetStackName(protocolStack));

            bool AllowUser = false;
            ValidationResult result = ValidateConnection(protocolStack, session, token, callersClientDetails);

            // The result is the enum name as text, compared ignoring case.
            if ((result != null) && ("Allow".Equals(result.ValidateResult, StringComparison.OrdinalIgnoreCase)))
            {
                AllowUser = true;
            }

            Log.TraceEntryExit("StackController.AllowUser - exit: result {0}", result != null ? result.ValidateResult : null);

            return AllowUser;
        }

        /// <summary>
        /// Indicates that a remote connection has been made to the workstation
        /// </summary>
        /// <param name="protocolStack">id of stack making request</param>
        /// <param name="session">protocol specific session id</param>
        /// <returns>temporary access for client API (not the user's session) to use during this connection from the client policy if requested</returns>
        public string GetPolicyConfiguration(string protocolStack, string session)
        {
            Log.TraceEntryExit("StackController.GetPolicyConfiguration - entry: stack {0}", GetStackName(protocolStack));

            string policyConfiguration = string.Empty;
            ProtocolStackMember thisProtocalMember;
            if (m_protocolStacks.TryGetValue(protocolStack, out thisProtocalMember))
            {
                switch (m_cache.VdaEnvironment.VdaOperationModeValue)
                {
                    case VdaEnvironmentClass.VdaOperationMode.Brokered:
                    case VdaEnvironmentClass.VdaOperationMode.BrokeredHA:
                        {
                            XmlElement policyXmlElement = m_cache.GetPolicyConfiguration(session);

                            // Policy is returned only in brokered modes outside high availability.
                            // In every other case the result is an empty string, never null.
                            if ((m_InHighAvailabilityMode == false) && (policyXmlElement != null))
                            {
                                policyConfiguration = policyXmlElement.OuterXml;
                                Log.TraceMsg("Per-User Policy ==> {0}", policyConfiguration);
                            }
                        }

                        break;
                }
            }
            else
            {
                Log.TraceMsg("Protocol token is invalid or protocol is not loaded {0}", protocolStack);
            }
            return policyConfiguration;
        }

        /// <summary>
        /// Gets indication from the cache if licensing is valid for the current state (global) transaction (user)     
        /// </summary>
        /// <param name="protocolStack">id of stack making request</param>
        /// <param name="session">id of session to test license for</param>
        /// <returns>true if client has not exceeded license limits, else false</returns>
        /// <remarks>This Web Method can be high in demand; keep fast!</remarks>
        public bool LicenseRequest(string protocolStack, string session)
        {
            Log.TraceEntryExit("StackController.LicenseRequest - entry: stack {0} requests license response", GetStackName(protocolStack));

            bool LicenseRequest = false;

            ProtocolStackMember thisProtocalMember;
            if (m_protocolStacks.TryGetValue(protocolStack, out thisProtocalMember))
            {
                switch (m_cache.VdaEnvironment.VdaOperationModeValue)
                {
                    case VdaEnvironmentClass.VdaOperationMode.Brokered:
                    case VdaEnvironmentClass.VdaOperationMode.BrokeredHA:
                        {
                            // stack controller does not own session so do dispose
                            WorkerSession workerSession;

                            if (m_sessions.TryGetValue(session, out workerSession))
                            {
                                if (workerSession.User != null)
                                {
                                    // Outside high availability, the cached broker result is
                                    // returned and the licensing notice is shown again. Each call
                                    // stops and restarts the annoyance thread.
                                    if (m_InHighAvailabilityMode == false)
                                    {
                                        LicenseRequest = workerSession.LicenseResult;
                                        ShowAnnoyance(session, workerSession.AnnoyanceProfile);                                        
                                    }
                                    else
                                    {
                                        // In high availability, any session with a user is
                                        // licensed.
                                        LicenseRequest = true;
                                    }
                                }
                            }
                        }

                        break;

                    case VdaEnvironmentClass.VdaOperationMode.StandAlone:
                    case VdaEnvironmentClass.VdaOperationMode.HdxDemo:
                        LicenseRequest = m_cache.VdaEnvironment.IsSessionLicensedMethod("CurrentUser");

                        break;
                }
            }
            else
            {
                Log.TraceMsg("Protocol token is invalid or protocol is not loaded {0}", protocolStack);
            }
            Log.TraceEntryExit("StackController.LicenseRequest - exit: license response {0} ", LicenseRequest);

            return LicenseRequest;
        }

        /// <summary>
        /// Indicates that a remote stack error has occurred
        /// </summary>
        /// <param name="protocolStack">id of stack making request</param>
        /// <param name="sessionId">id of protocol's session</param>
        /// <param name="errorReason">reason for the error</param>
        /// <param name="errorMessage">message describing the error</param>
        public void StackErrorOccurred(string protocolStack, string sessionId, string errorReason, string errorMessage)
        {
            Log.TraceEntryExit("StackController.StackErrorOccurred - entry: reason:{0}, message:{1}, from:{2} ", errorReason, errorMessage, GetStackName(protocolStack));

            ProtocolStackMember thisProtocalMember;
            if (m_protocolStacks.TryGetValue(protocolStack, out thisProtocalMember))
            {
                List<DataEntry> DataEntries = new List<DataEntry>();
                DataEntries.Add(new DataEntry("Workstation.PortIcaError.Reason", errorReason));
                DataEntries.Add(new DataEntry("Workstation.PortIcaError.Message", errorMessage));

                // WorkerStateCache returns m_cache, so this writes to the same cache as the other
                // methods.
                WorkerStateCache.SetData(DataEntries);
            }
            else
            {
                Log.TraceMsg("Protocol token is invalid or protocol is not loaded {0}", protocolStack);
            }
            Log.TraceEntryExit("StackController.StackErrorOccurred - exit");
        }

        /// <summary>
        /// Indiciates that a remote user change has occurred
        /// </summary>
        /// <param name="protocolStack">unique identifier of stack signalling me</param>
        /// <param name="sessionId">id of protocol's session</param>
        /// <param name="userDomain">protcol's domain name</param>
        /// <param name="userName">protocol's user name</param>
        /// <returns>The current Session ID value</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Do not want to propagate translation failures ")]
        public string UserChanged(string protocolStack, string sessionId, string userDomain, string userName)
        {
            ProtocolStackMember thisProtocalMember;
            if (m_protocolStacks.TryGetValue(protocolStack, out thisProtocalMember))
            {
                Log.TraceEntryExit("=========>>>>> StackController.UserChanged - entry: stack {0}'s user has changed Session ID: {1}, userDomain: {2}, userName: {3}", thisProtocalMember.ProtocolStackName, sessionId, userDomain, userName);
                WorkerSession session;

                WorkerSessionUser newSessionUser = new WorkerSessionUser(userDomain, userName);
                string oldBrokeringUser = null;

                // Local variable to be used with lock
                // stack controller does not own session so do dispose
                //

                lock (m_sessions)
                {
                    if (!m_sessions.TryGetValue(m_currentSessionId, out session))
                    {
                        session = AddNewSession(thisProtocalMember.ProtocolStackName);
                        Log.TraceMsg("Created a new session {0} for user {1}\\{2}", m_currentSessionId, newSessionUser.Domain, newSessionUser.UserName);
                    }
                    else
                    {
                        // The brokering user's SID takes precedence. The SID of the user already
                        // on the session is the fallback.
                        string oldUser = session.BrokeringUserSid;
                        if (string.IsNullOrEmpty(oldUser))
                        {
                            Log.TraceMsg("Brokering User not found, attempting to find the current session user");
                            oldUser = session.User.Sid;
                        }

                        //session exists, check the user
                        if (!string.IsNullOrEmpty(oldUser))
                        {
                            Log.TraceMsg("Expected/Current user is {0}", oldUser);
                            // SIDs are compared ignoring case. A different user gets a new session
                            // with a new id, so the old user's cached properties are removed with
                            // the old session.
                            if (oldUser.Equals(newSessionUser.Sid, StringComparison.OrdinalIgnoreCase) == false)
                            {
                                Log.TraceMsg("We have an expected/current user but the new user is different, delete this session and create a new one");
                                DeleteSession(m_currentSessionId, thisProtocalMember.ProtocolStackName);
                                session = AddNewSession(thisProtocalMember.ProtocolStackName);
                                Log.TraceMsg("Existing user found but user doesn't match existing user. Removed old session {0} and created new session {0}", oldBrokeringUser, m_currentSessionId);
                            }
                        }
                        else
                        {
                            // no brokered session exist, so it's ok to create new session
                            Log.TraceMsg("We don't have an expecting/current user, storing new user {0}\\{1} to session {2}",
                                      newSessionUser.Domain, newSessionUser.UserName, m_currentSessionId);
                        }
                    }

                    // The reported user is stored in every branch, including a session created
                    // just above.
                    session.User = newSessionUser;
                }

                if (session != null)
                {
                    // Checks to see if this is a non-console logged in session and if a
                    // brokered user has already been handed to us. If so, then
                    // send the LogOnTime and BrokeringUserSid up into the session
                    // properties using the correct session id.

                    AssignBrokerSessionData(session, thisProtocalMember);
                }
            }
            else
            {
                Log.TraceMsg("Protocol token is invalid or protocol is not loaded {0}", protocolStack);
            }
            Log.TraceEntryExit("StackController.UserChanged - exit");

            // The stack must use the returned id from now on. The sessionId argument is not used
            // to find the session, because the controller tracks only its current session.
            return m_currentSessionId;
        }

        /// <summary>
        /// Indiciates that a remote user change has occurred
        /// </summary>
        /// <param name="protocolStack">id of stack making request</param>
        /// <param name="sessionId">id of protocol's session</param>
        /// <param name="newStackState">new receiver state</param>
        public void StackStateChanged(string protocolStack, string sessionId, string newStackState)
        {
            WorkerState workerState = WorkerState.Unavailable;
            ProtocolStackMember thisProtocalMember;
            if (m_protocolStacks.TryGetValue(protocolStack, out thisProtocalMember))
            {
                Log.TraceEntryExit("StackController.StackStateChanged - entry:  state {1} - stack {0} - Session count : {2}", thisProtocalMember.ProtocolStackName, newStackState, m_sessions.Count);

                ProtocolStackState stackState;

                try
                {
                    // The parse ignores case. ArgumentNullException derives from
                    // ArgumentException, so a null string also becomes Unknown here.
                    stackState = (ProtocolStackState)Enum.Parse(typeof(ProtocolStackState), newStackState, true);
                }
                catch (ArgumentException)
                {
                    stackState = ProtocolStackState.Unknown;
                }

                thisProtocalMember.ProtocolsStackState = stackState;

                // Since VDAs can potentially have multiple active stacks, their sessions
                // will not be updated unless there is a UserChanged call from the
                // stack. This update method is both here and inside the SessionStateChanged
                // section so that if the Stack changes state on it's own it will reset all
                // of the state values.
                ProtocolSessionState newSessionState = ProtocolSessionState.Available;
                // A stack that has not yet reported a session state is treated as Available.
                ProtocolSessionState? stackSessionState = thisProtocalMember.ProtocolsSessionState;
                if (stackSessionState != null)
                {
                    newSessionState = (ProtocolSessionState)thisProtocalMember.ProtocolsSessionState;
                }

                Log.TraceMsg("HA Stack State: {0} {1} {2}", thisProtocalMember.ProtocolStackName, stackState, newSessionState);
                m_cache.VdaEnvironment.TrySetListening(
                                         thisProtocalMember.ProtocolStackName,
                                         stackState,
                                         newSessionState);

                // We need to consider the overall status of all active stacks.
                // Only if all stack are either unavailable or state unknown would be change the state to Available
                // Otherwise we need at least one full capacity.
                foreach (ProtocolStackMember stack in m_protocolStacks.Values)
                {
                    if (stack.ProtocolActive && !stack.PluginHasFaulted)
                    {
                        switch (stack.ProtocolsStackState)
                        {
                            case ProtocolStackState.Listening:
                                workerState = WorkerState.FullCapacity;
                                break;
                            case ProtocolStackState.NotListening:
                                // Only change state if already full capacity and no session active
                                if (m_sessions.Count > 0)
                                {
                                    workerState = WorkerState.FullCapacity;
                                }
                                else
                                {
                                    workerState = WorkerState.Available;
                                }
                                break;
                        }
                        if (workerState == WorkerState.FullCapacity)
                        {
                            break;
                        }
                    }
                }
                Log.TraceMsg("=========>>>>> StackController.StackStateChanged - entry: state is {0} on stack {1}'s  - Session count : {2}, Stack State {3}, Stack Session State {4}, Resultant Worker State {5}",
                    newStackState, thisProtocalMember.ProtocolStackName, m_sessions.Count, thisProtocalMember.ProtocolsStackState,
                    thisProtocalMember.ProtocolsSessionState, workerState);
                // The aggregate over all stacks is published, not just the state of the stack that
                // called.
                m_cache.SetData("Workstation.State", workerState);
            }
            else
            {
                Log.TraceMsg("Protocol token is invalid or protocol is not loaded {0}", protocolStack);
            }
            Log.TraceEntryExit("StackController.StackStateChanged - exit");
        }

        /// <summary>
        /// Indiciates that a remote session state change has occurred
        /// </summary>
        /// <param name="protocolStack">id of stack making request</param>
        /// <param name="sessionId">id of protocol's session</param>
        /// <param name="newSessionState">new session state</param>
        /// <returns>The current Session ID value</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Do not want to propagate update failures from other sources ")]
        public string SessionStateChanged(string protocolStack, string sessionId, string newSessionState)
        {
            Log.TraceEntryExit("=========>>>>> StackController.SessionStateChanged  State {0} - Session {1} - stack {2} ", newSessionState.ToString(), sessionId, protocolStack);

            ProtocolStackMember thisProtocalMember;
            if (m_protocolStacks.TryGetValue(protocolStack, out thisProtocalMember))
            {
                // The parsed value is stored first, because the checks below and StackStateChanged
                // read it from the member. An unrecognized or null string becomes Unknown.
                thisProtocalMember.ProtocolsSessionState = ConvertSessionStateStringToEnum(newSessionState);
                // Local variable to be used with lock
                // stack controller does not own these objects so do dispose
                lock (m_sessions)
                {
                    List<DataEntry> dataEntries = new List<DataEntry>();
                    ProtocolSessionState? stackSessionState = thisProtocalMember.ProtocolsSessionState;
                    if (stackSessionState != null && stackSessionState == ProtocolSessionState.Active)
                    {
                        dataEntries.Add(new DataEntry("Workstation.StateValues.Protocol", thisProtocalMember.ProtocolStackName));
                    }
                    else
                    {
                        dataEntries.Add(new DataEntry("Workstation.StateValues.Protocol", string.Empty));
                    }

                    ProtocolSessionState? stackSessionStateAvailable = thisProtocalMember.ProtocolsSessionState;
                    // Available means the user's session has ended, so the current session and its
                    // cached properties are deleted.
                    if (stackSessionStateAvailable != null && stackSessionStateAvailable == ProtocolSessionState.Available)
                    {
                        // user has ended the session, so return session to available
                        DeleteSession(m_currentSessionId, thisProtocalMember.ProtocolStackName);
                    }
                    else
                    {
                        WorkerSession session = null;
                        if (!m_sessions.TryGetValue(m_currentSessionId, out session))
                        {
                            // Never create a new session if the state is Unknown
                            ProtocolSessionState? stackSessionStateUnkown = thisProtocalMember.ProtocolsSessionState;
                            // An Unknown state never creates a session. An Unknown state on an
                            // existing session still updates it below.
                            if (stackSessionStateUnkown != ProtocolSessionState.Unknown)
                            {
                                session = AddNewSession(thisProtocalMember.ProtocolStackName);
                            }
                        }
                        if (session != null)
                        {
                            // Checks to see if this is a non-console logged in session and if a
                            // brokered user has already been handed to us. If so, then
                            // send the LogOnTime and BrokeringUserSid up into the session
                            // properties using the correct session id.

                            AssignBrokerSessionData(session, thisProtocalMember);

                            // The raw string is parsed again into WorkerSessionState. A name that
                            // exists only in ProtocolSessionState gives Unknown here.
                            session.State = ConvertProtocolToWorkerSessionState(newSessionState);

                            Log.TraceMsg("Session {1} on stack {0} has new state {2}", thisProtocalMember.ProtocolStackName, m_currentSessionId, session.State);

                            dataEntries.Add(new DataEntry(KeyName.SessionProperty(m_currentSessionId, "State"), session.State));
                            dataEntries.Add(new DataEntry(KeyName.SessionProperty(m_currentSessionId, "LogonTime"), session.StartTime.Ticks));
                            session.FillInBrokeringSessionProperties(dataEntries);

                            // Ensure the session is published and listening is updated
                            if (session.State == WorkerSessionState.Active)
                            {
                                dataEntries.Add(new DataEntry(KeyName.SessionProperty(m_currentSessionId, "Connection.Protocol"), thisProtocalMember.ProtocolStackName));

                                // Example: if the stack returns only Client.Name and
                                // Client.Address, the other six listed keys are written as empty
                                // strings below. Keys the stack returns that are not in the list
                                // are dropped.
                                List<string> missingKeys = new List<string>(m_validSessionMonitoringKeys);

                                foreach (MonitorInfoKeyValuePair data in thisProtocalMember.ProtocolStack.GetSessionMonitoringInfo(m_currentSessionId))
                                {
                                    // Publish only Brokering keys found by the stack
                                    if (m_validSessionMonitoringKeys.Contains(data.Key))
                                    {
                                        missingKeys.Remove(data.Key);
                                        dataEntries.Add(new DataEntry(KeyName.SessionProperty(m_currentSessionId, data.Key), data.Value));
                                    }
                                }
                                // Write empty value for any missing key so that it can be removed from the cache
                                foreach (string missingKey in missingKeys)
                                {
                                    dataEntries.Add(new DataEntry(KeyName.SessionProperty(m_currentSessionId, missingKey), string.Empty));
                                }

                                // dummy value for the session to indicate to broker this session is available
                                string controllerSessionKey = KeyName.SessionProperty(m_currentSessionId, "Brokering.ControllerSessionID");
                                try
                                {
                                    // GetData is used only as an existence test. A
                                    // KeyNotFoundException means no controller session id has been
                                    // published yet.
                                    m_cache.GetData(controllerSessionKey);
                                }
                                catch (KeyNotFoundException)
                                {
                                    // This session will need a session Id
                                    Log.TraceMsg("Creating dummy controller session ID for on-going session when agent started");
                                    dataEntries.Add(new DataEntry(controllerSessionKey, Guid.NewGuid().ToString()));
                                }
                            }
                        }
                    }

                    // All entries go to the cache in one call. This includes the protocol entry
                    // even when the session was just deleted.
                    m_cache.SetData(dataEntries);
                }
            }
            else
            {
                Log.TraceMsg("Protocol token is invalid or protocol is not loaded {0}", protocolStack);
            }
            Log.TraceEntryExit("StackController.SessionStateChanged - exit: sessionId {0}", m_currentSessionId);

            return m_currentSessionId;
        }

        /// <summary>
        /// Returns the Session State of the named Protocol
        /// </summary>
        /// <param name="returnThisProtocolsSessionState">Active session protocol</param>
        /// <returns>true if the named Protocol's Session State is Active otherwise false</returns>
        public ProtocolSessionState? ReturnProtocolSessionState(string returnThisProtocolsSessionState)
        {
            // This returns Unknown when no stack has that name, and null when the stack has never
            // reported a session state.
            ProtocolSessionState? returnProtocolsSessionState = ProtocolSessionState.Unknown;
            ProtocolStackMember foundStack = FindStackByName(returnThisProtocolsSessionState);
            if (foundStack != null)
            {
                returnProtocolsSessionState = foundStack.ProtocolsSessionState;
            }
            return returnProtocolsSessionState;
        }

        #endregion

        #region Private

        private void AssignBrokerSessionData(WorkerSession workerSession, ProtocolStackMember thisProtocolStackMember)
        {
            if (m_prepareBrokeredSessionData != null)
            {
                ProtocolSessionState? stackSessionState = thisProtocolStackMember.ProtocolsSessionState;
                // A stack that has not reported a session state has null here, which also counts
                // as non-console. The properties go to exactly one session and are then cleared.
                if (stackSessionState != ProtocolSessionState.ConsoleLoggedIn)
                {
                    Log.TraceMsg("A non-console logged in session has appeared and we have brokering properties");
                    workerSession.BrokeringData = m_prepareBrokeredSessionData;
                    m_prepareBrokeredSessionData = null;
                    Log.TraceMsg("Setting brokering user to {0} for session {1}", workerSession.BrokeringUserSid, m_currentSessionId);
                }
            }
        }

        private static WorkerSessionState ConvertProtocolToWorkerSessionState(string callersProtocolSessionState)
        {
            WorkerSessionState sessionState = WorkerSessionState.Unknown;

            if (callersProtocolSessionState != null)
            {
                try
                {
                    sessionState = (WorkerSessionState)Enum.Parse(typeof(WorkerSessionState), callersProtocolSessionState, true);
                }
                catch (ArgumentException)
                {
                    sessionState = WorkerSessionState.Unknown;
                }
            }

            return sessionState;
        }

        private static ProtocolSessionState ConvertSessionStateStringToEnum(string callersProtocolSessionState)
        {
            ProtocolSessionState protocolSessionState = ProtocolSessionState.Unknown;

            if (callersProtocolSessionState != null)
            {
                try
                {
                    protocolSessionState = (ProtocolSessionState)Enum.Parse(typeof(ProtocolSessionState), callersProtocolSessionState, true);
                }
                catch (ArgumentException)
                {
                    protocolSessionState = ProtocolSessionState.Unknown;
                }
            }
            return protocolSessionState;
        }


        private string GetStackName(string protocolStack)
        {
            // Tokens that were never registered are logged as "UNKNOWN". A null token throws
            // ArgumentNullException from the dictionary.
            string stackName = UnknownStackName;

            Log.TraceEntryExit("StackController.GetStackName protocolStack {0}", protocolStack);
            ProtocolStackMember thisProtocalMember;
            if (m_protocolStacks.TryGetValue(protocolStack, out thisProtocalMember))
            {
                stackName = thisProtocalMember.ProtocolStackName;
            }
            Log.TraceEntryExit("StackController.GetStackName  - exit: stackName = {0}", stackName);

            return stackName;
        }

        /// <summary>
        /// Find a Stack with the name (or part name) of the parameter
        /// </summary>
        /// <param name="protocolStackName">Unique name of the protocol stack</param>
        /// <returns>The Protocol Stack or Null if not found</returns>
        // m_protocalStacks is owned by StackController, do not ensure the Dictionary or its contents are disposed [Microsoft code Analysis]
        private ProtocolStackMember FindStackByName(string protocolStackName)
        {
            // The whole name must match, ignoring case, and the first match wins. A null name
            // throws NullReferenceException.
            string matchName = protocolStackName.ToUpperInvariant();
            ProtocolStackMember returnMember = null;
            Log.TraceEntryExit("StackController.FindStackByName protocolStack {0}", matchName);

            foreach (ProtocolStackMember thisProtocalMember in m_protocolStacks.Values)
            {
                Log.TraceMsg("thisProtocalMember.ProtocolStackName {0}", thisProtocalMember.ProtocolStackName.ToUpperInvariant());
                if (thisProtocalMember.ProtocolStackName.ToUpperInvariant() == matchName)
                {
                    returnMember = thisProtocalMember;
                    break;
                }
            }
            Log.TraceEntryExit("StackController.FindStackByName  - exit result = {0}", returnMember != null ? returnMember.ProtocolStackName : "STACK NOT FOUND");

            return returnMember;
        }

        /// <summary>
        /// Shows the annoyance message of the given profile in the current session
        /// </summary>
        /// <param name="session">id of protocol's session</param>
        /// <param name="annoyanceProfile">annoyance profile containing message to display</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Do not want to propagate annoyance failures")]
        public void ShowAnnoyance(string session, string annoyanceProfile)
        {
            Log.TraceEntryExit("StackControl.ShowAnnoyance - entry, session = {0}, annoyanceProfile = {1}", session, annoyanceProfile);

            // The old thread is stopped and joined before a new profile is assigned. Otherwise the
            // old thread would pick up the new profile and two threads would show it. At most one
            // annoyance thread and one profile exist at a time.
            TidyUpOldAnnoyance();

            if (!string.IsNullOrEmpty(annoyanceProfile))
            {
                try
                {
                    // m_annoyanceProfile is Disposed of (if not null) by m_annoyanceThread in its ThreadBody method (Micosoft StyleCop C#)
                    m_annoyanceProfile = new AnnoyanceProfile(annoyanceProfile, false);

                    Log.TraceMsg("ShowAnnoyance - annoyance data is: {0}", m_annoyanceProfile);
                    Log.TraceMsg("ShowAnnoyance - window title is '{0}'", m_annoyanceProfile.WindowTitle);
                    Log.TraceMsg("ShowAnnoyance - window message is '{0}'", m_annoyanceProfile.Message);

                    // A profile that is neither shown at logon nor repeated has nothing to
                    // display. It is disposed here and no thread is started.
                    if (!m_annoyanceProfile.IsLogOn && m_annoyanceProfile.Interval == 0)
                    {
                        TidyUpOldAnnoyance();

                        return;
                    }

                    m_annoyanceThread = new Thread(new ThreadStart(AnnoyanceThreadBody));
                    m_annoyanceThread.Name = "AnnoyanceDisplay";
                    m_annoyanceThread.Start();
                }
                catch (Exception e)
                {
                    Log.TraceMsg("Failed during annoyance profile handling : {0}", e);
                }
            }
        }

        /// <summary>
        /// Represent the main loop of the Annoyance thread in which the timeout processing and the remote call
        /// to regain control is implemented.
        /// </summary>
        private void AnnoyanceThreadBody()
        {
            while (m_annoyanceProfile != null)
            {
                int sleepTime = -1;

                lock (m_annoyanceLock)
                {
                    // This is checked again under the lock because TidyUpOldAnnoyance may have
                    // disposed and cleared the profile between the loop test and taking the lock.
                    if (m_annoyanceProfile != null)
                    {
                        bool retryMessage = false;
                        bool disposeProfile = false;

                        Log.TraceMsg("show annoyance dialog:");
                        Log.TraceMsg("Annoyance Window title is ", m_annoyanceProfile.WindowTitle);
                        Log.TraceMsg("Annoyance Window message is ", m_annoyanceProfile.Message);

                        //
                        // Timeout has expired so notify the HDX/ICA engine to regain control.
                        // TIMEOUTs are special false means deadline timeout has not be met.
                        //

                        try
                        {
                            m_activeProtocolStack.ProtocolStack.SendMessage(
                                m_currentSessionId,
                                m_annoyanceProfile.WindowTitle,
                                m_annoyanceProfile.Message,
                                "Information",
                                TimeSpan.Zero);
                        }
                        catch (System.TimeoutException)
                        {
                            // We do not know if the message was actually sent - display a message and retry
                            Log.TraceErr("Timeout displaying annoyance message");
                            retryMessage = true;
                        }
                        catch (FaultException<ProtocolStackFault> exception)
                        {
                            Log.TraceMsg("Error while displaying annoyance message: Plugin:{0}, ProtocolStackFault - Message: {1}, Reason : {2}",
                                m_activeProtocolStack.ProtocolStackName,
                                exception.Detail.Message,
                                exception.Detail.Reason);
                            retryMessage = true;
                        }
                        catch (Exception exception)
                        {
                            Log.TraceErr("Error while displaying annoyance message: {0}", exception);
                        }

                        // After a timeout or a stack fault the message is retried every 5000 ms. A
                        // periodic profile with a positive Interval repeats every Interval
                        // milliseconds. Anything else is shown once, then the profile is disposed
                        // and the loop ends.
                        if (retryMessage)
                        {
                            sleepTime = FailedAnnoyanceMessageRetryInterval;
                        }
                        else if (m_annoyanceProfile.IsPeriodic && m_annoyanceProfile.Interval > 0)
                        {
                            sleepTime = m_annoyanceProfile.Interval;
                        }
                        else
                        {
                            disposeProfile = true;
                        }

                        if (disposeProfile)
                        {
                            m_annoyanceProfile.Dispose();
                            m_annoyanceProfile = null;
                        }
                    }
                }

                //
                // Either the worker state has changed to active (via event in TidyUpOldAnnoyance)
                // or the timeout expired in which case the entry has been deleted and the
                // thread is about to terminate.
                //
                if (m_annoyanceProfile != null)
                {
                    // The wait returns early when TidyUpOldAnnoyance signals the event. Otherwise
                    // it returns after the retry interval or the profile interval, and the next
                    // pass sends the message again.
                    m_annoyanceThreadEvent.WaitOne(sleepTime, false);
                }
            }
        }

        /// <summary>
        /// Tidies up existing annoyance in the worker state cache and enforces a
        /// reschedule of the annoyance thread if it is running.
        /// </summary>
        private void TidyUpOldAnnoyance()
        {
            // m_annoyanceProfile is Disposed of (if not null) by m_annoyanceLock (Micosoft StyleCop C#)
            lock (m_annoyanceLock)
            {
                if (m_annoyanceProfile != null)
                {
                    m_annoyanceProfile.Dispose();
                    m_annoyanceProfile = null;
                }
            }

            // Stack controller allows access by multiple threads (ReConnectHigh etc) so the m_annoyanceThreadEvent
            // can get null at any time see StackController.Dispose (Micosoft StyleCop C#)
            if (m_annoyanceThread != null)
            {
                // Set wakes the thread out of its wait. The loop then sees the null profile and
                // ends, and Join waits for that. This runs outside m_annoyanceLock because the
                // thread takes that lock on every pass, so joining while holding it would block
                // both sides.
                m_annoyanceThreadEvent.Set();
                m_annoyanceThread.Join();
                m_annoyanceThread = null;
            }
        }

        /// <summary>
        /// Add a new session to our dictionary of sessions
        /// </summary>
        /// <param name="stackName">Name of the stack or $UNKNOWN$ if not yet known</param>
        /// <returns>WorkerSession associated with a session ID</returns>
        /// <remarks>While this will provide session Ids with a pattern that can be used for
        /// number based session lookup; DO NOT use this information in the VdaAgent object; as there could be mutiple
        /// stacks providing non numeric ids in the future.</remarks>
        // m_sessions is returned by CreateNewSession, do not ensure the Dictionary or its contents are disposed [Microsoft code Analysis]
        private WorkerSession AddNewSession(string stackName)
        {
            Log.TraceEntryExit("StackController.AddNewSession - entry");

            WorkerSession session = CreateNewSession(0);

            // This removes every existing session first, so the dictionary holds at most one
            // session, and that session is the current one.
            if (m_sessions.Count > 0)
            {
                foreach (string key in m_sessions.Keys)
                {
                    DeleteSession(key, stackName);
                }
            }

            m_sessions.Add(session.SessionId, session);
            // This must come after the deletions, because DeleteSession resets m_currentSessionId
            // to an empty string. Assigning it earlier would leave the new session without a
            // current id.
            m_currentSessionId = session.SessionId;

            Log.TraceEntryExit("StackController.AddNewSession - exit");

            return session;
        }

        /// <summary>
        /// Creates a new session
        /// </summary>
        /// <param name="callersSessionId">Terminal Services Session id</param>
        /// <returns>WorkerSession associated with a session ID</returns>
        // WorkerSession owned by StackController whos Dispose method will eventually lead to session being Disposed [Microsoft code Analysis]
        private WorkerSession CreateNewSession(int callersSessionId)
        {
            // The time comes from the injected factory, so tests with frozen time get predictable
            // ids.
            System.DateTime currentTime = m_timerFactory.Now;

            // The id is the caller's number, a colon and the creation time in ticks. AddNewSession
            // always passes 0, so ids look like "0:637000000000000000". Each new session gets a
            // fresh id, and cached properties of an older session are never reused under the same
            // key.
            string newSessionId = string.Format(CultureInfo.InvariantCulture, @"{0}:{1}",callersSessionId, currentTime.Ticks);
            
            Log.TraceMsg("Session {0} Created", newSessionId);

            return new WorkerSession(newSessionId, currentTime, m_cache.EventLogManager);
        }

        /// <summary>
        /// Terminate a remoting session ignoring pica failures as the drop connection will still have
        /// signalled the state change
        /// </summary>
        /// <param name="deletedSessionId">id of session to delete</param>
        /// <param name="stackName">Name of the protocol stack for event log use</param>
        private void DeleteSession(string deletedSessionId, string stackName)
        {
            Log.TraceEntryExit("StackController.DeleteSession - entry: sessionId {0} - Stack {1}", deletedSessionId, stackName);
            // An empty id does nothing, so a second delete after the current id was cleared has no
            // effect.
            if (!string.IsNullOrEmpty(deletedSessionId))
            {
                // Handlers are notified before removal, even when the id is not in the dictionary.
                if (m_RemoveSessionEvent != null)
                {
                    m_RemoveSessionEvent(new stackContollerChangeNotfication(stackOperations.DeleteSession, deletedSessionId));
                }

                try
                {
                    WorkerSession session;
                    if (m_sessions.TryGetValue(deletedSessionId, out session))
                    {
                        m_sessions.Remove(deletedSessionId);
                        session.Dispose();
                    }
                }
                catch (KeyNotFoundException)
                {
                    // Requested session was already removed - not serious so trap this exception
                    // and allow normal processing to continue.

                    // avoids a "catch and do nothing" FXCop and StyleCop warning
                }

                RemoveSessionFromStateCache(deletedSessionId, stackName);
                // The current id is cleared whichever session was deleted. The next lookup by
                // current id then fails, so the next UserChanged or non-Unknown
                // SessionStateChanged creates a new session.
                m_currentSessionId = String.Empty;
            }
            Log.TraceEntryExit("StackController.DeleteSession - exit");
        }

        /// <summary>
        /// Removes a session from internal object memory and from the state cache
        /// </summary>
        /// <param name="callersSessionId">id of session to delete</param>
        /// <param name="stackName">Name of the protocol stack for event log use</param>
        private void RemoveSessionFromStateCache(string callersSessionId, string stackName)
        {            
            Log.TraceEntryExit("StackController.RemoveSessionFromStateCache - entry: stack {0}'s user has changed", stackName);
            // Example: session "0:637000000000000000" gives "Session.0:637000000000000000".
            string sessionWildcard = string.Format(CultureInfo.InvariantCulture,"{0}.{1}",  "Session", callersSessionId);
            try
            {
                m_cache.DeleteData(sessionWildcard);
                Log.TraceMsg("Session {1} on stack {0} has been removed", stackName, callersSessionId);
                m_cache.ClearPolicyConfiguration(callersSessionId);
            }
            catch (KeyNotFoundException)
            {
                // Requested session was already removed - not serious so trap this exception
                // and allow normal processing to continue.
                // avoids a "catch and do nothing" FXCop and StyleCop warning
            }
        }

        /// <summary>
        /// Test Notification of an Eventhandler for when a session is removed
        /// </summary>
        /// <param name="callersRemoveSessionEventHandler">Event handler method</param>
        public void AddDeletedSessionEventHandler(DeleteSessionEventHandler callersRemoveSessionEventHandler)
        {
            m_RemoveSessionEvent += callersRemoveSessionEventHandler;
        }

        /// <summary>
        /// Loads known protocol stacks
        /// </summary>
        private void LoadProtocols()
        {
            Log.TraceEntryExit("Loading protocols from the registry.");
            ReadOnlyCollection<string> installedProtocols = m_cache.GetInstalledProtocols;

            // Load RDP Protocol Plugin First
            LoadRdpProtocol(installedProtocols);

            // Load third party protocol plugins
            LoadAlternateProtocols(installedProtocols);

            // Load ICA protocol
            LoadIcaProtocol(installedProtocols);

            Log.TraceEntryExit("Exit: count of Protocols loaded: {0}", m_protocolLoadCount);
        }

        // Method LoadIcaProtocol requests creation of an AppControllerPorticaCoreLib.PorticaStackController
        // object that is used to communicate with the ICA stack.  It does not create this object but merely requests it
        // so the suppression has been logged as if it was being created here.
        /// <summary>
        /// Loads the ICA protocol
        /// </summary>
        /// <param name="installedProtocols">protocols configured and installed</param>
        private void LoadIcaProtocol(ReadOnlyCollection<string> installedProtocols)
        {
            Log.TraceEntryExit("LoadIcaProtocol - entry");

            // This flag makes repeated Initialize calls load ICA only once.
            if (!m_IcaLoaded)
            {
                bool makeProtocolActive = true;

                // A null list from the cache leaves ICA active. Only a non-null list without "ICA"
                // loads it as inactive.
                if (installedProtocols != null && !installedProtocols.Contains("ICA"))
                {
                    makeProtocolActive = false;
                }

                // PorticaStackController is owned by StackController (Disposed of in StackController.Dispose) (Micosoft StyleCop C#)
                m_porticaStackController = new PorticaStackController(this, m_cache.EventLogManager);

                AddStackInstance(
                    "ICA",
                    m_porticaStackController,
                    makeProtocolActive);

                m_IcaLoaded = true;
            }

            Log.TraceEntryExit("LoadIcaProtocol - exit");
        }

        /// <summary>
        /// Loads RDPProtocol stack
        /// </summary>
        /// <param name="installedProtocols">Protocols intalled on system</param>
        private void LoadRdpProtocol(ReadOnlyCollection<string> installedProtocols)
        {
            Log.TraceEntryExit("LoadRdpProtocol - entry");

            //
            // Check If RDP Plugin has been already loaded
            //
            if (!m_RdpLoaded)
            {
                // The plugin file is expected beside this assembly, not on a configured path.
                string callerPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                bool makeProtocolActive = true;

                // As for ICA, a null list leaves RDP active. Only a list lacking "RDP" loads it as
                // inactive. A missing plug-in or an RDP load failure is logged and leaves RDP out,
                // so that ICA and the other protocols still load.
                if (installedProtocols != null && !installedProtocols.Contains("RDP"))
                {
                    makeProtocolActive = false;
                }

                string rdpPluginFile = Path.Combine(callerPath, "VdaRdpPlugin.dll");
                if (!File.Exists(rdpPluginFile))
                {
                    Log.TraceMsg("LoadRdpProtocol: {0} not found, RDP is not loaded", rdpPluginFile);
                }
                else
                {
                    try
                    {
                        IProtocolStack stack = LoadProtocolAssembly("RDP", rdpPluginFile);

                        AddStackInstance("RDP", stack, makeProtocolActive);
                    }
                    catch (Exception e)
                    {
                        Log.TraceErr("LoadRdpProtocol: the RDP protocol failed to load: {0}", e.Message);
                    }
                }

                //
                // remeber that RDP plugin has been loaded
                //
                m_RdpLoaded = true;
            }

            Log.TraceEntryExit("LoadRdpProtocol - exit");
        }

        /// <summary>
        /// Loads additional (alternate) protocols as determined by the contents of the cache
        /// retrived from the registry
        /// </summary>
        /// <param name="installedProtocols">protocols configured and installed</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "A failure to load an alternate protocol (by design) must not stop brokered ICA or RDP connections")]
        private void LoadAlternateProtocols(ReadOnlyCollection<string> installedProtocols)
        {
            Log.TraceEntryExit("LoadAlternateProtocols - entry");

            //Scan for Third Party Protocol Plugins Here
            if (installedProtocols != null)
            {
                foreach (string protocol in installedProtocols)
                {
                    Log.TraceEntryExit("Loading protocol '{0}'", protocol);

                    // ICA and RDP are matched here by exact, case-sensitive name and left to their
                    // own loaders. Every other installed protocol loads as an active alternate.
                    if(!m_protocolStacks.ContainsKey("RDP") && "ICA" != protocol && "RDP" != protocol )
                    {
                        try
                        {
                            IProtocolStack stack = LoadProtocolAssembly(protocol, m_cache.GetProtocolAssemblyFile(protocol));

                            // Alternate protocols are always loaded as active.
                            AddStackInstance(protocol, stack, true);
                        }
                        catch (Exception)
                        {
                            // Any load failure is a non-critical failure
                            Log.TraceMsg("The protocol {0} failed to load.", protocol);
                        }
                    } // If RDP is a protocol do not try to load it again.
                }
            }

            Log.TraceEntryExit("LoadAlternateProtocols - exit");
        }

        /// <summary>
        /// Loads a protocol plugin stack into memory by loading an assembly file name
        /// containing the active protocol stack and makes a call to the ProtocolStart method.
        /// A ProtocolStart method is expected to have the following parameters:
        /// 1. Address which protocol plugin uses to connect the stackManager - the VdaAgent that runs this method.
        /// 2. An address which the stackManager (VdaAgent) can connect to the protocol plugin.
        /// </summary>
        /// <param name="protocolName">name of the protocol plugin</param>
        /// <param name="assemblyFileSpec">path and name of the protocol plugin's assembly file</param>
        /// <returns>Instantiation of the object representing the protocol</returns>
        private static IProtocolStack LoadProtocolAssembly(string protocolName, string assemblyFileSpec)
        {
            Log.TraceEntryExit("LoadProtocolAssembly - entry");
            IProtocolStack stack = null;
            stack = null;
            if (string.IsNullOrEmpty(protocolName))
            {
                Log.TraceErr("Failed to load assembly, protocolName is null or empty");
                throw new ArgumentNullException("protocolName");
            }

            if (string.IsNullOrEmpty(assemblyFileSpec))
            {
                    Log.TraceErr("Failed to load assembly, assemblyFileSpec is null or empty");
                    throw new ArgumentNullException("assemblyFileSpec");
            }


            Log.TraceMsg("Loading assembly file '{0}' for plugin '{1}'", assemblyFileSpec, protocolName);

            try
            {
                // The path for RDP comes from this assembly's folder. For alternates it comes from
                // the cache.
                Assembly assembly = Assembly.LoadFrom(assemblyFileSpec);

                //
                // Find the Public static ProtocolStart method that we can invoke passing the following parameters:
                // 1. Address which protocol plugin uses to connect the stackManager (the VdaAgent that runs this method)
                // 2. An address which the stackManager (VdaAgent) can connect to the protocol plugin.
                //

                Type[] parameterTypes = new Type[] { typeof(string), typeof(string) };
                // Only the first public static ProtocolStart(string, string) found is invoked, and
                // the search stops whether it returns true or false. If it returns false or no
                // type has the method, null is returned. AddStackInstance then throws
                // ArgumentNullException("protocolStackInstance").
                foreach (Type type in assembly.GetTypes())
                {
                    MethodInfo method = type.GetMethod("ProtocolStart", BindingFlags.Static | BindingFlags.Public, null, parameterTypes, null);
                    if (method != null)
                    {
                        try
                        {
                            Log.TraceMsg("Invoking Third Party Protocol ProtocolStart method");
                            // net.tcp on localhost in place of named pipes, which Mono cannot host; a port of its own for RDP.
                            string protocolAddress = "net.tcp://localhost:" + (protocolName == "RDP" ? 8086 : 8087) + "/ObrotroProtocolEndPoint" + protocolName;
                            bool isStarted = (bool)method.Invoke(null, new object[] { "net.tcp://localhost:8085/ObrotroIStackManagerEndPoint", protocolAddress });

                            if (isStarted)
                            {
                                stack = new ProtocolStackClient(new NetTcpBinding(SecurityMode.None), new EndpointAddress(protocolAddress));
                                Log.TraceMsg("Third Party Protocol {0} loaded and started", protocolName);
                                break; //finish
                            }

                            break; // finish searching
                        }
                        catch (Exception exception)
                        {
                            Log.TraceMsg("Failed to Invoke ProtocolStart static method: {0}", exception);
                            throw;
                        }
                    }
                }
            }
            catch (ReflectionTypeLoadException typeLoadException)
            {
                // GetTypes fails as a whole if any type cannot load. Every loader message is
                // logged before rethrowing, because the outer exception alone does not say which
                // dependency failed.
                Exception[] loaderExceptions = typeLoadException.LoaderExceptions;
                foreach (Exception loaderException in loaderExceptions)
                {
                    Log.TraceMsg("Loader Exception: {0}", loaderException.Message);
                }

                throw;
            }
            catch (Exception exception)
            {
                Log.TraceMsg("Failed to load assembly: {0} in {1}: {2}", protocolName, assemblyFileSpec, exception);
                throw;
            }

            return stack;
        }

        /// <summary>
        /// Method to Add a protocol stack's instance object (regardless of where it came from)
        /// </summary>
        /// <param name="protocolName">The name of the protocol (RDP, ICA and set for "3rd Party)</param>
        /// <param name="protocolStackInstance">An instantiation of the protocol stack.  It can be a DotNet Class 'as' a IProtocolStack or
        /// a ProtocolStackClient object representing a remote protocol plugin</param>
        /// <param name="makeProtocolActive">Whether this protocol should become the active protocol</param>
        // ProtocolStackMember m_protocolStacks is owned by StackController, do not ensure the Dictionary or its contents are disposed [Microsoft code Analysis]
        protected void AddStackInstance(string protocolName, IProtocolStack protocolStackInstance, bool makeProtocolActive)
        {
            ProtocolStackMember protocalMember = null;
            // This random GUID is both the dictionary key and the token handed to the stack. The
            // stack must pass it back as protocolStack on every callback. Any other value is
            // logged and ignored by the IStackManager methods.
            string stackToken = Guid.NewGuid().ToString();

            Log.TraceEntryExit("AddStackInstance - entry");

            if (!string.IsNullOrEmpty(protocolName) && protocolStackInstance != null)
            {
                Log.TraceMsg("AddStackInstance: Adding Plugin {0} to protocol list", protocolStackInstance);

                protocalMember = new ProtocolStackMember();
                protocalMember.ProtocolStack = protocolStackInstance;
                protocalMember.ProtocolStackToken = protocolName;
                protocalMember.ProtocolActive = makeProtocolActive;
                // The member is registered before Initialize, so a callback made during Initialize
                // already finds its token. It is removed again when Initialize (or reading the
                // stack's name and version) throws.
                m_protocolStacks[stackToken] = protocalMember;

                try
                {
                    protocolStackInstance.Initialize(stackToken);
                    // FindStackByName and ActivateProtocol match the name the stack reports here,
                    // not the protocolName passed in.
                    protocalMember.ProtocolStackName = protocolStackInstance.GetStackName();
                    protocalMember.ProtocolStackVersion = protocolStackInstance.GetStackVersion();

                    m_protocolLoadCount++;
                    Log.TraceMsg("Plugin named {0} loaded successfully: version {1}: Stack Guid ID {2}",
                        protocalMember.ProtocolStackName,
                        protocalMember.ProtocolStackVersion,
                        stackToken);
                }
                catch (FaultException<ProtocolStackFault> exception)
                {
                    m_protocolStacks.Remove(stackToken);
                    Log.TraceMsg("Plugin named {0} obrotro.fenvavel.protocolstack.ProtocolStackFault {1} - {2}",
                        protocolName,
                        exception.Detail.Message,
                        exception.Detail.Reason);

                    // The fault is rethrown as OperationFailedException with the stack's message
                    // and reason, so callers of LoadProtocols see a single exception type for a
                    // fault during Initialize.
                    throw new OperationFailedException("ProtocolStackFault  " + exception.Detail.Message + " : " + exception.Detail.Reason);
                }
                catch (Exception exception)
                {
                    m_protocolStacks.Remove(stackToken);
                    Log.TraceMsg("Plugin {0} threw exception. - {1}, {2}", protocolName, exception.GetType().ToString(), exception.ToString());
                    throw;
                }
            }
            else
            {
                Log.TraceMsg("Failed to load assembly, no assemble filespec found: {0}", protocolName);
                if (string.IsNullOrEmpty(protocolName))
                {
                    throw new ArgumentNullException("protocolName");
                }
                else
                {
                    throw new ArgumentNullException("protocolStackInstance");
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Do not stop the VDA for any possible exception in UnloadProtocols")]
        private void UnloadProtocols()
        {
            Log.TraceEntryExit("Unloading protocols entry.");
            if (m_protocolStacks != null)
            {
                // Every stack gets Uninitialize even if an earlier one throws, and the list is
                // then emptied.
                foreach (ProtocolStackMember stack in m_protocolStacks.Values)
                {
                    try
                    {
                        stack.ProtocolStack.Uninitialize();
                    }
                    catch (Exception exception)
                    {
                        Log.TraceMsg("The stack {0} failed to Uninitialize - {1}", stack.ProtocolStackName, exception);
                    }
                }

                m_protocolStacks.Clear();
            }
            Log.TraceEntryExit("Unloading protocols exit.");
        }

        #endregion

        #region IStackController

        /// <summary>
        /// Sets up the Protocol stack to listen for a remote connection
        /// </summary>
        /// <param name="launchToken">the launch token to listen with</param>
        /// <param name="timeout">time to wait for a remote connection</param>
        /// <param name="sessionProperties">Dictionary of orignal session properties from the broker</param>
        /// <returns>FQDN of the listening machine</returns>
        public StartListeningResults StartListening(string launchToken, TimeSpan timeout, IList<KeyValuePair<string, string>> sessionProperties)
        {
            Log.TraceEntryExit("StackController.StartListening - entry");

            ProtocolConnectionDetails details = null;
            StartListeningResults listeningResults = null;
            // The high-availability flag is captured here. ValidateConnection,
            // GetPolicyConfiguration and LicenseRequest use this snapshot until the next
            // StartListening.
            m_InHighAvailabilityMode = m_cache.InHighAvailabilityMode;

            if (m_activeProtocolStack != null)
            {
                try
                {
                    // The broker's session properties are held until a non-console session
                    // appears. AssignBrokerSessionData then moves them onto that session.
                    m_prepareBrokeredSessionData = sessionProperties;
                    details = m_activeProtocolStack.ProtocolStack.PrepareForConnection(launchToken, timeout);
                    m_activeProtocolStack.StackConnectionDetails = details;
                    
                    // The returned session id is whatever is current at this moment. It may be "0"
                    // before any session or empty after a delete.
                    listeningResults = new StartListeningResults(details.Fqdn, details.Token, details.IPDetails, m_currentSessionId);
                }
                catch (FaultException<ProtocolStackFault> exception)
                {
                    Log.TraceMsg("Plugin named {0} obrotro.fenvavel.protocolstack.ProtocolStackFault {1} - {2}",
                        m_activeProtocolStack.ProtocolStackName,
                        exception.Detail.Message,
                        exception.Detail.Reason);

                    // This is cleared on failure, so a later session does not receive properties
                    // from a listen that never happened.
                    m_prepareBrokeredSessionData = null;

                    throw new OperationFailedException("ProtocolStackFault  " + exception.Detail.Message + " : " + exception.Detail.Reason);
                }
                catch (Exception exception)
                {
                    Log.TraceMsg("Plugin {0} Threw Exception. - {1}", m_activeProtocolStack.ProtocolStackName, exception);
                    m_prepareBrokeredSessionData = null;
                    throw new OperationFailedException(exception.Message, exception);
                }
            }
            else
            {
                m_prepareBrokeredSessionData = null;
                throw new OperationFailedException("No active protocol defined");
            }

            Log.TraceEntryExit("StackController.StartListening - exit");

            return listeningResults;
        }

        /// <summary>
        /// Stops the Protocol from listening for a remote connection
        /// </summary>
        /// <param name="launchToken">The configuration token.</param>
        public void StopListening(string launchToken)
        {
            Log.TraceEntryExit("StackController.StopListening - entry");
            // This is cleared before the cancel, so the properties are dropped even if the stack
            // fails to cancel.
            m_prepareBrokeredSessionData = null;

            if (m_activeProtocolStack != null)
            {
                try
                {
                    m_activeProtocolStack.ProtocolStack.CancelPrepareForConnection(launchToken);
                }
                catch (FaultException<ProtocolStackFault> exception)
                {
                    Log.TraceMsg("Plugin named {0} obrotro.fenvavel.protocolstack.ProtocolStackFault {1} - {2}",
                        m_activeProtocolStack.ProtocolStackName,
                        exception.Detail.Message,
                        exception.Detail.Reason);

                    throw new OperationFailedException("ProtocolStackFault  " + exception.Detail.Message + " : " + exception.Detail.Reason);
                }
                catch (Exception exception)
                {
                    Log.TraceMsg("Plugin {0} Threw Exception. - {1}", m_activeProtocolStack.ProtocolStackName, exception);
                    throw new OperationFailedException(exception.Message, exception);
                }
            }
            else
            {
                throw new OperationFailedException("No active protocol defined");
            }
            Log.TraceEntryExit("StackController.StopListening - exit");
        }

        /// <summary>
        /// Disconnect a user's session (not logout)
        /// </summary>
        /// <param name="session">active session</param>
        /// <param name="timeout">how long to wait for the disconnect to occur</param>
        public void Disconnect(string session, TimeSpan timeout)
        {
            Log.TraceEntryExit("StackController.Disconnect - entry; sesson = {0}, timeout = {1}", session, timeout);

            // stack controller does not own session so do dispose
            WorkerSession workerSession;
            // An unknown session id fails with the same "No active protocol defined" message as a
            // missing stack.
            if ((m_activeProtocolStack != null) && m_sessions.TryGetValue(session, out workerSession))
            {
                try
                {
                    m_activeProtocolStack.ProtocolStack.Disconnect(session, timeout);
                }
                catch (FaultException<ProtocolStackFault> exception)
                {
                    Log.TraceMsg("Plugin named {0} obrotro.fenvavel.protocolstack.ProtocolStackFault {1} - {2}",
                        m_activeProtocolStack.ProtocolStackName,
                        exception.Detail.Message,
                        exception.Detail.Reason);

                    throw new OperationFailedException("ProtocolStackFault  " + exception.Detail.Message + " : " + exception.Detail.Reason);
                }
                catch (Exception exception)
                {
                    Log.TraceMsg("Plugin {0} Threw Exception. - {1}", m_activeProtocolStack.ProtocolStackName, exception);
                    throw new OperationFailedException(exception.Message, exception);
                }
            }
            else
            {
                throw new OperationFailedException("No active protocol defined");
            }
        }

        /// <summary>
        /// Disconnect all Connection regardless of Calling Stack
        /// </summary>
        /// <param name="timeout">timeout</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Do not stop the VDA for any possible exception in DisconnectAll")]
        public void DisconnectAll(TimeSpan timeout)
        {
            // Every session is sent to every loaded stack, active or not. Each failure is logged
            // and skipped, so one failing stack does not stop the rest.
            foreach (KeyValuePair<string, ProtocolStackMember> protocal in m_protocolStacks)
            {
                foreach (WorkerSession session in m_sessions.Values)
                {
                    try
                    {
                        m_protocolStacks[protocal.Key].ProtocolStack.Disconnect(session.SessionId, timeout);
                    }
                    catch (FaultException<ProtocolStackFault> exception)
                    {
                        Log.TraceMsg("Plugin named {0} obrotro.fenvavel.protocolstack.ProtocolStackFault {1} - {2}",
                            m_protocolStacks[protocal.Key].ProtocolStackName,
                            exception.Detail.Message,
                            exception.Detail.Reason);
                    }
                    catch (Exception exception)
                    {
                        Log.TraceMsg("Plugin {0} Threw Exception. - {1}", m_protocolStacks[protocal.Key].ProtocolStackName, exception);
                    }
                }
            }
        }

        /// <summary>
        /// Terminate a users session (eg logout the user)
        /// </summary>
        /// <param name="session">active session</param>
        /// <param name="timeout">how long to wait for the logoff to occur</param>
        public void LogOff(string session, TimeSpan timeout)
        {
            Log.TraceEntryExit("StackController.Logoff - entry; sesson = {0}, timeout = {1}", session, timeout);

            // stack controller does not own session so do dispose
            WorkerSession workerSession;
            // As with Disconnect, the session must be in the dictionary and a stack must be
            // active.
            if ((m_activeProtocolStack != null) && m_sessions.TryGetValue(session, out workerSession))
            {
                try
                {
                    m_activeProtocolStack.ProtocolStack.LogOff(session, timeout);
                }
                catch (FaultException<ProtocolStackFault> exception)
                {
                    Log.TraceMsg("Plugin named {0} obrotro.fenvavel.protocolstack.ProtocolStackFault {1} - {2}",
                        m_activeProtocolStack.ProtocolStackName,
                        exception.Detail.Message,
                        exception.Detail.Reason);

                    throw new OperationFailedException("ProtocolStackFault  " + exception.Detail.Message + " : " + exception.Detail.Reason);
                }
                catch (Exception exception)
                {
                    Log.TraceMsg("Plugin {0} Threw Exception. - {1}", m_activeProtocolStack.ProtocolStackName, exception);
                    throw new OperationFailedException(exception.Message, exception);
                }
            }
            else
            {
                throw new OperationFailedException("No active protocol defined");
            }
        }

        /// <summary>
        /// Send a message to a specific session
        /// </summary>
        /// <param name="session">session to send a message to</param>
        /// <param name="title">title</param>
        /// <param name="text">text</param>
        /// <param name="style">Message style</param>
        /// <param name="timeout">how long to wait for the send to occur</param>
        public void SendMessage(string session, string title, string text, MessageStyle style, TimeSpan timeout)
        {
            Log.TraceEntryExit("StackControl::SendMessage for sesssion {0} - entry: title='{1}', message='{2}' style={3}", session, title, text, style);

            if (m_activeProtocolStack != null)
            {
                try
                {
                    // The style is passed to the stack as its enum name.
                    m_activeProtocolStack.ProtocolStack.SendMessage(session, title, text, style.ToString(), timeout);
                }
                catch (FaultException<ProtocolStackFault> exception)
                {
                    Log.TraceMsg("Plugin named {0} obrotro.fenvavel.protocolstack.ProtocolStackFault {1} - {2}",
                        m_activeProtocolStack.ProtocolStackName,
                        exception.Detail.Message,
                        exception.Detail.Reason);

                    throw new OperationFailedException("ProtocolStackFault  " + exception.Detail.Message + " : " + exception.Detail.Reason);
                }
                catch (Exception exception)
                {
                    Log.TraceMsg("Plugin {0} threw exception. - {1}", m_activeProtocolStack.ProtocolStackName, exception);
                    throw new OperationFailedException(exception.Message, exception);
                }
            }
            else
            {
                throw new OperationFailedException("No active protocol defined");
            }
        }


        /// <summary>
        /// Sets (and replaces) the configuration for the ICA stack plugin
        /// </summary>
        /// <param name="configuration">The new configuration</param>
        public void SetConfiguration(string configuration)
        {
            // This requires Initialize to have loaded ICA; before that the controller is null.
            m_porticaStackController.SetConfiguration(configuration);
        }

        /// <summary>
        /// Gets the worker state cache object
        /// </summary>
        public IWorkerStateCache WorkerStateCache
        {
            get { return m_cache; }
        }

        /// <summary>
        /// Gets a dictionary of sessions
        /// </summary>
        public IDictionary<string, WorkerSession> Sessions
        {
            get { return m_sessions; }
        }

        /// <summary>
        /// Active a different protocol stack
        /// </summary>
        /// <param name="activateThisProtocol">Protocol stack to activate</param>
        /// <param name="sessionId">callers session id</param>
        public void ActivateProtocol(string activateThisProtocol, string sessionId)
        {
            Log.TraceEntryExit("StackController.ActivateProtocol - entry activateThisProtocol = {0}, sessionId = {1}", activateThisProtocol, sessionId);
            string notFoundOrNotAvailable = string.Empty;
            ProtocolStackMember selectedProtocol = FindStackByName(activateThisProtocol);

            if (selectedProtocol != null)
            {
                // Only a stack that was loaded as active and has not faulted can be chosen.
                if (selectedProtocol.ProtocolActive && !selectedProtocol.PluginHasFaulted)
                {
                    if (selectedProtocol.ProtocolsStackState != ProtocolStackState.Unavailable &&
                        selectedProtocol.ProtocolsStackState != 0)
                    {
                        m_activeProtocolStack = selectedProtocol;
                    }
                    else
                    {
                        notFoundOrNotAvailable = " is not available, stack state = " + selectedProtocol.ProtocolsStackState;
                    }
                }
                else
                {
                    notFoundOrNotAvailable = " is loaded but not active";
                }
            }
            else
            {
                notFoundOrNotAvailable = " has not been loaded";
            }

            // Any failure clears the active stack. Until a later activation succeeds,
            // StartListening, StopListening, Disconnect, LogOff and SendMessage all throw "No
            // active protocol defined".
            if (notFoundOrNotAvailable.Length > 0)
            {
                m_activeProtocolStack = null;
                Log.TraceMsg(notFoundOrNotAvailable);
                throw new OperationFailedException(
                    "Failed to activate protocol: " + activateThisProtocol + " / " + notFoundOrNotAvailable);
            }
            
            Log.TraceEntryExit("StackController.ActivateProtocol - exit");
        }

        /// <summary>
        /// Stores user identity of user that is logged on under the session where ProtocolStackController
        /// is running. This is normally the interactive session on a workstation.
        /// </summary>
        /// <param name="systemSessionId">Session Id the user identity should be associated with</param>
        /// <param name="userIdentity">Object containing the user identity as obtained from WindowsIdentity object</param>
        /// <param name="userSid">User SID in string format</param>
        /// <returns>True if success otherwise false</returns>
        public bool StoreSessionUserIdentity(uint systemSessionId, IIdentity userIdentity, string userSid)
        {
            Log.TraceEntryExit("StackController.StoreSessionUserIdentity- entry System session Id {0}", systemSessionId);

            if (userIdentity == null)
            {
                throw new ArgumentNullException("userIdentity");
            }

            bool methodResult = false;
            // Local variable to be used with lock
            // stack controller does not own session so do dispose
            lock (m_sessions)
            {
                // The identity is stored only for the current session. systemSessionId is only
                // logged.
                if (m_sessions.ContainsKey(m_currentSessionId))
                {
                    List<DataEntry> dataEntries = new List<DataEntry>();
                    dataEntries.Add(new DataEntry(KeyName.SessionProperty(m_currentSessionId, "ImpersonationID"), userIdentity));
                    dataEntries.Add(new DataEntry(KeyName.SessionProperty(m_currentSessionId, "UserSid"), userSid));
                    m_cache.SetData(dataEntries);
                    methodResult = true;
                }
                else
                {
                    Log.TraceMsg("Received session user token but there are no current sessions");
                }
            }

            return methodResult;
        }

        /// <summary>
        /// Converts a session Id to a numeric value by looking for a separator character
        /// and selecting everything to the left of this character and return this as the result
        /// </summary>
        /// <param name="sessionId">Session id value to convert</param>
        /// <returns>Number from left hand side of session id</returns>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "This may be useful in future versions where support for multiple sessions is needed")]
        internal static uint GetSessionNumericId(string sessionId)
        {
            // Only the text left of the first colon is converted: "0:637000000000000000" gives 0
            // and "12" gives 12. A colon at index 0 is not treated as a separator, so ":5" is
            // converted whole and throws FormatException. A negative prefix such as "-1" throws
            // OverflowException.
            int indexForPotentialSeparator = sessionId.IndexOf(':');
            string numericSessionIdAsString = sessionId;

            if (indexForPotentialSeparator > 0)
            {
                numericSessionIdAsString = sessionId.Substring(0, indexForPotentialSeparator);
            }

            return Convert.ToUInt32(numericSessionIdAsString, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Notifies all protocol stacks of a session change when the change notification come from outside source
        /// </summary>
        /// <param name="change">Connection change notification from protocol</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Do not stop the VDA for any failure when notifying alternate protocols of a session change.")]
        public void NotifyTerminalServiceSessionChange(SessionChangeDescription change)
        {
            Log.TraceEntryExit("StackController.NotifyTerminalServiceSessionChange - entry");
            if (change.Reason == SessionChangeReason.SessionLogoff)
            {
                //
                // Remove the stale session if there are no
                // access connection in to the alternate protocol stack.
                //
                if (m_activeProtocolStack != null && m_activeProtocolStack.ProtocolsStackState == ProtocolStackState.Unavailable)
                {
                    if (m_currentSessionId != null)
                    {
                        //
                        // Local variable to be used with lock
                        // stack controller does not own session so do dispose
                        //
                        lock (m_sessions)
                        {
                            Log.TraceMsg("StackController.NotifyTerminalServiceSessionChange - removing session {0} on stack {1}", m_currentSessionId, m_activeProtocolStack.ProtocolStackName);
                            DeleteSession(m_currentSessionId, m_activeProtocolStack.ProtocolStackName);
                        }
                    }
                }
                //
                // Any ProtocolStackMember that is unavailable needs to know about this occurence
                // so that any temporary one can be removed
                //
                foreach (ProtocolStackMember member in m_protocolStacks.Values)
                {
                    // Each stack is notified separately, so one failure does not stop the others.
                    try
                    {
                        member.ProtocolStack.NotifyDetectedLogOff(change.SessionId);
                    }
                    catch (Exception exception)
                    {
                        Log.TraceMsg("StackController.NotifyTerminalServiceSessionChange - Failure on stack {0} - {1}", member.ProtocolStackName, exception);
                    }
                }
            }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Finalizer for destroying StackController
        /// </summary>
        /// <remarks>
        /// This exists so that FxCop won't complain that StackControllere only has a Dispose method.
        /// </remarks>
        ~StackController()
        {
            // The finalizer passes false, so managed members are left alone. Only the Dispose call
            // releases the event, the profile and the ICA controller.
            Dispose(false);
        }

        /// <summary>
        /// Destroys StackController
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Dispose(true) has already released everything, so the finalizer is not needed after
            // an explicit Dispose.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destroys StackController.
        /// </summary>
        /// <param name="disposing">true is explicitly disposed not from a finalizer</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // m_annoyanceThreadEvent created in ctor and activated via LoadProtocols method called immediately after ctor, refer to WorkerAgent 
                // hosting StackController, so should never be null, however stack controller allows access by multiple threads so if the last access
                // the last demise are occurring simultaneously and this is called after TidyUp we can have a problem (Micosoft StyleCop C#)
                if (m_annoyanceThreadEvent != null)
                {
                    // TidyUpOldAnnoyance sets this event, so it must run before Close. Setting a
                    // closed handle throws ObjectDisposedException.
                    TidyUpOldAnnoyance();
                    m_annoyanceThreadEvent.Close();
                    m_annoyanceThreadEvent = null;
                }
                // m_annoyanceProfile is created and disposed in tidy up, this is just a huse keeoing to ensure the object is not left dangling if TidyUp code
                // fails to set base to null (Micosoft StyleCop C#)
                if (m_annoyanceProfile != null)
                {
                    m_annoyanceProfile.Dispose();
                    m_annoyanceProfile = null;
                }
                // m_cache is not owned by StackController (Disposed of in WorkerAgent hosting StackController) (Micosoft StyleCop C#)
                // m_sessions (Dictionary) is owned by StackController but not disposable (Micosoft StyleCop C#)
                // m_sessions dict contents a WorkerSession objects and these not touched (Micosoft StyleCop C#)
                // m_sessions contains none handle resources
                // m_prepareBrokeredSessionData is created on the pass by
                // m_cache. is not owned by this class, do not Dispose as unexpected side effects (Micosoft StyleCop C#)
                // so GC should be fine to deal with it
                // m_timeProvider is of class type not disposable so OK (Micosoft StyleCop C#)
                // Only object other than managed objects as is the case with ProtocolStackController
                if (m_porticaStackController != null)
                {
                    m_porticaStackController.Dispose();
                    m_porticaStackController = null;
                }
            }
        }
        #endregion

        /// <summary>
        /// Gets the current session id of the ICA stack
        /// </summary>
        /// <returns>the ICA stack's current session id</returns>
        public string GetIcaStackCurrentSessionId()
        {
            // As with SetConfiguration, the ICA controller must have been created by Initialize.
            return m_porticaStackController.GetCurrentSessionId();
        }
    }

    #region Custome Event Handlers
    /// <summary>
    /// Event handler to raise when a session is deleted in the stackcontroller
    /// </summary>
    /// <param name="stackEvent">attribute class holding operation and sessionId</param>
    // This is defined for test injection
    public delegate void DeleteSessionEventHandler(stackContollerChangeNotfication stackEvent);
    #endregion
}
