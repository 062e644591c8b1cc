/*
 * Builds and runs the per-session state machines used while a session sits logged out, one for a
 * console/ICA session and one for an RDP session. BuildFsm wires each logged-out state's events to
 * handler methods and creates the session's GinaServer and DisplayManager; most handlers forward
 * to the BizLogic singleton with the machine itself as IBizLogicOwner. Entering FinalState calls
 * Shutdown, which releases both objects, and then asks SessionManager to remove the machine. The
 * RDP variant also queues a thread-pool poller that watches whether the Gina side is still running
 * and reports when it ends; Shutdown stops that poller through a volatile flag and a
 * ManualResetEvent.
 */
using System;
using System.Reflection;
using Obrotro.Portica.FiniteStateMachine;
using Obrotro.Portica.Utils;
using Obrotro.Portica.Sdk;
using Obrotro.Utils.Diagnostics;
using System.Threading;

namespace Obrotro.Portica
{
    /// <summary>
    /// Machine with two working states, ConLoggedOut (the initial one) and IcaLoggedOut, plus a
    /// FinalState that ends it.
    /// </summary>
    class XpTempConsoleFsm : IPorticaFsm, IBizLogicOwner
    {
        /// <summary>
        /// Null until BuildFsm runs, and SessionId dereferences it, so reading SessionId earlier
        /// throws NullReferenceException. Shutdown does not clear it, which keeps SessionId usable
        /// inside FinalStateEntryHandler.
        /// </summary>
        Fsm m_fsm;
        GinaServer m_ginaServer;
        /// <summary>
        /// True only when GinaServer.Initialize and then DisplayManager.Initialize both return
        /// true; the display manager is not initialized at all if the Gina server fails.
        /// </summary>
        bool m_ginaInitResult;
        DisplayManager m_displayManager;

        public XpTempConsoleFsm()
        {
            m_fsm = null;
        }

        /// <summary>
        /// From ConLoggedOut, IcaConnect moves to IcaLoggedOut, ServiceStop and Logon go to
        /// FinalState, and PowerDown and CtrlAltDel stay in place. From IcaLoggedOut, PowerDown,
        /// IcaDisconnect, CtrlAltDel and IcaCancel return to ConLoggedOut, while ServiceStop and
        /// Logon go to FinalState.
        /// </summary>
        public void BuildFsm(uint sessionId)
        {
            FunctionTrace ftrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            FsmState consoleLoggedOut = new FsmState("ConLoggedOut");
            FsmState icaLoggedOut = new FsmState("IcaLoggedOut");
            // FinalStateEntryHandler is registered as this state's entry handler, so arriving here
            // shuts the machine down and removes it from SessionManager.
            FsmState finalState = new FsmState("FinalState", null, FinalStateEntryHandler);

            consoleLoggedOut.AddTransitionFn(Events.Instance.PowerDown, ConsoleLoggedOut_OnPowerDown, consoleLoggedOut);
            consoleLoggedOut.AddTransitionFn(Events.Instance.ServiceStop, ConsoleLoggedOut_OnServiceStop, finalState);
            consoleLoggedOut.AddTransitionFn(Events.Instance.IcaConnect, ConsoleLoggedOut_OnIcaConnect, icaLoggedOut);
            consoleLoggedOut.AddTransitionFn(Events.Instance.Logon, ConsoleLoggedOut_OnLogon, finalState);
            consoleLoggedOut.AddTransitionFn(Events.Instance.CtrlAltDel, NonIca_OnCtrlAltDel, consoleLoggedOut);

            icaLoggedOut.AddTransitionFn(Events.Instance.PowerDown, IcaLoggedOut_OnPowerDown, consoleLoggedOut);
            icaLoggedOut.AddTransitionFn(Events.Instance.ServiceStop, IcaLoggedOut_OnServiceStop, finalState);
            icaLoggedOut.AddTransitionFn(Events.Instance.IcaDisconnect, IcaLoggedOut_OnIcaDisconnect, consoleLoggedOut);
            icaLoggedOut.AddTransitionFn(Events.Instance.Logon, IcaLoggedOut_OnLogon, finalState);
            icaLoggedOut.AddTransitionFn(Events.Instance.CtrlAltDel, IcaLoggedOut_OnCtrlAltDel, consoleLoggedOut);
            icaLoggedOut.AddTransitionFn(Events.Instance.IcaCancel, IcaLoggedOut_OnIcaCancel, consoleLoggedOut);

            // ConLoggedOut is passed to the constructor as the starting state; the other two
            // states are added afterwards.
            m_fsm = new Fsm("XpTempConFsm", sessionId, consoleLoggedOut);
            m_fsm.AddState(icaLoggedOut);
            m_fsm.AddState(finalState);

            // The machine is built even if the initialization below fails; callers learn of a
            // failure only through Initialized.
            m_ginaServer = new GinaServer(sessionId);
            m_displayManager = new DisplayManager(sessionId);
            m_ginaInitResult = m_ginaServer.Initialize();
            if (m_ginaInitResult)
            {
                m_ginaInitResult = m_displayManager.Initialize();
            }
            
            ftrace.Exit();
        }

        public Fsm Fsm
        {
            get { return m_fsm; }
        }

        public bool Initialized
        {
            get { return m_ginaInitResult; }
        }

        /// <summary>
        /// The null checks and the clearing of each reference make a second call a no-op for the
        /// objects already released; afterwards GinaServer and DisplayManager return null. Returns
        /// true once both are released.
        /// </summary>
        public bool Shutdown()
        {
            FunctionTrace ftrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool ret = false;

            if (m_ginaServer != null)
            {
                m_ginaServer.Shutdown();
                m_ginaServer = null;
            }

            if (m_displayManager != null)
            {
                m_displayManager.Close();
                m_displayManager = null;
            }

            ret = true;

            ftrace.Exit();

            return ret;
        }

        public GinaServer GinaServer
        {
            get { return m_ginaServer; }
        }

        public DisplayManager DisplayManager
        {
            get { return m_displayManager; }
        }

        public int SessionId
        {
            // Casts the uint session id to int; in an unchecked context an id above int.MaxValue,
            // such as 0x80000000, becomes negative (-2147483648).
            get { return (int)m_fsm.SessionId; }
        }

        #region bizlogic handler

        void ConsoleLoggedOut_OnPowerDown(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.ConsoleLoggedOut_OnPowerDown(this, arg);
        }

        void ConsoleLoggedOut_OnServiceStop(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.ConsoleLoggedOut_OnServiceStop(this, arg);
        }

        /// <summary>
        /// Lets BizLogic decide the outcome; only when it reports success through
        /// arg.TransitionResult does this queue UpdateWdSessionId on SessionManager, without
        /// waiting for it.
        /// </summary>
        void ConsoleLoggedOut_OnIcaConnect(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.ConsoleLoggedOut_OnIcaConnect(this, arg);
            if (arg.TransitionResult == true)
            {
                Single<SessionManager>.instance.AsyncRaiseEvent(Events.Instance.UpdateWdSessionId);
            }
        }

        /// <summary>
        /// Handled here instead of by BizLogic: queues SwitchConsole and always reports success.
        /// </summary>
        void ConsoleLoggedOut_OnLogon(object sender, FsmTransitionArg arg)
        {
            Single<SessionManager>.instance.AsyncRaiseEvent(Events.Instance.SwitchConsole);
            arg.TransitionResult = true;
        }

        void NonIca_OnCtrlAltDel(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.NonIca_OnCtrlAltDel(this, arg);
        }

        void IcaLoggedOut_OnPowerDown(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLoggedOut_OnPowerDown(this, arg);
        }

        void IcaLoggedOut_OnServiceStop(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLoggedOut_OnServiceStop(this, arg);
        }

        void IcaLoggedOut_OnIcaDisconnect(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLoggedOut_OnIcaDisconnect(this, arg);
        }

        /// <summary>
        /// Needs m_displayManager to be non-null, so it must run before Shutdown. Switches the
        /// display to local, queues SwitchIca and reports success.
        /// </summary>
        void IcaLoggedOut_OnLogon(object sender, FsmTransitionArg arg)
        {
            FunctionTrace ftrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            m_displayManager.SwitchDisplayToLocal(false);
            Single<SessionManager>.instance.AsyncRaiseEvent(Events.Instance.SwitchIca);
            arg.TransitionResult = true;

            ftrace.Exit();
        }

        void IcaLoggedOut_OnCtrlAltDel(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLoggedOut_OnCtrlAltDel(this, arg);
        }

        void IcaLoggedOut_OnIcaCancel(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLoggedOut_OnIcaCancel(this, arg);
        }

        /// <summary>
        /// Shutdown runs first, so the GinaServer and DisplayManager are released before
        /// SessionManager drops this machine; m_fsm is still set, so its SessionId is valid for
        /// RemoveFsm.
        /// </summary>
        void FinalStateEntryHandler(object sender, FsmState previousState)
        {
            FunctionTrace ftrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            this.Shutdown();
            Single<SessionManager>.instance.RemoveFsm(m_fsm.SessionId);

            ftrace.Exit();
        }


        #endregion
    }
    /// <summary>
    /// Machine with a single RdpLoggedOut state whose five events all lead to FinalState.
    /// </summary>
    class XpTempRdpFsm : IPorticaFsm, IBizLogicOwner
    {
        Fsm m_fsm;
        GinaServer m_ginaServer;
        bool m_ginaInitResult;
        DisplayManager m_displayManager;
        /// <summary>
        /// Volatile so that the polling thread sees the true written by Shutdown on its next loop
        /// check instead of a cached value.
        /// </summary>
        volatile bool m_stopMonitor;
        /// <summary>
        /// Created signalled, so a Shutdown before BuildFsm returns without waiting; BuildFsm
        /// resets it, and the poller sets it when its loop ends.
        /// </summary>
        ManualResetEvent m_monitorStopEvent;

        public XpTempRdpFsm()
        {
            m_fsm = null;
            m_monitorStopEvent = new ManualResetEvent(true);
        }

        public void BuildFsm(uint sessionId)
        {
            FunctionTrace ftrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            FsmState logoutState = new FsmState("RdpLoggedOut");
            FsmState finalState = new FsmState("FinalState", null, FinalStateEntryHandler);
            logoutState.AddTransitionFn(Events.Instance.PowerDown, RdpLoggedOut_OnPowerDown, finalState);
            logoutState.AddTransitionFn(Events.Instance.ServiceStop, RdpLoggedOut_OnServiceStop, finalState);
            logoutState.AddTransitionFn(Events.Instance.Logon, RdpLoggedOut_OnLogon, finalState);
            logoutState.AddTransitionFn(Events.Instance.RdpDisconnect, RdpLoggedOut_OnRdpDisconnect, finalState);
            logoutState.AddTransitionFn(Events.Instance.RdpWinlogonTerminated, RdpLoggedOut_OnRdpWinlogonTerminated, finalState);

            m_fsm = new Fsm("XpTempRdpFsm", sessionId, logoutState);
            m_fsm.AddState(finalState);

            m_ginaServer = new GinaServer(sessionId);
            m_displayManager = new DisplayManager(sessionId);
            m_ginaInitResult = m_ginaServer.Initialize();
            if (m_ginaInitResult)
            {
                m_ginaInitResult = m_displayManager.Initialize();
            }

            // The stop flag and the event are reset before the poller is queued, so the poller
            // cannot start with a stale stop request and Shutdown cannot see an old signal. The
            // poller is queued after m_ginaServer exists because its loop calls IsGinaRunning on
            // it, and it starts even when Initialized is false.
            m_stopMonitor = false;
            m_monitorStopEvent.Reset();
            Single<CtxThreadPool>.instance.QueueUserWorkItem(MonitorWinlogonTermination);

            ftrace.Exit();
        }

        public Fsm Fsm
        {
            get { return m_fsm; }
        }

        public bool Initialized
        {
            get { return m_ginaInitResult; }
        }

        /// <summary>
        /// Raises the stop flag, then waits at most 700 ms for the poller to signal. The poller
        /// sleeps 500 ms between checks, so it normally exits within one sleep; the wait result is
        /// not checked, so the release goes ahead after the timeout as well.
        /// </summary>
        public bool Shutdown()
        {
            FunctionTrace ftrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool ret = false;

            m_stopMonitor = true;
            m_monitorStopEvent.WaitOne(700);

            if (m_ginaServer != null)
            {
                m_ginaServer.Shutdown();
                m_ginaServer = null;
            }

            if (m_displayManager != null)
            {
                m_displayManager.Close();
                m_displayManager = null;
            }

            ret = true;

            ftrace.Exit();

            return ret;
        }

        public GinaServer GinaServer
        {
            get
            {
                return m_ginaServer;
            }
        }

        public DisplayManager DisplayManager
        {
            get
            {
                return m_displayManager;
            }
        }

        public int SessionId
        {
            get { return (int)m_fsm.SessionId; }
        }

        #region bizlogic handler

        void RdpLoggedOut_OnPowerDown(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLoggedOut_OnPowerDown(this, arg);
        }

        void RdpLoggedOut_OnServiceStop(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLoggedOut_OnPowerDown(this, arg);
        }

        /// <summary>
        /// Reports success up front and changes that only in the takeover case. The arg must be an
        /// FsmLogonArg or the cast throws InvalidCastException, and the user and domain from
        /// GetUser must be non-null because their Length is read.
        /// </summary>
        void RdpLoggedOut_OnLogon(object sender, FsmTransitionArg arg)
        {
            FunctionTrace ftrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            arg.TransitionResult = true;
            string userName, userDomain;
            Single<SessionManager>.instance.GetUser(out userDomain, out userName);
            FsmLogonArg logonArg = (FsmLogonArg)arg;
            ftrace.Log("Logged on Username = {0}, Domain = {1}", userName, userDomain);
            ftrace.Log("Logging in Username = {0}, Domain = {1}", logonArg.Username, logonArg.Domain);
            // A logon already exists only when both name and domain are non-empty; if either is
            // empty, the first-logon branch runs. Names are compared case-insensitively through
            // ToUpper, so admin/corp matches ADMIN/Corp and queues SwitchRdp.
            if (userName.Length > 0 && userDomain.Length > 0)
            {
                // not first logon
                if (logonArg.Username.ToUpper() == userName.ToUpper() &&
                    logonArg.Domain.ToUpper() == userDomain.ToUpper())
                {
                    // "Administrator" takeover by itself
                    Single<SessionManager>.instance.AsyncRaiseEvent(Events.Instance.SwitchRdp);
                }
                else
                {
                    // an "Administrator" has decided to try take over RDP admin session
                    Single<SessionManager>.instance.SetRdpAdminTakeoverUser(logonArg.Username, logonArg.Domain);
                    // A different user is logging in: the takeover user is recorded in
                    // SessionManager and the transition is reported as failed.
                    arg.TransitionResult = false;
                }
            }
            else
            {
                // first logon
                Single<SessionManager>.instance.AsyncRaiseEvent(Events.Instance.SwitchRdp);
            }

            ftrace.Exit();
        }

        /// <summary>
        /// Does nothing beyond reporting success.
        /// </summary>
        void RdpLoggedOut_OnRdpDisconnect(object sender, FsmTransitionArg arg)
        {
            FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            arg.TransitionResult = true;
        }

        /// <summary>
        /// Clears the recorded takeover user by setting it to empty strings, and sets the RDP stack
        /// to Idle with an Undefined listen substate, before reporting success.
        /// </summary>
        void RdpLoggedOut_OnRdpWinlogonTerminated(object sender, FsmTransitionArg arg)
        {
            FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // bring down the current connection and set the stack to idle
            Single<SessionManager>.instance.SetRdpAdminTakeoverUser(string.Empty, string.Empty);
            Single<SdkServer>.instance.RdpStateManager.SetStackState(StackManager.StackState.Idle, StackManager.ListenSubstate.Undefined);
            arg.TransitionResult = true;
        }

        /// <summary>
        /// Same teardown as the console machine: Shutdown stops the poller and releases resources
        /// before RemoveFsm runs with the still-set session id.
        /// </summary>
        void FinalStateEntryHandler(object sender, FsmState previousState)
        {
            FunctionTrace ftrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            this.Shutdown();
            Single<SessionManager>.instance.RemoveFsm(m_fsm.SessionId);

            ftrace.Exit();
        }
        #endregion

        /// <summary>
        /// Polls IsGinaRunning every 500 ms until it returns false or Shutdown sets the stop flag.
        /// The event is set before the report, so a Shutdown that follows finds it signalled and
        /// does not wait. Termination is reported only when the loop ended on its own: if the Gina
        /// side stops 1.2 s after start, the check at 1.5 s ends the loop and
        /// RdpWinlogonTerminatedEvent is called with the session id and false.
        /// </summary>
        void MonitorWinlogonTermination(object state)
        {
            FunctionTrace ftrace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            while (!m_stopMonitor && m_ginaServer.IsGinaRunning())
            {
                Thread.Sleep(500);
            }
            m_monitorStopEvent.Set();

            if (!m_stopMonitor)
            {
                Single<SessionManager>.instance.RdpWinlogonTerminatedEvent((uint)m_fsm.SessionId, false);
            }
            ftrace.Exit();
        }
    }
}
