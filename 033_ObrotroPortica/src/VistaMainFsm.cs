/*
 * Builds and runs the per-session state machine that tracks whether a console, ICA or RDP session
 * is logged out, logged in, locked, disconnected or in the middle of a protocol switch, and routes
 * each event to a handler. BuildFsm must run first: it wires every state's transitions, asks the
 * GINA server for the session's current logon state to choose the starting state, registers the
 * states with a new Fsm, and then initializes the GINA server and display manager. Most handlers
 * forward to the BizLogic singleton with this object as owner; the protocol-switch handlers also
 * reply to the calling session with VistaSwitchComplete, and the VistaPreLogon handlers start such
 * a switch through SessionManager. While the machine sits in RdpLoggedOut, a pool thread polls
 * whether GINA is running, sharing a volatile stop flag and a reset event with the state-leave
 * handler and Shutdown. Entering the Final state shuts this object down and removes it from
 * SessionManager.
 */
using System;
using System.Reflection;
using Obrotro.Portica.FiniteStateMachine;
using Obrotro.Portica.Utils;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    /// <summary>
    /// Main control finite state machine in Vista.
    /// A separate FSM controls winlogon, window manager, and shell in ICA session.
    /// </summary>
    class VistaMainFsm : IPorticaFsm, IBizLogicOwner
    {
        /// <summary>
        /// Created by BuildFsm and null until then, so the Fsm property returns null and SessionId
        /// cannot be read before BuildFsm runs.
        /// </summary>
        private Fsm m_fsm;
        /// <summary>
        /// Picks between the RDP and console variant of each starting state in BuildFsm; for
        /// example, a LoggedIn reply gives RdpLoggedIn when this is true and ConLoggedIn when it is
        /// false.
        /// </summary>
        private bool m_bRdpConnection;
        /// <summary>
        /// Created in BuildFsm for the session and queried there before its Initialize is called;
        /// Shutdown calls its Shutdown and sets it to null, so the GinaServer property returns null
        /// afterwards.
        /// </summary>
        private GinaServer m_ginaServer;
        /// <summary>
        /// True only if both GinaServer.Initialize and DisplayManager.Initialize returned true; the
        /// display manager is not initialized at all when the GINA server fails.
        /// </summary>
        private bool m_ginaInitResult;
        /// <summary>
        /// Created in BuildFsm for the same session as the GINA server; Shutdown closes it and sets
        /// it to null.
        /// </summary>
        private DisplayManager m_displayManager;

        /// <summary>
        /// Written on the FSM side and read by the pool thread running MonitorWinlogonTermination;
        /// volatile so each poll sees the latest value. Setting it to true makes the monitor leave
        /// its loop and also keeps it from reporting a winlogon termination.
        /// </summary>
        private volatile bool m_stopMonitor;
        /// <summary>
        /// Signaled whenever no monitor is running. BuildFsm resets it just before queuing the
        /// monitor, and the monitor sets it once its loop ends, so Shutdown and the RdpLoggedOut
        /// leave handler can wait for the monitor to finish.
        /// </summary>
        private System.Threading.ManualResetEvent m_monitorStopEvent;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="isRdpConnection"></param>
        public VistaMainFsm(bool isRdpConnection)
        {
            // Stays null until BuildFsm, because the starting state depends on querying GINA for
            // the session id that BuildFsm receives.
            m_fsm = null;
            m_bRdpConnection = isRdpConnection;
            // Created signaled, so WaitOne in Shutdown or in the leave handler returns at once
            // when BuildFsm never started a monitor.
            m_monitorStopEvent = new System.Threading.ManualResetEvent(true);
        }

        /// <summary>
        /// Build the FSM
        /// </summary>
        public void BuildFsm(uint sessionId)
        {
            // The steps run in this order: create all fifteen states, register their transitions,
            // query GINA for the starting state, construct the Fsm and add the states, initialize
            // the GINA server and display manager, and finally start the winlogon monitor if the
            // start state is RdpLoggedOut.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // States
            FsmState conLoggedOut = new FsmState("ConLoggedOut");
            FsmState conLoggedIn = new FsmState("ConLoggedIn");
            FsmState conLocked = new FsmState("ConLocked");
            FsmState icaLoggedOut = new FsmState("IcaLoggedOut");
            FsmState icaLoggedIn = new FsmState("IcaLoggedIn");
            FsmState icaLocked = new FsmState("IcaLocked");
            FsmState icaReconLocked = new FsmState("IcaReconLocked");
            FsmState rdpLoggedIn = new FsmState("RdpLoggedIn");
            FsmState rdpLocked = new FsmState("RdpLocked");
            FsmState rdpDisc = new FsmState("RdpDisc");
            // RdpLoggedOut is the only state with a leave handler: whenever the FSM leaves it,
            // RdpLoggedOut_StateLeaveHandler stops the winlogon monitor thread.
            FsmState rdpLoggedOut = new FsmState("RdpLoggedOut", null, null, new StateLeaveHandler(RdpLoggedOut_StateLeaveHandler));
            // The three switch-transition states are entered through SwitchConsole, SwitchIca or
            // SwitchRdp events whose argument names the requesting session; none of them has a
            // PowerDown or ServiceStop transition.
            FsmState conSwitchTrans = new FsmState("ConSwitchTrans");
            FsmState icaSwitchTrans = new FsmState("IcaSwitchTrans");
            FsmState rdpSwitchTrans = new FsmState("RdpSwitchTrans");
            // Final has an entry handler and no transitions of its own: entering it runs
            // FinalStateEntryHandler, which shuts this object down and removes the FSM from
            // SessionManager.
            FsmState finalState = new FsmState("Final", null, new StateEntryHandler(FinalStateEntryHandler));

            // Console logged out
            conLoggedOut.AddTransitionFn(Events.Instance.PowerDown, new StateTransitionHandler(ConsoleLoggedOut_OnPowerDown), conLoggedOut);
            // In ConLoggedOut, PowerDown and VistaPreLogon keep the state, while ServiceStop and
            // VistaSwitchComplete end the machine. VistaSwitchComplete is the reply this session
            // gets after the SwitchConsole request it raised in VistaPreLogon has been handled.
            conLoggedOut.AddTransitionFn(Events.Instance.ServiceStop, new StateTransitionHandler(ConsoleLoggedOut_OnServiceStop), finalState);
            conLoggedOut.AddTransitionFn(Events.Instance.IcaConnect, new StateTransitionHandler(ConsoleLoggedOut_OnIcaConnect), icaLoggedOut);
            conLoggedOut.AddTransitionFn(Events.Instance.Logon, new StateTransitionHandler(ConsoleLoggedOut_OnLogon), conLoggedIn);
            conLoggedOut.AddTransitionFn(Events.Instance.VistaPreLogon, new StateTransitionHandler(ConsoleLoggedOut_OnVistaPreLogon), conLoggedOut);
            conLoggedOut.AddTransitionFn(Events.Instance.VistaSwitchComplete, new StateTransitionHandler(ConsoleLoggedOut_OnVistaSwitchComplete), finalState);
            // WinstationConnect does not change the state here; its handler raises
            // LastChanceSwitchRdp, which in this class only RdpSwitchTrans accepts.
            conLoggedOut.AddTransitionFn(Events.Instance.WinstationConnect, new StateTransitionHandler(ConsoleLoggedOut_OnWinstationConnect), conLoggedOut);
            // CtrlAltDel in the three console states and in the console and ICA switch-transition
            // states uses the shared NonIca_OnCtrlAltDel handler and leaves the state unchanged.
            conLoggedOut.AddTransitionFn(Events.Instance.CtrlAltDel, new StateTransitionHandler(NonIca_OnCtrlAltDel), conLoggedOut);

            // Console logged in
            conLoggedIn.AddTransitionFn(Events.Instance.PowerDown, new StateTransitionHandler(ConsoleLoggedIn_OnPowerDown), conLocked);
            // PowerDown from ConLoggedIn goes to ConLocked, so a logged-in console session is
            // treated as locked after power down.
            conLoggedIn.AddTransitionFn(Events.Instance.ServiceStop, new StateTransitionHandler(ConsoleLoggedIn_OnServiceStop), finalState);
            conLoggedIn.AddTransitionFn(Events.Instance.Logoff, new StateTransitionHandler(ConsoleLoggedIn_OnLogoff), finalState);
            conLoggedIn.AddTransitionFn(Events.Instance.Lock, new StateTransitionHandler(ConsoleLoggedIn_OnLock), conLocked);
            // An ICA connection while a console user is logged in or locked goes to IcaReconLocked
            // rather than IcaLoggedOut; the handler raises UpdateWdSessionId only when BizLogic
            // accepts the connection.
            conLoggedIn.AddTransitionFn(Events.Instance.IcaConnect, new StateTransitionHandler(ConsoleLoggedIn_OnIcaConnect), icaReconLocked);
            conLoggedIn.AddTransitionFn(Events.Instance.SwitchRdp, new StateTransitionHandler(ConsoleLoggedIn_OnSwitchRdp), rdpSwitchTrans);
            // Logon, LogoffUserCmd and Unlock all keep ConLoggedIn; Unlock here uses the same
            // BizLogic method as unlocking from ConLocked.
            conLoggedIn.AddTransitionFn(Events.Instance.Logon, new StateTransitionHandler(ConsoleLoggedIn_OnLogon), conLoggedIn);
            conLoggedIn.AddTransitionFn(Events.Instance.LogoffUserCmd, new StateTransitionHandler(ConsoleLoggedIn_OnLogoffUserCmd), conLoggedIn);
            conLoggedIn.AddTransitionFn(Events.Instance.Unlock, new StateTransitionHandler(ConsoleLoggedIn_OnUnlock), conLoggedIn);
            conLoggedIn.AddTransitionFn(Events.Instance.CtrlAltDel, new StateTransitionHandler(NonIca_OnCtrlAltDel), conLoggedIn);

            // Console locked
            conLocked.AddTransitionFn(Events.Instance.PowerDown, new StateTransitionHandler(ConsoleLock_OnPowerDown), conLocked);
            conLocked.AddTransitionFn(Events.Instance.ServiceStop, new StateTransitionHandler(ConsoleLock_OnServiceStop), finalState);
            // Unlock and Logon both return ConLocked to ConLoggedIn, while Logoff and ServiceStop
            // end the machine.
            conLocked.AddTransitionFn(Events.Instance.Unlock, new StateTransitionHandler(ConsoleLock_OnUnlock), conLoggedIn);
            conLocked.AddTransitionFn(Events.Instance.Logoff, new StateTransitionHandler(ConsoleLock_OnLogoff), finalState);
            conLocked.AddTransitionFn(Events.Instance.IcaConnect, new StateTransitionHandler(ConsoleLock_OnIcaConnect), icaReconLocked);
            // SwitchRdp from either console state goes to RdpSwitchTrans, and its handler answers
            // the caller with VistaSwitchComplete.
            conLocked.AddTransitionFn(Events.Instance.SwitchRdp, new StateTransitionHandler(ConsoleLock_OnSwitchRdp), rdpSwitchTrans);
            conLocked.AddTransitionFn(Events.Instance.LogoffUserCmd, new StateTransitionHandler(ConsoleLock_OnLogoffUserCmd), conLocked);
            conLocked.AddTransitionFn(Events.Instance.Logon, new StateTransitionHandler(ConsoleLock_OnLogon), conLoggedIn);
            conLocked.AddTransitionFn(Events.Instance.CtrlAltDel, new StateTransitionHandler(NonIca_OnCtrlAltDel), conLocked);

            // Console switch transition
            conSwitchTrans.AddTransitionFn(Events.Instance.WinstationConnect, new StateTransitionHandler(ConsoleSwitchTransition_OnWinstationConnect), conLoggedIn, conLoggedIn);
            // The overload with a fourth argument names a second state after the target:
            // WinstationConnect lists ConLoggedIn twice, while Logon stays in ConSwitchTrans with
            // ConLoggedIn as the second state.
            conSwitchTrans.AddTransitionFn(Events.Instance.Logon, new StateTransitionHandler(ConsoleSwitchTransition_OnLogon), conSwitchTrans, conLoggedIn);
            conSwitchTrans.AddTransitionFn(Events.Instance.CtrlAltDel, new StateTransitionHandler(NonIca_OnCtrlAltDel), conSwitchTrans);

            // ICA logged out
            icaLoggedOut.AddTransitionFn(Events.Instance.PowerDown, new StateTransitionHandler(IcaLoggedOut_OnPowerDown), conLoggedOut);
            // IcaLoggedOut returns to ConLoggedOut on PowerDown, IcaDisconnect, CtrlAltDel and
            // IcaCancel; only Logon leads on to an ICA logged-in state, and ServiceStop and
            // VistaSwitchComplete end the machine.
            icaLoggedOut.AddTransitionFn(Events.Instance.ServiceStop, new StateTransitionHandler(IcaLoggedOut_OnServiceStop), finalState);
            icaLoggedOut.AddTransitionFn(Events.Instance.IcaDisconnect, new StateTransitionHandler(IcaLoggedOut_OnIcaDisconnect), conLoggedOut);
            // Every Logon transition of IcaLoggedOut, IcaLoggedIn, IcaLocked and IcaReconLocked
            // lists IcaLoggedIn followed by ConLocked.
            icaLoggedOut.AddTransitionFn(Events.Instance.Logon, new StateTransitionHandler(IcaLoggedOut_OnLogon), icaLoggedIn, conLocked);
            icaLoggedOut.AddTransitionFn(Events.Instance.CtrlAltDel, new StateTransitionHandler(IcaLoggedOut_OnCtrlAltDel), conLoggedOut);
            icaLoggedOut.AddTransitionFn(Events.Instance.IcaCancel, new StateTransitionHandler(IcaLoggedOut_OnIcaCancel), conLoggedOut);
            icaLoggedOut.AddTransitionFn(Events.Instance.VistaPreLogon, new StateTransitionHandler(IcaLoggedOut_OnVistaPreLogon), icaLoggedOut);
            icaLoggedOut.AddTransitionFn(Events.Instance.VistaSwitchComplete, new StateTransitionHandler(IcaLoggedOut_OnVistaSwitchComplete), finalState);

            // ICA logged in
            icaLoggedIn.AddTransitionFn(Events.Instance.PowerDown, new StateTransitionHandler(IcaLoggedIn_OnPowerDown), conLocked);
            // From IcaLoggedIn, PowerDown, IcaDisconnect, CtrlAltDel and IcaCancel all drop back
            // to ConLocked, leaving the session locked on the console; IcaShellFailure goes to
            // ConLoggedIn instead.
            icaLoggedIn.AddTransitionFn(Events.Instance.ServiceStop, new StateTransitionHandler(IcaLoggedIn_OnServiceStop), finalState);
            icaLoggedIn.AddTransitionFn(Events.Instance.Logoff, new StateTransitionHandler(IcaLoggedIn_OnLogoff), finalState);
            icaLoggedIn.AddTransitionFn(Events.Instance.Lock, new StateTransitionHandler(IcaLoggedIn_OnLock), icaLocked);
            icaLoggedIn.AddTransitionFn(Events.Instance.IcaDisconnect, new StateTransitionHandler(IcaLoggedIn_OnIcaDisconnect), conLocked);
            icaLoggedIn.AddTransitionFn(Events.Instance.SwitchRdp, new StateTransitionHandler(IcaLoggedIn_OnSwitchRdp), rdpSwitchTrans);
            icaLoggedIn.AddTransitionFn(Events.Instance.CtrlAltDel, new StateTransitionHandler(IcaLoggedIn_OnCtrlAltDel), conLocked);
            icaLoggedIn.AddTransitionFn(Events.Instance.IcaShellFailure, new StateTransitionHandler(IcaLoggedIn_OnIcaShellFailure), conLoggedIn);
            icaLoggedIn.AddTransitionFn(Events.Instance.IcaCancel, new StateTransitionHandler(IcaLoggedIn_OnIcaCancel), conLocked);
            icaLoggedIn.AddTransitionFn(Events.Instance.Logon, new StateTransitionHandler(IcaLoggedIn_OnLogon), icaLoggedIn, conLocked);
            icaLoggedIn.AddTransitionFn(Events.Instance.LogoffUserCmd, new StateTransitionHandler(IcaLoggedIn_OnLogoffUserCmd), icaLoggedIn);

            // ICA locked
            icaLocked.AddTransitionFn(Events.Instance.PowerDown, new StateTransitionHandler(IcaLocked_OnPowerDown), conLocked);
            // IcaLocked mirrors IcaLoggedIn except that Unlock keeps the state, IcaShellFailure
            // goes to ConLocked rather than ConLoggedIn, and there is no Lock transition.
            icaLocked.AddTransitionFn(Events.Instance.ServiceStop, new StateTransitionHandler(IcaLocked_OnServiceStop), finalState);
            icaLocked.AddTransitionFn(Events.Instance.Unlock, new StateTransitionHandler(IcaLocked_OnUnlock), icaLocked);
            icaLocked.AddTransitionFn(Events.Instance.IcaDisconnect, new StateTransitionHandler(IcaLocked_OnIcaDisconnect), conLocked);
            icaLocked.AddTransitionFn(Events.Instance.SwitchRdp, new StateTransitionHandler(IcaLocked_OnSwitchRdp), rdpSwitchTrans);
            icaLocked.AddTransitionFn(Events.Instance.CtrlAltDel, new StateTransitionHandler(IcaLocked_OnCtrlAltDel), conLocked);
            icaLocked.AddTransitionFn(Events.Instance.IcaShellFailure, new StateTransitionHandler(IcaLocked_OnIcaShellFailure), conLocked);
            icaLocked.AddTransitionFn(Events.Instance.IcaCancel, new StateTransitionHandler(IcaLocked_OnIcaCancel), conLocked);
            icaLocked.AddTransitionFn(Events.Instance.Logoff, new StateTransitionHandler(IcaLocked_OnLogoff), finalState);
            icaLocked.AddTransitionFn(Events.Instance.Logon, new StateTransitionHandler(IcaLocked_OnLogon), icaLoggedIn, conLocked);
            icaLocked.AddTransitionFn(Events.Instance.LogoffUserCmd, new StateTransitionHandler(IcaLocked_OnLogoffUserCmd), icaLocked);

            // ICA reconnected while the console is locked
            icaReconLocked.AddTransitionFn(Events.Instance.PowerDown, new StateTransitionHandler(IcaLocked_OnPowerDown), conLocked);
            // IcaReconLocked reuses every IcaLocked handler except Logon, which goes to
            // IcaReconLocked_OnLogon; Unlock and LogoffUserCmd keep the machine in IcaReconLocked.
            icaReconLocked.AddTransitionFn(Events.Instance.ServiceStop, new StateTransitionHandler(IcaLocked_OnServiceStop), finalState);
            icaReconLocked.AddTransitionFn(Events.Instance.Unlock, new StateTransitionHandler(IcaLocked_OnUnlock), icaReconLocked);
            icaReconLocked.AddTransitionFn(Events.Instance.IcaDisconnect, new StateTransitionHandler(IcaLocked_OnIcaDisconnect), conLocked);
            icaReconLocked.AddTransitionFn(Events.Instance.SwitchRdp, new StateTransitionHandler(IcaLocked_OnSwitchRdp), rdpSwitchTrans);
            icaReconLocked.AddTransitionFn(Events.Instance.CtrlAltDel, new StateTransitionHandler(IcaLocked_OnCtrlAltDel), conLocked);
            icaReconLocked.AddTransitionFn(Events.Instance.IcaShellFailure, new StateTransitionHandler(IcaLocked_OnIcaShellFailure), conLocked);
            icaReconLocked.AddTransitionFn(Events.Instance.IcaCancel, new StateTransitionHandler(IcaLocked_OnIcaCancel), conLocked);
            icaReconLocked.AddTransitionFn(Events.Instance.Logoff, new StateTransitionHandler(IcaLocked_OnLogoff), finalState);
            icaReconLocked.AddTransitionFn(Events.Instance.Logon, new StateTransitionHandler(IcaReconLocked_OnLogon), icaLoggedIn, conLocked);
            icaReconLocked.AddTransitionFn(Events.Instance.LogoffUserCmd, new StateTransitionHandler(IcaLocked_OnLogoffUserCmd), icaReconLocked);

            // ICA switch transition
            icaSwitchTrans.AddTransitionFn(Events.Instance.WinstationConnect, new StateTransitionHandler(IcaSwitchTransition_OnWinstationConnect), icaLoggedIn, conLocked);
            // Logon keeps IcaSwitchTrans, so only WinstationConnect moves it on to IcaLoggedIn;
            // IcaDisconnect reuses the IcaLoggedIn handler and falls back to ConLocked.
            icaSwitchTrans.AddTransitionFn(Events.Instance.Logon, new StateTransitionHandler(IcaSwitchTransition_OnLogon), icaSwitchTrans, conLocked);
            icaSwitchTrans.AddTransitionFn(Events.Instance.CtrlAltDel, new StateTransitionHandler(NonIca_OnCtrlAltDel), icaSwitchTrans);
            icaSwitchTrans.AddTransitionFn(Events.Instance.IcaDisconnect, new StateTransitionHandler(IcaLoggedIn_OnIcaDisconnect), conLocked);

            // RDP logged in
            rdpLoggedIn.AddTransitionFn(Events.Instance.PowerDown, new StateTransitionHandler(RdpLoggedIn_OnPowerDown), rdpDisc);
            // PowerDown and RdpDisconnect both take a logged-in RDP session to RdpDisc.
            rdpLoggedIn.AddTransitionFn(Events.Instance.ServiceStop, new StateTransitionHandler(RdpLoggedIn_OnServiceStop), finalState);
            rdpLoggedIn.AddTransitionFn(Events.Instance.Lock, new StateTransitionHandler(RdpLoggedIn_OnLock), rdpLocked);
            rdpLoggedIn.AddTransitionFn(Events.Instance.Logoff, new StateTransitionHandler(RdpLoggedIn_OnLogoff), finalState);
            rdpLoggedIn.AddTransitionFn(Events.Instance.RdpDisconnect, new StateTransitionHandler(RdpLoggedIn_OnRdpDisconnect), rdpDisc);
            // SwitchIca, SwitchConsole and SwitchRdp are accepted alike from RdpLoggedIn,
            // RdpLocked and RdpDisc, and each leads to the matching switch-transition state; every
            // one of these handlers replies VistaSwitchComplete to the caller.
            rdpLoggedIn.AddTransitionFn(Events.Instance.SwitchIca, new StateTransitionHandler(RdpLoggedIn_OnSwitchIca), icaSwitchTrans);
            rdpLoggedIn.AddTransitionFn(Events.Instance.SwitchConsole, new StateTransitionHandler(RdpLoggedIn_OnSwitchConsole), conSwitchTrans);
            rdpLoggedIn.AddTransitionFn(Events.Instance.SwitchRdp, new StateTransitionHandler(RdpLoggedIn_OnSwitchRdp), rdpSwitchTrans);
            rdpLoggedIn.AddTransitionFn(Events.Instance.LogoffUserCmd, new StateTransitionHandler(RdpLoggedIn_OnLogoffUserCmd), rdpLoggedIn);
            // LogoffUserCmd, DisconnectUserCmd, Logon and UpdateWdSessionId are all handled
            // without leaving RdpLoggedIn.
            rdpLoggedIn.AddTransitionFn(Events.Instance.DisconnectUserCmd, new StateTransitionHandler(RdpLoggedIn_OnDisconnectUserCmd), rdpLoggedIn);
            rdpLoggedIn.AddTransitionFn(Events.Instance.Logon, new StateTransitionHandler(RdpLoggedIn_OnLogon), rdpLoggedIn);
            rdpLoggedIn.AddTransitionFn(Events.Instance.UpdateWdSessionId, new StateTransitionHandler(RdpLoggedIn_OnUpdateWdSessionId), rdpLoggedIn);

            // RDP locked
            rdpLocked.AddTransitionFn(Events.Instance.PowerDown, new StateTransitionHandler(RdpLocked_OnPowerDown), rdpDisc);
            // RdpLocked has the same transitions as RdpLoggedIn, except that Unlock takes the
            // place of Lock and there is no Logon transition.
            rdpLocked.AddTransitionFn(Events.Instance.ServiceStop, new StateTransitionHandler(RdpLocked_OnServiceStop), finalState);
            rdpLocked.AddTransitionFn(Events.Instance.Unlock, new StateTransitionHandler(RdpLocked_OnUnlock), rdpLoggedIn);
            rdpLocked.AddTransitionFn(Events.Instance.Logoff, new StateTransitionHandler(RdpLocked_OnLogoff), finalState);
            rdpLocked.AddTransitionFn(Events.Instance.RdpDisconnect, new StateTransitionHandler(RdpLocked_OnRdpDisconnect), rdpDisc);
            rdpLocked.AddTransitionFn(Events.Instance.SwitchIca, new StateTransitionHandler(RdpLocked_OnSwitchIca), icaSwitchTrans);
            rdpLocked.AddTransitionFn(Events.Instance.SwitchConsole, new StateTransitionHandler(RdpLocked_OnSwitchConsole), conSwitchTrans);
            rdpLocked.AddTransitionFn(Events.Instance.SwitchRdp, new StateTransitionHandler(RdpLocked_OnSwitchRdp), rdpSwitchTrans);
            rdpLocked.AddTransitionFn(Events.Instance.LogoffUserCmd, new StateTransitionHandler(RdpLocked_OnLogoffUserCmd), rdpLocked);
            rdpLocked.AddTransitionFn(Events.Instance.DisconnectUserCmd, new StateTransitionHandler(RdpLocked_OnDisconnectUserCmd), rdpLocked);
            rdpLocked.AddTransitionFn(Events.Instance.UpdateWdSessionId, new StateTransitionHandler(RdpLocked_OnUpdateWdSessionId), rdpLocked);

            // RDP disconnected
            rdpDisc.AddTransitionFn(Events.Instance.PowerDown, new StateTransitionHandler(RdpDisconnected_OnPowerDown), rdpDisc);
            // In RdpDisc, Logon is the only event that returns to RdpLoggedIn; PowerDown,
            // LogoffUserCmd and UpdateWdSessionId keep the state.
            rdpDisc.AddTransitionFn(Events.Instance.ServiceStop, new StateTransitionHandler(RdpDisconnected_OnServiceStop), finalState);
            rdpDisc.AddTransitionFn(Events.Instance.Logoff, new StateTransitionHandler(RdpDisconnected_OnLogoff), finalState);
            rdpDisc.AddTransitionFn(Events.Instance.SwitchIca, new StateTransitionHandler(RdpDisconnected_OnSwitchIca), icaSwitchTrans);
            rdpDisc.AddTransitionFn(Events.Instance.SwitchConsole, new StateTransitionHandler(RdpDisconnected_OnSwitchConsole), conSwitchTrans);
            rdpDisc.AddTransitionFn(Events.Instance.SwitchRdp, new StateTransitionHandler(RdpDisconnected_OnSwitchRdp), rdpSwitchTrans);
            rdpDisc.AddTransitionFn(Events.Instance.LogoffUserCmd, new StateTransitionHandler(RdpDisconnected_OnLogoffUserCmd), rdpDisc);
            rdpDisc.AddTransitionFn(Events.Instance.UpdateWdSessionId, new StateTransitionHandler(RdpDisconnected_OnUpdateWdSessionId), rdpDisc);
            rdpDisc.AddTransitionFn(Events.Instance.Logon, new StateTransitionHandler(RdpDisconnected_OnLogon), rdpLoggedIn);

            // RDP logged out
            rdpLoggedOut.AddTransitionFn(Events.Instance.PowerDown, new StateTransitionHandler(RdpLoggedOut_OnPowerDown), finalState);
            // Apart from Logon, which goes to RdpLoggedIn, and VistaPreLogon, which stays, every
            // RdpLoggedOut event ends the machine. No transition leads into RdpLoggedOut from
            // another state, so BuildFsm is the only place the monitor is started.
            rdpLoggedOut.AddTransitionFn(Events.Instance.ServiceStop, new StateTransitionHandler(RdpLoggedOut_OnServiceStop), finalState);
            rdpLoggedOut.AddTransitionFn(Events.Instance.Logon, new StateTransitionHandler(RdpLoggedOut_OnLogon), rdpLoggedIn);
            rdpLoggedOut.AddTransitionFn(Events.Instance.RdpDisconnect, new StateTransitionHandler(RdpLoggedOut_OnRdpDisconnect), finalState);
            rdpLoggedOut.AddTransitionFn(Events.Instance.VistaPreLogon, new StateTransitionHandler(RdpLoggedOut_OnVistaPreLogon), rdpLoggedOut);
            rdpLoggedOut.AddTransitionFn(Events.Instance.VistaSwitchComplete, new StateTransitionHandler(RdpLoggedOut_OnVistaSwitchComplete), finalState);
            rdpLoggedOut.AddTransitionFn(Events.Instance.Logoff, new StateTransitionHandler(RdpLoggedOut_OnLogoff), finalState);
            // MonitorWinlogonTermination reports to SessionManager.RdpWinlogonTerminatedEvent when
            // GINA stops running; this transition, registered only on RdpLoggedOut, takes the
            // machine to Final.
            rdpLoggedOut.AddTransitionFn(Events.Instance.RdpWinlogonTerminated, new StateTransitionHandler(RdpLoggedOut_OnRdpWinlogonTerminated), finalState);

            // RDP switch transition
            rdpSwitchTrans.AddTransitionFn(Events.Instance.WinstationConnect, new StateTransitionHandler(RdpSwitchTransition_OnWinstationConnect), rdpLoggedIn, rdpLoggedIn);
            // Logon keeps RdpSwitchTrans. WinstationConnect and LastChanceSwitchRdp move to
            // RdpLoggedIn and RdpDisconnect moves to RdpDisc, and the handlers for all three
            // always report success.
            rdpSwitchTrans.AddTransitionFn(Events.Instance.Logon, new StateTransitionHandler(RdpSwitchTransition_OnLogon), rdpSwitchTrans, rdpLoggedIn);
            rdpSwitchTrans.AddTransitionFn(Events.Instance.RdpDisconnect, new StateTransitionHandler(RdpSwitchTransition_OnRdpDisconnected), rdpDisc, rdpDisc);
            rdpSwitchTrans.AddTransitionFn(Events.Instance.LastChanceSwitchRdp, new StateTransitionHandler(RdpSwitchTransition_OnLastChanceSwitchRdp), rdpLoggedIn, rdpLoggedIn);
            rdpSwitchTrans.AddTransitionFn(Events.Instance.UpdateWdSessionId, new StateTransitionHandler(RdpSwitchTransition_OnUpdateWdSessionId), rdpSwitchTrans);

            // Initialize the service in the current session
            m_ginaServer = new GinaServer(sessionId);
            m_displayManager = new DisplayManager(sessionId);
            FsmState fsmInitState = null;
            GinaServer.ReplyGinaStates ginaFsmStates = GinaServer.ReplyGinaStates.Unknown;
            // The query is tagged with a fresh sequence id from BizLogic. The reply is a flags
            // value in which the Disconnect bit can accompany a logon state, so that bit is tested
            // and stripped before the switch below.
            ginaFsmStates = m_ginaServer.SendQueryStateMessage(Single<BizLogic>.instance.GetSequenceId());
            bool fGinaRDPDisc = false;
            if((ginaFsmStates & GinaServer.ReplyGinaStates.Disconnect) == GinaServer.ReplyGinaStates.Disconnect)
            {
                fGinaRDPDisc = true;
                // Remove the disconnected state bit
                ginaFsmStates &= ~GinaServer.ReplyGinaStates.Disconnect;
            }

            // Worked cases: LoggedIn with Disconnect gives RdpDisc whatever m_bRdpConnection is;
            // Locked alone gives RdpLocked on RDP and ConLocked otherwise; LoggedOut with
            // Disconnect ignores the stripped bit and gives RdpLoggedOut or ConLoggedOut; any
            // value matching none of the three cases takes the default logged-out choice. No ICA
            // state is ever chosen as the start.
            switch(ginaFsmStates)
            {
                case GinaServer.ReplyGinaStates.LoggedIn:
                    if(!fGinaRDPDisc)
                    {
                        fsmInitState = m_bRdpConnection ? rdpLoggedIn : conLoggedIn;
                    }
                    else
                    {
                        fsmInitState = rdpDisc;
                    }
                    break;
                case GinaServer.ReplyGinaStates.LoggedOut:
                    fsmInitState = m_bRdpConnection ? rdpLoggedOut : conLoggedOut;
                    break;
                case GinaServer.ReplyGinaStates.Locked:
                    if(!fGinaRDPDisc)
                    {
                        fsmInitState = m_bRdpConnection ? rdpLocked : conLocked;
                    }
                    else
                    {
                        fsmInitState = rdpDisc;
                    }
                    break;
                default:
                    functionTrace.Log("Gina returned error.  Set initial to console logged out or Rdp logged out.");
                    fsmInitState = m_bRdpConnection ? rdpLoggedOut : conLoggedOut;
                    break;
            }

            // Every branch of the switch assigns one of the states created above, so fsmInitState
            // is not null here.
            functionTrace.Log("VistaMainFsm:Initial state = " + fsmInitState.ToString());

            // Construct the FSM
            m_fsm = new Fsm("VistaMainFsm", sessionId, fsmInitState);
            m_fsm.AddState(conLoggedOut);
            m_fsm.AddState(conLoggedIn);
            m_fsm.AddState(conLocked);
            m_fsm.AddState(icaLoggedOut);
            m_fsm.AddState(icaLoggedIn);
            m_fsm.AddState(icaLocked);
            m_fsm.AddState(icaReconLocked);
            m_fsm.AddState(rdpLoggedOut);
            m_fsm.AddState(rdpLoggedIn);
            m_fsm.AddState(rdpLocked);
            m_fsm.AddState(rdpDisc);
            m_fsm.AddState(conSwitchTrans);
            m_fsm.AddState(icaSwitchTrans);
            m_fsm.AddState(rdpSwitchTrans);
            m_fsm.AddState(finalState);

            // Initialize runs after the Fsm exists. A false result skips DisplayManager.Initialize
            // and leaves Initialized false, but the FSM is still built and is still available
            // through the Fsm property.
            m_ginaInitResult = m_ginaServer.Initialize();
            if (m_ginaInitResult)
            {
                m_ginaInitResult = m_displayManager.Initialize();
            }

            // Start monitoring the winlogon termination when we are in RdpLoggedOut state.
            if (fsmInitState.Equals(rdpLoggedOut))
            {
                // Only an RDP session that starts logged out gets the monitor. The flag is cleared
                // and the event reset before the work item is queued, so a Shutdown or state leave
                // that follows immediately waits for the monitor instead of returning on the
                // initial signal.
                m_stopMonitor = false;
                m_monitorStopEvent.Reset();
                // The monitor runs on the CtxThreadPool singleton's thread, not on the thread that
                // drives the FSM.
                Single<CtxThreadPool>.instance.QueueUserWorkItem(new System.Threading.WaitCallback(MonitorWinlogonTermination));
            }

            functionTrace.Exit();
        }

        /// <summary>
        /// Fsm property
        /// </summary>
        public Fsm Fsm
        {
            get { return m_fsm; }
        }

        /// <summary>
        /// Initialized flag
        /// </summary>
        public bool Initialized
        {
            // Combined result of GinaServer.Initialize and DisplayManager.Initialize from
            // BuildFsm; false until BuildFsm has run.
            get { return m_ginaInitResult; }
        }

        /// <summary>
        /// Shutdown the fsm
        /// </summary>
        /// <returns></returns>
        public bool Shutdown()
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            bool result = false;

            // The monitor is stopped first, with a wait of up to 700 ms for it to signal; when no
            // monitor is running the event is already set and the wait returns at once. The
            // monitor polls every 500 ms, so the wait usually covers one poll; the WaitOne result
            // is ignored, so shutdown continues even on timeout.
            m_stopMonitor = true;
            m_monitorStopEvent.WaitOne(700, false);

            // The null checks turn repeated calls into no-ops for both components, for example an
            // explicit Shutdown followed later by the Final state's entry handler.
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
            // The result is true on every path, whether or not the monitor stopped within the
            // wait.
            result = true;

            functionTrace.Exit();
            return result;
        }

        /// <summary>
        /// Getters for display manager
        /// </summary>
        public DisplayManager DisplayManager
        {
            get { return m_displayManager; }
        }

        /// <summary>
        /// Getters for GINA
        /// </summary>
        public GinaServer GinaServer
        {
            // Returns null before BuildFsm and after Shutdown; the switch-transition handlers in
            // this class use m_ginaServer directly.
            get { return m_ginaServer; }
        }

        /// <summary>
        /// Get associated session
        /// </summary>
        public int SessionId
        {
            // Reads m_fsm, so BuildFsm must have run first; the FSM's session id is cast to int.
            get { return (int)m_fsm.SessionId; }
        }

        #region State Transitions 

        /// <summary>
        /// Every handler below has the StateTransitionHandler signature and reports its outcome
        /// through arg.TransitionResult. Most forward to the BizLogic singleton with this object as
        /// owner, so whatever result BizLogic leaves on arg is what the FSM sees.
        /// </summary>
        private void ConsoleLoggedOut_OnIcaConnect(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.ConsoleLoggedOut_OnIcaConnect(this, arg);
            // This must be a remote connection because in the Console loggedout state, the only
            // way the ICA session can be connected is to have it connected to the remote client,
            // otherwise, Gina becomes the default window station.  Gina ICAAPI supports remote
            // logon once the client credentials are encrypted.

            if(arg.TransitionResult)
            {
                // UpdateWdSessionId is raised asynchronously and only after BizLogic reported
                // success, so a rejected ICA connection does not trigger it.
                Single<SessionManager>.instance.AsyncRaiseEvent(Events.Instance.UpdateWdSessionId);
            }
        }

        private void ConsoleLoggedOut_OnPowerDown(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.ConsoleLoggedOut_OnPowerDown(this, arg);
        }

        private void ConsoleLoggedOut_OnServiceStop(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.ConsoleLoggedOut_OnServiceStop(this, arg);
        }

        private void ConsoleLoggedOut_OnLogon(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.ConsoleLoggedOut_OnLogon(this, arg);
        }

        private void ConsoleLoggedOut_OnVistaPreLogon(object sender, FsmTransitionArg arg)
        {
            // Instead of delegating, this handler starts a switch: it names its own session as the
            // caller, so the SwitchConsole handler that receives the request can reply with
            // VistaSwitchComplete, which moves ConLoggedOut to Final. The result is set true
            // without waiting, because the event is only queued.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Perform a fast user switch in the main service to get back to console session.
            FsmSwitchProtocolArg switchArg = new FsmSwitchProtocolArg();
            switchArg.CallerSessionId = (uint)SessionId;
            Single<SessionManager>.instance.AsyncRaiseEvent(Events.Instance.SwitchConsole, switchArg);
            arg.TransitionResult = true;

            functionTrace.Exit();
        }

        private void ConsoleLoggedOut_OnVistaSwitchComplete(object sender, FsmTransitionArg arg)
        {
            // Accepting the reply to the earlier SwitchConsole request lets the transition
            // registered for this event carry the machine to Final.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            arg.TransitionResult = true;
            functionTrace.Exit();
        }

        private void ConsoleLoggedOut_OnWinstationConnect(object sender, FsmTransitionArg arg)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // LastChanceSwitchRdp is raised without a session id; ConLoggedOut itself stays put
            // and reports success.
            Single<SessionManager>.instance.AsyncRaiseEvent(Events.Instance.LastChanceSwitchRdp);
            arg.TransitionResult = true;
            functionTrace.Exit();
        }

        private void ConsoleLoggedIn_OnLogoff(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.ConsoleLoggedIn_OnLogoff(this, arg);
        }

        private void ConsoleLoggedIn_OnPowerDown(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.ConsoleLoggedIn_OnPowerDown(this, arg);
        }

        private void ConsoleLoggedIn_OnServiceStop(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.ConsoleLoggedIn_OnServiceStop(this, arg);
        }

        private void ConsoleLoggedIn_OnLock(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.ConsoleLoggedIn_OnLock(this, arg);
        }

        private void ConsoleLoggedIn_OnIcaConnect(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.ConsoleLoggedIn_OnIcaConnect(this, arg);
            if(arg.TransitionResult)
            {
                Single<SessionManager>.instance.AsyncRaiseEvent(Events.Instance.UpdateWdSessionId);
            }
        }

        private void ConsoleLoggedIn_OnSwitchRdp(object sender, FsmTransitionArg arg)
        {
            // cannot set ICA default input desktop while logged in.
            // just switch to vista
            Single<BizLogic>.instance.ConsoleLoggedIn_OnSwitchRdp(this, arg);
            // The cast requires SwitchRdp to be raised with an FsmSwitchProtocolArg, as
            // RdpLoggedOut_OnVistaPreLogon does; any other argument type throws here.
            FsmSwitchProtocolArg switchArg = (FsmSwitchProtocolArg)arg;
            // VistaSwitchComplete is sent back to the requesting session whatever TransitionResult
            // BizLogic set.
            Single<SessionManager>.instance.AsyncRaiseEvent(switchArg.CallerSessionId, Events.Instance.VistaSwitchComplete, true);
        }

        private void ConsoleLoggedIn_OnLogon(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.ConsoleLoggedIn_OnLogon(this, arg);
        }

        private void ConsoleLoggedIn_OnLogoffUserCmd(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.ConsoleLoggedIn_OnLogoffUserCmd(this, arg);
        }

        private void ConsoleLoggedIn_OnUnlock(object sender, FsmTransitionArg arg)
        {
            // Uses the same BizLogic method as ConsoleLock_OnUnlock, while the transition
            // registered for it keeps ConLoggedIn.
            Single<BizLogic>.instance.ConsoleLock_OnUnlock(this, arg);
        }

        private void ConsoleLock_OnUnlock(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.ConsoleLock_OnUnlock(this, arg);
        }

        private void ConsoleLock_OnPowerDown(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.ConsoleLock_OnPowerDown(this, arg);
        }

        private void ConsoleLock_OnServiceStop(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.ConsoleLock_OnServiceStop(this, arg);
        }

        private void ConsoleLock_OnLogoff(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.ConsoleLock_OnLogoff(this, arg);
        }

        private void ConsoleLock_OnIcaConnect(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.ConsoleLock_OnIcaConnect(this, arg);
            // Raised under the same success rule as for a logged-in console, since this path also
            // leads to IcaReconLocked.
            if(arg.TransitionResult)
            {
                Single<SessionManager>.instance.AsyncRaiseEvent(Events.Instance.UpdateWdSessionId);
            }
        }

        private void ConsoleLock_OnSwitchRdp(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.ConsoleLock_OnSwitchRdp(this, arg);
            FsmSwitchProtocolArg switchArg = (FsmSwitchProtocolArg)arg;
            Single<SessionManager>.instance.AsyncRaiseEvent(switchArg.CallerSessionId, Events.Instance.VistaSwitchComplete, true);
        }

        private void ConsoleLock_OnLogoffUserCmd(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.ConsoleLock_OnLogoffUserCmd(this, arg);
        }

        private void ConsoleLock_OnLogon(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.ConsoleLock_OnLogon(this, arg);
        }

        private void ConsoleSwitchTransition_OnWinstationConnect(object sender, FsmTransitionArg arg)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // New winstation created.  It doesn't matter what mode SAS message is being sent.
            m_ginaServer.SendServiceDetectedLogonMessage(Single<BizLogic>.instance.CurrentSequenceId);
            // Succeeds unconditionally. The logon message carries BizLogic's current sequence id,
            // unlike the ICA switch, which uses LoginInitiatedSequenceId.
            arg.TransitionResult = true;
            functionTrace.Exit();
        }

        private void ConsoleSwitchTransition_OnLogon(object sender, FsmTransitionArg arg)
        {
            // A Logon during a console switch reuses the logged-in console logic; the transition
            // registered for it keeps ConSwitchTrans.
            Single<BizLogic>.instance.ConsoleLoggedIn_OnLogon(this, arg);
        }

        private void IcaLoggedOut_OnIcaDisconnect(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLoggedOut_OnIcaDisconnect(this, arg);
        }

        private void IcaLoggedOut_OnPowerDown(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLoggedOut_OnPowerDown(this, arg);
        }

        private void IcaLoggedOut_OnServiceStop(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLoggedOut_OnServiceStop(this, arg);
        }

        private void IcaLoggedOut_OnLogon(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLoggedOut_OnLogon(this, arg);
        }

        private void IcaLoggedOut_OnCtrlAltDel(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLoggedOut_OnCtrlAltDel(this, arg);
        }

        private void IcaLoggedOut_OnIcaCancel(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLoggedOut_OnIcaCancel(this, arg);
        }

        private void IcaLoggedOut_OnVistaPreLogon(object sender, FsmTransitionArg arg)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Perform a fast user switch in the main service to get back to ICA session.
            FsmSwitchProtocolArg switchArg = new FsmSwitchProtocolArg();
            // Same pattern as ConsoleLoggedOut_OnVistaPreLogon, but SwitchIca is raised, so the
            // VistaSwitchComplete reply moves IcaLoggedOut to Final.
            switchArg.CallerSessionId = (uint)SessionId;
            Single<SessionManager>.instance.AsyncRaiseEvent(Events.Instance.SwitchIca, switchArg);
            arg.TransitionResult = true;

            functionTrace.Exit();
        }

        private void IcaLoggedOut_OnVistaSwitchComplete(object sender, FsmTransitionArg arg)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Always accepts; the transition registered for this event leads to Final.
            arg.TransitionResult = true;
            functionTrace.Exit();
        }

        private void IcaLoggedIn_OnLogoff(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLoggedIn_OnLogoff(this, arg);
        }

        private void IcaLoggedIn_OnPowerDown(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLoggedIn_OnPowerDown(this, arg);
        }

        private void IcaLoggedIn_OnServiceStop(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLoggedIn_OnServiceStop(this, arg);
        }

        private void IcaLoggedIn_OnLock(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLoggedIn_OnLock(this, arg);
        }

        private void IcaLoggedIn_OnIcaDisconnect(object sender, FsmTransitionArg arg)
        {
            // Also registered for IcaDisconnect in IcaSwitchTrans, so a disconnect during an ICA
            // switch runs the same BizLogic logic.
            Single<BizLogic>.instance.IcaLoggedIn_OnIcaDisconnect(this, arg);
        }

        private void IcaLoggedIn_OnSwitchRdp(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLoggedIn_OnSwitchRdp(this, arg);
            FsmSwitchProtocolArg switchArg = (FsmSwitchProtocolArg)arg;
            Single<SessionManager>.instance.AsyncRaiseEvent(switchArg.CallerSessionId, Events.Instance.VistaSwitchComplete, true);
        }

        private void IcaLoggedIn_OnCtrlAltDel(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLoggedIn_OnCtrlAltDel(this, arg);
        }

        private void IcaLoggedIn_OnIcaShellFailure(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLoggedIn_OnIcaShellFailure(this, arg);
        }

        private void IcaLoggedIn_OnIcaCancel(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLoggedIn_OnIcaCancel(this, arg);
        }

        private void IcaLoggedIn_OnLogon(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLoggedIn_OnLogon(this, arg);
        }

        private void IcaLoggedIn_OnLogoffUserCmd(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLoggedIn_OnLogoffUserCmd(this, arg);
        }

        private void IcaLocked_OnUnlock(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLocked_OnUnlock(this, arg);
        }

        private void IcaLocked_OnPowerDown(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLocked_OnPowerDown(this, arg);
        }

        private void IcaLocked_OnServiceStop(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLocked_OnServiceStop(this, arg);
        }

        private void IcaLocked_OnIcaDisconnect(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLocked_OnIcaDisconnect(this, arg);
        }

        private void IcaLocked_OnSwitchRdp(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLocked_OnSwitchRdp(this, arg);
            FsmSwitchProtocolArg switchArg = (FsmSwitchProtocolArg)arg;
            Single<SessionManager>.instance.AsyncRaiseEvent(switchArg.CallerSessionId, Events.Instance.VistaSwitchComplete, true);
        }

        private void IcaLocked_OnCtrlAltDel(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLocked_OnCtrlAltDel(this, arg);
        }

        private void IcaLocked_OnIcaShellFailure(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLocked_OnIcaShellFailure(this, arg);
        }

        private void IcaLocked_OnIcaCancel(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLocked_OnIcaCancel(this, arg);
        }

        private void IcaLocked_OnLogoff(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLocked_OnLogoff(this, arg);
        }

        private void IcaLocked_OnLogon(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLocked_OnLogon(this, arg);
        }

        private void IcaLocked_OnLogoffUserCmd(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaLocked_OnLogoffUserCmd(this, arg);
        }

        private void IcaReconLocked_OnLogon(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.IcaReconLocked_OnLogon(this, arg);
        }

        private void IcaSwitchTransition_OnWinstationConnect(object sender, FsmTransitionArg arg)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // New winstation created.  It doesn't matter what mode SAS message is being sent.
            m_ginaServer.SendServiceDetectedLogonMessage(Single<BizLogic>.instance.LoginInitiatedSequenceId);
            // Unlike the console and RDP switch handlers, the result here comes from BizLogic
            // rather than being forced to true, and it is decided after the logon message has been
            // sent with LoginInitiatedSequenceId.
            Single<BizLogic>.instance.IcaSwitchTransition_OnWinstationConnect(this, arg);
            functionTrace.Exit();
        }

        private void IcaSwitchTransition_OnLogon(object sender, FsmTransitionArg arg)
        {
            // An ICA Logon during a switch reuses the IcaLoggedIn logic; the transition registered
            // for it keeps IcaSwitchTrans.
            Single<BizLogic>.instance.IcaLoggedIn_OnLogon(this, arg);
        }

        private void RdpLoggedIn_OnLock(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLoggedIn_OnLock(this, arg);
        }

        private void RdpLoggedIn_OnPowerDown(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLoggedIn_OnPowerDown(this, arg);
        }

        private void RdpLoggedIn_OnServiceStop(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLoggedIn_OnServiceStop(this, arg);
        }

        private void RdpLoggedIn_OnLogoff(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLoggedIn_OnLogoff(this, arg);
        }

        private void RdpLoggedIn_OnRdpDisconnect(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLoggedIn_OnRdpDisconnect(this, arg);
        }

        private void RdpLoggedIn_OnSwitchIca(object sender, FsmTransitionArg arg)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // The ICA display manager comes from SessionManager, not from m_displayManager. A
            // missing manager or a failed SwitchDisplayToLocal is only logged, and the switch
            // still goes on to BizLogic and the reply.
            DisplayManager dm = Single<SessionManager>.instance.GetIcaDisplayManager();
            if (dm == null)
            {
                functionTrace.Log("Temporary session's display manager is not found.");
            }
            else if (!dm.SwitchDisplayToLocal(false))
            {
                functionTrace.Log("SwitchDisplayToLocal failed.");
            }

            Single<BizLogic>.instance.RdpLoggedIn_OnSwitchIca(this, arg);

            FsmSwitchProtocolArg switchArg = (FsmSwitchProtocolArg)arg;
            // The reply to the caller is sent even when the display switch failed or no display
            // manager was found.
            Single<SessionManager>.instance.AsyncRaiseEvent(switchArg.CallerSessionId, Events.Instance.VistaSwitchComplete, true);
            functionTrace.Exit();
        }

        private void RdpLoggedIn_OnSwitchConsole(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLoggedIn_OnSwitchConsole(this, arg);

            FsmSwitchProtocolArg switchArg = (FsmSwitchProtocolArg)arg;
            Single<SessionManager>.instance.AsyncRaiseEvent(switchArg.CallerSessionId, Events.Instance.VistaSwitchComplete, true);
        }

        private void RdpLoggedIn_OnSwitchRdp(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLoggedIn_OnSwitchRdp(this, arg);

            FsmSwitchProtocolArg switchArg = (FsmSwitchProtocolArg)arg;
            Single<SessionManager>.instance.AsyncRaiseEvent(switchArg.CallerSessionId, Events.Instance.VistaSwitchComplete, true);
        }

        private void RdpLoggedIn_OnLogoffUserCmd(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLoggedIn_OnLogoffUserCmd(this, arg);
        }

        private void RdpLoggedIn_OnDisconnectUserCmd(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLoggedIn_OnDisconnectUserCmd(this, arg);
        }

        private void RdpLoggedIn_OnLogon(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLoggedIn_OnLogon(this, arg);
        }

        private void RdpLoggedIn_OnUpdateWdSessionId(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLoggedIn_OnUpdateWdSessionId(this, arg);
        }

        private void RdpLocked_OnUnlock(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLocked_OnUnlock(this, arg);
        }

        private void RdpLocked_OnPowerDown(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLocked_OnPowerDown(this, arg);
        }

        private void RdpLocked_OnServiceStop(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLocked_OnServiceStop(this, arg);
        }

        private void RdpLocked_OnLogoff(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLocked_OnLogoff(this, arg);
        }

        private void RdpLocked_OnRdpDisconnect(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLocked_OnRdpDisconnect(this, arg);
        }

        private void RdpLocked_OnSwitchIca(object sender, FsmTransitionArg arg)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Same display handling as RdpLoggedIn_OnSwitchIca: failures are logged and do not
            // block the switch.
            DisplayManager dm = Single<SessionManager>.instance.GetIcaDisplayManager();
            if (dm == null)
            {
                functionTrace.Log("Temporary session's display manager is not found.");
            }
            else if (!dm.SwitchDisplayToLocal(false))
            {
                functionTrace.Log("SwitchDisplayToLocal failed.");
            }

            Single<BizLogic>.instance.RdpLocked_OnSwitchIca(this, arg);

            FsmSwitchProtocolArg switchArg = (FsmSwitchProtocolArg)arg;
            Single<SessionManager>.instance.AsyncRaiseEvent(switchArg.CallerSessionId, Events.Instance.VistaSwitchComplete, true);
            functionTrace.Exit();
        }

        private void RdpLocked_OnSwitchConsole(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLocked_OnSwitchConsole(this, arg);

            FsmSwitchProtocolArg switchArg = (FsmSwitchProtocolArg)arg;
            Single<SessionManager>.instance.AsyncRaiseEvent(switchArg.CallerSessionId, Events.Instance.VistaSwitchComplete, true);
        }

        private void RdpLocked_OnSwitchRdp(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLocked_OnSwitchRdp(this, arg);

            FsmSwitchProtocolArg switchArg = (FsmSwitchProtocolArg)arg;
            Single<SessionManager>.instance.AsyncRaiseEvent(switchArg.CallerSessionId, Events.Instance.VistaSwitchComplete, true);
        }

        private void RdpLocked_OnLogoffUserCmd(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLocked_OnLogoffUserCmd(this, arg);
        }

        private void RdpLocked_OnDisconnectUserCmd(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLocked_OnDisconnectUserCmd(this, arg);
        }

        private void RdpLocked_OnUpdateWdSessionId(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLocked_OnUpdateWdSessionId(this, arg);
        }

        private void RdpDisconnected_OnSwitchRdp(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpDisconnected_OnSwitchRdp(this, arg);

            FsmSwitchProtocolArg switchArg = (FsmSwitchProtocolArg)arg;
            Single<SessionManager>.instance.AsyncRaiseEvent(switchArg.CallerSessionId, Events.Instance.VistaSwitchComplete, true);
        }

        private void RdpDisconnected_OnPowerDown(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpDisconnected_OnPowerDown(this, arg);
        }

        private void RdpDisconnected_OnServiceStop(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpDisconnected_OnServiceStop(this, arg);
        }

        private void RdpDisconnected_OnLogoff(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpDisconnected_OnLogoff(this, arg);
        }

        private void RdpDisconnected_OnSwitchIca(object sender, FsmTransitionArg arg)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Same display handling as the other two SwitchIca handlers; the state being
            // disconnected does not skip it.
            DisplayManager dm = Single<SessionManager>.instance.GetIcaDisplayManager();
            if (dm == null)
            {
                functionTrace.Log("Temporary session's display manager is not found.");
            } 
            else if (!dm.SwitchDisplayToLocal(false))
            {
                functionTrace.Log("SwitchDisplayToLocal failed.");
            }
            
            Single<BizLogic>.instance.RdpDisconnected_OnSwitchIca(this, arg);

            FsmSwitchProtocolArg switchArg = (FsmSwitchProtocolArg)arg;
            Single<SessionManager>.instance.AsyncRaiseEvent(switchArg.CallerSessionId, Events.Instance.VistaSwitchComplete, true);
            functionTrace.Exit();
        }

        private void RdpDisconnected_OnSwitchConsole(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpDisconnected_OnSwitchConsole(this, arg);

            FsmSwitchProtocolArg switchArg = (FsmSwitchProtocolArg)arg;
            Single<SessionManager>.instance.AsyncRaiseEvent(switchArg.CallerSessionId, Events.Instance.VistaSwitchComplete, true);
        }

        private void RdpDisconnected_OnLogoffUserCmd(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpDisconnected_OnLogoffUserCmd(this, arg);
        }

        private void RdpDisconnected_OnUpdateWdSessionId(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpDisconnected_OnUpdateWdSessionId(this, arg);
        }

        private void RdpDisconnected_OnLogon(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpDisconnected_OnLogon(this, arg);
        }

        private void RdpLoggedOut_OnPowerDown(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLoggedOut_OnPowerDown(this, arg);
        }

        private void RdpLoggedOut_OnServiceStop(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLoggedOut_OnServiceStop(this, arg);
        }

        private void RdpLoggedOut_OnLogon(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLoggedOut_OnLogon(this, arg);
        }

        private void RdpLoggedOut_OnRdpDisconnect(object sender, FsmTransitionArg arg)
        {
            Single<BizLogic>.instance.RdpLoggedOut_OnRdpDisconnect(this, arg);
        }

        private void RdpLoggedOut_OnVistaPreLogon(object sender, FsmTransitionArg arg)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // Perform a fast user switch in the main service to get back to RDP session.
            FsmSwitchProtocolArg switchArg = new FsmSwitchProtocolArg();
            switchArg.CallerSessionId = (uint)SessionId;
            Single<SessionManager>.instance.AsyncRaiseEvent(Events.Instance.SwitchRdp, switchArg);
            arg.TransitionResult = true;

            functionTrace.Exit();
        }

        private void RdpLoggedOut_OnVistaSwitchComplete(object sender, FsmTransitionArg arg)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            arg.TransitionResult = true;
            functionTrace.Exit();
        }

        private void RdpLoggedOut_OnLogoff(object sender, FsmTransitionArg arg)
        {
            // The result comes from BizLogic's RdpLoggedIn logoff logic. The registered target is
            // Final, and leaving RdpLoggedOut runs the leave handler, which stops the monitor.
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Cheat here to use RDP LoggedIn_OnLogoff because we don't know what mode Winlogon is in right now
            // but we still need to get out of this state to stop the monitor thread.  This is a
            // necessary evil: violate the state machine by skipping some action transitions.
            Single<BizLogic>.instance.RdpLoggedIn_OnLogoff(this, arg);
            functionTrace.Exit();
        }

        private void RdpLoggedOut_OnRdpWinlogonTerminated(object sender, FsmTransitionArg arg)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Always accepts, so the handler itself cannot refuse the move to Final after a
            // winlogon termination.
            arg.TransitionResult = true;
            functionTrace.Exit();
        }

        private void RdpLoggedOut_StateLeaveHandler(object sender, FsmState nextState)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            
            // Stop the monitor thread when leaving the RDP logged out state.
            m_stopMonitor = true;
            // Waits up to 700 ms. When the leave came from RdpWinlogonTerminated, the monitor has
            // already set the event, so this returns at once; on any other exit it blocks until
            // the monitor's next poll sees the flag or the wait times out.
            m_monitorStopEvent.WaitOne(700, false);
            
            functionTrace.Exit();
        }

        private void RdpSwitchTransition_OnWinstationConnect(object sender, FsmTransitionArg arg)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());

            // New winstation created in RDP, it doesn't matter what mode to sending the request
            m_ginaServer.SendServiceDetectedLogonMessage(Single<BizLogic>.instance.CurrentSequenceId);
            // Succeeds unconditionally and moves the machine to RdpLoggedIn.
            arg.TransitionResult = true;

            functionTrace.Exit();
        }

        private void RdpSwitchTransition_OnLogon(object sender, FsmTransitionArg arg)
        {
            // An RDP Logon during a switch reuses the RdpLoggedIn logic; the transition registered
            // for it keeps RdpSwitchTrans.
            Single<BizLogic>.instance.RdpLoggedIn_OnLogon(this, arg);
        }

        private void RdpSwitchTransition_OnRdpDisconnected(object sender, FsmTransitionArg arg)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Always accepted: a disconnect during the switch moves straight to RdpDisc without
            // calling BizLogic.
            arg.TransitionResult = true;
            functionTrace.Exit();
        }

        private void RdpSwitchTransition_OnLastChanceSwitchRdp(object sender, FsmTransitionArg arg)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Always accepted: LastChanceSwitchRdp, which ConsoleLoggedOut_OnWinstationConnect
            // raises, completes the switch to RdpLoggedIn without calling BizLogic.
            arg.TransitionResult = true;
            functionTrace.Exit();
        }

        private void RdpSwitchTransition_OnUpdateWdSessionId(object sender, FsmTransitionArg arg)
        {
            // RdpSwitchTrans is the only switch-transition state with an UpdateWdSessionId
            // transition, and that transition keeps the state.
            Single<BizLogic>.instance.RdpSwitchTransition_OnUpdateWdSessionId(this, arg);
        }

        private void NonIca_OnCtrlAltDel(object sender, FsmTransitionArg arg)
        {
            // Shared by the three console states and the console and ICA switch-transition states.
            Single<BizLogic>.instance.NonIca_OnCtrlAltDel(this, arg);
        }

        /// <summary>
        /// Runs on entry to Final from any state. Shutdown stops the monitor and releases the GINA
        /// server and display manager; m_fsm is untouched by Shutdown, so its session id is still
        /// available to pass to RemoveFsm.
        /// </summary>
        private void FinalStateEntryHandler(object sender, FsmState previousState)
        {
            // Shutdown the FSM
            Shutdown();
            // Remove from session manager
            Single<SessionManager>.instance.RemoveFsm(m_fsm.SessionId);
        }

        /// <summary>
        /// Polls winlogon's status while in the RDP logged out state.
        /// If winlogon terminates without a stop request, raise the winlogon terminated event
        /// so that the FSM goes into the final state.
        /// </summary>
        private void MonitorWinlogonTermination(object state)
        {
            FunctionTrace functionTrace = FunctionTrace.Enter(MethodInfo.GetCurrentMethod());
            // Polls every 500 ms until a stop is requested or GINA is no longer running; if
            // winlogon exits between two polls, the loop ends within about one sleep plus one
            // IsGinaRunning call.
            while (!m_stopMonitor && m_ginaServer.IsGinaRunning())
            {
                System.Threading.Thread.Sleep(500);
            }

            // The event is set before the stop flag is checked, so the leave handler that runs
            // after the termination report below finds it already signaled and does not wait.
            m_monitorStopEvent.Set();

            if(!m_stopMonitor)
            {
                // This only happens for winlogon termination, if the service stops, m_stopMonitor should have
                // been set when leaving the RdpLoggedOut state.
                Single<SessionManager>.instance.RdpWinlogonTerminatedEvent(m_fsm.SessionId, true);
            }
            functionTrace.Exit();
        }

        #endregion
    }
}
