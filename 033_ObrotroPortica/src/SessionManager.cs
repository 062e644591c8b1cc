using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Net;

using Obrotro;
using Obrotro.Portica;
using Obrotro.Utils.Diagnostics;
using Obrotro.Portica.FiniteStateMachine;
using Obrotro.Portica.Interop;
using Obrotro.Portica.Utils;

namespace Obrotro.Portica
{
    /// <summary>
    /// Owns one FSM per session ID in m_fsm. All reads and writes of the map take a lock on the map
    /// itself. Events reach the FSMs either directly on the caller's thread or queued through
    /// CtxThreadPool.
    /// </summary>
    class SessionManager 
    {
        /// <summary>
        /// The values double as indices into m_sasEvents. EventCount must stay last because it
        /// sizes that array.
        /// </summary>
        enum EventType
        {
            Shutdown,
            LocalSAS,
            EventCount
        }

        /// <summary>
        /// Milliseconds. ICA connection callbacks wait at most this long for a console session.
        /// </summary>
        private const int ConsoleSessionReadyTimeout = 60000;

        private string m_domain = String.Empty;
        private string m_username = String.Empty;
        private string m_rdpBrokeredUser = String.Empty;
        private string m_rdpBrokeredDomain = String.Empty;
        private string m_rdpAdminTakeoverUser = String.Empty;
        private string m_rdpAdminTakeoverDomain = String.Empty;
        private Dictionary<uint, IPorticaFsm> m_fsm;
        private bool m_bUsingCredProvider;
        private object m_icaDisplayLock;
        private DisplayManager m_icaDisplay;
        private System.Threading.ManualResetEvent m_consoleSessionReadyEvent;
        private volatile Thread m_sasThread;
        private EventWaitHandle[] m_sasEvents;

        public SessionManager()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            m_icaDisplayLock = new object();
            m_fsm = new Dictionary<uint, IPorticaFsm>();

            Single<ExitHandlers>.instance.Register(new ExitHandlers.Handler(SessionManagerHandler));
            m_consoleSessionReadyEvent = new ManualResetEvent(false);

            // Disconnect notices are forwarded to every FSM from construction onward, even before
            // Initialize creates any FSM.
            Single<StackManager>.instance.IcaDisconnect +=  new StackManager.DisconnectEvent(Session_IcaDisconnect);

            trace.Exit();
        }

        public bool IsUsingCredProvider
        {
            get { return m_bUsingCredProvider; }
        }

        // Initialize
        // @return :
        // 
        public bool Initialize()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            bool bInitialized = false;

            lock (m_fsm)
            {
                OperatingSystem os = Environment.OSVersion;
                // A Windows NT version with Major 6 or higher selects the credential provider
                // path. This flag then chooses the FSM types created everywhere else in this
                // class.
                if (os.Platform == PlatformID.Win32NT && os.Version.Major >= 6)
                {
                    m_bUsingCredProvider = true;
                    trace.Log("Winlogon is using the newer credential provider architecture.");
                }

                // Get all existing sessions on this machine
                try
                {
                    WTS_SESSION_INFO[] sessionInfo;
                    if (!Wtsapi32.WTSEnumerateSessions(Wtsapi32.WTS_CURRENT_SERVER_HANDLE, 0, 1, out sessionInfo))
                    {
                        int error = Marshal.GetLastWin32Error();
                        // On the older Winlogon path, this specific error is treated as the boot
                        // case, and only a session 0 FSM is created.
                        if (error == Win32Errors.RPC_S_INVALID_BINDING)
                        {
                            // This is our special case to detect whether we are booting or we are not.
                            if (m_bUsingCredProvider)
                            {
                                // We're not using this approach on Windows Vista or later, so assert.
                                trace.Log("WTSEnumerateSessions errored with RPC_S_INVALID_BINDING ON Vista or greater!!");
                            }
                            else
                            {
                                trace.Log("WTSEnumerateSessions returned RPC_S_INVALID_BINDING. Most likely Portica is booting.");

                                // Create FSM for session 0 only.
                                IPorticaFsm xpMainFsm = new XpMainFsm(false);
                                // Built directly rather than through CreateFsm, so no stress
                                // events are raised and Initialized is not checked here. The loop
                                // at the end of Initialize still checks it.
                                xpMainFsm.BuildFsm(0);
                                m_fsm.Add(0, xpMainFsm);

                                trace.Log("Set ConsoleSessionReadyEvent to available.");
                                // The console is treated as ready at once in the boot case, so ICA
                                // connection callbacks do not wait.
                                m_consoleSessionReadyEvent.Set();
                            }
                        }
                        else
                        {
                            trace.Log("WTSEnumerateSessions failed with error = {0}", error);
                        }
                    }
                    else
                    {
                        // successfully got sessions
                        trace.Log("WTSEnumerateSessions returned true");

                        foreach (WTS_SESSION_INFO session in sessionInfo)
                        {
                            trace.Log("Session: {0}, Id = {1}, state = {2}", session.WinStationName, session.SessionId, session.State.ToString());

                            // Session names are upper-cased, and a null name becomes empty, so the
                            // "CONSOLE" and "RDP" checks below ignore case and never throw on a
                            // null name.
                            string sessionName = (session.WinStationName == null) ? String.Empty : session.WinStationName.ToUpper();

                            // Need this for stack manager to wait until the console session is ready before
                            // CGP can bang on ICA connection.
                            if (sessionName == "CONSOLE")
                            {
                                trace.Log("Set ConsoleSessionReadyEvent to available.");
                                m_consoleSessionReadyEvent.Set();
                            }

                            if (m_bUsingCredProvider)
                            {	// Vista or greater.

                                if (sessionName == "CONSOLE")
                                {
                                    // Portica boots up in session 0 or there's a console session.
                                    // We would have to create FSMs for them when "Portica" boots up
                                    // because the Vista logonui doesn't exist.
                                    IPorticaFsm mainFsm = CreateFsm(session.SessionId, WTS_CLIENTPROTOCOLTYPE.Console);
                                    m_fsm.Add(session.SessionId, mainFsm);
                                }
                                else if (sessionName.StartsWith("RDP") && session.State != WTS_CONNECTSTATE_CLASS.WTSListen)
                                {
                                    // Portica boots up in session 0 or there's an RDP session.
                                    // We would have to create FSMs for them when "Portica" boots up
                                    // because the Vista logonui doesn't exist.
                                    IPorticaFsm mainFsm = CreateFsm(session.SessionId, WTS_CLIENTPROTOCOLTYPE.Rdp);
                                    m_fsm.Add(session.SessionId, mainFsm);
                                }									
                            }
                            else
                            {   // XP
                                // On XP, session 0 gets an FSM in any connection state, with its
                                // protocol taken from the session name.
                                if (session.SessionId == 0)
                                {   // if we are booting up, we need to create FSM for session 0

                                    if (sessionName.StartsWith("RDP"))
                                    {
                                        IPorticaFsm xpMainFsm = CreateFsm(0, WTS_CLIENTPROTOCOLTYPE.Rdp);
                                        m_fsm.Add(0, xpMainFsm);
                                    }
                                    else
                                    {
                                        IPorticaFsm xpMainFsm = CreateFsm(0, WTS_CLIENTPROTOCOLTYPE.Console);
                                        m_fsm.Add(0, xpMainFsm);
                                    }
                                }
                                else if (session.State == WTS_CONNECTSTATE_CLASS.WTSConnected)
                                {
                                    if (sessionName == "CONSOLE")
                                    {
                                        // CIMi SessionManager boots up when edgy Portica reboots
                                        // whene there's a console session.
                                        IPorticaFsm xpTempconFsm = CreateFsm(session.SessionId, WTS_CLIENTPROTOCOLTYPE.Console);
                                        m_fsm.Add(session.SessionId, xpTempconFsm);
                                    }

                                    else if (sessionName.StartsWith("RDP"))
                                    {
                                        // CIMi SessionManager boots up when edgy Portica reboots
                                        // whene there's an RDP session.
                                        IPorticaFsm xpTempRdpFsm = CreateFsm(session.SessionId, WTS_CLIENTPROTOCOLTYPE.Rdp);
                                        m_fsm.Add(session.SessionId, xpTempRdpFsm);
                                    }
                                }

                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    trace.Except(e);
                    throw e;
                }

                if (m_fsm == null)
                {
                    trace.Log("Finite State Machine Initialization failure.");
                }

                Single<GinaManager>.instance.Initialize();
                Single<StackManager>.instance.Initialize();
                bInitialized = Single<KVMControl>.instance.Initialize();
                Single<VCDManager>.instance.Start();

                // create event to allow us to watch for local SAS messages
                m_sasEvents = new EventWaitHandle[(int)EventType.EventCount];
                // The array is sized by EventCount and indexed by casting each EventType, so a new
                // event kind must be added to the enum before EventCount for the array and the
                // loop in SasThreadMain to pick it up. Both handles are auto-reset, so each Set
                // wakes the SAS thread exactly once.
                m_sasEvents[(int)EventType.Shutdown] = new EventWaitHandle(false, EventResetMode.AutoReset);
                // This is a named kernel event in the Global namespace, so another process in any
                // session can signal a local SAS by opening the same name. If the event already
                // exists, this opens the existing one rather than creating a separate event.
                m_sasEvents[(int)EventType.LocalSAS] = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\PicaSASEvent");   

                // Start the use raise event thread
                m_sasThread = new Thread(new ThreadStart(SasThreadMain));
                m_sasThread.Start();
            
                // No FSM at all, for example when WTSEnumerateSessions failed with an error other
                // than RPC_S_INVALID_BINDING, makes Initialize return false. The managers and the
                // SAS thread above are already started by then.
                if (m_fsm.Count == 0)
                {
                    bInitialized = false;
                    trace.Log("No FSM initialized");
                }
                else
                {
                    foreach (IPorticaFsm fsm in m_fsm.Values)
                    {
                        // The result is true only when every FSM reports Initialized. The loop
                        // stops at the first one that does not. This overrides the KVMControl
                        // result from above.
                        bInitialized = fsm != null && fsm.Initialized;
                        if (!bInitialized)
                        {
                            trace.Log(fsm + " failed to Initialized.");
                            break;
                        }
                    }
                }
            }

            trace.Exit("Return:{0}", bInitialized);
            return bInitialized;
        }

        // CreateFsm
        // @params :  client protocol type
        // @return :  return FSM
        // 
        private IPorticaFsm CreateFsm(uint sessionId, WTS_CLIENTPROTOCOLTYPE clientProtocolType)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            IPorticaFsm fsm = null;

            if (m_bUsingCredProvider)
            {	// Vista or greater.
                trace.Log("OS is Vista or greater");
                // On the credential provider path, one FSM type serves both protocols, and the RDP
                // flag selects its behaviour. CreateFsm returns null when the FSM failed to
                // initialize.
                fsm = new VistaMainFsm(clientProtocolType == WTS_CLIENTPROTOCOLTYPE.Rdp); 
                fsm.BuildFsm(sessionId);
                if (!fsm.Initialized)
                {
                    trace.Log("Initialize failed");
                    fsm = null;
                }
            }
            else
            {	// WinXP.
                trace.Log("OS is WinXP");

                // On XP, session 0 always gets the main FSM, whatever the protocol. Only other
                // sessions get the temporary console or RDP FSMs.
                if (sessionId == 0)
                {	// a new Gina logon
                    trace.Log("We are getting new Gina notification for session 0");

                    fsm = new XpMainFsm(clientProtocolType == WTS_CLIENTPROTOCOLTYPE.Rdp);
                    fsm.BuildFsm(0);
                    if (!fsm.Initialized)
                    {
                        trace.Log("Initialize failed");
                        fsm = null;
                    }
                }
                else if (clientProtocolType == WTS_CLIENTPROTOCOLTYPE.Console) 
                {	// temporary console FSM
                    trace.Log("This is a temporary console session");

                    fsm = new XpTempConsoleFsm();
                    fsm.BuildFsm(sessionId);
                    if (!fsm.Initialized)
                    {
                        trace.Log("Initialize failed");
                        fsm = null;
                    }
                }
                else if (clientProtocolType == WTS_CLIENTPROTOCOLTYPE.Rdp) 
                {	// temporary rdp FSM
                    trace.Log("This is a temporary RDP session");

                    fsm = new XpTempRdpFsm();
                    fsm.BuildFsm(sessionId);
                    if (!fsm.Initialized)
                    {
                        trace.Log("Initialize failed");
                        fsm = null;
                    }
                }
            }

            if (fsm != null)
            {
                // Stress events are raised only for FSMs that initialized. RDP sessions
                // additionally record a connect event.
                CDE.IcaStressEvent.NewSessionCreated(sessionId);
                if (clientProtocolType == WTS_CLIENTPROTOCOLTYPE.Rdp)
                {
                    CDE.IcaStressEvent.RdpConnect(sessionId);
                }
            }

            trace.Exit();
            return fsm;		
        }

        // Shutdown
        // @params none
        // cleanup all FSMs
        // prepare to shutdown Portica
        // set shutdown event in fsm
        //
        public void Shutdown()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            lock (m_fsm)
            {
                if (m_fsm.Values.Count > 0)
                {
                    // Each FSM is copied to an array before events are dispatched, because
                    // ProcessEvent can run handlers that call RemoveFsm on this same thread. The
                    // lock is re-entrant, so that removal succeeds, and enumerating the live
                    // Values collection during it would throw.
                    IPorticaFsm[] fsms = new IPorticaFsm[m_fsm.Values.Count];
                    m_fsm.Values.CopyTo(fsms, 0);

                    foreach (IPorticaFsm fsm in fsms)
                    {
                        fsm.Fsm.ProcessEvent(this, Events.Instance.ServiceStop, null);
                    }
                }
            }
        
            Single<GinaManager>.instance.Shutdown();

            // Shutdown the stack manager
            Single<StackManager>.instance.Dispose();
            // Release drops the singleton after disposal, so a later access creates a fresh
            // StackManager instead of reusing the disposed one.
            Single<StackManager>.release();  // make sure it is not re-initialized

            // Signal the thread to stop SAS processing
            m_sasEvents[(int)EventType.Shutdown].Set();

            // Wait form processing thread to exit (Less than timeout that still keeps within SCM Timeout
            if (m_sasThread != null && 
                (m_sasThread != Thread.CurrentThread) && 
                m_sasThread.IsAlive)
            {
                // The wait is bounded at 2000 ms so the service stop stays within the service
                // control manager's timeout. The thread is aborted if it has not exited by then.
                if (!m_sasThread.Join(2000))
                {
                    trace.Log(FunctionTraceLevel.Summary, "Session shutdown timed out - Aborting thread");
                    m_sasThread.Abort();
                }
                m_sasThread = null;
            }

            // A new delegate for the same target and method compares equal, so this removes the
            // handler registered in the constructor.
            Single<ExitHandlers>.instance.Unregister(new ExitHandlers.Handler(SessionManagerHandler));

            trace.Exit();
        }

        // NewGinaSession
        // @ params :
        // @return :
        // This means we need to turn off GINA logic, turn on Credential Provider logic.
        public bool NewGinaSession(uint sessionId, WTS_CLIENTPROTOCOLTYPE clientProtocolType)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            bool bResult = false;

            trace.Log("UsingCredProvider = " + m_bUsingCredProvider + " SessionId = " + sessionId + " protocol = " + clientProtocolType);

            // It's possible that we receive this message more than once.  
            // We need to clean up the previously created FSM
            if (m_fsm.ContainsKey(sessionId))
            {
                // On XP, session 0 gets its FSM from Initialize instead of from this path. A
                // second notification for session 0 therefore keeps the existing FSM untouched and
                // reports failure instead of replacing it.
                if (sessionId == 0 && !m_bUsingCredProvider)
                {   // We've established an alternate path to create an FSM for session 0.
                    // That's when GINA starts up a little later.  We need to prevent this
                    // from happening with the old logic.

                    trace.Log("XP session Zero is special.  We should never create FSM this way.");

                    return false;
                }


                // previous FSM exists, remove it
                trace.Log("There's a fsm already, remove it.");

                lock (m_fsm)
                {
                    IPorticaFsm existingFsm;
                    m_fsm.TryGetValue(sessionId, out existingFsm);
                    // The old FSM is taken out of the map before it is shut down. Anything its
                    // shutdown triggers then no longer finds it under this session ID.
                    m_fsm.Remove(sessionId);

                    // Shutdown the old FSM
                    if (existingFsm != null)
                    {
                        existingFsm.Shutdown();
                    }
                }
            }

            // create FSM
            IPorticaFsm newFsm = CreateFsm(sessionId, clientProtocolType);

            if (newFsm == null)
            {
                trace.Log("Failed to create FSM object");

                // failure
            } 
            else
            {
                lock (m_fsm)
                {
                    // it is possible that we receive another NotifyLogon call from the service (which will 
                    // trigger circuit breaker logic).  We can't just double up the console session.  We've seen cases 
                    // where we re-entered this function more than once.

                    if (newFsm.Fsm.GetCurrentStateName() == "ConLoggedOut")
                    {
                        bool bDuplicateSessionFound = false;
                        // This is a sentinel that is read only when bDuplicateSessionFound is
                        // true, so its value never reaches TryGetValue or Remove.
                        uint dupSessionId = 0xffffffff;
                        foreach (IPorticaFsm fsm in m_fsm.Values)
                        {
                            if (fsm.Fsm.GetCurrentStateName() == "ConLoggedOut")
                            {
                                trace.Log("Duplicate console session is found.  Remove it.");
                                bDuplicateSessionFound = true;
                                dupSessionId = fsm.Fsm.SessionId;
                                break;
                            }
                        }

                        if (bDuplicateSessionFound)
                        {
                            IPorticaFsm duplicateFsm;
                            m_fsm.TryGetValue(dupSessionId, out duplicateFsm);
                            m_fsm.Remove(dupSessionId);

                            // Shutdown the old FSM
                            if (duplicateFsm != null)
                            {
                                duplicateFsm.Shutdown();
                            }
                        }
                    }

 
                    // add fsm
                    m_fsm.Add(sessionId, newFsm);

                    // update "console session ready" event
                    if (newFsm.Fsm.GetCurrentStateName() == "ConLoggedOut")
                    {
                        trace.Log("Set ConsoleSessionReadyEvent to available.");
                        m_consoleSessionReadyEvent.Set();
                    }
                }

                bResult = true;
            }

            trace.Exit("Result = {0}", bResult);
            return bResult;
        }

        // NotifyLogon
        // @ params :
        // @return :
        // 
        public void NotifyLogon(uint sessionId, string user, string domain, uint sequenceId, bool bUserInRdpAdminGroup, out bool bHasActiveSession)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Cache the user information (we need this for  DisconnectUser logic)
            UpdateUser(domain, user);

            // Get corresponding FSM
            FsmLogonArg arg = new FsmLogonArg();
            arg.Username = (user != null) ? user : String.Empty;
            arg.Domain = (domain != null) ? domain : String.Empty;
            arg.SessionId = sessionId;
            arg.SequenceId = sequenceId;
            arg.bUserInRdpAdminGroup = bUserInRdpAdminGroup;

            IPorticaFsm fsm = null;
            bool bFound = false;
            lock (m_fsm)
            {
                bFound = m_fsm.TryGetValue(sessionId, out fsm);
            }
            
            if (!bFound)
            {
                trace.Log("State machine does not exist for the specified session ID!! Critical error occurred. sessionId = {0}", sessionId);
                bHasActiveSession = false;
                trace.Exit();
                return;
            }

            string rdpAdminTakeoverUser;
            string rdpAdminTakeoverDomain;
            GetRdpAdminTakeoverUser(out rdpAdminTakeoverUser, out rdpAdminTakeoverDomain);
            // User and domain are compared case-insensitively through ToUpper. SwitchRdp must
            // reach the FSM before Logon, so the RDP FSM is detached from the takeover user before
            // it processes the logon.
            if (!String.IsNullOrEmpty(rdpAdminTakeoverUser) && 
                rdpAdminTakeoverUser.ToUpper() == user.ToUpper() && 
                rdpAdminTakeoverDomain.ToUpper() == domain.ToUpper())
            {   // this means we are logging as a user whose process has taken over the newly created RDP FSM
                // We need to decouple them and tell RdpFSM to initialize conventionally.

                fsm.Fsm.ProcessEvent(this, Events.Instance.SwitchRdp, null);
            }

            // Deliver logon to FSM corresponding to sessionId
            fsm.Fsm.ProcessEvent(this, Events.Instance.Logon, arg);

            // This value is whatever the FSM wrote into arg while processing Logon. It defaults to
            // the field's initial value if no transition set it.
            bHasActiveSession = arg.bHasActiveSession;

            trace.Exit();
            return;
        }

        // NotifyLogoff
        // @ params :
        // @return :
        // 
        public void NotifyLogoff(uint sessionId, uint sequenceId)
        {
            NotifyLogoff(sessionId, sequenceId, false);
        }

        public void NotifyLogoff(uint sessionId, uint sequenceId, bool bIgnoreFailure)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Clean up the domain / user value
            UpdateUser(String.Empty, String.Empty);

            FsmLogoffArg arg = new FsmLogoffArg();
            arg.SequenceId = sequenceId;

            // Get corresponding FSM
            IPorticaFsm fsm = null;
            bool bFound = false;
            lock (m_fsm)
            {
                bFound = m_fsm.TryGetValue(sessionId, out fsm);
            }
            
            if (!bFound)
            {
            	// With bIgnoreFailure set, a missing session returns quietly, for callers that
            	// expect the session may already be gone.
            	if (bIgnoreFailure)
            	{
            		trace.Exit();
            		return;
            	}
            	
                trace.Log("State machine does not exist for the specified session ID!! Critical error occurred. sessionId = {0}", sessionId);
                trace.Exit();
                return;
            }

            // Deliver logoff to FSM corresponding to sessionId
            fsm.Fsm.ProcessEvent(this, Events.Instance.Logoff, arg);

            trace.Exit();
            return;
        }

        // ShellLaunchFailed
        // @params none
        // @return none
        // 
        public void ShellLaunchFailed(uint sessionId)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Get corresponding FSM
            IPorticaFsm fsm = null;
            bool bResult = false;

            lock (m_fsm)
            {
                bResult = m_fsm.TryGetValue(sessionId, out fsm);
            }

            if (!bResult)
            {
                trace.Log("State machine does not exist for the specified session ID!! Critical error occurred. sessionId = {0}", sessionId);
                trace.Exit();
                return;
            }

            // Deliver event to FSM corresponding to sessionId
            fsm.Fsm.ProcessEvent(this, Events.Instance.IcaShellFailure, null);

            trace.Exit();
        }

        // CancelIcaConnection
        // @params none
        // @return none
        // 
        public void CancelIcaConnection(uint sessionId)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Get corresponding FSM
            IPorticaFsm fsm = null;
            bool bResult = false;
            lock (m_fsm)
            {
                bResult = m_fsm.TryGetValue(sessionId, out fsm);
            }

            if (!bResult)
            {
                trace.Log("State machine does not exist for the specified session ID!! Critical error occurred. sessionId = {0}", sessionId);
                trace.Exit();
                return;
            }

            // Deliver event to FSM corresponding to sessionId
            fsm.Fsm.ProcessEvent(this, Events.Instance.IcaCancel, null);

            trace.Exit();
        }

        // SessionLock
        // @params none
        // @return none
        // 
        public void SessionLock(uint sessionId)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Get corresponding FSM
            IPorticaFsm fsm = null;
            bool bResult = false;
            lock (m_fsm)
            {
                bResult = m_fsm.TryGetValue(sessionId, out fsm);
            }

            if (!bResult)
            {
                trace.Log("State machine does not exist for the specified session ID!! Critical error occurred. sessionId = {0}", sessionId);
                trace.Exit();
                return;
            }

            // Deliver event to FSM corresponding to sessionId
            fsm.Fsm.ProcessEvent(this, Events.Instance.Lock, null);

            trace.Exit();
        }

        // SessionUnlock
        // @params none
        // @return none
        // 
        public void SessionUnlock(uint sessionId)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Get corresponding FSM
            IPorticaFsm fsm = null;
            bool bResult = false;
            lock (m_fsm)
            {
                bResult = m_fsm.TryGetValue(sessionId, out fsm);
            }

            if (!bResult)
            {
                trace.Log("State machine does not exist for the specified session ID!! Critical error occurred. sessionId = {0}", sessionId);
                trace.Exit();
                return;
            }

            // Deliver event to FSM corresponding to sessionId
            fsm.Fsm.ProcessEvent(this, Events.Instance.Unlock, null);

            trace.Exit();
        }

        // MachineShutdown
        // @params none
        // @return none
        // 
        public void MachineShutdown(uint sessionId)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Get corresponding FSM
            FsmPowerdownArg arg = new FsmPowerdownArg();
            arg.Reason = ICA.EXTENDED_TERMINATE_REASONS.SHUTDOWN;

            IPorticaFsm fsm = null;
            bool bResult = false;
            lock (m_fsm)
            {
                bResult = m_fsm.TryGetValue(sessionId, out fsm);
            }

            if (!bResult)
            {
                trace.Log("State machine does not exist for the specified session ID!! Critical error occurred. sessionId = {0}", sessionId);
                trace.Exit();
                return;
            }

            // Deliver event to FSM corresponding to sessionId
            fsm.Fsm.ProcessEvent(this, Events.Instance.PowerDown, arg);

            trace.Exit();
        }

        // MachineStandby
        // @params none
        // @return none
        // 
        public void MachineStandby(uint sessionId)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Get corresponding FSM
            FsmPowerdownArg arg = new FsmPowerdownArg();
            arg.Reason = ICA.EXTENDED_TERMINATE_REASONS.STANDBY;

            IPorticaFsm fsm = null;
            bool bResult = false;
            lock (m_fsm)
            {
                bResult = m_fsm.TryGetValue(sessionId, out fsm);
            }

            if (!bResult)
            {
                trace.Log("State machine does not exist for the specified session ID!! Critical error occurred. sessionId = {0}", sessionId);
                trace.Exit();
                return;
            }

            // Deliver event to FSM corresponding to sessionId
            fsm.Fsm.ProcessEvent(this, Events.Instance.PowerDown, arg);

            trace.Exit();
        }

        // MachineHibernate
        // @params none
        // @return none
        // 
        public void MachineHibernate(uint sessionId)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Get corresponding FSM
            FsmPowerdownArg arg = new FsmPowerdownArg();
            arg.Reason = ICA.EXTENDED_TERMINATE_REASONS.HIBERNATE;

            IPorticaFsm fsm = null;
            bool bResult = false;
            lock (m_fsm)
            {
                bResult = m_fsm.TryGetValue(sessionId, out fsm);
            }

            if (!bResult)
            {
                trace.Log("State machine does not exist for the specified session ID!! Critical error occurred. sessionId = {0}", sessionId);
                trace.Exit();
                return;
            }

            // Deliver event to FSM corresponding to sessionId
            fsm.Fsm.ProcessEvent(this, Events.Instance.PowerDown, arg);

            trace.Exit();
        }

        // MachineRestart
        // @params none
        // @return none
        // 
        public void MachineRestart(uint sessionId)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Get corresponding FSM
            FsmPowerdownArg arg = new FsmPowerdownArg();
            arg.Reason = ICA.EXTENDED_TERMINATE_REASONS.RESTART;

            IPorticaFsm fsm = null;
            bool bResult = false;
            lock (m_fsm)
            {
                bResult = m_fsm.TryGetValue(sessionId, out fsm);
            }

            if (!bResult)
            {
                trace.Log("State machine does not exist for the specified session ID!! Critical error occurred. sessionId = {0}", sessionId);
                trace.Exit();
                return;
            }

            // Deliver event to FSM corresponding to sessionId
            fsm.Fsm.ProcessEvent(this, Events.Instance.PowerDown, arg);

            trace.Exit();
        }

        // NotifyRdpDisconnect
        // @params none
        // @return none
        // this is exercised when we get DisconnectAPI in init, connecting, out init states.  
        // At this point we don't have to disconnect as the RDP client is gone.  However we need to go to "logged out" state.
        public void NotifyRdpDisconnect(uint sessionId)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Get corresponding FSM
            IPorticaFsm fsm = null;
            bool bResult = false;
            lock (m_fsm)
            {
                bResult = m_fsm.TryGetValue(sessionId, out fsm);
            }

            if (!bResult)
            {
                trace.Log("State machine does not exist for the specified session ID!! Critical error occurred. sessionId = {0}", sessionId);
                trace.Exit();
                return;
            }

            // Log RDP disconnect
            CDE.IcaStressEvent.RdpDisconnect(sessionId);
            
            // Deliver event to FSM corresponding to sessionId
            fsm.Fsm.ProcessEvent(this, Events.Instance.RdpDisconnect, null);

            trace.Exit();
        }

        // ExchangeTicketForRdp
        // @params : both tickets from kernelmode process, ws client will be redirect with only one ticket
        // @return : true, if ExchangeTicket succeds
        //
        public bool ExchangeTicketForRdp(string ticket1, string ticket2, out ClientCredentials credentials)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            bool bReturn = false;
            // credentials is non-null only on the path where the ticket was valid and the password
            // consistent. Every other return leaves it null with a false result.
            credentials = null;  // the caller of this method should dispose this object if this method succeeds


            // Create Portica operation parameter
            ICA.PICADDAPI_CONFIG config;
            config = new ICA.PICADDAPI_CONFIG();
            config.ClientAddress = "127.0.0.1";
            config.ClientName = Environment.MachineName;
            // These fixed client values describe the local machine as the client for the prelogon
            // request. They are not taken from the remote caller.
            config.SerialNumber = 12345;

            // Combine tickets.  If the length of subdomain exceeds 
            // verbit 3 length limit, IIS will drop the second query and redirect 
            // Portica will have to read the last portion from 401 registry again
            if (ticket2 != null && ticket2.StartsWith(@"\"))
            {	// keep in mind that ticket2 might be truncated by Verbit

                ClientCredentials localCredentials = new ClientCredentials();
                // The leading backslash of ticket2 is a marker that is stripped before the two
                // halves are joined. For example, ticket1 "AB12" and ticket2 "\CD34" give the
                // ticket "AB12CD34". Without that leading backslash, no exchange is attempted and
                // the method returns false.
                localCredentials.Ticket = ticket1 + ticket2.Substring(1);

                Sdk.ClientData client = null;
                try
                {
                    client = new Sdk.ClientData(config.ClientAddress,
                        config.ClientName, config.SerialNumber, Environment.MachineName);
                    trace.Log(FunctionTraceLevel.Full, "ClientName {0} SerialNumber {1}", config.ClientName, config.SerialNumber);
                    // bReturn here only records that the client data was built. It is overwritten
                    // by the PresentPrelogonData result below.
                    bReturn = true;
                }
                catch (FormatException)
                {
                    trace.Log("Invalid IP address for client address");
                }
                catch (ArgumentNullException exception)
                {
                    trace.Log("Null client data supplied: {0}", exception.Message);
                }
                catch (ArgumentException exception)
                {
                    trace.Log("Invalid client data supplied: {0}", exception.Message);
                }

                if (bReturn)
                {
                    // Call PresentPrelogonData
                    Sdk.Ticket ticket = new Sdk.Ticket(localCredentials.TicketType, localCredentials.Ticket);

                    // CDM will not have CB to inform that upper API will never be called...
                    CDE.IcaStressEvent.ExchangeTicketToCredential(uint.MaxValue);

                    Sdk.PrelogonResult result;
                    bReturn = Single<Sdk.SdkServer>.instance.RdpCallback.PresentPrelogonData(client, ticket, config.LaunchRef, out result);
                    if (bReturn)
                    {

                        if (result.TicketResult == Sdk.PrelogonResult.TicketingResult.InvalidAuthNTicket)
                        {
                            trace.Log("The ticket we supplied was invalid");
                            Single<Sdk.SdkServer>.instance.RdpCallback.NotifyError
                                (new Sdk.StackControlError(Sdk.StackControlError.ErrorReason.TicketValidationRequestFailed));
                            bReturn = false;
                        }
                        else if (result.TicketResult == Sdk.PrelogonResult.TicketingResult.ValidAuthNTicket)
                        {
                            // Once the ticket is valid, the local ticket holder is no longer
                            // needed, whether or not the password turns out to be consistent.
                            localCredentials.Dispose();
                            localCredentials = null;
                            if (result.IsPassConsistent)
                            {
                                // Give up ownership of password kept in PrelogonResult for ownership by
                                // the caller.

                                credentials = result.TakeOwnershipOfCreds();

                                trace.Log("Redeemed credentials saved for later use.");

                                string domain = credentials.DomainName;

                                // We know that this is a kerberos user, client send regualr user name not upn.
                                // So if this looks like a kerberos user, cut off the trailing part
                                int firstDotIndex = domain.IndexOf('.');

                                if (firstDotIndex >= 0)
                                {
                                    // Domain can only be -, . or [space] characters.
                                    // If we see the domain contains '.', this is UPN mapped to a SAM-based domain.
                                    // In this case, strip off the UPN part.

                                    trace.Log("User entered UPN domain in SAM domain field. Domain = {0}", domain);

                                    // Everything from the first dot onward is dropped. For
                                    // example, "sales.local" becomes "sales" and "a.b.c" becomes
                                    // "a". A domain without a dot is kept as is.
                                    domain = domain.Remove(firstDotIndex);

                                    trace.Log("Fixed the domain to {0}", domain);
                                }

                                // save the user and domain info for later cross-check
                                m_rdpBrokeredUser = (credentials.UserName != null) ? credentials.UserName : String.Empty;
                                m_rdpBrokeredDomain = (domain != null) ? domain : String.Empty;


                                // DDC just called us and exchanged ticket
                                CDE.IcaStressEvent.ExchangeTicketToCredentialComplete(uint.MaxValue);
                            }
                            else
                            {
                                Single<Sdk.SdkServer>.instance.RdpCallback.NotifyError
                                    (new Sdk.StackControlError(Sdk.StackControlError.ErrorReason.RedeemedPasswordProcessingError));
                                trace.Log("Redeemed credentials not set as the password could not be processed.");
                                bReturn = false;
                            }
                        }
                        else
                        {   // should never get here. 
                            bReturn = false;
                        }
                    }
                }
            }

            trace.Exit("bReturn = {0}", bReturn);
            return bReturn;
        } // ExchangeTicketForRdp

        // NotifyVistaPreLogon
        // @ params : user name anddomain name
        // @return : return
        // 
        public void NotifyVistaPreLogon(uint sessionId, string userName, string domain)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Verify the current user and the user logging on to ensure that we are not 
            // performing single sign on for multiple users.
            trace.Log("Current user = {0}, domain = {1}", m_username, m_domain);
            trace.Log("Logging in user = {0}, domain = {1}", userName, domain);
            // The same-user check runs only when both the recorded user and the incoming user are
            // non-empty. A mismatch returns without delivering VistaPreLogon to the FSM.
            if (!String.IsNullOrEmpty(m_username) && !String.IsNullOrEmpty(userName))
            {
                BizLogic.UserIdentityResult result = BizLogic.IsSameUser(m_username, m_domain, userName, domain);
                if (result == BizLogic.UserIdentityResult.DIFFERENT_USER)
                {
                    trace.Log("Multiple user logon detected.  Current user = {0}, domain = {1}", m_username, m_domain);
                    trace.Log("Multiple user logon detected.  Logging in user = {0}, domain = {1}", userName, domain);
                    return;
                }
            }

            // Get corresponding FSM
            IPorticaFsm fsm = null;
            bool bResult = false;
            lock (m_fsm)
            {
                bResult = m_fsm.TryGetValue(sessionId, out fsm);
            }

            if (!bResult)
            {
                trace.Log("State machine does not exist for the specified session ID!! Critical error occurred. sessionId = {0}", sessionId);
                trace.Exit();
                return;
            }

            fsm.Fsm.ProcessEvent(this, Events.Instance.VistaPreLogon, null);
            trace.Exit();
        } // NotifyVistaPreLogon

        // NotifyWinstationConnect
        // @ params : session ID
        // @return : return
        // 
        public void NotifyWinstationConnect(uint sessionId)
        {
            NotifyWinstationConnect(sessionId, false);
        }

        public void NotifyWinstationConnect(uint sessionId, bool bIgnoreFailure)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            IPorticaFsm fsm = null;
            bool bResult = false;
            lock (m_fsm)
            {
                bResult = m_fsm.TryGetValue(sessionId, out fsm);
            }

            if (!bResult)
            {
            	// Same quiet return as the NotifyLogoff overload when bIgnoreFailure is set.
            	if (bIgnoreFailure)
            	{
            		trace.Exit();
            		return;
            	}
            	
                trace.Log("State machine does not exist for the specified session ID!! Critical error occurred. sessionId = {0}", sessionId);
                trace.Exit();
                return;
            }

            fsm.Fsm.ProcessEvent(this, Events.Instance.WinstationConnect, null);
            trace.Exit();
        } // NotifyWinstationConnect

        // Session_IcaDisconnect
        // @ params : BrokenCnxnArgs
        //  
        // notifies the FSM the physical ICA connection has been dropped
        // this may or nay not cause the session to terminate
        // but we need to do some coordination
        private void Session_IcaDisconnect(BrokenCnxnArgs arg)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            FsmIcaDiscArg args = new FsmIcaDiscArg();
            args.Reason = arg.Reason;

            // If there are multiple sessions, forward this event to all of them.
            lock (m_fsm)
            {
                if (m_fsm.Values.Count > 0)
                {
                    // Keys.Count and Values.Count are always equal for a Dictionary, so the array
                    // exactly fits the copied values.
                    IPorticaFsm[] fsms = new IPorticaFsm[m_fsm.Keys.Count];
                    m_fsm.Values.CopyTo(fsms, 0);

                    foreach (IPorticaFsm fsm in fsms)
                    {
                        fsm.Fsm.ProcessEvent(this, Events.Instance.IcaDisconnect, args);
                    }
                }
            }

            trace.Exit();
        }

        // Session_ConsoleSas
        // @ params : none
        // 
        private void Session_ConsoleSas()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // independent of protocol type since RDP does not act on the event
            AsyncRaiseEvent(Events.Instance.CtrlAltDel);

            trace.Exit();
        }   // Session_ConsoleSas

        // StackMgrIcaConnect 
        // @ params : ICA::IcaConnection, IcaClientStack
        // @return :
        //  This is the callback that will be invoked when
        //  an ICA connection request has been processed.
        //  this callback is installed via the StackManager singleton
        //  when it is notified of a connection request, it will
        //  dispatch
        public bool StackMgrIcaConnect(Obrotro.Portica.ICA.IcaConnection connection, Obrotro.Portica.ICA.IcaClientStack stack, IPAddress remoteIPAddr)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            FsmIcaConnectArg arg = new FsmIcaConnectArg();
            arg.Connection = connection;
            arg.Stack = stack;
            arg.RemoteIPAddr = remoteIPAddr;
            arg.bInitResult = false;

            // Wait until console session is ready (m_consoleSessionReadyEvent signaled).
            trace.Log("Check if console session is ready for ICA connection.");
            // The wait result is ignored, so after 60000 ms (60 seconds) the connection is
            // dispatched to the FSMs even if no console session ever became ready. The event is
            // manual-reset, so once it is set every waiting caller passes until RemoveFsm resets
            // it.
            m_consoleSessionReadyEvent.WaitOne(ConsoleSessionReadyTimeout); // 60 seconds
            trace.Log("Console session is ready.");

            lock (m_fsm)
            {
                if (m_fsm.Values.Count > 0)
                {
                    IPorticaFsm[] fsms = new IPorticaFsm[m_fsm.Keys.Count];
                    m_fsm.Values.CopyTo(fsms, 0);

                    foreach (IPorticaFsm fsm in fsms)
                    {
                        fsm.Fsm.ProcessEvent(this, Events.Instance.IcaConnect, arg);
                    }
                }
            }

            trace.Exit();
            return arg.bInitResult;
        }

        // SessionIcaConnect 
        // @ params : ICAConfig, ICA_ENDPOINT, endpoint length
        // @return :
        //  This API is the intermediary between ICA Session Manager
        //  and External process frontends.
        //  When an incoming connection is detected, the session manager 
        //  will call back into this method.
        public bool SessionIcaConnect(Obrotro.Portica.ICA.WSCONFIGW config, ICA.ICA_ENDPOINT endpoint, uint endpointLength)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            bool bReturn = false;
            Obrotro.Portica.ICA.IcaConnection connection = null;
            Obrotro.Portica.ICA.IcaClientStack stack = null;
            IPAddress remoteIPAddr = null;
            FsmIcaConnectArg fsmParam = new FsmIcaConnectArg();
            fsmParam.bInitResult = false;

            // Wait until console session is ready (m_consoleSessionReadyEvent signaled).
            trace.Log("Check if console session is ready for ICA connection.");
            // Same 60000 ms bounded wait as in StackMgrIcaConnect. A timeout does not stop the
            // connection attempt.
            m_consoleSessionReadyEvent.WaitOne(ConsoleSessionReadyTimeout); // 60 seconds
            trace.Log("Console session is ready.");

            lock (m_fsm)
            {
                // Only 1 ICA session may exist on terminal server environment.
                using (LockedItem<IcaSession> lockedSession = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                {
                    // An ICA session already exists. The incoming request is still accepted on a
                    // non-pending connection and then disposed, which closes it toward the client
                    // instead of leaving it hanging. The method then returns false.
                    if (lockedSession != null)
                    {
                        // close by creating non-pending connection	
                        connection = ICA.IcaConnection.Create(true);
                        if (connection != null)
                        {
                            stack = ICA.IcaClientStack.OpenStack(connection);
                            if (stack != null)
                            {
                                // This overload takes the endpoint by value, unlike the pending
                                // path below, which passes it by ref so the remote address can be
                                // read back.
                                if (stack.ConnectionAccept(config, endpoint, ICA.ICA_CONST.ICA_ENDPOINT_LENGTH))
                                {
                                    stack.ConnectionAcceptComplete();
                                }
                            }
                        }

                        if (stack != null)
                        {
                            stack.Dispose();
                        }

                        if (connection != null)
                        {
                            connection.Dispose();
                        }


                        trace.Log(FunctionTraceLevel.Summary, "Session already exists. Close pending connection.");

                        return false;
                    }
                } // Done with lock.

                // create Pending ICA connection instance
                connection = ICA.IcaConnection.Create(false);
                if (connection != null)
                {
                    // create IcaClientStack instance
                    stack = ICA.IcaClientStack.OpenStack(connection);
                    if (stack != null)
                    {
                        // This is what we normally expect, this should send a reply to the socket
                        if (stack.ConnectionAccept(config, ref endpoint, ICA.ICA_CONST.ICA_ENDPOINT_LENGTH))
                        {
                            // A failed address parse does not reject the connection. RemoteIPAddr
                            // then stays null in the FSM argument.
                            if (endpoint.ToIPAddress(out remoteIPAddr))
                            {
                                trace.Log(FunctionTraceLevel.Summary, "Incoming session request from {0}", remoteIPAddr.ToString());
                            }
                            else
                            {
                                trace.Log(FunctionTraceLevel.Summary, "Unable to parse remote address from Transport driver");
                            }

                            bReturn = true;

                            fsmParam.Connection = connection;   // IcaCallback create pending ICA connection
                            fsmParam.Stack = stack;             // IcaCallback create IcaClientStack instance
                            fsmParam.RemoteIPAddr = remoteIPAddr;

                            // Every FSM receives the same argument object. bInitResult is whatever
                            // value the FSMs leave in it after all of them have processed the
                            // event.
                            if (m_fsm.Values.Count > 0)
                            {
                                IPorticaFsm[] fsms = new IPorticaFsm[m_fsm.Keys.Count];
                                m_fsm.Values.CopyTo(fsms, 0);

                                foreach (IPorticaFsm fsm in fsms)
                                {
                                    fsm.Fsm.ProcessEvent(this, Events.Instance.IcaConnect, fsmParam);
                                }
                            }
                        }
                    }
                }

                // The connection and stack are disposed here only when the accept or every FSM
                // initialization failed. On success their ownership stays with the FSM that took
                // them from fsmParam.
                if (!bReturn || !fsmParam.bInitResult)
                {   // Only one new session is allowed
                    // We are going to close this connection because it failed to connect
                    trace.Log(FunctionTraceLevel.Summary, "Session creation failed");
                    if (stack != null)
                    {
                        stack.Dispose();
                    }

                    if (connection != null)
                    {
                        connection.Dispose();
                    }
                    return false;
                }
            }
            // This is reached only when bInitResult is true, so the method returns true on this
            // path.
            trace.Exit();
            return fsmParam.bInitResult;
        } // SessionIcaConnect

        // RaiseEvent 
        // @ params : event parameter
        // 
        // have an event fired for all FSMs
        private void RaiseEvent(object eventArg)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            AsyncEventParameter param = (AsyncEventParameter) eventArg;
            FsmEvent evt = param.Event;
            FsmTransitionArg arg = param.Arg;

            lock (m_fsm)
            {
                if (m_fsm.Values.Count > 0)
                {
                    IPorticaFsm[] fsms = new IPorticaFsm[m_fsm.Values.Count];
                    m_fsm.Values.CopyTo(fsms, 0);

                    foreach (IPorticaFsm fsm in fsms)
                    {
                        fsm.Fsm.ProcessEvent(this, evt, arg);
                        trace.Log("Sent event " + evt + " to " + fsm);
                    }
                }
            }
            trace.Exit();
        }   //RaiseEvent

        // RaiseEventForSession 
        // @ params : event parameter
        // 
        // have an event fired for new session or the session with the specified session ID only.
        private void RaiseEventForSession(object eventArg)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            AsyncEventParameter param = (AsyncEventParameter)eventArg;
            uint sessionId = param.SessionId;
            FsmEvent evt = param.Event;
            FsmTransitionArg arg = param.Arg;

            // Get corresponding FSM
            IPorticaFsm fsm = null;
            bool bResult = false;
            lock (m_fsm)
            {
                bResult = m_fsm.TryGetValue(sessionId, out fsm);
            }

            if (!bResult)
            {
            	// With IgnoreSessionIdError set, an unknown session is only logged, and the method
            	// returns before ProcessEvent.
            	if (param.IgnoreSessionIdError)
            	{
					trace.Log("State machine does not exist for the specified session ID.  Instructed to ignore. sessionId = {0}", sessionId);
					trace.Exit();
					return;
            	}
            	
                trace.Log("State machine does not exist for the specified session ID!! Critical error occurred. sessionId = {0}", sessionId);
                trace.Exit();
                return;
            }

            fsm.Fsm.ProcessEvent(this, evt, arg);
            trace.Log("Sent event " + evt + " to " + fsm);
            trace.Exit();
        }   //RaiseEventForSession

        // AsyncRaiseEvent 
        // @ params : Event, Event Argument (optional)
        // 
        // queue an event (optional associated with an argument) to the manager
        // the manager will proceed to forward this event to the FSM for processing
        public void AsyncRaiseEvent(FsmEvent evt)
        {
            AsyncRaiseEvent(evt, null);
        }
        public void AsyncRaiseEvent(FsmEvent evt, FsmTransitionArg arg)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            AsyncEventParameter param = new AsyncEventParameter();
            param.Event = evt;
            param.Arg = arg;

            // The event is queued and this call returns before any FSM sees it. The FSMs then
            // process it on a pool thread under the map lock.
            Single<CtxThreadPool>.instance.QueueUserWorkItem(RaiseEvent, param);

            trace.Exit();
            return;
        }

        // AsyncRaiseEvent 
        // @ params : Session ID, Event, Event Argument (optional)
        // 
        // queue an event (optional associated with an argument) to the specified session only
        public void AsyncRaiseEvent(uint sessionId, Obrotro.Portica.FiniteStateMachine.FsmEvent evt)
        {
            AsyncRaiseEvent(sessionId, evt, null, false);
        }
        public void AsyncRaiseEvent(uint sessionId, Obrotro.Portica.FiniteStateMachine.FsmEvent evt, FsmTransitionArg arg)
        {
            AsyncRaiseEvent(sessionId, evt, arg, false);
        }
        public void AsyncRaiseEvent(uint sessionId, Obrotro.Portica.FiniteStateMachine.FsmEvent evt, bool bIgnoreSessionIdError)
        {
            AsyncRaiseEvent(sessionId, evt, null, bIgnoreSessionIdError);
        }
        public void AsyncRaiseEvent(uint sessionId, Obrotro.Portica.FiniteStateMachine.FsmEvent evt, FsmTransitionArg arg, bool bIgnoreSessionIdError)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            AsyncEventParameter param = new AsyncEventParameter();
            param.SessionId = sessionId;
            param.Event = evt;
            param.Arg = arg;
            param.IgnoreSessionIdError = bIgnoreSessionIdError;

            // Same queuing as the broadcast overload, but only the FSM for sessionId receives the
            // event.
            Single<CtxThreadPool>.instance.QueueUserWorkItem(RaiseEventForSession, param);

            trace.Exit();
            return;
        }

        public void RdpWinlogonTerminatedEvent(uint sessionId, bool bIgnoreSessionIdError)
        {
            CDE.IcaStressEvent.RdpDisconnect(sessionId);
            AsyncRaiseEvent(sessionId, Events.Instance.RdpWinlogonTerminated, bIgnoreSessionIdError);
        }

        // Get User
        // @ params : none
        public void GetUser(out string domain, out string userName)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            domain = m_domain;
            userName = m_username;
            trace.Exit();
        }

        // Update User
        // @ params : FSM State
        // 
        private void UpdateUser(string domain, string user)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            bool bResult = false;

            // When a user is already recorded and a different non-empty user arrives, the recorded
            // user is kept and no notification is sent. Passing two empty strings, as NotifyLogoff
            // does, always clears the record.
            if (m_domain != String.Empty && m_username != String.Empty &&
                domain != String.Empty && user != String.Empty)
            {
                if (m_domain != domain || m_username != user)
                {
                    trace.Log("Detected user logging on while another user is logged on");
                    trace.Exit();
                    return;
                }
            }

            // A null argument leaves the stored field unchanged. Only an actual change raises
            // NotifyNewUser.
            if (domain != null && domain != m_domain)
            {
                m_domain = domain;
                bResult = true;
            }

            if (user != null && user != m_username)
            {
                m_username = user;
                bResult = true;
            }

            if (bResult)
            {
                // The arguments as passed are forwarded, not the stored fields, so a null argument
                // reaches NotifyNewUser as null even though the stored field kept its old value.
                Single<Sdk.SdkServer>.instance.Callback.NotifyNewUser(domain, user);
            }

            trace.Exit();
        }   // UpdateUser

        // LogoffUser 
        // @ params : N/A
        // 
        // Logoff user (from DirectoryControl)
        public bool LogoffUser()
        {
            bool bReturn = true;
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            // Raise event

            try
            {
                lock (m_fsm)
                {
                    if (m_fsm.Values.Count > 0)
                    {
                        IPorticaFsm[] fsms = new IPorticaFsm[m_fsm.Keys.Count];
                        m_fsm.Values.CopyTo(fsms, 0);

                        foreach (IPorticaFsm fsm in fsms)
                        {
                            trace.Log("LogoffUser called from DDC");
                            fsm.Fsm.ProcessEvent(this, Events.Instance.LogoffUserCmd, null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Swallow exception
                trace.Log(ex.ToString());
                bReturn = false;
            }

            trace.Exit();
            return bReturn;
        } // LogoffUser        

        // DisconnectIcaUser 
        // @ params : N/A
        // Disconnect ICA user (from WSStation)
        public void DisconnectIcaUser()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            FsmIcaCancelArg arg = new FsmIcaCancelArg();
            // Both flags go to every FSM with the cancel. The same argument object is shared by
            // all of them.
            arg.LockWorkstation = true;
            arg.ProcessAcr = true;

            lock (m_fsm)
            {
                if (m_fsm.Values.Count > 0)
                {
                    IPorticaFsm[] fsms = new IPorticaFsm[m_fsm.Keys.Count];
                    m_fsm.Values.CopyTo(fsms, 0);

                    foreach (IPorticaFsm fsm in fsms)
                    {
                        fsm.Fsm.ProcessEvent(this, Events.Instance.IcaCancel, arg);
                    }
                }
            }

            trace.Exit();
        } // DisconnectIcaUser

        // DisconnectRdpUser 
        // @ params : N/A
        // Disconnect RDP user (from WSStation)
        public void DisconnectRdpUser()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            lock (m_fsm)
            {
                if (m_fsm.Values.Count > 0)
                {
                    IPorticaFsm[] fsms = new IPorticaFsm[m_fsm.Keys.Count];
                    m_fsm.Values.CopyTo(fsms, 0);

                    foreach (IPorticaFsm fsm in fsms)
                    {
                        trace.Log("DisconnectUser called from DDC");
                        fsm.Fsm.ProcessEvent(this, Events.Instance.DisconnectUserCmd, null);
                    }
                }
            }

            trace.Exit();
        } // DisconnectRdpUser

        /// <summary>
        /// Remove given fsm from this object
        /// </summary>
        /// <param name="sessionId">Session ID to be removed</param>
        /// <returns>true if removal succeeds</returns>
        public bool RemoveFsm(uint sessionId)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            bool bReturn = false;
            lock (m_fsm)
            {
                bReturn = m_fsm.Remove(sessionId);

                // The stress event is raised only when an entry was actually removed, so a
                // duplicate or unknown session ID produces no destroy notice. The console check
                // below still runs in that case.
                if (bReturn)
                {
                    CDE.IcaStressEvent.SessionDestroyed(sessionId);
                }


                // Check if console session is available
                bool bConsoleSessionFound = false;

                trace.Log("Check if console session is still available...");

                foreach (IPorticaFsm currentFsm in m_fsm.Values)
                {
                    string stateName = currentFsm.Fsm.GetCurrentStateName();
                    // The console check depends on the FSM state-name prefixes. Renaming states
                    // away from the "Con" or "Ica" prefixes would make a live console session look
                    // absent and would reset the ready event.
                    if (stateName.StartsWith("Con") || stateName.StartsWith("Ica"))
                    {
                        trace.Log("Console session is found and available.");
                        bConsoleSessionFound = true;
                        break;
                    }
                }

                // If console session is not available, reset "console session ready" event.
                // We need this to control StackManager to wait for console session to be available for ICA connection.
                if (!bConsoleSessionFound)
                {
                    trace.Log("Console session is not available anymore.");
                    // The event is reset only when no remaining FSM is in a state whose name
                    // starts with "Con" or "Ica". Later ICA connection callbacks then block for up
                    // to ConsoleSessionReadyTimeout until a console FSM reaches ConLoggedOut
                    // again.
                    m_consoleSessionReadyEvent.Reset();
                }
            }

            trace.Exit();
            return bReturn;
        }

        /// <summary>
        /// This is a value type, so each queued event carries its own copy of the session ID, event
        /// and argument. IgnoreSessionIdError is read only by RaiseEventForSession.
        /// </summary>
        private struct AsyncEventParameter
        {
            public uint SessionId;	
            public FsmEvent Event;
            public FsmTransitionArg Arg;
            public bool IgnoreSessionIdError;
        }

        // This event is signaled when console session becomes available (reached the ConLoggedOut state).
        // We need to make ICA connection wait until then.
        public void SetConsoleSessionReady()
        {
            // The event is manual-reset and stays set until RemoveFsm finds no console or ICA FSM.
            m_consoleSessionReadyEvent.Set();
        }

        // Set DisplayManager
        // @params DisplayManager object
        // 
        // wraps up accessiong the ICA Display manager
        public void SetIcaDisplayManager(DisplayManager display)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());

            lock (m_icaDisplayLock)
            {
                m_icaDisplay = display;
            }
            trace.Exit();
        }

        // Get DisplayManager
        // @params none
        //
        // wraps up accessing the Ica Display manager
        public DisplayManager GetIcaDisplayManager()
        {
            // This is read without m_icaDisplayLock. It can run from the exit handler, and a
            // reference read is atomic.
            return m_icaDisplay;
        }

        // Get Brokered RDP user
        // @params none
        // 
        // Return the user that DDC exchanged while this user is performing GINA logon in winlogon.
        // SessionManager calls this function from RDP FSM in SessionLocked state to compare this 
        // user with the GINA user.  If there's a mismatch, log off this user.
        public void GetBrokeredRdpUser(out string userName, out string domainName)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            // These are empty strings until a ticket exchange succeeds, and again after
            // ClearBrokeredRdpUser.
            userName = m_rdpBrokeredUser;
            domainName = m_rdpBrokeredDomain;
            trace.Private("Rdp Brokered user = {0}, domain = {1}", userName, domainName);
            trace.Exit();
        }

        // Clear Brokered RDP user
        // @params none
        // Once session manager gets passed on from RDP FSM to GINA FSM, we need to clear this.

        public void ClearBrokeredRdpUser()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            m_rdpBrokeredUser = String.Empty;
            m_rdpBrokeredDomain = String.Empty;
            trace.Exit();
        }

        // Set RDP admin takeover user
        // 
        // User who presses Ctrl+Alt+End to lock workstation.
        public void SetRdpAdminTakeoverUser(string userName, string domainName)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            // Null is stored as empty, so NotifyLogon can compare with ToUpper without a null
            // check on the stored values.
            m_rdpAdminTakeoverUser = (userName != null) ? userName : String.Empty;
            m_rdpAdminTakeoverDomain = (domainName != null) ? domainName : String.Empty;
            trace.Private("Rdp Admin takeover user = {0}, domain = {1}", userName, domainName);
            trace.Exit();
        }

        // Get RDP admin takeover user
        // 
        // User who presses Ctrl+Alt+End to lock workstation.
        public void GetRdpAdminTakeoverUser(out string userName, out string domainName)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            userName = m_rdpAdminTakeoverUser;
            domainName = m_rdpAdminTakeoverDomain;
            trace.Private("Rdp Admin takeover user = {0}, domain = {1}", userName, domainName);
            trace.Exit();
        }

        // SessionManagerHandler
        // @params none
        // 
        // called by portica when Portica exception is occured to make
        // sure display is swithced to local
        private void SessionManagerHandler(Exception exception)
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            // This runs through ExitHandlers on an unhandled service exception, so the display
            // goes back to local when an ICA display manager is set.
            DisplayManager displayMgr = GetIcaDisplayManager();
            if (displayMgr != null)
            {
                trace.Log("Calling SwitchDisplayToLocal");
                displayMgr.SwitchDisplayToLocal();
            }
            trace.Exit();
        }

        // SasThreadMain
        // @params none
        // 
        // waits for CDM Sesion starts and events to be raised
        // There will be two threads active on this,
        // remote Sas Thread and local SasThread
        // but only one of them runs at a time.
        private void SasThreadMain()
        {
            FunctionTrace trace = FunctionTrace.Enter(System.Reflection.MethodBase.GetCurrentMethod());
            int index = 0;

            while (true)
            {
                // WaitAny returns the array index of the handle that fired, and the indices match
                // the EventType values because the array is filled by casting those values. When
                // both handles are signalled together, WaitAny reports the lowest index, so
                // Shutdown (index 0) wins over LocalSAS and the loop exits without handling a
                // pending Ctrl+Alt+Del.
                index = WaitHandle.WaitAny(m_sasEvents);
                trace.Log("Recieved event");

                // this is the shutdown, lets go...
                if (index == (int)EventType.Shutdown)
                {
                    trace.Log("Recieved shutdown event");
                    break;
                }

                if (index == (int)EventType.LocalSAS)
                {
                    trace.Log("Recieved LocalSAS event");
                    Session_ConsoleSas();
                }
                else
                {
                    trace.Log("Invalid event index {0}", index);
                }
			}
            trace.Exit();
        }
    }
} // namespace Obrotro.Portica
