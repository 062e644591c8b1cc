using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.DirectoryServices;
using Obrotro.Utils.Kernel32;
using Obrotro.ICA;

using Obrotro.Ica;
using Obrotro.Portica.Configuration;
using Obrotro.Portica.Sdk;
using Obrotro.Portica.EventLogger;
using Obrotro.Portica.Utils;
using Obrotro.Portica.FiniteStateMachine;
using Obrotro.Portica.ICA;
using Obrotro.Utils.Diagnostics;

using Obrotro.GroupPolicy.Accessors;

namespace Obrotro.Portica
{
    /// <summary>
    /// Application biz-logic layer.  Receives well defined event calls.  Handles all application 
    /// specific business logic.
    /// </summary>
    internal class BizLogic
    {

        #region Constants

        /// <summary>
        /// Time to wait after signalling the shell to logoff before assuming no signal will be recieved (ms).
        /// </summary>
        const int LogoffResponseTimeout = 30000;
        /// <summary>
        /// Not const because CloseShell raises it to Int32.MaxValue when
        /// DisablePicaShellStopTimeout is set.
        /// </summary>
        int ShellCompleteTimeout = 30000;

        const int DisconTimerPollInterval = 60000; // 60 seconds

        //Maximum number of attempts in switching to/switching from ICA display (2s timeout)
        const int DisplayChangeMaxAttempt = 40;

        //Sleep time between attempts in switching to/switching from ICA display (in ms, default 200ms)
        const int DisplayChangeWaitMilliseconds = 200;
        //*******************************************************************************
        // Member variables
        //*******************************************************************************
        /// <summary>
        /// Incrementing sequence id stamped on all messages from this service.
        /// </summary>
        uint m_sequenceId;

        /// <summary>
        /// Seq ID when switching to console for login, and seq ID after switching for
        /// when it comes back.
        /// </summary>
        uint m_loginInitiatedSequenceId;

        // Event log
        Win32EventLogger m_eventLogger;
        bool m_bRestoreConsole = true;
        System.Timers.Timer m_disconnectTimer;
        DateTime m_disconnectTimerStart;
        TimeSpan m_disconnectTimeout;
        bool m_enableSessionDisconnectTimer;
        uint m_sessionDisconnectTimerPeriod;
        bool m_startSessionConnectAndIdleTimers;

        //Set when uninitialized has been called at least once.
        bool m_uninitialized;
        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        public BizLogic()
        {
            // Listen for certain SDK events
            Single<SdkServer>.instance.StateManager.StateChanged += new SdkStateManager.StateChangeNotification(StateManager_StateChanged);
            // Both subscriptions are to process-wide singletons and are never removed in this
            // class, so this instance stays reachable for as long as those singletons live.
            Single<StackManager>.instance.ListenTimeout += new StackManager.StackEvent(StackMgrListenTimeout);
            /// Initialize any variables
            m_disconnectTimer = new System.Timers.Timer();
            // 60 s poll. StateManager_StateChanged changes the interval to 100 ms for a zero
            // timeout period.
            m_disconnectTimer.Interval = DisconTimerPollInterval;
            m_disconnectTimer.AutoReset = true;
            m_disconnectTimer.Elapsed += new System.Timers.ElapsedEventHandler(DisconnectTimer_Elapsed);

            // Initialize the sequence ID.  Keep in mind that this is an incrementing
            // number rather than a true sequence due to each message not reliably
            // being matched up to a response.
            m_sequenceId = 0;

            // Initialize login tracking variable
            m_loginInitiatedSequenceId = UInt32.MaxValue;

            m_startSessionConnectAndIdleTimers = false;

            m_eventLogger = new Win32EventLogger("Obrotro ICA Service");

            // Read once at construction; a policy change takes effect only after the service
            // restarts.
            m_bRestoreConsole = RestoreConsolePolicy.IsRestoreConsoleEnabled();
        }

        /// <summary>
        /// Return the sequence ID which was active when spontaneous login/unlock to console
        /// was triggered.
        /// </summary>
        public uint LoginInitiatedSequenceId
        {
            get
            {
                return m_loginInitiatedSequenceId;
            }
        }


        /// <summary>
        /// Returns the last used sequence ID number.
        /// </summary>
        public uint CurrentSequenceId
        {
            get
            {
                return m_sequenceId;
            }
        }

        #region Housekeeping
        /// <summary>
        /// Uninitalizes the objects inside of this BizLogic class.
        /// </summary>
        private void Uninitialize()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Repeat calls are skipped, so every ServiceStop handler can call this even when an
            // earlier one already did.
            if (!m_uninitialized)
            {
                ft.Log("Unitializing KVMControl and VCDManager");

                Single<KVMControl>.instance.Close();
                // The KVMControl singleton is released after Close, so a later
                // Single<KVMControl>.instance refers to a fresh object, not the closed one.
                Single<KVMControl>.release();

                Single<VCDManager>.instance.Stop();

                m_uninitialized = true;
            }
            else
            {
                ft.Log("Already uninitialized.  Skipping.");
            }

            ft.Exit();
        }

        #endregion

        #region Console Logged Out State

        /// <summary>
        /// Processes an ICA connect request while at the logged out console screen.
        /// </summary>
        public void ConsoleLoggedOut_OnIcaConnect(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            
            bool bSendSuccess = false;               // Flag denoting Gina message status
            
            // Check our arguments
            FsmIcaConnectArg ica_args = (FsmIcaConnectArg)arg;

            ft.Log(FunctionTraceLevel.Full, "Session Checkpoint: Creating session");

            ft.Log(FunctionTraceLevel.Full, "Session Checkpoint: Locking screen prior to connection.");

            // The console is locked before the stack is built, so the local screen is never
            // unlocked while the remote session comes up. If the lock fails, no session is created
            // and the sequence id is not advanced.
            if (false == owner.GinaServer.SendLockMessage())
            {
                ft.Log("Session Checkpoint: Failed to Lock the workstation.");
                arg.TransitionResult = false;

                return;
            }

            // Setup our stack for this session
            if (false == Single<StackManager>.instance.CreateSession(
                    owner.DisplayManager, ica_args.Connection, ica_args.Stack, 
                    ica_args.RemoteIPAddr, owner.SessionId))
            {
                ft.Log("Session Checkpoint: CreateSession() failed.");

                // Make sure thinwire support is disabled
                arg.TransitionResult = false;
                // The stack was not created, so only KVM is ended. No other cleanup is needed
                // because nothing else has been started yet.
                Single<KVMControl>.instance.SessionEnd();

                return;
            }

            // bInitResult reports that the stack exists even if the autologon below fails. On that
            // path CleanupSession tears the stack down again.
            ica_args.bInitResult    = true;
            // Advance the sequence numbers
            IncrementSequenceId();

            // Ask the remote keyboard control to start the session
            Single<KVMControl>.instance.SessionStart();

            // Determine if this is a Smart Card session and cache it in HotCache
            using (LockedItem<IcaSession> icaLockX = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                Single<HotCache>.instance.IsSmartCard = icaLockX.Item.ClientConfig.IsSmartCard;
            }

            TransferFAConnectionInfoToSessionInfo(owner.SessionId, true);
            // The hot cache is marked as running for owner.SessionId before the logon message is
            // sent, and CleanupSession clears it on every failure after this point.
            Single<HotCache>.instance.SetIsIcaSessionRunning(true, owner.SessionId);

            // The autologon below is sent with m_sequenceId + 1, and this is the same value. When
            // the logon event comes back carrying this id, the logon handlers recognise it as the
            // one this service started.
            m_loginInitiatedSequenceId = (m_sequenceId + 1);

            bool bIsAcr = false;
            using (LockedItem<IcaSession> icaLockX = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                bIsAcr = icaLockX.Item.AcrConnection;
            }
            // An ACR reconnect sends a reauthentication or ACR autologon message instead of the
            // client credentials. Both use the same pending logon id as the normal path.
            if (true == bIsAcr)
            {
                // ACR reconnect scenario.  Send the user creds on the
                // name password line instead of the process name.
                if (Single<StackManager>.instance.Acr.RequiresReauthentication == true)
                {
                    bSendSuccess = owner.GinaServer.SendAcrReauthenticationMessage(m_sequenceId + 1);
                }
                else
                {
                    bSendSuccess = owner.GinaServer.SendAcrAutoLogonMessage(m_sequenceId + 1);
                }
                if (false == bSendSuccess)
                {
                    // A failed ACR message suppresses the ACR success event so the log does not
                    // report a reconnect that did not happen.
                    Single<StackManager>.instance.Acr.SuccessEventToLog = false;
                }
            }
            else
            {
                // Get a copy of the clients credentials while locking the session
                ClientCredentials newCreds = TakeOwnershipOfCredentials();

                // Send our autologon message
                bSendSuccess = owner.GinaServer.SendAutoLogonMessage(m_sequenceId + 1, newCreds);
            }

            // Check send status
            if (bSendSuccess == false)
            {
                // Close the session!
                CleanupSession(owner, EndSessionCaps.AllStandardCaps, true);

                // Notify On-change event
                arg.TransitionResult = false;

                ft.Exit();
                return;
            }

            // One-shot flag: the next successful ICA logon initialises the connection and idle
            // timers and then clears it.
            m_startSessionConnectAndIdleTimers = true;
            arg.TransitionResult = true;
            ft.Exit();
        }


        /// <summary>
        /// Received logged out console power down event.
        /// </summary>
        public void ConsoleLoggedOut_OnPowerDown(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            // No action to take, just notify on-changed event.
            arg.TransitionResult = true;
        }


        /// <summary>
        /// Received logged out console service shutdown.
        /// </summary>
        public void ConsoleLoggedOut_OnServiceStop(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Cleanup IcaManager must be done for service stop just in case the ICAMgr would not be freed.
            Uninitialize();
            
            // No data to update, always notify on-changed event.
            arg.TransitionResult = true;
            ft.Exit();
        }


        /// <summary>
        /// Received logged out console request to swith to Rdp console.
        /// </summary>
        public void ConsoleLoggedOut_OnSwitchRdp(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Stop thinwire support
            Single<KVMControl>.instance.SessionEnd();

            // Ask Gina to redraw screen and prepare for login switch
            owner.GinaServer.SendSwitchConsoleNotify(m_sequenceId);

            // No state to save, just notify on-changed event
            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Received logged out console logon event.  Notify the SDK and printing of the logon,
        /// persist the logon data and log off again if the logon was initiated by an ICA connect.
        /// </summary>
        public void ConsoleLoggedOut_OnLogon(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Cast incoming parameter object to actual type used
            FsmLogonArg logon_args = (FsmLogonArg)arg;
            Single<SdkServer>.instance.StateManager.NotifyLogon();
            Single<PrintManager>.instance.NotifyLogon();
            // Advance the sequence numbers
            IncrementSequenceId();

            // Write the logon info so that in the case of a service crash+restart
            // we can figure out who was logged in where.
            ConfigurationDocument doc = new ConfigurationDocument();
            doc.Set(ConfigSession.Username, logon_args.Username);
            doc.Set(ConfigSession.Domain, logon_args.Domain);
            try
            {
                ConfigurationManager cfg = Single<ConfigurationManager>.instance;
                // A configuration write failure is only traced; the logon still succeeds.
                cfg.Update(doc.CreateXml("Config", "Portica.xsd"));
            }
            catch (ConfigurationException ex)
            {
                ft.Except(ex);
            }
            Single<PrintManager>.instance.NotifyNewSession(logon_args.SessionId);
            // If we were logging in due to ICA connecting, lock the session now.
            if (logon_args.SequenceId == m_loginInitiatedSequenceId )
            {
                ft.Log("Detected Ica initiated login to console.  Logoff session.");

                // Logoff the session
                owner.GinaServer.SendLogoffMessage(m_sequenceId);
            }
            // The sentinel is restored whether or not the logon matched, so only the first logon
            // after the connect can be treated as ICA-initiated.
            m_loginInitiatedSequenceId = UInt32.MaxValue;

            logon_args.bHasActiveSession = false;
            arg.TransitionResult = true;
            ft.Exit();
        }

        #endregion

        #region Console Logged In State
        /// <summary>
        /// The user has logged off from the console.
        /// </summary>
        public void ConsoleLoggedIn_OnLogoff(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            IncrementSequenceId();
            Single<SdkServer>.instance.StateManager.NotifyLogoff();
            Single<PrintManager>.instance.NotifyLogoff();
            arg.TransitionResult = true;
            ft.Exit();
        }


        /// <summary>
        /// Receiving a message that the current machine is about to shutdown.  Transition
        /// to the initial state so when the user logs back in we proceed normally.
        /// </summary>
        public void ConsoleLoggedIn_OnPowerDown(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            // No action to take, just notify on-changed event.
            arg.TransitionResult = true;
        }


        /// <summary>
        /// Received logged in console service shutdown.
        /// </summary>
        public void ConsoleLoggedIn_OnServiceStop(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Cleanup IcaManager must be done for service stop just in case the ICAMgr would not be freed.
            Uninitialize();
            
            // No state to save, just notify on-changed event
            arg.TransitionResult = true;
            ft.Exit();
        }


        /// <summary>
        /// Non ICA lock state, no pending ICA work, start the lock up process.
        /// </summary>
        public void ConsoleLoggedIn_OnLock(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            // A lock in this state needs no ICA work, so it only reports success.
            arg.TransitionResult = true;
        }

        /// <summary>
        /// Same as ConsoleLoggedOut_OnIcaConnect, except application names are not reset and
        /// brokered user details are copied into the IcaSession.
        /// </summary>
        public void ConsoleLoggedIn_OnIcaConnect(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool bSendSuccess = false;               // Flag denoting Gina message status

            // Check our arguments
            FsmIcaConnectArg ica_args = (FsmIcaConnectArg)arg;
            ft.Log(FunctionTraceLevel.Full, "Session Checkpoint: Creating session");

            ft.Log(FunctionTraceLevel.Full, "Session Checkpoint: Locking screen prior to connection.");

            if (false == owner.GinaServer.SendLockMessage())
            {
                ft.Log("Session Checkpoint: Failed to Lock the workstation.");
                arg.TransitionResult = false;

                return;
            }

            // Setup our stack for this session
            if (false == Single<StackManager>.instance.CreateSession(
                    owner.DisplayManager, ica_args.Connection, ica_args.Stack,
                    ica_args.RemoteIPAddr, owner.SessionId))
            {
                ft.Log("Session Checkpoint: CreateSession() failed.");

                // Make sure thinwire support is disabled
                arg.TransitionResult = false;
                Single<KVMControl>.instance.SessionEnd();

                return;
            }

            ica_args.bInitResult = true;
            // Advance the sequence numbers
            IncrementSequenceId();

            // Ask the remote keyboard control to start the session
            Single<KVMControl>.instance.SessionStart();

            // Determine if this is a Smart Card session and cache it in HotCache
            using (LockedItem<IcaSession> icaLockX = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                Single<HotCache>.instance.IsSmartCard = icaLockX.Item.ClientConfig.IsSmartCard;
            }

            TransferFAConnectionInfoToSessionInfo(owner.SessionId, false);
            Single<HotCache>.instance.SetIsIcaSessionRunning(true, owner.SessionId);

            m_loginInitiatedSequenceId = (m_sequenceId + 1);


            bool bIsAcr = false;
            using (LockedItem<IcaSession> icaLockX = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                bIsAcr = icaLockX.Item.AcrConnection;
            }
            if (true == bIsAcr)
            {
                // ACR reconnect scenario.  Send the user creds on the
                // name password line instead of the process name.
                if (Single<StackManager>.instance.Acr.RequiresReauthentication == true)
                {
                    bSendSuccess = owner.GinaServer.SendAcrReauthenticationMessage(m_sequenceId + 1);
                }
                else
                {
                    bSendSuccess = owner.GinaServer.SendAcrAutoLogonMessage(m_sequenceId + 1);
                }
                if(false == bSendSuccess)
                {
                    Single<StackManager>.instance.Acr.SuccessEventToLog = false;
                }
            }
            else
            {
                // Get a copy of the clients credentials while locking the session
                ClientCredentials newCreds = TakeOwnershipOfCredentials();

                // Send our autologon message
                bSendSuccess = owner.GinaServer.SendAutoLogonMessage(m_sequenceId + 1, newCreds);
            }

            {
                string userName;
                string userDomain;

                Single<SessionManager>.instance.GetUser(out userDomain, out userName);
                // Brokered logon information is still avail
                if (userName.Length > 0)
                {
                    using (LockedItem<IcaSession> icaLockX = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                    {
                        icaLockX.Item.SetClientDetails(userName, userDomain);
                    }
                    ft.Log(FunctionTraceLevel.Full, "Session Checkpoint: session.SetClientDetails completed ok.");
                }
            }
            // Check send status
            if (bSendSuccess == false)
            {
                // Close the session!
                CleanupSession(owner, EndSessionCaps.AllStandardCaps, true);

                // Notify On-change event
                arg.TransitionResult = false;

                ft.Exit();
                return;
            }

            m_startSessionConnectAndIdleTimers = true;
            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Switch to RDP.  Just tell the remote client to switch, no session
        /// change by server.
        /// </summary>
        public void ConsoleLoggedIn_OnSwitchRdp(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Tell the remote client to switch
            owner.GinaServer.SendSwitchConsoleNotify(m_sequenceId);

            // The state will not switch back to NonIcaOperational - it will not change at all since
            // the remote ICA client will not have disconnected or logged off.
            // Just handle the on-changed event.
            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Switch back from Rdp to ICA console without having logged off.
        /// Receiving a NonIcaLogon command to an ICA session.
        /// </summary>
        internal void ConsoleLoggedIn_OnLogon(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Cast incoming parameter object to actual type used
            FsmLogonArg logon_args = (FsmLogonArg)arg;

            // Advance the sequence numbers
            IncrementSequenceId();

            // If we were logging in due to ICA connecting, lock the session now.
            if (logon_args.SequenceId == m_loginInitiatedSequenceId)
            {
                ft.Log("Detected Ica initiated login to console.  Lock session.");

                // Lock the session
                owner.GinaServer.SendLockMessage(false);
            }
            m_loginInitiatedSequenceId = UInt32.MaxValue;

            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Logoff the user
        /// </summary>
        internal void ConsoleLoggedIn_OnLogoffUserCmd(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool retVal = true;

            // Advance the sequence numbers
            uint seqId = IncrementSequenceId();

            // Logoff the session
            owner.GinaServer.SendLogoffMessage(seqId);

            arg.TransitionResult = true;

            ft.Exit("Return: {0}", retVal);
        }

        #endregion

        #region ConsoleLock State
        public void ConsoleLock_OnUnlock(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            Single<SdkServer>.instance.StateManager.NotifyUnlock();
            Single<PrintManager>.instance.NotifyUnlock();
            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Receiving a message that the current machine is about to shutdown.  Transition
        /// to the initial state so when the user logs back in we proceed normally.
        /// </summary>
        public void ConsoleLock_OnPowerDown(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            // No action to take, just notify on-changed event.
            arg.TransitionResult = true;
        }


        /// <summary>
        /// Received locked console service shutdown.
        /// </summary>
        public void ConsoleLock_OnServiceStop(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Cleanup IcaManager must be done for service stop just in case the ICAMgr would not be freed.
            Uninitialize();
            
            // No action to take, just notify on-changed event.
            arg.TransitionResult = true;
            ft.Exit();
        }


        /// <summary>
        /// Received locked console notice that user has logged off.
        /// </summary>
        public void ConsoleLock_OnLogoff(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Advance the sequence numbers
            IncrementSequenceId();

            Single<SdkServer>.instance.StateManager.NotifyLogoff();
            Single<PrintManager>.instance.NotifyLogoff();
            // No state to store, just notify on-changed
            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// While locked, received another read for this channel, assume thinwire.
        /// </summary>
        public void ConsoleLock_OnIcaConnect(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool bSendSuccess = false;              // Flag denoting Gina message status
            
            // Check our arguments
            FsmIcaConnectArg ica_args = (FsmIcaConnectArg)arg;
            ft.Log(FunctionTraceLevel.Full, "Session Checkpoint: Creating session");

            ft.Log(FunctionTraceLevel.Full, "Session Checkpoint: Locking screen prior to connection.");

            if (false == owner.GinaServer.SendLockMessage())
            {
                ft.Log("Session Checkpoint: Failed to Lock the workstation.");
                arg.TransitionResult = false;

                return;
            }

            // Setup our stack for this session
            if (false == Single<StackManager>.instance.CreateSession(
                    owner.DisplayManager, ica_args.Connection, ica_args.Stack,
                    ica_args.RemoteIPAddr, owner.SessionId))
            {
                ft.Log("Session Checkpoint: CreateSession() failed.");

                // Make sure thinwire support is disabled
                arg.TransitionResult = false;
                Single<KVMControl>.instance.SessionEnd();

                return;
            }

            ica_args.bInitResult    = true;
            // Advance the sequence numbers
            IncrementSequenceId();

            // Ask the remote keyboard control to start the session
            Single<KVMControl>.instance.SessionStart();

            // Determine if this is a Smart Card session and cache it in HotCache
            using (LockedItem<IcaSession> icaLockX = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                Single<HotCache>.instance.IsSmartCard = icaLockX.Item.ClientConfig.IsSmartCard;
            }

            TransferFAConnectionInfoToSessionInfo(owner.SessionId, false);
            Single<HotCache>.instance.SetIsIcaSessionRunning(true, owner.SessionId);

            m_loginInitiatedSequenceId = (m_sequenceId + 1);

            bool bIsAcr = false;
            using (LockedItem<IcaSession> icaLockX = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                bIsAcr = icaLockX.Item.AcrConnection;
            }
            if (true == bIsAcr)
            {
                // ACR reconnect scenario.  Send the user creds on the
                // name password line instead of the process name.
                if (Single<StackManager>.instance.Acr.RequiresReauthentication == true)
                {
                    bSendSuccess = owner.GinaServer.SendAcrReauthenticationMessage(m_sequenceId + 1);
                }
                else
                {
                    bSendSuccess = owner.GinaServer.SendAcrAutoLogonMessage(m_sequenceId + 1);
                }
                if(false == bSendSuccess)
                {
                    Single<StackManager>.instance.Acr.SuccessEventToLog = false;
                }
            }
            else
            {
                // Get a copy of the clients credentials while locking the session
                ClientCredentials newCreds = TakeOwnershipOfCredentials();

                // Send our autologon message
                bSendSuccess = owner.GinaServer.SendAutoLogonMessage(m_sequenceId + 1, newCreds);
            }

            {
                string userName;
                string userDomain;

                Single<SessionManager>.instance.GetUser(out userDomain, out userName);
                // Brokered logon information is still avail
                if (userName.Length > 0)
                {
                    using (LockedItem<IcaSession> icaLockX = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                    {
                        icaLockX.Item.SetClientDetails(userName, userDomain);
                    }
                    ft.Log(FunctionTraceLevel.Full, "Session Checkpoint: session.SetClientDetails completed ok.");
                }
            }
            // Check send status
            if (bSendSuccess == false)
            {
                // Close the session!
                CleanupSession(owner, EndSessionCaps.AllStandardCaps, true);

                // Notify On-change event
                arg.TransitionResult = false;

                ft.Exit();
                return;
            }

            // Notify On-change event
            arg.TransitionResult = true;
            m_startSessionConnectAndIdleTimers = true;
            ft.Exit();
        }

        /// <summary>
        /// Switch to RDP.  Just tell the remote client to switch, no session
        /// change by server.
        /// </summary>
        public void ConsoleLock_OnSwitchRdp(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Stop thinwire support
            Single<KVMControl>.instance.SessionEnd();

            // Tell the remote client to switch
            owner.GinaServer.SendSwitchConsoleNotify(m_sequenceId);

            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// This should never happen in this state, but is here
        /// for error handling.
        /// </summary>
        internal void ConsoleLock_OnLogoffUserCmd(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool retVal = true;

            // Advance the sequence numbers
            uint seqId = IncrementSequenceId();

            // Logoff the session
            owner.GinaServer.SendLogoffMessage(seqId);

            arg.TransitionResult = true;

            ft.Exit("Return: {0}", retVal);
        }
        #endregion

        #region ConsoleLock logon
        /// <summary>
        /// Receiving a successful login at the locked console.  Notify the SDK and printing,
        /// persist the logon data and lock the session if the logon was initiated by an ICA connect.
        /// </summary>
        /// 
        public void ConsoleLock_OnLogon(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Cast incoming parameter object to actual type used
            FsmLogonArg logon_args = (FsmLogonArg)arg;
            Single<SdkServer>.instance.StateManager.NotifyLogon();
            Single<PrintManager>.instance.NotifyLogon();

            // Advance the sequence numbers
            IncrementSequenceId();

            // Write the logon info so that in the case of a service crash+restart
            // we can figure out who was logged in where.
            ConfigurationDocument doc = new ConfigurationDocument();
            doc.Set(ConfigSession.Username, logon_args.Username);
            doc.Set(ConfigSession.Domain, logon_args.Domain);
            try
            {
                ConfigurationManager cfg = Single<ConfigurationManager>.instance;
                cfg.Update(doc.CreateXml("Config", "Portica.xsd"));
            }
            catch (ConfigurationException ex)
            {
                ft.Except(ex);
            }
            Single<PrintManager>.instance.NotifyNewSession(logon_args.SessionId);

            // If we were logging in due to ICA connecting, lock the session now.
            if (logon_args.SequenceId == m_loginInitiatedSequenceId)
            {
                ft.Log("Detected Ica initiated login to console.  Lock session.");

                // Lock the session now.
                owner.GinaServer.SendLockMessage(false);
            }
            m_loginInitiatedSequenceId = UInt32.MaxValue;

            logon_args.bHasActiveSession = false;

            arg.TransitionResult = true;
            ft.Exit();
        }
        #endregion

        #region IcaLoggedOut State
        /// <summary>
        /// Client provides a command to disconnect (exit without logoff)
        /// </summary>
        public void IcaLoggedOut_OnIcaDisconnect(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Advance the sequence numbers
            IncrementSequenceId();

            // Pull things down.
            CleanupSession(owner, (EndSessionCaps.StopStackMgr   // Yes stop stacl
                               | EndSessionCaps.ProcessAcr
                               | EndSessionCaps.CloseShell),  // Yes shut down shell
                               true);

            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Notification of a powerdown, log everything off.
        /// </summary>
        public void IcaLoggedOut_OnPowerDown(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            FsmPowerdownArg pwr_args = (FsmPowerdownArg)arg;
            using (LockedItem<IcaSession> ls = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                // The termination reason is set before cleanup so it is in place when the session
                // is torn down.
                ls.Item.SetTerminationReason(pwr_args.Reason);
            }
            // Advance the sequence numbers
            IncrementSequenceId();

            // Pull things down.
            CleanupSession(owner, (EndSessionCaps.StopStackMgr   // Yes stop stacl
                               | EndSessionCaps.CloseShell),     // Yes shut down shell
                               true);

            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// The biz logic is shutting down, release any resources and end session if
        /// running.
        /// </summary>
        public void IcaLoggedOut_OnServiceStop(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // End any current sessions properly
            CleanupSession(owner, EndSessionCaps.AllStandardCaps, true);
            // Cleanup IcaManager must be done for service stop just in case the ICAMgr would not be freed.
            Uninitialize();
            
            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Receiving an NonIcaLogon input - should have been sent from a
        /// sucessful autologon from a previous ICA connect.  Wait for
        /// either the LauchShell or Cancel commands (which will reset our Ica application).
        /// </summary>
        public void IcaLoggedOut_OnLogon(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            FsmLogonArg logon_args = (FsmLogonArg)arg;

            // Now that we have logon info, clear
            // the loginInitaited state
            m_loginInitiatedSequenceId = UInt32.MaxValue;

            // Prepare the Ica stream for the shell
            using (LockedItem<IcaSession> lockedIca = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                lockedIca.Item.UpdateUser(logon_args.Domain, logon_args.Username);
            }

            // Update all session state information
            Single<SdkServer>.instance.StateManager.NotifyLogon();
            Single<PrintManager>.instance.NotifyLogon();
            bool bSended = true;
            bool bSuccess = true;
            GinaServer.ShellLaunchErrors error = GinaServer.ShellLaunchErrors.GenericError;

            // Advance the sequence
            IncrementSequenceId();

            using (LockedItem<IcaSession> icaLockX = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                icaLockX.Item.SetClientDetails(logon_args.Username, logon_args.Domain);
            }

            if (true == bSuccess)
            {
                bool bIsLicensed = false;

                uint icaHardwareId = 0; 

                using (LockedItem<IcaSession> icaLockX = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                {
                    icaHardwareId = icaLockX.Item.ClientConfig.ClientHardwareId;
                }
                
                // If the SDK call itself fails, bIsLicensed stays false, so an unreachable licence
                // service fails the logon.
                if (false == Single<SdkServer>.instance.Callback.GetLicense(logon_args.Domain, logon_args.Username, icaHardwareId, out bIsLicensed))
                {
                    ft.Log("Failed to call SDK to check licensing");
                }

                bSuccess = bIsLicensed;

                if (false == bIsLicensed)
                {
                    error = GinaServer.ShellLaunchErrors.NoLicenseAvailable;
                    ft.Log(FunctionTraceLevel.Summary, "Licensing check failed. Session will be forcibly logged off.");
                    Single<SdkServer>.instance.Callback.NotifyError(new StackControlError(StackControlError.ErrorReason.LicensingRequestFailed));

                    String[] strArgs = new String[1];
                    StringBuilder resNoLicense = new StringBuilder();
                    resNoLicense.Append((int)StackControlError.ErrorReason.LicensingRequestFailed);
                    strArgs[0] = resNoLicense.ToString();

                    m_eventLogger.WriteEvent(Shared.EventLogMessageIds.PORTICA_CONSOLE_LICENSE_CHECK_ERROR, strArgs, EventLogEntryType.Warning);
                }
                bool bIsAcr = false;
                using (LockedItem<IcaSession> icaLockX = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                {
                    bIsAcr = icaLockX.Item.AcrConnection;
                }
                // ACR reconnects skip the policy fetch.
                if (true == bSuccess && false == bIsAcr)
                {
                    bSuccess = ProcessPolicyConfig(logon_args.Domain, logon_args.Username);
                    if (false == bSuccess)
                    {
                        error = GinaServer.ShellLaunchErrors.GenericError;
                    }
                }
                if (true == bSuccess)
                {
                    EnableMultiStream();
                }
                if (true == bSuccess)
                {
                    bSuccess = IsEncryptionLevelOk(logon_args.SessionId);
                    if (false == bSuccess)
                    {
                        error = GinaServer.ShellLaunchErrors.ClientEncryptionPolicyFailed;
                        ft.Log(FunctionTraceLevel.Error, "Encryption level check failed");
                        Single<SdkServer>.instance.Callback.NotifyError(new StackControlError(StackControlError.ErrorReason.ClientEncryptionLevelTooLow));
                    }
                }
                if (true == bSuccess)
                {
                    Single<StackManager>.instance.Acr.SetupAcrForUser(logon_args.Domain, logon_args.Username);

                }
                if (true == bSuccess)
                {
                    using (LockedItem<IcaSession> icaLockX = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                    {
                        icaLockX.Item.RefreshCdmPolicies(logon_args.SessionId);
                    }    
                    Single<PrintManager>.instance.NotifyLaunchShell();
                    bSuccess = owner.GinaServer.SendLaunchShellMessage();
                    if (false == bSuccess)
                    {
                        error = GinaServer.ShellLaunchErrors.GenericError;
                        Single<SdkServer>.instance.Callback.NotifyError(new StackControlError(StackControlError.ErrorReason.ShellLaunchFailed));
                         m_eventLogger.WriteEvent(Shared.EventLogMessageIds.PORTICA_SHELL_LAUNCH_FAILURE, null, EventLogEntryType.Error);
                    }
                }
                if (true == bSuccess)
                {
                    using (LockedItem<IcaSession> lockedIca = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                    {
                        lockedIca.Item.UpdateHotCache();
                    }
                }
                if (true == bSuccess)
                {
                    using (LockedItem<IcaSession> lockedIca = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                    {
                        lockedIca.Item.SetSessionFullyInitialised();
                    }
                }
                else
                {
                    // The shell is told the reason. If that message cannot be sent, the cleanup
                    // below also locks the console so the desktop is not left open.
                    bSended = owner.GinaServer.SendCancelNewSessionMessage(error);
                }
                if (true == bSuccess)
                {
                    // Write the logon info so that in the case of a service crash+restart
                    // we can figure out who was logged in where.
                    ConfigurationDocument doc = new ConfigurationDocument();
                    doc.Set(ConfigSession.Username, logon_args.Username);
                    doc.Set(ConfigSession.Domain, logon_args.Domain);
                    try
                    {
                        ConfigurationManager cfg = Single<ConfigurationManager>.instance;
                        cfg.Update(doc.CreateXml("Config", "Portica.xsd"));
                    }
                    catch (ConfigurationException ex)
                    {
                        ft.Except(ex);
                    }
                }
                // The IcaSession and printing get the session id on both success and failure.
                using (LockedItem<IcaSession> lockedIca = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                {
                    lockedIca.Item.NotifyNewSession(logon_args.SessionId);
                }
                Single<PrintManager>.instance.NotifyNewSession(logon_args.SessionId);
                
                if (true == bSuccess)
                {
                    if (true == m_startSessionConnectAndIdleTimers)
                    {
                        m_startSessionConnectAndIdleTimers = false;

                        using (LockedItem<IcaSession> icaLock = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                        {
                            ft.Log(FunctionTraceLevel.Full, "Session Checkpoint: Initialize Connection Timers.  SessionID = {0}", owner.SessionId);
                            icaLock.Item.InitializeConnectionTimers((int)logon_args.SessionId);
                        }
                    }

                    // Do this here to work with existing connections
                    // Send notification if disconnect timer is reset
                    ReadDisconnectTimerPolicy();
                }

                // Return false if we could not launch
                if (false == bSuccess)
                {
                    EndSessionCaps caps = EndSessionCaps.StopStackMgr;
                    if (false == bSended)
                        caps |= EndSessionCaps.IssueGinaLock;
                    // This handler restores the console on failure; the logged-in and locked logon
                    // paths pass false.
                    CleanupSession(owner, caps, true);
                    arg.TransitionResult = false;
                    logon_args.bHasActiveSession = false;
                    return;
                }

                // Switch to active when NonIcaLogon sent, since the state change will
                // happen immediately and KVMControl needs to be notified
                // there is a activity again (otherwise dissconect timer is not reset).
                arg.TransitionResult = true;
                // bHasActiveSession tells the caller a live ICA shell is running, which the state
                // machine uses to mark activity.
                logon_args.bHasActiveSession = true;

            }
        }

        /// <summary>
        /// Session issues get  Ctrl-Alt-Del - don't cleanup the session but tell PICO to send
        /// a real Ctrl-Alt-Del.
        /// </summary>
        public void IcaLoggedOut_OnCtrlAltDel(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Advance the sequence numbers
            IncrementSequenceId();
            // Pull things down.
            CleanupSession(owner, EndSessionCaps.AllStandardCaps, true);

            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        ///   Received switch console command.  On this state it just results in a switch
        ///   and tell the remote client to switch.
        /// </summary>
        public void IcaLoggedOut_OnSwitchRdp(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            IncrementSequenceId();
            // Cleanup comes before the switch notice, so the display is already local when the
            // client is told to switch.
            CleanupSession(owner, EndSessionCaps.AllStandardCaps, true);

            // Ask PICO to notify remote user.  If this message isn't sent
            // an error dialog will be displayed and the next user to login
            // will be pointing back to this session.
            owner.GinaServer.SendSwitchConsoleNotify(m_sequenceId);

            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Client provides a command to cancel the connection and close the app.
        /// </summary>
        public void IcaLoggedOut_OnIcaCancel(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // The pending autologon is abandoned, so a late logon with that id is handled as an
            // ordinary logon.
            m_loginInitiatedSequenceId = UInt32.MaxValue;
            // Advance the sequence numbers
            IncrementSequenceId();

            // Pull things down.
            CleanupSession(owner, (EndSessionCaps.StopStackMgr     // Tear stacl
                               | EndSessionCaps.CloseShell),     // Shut down shell
                               true);

            arg.TransitionResult = true;
            ft.Exit();
        }
        #endregion

        #region IcaLoggedIn state

        /// <summary>
        /// Received logoff command hanlder.
        /// </summary>
        public void IcaLoggedIn_OnLogoff(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Check our arguments
            FsmLogoffArg logoff_args = (FsmLogoffArg)arg;
            // The reason is set before cleanup so the teardown reports a logoff.
            using (LockedItem<IcaSession> ls = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                ls.Item.SetTerminationReason(EXTENDED_TERMINATE_REASONS.LOGOFF);
            }
            // Advance the sequence numbers
            IncrementSequenceId();

            // Pull things down.
            CleanupSession(owner, (EndSessionCaps.StopStackMgr   // Tear stacl
                               | EndSessionCaps.CloseShell),     // Shut down shell
                               true);

            // Update all session state information
            Single<SdkServer>.instance.StateManager.NotifyLogoff();
            Single<PrintManager>.instance.NotifyLogoff();
            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Notification of a powerdown, log everything off.
        /// </summary>
        public void IcaLoggedIn_OnPowerDown(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            FsmPowerdownArg pwr_args = (FsmPowerdownArg)arg;
            using (LockedItem<IcaSession> ls = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                ls.Item.SetTerminationReason(pwr_args.Reason);
            }
            // Advance the sequence numbers
            IncrementSequenceId();
            // Pull things down.
            CleanupSession(owner, (EndSessionCaps.StopStackMgr   // Tear stacl
                               | EndSessionCaps.CloseShell),     // Shut down shell
                               true);

            // Only need to save session info, state won't change since we're shutting down.
            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Received logged in console service shutdown.
        /// </summary>
        public void IcaLoggedIn_OnServiceStop(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Cleanup IcaManager must be done for service stop just in case the ICAMgr would not be freed.
            CleanupSession(owner, EndSessionCaps.AllStandardCaps, true);
            Uninitialize();
            
            // No state to save, just notify on-changed event
            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// The session is being locked: signal the shell about the lock and
        /// ask PICO to pull up its logon dialog.
        /// </summary>
        public void IcaLoggedIn_OnLock(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            
            bool bRetVal = false;

            EventWaitHandle shellLockEvent = null;

            try
            {

                // A named global event is used to reach the shell. If it does not exist, no shell
                // is running and only the switch notice below is sent.
                shellLockEvent = EventWaitHandle.OpenExisting("Global\\PICASHELL_LOCKSESSION", 
                                                              EventWaitHandleRights.Modify);
                
                if (false == shellLockEvent.Set())
                {
                    ft.Log(FunctionTraceLevel.Full, "Failed to signal the shell about lock");
                }
                else
                {
                    ft.Log(FunctionTraceLevel.Full, "Set cascade lock event ok.");
                    bRetVal = true;
                }
            }
            catch (ArgumentException ae)
            {
                ft.Except(ae);
            }
            catch (System.IO.IOException iie)
            {
                ft.Except(iie);
            }
            catch (UnauthorizedAccessException ue)
            {
                ft.Except(ue);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                ft.Log(FunctionTraceLevel.Full, "Shell event does not exist");
            }

            // Ask PICO to pull up its logon dialog.
            owner.GinaServer.SendSwitchConsoleNotify(m_sequenceId + 1);

            arg.TransitionResult = true;
            ft.Exit("returning {0}", bRetVal);
        }

        /// <summary>
        /// Client provides a command to disconnect (keep current process
        /// open and just disconnect).
        /// </summary>
        public void IcaLoggedIn_OnIcaDisconnect(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            FsmIcaDiscArg disc_args = (FsmIcaDiscArg)arg;

            // Advance the sequence numbers
            IncrementSequenceId();

            // Pull things down.
            CleanupSession(owner, (EndSessionCaps.StopStackMgr   // Disable stack
                | EndSessionCaps.IssueGinaLock // Lock console
                | EndSessionCaps.ProcessAcr
                | EndSessionCaps.CloseShell
                | EndSessionCaps.SynchLockDisplaySwitch),     // Shut down shell
                               m_bRestoreConsole);            // Switch dispTo local

            arg.TransitionResult = true;
            ft.Exit();
        }


        /// <summary>
        /// Client provides a command to switch from ICA to RDP.
        /// Switch away from ICA.
        /// </summary>
        public void IcaLoggedIn_OnSwitchRdp(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Advance the sequence numbers
            IncrementSequenceId();

            // Pull things down.
            CleanupSession(owner, (EndSessionCaps.StopStackMgr    // Tear stacl
                               | EndSessionCaps.CloseShell),     // Shut down shell
                               true);

            // Switch display first
            owner.GinaServer.SendSwitchConsoleNotify(m_sequenceId);

            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Session issues get  Ctrl-Alt-Del - cleanup the session and continue the CAD
        /// sequence.
        /// </summary>
        public void IcaLoggedIn_OnCtrlAltDel(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Advance the sequence numbers
            IncrementSequenceId();

            // Pull things down.
            CleanupSession(owner, EndSessionCaps.AllCaps, true);

            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Called when MRXICA says that the Icashell worker thread error'd
        /// out or started too slow.
        /// </summary>
        public void IcaLoggedIn_OnIcaShellFailure(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Clear out this NonIcaLoginInit'ed state info to make 
            // sure that this console's logon is not logged back off
            m_loginInitiatedSequenceId = UInt32.MaxValue;
            // Pull things down.  Don't close the shell, since we are assume
            // that it didn't work via the MRXICA not talking to it.  Just
            // end the stack manager and tell GINA to kill us.
            CleanupSession(owner, EndSessionCaps.StopStackMgr, false);

            // Inform user via error dialog
            Single<SdkServer>.instance.Callback.NotifyError(new StackControlError(StackControlError.ErrorReason.ShellLaunchFailed));
                m_eventLogger.WriteEvent(Shared.EventLogMessageIds.PORTICA_SHELL_LAUNCH_FAILURE, null, EventLogEntryType.Error);

            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Client provides a command to cancel the connection and close the app.
        /// </summary>
        public void IcaLoggedIn_OnIcaCancel(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool bLockWorkstation = false;
            bool bProcessAcr = false;

            // Arguments may be null at this time, shutdown code may call in with no args.
            // however, if the ACR server is exiting, we need to be given the arguments.
            if (null != arg && arg is FsmIcaCancelArg)
            {
                FsmIcaCancelArg icaCancelArg = (FsmIcaCancelArg)arg;
                bLockWorkstation = icaCancelArg.LockWorkstation;
                bProcessAcr = icaCancelArg.ProcessAcr;
            }

            // Clear out this NonIcaLoginInit'ed state info to make 
            // sure that this console's logon is not logged back off
            m_loginInitiatedSequenceId = UInt32.MaxValue;

            // Advance the sequence numbers
            IncrementSequenceId();

            // Pull things down.
            EndSessionCaps caps = EndSessionCaps.StopStackMgr   // Tear stacl
            | EndSessionCaps.CloseShell;         // Shut down shell

            // A requested lock is always synchronous here, so the display switches only after the
            // lock is answered.
            if (bLockWorkstation) caps |= EndSessionCaps.IssueGinaLock | EndSessionCaps.SynchLockDisplaySwitch;
            if (bProcessAcr) caps |= EndSessionCaps.ProcessAcr;

            CleanupSession(owner, caps, true);

            if (null != arg) arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Receiving an NonIcaLogon input - should have been sent from a
        /// sucessful autologon from a previous ICA connect.  Wait for
        /// either the LauchShell or Cancel commands (which will reset our Ica application).
        /// </summary>
        public void IcaLoggedIn_OnLogon(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            FsmLogonArg logon_args = (FsmLogonArg)arg;

            // Now that we have logon info, clear
            // the loginInitaited state
            m_loginInitiatedSequenceId = UInt32.MaxValue;

            // Prepare the Ica stream for the shell
            using (LockedItem<IcaSession> lockedIca = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                lockedIca.Item.UpdateUser(logon_args.Domain, logon_args.Username);
            }

            // Update all session state information
            Single<SdkServer>.instance.StateManager.NotifyLogon();
            Single<PrintManager>.instance.NotifyLogon();
            bool bSended = true;
            bool bSuccess = true;
            GinaServer.ShellLaunchErrors error = GinaServer.ShellLaunchErrors.GenericError;

            // Advance the sequence
            IncrementSequenceId();

            using (LockedItem<IcaSession> icaLockX = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                icaLockX.Item.SetClientDetails(logon_args.Username, logon_args.Domain);
            }

            if (true == bSuccess)
            {
                bool bIsLicensed = false;

                uint icaHardwareId = 0; 

                using (LockedItem<IcaSession> icaLockX = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                {
                    icaHardwareId = icaLockX.Item.ClientConfig.ClientHardwareId;
                }
                
                if (false == Single<SdkServer>.instance.Callback.GetLicense(logon_args.Domain, logon_args.Username, icaHardwareId, out bIsLicensed))
                {
                    ft.Log("Failed to call SDK to check licensing");
                }

                bSuccess = bIsLicensed;

                if (false == bIsLicensed)
                {
                    error = GinaServer.ShellLaunchErrors.NoLicenseAvailable;
                    ft.Log(FunctionTraceLevel.Summary, "Licensing check failed. Session will be forcibly logged off.");
                    Single<SdkServer>.instance.Callback.NotifyError(new StackControlError(StackControlError.ErrorReason.LicensingRequestFailed));
                    String[] strArgs = new String[1];
                    StringBuilder resNoLicense = new StringBuilder();
                    resNoLicense.Append((int)StackControlError.ErrorReason.LicensingRequestFailed);
                    strArgs[0] = resNoLicense.ToString();

                    m_eventLogger.WriteEvent(Shared.EventLogMessageIds.PORTICA_CONSOLE_LICENSE_CHECK_ERROR, strArgs, EventLogEntryType.Warning);
                }
                bool bIsAcr = false;
                using (LockedItem<IcaSession> icaLockX = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                {
                    bIsAcr = icaLockX.Item.AcrConnection;
                }
                if (true == bSuccess && false == bIsAcr)
                {
                    bSuccess = ProcessPolicyConfig(logon_args.Domain, logon_args.Username);
                    if(false == bSuccess)
                    {
                        error = GinaServer.ShellLaunchErrors.GenericError;
                    }
                }
                if (true == bSuccess)
                {
                    bSuccess = IsEncryptionLevelOk(logon_args.SessionId);
                    if (false == bSuccess)
                    {
                        error = GinaServer.ShellLaunchErrors.ClientEncryptionPolicyFailed;
                        ft.Log(FunctionTraceLevel.Error, "Encryption level check failed");
                        Single<SdkServer>.instance.Callback.NotifyError(new StackControlError(StackControlError.ErrorReason.ClientEncryptionLevelTooLow));
                    }
                }
                if (true == bSuccess)
                {
                    Single<StackManager>.instance.Acr.SetupAcrForUser(logon_args.Domain, logon_args.Username);
                }
                if (true == bSuccess)
                {
                    EnableMultiStream();
                }
                if (true == bSuccess)
                {
                    using (LockedItem<IcaSession> icaLockX = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                    {
                        icaLockX.Item.RefreshCdmPolicies(logon_args.SessionId);
                    }    
                    Single<PrintManager>.instance.NotifyLaunchShell();
                    bSuccess = owner.GinaServer.SendLaunchShellMessage();
                    if (false == bSuccess)
                    {
                        error = GinaServer.ShellLaunchErrors.GenericError;
                        Single<SdkServer>.instance.Callback.NotifyError(new StackControlError(StackControlError.ErrorReason.ShellLaunchFailed));
                         m_eventLogger.WriteEvent(Shared.EventLogMessageIds.PORTICA_SHELL_LAUNCH_FAILURE, null, EventLogEntryType.Error);
                    }
                }
                if (true == bSuccess)
                {
                    using (LockedItem<IcaSession> lockedIca = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                    {
                        lockedIca.Item.UpdateHotCache();
                    }
                }
                if (true == bSuccess)
                {
                    using (LockedItem<IcaSession> lockedIca = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                    {
                        lockedIca.Item.SetSessionFullyInitialised();
                    }
                }
                else
                {
                    bSended = owner.GinaServer.SendCancelNewSessionMessage(error);
                }
                if (true == bSuccess)
                {
                    // Write the logon info so that in the case of a service crash+restart
                    // we can figure out who was logged in where.
                    ConfigurationDocument doc = new ConfigurationDocument();
                    doc.Set(ConfigSession.Username, logon_args.Username);
                    doc.Set(ConfigSession.Domain, logon_args.Domain);
                    try
                    {
                        ConfigurationManager cfg = Single<ConfigurationManager>.instance;
                        cfg.Update(doc.CreateXml("Config", "Portica.xsd"));
                    }
                    catch (ConfigurationException ex)
                    {
                        ft.Except(ex);
                    }
                }
                using (LockedItem<IcaSession> lockedIca = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                {
                    lockedIca.Item.NotifyNewSession(logon_args.SessionId);
                }
                Single<PrintManager>.instance.NotifyNewSession(logon_args.SessionId);
                
                if (true == bSuccess)
                {
                    if (true == m_startSessionConnectAndIdleTimers)
                    {
                        m_startSessionConnectAndIdleTimers = false;

                        using (LockedItem<IcaSession> icaLock = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                        {
                            ft.Log(FunctionTraceLevel.Full, "Session Checkpoint: Initialize Connection Timers.  SessionID = {0}", owner.SessionId);
                            icaLock.Item.InitializeConnectionTimers((int)logon_args.SessionId);
                        }
                    }

                    // Do this here to work with existing connections
                    // Send notification if disconnect timer is reset
                    ReadDisconnectTimerPolicy();
                }

                // Return false if we could not launch
                if (false == bSuccess)
                {
                    EndSessionCaps caps = EndSessionCaps.StopStackMgr;
                    if (false == bSended)
                    {
                        caps |= EndSessionCaps.IssueGinaLock;
                    }
                    // restoreConsole is false here, so the display is switched without restoring
                    // console settings and KVM is not ended.
                    CleanupSession(owner, caps, false);
                    arg.TransitionResult = false;
                    logon_args.bHasActiveSession = false;
                    return;
                }

                // Switch to active when NonIcaLogon sent, since the state change will
                // happen immediately and KVMControl needs to be notified
                // there is a activity again (otherwise dissconect timer is not reset).
                arg.TransitionResult = true;
                logon_args.bHasActiveSession = true;


            }
        }

        /// <summary>
        /// Received a command to log off the user, even though we're already logged in.
        /// </summary>
        internal void IcaLoggedIn_OnLogoffUserCmd(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool retVal = true;

            // Advance the sequence numbers
            uint seqId = IncrementSequenceId();

            // Logoff the session
            owner.GinaServer.SendLogoffMessage(seqId);

            arg.TransitionResult = true;

            ft.Exit("Return: {0}", retVal);
        }

        #endregion

        #region IcaLocked State

        public void IcaLocked_OnUnlock(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            Single<SdkServer>.instance.StateManager.NotifyUnlock();
            Single<PrintManager>.instance.NotifyUnlock();
            arg.TransitionResult = true;
        }

        /// <summary>
        /// Notification of a powerdown, log everything off.
        /// </summary>
        public void IcaLocked_OnPowerDown(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            FsmPowerdownArg pwr_args = (FsmPowerdownArg)arg;
            using (LockedItem<IcaSession> ls = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                ls.Item.SetTerminationReason(pwr_args.Reason);
            }
            // Advance the sequence numbers
            IncrementSequenceId();

            // Pull things down.
            CleanupSession(owner, (EndSessionCaps.StopStackMgr   // Tear stacl
                               | EndSessionCaps.CloseShell),     // Shut down shell
                               true);

            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Received locked console service shutdown.
        /// </summary>
        public void IcaLocked_OnServiceStop(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // End any current sessions properly
            CleanupSession(owner, EndSessionCaps.AllStandardCaps, true);

            // Cleanup IcaManager must be done for service stop just in case the ICAMgr would not be freed.
            Uninitialize();

            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Client provides a command to disconnect (exit without logoff)
        /// </summary>
        public void IcaLocked_OnIcaDisconnect(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            FsmIcaDiscArg disc_args = (FsmIcaDiscArg)arg;

            // Advance the sequence numbers
            IncrementSequenceId();

            // Pull things down.
            CleanupSession(owner, (EndSessionCaps.StopStackMgr    // Tear stacl
                | EndSessionCaps.ProcessAcr
                | EndSessionCaps.CloseShell),     // Shut down shell
                                                m_bRestoreConsole);   // Switch dispTo local

            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Client provides a command to switch from ICA to RDP.
        /// Switch away from ICA.
        /// </summary>
        public void IcaLocked_OnSwitchRdp(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Advance the sequence numbers
            IncrementSequenceId();

            // Pull things down.
            CleanupSession(owner, EndSessionCaps.AllStandardCaps, true);

            // Switch display first
            owner.GinaServer.SendSwitchConsoleNotify(m_sequenceId);

            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Session issues get  Ctrl-Alt-Del - cleanup the session and continue the CAD
        /// sequence.
        /// </summary>
        public void IcaLocked_OnCtrlAltDel(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Advance the sequence numbers
            IncrementSequenceId();

            // Pull things down.
            CleanupSession(owner, (EndSessionCaps.StopStackMgr    // Tear stacl
                               | EndSessionCaps.IssueGinaLock     // Lock console
                               | EndSessionCaps.ProcessAcr
                               | EndSessionCaps.CloseShell
                               | EndSessionCaps.IssueCtrlAltDel),  // Send CAD
                               true);

            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Called when MRXICA says that the Icashell worker thread error'd
        /// out or started too slow.
        /// </summary>
        public void IcaLocked_OnIcaShellFailure(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Clear out this NonIcaLoginInit'ed state info to make 
            // sure that this console's logon is not logged back off
            m_loginInitiatedSequenceId = UInt32.MaxValue;
            // Pull things down.  Don't close the shell, since we are assume
            // that it didn't work via the MRXICA not talking to it.  Just
            // end the stack manager and tell GINA to kill us.
            CleanupSession(owner, EndSessionCaps.StopStackMgr, false);

            // Inform user via error dialog
            Single<SdkServer>.instance.Callback.NotifyError(new StackControlError(StackControlError.ErrorReason.ShellLaunchFailed));
             m_eventLogger.WriteEvent(Shared.EventLogMessageIds.PORTICA_SHELL_LAUNCH_FAILURE, null, EventLogEntryType.Error);
            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Client provides a command to cancel the connection and close the app.
        /// </summary>
        public void IcaLocked_OnIcaCancel(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool bProcessAcr = false;

            // Arguments may be null at this time, shutdown code may call in with no args.
            // however, if the ACR server is exiting, we need to be given the arguments.
            if (null != arg && arg is FsmIcaCancelArg)
            {
                FsmIcaCancelArg icaCancelArg = (FsmIcaCancelArg)arg;
                bProcessAcr = icaCancelArg.ProcessAcr;
            }

            // Clear out this NonIcaLoginInit'ed state info to make 
            // sure that this console's logon is not logged back off
            m_loginInitiatedSequenceId = UInt32.MaxValue;

            // Advance the sequence numbers
            IncrementSequenceId();

            // Pull things down.
            EndSessionCaps caps = EndSessionCaps.StopStackMgr   // Tear stacl
            | EndSessionCaps.CloseShell;         // Shut down shell

            if (bProcessAcr) caps |= EndSessionCaps.ProcessAcr;

            CleanupSession(owner, caps, true);

            if (null != arg) arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Received logoff command hanlder.
        /// </summary>
        public void IcaLocked_OnLogoff(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Check our arguments
            FsmLogoffArg logoff_args = (FsmLogoffArg)arg;
            using (LockedItem<IcaSession> ls = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                ls.Item.SetTerminationReason(EXTENDED_TERMINATE_REASONS.LOGOFF);
            }
            // Advance the sequence numbers
            IncrementSequenceId();

            // Pull things down.
            CleanupSession(owner, (EndSessionCaps.StopStackMgr   // Tear stacl
                               | EndSessionCaps.CloseShell),     // Shut down shell
                               true);

            // Update all session state information
            Single<SdkServer>.instance.StateManager.NotifyLogoff();
            Single<PrintManager>.instance.NotifyLogoff();
            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Do setup after receiving a Logon command. Waits for subsequent LaunchShell or Cancel
        /// commands.
        /// Common logon code plus bIcaReconnect == true to enable multistream properties for ICA hot reconnect
        /// </summary>
        private void IcaDoLogon(IBizLogicOwner owner, FsmTransitionArg arg, bool bIcaReconnect)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Full, "bIcaReconnect={0}.", bIcaReconnect);

            FsmLogonArg logon_args = (FsmLogonArg)arg;

            // Now that we have logon info, clear
            // the loginInitaited state
            m_loginInitiatedSequenceId = UInt32.MaxValue;

            // Prepare the Ica stream for the shell
            using (LockedItem<IcaSession> lockedIca = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                lockedIca.Item.UpdateUser(logon_args.Domain, logon_args.Username);
            }

            // Update all session state information
            Single<SdkServer>.instance.StateManager.NotifyLogon();
            Single<PrintManager>.instance.NotifyLogon();
            bool bSended = true;
            bool bSuccess = true;
            GinaServer.ShellLaunchErrors error = GinaServer.ShellLaunchErrors.GenericError;
            
            // Advance the sequence
            IncrementSequenceId();

            using (LockedItem<IcaSession> icaLockX = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                icaLockX.Item.SetClientDetails(logon_args.Username, logon_args.Domain);
            }

            // For a locked logon that is not a reconnect no licence is checked, and bSuccess stays
            // true into the policy gate.
            if (bIcaReconnect)
            {
                ft.Log(FunctionTraceLevel.Full, "Checking license.");

                bool bIsLicensed = false;

                uint icaHardwareId = 0; 

                using (LockedItem<IcaSession> icaLockX = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                {
                    icaHardwareId = icaLockX.Item.ClientConfig.ClientHardwareId;
                }
                
                if (false == Single<SdkServer>.instance.Callback.GetLicense(logon_args.Domain, logon_args.Username, icaHardwareId, out bIsLicensed))
                {
                    ft.Log("Failed to call SDK to check licensing");
                }

                bSuccess = bIsLicensed;
                
                ft.Log(FunctionTraceLevel.Full, "bIsLicensed={0}, bSuccess={1}.", bIsLicensed, bSuccess);

                if (false == bIsLicensed)
                {
                    error = GinaServer.ShellLaunchErrors.NoLicenseAvailable;
                    ft.Log(FunctionTraceLevel.Summary, "Licensing check failed. Session will be forcibly logged off.");
                    Single<SdkServer>.instance.Callback.NotifyError(new StackControlError(StackControlError.ErrorReason.LicensingRequestFailed));
                    String[] strArgs = new String[1];
                    StringBuilder resNoLicense = new StringBuilder();
                    resNoLicense.Append((int)StackControlError.ErrorReason.LicensingRequestFailed);
                    strArgs[0] = resNoLicense.ToString();

                    m_eventLogger.WriteEvent(Shared.EventLogMessageIds.PORTICA_CONSOLE_LICENSE_CHECK_ERROR, strArgs, EventLogEntryType.Warning);
                }
            }
            // Check AD policy configuration
            bool bIsAcr = false;
            using (LockedItem<IcaSession> icaLockX = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                bIsAcr = icaLockX.Item.AcrConnection;
            }
            if (true == bSuccess && false == bIsAcr)
            {
                // Skip this if the session is an acr reconnect
                bSuccess = ProcessPolicyConfig(logon_args.Domain, logon_args.Username);
                    // If failed to set config
                if (false == bSuccess)
                {
                    error = GinaServer.ShellLaunchErrors.GenericError;
                }
            }
            if (true == bSuccess)
            {
                bSuccess = IsEncryptionLevelOk(logon_args.SessionId);
                if (false == bSuccess)
                {
                    error = GinaServer.ShellLaunchErrors.ClientEncryptionPolicyFailed;
                    ft.Log(FunctionTraceLevel.Error, "Encryption level check failed");
                    Single<SdkServer>.instance.Callback.NotifyError(new StackControlError(StackControlError.ErrorReason.ClientEncryptionLevelTooLow));
                }
            }
            if (true == bSuccess)
            {
                Single<StackManager>.instance.Acr.SetupAcrForUser(logon_args.Domain, logon_args.Username);
            }
            if (true == bSuccess)
            {
                using (LockedItem<IcaSession> icaLockX = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                {
                    icaLockX.Item.RefreshCdmPolicies(logon_args.SessionId);
                }
                
                Single<PrintManager>.instance.NotifyLaunchShell();
                // Launch the shell
                bSuccess = owner.GinaServer.SendLaunchShellMessage();
                // If failed to launch
                if (false == bSuccess)
                {
                    error = GinaServer.ShellLaunchErrors.GenericError;
                    Single<SdkServer>.instance.Callback.NotifyError(new StackControlError(StackControlError.ErrorReason.ShellLaunchFailed));
                     m_eventLogger.WriteEvent(Shared.EventLogMessageIds.PORTICA_SHELL_LAUNCH_FAILURE, null, EventLogEntryType.Error);
                }
            }
            if (true == bSuccess)
            {
                using (LockedItem<IcaSession> lockedIca = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                {
                    lockedIca.Item.UpdateHotCache();
                }
            }
            if (true == bSuccess)
            {
                using (LockedItem<IcaSession> lockedIca = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                {
                    lockedIca.Item.SetSessionFullyInitialised();
                }
            }
            else
            {
                bSended = owner.GinaServer.SendCancelNewSessionMessage(error);
            }
            if (true == bSuccess)
            {
                // Write the logon info so that in the case of a service crash+restart
                // we can figure out who was logged in where.
                ConfigurationDocument doc = new ConfigurationDocument();
                doc.Set(ConfigSession.Username, logon_args.Username);
                doc.Set(ConfigSession.Domain, logon_args.Domain);
                try
                {
                    ConfigurationManager cfg = Single<ConfigurationManager>.instance;
                    cfg.Update(doc.CreateXml("Config", "Portica.xsd"));
                }
                catch (ConfigurationException ex)
                {
                    ft.Except(ex);
                }
            }
            using (LockedItem<IcaSession> lockedIca = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                lockedIca.Item.NotifyNewSession(logon_args.SessionId);
            }
            Single<PrintManager>.instance.NotifyNewSession(logon_args.SessionId);
            
            if (true == bSuccess)
            {
                if (true == m_startSessionConnectAndIdleTimers)
                {
                    m_startSessionConnectAndIdleTimers = false;

                    using (LockedItem<IcaSession> icaLock = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                    {
                        ft.Log(FunctionTraceLevel.Full, "Session Checkpoint: Initialize Connection Timers.  SessionID = {0}", owner.SessionId);
                        icaLock.Item.InitializeConnectionTimers((int)logon_args.SessionId);
                    }
                }
                // Do this here to work with existing connections
                // Send notification if disconnect timer is reset
                ReadDisconnectTimerPolicy();
            }

            if (true == bSuccess)
            {
                if (bIcaReconnect)
                {
                    EnableMultiStream();
                }
            }
            // Return false if we could not launch
            if (false == bSuccess)
            {
                EndSessionCaps caps = EndSessionCaps.StopStackMgr;
                if (false == bSended)
                    caps |= EndSessionCaps.IssueGinaLock;
                // A failed locked logon does not restore the console; the console is locked only
                // if the cancel message could not be sent.
                CleanupSession(owner, caps, false);
                arg.TransitionResult = false;
                logon_args.bHasActiveSession = false;
                return;
            }

            // Switch to active when NonIcaLogon sent, since the state change will
            // happen immediately and KVMControl needs to be notified
            // there is a activity again (otherwise dissconect timer is not reset).
            arg.TransitionResult = true;
            logon_args.bHasActiveSession = true;

        }

        /// <summary>
        /// Receiving an NonIcaLogon input - should have been sent from a
        /// sucessful autologon from a previous ICA connect.  Wait for
        /// either the LauchShell or Cancel commands (which will reset our Ica application).
        /// </summary>
        public void IcaLocked_OnLogon(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            IcaDoLogon(owner, arg, false);
        }

        public void IcaReconLocked_OnLogon(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            IcaDoLogon(owner, arg, true);
        }



        /// <summary>
        /// Received a command to log off the user, even though we're already logged in.
        /// </summary>
        internal void IcaLocked_OnLogoffUserCmd(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool retVal = true;

            // Advance the sequence numbers
            uint seqId = IncrementSequenceId();

            // Logoff the session
            owner.GinaServer.SendLogoffMessage(seqId);

            arg.TransitionResult = true;

            ft.Exit("Return: {0}", retVal);
        }

        #endregion

        #region IcaSwitchTransition state

        /// <summary>
        /// Stack manager has been restarted due to an switch back to ICA.
        /// </summary>
        public void IcaSwitchTransition_OnWinstationConnect(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Switch the display to ICA
            arg.TransitionResult = SwitchIcaDisplay(owner, DisplayChangeMaxAttempt, DisplayChangeWaitMilliseconds); 

            ft.Exit();
        }

        #endregion

        #region Rdp States
        /// <summary>
        /// Received a lock event at a remote RDP session.
        /// </summary>
        public void RdpLoggedIn_OnLock(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            arg.TransitionResult = true;
        }

        /// <summary>
        /// Noop for RdpLoggedIn state - no screen buffers to clean up.
        /// </summary>
        public void RdpLoggedIn_OnPowerDown(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            // No action to take, just notify on-changed event.
            arg.TransitionResult = true;
        }


        /// <summary>
        /// Received logged in console service shutdown.
        /// </summary>
        public void RdpLoggedIn_OnServiceStop(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Cleanup IcaManager must be done for service stop just in case the ICAMgr would not be freed.
            Uninitialize();
            
            // No state to save, just notify on-changed event
            arg.TransitionResult = true;
            ft.Exit();
        }


        /// <summary>
        /// Received a logout event at a remote RDP session.
        /// </summary>
        public void RdpLoggedIn_OnLogoff(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Advance the sequence numbers
            IncrementSequenceId();
            Single<SdkServer>.instance.RdpStateManager.NotifyLogoff();
            Single<PrintManager>.instance.NotifyLogoff();
            Single<SessionManager>.instance.ClearBrokeredRdpUser();
            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Client provides a command to disconnect (keep current process
        /// open and just disconnect).  We don't have anything that
        /// needs to be cleaned up yet.
        /// </summary>
        public void RdpLoggedIn_OnRdpDisconnect(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            
            // Only the RDP stack state is reset; no session cleanup is needed.
            Single<SdkServer>.instance.RdpStateManager.SetStackState(StackManager.StackState.Idle, 
                StackManager.ListenSubstate.Undefined);
            
            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Client requests a switch from RDP to ICA.
        /// </summary>
        public void RdpLoggedIn_OnSwitchIca(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            
            // The display manager is set before the switch notice so that an ICA listen already
            // has it.
            Single<SessionManager>.instance.SetIcaDisplayManager(owner.DisplayManager);    

            // Ask PICO to notify remote user.  If this message isn't sent
            // an error dialog will be displayed and the next user to login
            // will be pointing back to this session.
            owner.GinaServer.SendSwitchConsoleNotify(m_sequenceId + 1);

            TransferFAConnectionInfoToSessionInfo(owner.SessionId, true);
            Single<HotCache>.instance.SetIsIcaSessionRunning(true, owner.SessionId);

            Single<SessionManager>.instance.ClearBrokeredRdpUser();

            Single<SessionManager>.instance.SetConsoleSessionReady();
            
            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Received a switch ICA console command.  We need to send a message
        /// to this user, but it shouldn't go to the currently connected remote
        /// user (that is, the message hasn't been brokered to us), because
        /// the currently connected remote user will be disconnected.  So
        /// we'll fix the brokered user, make sure that the disconnected
        /// messages don't get brokered, send the RDP state message, then
        /// make sure that the disconnecting user doesn't get another disconnect
        /// message being brokered.
        /// </summary>
        public void RdpLoggedIn_OnSwitchConsole(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Ask PICO to notify remote user.  If this message isn't sent
            // an error dialog will be displayed and the next user to login
            // will be pointing back to this session.
            owner.GinaServer.SendSwitchConsoleNotify(m_sequenceId);

            Single<SessionManager>.instance.ClearBrokeredRdpUser();

            Single<SessionManager>.instance.SetConsoleSessionReady();

            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Received a switch back to the RDP desktop command (VCTW most
        /// likely in an VCHost multiuser environment).  Again, the previous
        /// user will get disconnected, so make be careful to make sure that
        /// that the disconnection and resulting messages don't get brokered.
        /// </summary>
        public void RdpLoggedIn_OnSwitchRdp(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            owner.GinaServer.SendSwitchConsoleNotify(m_sequenceId);
            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Received a command to log off the user, even though we're already logged in.
        /// </summary>
        internal void RdpLoggedIn_OnLogoffUserCmd(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool retVal = true;

            // Advance the sequence numbers
            uint seqId = IncrementSequenceId();

            // Logoff the session
            owner.GinaServer.SendLogoffMessage(seqId);

            arg.TransitionResult = true;

            ft.Exit("Return: {0}", retVal);
        }


        /// <summary>
        /// Received a command to disconnect the user, leaving the session up.
        /// </summary>
        internal void RdpLoggedIn_OnDisconnectUserCmd(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Disconnect the user leaving the session up
            owner.GinaServer.SendRdpDisconnectMessage(m_sequenceId);

            arg.TransitionResult = true;

            ft.Exit();
        }

        /// <summary>
        /// Another user has connected to the same, logged on session,
        /// and we're taking over - don't send another logon
        /// event to gina - that could boot the other user off our session,
        /// which wouldn't be
        /// desireable - but update the user info.
        /// </summary>
        public void RdpLoggedIn_OnLogon(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
                        
            FsmLogonArg logon_args = (FsmLogonArg)arg;

            bool bIsBrokered = false;
            string brokerUser;
            string brokerDomain;
            {
                Single<SessionManager>.instance.GetBrokeredRdpUser(
                    out brokerUser, out brokerDomain);

                // An empty broker or logon name skips the identity lookup and the logon counts as
                // not brokered.
                if (false == String.IsNullOrEmpty(brokerUser)
                    && false == String.IsNullOrEmpty(logon_args.Username))
                {
                    UserIdentityResult res = IsSameUser(logon_args.Username, logon_args.Domain, brokerUser, brokerDomain);
                    if (UserIdentityResult.SAME_USER == res)
                    {
                        bIsBrokered = true;
                    }
                }
            }

            // Update all session state information
            Single<SdkServer>.instance.RdpStateManager.NotifyLogon();
            Single<PrintManager>.instance.NotifyLogon();
            // Advance the sequence numbers
            IncrementSequenceId();

            // Write the logon info so that in the case of a service crash+restart
            // we can figure out who was logged in where.
            ConfigurationDocument doc = new ConfigurationDocument();
            doc.Set(ConfigSession.Username, logon_args.Username);
            doc.Set(ConfigSession.Domain, logon_args.Domain);
            try
            {
                ConfigurationManager cfg = Single<ConfigurationManager>.instance;
                cfg.Update(doc.CreateXml("Config", "Portica.xsd"));
            }
            catch (ConfigurationException ex)
            {
                ft.Except(ex);
            }

            // Check that the RDP admin group - if he isn't an admin, and it's not brokered, cancel
            if (false == bIsBrokered && false == logon_args.bUserInRdpAdminGroup)
            {
                owner.GinaServer.SendRdpDisconnectMessage(m_sequenceId);
                m_eventLogger.WriteEvent(9044L, null, EventLogEntryType.Error);
                logon_args.bHasActiveSession = false;
                arg.TransitionResult = false;
                ft.Exit();
                return;
            }

            // Check licensing.  Because this is supposedly the same user,
            // we'll do a heartbeat check (since we can't get the ClientHardwareId)
            bool bRetVal = true;

            // Check licencing          
            if (bIsBrokered)
            {
                bRetVal = false;

                // No hardware id is available for RDP, so 0 is passed. A failed SDK call leaves
                // bRetVal false and cancels the session.
                if (false == Single<SdkServer>.instance.RdpCallback.GetLicense(logon_args.Domain, 
                    logon_args.Username, 0, out bRetVal))
                {
                    ft.Log("Failed to call SDK to check licensing");
                }
                
                if (false == bRetVal)
                {
                    ft.Log(FunctionTraceLevel.Summary, "Licensing check failed. Session will be forcibly logged off.");
                    Single<SdkServer>.instance.RdpCallback.NotifyError(new StackControlError(StackControlError.ErrorReason.LicensingRequestFailed));
                    String[] strArgs = new String[1];
                    StringBuilder resNoLicense = new StringBuilder();
                    resNoLicense.Append((int)StackControlError.ErrorReason.LicensingRequestFailed);
                    strArgs[0] = resNoLicense.ToString();

                    m_eventLogger.WriteEvent(Shared.EventLogMessageIds.PORTICA_CONSOLE_LICENSE_CHECK_ERROR, strArgs, EventLogEntryType.Warning);
                    owner.GinaServer.SendCancelNewSessionMessage(GinaServer.ShellLaunchErrors.NoRdpLicenseAvailable);
                }
            }
            // Reset login initiated variables
            m_loginInitiatedSequenceId = UInt32.MaxValue;
            
            logon_args.bHasActiveSession = false;

            // A non-brokered admin logon passes without a licence check.
            arg.TransitionResult = bRetVal;
            ft.Exit();
        }

        public void RdpLoggedIn_OnUpdateWdSessionId(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            
            using (LockedItem<IcaSession> lockedIca = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                // Kept as in the other UpdateWdSessionId handlers; the IcaSession is told about
                // the new session id only when an item was returned.
                if (null != lockedIca)
                {
                    // Inform CDM of the transition
                    lockedIca.Item.NotifyNewSession((uint)owner.SessionId);
                }
            }

            arg.TransitionResult = true;
            ft.Exit();
        }
        #endregion

        #region RdpLocked State
        /// <summary>
        /// Rdp is in the locked state, so just move back into connected.
        /// </summary>
        public void RdpLocked_OnUnlock(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            Single<SdkServer>.instance.RdpStateManager.NotifyUnlock();
            Single<PrintManager>.instance.NotifyUnlock();
            arg.TransitionResult = true;
        }

        /// <summary>
        /// Notification of a powerdown, nothing to clean up.
        /// </summary>
        public void RdpLocked_OnPowerDown(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            arg.TransitionResult = true;
        }

        /// <summary>
        /// Received locked console service shutdown.
        /// </summary>
        public void RdpLocked_OnServiceStop(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Cleanup IcaManager must be done for service stop just in case the ICAMgr would not be freed.
            Uninitialize();

            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Received locked console notice that user has logged off.
        /// </summary>
        public void RdpLocked_OnLogoff(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Advance the sequence numbers
            IncrementSequenceId();

            Single<SdkServer>.instance.RdpStateManager.NotifyLogoff();
            Single<PrintManager>.instance.NotifyLogoff();
            Single<SessionManager>.instance.ClearBrokeredRdpUser();
            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Client provides a command to disconnect from the remote rdp session
        /// without dropping credentials, but no work needs to be performed
        /// either.
        /// </summary>
        public void RdpLocked_OnRdpDisconnect(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            Single<SdkServer>.instance.RdpStateManager.SetStackState(StackManager.StackState.Idle, 
                StackManager.ListenSubstate.Undefined);
            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Client requests a switch from RDP to ICA.
        /// </summary>
        public void RdpLocked_OnSwitchIca(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Single<SessionManager>.instance.SetIcaDisplayManager(owner.DisplayManager);

            // Ask PICO to notify remote user.  If this message isn't sent
            // an error dialog will be displayed and the next user to login
            // will be pointing back to this session.
            owner.GinaServer.SendSwitchConsoleNotify(m_sequenceId + 1);

            TransferFAConnectionInfoToSessionInfo(owner.SessionId, true);
            Single<HotCache>.instance.SetIsIcaSessionRunning(true, owner.SessionId);

            Single<SessionManager>.instance.ClearBrokeredRdpUser();

            Single<SessionManager>.instance.SetConsoleSessionReady();

            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Received a switch ICA console command.  Stay in the same state,
        /// but this message doesn't have to be brokered - we originally
        /// did this - but this shouldn't logoff the current user.
        /// </summary>
        public void RdpLocked_OnSwitchConsole(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Ask PICO to notify remote user.  If this message isn't sent
            // an error dialog will be displayed and the next user to login
            // will be pointing back to this session.
            owner.GinaServer.SendSwitchConsoleNotify(m_sequenceId);

            Single<SessionManager>.instance.ClearBrokeredRdpUser();

            Single<SessionManager>.instance.SetConsoleSessionReady();
            
            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Switch to RDP (VCHost multiuser environment).  No work
        /// needed, just tell gina to switch back when it gets the
        /// next message.
        /// </summary>
        public void RdpLocked_OnSwitchRdp(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Ask PICO to notify remote user.  If this message isn't sent
            // an error dialog will be displayed and the next user to login
            // will be pointing back to this session.
            owner.GinaServer.SendSwitchConsoleNotify(m_sequenceId);
            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Received a command to log off the user, even though we're already locked.
        /// </summary>
        internal void RdpLocked_OnLogoffUserCmd(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool retVal = true;

            // Advance the sequence numbers
            uint seqId = IncrementSequenceId();

            // Logoff the session
            owner.GinaServer.SendLogoffMessage(seqId);

            arg.TransitionResult = true;

            ft.Exit("Return: {0}", retVal);
        }


        /// <summary>
        /// Received a command to disconnect the user, even though we're already locked.
        /// </summary>
        internal void RdpLocked_OnDisconnectUserCmd(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Disconnect the user leaving the session up
            owner.GinaServer.SendRdpDisconnectMessage(m_sequenceId);

            arg.TransitionResult = true;

            ft.Exit();
        }

        public void RdpLocked_OnUpdateWdSessionId(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            
            using (LockedItem<IcaSession> lockedIca = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                if (null != lockedIca)
                {
                    // Inform CDM of the transition
                    lockedIca.Item.NotifyNewSession((uint)owner.SessionId);
                }
            }

            arg.TransitionResult = true;
            ft.Exit();
        }


        #endregion

        #region RdpDisconnected State
        /// <summary>
        /// Switch to RDP while disconnected; just inform PicoCtl.
        /// </summary>
        public void RdpDisconnected_OnSwitchRdp(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Inform PicoCtl
            owner.GinaServer.SendSwitchConsoleNotify(m_sequenceId);
            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Noop for RdpDisconnected state.
        /// </summary>
        public void RdpDisconnected_OnPowerDown(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            arg.TransitionResult = true;
        }

        /// <summary>
        /// Received logged in console service shutdown.
        /// </summary>
        public void RdpDisconnected_OnServiceStop(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Cleanup IcaManager must be done for service stop just in case the ICAMgr would not be freed.
            Uninitialize();
            
            // No state to save, just notify on-changed event
            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Received a logout event at a remote RDP session.
        /// </summary>
        public void RdpDisconnected_OnLogoff(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            IncrementSequenceId();
            Single<SdkServer>.instance.RdpStateManager.NotifyLogoff();
            Single<PrintManager>.instance.NotifyLogoff();
            Single<SessionManager>.instance.ClearBrokeredRdpUser();
            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Client requests a switch to ICA from a physically disconnected state
        /// </summary>
        public void RdpDisconnected_OnSwitchIca(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            
            Single<SessionManager>.instance.SetIcaDisplayManager(owner.DisplayManager);

            // Ask PICO to notify remote user.  If this message isn't sent
            // an error dialog will be displayed and the next user to login
            // will be pointing back to this session.
            owner.GinaServer.SendSwitchConsoleNotify(m_sequenceId + 1);

            TransferFAConnectionInfoToSessionInfo(owner.SessionId, false);
            Single<HotCache>.instance.SetIsIcaSessionRunning(true, owner.SessionId);

            Single<SessionManager>.instance.ClearBrokeredRdpUser();

            Single<SessionManager>.instance.SetConsoleSessionReady();
            
            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Received a switch console command from a physically disconnected state
        /// </summary>
        public void RdpDisconnected_OnSwitchConsole(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Ask PICO to notify remote user.  If this message isn't sent
            // an error dialog will be displayed and the next user to login
            // will be pointing back to this session.
            owner.GinaServer.SendSwitchConsoleNotify(m_sequenceId);

            Single<SessionManager>.instance.ClearBrokeredRdpUser();
            
            Single<SessionManager>.instance.SetConsoleSessionReady();

            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Received a command to log off the user, even though we're already logged in.
        /// </summary>
        internal void RdpDisconnected_OnLogoffUserCmd(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool retVal = true;

            // Advance the sequence numbers
            uint seqId = IncrementSequenceId();

            // Logoff the session
            owner.GinaServer.SendLogoffMessage(seqId);

            arg.TransitionResult = true;

            ft.Exit("Return: {0}", retVal);
        }

        /// <summary>
        /// Client has started attempting to listen.
        /// </summary>
        public void RdpDisconnected_OnWinstationConnect(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // A new connect means a listen is in progress, so the RDP stack state goes to
            // Listening/Normal and a logon is reported.
            Single<SdkServer>.instance.RdpStateManager.SetStackState(StackManager.StackState.Listening, 
                StackManager.ListenSubstate.Normal);
            Single<SdkServer>.instance.RdpStateManager.NotifyLogon();
            Single<PrintManager>.instance.NotifyLogon();
            IncrementSequenceId();
            m_loginInitiatedSequenceId = UInt32.MaxValue;
            arg.TransitionResult = true;
            ft.Exit();
        }

        public void RdpDisconnected_OnUpdateWdSessionId(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            
            using (LockedItem<IcaSession> lockedIca = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                if (null != lockedIca)
                {
                    // Inform CDM of the transition
                    lockedIca.Item.NotifyNewSession((uint)owner.SessionId);
                }
            }

            arg.TransitionResult = true;
            ft.Exit();
        }

        public void RdpDisconnected_OnLogon(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Delegates fully, so the admin, broker and licence rules of the logged-in state
            // apply.
            RdpLoggedIn_OnLogon(owner, arg);
            
            ft.Exit();
        }
        #endregion

        #region RdpLoggedOut State

        /// <summary>
        /// Switch to RDP while logged out; just inform PicoCtl.
        /// </summary>
        public void RdpLoggedOut_OnSwitchRdp(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Inform PicoCtl
            owner.GinaServer.SendSwitchConsoleNotify(m_sequenceId);
            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Noop for RdpLoggedOut state - no screen buffers to clean up.
        /// </summary>
        public void RdpLoggedOut_OnPowerDown(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            // No action to take, just notify on-changed event.
            arg.TransitionResult = true;
        }


        /// <summary>
        /// Received logged out console service shutdown.
        /// </summary>
        public void RdpLoggedOut_OnServiceStop(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Cleanup IcaManager must be done for service stop just in case the ICAMgr would not be freed.
            Uninitialize();
            
            // No data to update, always notify on-changed event.
            arg.TransitionResult = true;
            ft.Exit();
        }


        /// <summary>
        /// Client requests a switch from RDP to ICA.  
        /// </summary>
        public void RdpLoggedOut_OnSwitchIca(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            Single<SessionManager>.instance.SetIcaDisplayManager(owner.DisplayManager);


            // Ask PICO to notify remote user.  If this message isn't sent
            // an error dialog will be displayed and the next user to login
            // will be pointing back to this session.
            owner.GinaServer.SendSwitchConsoleNotify(m_sequenceId + 1);

            TransferFAConnectionInfoToSessionInfo(owner.SessionId, true);
            Single<HotCache>.instance.SetIsIcaSessionRunning(true, owner.SessionId);

            Single<SessionManager>.instance.ClearBrokeredRdpUser();

            Single<SessionManager>.instance.SetConsoleSessionReady();
            
            arg.TransitionResult = true;
            ft.Exit();
        }

        /// <summary>
        /// Received a switch ICA console command.  We need to send a message
        /// to this user, but it shouldn't go to the currently connected remote
        /// user (that is, the message hasn't been brokered to us), because
        /// the currently connected remote user will be disconnected.  So
        /// we'll fix the brokered user, make sure that the disconnected
        /// messages don't get brokered, send the RDP state message, then
        /// make sure that the disconnecting user doesn't get another disconnect
        /// message being brokered.
        /// </summary>
        public void RdpLoggedOut_OnSwitchConsole(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Ask PICO to notify remote user.  If this message isn't sent
            // an error dialog will be displayed and the next user to login
            // will be pointing back to this session.
            owner.GinaServer.SendSwitchConsoleNotify(m_sequenceId);

            Single<SessionManager>.instance.ClearBrokeredRdpUser();

            Single<SessionManager>.instance.SetConsoleSessionReady();
            
            arg.TransitionResult = true;
            ft.Exit();
        }


        /// <summary>
        /// Received a logon event at a remote RDP session.
        /// </summary>
        public void RdpLoggedOut_OnLogon(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            // Like RdpLoggedIn_OnLogon, but a rejected non-admin logon is logged off with a fresh
            // sequence id instead of disconnected.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
                        
            FsmLogonArg logon_args = (FsmLogonArg)arg;

            bool bIsBrokered = false;

            string brokerUser;
            string brokerDomain;
            {
                Single<SessionManager>.instance.GetBrokeredRdpUser(
                    out brokerUser, out brokerDomain);

                if (false == String.IsNullOrEmpty(brokerUser)
                    && false == String.IsNullOrEmpty(logon_args.Username))
                {
                    UserIdentityResult res = IsSameUser(logon_args.Username, logon_args.Domain, brokerUser, brokerDomain);
                    if (UserIdentityResult.SAME_USER == res)
                    {
                        bIsBrokered = true;
                    }
                }
            }


            // Update all session state information
            Single<SdkServer>.instance.RdpStateManager.NotifyLogon();
            Single<PrintManager>.instance.NotifyLogon();
            // Advance the sequence numbers
            IncrementSequenceId();

            // Write the logon info so that in the case of a service crash+restart
            // we can figure out who was logged in where.
            ConfigurationDocument doc = new ConfigurationDocument();
            doc.Set(ConfigSession.Username, logon_args.Username);
            doc.Set(ConfigSession.Domain, logon_args.Domain);
            try
            {
                ConfigurationManager cfg = Single<ConfigurationManager>.instance;
                cfg.Update(doc.CreateXml("Config", "Portica.xsd"));
            }
            catch (ConfigurationException ex)
            {
                ft.Except(ex);
            }

            // Check that the RDP admin group - if he isn't an admin, and it's not brokered, cancel
            if (false == bIsBrokered && false == logon_args.bUserInRdpAdminGroup)
            {
                UInt32 seqId;
                seqId = IncrementSequenceId();
                owner.GinaServer.SendLogoffMessage(seqId);
                m_eventLogger.WriteEvent(9045L, null, EventLogEntryType.Error);
                logon_args.bHasActiveSession = false;
                arg.TransitionResult = false;
                ft.Exit();
                return;
            }

            // Check licensing. Except if the its the same user reconnecting, don't bother 
            //if its a new user, we need the license to succeed, or the ICA stream will at least be victim to flow control
            bool bLicensing = true;

            if (bIsBrokered)
            {
                bLicensing = false;

                if (false == Single<SdkServer>.instance.RdpCallback.GetLicense(logon_args.Domain, 
                    logon_args.Username, 0, out bLicensing))
                {
                    ft.Log("Failed to call SDK to check licensing");
                }

                if (false == bLicensing)
                {
                    ft.Log(FunctionTraceLevel.Summary, "Licensing check failed. Session will be forcibly logged off.");
                    Single<SdkServer>.instance.RdpCallback.NotifyError(new StackControlError(StackControlError.ErrorReason.LicensingRequestFailed));
                    String[] strArgs = new String[1];
                    StringBuilder resNoLicense = new StringBuilder();
                    resNoLicense.Append((int)StackControlError.ErrorReason.LicensingRequestFailed);
                    strArgs[0] = resNoLicense.ToString();

                    m_eventLogger.WriteEvent(Shared.EventLogMessageIds.PORTICA_CONSOLE_LICENSE_CHECK_ERROR, strArgs, EventLogEntryType.Warning);
                    // Advance the sequence numbers
                    IncrementSequenceId();
                    owner.GinaServer.SendCancelNewSessionMessage(GinaServer.ShellLaunchErrors.NoRdpLicenseAvailable);
                }
            }


            // Reset login initiated variables
            m_loginInitiatedSequenceId = UInt32.MaxValue;

            logon_args.bHasActiveSession = false;

            // The transition fails exactly when a brokered logon has no licence.
            arg.TransitionResult = bLicensing;
            ft.Exit();
        }

        /// <summary>
        /// Client provides a command to disconnect from the remote rdp session
        /// without dropping credentials, but no work needs to be performed
        /// either.
        /// </summary>
        public void RdpLoggedOut_OnRdpDisconnect(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            Single<SdkServer>.instance.RdpStateManager.SetStackState(StackManager.StackState.Idle, 
                StackManager.ListenSubstate.Undefined);
            arg.TransitionResult = true;

            ft.Exit();
        }
        
        public void RdpLoggedOut_OnUpdateWdSessionId(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            
            using (LockedItem<IcaSession> lockedIca = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                if (null != lockedIca)
                {
                    // Inform CDM of the transition
                    lockedIca.Item.NotifyNewSession((uint)owner.SessionId);
                }
            }

            arg.TransitionResult = true;
            ft.Exit();

        }

        #endregion

        #region Rdp Transition states
        /// <summary>
        /// Called from IcaLoggedOut state, need to update COleLinks and Cnxname with new Rdp session ids
        /// </summary>
        public void RdpSwitchTransition_OnUpdateWdSessionId(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            
            using (LockedItem<IcaSession> lockedIca = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                if (null != lockedIca)
                {
                    // Inform CDM of the transition
                    lockedIca.Item.NotifyNewSession((uint)owner.SessionId);
                }
            }

            arg.TransitionResult = true;
            ft.Exit();
        }

        #endregion

        #region NonIca states
        /// <summary>
        /// Received control-alt-del from the console in a non-ICA state
        /// </summary>
        public void NonIca_OnCtrlAltDel(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // The local display setting is modified here, and KVM ends after the switch.
            if (false == owner.DisplayManager.SwitchDisplayToLocal(/* modifySetting */ true))
            {
                ft.Log(FunctionTraceLevel.Error, "Failed to switch to local display on Ctrl+Alt+Del");
            }
            Single<KVMControl>.instance.SessionEnd();

            ft.Exit();
        }


        /// <summary>
        /// Received logged in console service shutdown.
        /// </summary>
        public void Final_OnServiceStop(IBizLogicOwner owner, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Cleanup IcaManager must be done for service stop just in case the ICAMgr would not be freed.
            Uninitialize();
            
            arg.TransitionResult = true;
            ft.Exit();
        }
        #endregion

        #region Callbacks from other classes

        /// <summary>
        /// Listen timed out - make sure ACR is cleared.
        /// </summary>
        private void StackMgrListenTimeout()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            ft.Log("Listen timeout - clearing ACR cookie.");
            // A timed-out listen ends any pending ACR reconnect by dropping its cookie.
            Single<StackManager>.instance.Acr.ClearAcrCookie();

            ft.Exit();
        }

        #endregion

        #region Disconnect Timer Logic
        /// <summary>
        /// Begins checking the disconnect timer.  If the users isn't reconnected while the timer
        /// is still being checked, the user is forcibily logged off.
        /// </summary>
        private void DisconnectTimer_Elapsed(Object sender, System.Timers.ElapsedEventArgs e)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
                        
            bool stopDisconnectTimer = false;
            // Stop may run from StateManager_StateChanged while an Elapsed event is already queued
            // on a pool thread, so the event re-checks Enabled before acting.
            if (m_disconnectTimer.Enabled)
            {
                DateTime utcTimeNow = DateTime.UtcNow;
                TimeSpan elapsed = (utcTimeNow - m_disconnectTimerStart);
                // The timer polls every 60 s, so a logoff lands between the timeout and the
                // timeout plus one poll. Example: a 5 minute period logs the user off between 5
                // and 6 minutes after the disconnect.
                if (elapsed > m_disconnectTimeout)
                {
                    ft.Log("Timeout expired, stopping disconnect timer.");
          
                    stopDisconnectTimer = true;
                    
            		m_disconnectTimer.Stop();
                }
            }
            if (stopDisconnectTimer)
            {
                // Add a sanity check that we're still disconnected.
                if (Single<SdkServer>.instance.StateManager.IsDisconnected)
                {                   
                    if (Single<SessionManager>.instance.LogoffUser())
                    {
                        m_eventLogger.WriteEvent(Shared.EventLogMessageIds.PORTICA_FORCE_LOGOFF, null, EventLogEntryType.Information);

                    }
                    else
                    {
                        ft.Log("Failed to request Gina to logoff the user.");
                    }
                }
                else
                {
                    ft.Log("Skipping logoff as no longer disconnected.");
                }
            }
            ft.Exit();
        }

        
        /// <summary>
        /// Starts and stops the timer based on SDK state.
        /// </summary>
        /// <param name="args">Contains the new state</param>
        private void StateManager_StateChanged(StateChangeArgs args)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            if (m_disconnectTimer.Enabled)
            {
                switch (args.NewState)
                {
                    case IcaStackStateEnum.Listening:
                    case IcaStackStateEnum.Disconnected:
                    case IcaStackStateEnum.Reconnecting:
                        break; // do nothing.
                        
                    default:
                        ft.Log("Stopping the disconnect timer due to state: {0}", args.NewState);
                        m_disconnectTimer.Stop();
                        m_disconnectTimeout = TimeSpan.FromMinutes(0);
                        break;
                }
            }
            else if (args.NewState == IcaStackStateEnum.Disconnected)
            {
                try
                {
                    if (m_enableSessionDisconnectTimer)
                    {
                        uint timerValue = m_sessionDisconnectTimerPeriod;

                        ft.Log("Starting the disconnect timer with timeout={0} mins", timerValue);

                        m_disconnectTimeout = TimeSpan.FromMinutes(timerValue);

                        // A zero period means log off at once. The poll interval drops to 100 ms
                        // so the first tick, about 100 ms later, already sees the elapsed time
                        // past the zero timeout.
                        if (0 == timerValue)
                        {
                            // 100 ms
                            m_disconnectTimer.Interval = 100;
                        }

                        // UTC is used so a local clock or daylight saving change during the
                        // countdown does not shorten or lengthen it.
                        m_disconnectTimerStart = DateTime.UtcNow;
                        m_disconnectTimer.Start();
                    }
                    else
                    {
                        ft.Log("Not starting disconnect timer as the config indicates it is not enabled.");
                    }
                }
                catch (UnauthorizedAccessException uae)
                {
                    ft.Except(uae);
                }
                catch (System.Runtime.InteropServices.COMException cOE)
                {
                    ft.Except(cOE);
                }
                catch (InvalidOperationException ioe)
                {
                    ft.Except(ioe);
                }
            }
            ft.Exit();
        }
        #endregion

        #region Private Helper Methods

        /// <summary>
        /// Flags controlling which teardown steps CleanupSession performs. AllStandardCaps (0x0F)
        /// is StopStackMgr | IssueGinaLock | ProcessAcr | CloseShell. AllCaps (0x3F) adds
        /// IssueCtrlAltDel and SynchLockDisplaySwitch.
        /// </summary>
        [Flags]
        public enum EndSessionCaps : int
        {
            StopStackMgr = 0x0001,
            IssueGinaLock = 0x0002,
            ProcessAcr = 0x0004,
            CloseShell = 0x0008,
            IssueCtrlAltDel = 0x0010,
            SynchLockDisplaySwitch = 0x0020,
            AllStandardCaps = 0x0F,
            AllCaps = 0x003F
        }

        public enum UserIdentityResult : int
        {
            INDETERMINATE = -1,
            DIFFERENT_USER = 0,
            SAME_USER = 1
        }

        /// <summary>
        /// Common teardown for an ICA session. Steps run in a fixed order: clear the hot cache,
        /// disable the driver, lock, close the shell asynchronously, switch to local display, send
        /// Ctrl+Alt+Del, mark pending shutdown, end KVM, handle ACR, stop the stack and optionally
        /// restart it. restoreConsole is passed to SwitchDisplayToLocal and also controls whether
        /// KVMControl.SessionEnd runs.
        /// </summary>
        private void CleanupSession(IBizLogicOwner owner, EndSessionCaps caps, bool restoreConsole)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Full, "Caps={0}", (UInt32)caps);

            // The hot cache is told no ICA session is running (session id -1) and smart card use
            // is cleared before anything else. Any reader of the cache during teardown therefore
            // sees the session as ended even if a later step fails.
            Single<HotCache>.instance.SetIsIcaSessionRunning(false, -1);

            Single<HotCache>.instance.IsSmartCard = false;

            using (LockedItem<IcaSession> icaLock = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                icaLock.Item.DisableDriver();
            }

            // Send Lock Message?
            if ((int)EndSessionCaps.IssueGinaLock == ((int)caps & (int)EndSessionCaps.IssueGinaLock))
            {
                int ResponseTimeout = 5000;
                bool bIsSuccess = false;
                // SynchLockDisplaySwitch turns the lock into a blocking call of up to 5 s. The
                // display switch below then starts only once the lock has been answered or has
                // timed out.
                if ((int)EndSessionCaps.SynchLockDisplaySwitch == ((int)caps & (int)EndSessionCaps.SynchLockDisplaySwitch))
                {
                    bIsSuccess = owner.GinaServer.SendLockMessageWaitTimeout(ResponseTimeout);
                }
                else
                {
                    bIsSuccess = owner.GinaServer.SendLockMessage();
                }
                if (false == bIsSuccess)
                {
                    ft.Log(FunctionTraceLevel.Error, "Failed to Disconnect/Lock the session");
                }
            }

            // Send Close Shell?
            if ((int)EndSessionCaps.CloseShell == ((int)caps & (int)EndSessionCaps.CloseShell))
            {
                // CloseShell signals the shell and then waits up to ShellCompleteTimeout (30 s by
                // default) for it to finish. It is queued so CleanupSession can go on with the
                // display switch and stack stop without that delay.
                Single<CtxThreadPool>.instance.QueueUserWorkItem(new WaitCallback(CloseShell));
            }

            // Switch back to local.
            if (false == owner.DisplayManager.SwitchDisplayToLocal(restoreConsole))
            {
                ft.Log(FunctionTraceLevel.Error, "Failed to switch to local display from SwitchDisplayToLocal");
            }

            // Send CAD?
            if ((int)EndSessionCaps.IssueCtrlAltDel == ((int)caps & (int)EndSessionCaps.IssueCtrlAltDel)
                && (int)EndSessionCaps.IssueGinaLock == ((int)caps & (int)EndSessionCaps.IssueGinaLock))
            {
                ft.Log(FunctionTraceLevel.Summary, "Sending SaS command");
                bool bIsSuccess = owner.GinaServer.SendCtrlAltDelMessage();
                if (false == bIsSuccess)
                {
                    ft.Log(FunctionTraceLevel.Error, "Failed to UnLock the session");
                }
            }

            using (LockedItem<IcaSession> icaLock = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                icaLock.Item.SetPendingShutdown();
            }
            // KVM session end is tied to restoreConsole. Callers that pass false, such as
            // shell-failure handling and some failed logons, leave the KVM session running.
            if (restoreConsole)
            {
                Single<KVMControl>.instance.SessionEnd();
            }
            // Enable ACR if its the correct subreason and not disabled, or clear the cookie
            BROKENCLASS acrClass = BROKENCLASS.Unknown;
            using (LockedItem<IcaSession> icaLock = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                acrClass = icaLock.Item.BrokenReason;
            }
            // This runs for every cleanup. ACR is enabled only when ProcessAcr is in caps and the
            // broken reason allows it; otherwise the cookie is cleared. The result decides whether
            // the stack is restarted at the end.
            bool enableAcr = Single<StackManager>.instance.Acr.EnableAcrOrClearCookie(

                (int)EndSessionCaps.ProcessAcr == ((int)caps & (int)EndSessionCaps.ProcessAcr), acrClass);

            // When the session was locked, force ACR reauthentication
            // upon any ACR reconnection.
            if (enableAcr)
            {
                IPorticaFsm serviceInstance = owner as IPorticaFsm;
                if (null == serviceInstance)
                {
                    ft.Log(FunctionTraceLevel.Error, "Unexpected: failed type conversion to IPorticaFsm instance");
                }
                else
                {
                    string currentStateName = serviceInstance.Fsm.GetCurrentStateName();
                    // In a locked ICA state the ACR cookie is still handled by
                    // EnableAcrOrClearCookie above, but the listener is not restarted. A later ACR
                    // reconnection then has to go through reauthentication instead of resuming the
                    // locked desktop.
                    if ("IcaLocked" == currentStateName || "IcaReconLocked" == currentStateName)
                    {
                        ft.Log(FunctionTraceLevel.Summary,
                            "Current state: {0} => force ACR reauthentication upon ACR reconnection if any", 
                            currentStateName);
                        enableAcr = false;
                    }
                }
            }
            // Stop the stack from trying to listen - do this last since it will result in the
            // client restarting over the server.
            if ((int)EndSessionCaps.StopStackMgr == ((int)caps & (int)EndSessionCaps.StopStackMgr))
            {
                Single<StackManager>.instance.Stop();
            }
            // Restart listen - we need tell the code running on the stack manager thread to do it.
            Single<SessionManager>.instance.SetIcaDisplayManager(null);

            // The stack restart happens only after Stop and the reset above, and only when ACR is
            // still enabled after the locked-state check.
            if (enableAcr)
            {
                Single<StackManager>.instance.Start();
            }   

            ft.Exit();
        }

        /// <summary>
        /// Advances the master sequence ID and publishes it to the hot cache.
        /// </summary>
        /// <returns>The new sequence ID.</returns>
        private uint IncrementSequenceId()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Full);

            uint newSequenceId = 0;

            // uint arithmetic here is unchecked, so after UInt32.MaxValue the id wraps to 0. At
            // MaxValue - 1, the expression m_sequenceId + 1 used for autologon equals the
            // sentinel.
            m_sequenceId++;
            newSequenceId = m_sequenceId;

            ft.Log(FunctionTraceLevel.Full, "New master sequence ID={0}", m_sequenceId);
            // Every new id is published to the hot cache so code outside this class sees the same
            // master sequence number.
            Single<HotCache>.instance.SetSequenceId(m_sequenceId);

            ft.Exit();
            return newSequenceId;
        }

        /// <summary>
        /// Tells the shell to close itself down.  This is an asynchronous process that
        /// may send messages back to GINA later on.
        /// </summary>
        private void CloseShell(System.Object state)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool bRetVal = false;

            EventWaitHandle shellEndEvent = null;
            EventWaitHandle shellFinishEvent = null;
                
            try
            {
                shellEndEvent = EventWaitHandle.OpenExisting("Global\\PICASHELL_ENDSESSION", EventWaitHandleRights.Modify);
                // The shell is first asked to terminate through the stress event with
                // UInt32.MaxValue, then through the global end event.
                CDE.IcaStressEvent.RequestShellTerminate(UInt32.MaxValue);
                
                if (false == shellEndEvent.Set())
                {
                    ft.Log(FunctionTraceLevel.Error, "Failed to signal the shell to unload");
                }
                else
                {
                    if (PorticaService.DisablePicaShellStopTimeout)
                    {
                        ShellCompleteTimeout = Int32.MaxValue;
                        ft.Log(FunctionTraceLevel.Summary, "ShellCompleteTimeout = {0}", ShellCompleteTimeout);
                    }
                    shellFinishEvent = EventWaitHandle.OpenExisting("Global\\PICASHELL_FINISHED", EventWaitHandleRights.Synchronize);

                    // With DisablePicaShellStopTimeout the wait becomes Int32.MaxValue ms, about
                    // 24.8 days, not an unbounded wait. ShellCompleteTimeout is a field, so once
                    // raised it stays raised for every later CloseShell call in this process.
                    // CloseShell runs on a pool thread, so this wait never blocks the state
                    // machine thread.
                    bRetVal = shellFinishEvent.WaitOne(ShellCompleteTimeout, false);

                    if (false == bRetVal)
                    {
                        ft.Log(FunctionTraceLevel.Error, "Failed to wait for shell unloading completion");
                    }
                    else
                    {
                        CDE.IcaStressEvent.ShellTerminateComplete(UInt32.MaxValue);
                    }
                }
            }
            catch (ArgumentException ae)
            {
                ft.Except(ae);
            }
            catch (System.IO.IOException iie)
            {
                ft.Except(iie);
            }
            catch (UnauthorizedAccessException ue)
            {
                ft.Except(ue);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // A shell that never created its events is treated as already gone, so this counts
                // as success and is not reported as a close failure.
                ft.Log(FunctionTraceLevel.Full, "Shell event does not exist");
                bRetVal = true;
            }
            finally
            {
                // Both handles are closed here on every path, including exceptions.
                if (null != shellEndEvent)
                {
                    shellEndEvent.Close();
                }
                if (null != shellFinishEvent)
                {
                    shellFinishEvent.Close();
                }
            }

            if (false == bRetVal)
            {
                ft.Log(FunctionTraceLevel.Error, "Failed to close the shell with CloseShell");
            }
            ft.Exit();
        }

        /// <summary>
        /// Retrieves the client credentials while transfering ownership from the IcaSession object
        /// to the caller.
        /// </summary>
        /// <returns></returns>
        private ClientCredentials TakeOwnershipOfCredentials()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Returns null when no IcaSession is held. The autologon message is still sent in that
            // case, with null credentials.
            ClientCredentials creds = null;

            using (LockedItem<IcaSession> lockedIca = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                if (null != lockedIca)
                {
                    creds = lockedIca.Item.TakeOwnershipOfCredentials();
                }
            }
            ft.Exit();
            return creds;
        }

        /// <summary>
        /// Fetches the ICA policy configuration for the user via the SDK callback.
        /// </summary>
        /// <returns></returns>
        /// 
        private bool ProcessPolicyConfig(string domain, string username)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Full);

            bool bRetVal = true;

            // Check FullArmor farm status
            var ag = new Obrotro.ICA.PicaSessionParametersAccessors(
                LockSetting.No, CacheSetting.No);


            // In a FullArmor farm no policy XML is fetched and the result is always true.
            if (false == ag.FullArmorFarm)
            {
                ft.Log(FunctionTraceLevel.Summary, "NOT in FullArmor farm; DO fetch policy XML.");

                // Policy is fetched through the SDK only in QueryWhenUserLogsOn mode; in any other
                // mode this returns true without a call.
                if (PolicyConfigModeEnum.QueryWhenUserLogsOn == Single<SdkServer>.instance.PolicyConfigMode)
                {
                    // Read the policy config
                    string clientAddress = String.Empty;
                    string clientName = String.Empty;

                    using (LockedItem<IcaSession> icaLock = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                    {
                        clientAddress = icaLock.Item.ClientConfig.ClientAddress;
                        clientName = icaLock.Item.ClientConfig.ClientName;
                    }

                    PolicyArguments args = new PolicyArguments(
                        clientAddress,
                        clientName,
                        new User(domain, username),
                        Environment.MachineName
                    );

                    bool bConfigSetSuccessfully;
                    // The call result and the out flag are checked separately. A failed call fails
                    // the logon. A successful call fails it too unless bConfigSetSuccessfully
                    // comes back true, and only that second case raises FailedToSetPolicyConfig to
                    // the SDK.
                    if (Single<SdkServer>.instance.Callback.GetIcaPolicyConfig(args, out bConfigSetSuccessfully))
                    {
                        if (false == bConfigSetSuccessfully)
                        {
                            bRetVal = false;
                            Single<SdkServer>.instance.Callback.NotifyError(
                                    new StackControlError(StackControlError.ErrorReason.FailedToSetPolicyConfig));
                        }
                    }
                    else
                    {
                        bRetVal = false;
                        ft.Log(FunctionTraceLevel.Summary, "Failed to call out via SDK to get the config.");
                    }
                }
            }
            else
            {
                ft.Log(FunctionTraceLevel.Summary, "In FullArmor farm; do not fetch policy XML.");
            }

            ft.Exit();
            return bRetVal;
        }

        /// <summary>
        /// Client-side encryption levels, ordered so that a higher numeric value means stronger
        /// encryption; IsEncryptionLevelOk relies on that ordering.
        /// </summary>
        enum ClientEL
        {
            CRYPT_LEVEL_NONE = 0,
            CRYPT_LEVEL_BASIC_NONE = 1,
            CRYPT_LEVEL_BASIC_BASIC = 2,
            CRYPT_LEVEL_RC5_0 = 10,
            CRYPT_LEVEL_RC5_40 = 20,
            CRYPT_LEVEL_RC5_56 = 30,
            CRYPT_LEVEL_RC5_128 = 40,
        }

        /// <summary>
        /// Policy encryption levels, numbered 0 to 5. Map them with ConvertToClientEL before
        /// comparing with ClientEL values.
        /// </summary>
        enum PolicyEL
        {
            PN_ENCRYPTIONLEVEL_NONE = 0,
            PN_ENCRYPTIONLEVEL_BASIC = 1,
            PN_ENCRYPTIONLEVEL_RC5_LOGIN = 2,
            PN_ENCRYPTIONLEVEL_RC5_40 = 3,
            PN_ENCRYPTIONLEVEL_RC5_56 = 4,
            PN_ENCRYPTIONLEVEL_RC5_128 = 5,
        }


        /// <summary>
        /// Returns false only when a non-zero policy minimum is set and a readable client level is
        /// below it. A warning event is written in that case.
        /// </summary>
        private bool IsEncryptionLevelOk(UInt32 SessionID)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Full);

            ConfigurationManager cfg = Single<ConfigurationManager>.instance;
            bool ret = true;
            Status stat;
            UInt32 value = 0;

            ft.Log("Attempting to obtain AD policy settings");

            var pa = new Obrotro.ICA.PicaSessionParametersAccessors(
            LockSetting.No, CacheSetting.No);

            value = (UInt32)pa.PicaMinEncryptionLevel;

            PolicyEL policyLevel = (PolicyEL)value;
            // A policy level of zero means no minimum, so the client level is not even read and
            // the check passes.
            if (PolicyEL.PN_ENCRYPTIONLEVEL_NONE == policyLevel)
            {
                ft.Log(FunctionTraceLevel.Full, "Encryption level check: Policy encryption level set to zero");
            }
            else
            {
                // value is reused: it held the policy level and is overwritten here with the
                // client level from configuration.
                stat = cfg.GetNumberValue(ConfigClient.EncryptionLevel, ref value);
                // If the client level cannot be read, the check logs an error but ret stays true,
                // so the logon goes on.
                if (Status.Success != stat)
                {
                    ft.Log(FunctionTraceLevel.Error, "Encryption level check: Could not retrieve client encryption level");
                }
                else
                {
                    ClientEL clientLevel = (ClientEL)value;
                    ClientEL policyClientLevel = ConvertToClientEL(policyLevel);

                    // Policy and client levels use different numbering, so the policy level is
                    // mapped to the client scale before comparing. Example: policy
                    // PN_ENCRYPTIONLEVEL_RC5_56 (4) maps to CRYPT_LEVEL_RC5_56 (30); a client at
                    // RC5_40 (20) fails and one at RC5_128 (40) passes.
                    if (clientLevel >= policyClientLevel)
                    {
                        ft.Log(FunctionTraceLevel.Full, "Encryption level check: passed");
                    }
                    else
                    {
                        ft.Log(FunctionTraceLevel.Error, "Encryption level check: client level too " +
                            "low Client {0} Policy {1}", clientLevel, policyClientLevel);
                        m_eventLogger.WriteEvent(Shared.EventLogMessageIds.PORTICA_SESSION_ENCRYPTLVL_TOO_LOW, 
                            null, EventLogEntryType.Warning);
                        ret = false;
                    }
                }
            }

            ft.Exit("Returning {0}", ret);
            return ret;
        }

        private ClientEL ConvertToClientEL(PolicyEL PolicyEncryptionLevel)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Full);

            ClientEL Level = ClientEL.CRYPT_LEVEL_NONE;

            switch (PolicyEncryptionLevel)
            {
                case PolicyEL.PN_ENCRYPTIONLEVEL_NONE:
                    {
                        Level = ClientEL.CRYPT_LEVEL_NONE;
                        break;
                    }
                case PolicyEL.PN_ENCRYPTIONLEVEL_BASIC:
                    {
                        Level = ClientEL.CRYPT_LEVEL_BASIC_NONE;
                        break;
                    }
                case PolicyEL.PN_ENCRYPTIONLEVEL_RC5_LOGIN:
                    {
                        Level = ClientEL.CRYPT_LEVEL_RC5_0;
                        break;
                    }
                case PolicyEL.PN_ENCRYPTIONLEVEL_RC5_40:
                    {
                        Level = ClientEL.CRYPT_LEVEL_RC5_40;
                        break;
                    }
                case PolicyEL.PN_ENCRYPTIONLEVEL_RC5_56:
                    {
                        Level = ClientEL.CRYPT_LEVEL_RC5_56;
                        break;
                    }
                case PolicyEL.PN_ENCRYPTIONLEVEL_RC5_128:
                    {
                        Level = ClientEL.CRYPT_LEVEL_RC5_128;
                        break;
                    }
                // An unknown policy value maps to CRYPT_LEVEL_NONE (0), which every client level
                // meets, so it never blocks a logon.
                default:
                    {
                        ft.Log(FunctionTraceLevel.Error, "Invalid encryption level {0}", PolicyEncryptionLevel);
                        break;
                    }
            }

            ft.Exit("returning {0}", Level);
            return Level;
        }

        /// <summary>
        /// Switch from RDP to ICA.  Returns true if successful.
        /// </summary>
        private bool SwitchIcaDisplay(IBizLogicOwner owner, int displayChangeMaxAttempt,
            int displayChangeWaitMilliseconds)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            bool bSuccess = false;

            ft.Log("Creating Config Manager.");
            ConfigurationManager cfg = Single<ConfigurationManager>.instance;

            ICA_REDRAW_SCREEN redraw_screen;

            ft.Log("Aquiring Lock");
            using (LockedItem<IcaSession> lockedIca = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
            {
                ft.Log("Lock Aquired: Calling AllocateIcaRedrawScreenMsg");
                redraw_screen = lockedIca.Item.AllocateIcaRedrawScreenMsg();
                // Any depth of 24 bits or more is requested as 32 bits per pixel; lower depths
                // pass through unchanged.
                if (24 <= redraw_screen.BitsPerPixel) redraw_screen.BitsPerPixel = 32;
            }

            int switchAttempt = 0;
            while (!bSuccess)
            {
                ft.Log("Attempting Thinwire Switch");
                if (owner.DisplayManager.RedrawScreen(redraw_screen))
                {
                    ft.Log("Set thinwire for Switch ICA succeeded.");
                    bSuccess = true;
                    break;
                }
                else
                {
                    // Up to displayChangeMaxAttempt redraw calls, with a sleep only between
                    // failures. With 40 attempts and 200 ms that is 39 sleeps, about 7.8 s plus
                    // the time of the calls.
                    if (++switchAttempt >= displayChangeMaxAttempt)
                    {
                        ft.Log("Set thinwire for Switch ICA failed.");
                        break;
                    }
                    Thread.Sleep(displayChangeWaitMilliseconds);
                }
            }
            // When the redraw never succeeds, the session is torn down with a console lock, so the
            // console is not left unlocked on the local display.
            if (false == bSuccess)
            {
                CleanupSession(owner, EndSessionCaps.StopStackMgr
                    | EndSessionCaps.IssueGinaLock     // Lock console
                    | EndSessionCaps.CloseShell,
                    true);
            }
            ft.Exit();
            return bSuccess;
        }


        /// <summary>
        /// Returns the sequence ID.
        /// </summary>
        public UInt32 GetSequenceId()
        {
            return m_sequenceId;
        }

        /// <summary>
        /// Returns the UserIdentityResult based on the user name
        /// </summary>
        public static BizLogic.UserIdentityResult IsSameUser(string username1, string domain1, string username2, string domain2)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            BizLogic.UserIdentityResult retVal = BizLogic.UserIdentityResult.INDETERMINATE;

            ft.Log("username1 = {0}, domain1 = {1}", username1, domain1);
            ft.Log("username2 = {0}, domain2 = {1}", username2, domain2);

            string upnName1, upnName2;
            // A name already holding '@' or '\' is taken as a full account name and its domain
            // argument is ignored. Otherwise the UPN is built as user@domain; for example "jdoe"
            // and "CORP" give "jdoe@CORP".
            if (username1.Contains("@") || username1.Contains("\\"))
                upnName1 = username1;
            else
                upnName1 = username1 + "@" + domain1;
            if (username2.Contains("@") || username2.Contains("\\"))
                upnName2 = username2;
            else
                upnName2 = username2 + "@" + domain2;

            /* Convert the UPN names to SAM account names first */
            string samName1, samName2;
            samName1 = ConvertUpnToSamAccountName(upnName1);
            samName2 = ConvertUpnToSamAccountName(upnName2);

            // If either name cannot be resolved the result stays INDETERMINATE. The RDP logon
            // handlers treat that like a different user, so the logon is not brokered.
            if (!String.IsNullOrEmpty(samName1) && !String.IsNullOrEmpty(samName2))
            {
                ft.Log("samName1 = {0}", samName1);
                ft.Log("samName2 = {0}", samName2);

                // Both names are resolved through their SID, so two spellings of one account
                // compare equal. The case-insensitive compare also absorbs differences in letter
                // case.
                if (samName1.ToUpper() != samName2.ToUpper())
                {
                    retVal = BizLogic.UserIdentityResult.DIFFERENT_USER;
                }
                else
                {
                    retVal = BizLogic.UserIdentityResult.SAME_USER;
                }
            }

            ft.Exit("Result = {0}", (int)retVal);
            return retVal;
        }

        /// <summary>
        /// Convert user name to SAM account name
        /// </summary>
        private static string ConvertUpnToSamAccountName(string upnName)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            string samName = null;
            if (String.IsNullOrEmpty(upnName))
            {
                ft.Log("UPN name is invalid.");
                return samName;
            }

            try
            {
                NTAccount ntaUser = new NTAccount(upnName);
                // Round-tripping through the SID normalises a UPN or down-level name into the form
                // Windows reports for the account. Any translation failure is caught below and
                // yields null.
                SecurityIdentifier sid = (SecurityIdentifier)ntaUser.Translate(typeof(SecurityIdentifier));
                NTAccount samUser = (NTAccount)sid.Translate(typeof(NTAccount));
                ft.Log("UPN name is: {0} and SAM name is: {1}", upnName, samUser.Value);

                samName = samUser.Value;
                // Whatever follows an '@' in the translated name is dropped, so IsSameUser
                // compares only the part before it.
                if (samName.Contains("@"))
                {
                    int pos = samName.IndexOf('@');
                    samName = samName.Remove(pos);
                }
            }
            catch (Exception e)
            {
                ft.Log("UPN to SAM Account Name conversion failed: {0}", e.Message);
            }

            ft.Exit();
            return samName;
        }

        /// <summary>
        /// Reads the session disconnect timer settings from the ICA policies
        /// </summary>
        private bool ReadDisconnectTimerPolicy()
        {
            // Both fields are cleared before the policy is read. This method has no catch, so an
            // exception from the policy accessors leaves the timer disabled and reaches the logon
            // handler that called it.
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod(), FunctionTraceLevel.Full);

            int sessionID = 0;
            m_enableSessionDisconnectTimer = false;
            m_sessionDisconnectTimerPeriod = 0;
            sessionID = Single<HotCache>.instance.GetIcaSessionId();
            ft.Log("Session ID retrieved for disconnect timer policy.  Session ID = {0}", sessionID);
            ICAPoliciesAccessors icaPolicies = new ICAPoliciesAccessors(sessionID);
            m_enableSessionDisconnectTimer = icaPolicies.EnableSessionDisconnectTimer;
            // The period is in minutes; StateManager_StateChanged turns it into a TimeSpan with
            // FromMinutes.
            m_sessionDisconnectTimerPeriod = (UInt32)icaPolicies.SessionDisconnectTimerPeriod;
            ft.Log("EnableSessionDisconnectTimer = {0}, SessionDisconnectTimerPeriod = {1}", m_enableSessionDisconnectTimer, m_sessionDisconnectTimerPeriod);

            ft.Exit();
            return true;
        }

        /// <summary>
        /// Copies the client connection values from the PICA session parameters into the
        /// per-session settings for sessionId. The console-logged-out connect and the RDP-to-ICA
        /// switches from logged-in, locked and logged-out states pass resetAppNames true; other
        /// callers pass false.
        /// </summary>
        public void TransferFAConnectionInfoToSessionInfo(int sessionId, bool resetAppNames)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            try
            {
                var paSettings = new Obrotro.ICA.PicaSessionParametersAccessors(
                   LockSetting.No, CacheSetting.No);

                var sessionSettings = new Obrotro.Ica.SessionParametersAccessors(
                     LockSetting.No, CacheSetting.No);

                Type settingsType = typeof(Obrotro.Ica.SessionParametersAccessors);

                ft.Log("TransferFAConnectionInfoToSessionInfo: " 
                    + "transferring info. sessionId {0}, resetAppNames = {1}", sessionId, resetAppNames);

                /* Following will be transferred to the session settings:
                 *   ClientName, ClientAddress, ClientBuildNumber, ClientVersion,
                 *   ClientHardwareId, ClientAddressFamily, ClientProductId,
                 *   EncryptionLevel, HRes, VRes, WorkDirectory, UIModuleVersionH,
                 *   UIModuleFlags, UIPreferredIconBPP, PublishedName,
                 *   WanScalersPresent, IsPublishedApp
                 *   InitialProgram goes to InitialProgram for a published app,
                 *   otherwise to DesktopName.
                 *   AppNames is optionally reset to an empty list.
                 */
                PolicyWriter.SetSetting(settingsType, sessionId, "ClientName", paSettings.ClientName);
                PolicyWriter.SetSetting(settingsType, sessionId, "ClientAddress", paSettings.ClientAddress);
                PolicyWriter.SetSetting(settingsType, sessionId, "ClientBuildNumber", paSettings.ClientBuildNumber);
                PolicyWriter.SetSetting(settingsType, sessionId, "ClientVersion", paSettings.ClientVersion);
                PolicyWriter.SetSetting(settingsType, sessionId, "ClientHardwareId", paSettings.ClientHardwareId);  // hardware id
                PolicyWriter.SetSetting(settingsType, sessionId, "ClientAddressFamily", paSettings.ClientAddressFamily); // inet v4 or v6
                PolicyWriter.SetSetting(settingsType, sessionId, "ClientProductId", paSettings.ClientProductId);  // product id
                PolicyWriter.SetSetting(settingsType, sessionId, "EncryptionLevel", paSettings.EncryptionLevel);  // Negotiated encryption level
                PolicyWriter.SetSetting(settingsType, sessionId, "HRes", paSettings.HRes);  // Window size
                PolicyWriter.SetSetting(settingsType, sessionId, "VRes", paSettings.VRes);
                PolicyWriter.SetSetting(settingsType, sessionId, "WorkDirectory", paSettings.WorkDirectory);

                PolicyWriter.SetSetting(settingsType, sessionId, "UIModuleVersionH", paSettings.UIModuleVersionH);
                PolicyWriter.SetSetting(settingsType, sessionId, "UIModuleFlags", paSettings.UIModuleFlags);
                PolicyWriter.SetSetting(settingsType, sessionId, "UIPreferredIconBPP", paSettings.UIPreferredIconBPP);
                PolicyWriter.SetSetting(settingsType, sessionId, "PublishedName", paSettings.PublishedName);
                PolicyWriter.SetSetting(settingsType, sessionId, "WanScalersPresent", paSettings.WanScalersPresent);
                
                bool published;
                published = paSettings.IsPublishedApp;
                PolicyWriter.SetSetting(settingsType, sessionId, "IsPublishedApp", published);
                // For a published application the initial program is the app and the desktop name
                // is cleared. For a desktop session the initial program field holds the desktop
                // name instead.
                if (published)
                {
                    PolicyWriter.SetSetting(settingsType, sessionId, "InitialProgram", paSettings.InitialProgram);
                    PolicyWriter.SetSetting(settingsType, sessionId, "DesktopName", String.Empty);
                }
                else
                {
                    PolicyWriter.SetSetting(settingsType, sessionId, "InitialProgram", String.Empty);
                    PolicyWriter.SetSetting(settingsType, sessionId, "DesktopName", paSettings.InitialProgram);
                }

                // Clear app list since we can't clear it thru a policy
                if (resetAppNames)
                {
                    PolicyWriter.SetSetting(settingsType, sessionId, "AppNames", new List<String>());
                }
            }
            catch (Exception ex)
            {
                ft.Log("TransferFAConnectionInfoToSessionInfo: {0}", ex.ToString());
            }

            ft.Exit();

        }

        private void EnableMultiStream()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            OperatingSystem os = Environment.OSVersion;
            // Multistream is enabled only on NT kernels of major version 6 or later; on older
            // systems this does nothing.
            if (os.Platform == PlatformID.Win32NT && os.Version.Major >= 6) // Starting with Win Vista / Server 2008
            {

                // Enable multistream if needed
                using (LockedItem<IcaSession> lockedIca = Single<LockedContainer<IcaSession>>.instance.GetLockedItem())
                {
                    if (null != lockedIca)
                    {
                        ft.Log(FunctionTraceLevel.Summary, "Session Created Send MSI user policy to ICA Stack");
                        lockedIca.Item.EnableMultiStream();
                    }
                }
            }
            ft.Exit();
        }
        #endregion
    }
}
