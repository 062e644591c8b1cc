/*
 * Builds and runs the per-session state machine that tracks whether a session is logged out,
 * logged in, locked or disconnected on the Con, Ica or Rdp paths. BuildFsm creates sixteen states
 * and wires each event to a handler and a target state. It then asks the gina server for the
 * session's current state to choose the initial state, registers every state with a new Fsm, and
 * finally initializes the GinaServer and DisplayManager. Most handlers forward to the shared
 * Single<BizLogic> instance and pass this object as the IBizLogicOwner, so BizLogic reaches
 * GinaServer, DisplayManager and SessionId through the properties here. Entering Final calls
 * Shutdown, which releases both helpers. BuildFsm must run before Fsm, SessionId or the helper
 * properties are used.
 */
using System;
using System.Reflection;
using Obrotro.Utils.Diagnostics;

namespace Obrotro.Portica
{
    /// <summary>
    /// Holds one session's machine and its two helpers, and serves as the owner object that every
    /// forwarding handler passes to BizLogic.
    /// </summary>
    internal class XpMainFsm : IPorticaFsm, IBizLogicOwner
    {
        /// <summary>
        /// Stays null from construction until BuildFsm assigns it; the Fsm property returns it as
        /// is, and SessionId dereferences it, so SessionId throws NullReferenceException if read
        /// before BuildFsm.
        /// </summary>
        private Obrotro.Portica.FiniteStateMachine.Fsm m_fsm;

        /// <summary>
        /// Created in BuildFsm for the given session id and set to null by Shutdown. BizLogic reads
        /// it through the GinaServer property, and the Con, Ica and RdpLoggedIn switch-transition
        /// handlers send through it directly.
        /// </summary>
        private GinaServer m_ginaServer;
        /// <summary>
        /// Ends up true only when GinaServer.Initialize and then DisplayManager.Initialize both
        /// return true. If the gina initialization fails, the display manager is never initialized
        /// and this stays false.
        /// </summary>
        private bool m_ginaInitResult;

        /// <summary>
        /// Created in BuildFsm for the same session id as the gina server; Shutdown closes it and
        /// sets it to null.
        /// </summary>
        private DisplayManager m_displayManager;

        /// <summary>
        /// Set once by the constructor. It only chooses between an Rdp state and the matching Con
        /// state when the gina reply has no Disconnect flag; a disconnected reply always maps to an
        /// Rdp state.
        /// </summary>
        private bool m_bRdpConnection;

        /// <summary>
        /// Only stores the connection flag; no state, gina server or display manager exists until
        /// BuildFsm is called.
        /// </summary>
        public XpMainFsm(bool bRdpConnection)
        {
            m_fsm = null;
            m_bRdpConnection = bRdpConnection;
        }

        /// <summary>
        /// Order matters here: the gina server must exist before the state query, the query decides
        /// the initial state passed to the Fsm constructor, and the helpers are initialized only
        /// after all sixteen states are registered. The uint session id goes to GinaServer,
        /// DisplayManager and the Fsm.
        /// </summary>
        public void BuildFsm(uint sessionId)
        {
            // trace.Exit at the end pairs with this Enter; an exception thrown between them skips
            // Exit.
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            //First, create the states
            Obrotro.Portica.FiniteStateMachine.FsmState ConLoggedOutState = new Obrotro.Portica.FiniteStateMachine.FsmState("ConLoggedOut");
            // Con states form the base family; PowerDown, IcaDisconnect, IcaCancel and most Ica
            // failures fall back into one of these three.
            Obrotro.Portica.FiniteStateMachine.FsmState ConLoggedInState = new Obrotro.Portica.FiniteStateMachine.FsmState("ConLoggedIn");
            Obrotro.Portica.FiniteStateMachine.FsmState ConLockState = new Obrotro.Portica.FiniteStateMachine.FsmState("ConLocked");

            // IcaReconLocked is a second locked state. IcaConnect from ConLoggedIn or ConLocked
            // enters it, while Lock from IcaLoggedIn enters IcaLocked.
            Obrotro.Portica.FiniteStateMachine.FsmState IcaLoggedOutState = new Obrotro.Portica.FiniteStateMachine.FsmState("IcaLoggedOut");
            Obrotro.Portica.FiniteStateMachine.FsmState IcaLoggedInState = new Obrotro.Portica.FiniteStateMachine.FsmState("IcaLoggedIn");
            Obrotro.Portica.FiniteStateMachine.FsmState IcaLockState = new Obrotro.Portica.FiniteStateMachine.FsmState("IcaLocked");
            Obrotro.Portica.FiniteStateMachine.FsmState IcaReconLockState = new Obrotro.Portica.FiniteStateMachine.FsmState("IcaReconLocked");

            // RdpDisc exists only in the Rdp family; PowerDown and RdpDisconnect from RdpLoggedIn
            // or RdpLocked lead here, and WinstationConnect leads back to RdpLoggedIn.
            Obrotro.Portica.FiniteStateMachine.FsmState RdpLoggedInState = new Obrotro.Portica.FiniteStateMachine.FsmState("RdpLoggedIn");
            Obrotro.Portica.FiniteStateMachine.FsmState RdpLockState = new Obrotro.Portica.FiniteStateMachine.FsmState("RdpLocked");
            Obrotro.Portica.FiniteStateMachine.FsmState RdpDiscState = new Obrotro.Portica.FiniteStateMachine.FsmState("RdpDisc");
            Obrotro.Portica.FiniteStateMachine.FsmState RdpLoggedOutState = new Obrotro.Portica.FiniteStateMachine.FsmState("RdpLoggedOut");

            // The four switch-transition states are entered on SwitchConsole, SwitchIca or
            // SwitchRdp and are left on WinstationConnect or Logon. None of them registers
            // ServiceStop or PowerDown.
            Obrotro.Portica.FiniteStateMachine.FsmState ConSwitchTransitionState = new Obrotro.Portica.FiniteStateMachine.FsmState("ConSwitchTrans");
            Obrotro.Portica.FiniteStateMachine.FsmState IcaSwitchTransitionState = new Obrotro.Portica.FiniteStateMachine.FsmState("IcaSwitchTrans");
            // RdpLOSwitchTrans is entered on SwitchRdp from the three logged-out states
            // (ConLoggedOut, IcaLoggedOut, RdpLoggedOut). RdpLISwitchTrans is entered on SwitchRdp
            // from every logged-in, locked or disconnected state.
            Obrotro.Portica.FiniteStateMachine.FsmState RdpLoggedOutSwitchTransitionState = new Obrotro.Portica.FiniteStateMachine.FsmState("RdpLOSwitchTrans");
            Obrotro.Portica.FiniteStateMachine.FsmState RdpLoggedInSwitchTransitionState = new Obrotro.Portica.FiniteStateMachine.FsmState("RdpLISwitchTrans");

            // Final is the only state built with an entry handler; entering it from any state
            // calls FinalStateEntryHandler, which shuts the helpers down.
            Obrotro.Portica.FiniteStateMachine.FsmState FinalState = new Obrotro.Portica.FiniteStateMachine.FsmState(
                "Final", null, new Obrotro.Portica.FiniteStateMachine.StateEntryHandler(this.FinalStateEntryHandler));

            //
            // Build transitions
            //
            ConLoggedOutState.AddTransitionFn(Events.Instance.PowerDown, this.ConsoleLoggedOut_OnPowerDown, ConLoggedOutState);
            // Each of the eleven Con, Ica and Rdp states maps ServiceStop to Final, each through
            // its own family's handler.
            ConLoggedOutState.AddTransitionFn(Events.Instance.ServiceStop, this.ConsoleLoggedOut_OnServiceStop, FinalState);
            // This call passes two states, IcaLoggedOut and then ConLoggedOut. The same two-state
            // form appears for IcaConnect, for most Logon events and for the WinstationConnect
            // events of the switch-transition states.
            ConLoggedOutState.AddTransitionFn(Events.Instance.IcaConnect, this.ConsoleLoggedOut_OnIcaConnect, IcaLoggedOutState, ConLoggedOutState);

            //Rdp transition from login state
            ConLoggedOutState.AddTransitionFn(Events.Instance.SwitchRdp, this.ConsoleLoggedOut_OnSwitchRdp, RdpLoggedOutSwitchTransitionState);

            // Logon while logged out is the only path from ConLoggedOut to ConLoggedIn.
            ConLoggedOutState.AddTransitionFn(Events.Instance.Logon, this.ConsoleLoggedOut_OnLogon, ConLoggedInState);
            //Ignore ctrl-alt-del
            ConLoggedOutState.AddTransitionFn(Events.Instance.CtrlAltDel, this.NonIca_OnCtrlAltDel, ConLoggedOutState);

            // PowerDown while logged in moves to ConLocked; in ConLoggedOut and ConLocked it
            // leaves the state unchanged.
            ConLoggedInState.AddTransitionFn(Events.Instance.PowerDown, this.ConsoleLoggedIn_OnPowerDown, ConLockState);
            ConLoggedInState.AddTransitionFn(Events.Instance.ServiceStop, this.ConsoleLoggedIn_OnServiceStop, FinalState);
            // Logoff from either ConLoggedIn or ConLocked returns to ConLoggedOut.
            ConLoggedInState.AddTransitionFn(Events.Instance.Logoff, this.ConsoleLoggedIn_OnLogoff, ConLoggedOutState);
            ConLoggedInState.AddTransitionFn(Events.Instance.Lock, this.ConsoleLoggedIn_OnLock, ConLockState);
            // An Ica connection arriving while a console user is logged in passes IcaReconLocked
            // and ConLocked as its two states, the same pair used from ConLocked.
            ConLoggedInState.AddTransitionFn(Events.Instance.IcaConnect, this.ConsoleLoggedIn_OnIcaConnect, IcaReconLockState, ConLockState);

            //Rdp transition away from logged in state
            ConLoggedInState.AddTransitionFn(Events.Instance.SwitchRdp, this.ConsoleLoggedIn_OnSwitchRdp, RdpLoggedInSwitchTransitionState);

            // Logon and LogoffUserCmd leave ConLoggedIn unchanged; only their handlers act.
            ConLoggedInState.AddTransitionFn(Events.Instance.Logon, this.ConsoleLoggedIn_OnLogon, ConLoggedInState);
            // A user-command logoff keeps the state as is here; the later Logoff event is what
            // moves to ConLoggedOut.
            ConLoggedInState.AddTransitionFn(Events.Instance.LogoffUserCmd, this.ConsoleLoggedIn_OnLogoffUserCmd, ConLoggedInState);
            //gui no longer has this ability, but leaving it here since it was already coded up
            //The Gui now makes the Lock request to wts.
            ConLoggedInState.AddTransitionFn(Events.Instance.Unlock, this.ConsoleLoggedIn_OnUnlock, ConLoggedInState);
            //Ignore ctrl-alt-del
            ConLoggedInState.AddTransitionFn(Events.Instance.CtrlAltDel, this.NonIca_OnCtrlAltDel, ConLoggedInState);

            // ConLocked keeps its state on PowerDown and on LogoffUserCmd and CtrlAltDel; only
            // Unlock, Logon, Logoff, IcaConnect, SwitchRdp and ServiceStop move it.
            ConLockState.AddTransitionFn(Events.Instance.PowerDown, this.ConsoleLock_OnPowerDown, ConLockState);
            ConLockState.AddTransitionFn(Events.Instance.ServiceStop, this.ConsoleLock_OnServiceStop, FinalState);
            // Unlock and Logon both return ConLocked to ConLoggedIn.
            ConLockState.AddTransitionFn(Events.Instance.Unlock, this.ConsoleLock_OnUnlock, ConLoggedInState);
            ConLockState.AddTransitionFn(Events.Instance.Logoff, this.ConsoleLock_OnLogoff, ConLoggedOutState);
            // Same two states as the IcaConnect from ConLoggedIn, with a lock-specific handler.
            ConLockState.AddTransitionFn(Events.Instance.IcaConnect, this.ConsoleLock_OnIcaConnect, IcaReconLockState, ConLockState);

            //Rdp transition away from lock state
            ConLockState.AddTransitionFn(Events.Instance.SwitchRdp, this.ConsoleLock_OnSwitchRdp, RdpLoggedInSwitchTransitionState);

            // Runs ConsoleLock_OnLogoffUserCmd but stays in ConLocked until a Logoff event
            // arrives.
            ConLockState.AddTransitionFn(Events.Instance.LogoffUserCmd, this.ConsoleLock_OnLogoffUserCmd, ConLockState);
            ConLockState.AddTransitionFn(Events.Instance.Logon, this.ConsoleLock_OnLogon, ConLoggedInState);
            //Ignore ctrl-alt-del
            ConLockState.AddTransitionFn(Events.Instance.CtrlAltDel, this.NonIca_OnCtrlAltDel, ConLockState);

            // Both states given here are ConLoggedIn. The handler stays in this class and only
            // tells the gina server a logon was detected.
            ConSwitchTransitionState.AddTransitionFn(Events.Instance.WinstationConnect, this.ConsoleSwitchTransition_OnWinstationConnect, ConLoggedInState, ConLoggedInState);
            //current user manually logged in:
            ConSwitchTransitionState.AddTransitionFn(Events.Instance.Logon, this.ConsoleSwitchTransition_OnLogon, ConSwitchTransitionState, ConLoggedInState);
            //Ignore ctrl-alt-del
            ConSwitchTransitionState.AddTransitionFn(Events.Instance.CtrlAltDel, this.NonIca_OnCtrlAltDel, ConSwitchTransitionState);

            // Each Ica state leaves the Ica family on PowerDown: IcaLoggedOut returns to
            // ConLoggedOut, and the logged-in and locked Ica states return to ConLocked.
            IcaLoggedOutState.AddTransitionFn(Events.Instance.PowerDown, this.IcaLoggedOut_OnPowerDown, ConLoggedOutState);
            IcaLoggedOutState.AddTransitionFn(Events.Instance.ServiceStop, this.IcaLoggedOut_OnServiceStop, FinalState);
            // IcaDisconnect, CtrlAltDel and IcaCancel all take IcaLoggedOut back to ConLoggedOut,
            // each through its own handler.
            IcaLoggedOutState.AddTransitionFn(Events.Instance.IcaDisconnect, this.IcaLoggedOut_OnIcaDisconnect, ConLoggedOutState);
            // Logon over Ica passes IcaLoggedIn and ConLocked as its two states.
            IcaLoggedOutState.AddTransitionFn(Events.Instance.Logon, this.IcaLoggedOut_OnLogon, IcaLoggedInState, ConLockState);
            // Unlike the Con states, which keep their state on CtrlAltDel through
            // NonIca_OnCtrlAltDel, the Ica states give CtrlAltDel their own handlers and leave the
            // Ica family.
            IcaLoggedOutState.AddTransitionFn(Events.Instance.CtrlAltDel, this.IcaLoggedOut_OnCtrlAltDel, ConLoggedOutState);
            // Switching to Rdp before anyone logs in goes through the logged-out Rdp switch state.
            IcaLoggedOutState.AddTransitionFn(Events.Instance.SwitchRdp, this.IcaLoggedOut_OnSwitchRdp, RdpLoggedOutSwitchTransitionState);
            IcaLoggedOutState.AddTransitionFn(Events.Instance.IcaCancel, this.IcaLoggedOut_OnIcaCancel, ConLoggedOutState);

            // From IcaLoggedIn, PowerDown, IcaDisconnect, CtrlAltDel and IcaCancel all land in
            // ConLocked.
            IcaLoggedInState.AddTransitionFn(Events.Instance.PowerDown, this.IcaLoggedIn_OnPowerDown, ConLockState);
            IcaLoggedInState.AddTransitionFn(Events.Instance.ServiceStop, this.IcaLoggedIn_OnServiceStop, FinalState);
            // Logoff from any Ica logged-in or locked state returns to ConLoggedOut.
            IcaLoggedInState.AddTransitionFn(Events.Instance.Logoff, this.IcaLoggedIn_OnLogoff, ConLoggedOutState);
            // Lock keeps the session on the Ica path, moving to IcaLocked rather than ConLocked.
            IcaLoggedInState.AddTransitionFn(Events.Instance.Lock, this.IcaLoggedIn_OnLock, IcaLockState);
            IcaLoggedInState.AddTransitionFn(Events.Instance.IcaDisconnect, this.IcaLoggedIn_OnIcaDisconnect, ConLockState);
            IcaLoggedInState.AddTransitionFn(Events.Instance.SwitchRdp, this.IcaLoggedIn_OnSwitchRdp, RdpLoggedInSwitchTransitionState);
            IcaLoggedInState.AddTransitionFn(Events.Instance.CtrlAltDel, this.IcaLoggedIn_OnCtrlAltDel, ConLockState);
            // A shell failure while logged in over Ica falls back to ConLoggedIn, whereas in
            // IcaLocked and IcaReconLocked the same event falls back to ConLocked.
            IcaLoggedInState.AddTransitionFn(Events.Instance.IcaShellFailure, this.IcaLoggedIn_OnIcaShellFailure, ConLoggedInState);
            IcaLoggedInState.AddTransitionFn(Events.Instance.IcaCancel, this.IcaLoggedIn_OnIcaCancel, ConLockState);

            // A repeated Logon while already logged in over Ica keeps the state, with ConLocked
            // given as the second state.
            IcaLoggedInState.AddTransitionFn(Events.Instance.Logon, this.IcaLoggedIn_OnLogon, IcaLoggedInState, ConLockState);
            // Like the Con states, LogoffUserCmd keeps the current Ica state and waits for a
            // Logoff event.
            IcaLoggedInState.AddTransitionFn(Events.Instance.LogoffUserCmd, this.IcaLoggedIn_OnLogoffUserCmd, IcaLoggedInState);

            // IcaLocked mirrors IcaLoggedIn, except that Unlock is the way back to IcaLoggedIn.
            IcaLockState.AddTransitionFn(Events.Instance.PowerDown, this.IcaLocked_OnPowerDown, ConLockState);
            IcaLockState.AddTransitionFn(Events.Instance.ServiceStop, this.IcaLocked_OnServiceStop, FinalState);
            //Unlock invoked when gina is locking the whole system, maintenance may invoke lock.
            IcaLockState.AddTransitionFn(Events.Instance.Unlock, this.IcaLocked_OnUnlock, IcaLoggedInState);
            // Disconnect, CtrlAltDel, shell failure and cancel all leave IcaLocked for ConLocked.
            IcaLockState.AddTransitionFn(Events.Instance.IcaDisconnect, this.IcaLocked_OnIcaDisconnect, ConLockState);
            IcaLockState.AddTransitionFn(Events.Instance.SwitchRdp, this.IcaLocked_OnSwitchRdp, RdpLoggedInSwitchTransitionState);
            IcaLockState.AddTransitionFn(Events.Instance.CtrlAltDel, this.IcaLocked_OnCtrlAltDel, ConLockState);
            //If transmit to shadow failed, the endpoint conn will fail. return to the locked state,
            //but let launch ic client show the unlock dlg, let user retry.
            IcaLockState.AddTransitionFn(Events.Instance.IcaShellFailure, this.IcaLocked_OnIcaShellFailure, ConLockState);
            // Cancel from the locked Ica state returns to ConLocked, the same target as from
            // IcaLoggedIn.
            IcaLockState.AddTransitionFn(Events.Instance.IcaCancel, this.IcaLocked_OnIcaCancel, ConLockState);
            IcaLockState.AddTransitionFn(Events.Instance.Logoff, this.IcaLocked_OnLogoff, ConLoggedOutState);

            // Logon while Ica-locked passes IcaLoggedIn and ConLocked, like Logon from
            // IcaLoggedOut.
            IcaLockState.AddTransitionFn(Events.Instance.Logon, this.IcaLocked_OnLogon, IcaLoggedInState, ConLockState);
            IcaLockState.AddTransitionFn(Events.Instance.LogoffUserCmd, this.IcaLocked_OnLogoffUserCmd, IcaLockState);

            // IcaReconLocked reuses the IcaLocked_ handlers for every event except Logon. Its
            // targets match IcaLocked except Unlock and LogoffUserCmd, which both keep
            // IcaReconLocked.
            IcaReconLockState.AddTransitionFn(Events.Instance.PowerDown, this.IcaLocked_OnPowerDown, ConLockState);
            IcaReconLockState.AddTransitionFn(Events.Instance.ServiceStop, this.IcaLocked_OnServiceStop, FinalState);
            // Unlock here keeps IcaReconLocked, so from this state only Logon moves on to
            // IcaLoggedIn.
            IcaReconLockState.AddTransitionFn(Events.Instance.Unlock, this.IcaLocked_OnUnlock, IcaReconLockState);
            IcaReconLockState.AddTransitionFn(Events.Instance.IcaDisconnect, this.IcaLocked_OnIcaDisconnect, ConLockState);
            IcaReconLockState.AddTransitionFn(Events.Instance.SwitchRdp, this.IcaLocked_OnSwitchRdp, RdpLoggedInSwitchTransitionState);
            IcaReconLockState.AddTransitionFn(Events.Instance.CtrlAltDel, this.IcaLocked_OnCtrlAltDel, ConLockState);
            IcaReconLockState.AddTransitionFn(Events.Instance.IcaShellFailure, this.IcaLocked_OnIcaShellFailure, ConLockState);
            IcaReconLockState.AddTransitionFn(Events.Instance.IcaCancel, this.IcaLocked_OnIcaCancel, ConLockState);
            IcaReconLockState.AddTransitionFn(Events.Instance.Logoff, this.IcaLocked_OnLogoff, ConLoggedOutState);
            // The one handler unique to IcaReconLocked; it passes IcaLoggedIn and ConLocked like
            // the other Ica Logon transitions.
            IcaReconLockState.AddTransitionFn(Events.Instance.Logon, this.IcaReconLocked_OnLogon, IcaLoggedInState, ConLockState);
            IcaReconLockState.AddTransitionFn(Events.Instance.LogoffUserCmd, this.IcaLocked_OnLogoffUserCmd, IcaReconLockState);

            // Reached from the Rdp states on SwitchIca. The handler first sends a detected-logon
            // message with LoginInitiatedSequenceId and then forwards to BizLogic; the two states
            // given are IcaLoggedIn and ConLocked.
            IcaSwitchTransitionState.AddTransitionFn(Events.Instance.WinstationConnect, this.IcaSwitchTransition_OnWinstationConnect, IcaLoggedInState, ConLockState);

            // Current user manually logged in.
            IcaSwitchTransitionState.AddTransitionFn(Events.Instance.Logon, this.IcaSwitchTransition_OnLogon, IcaSwitchTransitionState, ConLockState);
            // Reuses the IcaLocked CtrlAltDel handler but keeps IcaSwitchTrans, whereas IcaLocked
            // moves to ConLocked on the same event.
            IcaSwitchTransitionState.AddTransitionFn(Events.Instance.CtrlAltDel, this.IcaLocked_OnCtrlAltDel, IcaSwitchTransitionState);
            // Reuses the IcaLoggedIn disconnect handler and, like it, ends in ConLocked.
            IcaSwitchTransitionState.AddTransitionFn(Events.Instance.IcaDisconnect, this.IcaLoggedIn_OnIcaDisconnect, ConLockState);

            // On the Rdp path PowerDown disconnects rather than locks: RdpLoggedIn and RdpLocked
            // move to RdpDisc, and RdpDisc and RdpLoggedOut keep their state.
            RdpLoggedInState.AddTransitionFn(Events.Instance.PowerDown, this.RdpLoggedIn_OnPowerDown, RdpDiscState);
            RdpLoggedInState.AddTransitionFn(Events.Instance.ServiceStop, this.RdpLoggedIn_OnServiceStop, FinalState);
            RdpLoggedInState.AddTransitionFn(Events.Instance.Lock, this.RdpLoggedIn_OnLock, RdpLockState);
            // Logoff from RdpLoggedIn, RdpLocked or RdpDisc lands in RdpLoggedOut, not in a Con
            // state.
            RdpLoggedInState.AddTransitionFn(Events.Instance.Logoff, this.RdpLoggedIn_OnLogoff, RdpLoggedOutState);
            RdpLoggedInState.AddTransitionFn(Events.Instance.RdpDisconnect, this.RdpLoggedIn_OnRdpDisconnect, RdpDiscState);
            // SwitchIca and SwitchConsole from any Rdp state enter the matching switch-transition
            // state; SwitchRdp from a logged-in, locked or disconnected Rdp state enters
            // RdpLISwitchTrans.
            RdpLoggedInState.AddTransitionFn(Events.Instance.SwitchIca, this.RdpLoggedIn_OnSwitchIca, IcaSwitchTransitionState);
            RdpLoggedInState.AddTransitionFn(Events.Instance.SwitchConsole, this.RdpLoggedIn_OnSwitchConsole, ConSwitchTransitionState);
            RdpLoggedInState.AddTransitionFn(Events.Instance.SwitchRdp, this.RdpLoggedIn_OnSwitchRdp, RdpLoggedInSwitchTransitionState);
            // User commands keep the current Rdp state; the resulting Logoff or RdpDisconnect
            // event is what moves it.
            RdpLoggedInState.AddTransitionFn(Events.Instance.LogoffUserCmd, this.RdpLoggedIn_OnLogoffUserCmd, RdpLoggedInState);
            RdpLoggedInState.AddTransitionFn(Events.Instance.DisconnectUserCmd, this.RdpLoggedIn_OnDisconnectUserCmd, RdpLoggedInState);

            //user manually logged in
            RdpLoggedInState.AddTransitionFn(Events.Instance.Logon, this.RdpLoggedIn_OnLogon, RdpLoggedInState);
            // UpdateWdSessionId keeps the current state in all four Rdp states and in both Rdp
            // switch-transition states; only the handler runs.
            RdpLoggedInState.AddTransitionFn(Events.Instance.UpdateWdSessionId, this.RdpLoggedIn_OnUpdateWdSessionId, RdpLoggedInState);

            // RdpLocked mirrors RdpLoggedIn, with Unlock as the way back to RdpLoggedIn.
            RdpLockState.AddTransitionFn(Events.Instance.PowerDown, this.RdpLocked_OnPowerDown, RdpDiscState);
            RdpLockState.AddTransitionFn(Events.Instance.ServiceStop, this.RdpLocked_OnServiceStop, FinalState);
            RdpLockState.AddTransitionFn(Events.Instance.Unlock, this.RdpLocked_OnUnlock, RdpLoggedInState);
            RdpLockState.AddTransitionFn(Events.Instance.Logoff, this.RdpLocked_OnLogoff, RdpLoggedOutState);
            RdpLockState.AddTransitionFn(Events.Instance.RdpDisconnect, this.RdpLocked_OnRdpDisconnect, RdpDiscState);
            RdpLockState.AddTransitionFn(Events.Instance.SwitchIca, this.RdpLocked_OnSwitchIca, IcaSwitchTransitionState);
            RdpLockState.AddTransitionFn(Events.Instance.SwitchConsole, this.RdpLocked_OnSwitchConsole, ConSwitchTransitionState);
            RdpLockState.AddTransitionFn(Events.Instance.SwitchRdp, this.RdpLocked_OnSwitchRdp, RdpLoggedInSwitchTransitionState);
            RdpLockState.AddTransitionFn(Events.Instance.LogoffUserCmd, this.RdpLocked_OnLogoffUserCmd, RdpLockState);
            RdpLockState.AddTransitionFn(Events.Instance.DisconnectUserCmd, this.RdpLocked_OnDisconnectUserCmd, RdpLockState);

            RdpLockState.AddTransitionFn(Events.Instance.UpdateWdSessionId, this.RdpLocked_OnUpdateWdSessionId, RdpLockState);

            // RdpDisc registers no Lock, Unlock or Logon; a reconnect arrives as
            // WinstationConnect.
            RdpDiscState.AddTransitionFn(Events.Instance.PowerDown, this.RdpDisconnected_OnPowerDown, RdpDiscState);
            RdpDiscState.AddTransitionFn(Events.Instance.ServiceStop, this.RdpDisconnected_OnServiceStop, FinalState);
            RdpDiscState.AddTransitionFn(Events.Instance.Logoff, this.RdpDisconnected_OnLogoff, RdpLoggedOutState);
            RdpDiscState.AddTransitionFn(Events.Instance.SwitchIca, this.RdpDisconnected_OnSwitchIca, IcaSwitchTransitionState);
            RdpDiscState.AddTransitionFn(Events.Instance.SwitchConsole, this.RdpDisconnected_OnSwitchConsole, ConSwitchTransitionState);
            RdpDiscState.AddTransitionFn(Events.Instance.SwitchRdp, this.RdpDisconnected_OnSwitchRdp, RdpLoggedInSwitchTransitionState);
            RdpDiscState.AddTransitionFn(Events.Instance.LogoffUserCmd, this.RdpDisconnected_OnLogoffUserCmd, RdpDiscState);
            // Reconnecting a disconnected Rdp session resumes at RdpLoggedIn, even when the
            // session was in RdpLocked before it disconnected.
            RdpDiscState.AddTransitionFn(Events.Instance.WinstationConnect, this.RdpDisconnected_OnWinstationConnect, RdpLoggedInState);
            RdpDiscState.AddTransitionFn(Events.Instance.UpdateWdSessionId, this.RdpDisconnected_OnUpdateWdSessionId, RdpDiscState);

            // RdpLoggedOut registers no Logoff, Lock or disconnect events; a new Logon is the way
            // to RdpLoggedIn.
            RdpLoggedOutState.AddTransitionFn(Events.Instance.PowerDown, this.RdpLoggedOut_OnPowerDown, RdpLoggedOutState);
            RdpLoggedOutState.AddTransitionFn(Events.Instance.ServiceStop, this.RdpLoggedOut_OnServiceStop, FinalState);
            RdpLoggedOutState.AddTransitionFn(Events.Instance.SwitchConsole, this.RdpLoggedOut_OnSwitchConsole, ConSwitchTransitionState);
            RdpLoggedOutState.AddTransitionFn(Events.Instance.SwitchIca, this.RdpLoggedOut_OnSwitchIca, IcaSwitchTransitionState);
            RdpLoggedOutState.AddTransitionFn(Events.Instance.SwitchRdp, this.RdpLoggedOut_OnSwitchRdp, RdpLoggedOutSwitchTransitionState);
            // Both states given for Logon are RdpLoggedIn.
            RdpLoggedOutState.AddTransitionFn(Events.Instance.Logon, this.RdpLoggedOut_OnLogon, RdpLoggedInState, RdpLoggedInState);
            // Unlike UpdateWdSessionId in the other Rdp states, this registration repeats
            // RdpLoggedOut as a second state.
            RdpLoggedOutState.AddTransitionFn(Events.Instance.UpdateWdSessionId, this.RdpLoggedOut_OnUpdateWdSessionId, RdpLoggedOutState, RdpLoggedOutState);

            // The WinstationConnect handler for this state stays in this class and sends a
            // detected-logon message with CurrentSequenceId; both states given are RdpLoggedIn.
            RdpLoggedInSwitchTransitionState.AddTransitionFn(Events.Instance.WinstationConnect, this.RdpLoggedInSwitchTransition_OnWinstationConnect, RdpLoggedInState, RdpLoggedInState);
            // A manual Logon during the switch is handled by the same BizLogic method as a Logon
            // in RdpLoggedIn.
            RdpLoggedInSwitchTransitionState.AddTransitionFn(Events.Instance.Logon, this.RdpLoggedInSwitchTransition_OnLogon, RdpLoggedInState, RdpLoggedInState);
            RdpLoggedInSwitchTransitionState.AddTransitionFn(Events.Instance.UpdateWdSessionId, this.RdpLoggedInSwitchTransition_OnUpdateWdSessionId,
                                                                                              RdpLoggedInSwitchTransitionState);
            // The WinstationConnect handler for the logged-out Rdp switch sends nothing to the
            // gina server and only marks the transition successful.
            RdpLoggedOutSwitchTransitionState.AddTransitionFn(Events.Instance.WinstationConnect, this.RdpLoggedOutSwitchTransition_OnWinstationConnect, RdpLoggedInState, RdpLoggedInState);
            // A Logon during this switch reuses the RdpLoggedOut logon handling and ends in
            // RdpLoggedIn.
            RdpLoggedOutSwitchTransitionState.AddTransitionFn(Events.Instance.Logon, this.RdpLoggedOutSwitchTransition_OnLogon, RdpLoggedInState, RdpLoggedInState);
            RdpLoggedOutSwitchTransitionState.AddTransitionFn(Events.Instance.UpdateWdSessionId, this.RdpLoggedOutSwitchTransition_OnUpdateWdSessionId,
                RdpLoggedOutSwitchTransitionState);

            // Final's only registered event is ServiceStop, which keeps Final; a repeated stop
            // runs Final_OnServiceStop without entering Final a second time.
            FinalState.AddTransitionFn(Events.Instance.ServiceStop, this.Final_OnServiceStop, FinalState);

            // ConLoggedOut is only a starting value; every branch of the switch below, including
            // the error default, assigns initialState.
            Obrotro.Portica.FiniteStateMachine.FsmState initialState = ConLoggedOutState;

            // Both helpers must exist before the query below, which is sent through m_ginaServer
            // before Initialize is called on it.
            m_ginaServer = new GinaServer(sessionId);
            m_displayManager = new DisplayManager(sessionId);

            // The sequence id comes from BizLogic.GetSequenceId, so the query is numbered from the
            // same BizLogic instance that the handlers later use.
            GinaServer.ReplyGinaStates gina_state = m_ginaServer.SendQueryStateMessage(Single<BizLogic>.instance.GetSequenceId());

            //determine if session was not in connect state when service started, most likely session was disconnected.
            bool bToBeDisconnected = false;

            // Disconnect is tested as a bit combined with the other reply values. For example, a
            // reply of LoggedIn with Disconnect sets bToBeDisconnected, and clearing the bit
            // leaves LoggedIn for the switch, which picks RdpDisc.
            if ((gina_state & GinaServer.ReplyGinaStates.Disconnect)
                == GinaServer.ReplyGinaStates.Disconnect)
            {
                // A disconnected reply sends the session to an Rdp state in each of the three
                // cases below, whatever value m_bRdpConnection holds.
                bToBeDisconnected = true;

                //remove disconnect flag
                gina_state = gina_state & ~GinaServer.ReplyGinaStates.Disconnect;
            }

            // Only a remaining value exactly equal to LoggedIn, LoggedOut or Locked matches a
            // case; any other value, including a combination of these, falls to default.
            switch (gina_state)
            {
                case GinaServer.ReplyGinaStates.LoggedIn:
                    {
                        if (!bToBeDisconnected)
                        {
                            // With no Disconnect bit, the constructor flag chooses between the Rdp
                            // and Con families: true gives RdpLoggedIn, false gives ConLoggedIn.
                            initialState = m_bRdpConnection ? RdpLoggedInState : ConLoggedInState;
                        }
                        else
                        {
                            // A disconnected logged-in session maps to RdpDisc.
                            initialState = RdpDiscState;
                        }
                        break;
                    }
                case GinaServer.ReplyGinaStates.LoggedOut:
                    {
                        if (!bToBeDisconnected)
                        {
                            // Same choice for logged out: true gives RdpLoggedOut, false gives
                            // ConLoggedOut.
                            initialState = m_bRdpConnection ? RdpLoggedOutState : ConLoggedOutState;
                        }
                        else
                        {
                            // A disconnected logged-out session maps to RdpLoggedOut rather than
                            // RdpDisc, since RdpDisc assumes a user session that WinstationConnect
                            // can resume.
                            initialState = RdpLoggedOutState;
                        }   
                       
                        break;
                    }
                case GinaServer.ReplyGinaStates.Locked:
                    {
                        if (!bToBeDisconnected)
                        {
                            // Same choice for locked: true gives RdpLocked, false gives ConLocked.
                            initialState = m_bRdpConnection ? RdpLockState : ConLockState;
                        }
                        else
                        {
                            // A disconnected locked session also maps to RdpDisc; the lock is not
                            // kept, and a later WinstationConnect resumes at RdpLoggedIn.
                            initialState =  RdpDiscState;
                        }
                        
                        break;
                    }

                default:
                    {
                        // A reply that matches no case is logged and the session starts at
                        // ConLoggedOut, the same as the default value above.
                        trace.Log("Gina returned error.  Set initial to console logged out.");
                        initialState = ConLoggedOutState;
                        break;
                    }
            }

            // Logs the chosen state through its ToString.
            trace.Log("XpMainFsm:Initial state = " + initialState.ToString());
            // The Fsm receives the initial state in its constructor and the full state set through
            // the AddState calls that follow.
            m_fsm = new Obrotro.Portica.FiniteStateMachine.Fsm("XpMainFsm", sessionId, initialState);

            // All sixteen states are registered, including the four switch-transition states and
            // Final.
            m_fsm.AddState(ConLoggedOutState);
            m_fsm.AddState(ConLoggedInState);
            m_fsm.AddState(ConLockState);
            m_fsm.AddState(IcaLoggedOutState);
            m_fsm.AddState(IcaLoggedInState);
            m_fsm.AddState(IcaLockState);
            m_fsm.AddState(IcaReconLockState);
            m_fsm.AddState(RdpLoggedInState);
            m_fsm.AddState(RdpLockState);
            m_fsm.AddState(RdpDiscState);
            m_fsm.AddState(RdpLoggedOutState);
            m_fsm.AddState(ConSwitchTransitionState);
            m_fsm.AddState(IcaSwitchTransitionState);
            m_fsm.AddState(RdpLoggedInSwitchTransitionState);
            m_fsm.AddState(RdpLoggedOutSwitchTransitionState);
            m_fsm.AddState(FinalState);


            // Initialization happens last, after the machine exists, so m_ginaInitResult reflects
            // only these two Initialize calls.
            m_ginaInitResult = m_ginaServer.Initialize();

            //force default display setting upon startup to fix display panning
            //icp display ignores positioning due to wd is probably not ready
            if (m_ginaInitResult)
            {
                // Runs only when gina initialization succeeded, and its result replaces the flag,
                // so Initialized is true only when both steps succeed.
                m_ginaInitResult = m_displayManager.Initialize();  
            }

            // BuildFsm returns nothing; callers check Initialized for the outcome.
            trace.Exit();
        }

        /// <summary>
        /// Initialized state: false if could not connect to gina.
        /// </summary>
        public bool Initialized
        {
            // Stays false before BuildFsm and after a failed gina or display initialization.
            get { return m_ginaInitResult; }
        }

        public Obrotro.Portica.FiniteStateMachine.Fsm Fsm
        {
            // Null until BuildFsm runs.
            get {return m_fsm;}
        }

        /// <summary>
        /// Closes the gina server and then the display manager, setting each field to null. Because
        /// of the null checks a second call does nothing more, and when the method completes it
        /// returns true. Entering Final also calls it.
        /// </summary>
        public bool Shutdown()
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            bool bResult = false;

            // The null check lets Shutdown run before BuildFsm or more than once without
            // dereferencing a cleared field.
            if (null != m_ginaServer)
            {
                // The gina server is shut down and cleared before the display manager is closed.
                m_ginaServer.Shutdown();
                m_ginaServer = null;
            }

            if (null != m_displayManager)
            {
                // After this, the DisplayManager property returns null for any handler that runs
                // later.
                m_displayManager.Close();
                m_displayManager = null;
            }

            // No step here can produce false; the result is true whenever the calls above return
            // normally.
            bResult = true;

            trace.Exit();
            return bResult; 
        }

        //
        // IBizLogicOwner interface
        //
        public GinaServer GinaServer
        {
            // Returns null before BuildFsm and after Shutdown.
            get { return m_ginaServer; }
        }

        public DisplayManager DisplayManager
        {
            // Returns null before BuildFsm and after Shutdown.
            get { return m_displayManager; }
        }

        public int SessionId
        {
            // Reads the session id kept by the Fsm and casts it to int; reading it before BuildFsm
            // throws because m_fsm is null.
            get { return (int)m_fsm.SessionId; }
        }

        //
        // Event handlers ---> redirect to the Single<BizLogic>.
        //
        private void ConsoleLoggedOut_OnIcaConnect(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg)
        { Single<BizLogic>.instance.ConsoleLoggedOut_OnIcaConnect(this, arg); }

        /// <summary>
        /// Each forwarder below ignores sender and passes this object as the owner, so BizLogic
        /// uses this session's gina server, display manager and session id; arg goes through
        /// unchanged for BizLogic to report the result.
        /// </summary>
        private void ConsoleLoggedOut_OnPowerDown(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg)
        { Single<BizLogic>.instance.ConsoleLoggedOut_OnPowerDown(this, arg); }

        private void ConsoleLoggedOut_OnServiceStop(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg)
        { Single<BizLogic>.instance.ConsoleLoggedOut_OnServiceStop(this, arg); }

        private void ConsoleLoggedOut_OnSwitchRdp(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg)
        { Single<BizLogic>.instance.ConsoleLoggedOut_OnSwitchRdp(this, arg); }

        /// <summary>
        /// Forwarded for the Logon transition that takes ConLoggedOut to ConLoggedIn.
        /// </summary>
        private void ConsoleLoggedOut_OnLogon(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg)
        { Single<BizLogic>.instance.ConsoleLoggedOut_OnLogon(this, arg); }

        /// <summary>
        /// ConLoggedIn forwarders start here; each calls the BizLogic method with the same name.
        /// </summary>
        private void ConsoleLoggedIn_OnLogoff(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg)
        { Single<BizLogic>.instance.ConsoleLoggedIn_OnLogoff(this, arg); }

        private void ConsoleLoggedIn_OnPowerDown(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg)
        { Single<BizLogic>.instance.ConsoleLoggedIn_OnPowerDown(this, arg); }

        private void ConsoleLoggedIn_OnServiceStop(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg)
        { Single<BizLogic>.instance.ConsoleLoggedIn_OnServiceStop(this, arg); }

        private void ConsoleLoggedIn_OnLock(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg)
        { Single<BizLogic>.instance.ConsoleLoggedIn_OnLock(this, arg); }

        private void ConsoleLoggedIn_OnIcaConnect(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.ConsoleLoggedIn_OnIcaConnect(this, arg); }

        private void ConsoleLoggedIn_OnSwitchRdp(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.ConsoleLoggedIn_OnSwitchRdp(this, arg); }

        private void ConsoleLoggedIn_OnLogon(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.ConsoleLoggedIn_OnLogon(this, arg); }

        /// <summary>
        /// Registered for LogoffUserCmd, which keeps ConLoggedIn.
        /// </summary>
        private void ConsoleLoggedIn_OnLogoffUserCmd(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.ConsoleLoggedIn_OnLogoffUserCmd(this, arg); }

        /// <summary>
        /// This ConLoggedIn handler calls BizLogic.ConsoleLock_OnUnlock, the same method as the
        /// ConLocked Unlock handler below, so both Unlock paths share one implementation.
        /// </summary>
        private void ConsoleLoggedIn_OnUnlock(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg)
        { Single<BizLogic>.instance.ConsoleLock_OnUnlock(this, arg); }

        /// <summary>
        /// ConLocked forwarders start here.
        /// </summary>
        private void ConsoleLock_OnUnlock(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.ConsoleLock_OnUnlock(this, arg); }

        private void ConsoleLock_OnPowerDown(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.ConsoleLock_OnPowerDown(this, arg); }

        private void ConsoleLock_OnServiceStop(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg)
        { Single<BizLogic>.instance.ConsoleLock_OnServiceStop(this, arg); }

        private void ConsoleLock_OnLogoff(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.ConsoleLock_OnLogoff(this, arg); }

        private void ConsoleLock_OnIcaConnect(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.ConsoleLock_OnIcaConnect(this, arg); }

        private void ConsoleLock_OnSwitchRdp(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.ConsoleLock_OnSwitchRdp(this, arg); }

        /// <summary>
        /// Registered for LogoffUserCmd, which keeps ConLocked.
        /// </summary>
        private void ConsoleLock_OnLogoffUserCmd(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.ConsoleLock_OnLogoffUserCmd(this, arg); }

        /// <summary>
        /// Registered for Logon, which moves ConLocked to ConLoggedIn.
        /// </summary>
        private void ConsoleLock_OnLogon(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.ConsoleLock_OnLogon(this, arg); }

        /// <summary>
        /// Does not call BizLogic. It tells the gina server that a logon was detected, numbered
        /// with CurrentSequenceId, and then reports success.
        /// </summary>
        private void ConsoleSwitchTransition_OnWinstationConnect(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg)
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            // Uses CurrentSequenceId, as the RdpLoggedIn switch handler does, whereas the Ica
            // switch handler uses LoginInitiatedSequenceId.
            this.m_ginaServer.SendServiceDetectedLogonMessage(
                Single<BizLogic>.instance.CurrentSequenceId);

            // Success is reported without checking the send, so this transition is always marked
            // successful when the send returns normally.
            arg.TransitionResult = true;
            trace.Exit();
        }

        /// <summary>
        /// A manual Logon during a console switch is handled by the same BizLogic method as a Logon
        /// in ConLoggedIn.
        /// </summary>
        private void ConsoleSwitchTransition_OnLogon(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.ConsoleLoggedIn_OnLogon(this, arg); }

        /// <summary>
        /// IcaLoggedOut forwarders start here.
        /// </summary>
        private void IcaLoggedOut_OnIcaDisconnect(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLoggedOut_OnIcaDisconnect(this, arg); }

        private void IcaLoggedOut_OnPowerDown(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg)
        { Single<BizLogic>.instance.IcaLoggedOut_OnPowerDown(this, arg); }

        private void IcaLoggedOut_OnServiceStop(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg)
        { Single<BizLogic>.instance.IcaLoggedOut_OnServiceStop(this, arg); }
        
        /// <summary>
        /// Registered for the Logon transition from IcaLoggedOut, which passes IcaLoggedIn and
        /// ConLocked.
        /// </summary>
        private void IcaLoggedOut_OnLogon(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLoggedOut_OnLogon(this, arg); }

        private void IcaLoggedOut_OnCtrlAltDel(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLoggedOut_OnCtrlAltDel(this, arg); }

        private void IcaLoggedOut_OnSwitchRdp(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLoggedOut_OnSwitchRdp(this, arg); }

        private void IcaLoggedOut_OnIcaCancel(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLoggedOut_OnIcaCancel(this, arg); }

        /// <summary>
        /// IcaLoggedIn forwarders start here; each calls the BizLogic method with the same name.
        /// </summary>
        private void IcaLoggedIn_OnLogoff(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLoggedIn_OnLogoff(this, arg); }
        private void IcaLoggedIn_OnPowerDown(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLoggedIn_OnPowerDown(this, arg); }
        private void IcaLoggedIn_OnServiceStop(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg)
        { Single<BizLogic>.instance.IcaLoggedIn_OnServiceStop(this, arg); }
        private void IcaLoggedIn_OnLock(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLoggedIn_OnLock(this, arg); }
        private void IcaLoggedIn_OnIcaDisconnect(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLoggedIn_OnIcaDisconnect(this, arg); }
        private void IcaLoggedIn_OnSwitchRdp(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLoggedIn_OnSwitchRdp(this, arg); }
        private void IcaLoggedIn_OnCtrlAltDel(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLoggedIn_OnCtrlAltDel(this, arg); }
        /// <summary>
        /// Registered for IcaShellFailure, which takes IcaLoggedIn back to ConLoggedIn.
        /// </summary>
        private void IcaLoggedIn_OnIcaShellFailure(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLoggedIn_OnIcaShellFailure(this, arg); }

        private void IcaLoggedIn_OnIcaCancel(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLoggedIn_OnIcaCancel(this, arg); }

        /// <summary>
        /// Also registered for the repeated Logon that keeps IcaLoggedIn;
        /// IcaSwitchTransition_OnLogon forwards to the same BizLogic method.
        /// </summary>
        private void IcaLoggedIn_OnLogon(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLoggedIn_OnLogon(this, arg); }

        private void IcaLoggedIn_OnLogoffUserCmd(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLoggedIn_OnLogoffUserCmd(this, arg); }

        /// <summary>
        /// IcaLocked forwarders start here; IcaReconLocked and IcaSwitchTrans reuse most of them.
        /// </summary>
        private void IcaLocked_OnUnlock(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLocked_OnUnlock(this, arg); }
        private void IcaLocked_OnPowerDown(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLocked_OnPowerDown(this, arg); }
        private void IcaLocked_OnServiceStop(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg)
        { Single<BizLogic>.instance.IcaLocked_OnServiceStop(this, arg); }
        private void IcaLocked_OnIcaDisconnect(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLocked_OnIcaDisconnect(this, arg); }
        private void IcaLocked_OnSwitchRdp(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLocked_OnSwitchRdp(this, arg); }
        /// <summary>
        /// Shared by IcaLocked, IcaReconLocked and IcaSwitchTrans, whose targets differ: the two
        /// locked states move to ConLocked, while the switch state is kept.
        /// </summary>
        private void IcaLocked_OnCtrlAltDel(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLocked_OnCtrlAltDel(this, arg); }
        /// <summary>
        /// Registered for IcaShellFailure in both Ica locked states, which move to ConLocked.
        /// </summary>
        private void IcaLocked_OnIcaShellFailure(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLocked_OnIcaShellFailure(this, arg); }
        private void IcaLocked_OnIcaCancel(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLocked_OnIcaCancel(this, arg); }

        private void IcaLocked_OnLogoff(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLocked_OnLogoff(this, arg); }
        private void IcaLocked_OnLogon(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLocked_OnLogon(this, arg); }
        private void IcaLocked_OnLogoffUserCmd(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLocked_OnLogoffUserCmd(this, arg); }

        /// <summary>
        /// The only handler registered for IcaReconLocked alone; it forwards Logon to a BizLogic
        /// method of its own.
        /// </summary>
        private void IcaReconLocked_OnLogon(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg)
        { Single<BizLogic>.instance.IcaReconLocked_OnLogon(this, arg); }

        /// <summary>
        /// Sends the detected-logon message before BizLogic runs, so the gina server is told before
        /// BizLogic handles the transition; it uses LoginInitiatedSequenceId rather than
        /// CurrentSequenceId.
        /// </summary>
        private void IcaSwitchTransition_OnWinstationConnect(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        {
            this.m_ginaServer.SendServiceDetectedLogonMessage(
                Single<BizLogic>.instance.LoginInitiatedSequenceId);

            // Unlike the console and RdpLoggedIn switch handlers, this one leaves setting the
            // transition result to BizLogic.
            Single<BizLogic>.instance.IcaSwitchTransition_OnWinstationConnect(this, arg);
        }

        /// <summary>
        /// A manual Logon during an Ica switch reuses the IcaLoggedIn logon handling.
        /// </summary>
        private void IcaSwitchTransition_OnLogon(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.IcaLoggedIn_OnLogon(this, arg); }

        /// <summary>
        /// RdpLoggedIn forwarders start here; each calls the BizLogic method with the same name.
        /// </summary>
        private void RdpLoggedIn_OnLock(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLoggedIn_OnLock(this, arg); }
        private void RdpLoggedIn_OnPowerDown(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLoggedIn_OnPowerDown(this, arg); }

        private void RdpLoggedIn_OnServiceStop(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg)
        { Single<BizLogic>.instance.RdpLoggedIn_OnServiceStop(this, arg); }

        private void RdpLoggedIn_OnLogoff(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLoggedIn_OnLogoff(this, arg); }

        private void RdpLoggedIn_OnRdpDisconnect(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLoggedIn_OnRdpDisconnect(this, arg); }
        private void RdpLoggedIn_OnSwitchIca(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLoggedIn_OnSwitchIca(this, arg); }
        private void RdpLoggedIn_OnSwitchConsole(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLoggedIn_OnSwitchConsole(this, arg); }
        private void RdpLoggedIn_OnSwitchRdp(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLoggedIn_OnSwitchRdp(this, arg); }
        private void RdpLoggedIn_OnLogoffUserCmd(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLoggedIn_OnLogoffUserCmd(this, arg); }
        /// <summary>
        /// Registered for DisconnectUserCmd, which keeps RdpLoggedIn; a later RdpDisconnect event
        /// moves to RdpDisc.
        /// </summary>
        private void RdpLoggedIn_OnDisconnectUserCmd(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLoggedIn_OnDisconnectUserCmd(this, arg); }

        private void RdpLoggedIn_OnLogon(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg)
        { Single<BizLogic>.instance.RdpLoggedIn_OnLogon(this, arg); }

        /// <summary>
        /// Registered for UpdateWdSessionId, which keeps RdpLoggedIn.
        /// </summary>
        private void RdpLoggedIn_OnUpdateWdSessionId(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg)
        { Single<BizLogic>.instance.RdpLoggedIn_OnUpdateWdSessionId(this, arg); }

        /// <summary>
        /// RdpLocked forwarders start here.
        /// </summary>
        private void RdpLocked_OnUnlock(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLocked_OnUnlock(this, arg); }
        private void RdpLocked_OnPowerDown(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLocked_OnPowerDown(this, arg); }
        private void RdpLocked_OnServiceStop(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg)
        { Single<BizLogic>.instance.RdpLocked_OnServiceStop(this, arg); }
        private void RdpLocked_OnLogoff(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLocked_OnLogoff(this, arg); }
        private void RdpLocked_OnRdpDisconnect(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLocked_OnRdpDisconnect(this, arg); }
        private void RdpLocked_OnSwitchIca(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLocked_OnSwitchIca(this, arg); }
        private void RdpLocked_OnSwitchConsole(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLocked_OnSwitchConsole(this, arg); }
        private void RdpLocked_OnSwitchRdp(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLocked_OnSwitchRdp(this, arg); }
        private void RdpLocked_OnLogoffUserCmd(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLocked_OnLogoffUserCmd(this, arg); }
        /// <summary>
        /// Registered for DisconnectUserCmd, which keeps RdpLocked.
        /// </summary>
        private void RdpLocked_OnDisconnectUserCmd(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLocked_OnDisconnectUserCmd(this, arg); }
        private void RdpLocked_OnUpdateWdSessionId(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLocked_OnUpdateWdSessionId(this, arg); }

        /// <summary>
        /// RdpDisc forwarders start here.
        /// </summary>
        private void RdpDisconnected_OnSwitchRdp(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpDisconnected_OnSwitchRdp(this, arg); }
        private void RdpDisconnected_OnPowerDown(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpDisconnected_OnPowerDown(this, arg); }
        private void RdpDisconnected_OnServiceStop(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg)
        { Single<BizLogic>.instance.RdpDisconnected_OnServiceStop(this, arg); }
        private void RdpDisconnected_OnLogoff(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpDisconnected_OnLogoff(this, arg); }
        private void RdpDisconnected_OnSwitchIca(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpDisconnected_OnSwitchIca(this, arg); }
        private void RdpDisconnected_OnSwitchConsole(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpDisconnected_OnSwitchConsole(this, arg); }
        private void RdpDisconnected_OnLogoffUserCmd(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpDisconnected_OnLogoffUserCmd(this, arg); }
        /// <summary>
        /// Registered for WinstationConnect, the reconnect that takes RdpDisc to RdpLoggedIn.
        /// </summary>
        private void RdpDisconnected_OnWinstationConnect(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpDisconnected_OnWinstationConnect(this, arg); }
        private void RdpDisconnected_OnUpdateWdSessionId(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpDisconnected_OnUpdateWdSessionId(this, arg); }

        /// <summary>
        /// RdpLoggedOut forwarders start here.
        /// </summary>
        private void RdpLoggedOut_OnSwitchRdp(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLoggedOut_OnSwitchRdp(this, arg); }
        private void RdpLoggedOut_OnPowerDown(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLoggedOut_OnPowerDown(this, arg); }
        private void RdpLoggedOut_OnServiceStop(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg)
        { Single<BizLogic>.instance.RdpLoggedOut_OnServiceStop(this, arg); }
        private void RdpLoggedOut_OnSwitchIca(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLoggedOut_OnSwitchIca(this, arg); }
        private void RdpLoggedOut_OnSwitchConsole(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLoggedOut_OnSwitchConsole(this, arg); }
        /// <summary>
        /// Registered for the Logon that takes RdpLoggedOut to RdpLoggedIn;
        /// RdpLoggedOutSwitchTransition_OnLogon forwards to it too.
        /// </summary>
        private void RdpLoggedOut_OnLogon(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLoggedOut_OnLogon(this, arg); }
        private void RdpLoggedOut_OnUpdateWdSessionId(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLoggedOut_OnUpdateWdSessionId(this, arg); }

        /// <summary>
        /// Mirrors the console switch handler: it sends a detected-logon message with
        /// CurrentSequenceId and marks the transition successful without calling BizLogic.
        /// </summary>
        private void RdpLoggedInSwitchTransition_OnWinstationConnect(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            this.m_ginaServer.SendServiceDetectedLogonMessage(
                Single<BizLogic>.instance.CurrentSequenceId);

            // Set after the send returns, so an exception thrown by the send skips this line.
            arg.TransitionResult = true;
            trace.Exit();
        }
        /// <summary>
        /// A manual Logon during the switch reuses the RdpLoggedIn logon handling.
        /// </summary>
        private void RdpLoggedInSwitchTransition_OnLogon(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLoggedIn_OnLogon(this, arg); }
        /// <summary>
        /// Both Rdp switch-transition states forward UpdateWdSessionId to the one BizLogic method,
        /// RdpSwitchTransition_OnUpdateWdSessionId.
        /// </summary>
        private void RdpLoggedInSwitchTransition_OnUpdateWdSessionId(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpSwitchTransition_OnUpdateWdSessionId(this, arg); }

        /// <summary>
        /// Only marks the transition successful; no detected-logon message is sent from the
        /// logged-out Rdp switch.
        /// </summary>
        private void RdpLoggedOutSwitchTransition_OnWinstationConnect(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        {
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());
            arg.TransitionResult = true;

            trace.Exit();
        }
        /// <summary>
        /// Reuses the RdpLoggedOut logon handling for a Logon during this switch.
        /// </summary>
        private void RdpLoggedOutSwitchTransition_OnLogon(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpLoggedOut_OnLogon(this, arg); }
        /// <summary>
        /// Same BizLogic method as the RdpLoggedIn switch uses for this event.
        /// </summary>
        private void RdpLoggedOutSwitchTransition_OnUpdateWdSessionId(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.RdpSwitchTransition_OnUpdateWdSessionId(this, arg); }

        /// <summary>
        /// Shared by ConLoggedOut, ConLoggedIn, ConLocked and ConSwitchTrans, each of which keeps
        /// its state on CtrlAltDel.
        /// </summary>
        private void NonIca_OnCtrlAltDel(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.NonIca_OnCtrlAltDel(this, arg); }
        /// <summary>
        /// Runs when ServiceStop arrives while already in Final; by then Shutdown has cleared the
        /// helpers, so BizLogic sees null GinaServer and DisplayManager through this owner.
        /// </summary>
        private void Final_OnServiceStop(Object sender, Obrotro.Portica.FiniteStateMachine.FsmTransitionArg arg) 
        { Single<BizLogic>.instance.Final_OnServiceStop(this, arg); }

        //
        // Entry into final state, initiate shutdown
        //
        private void FinalStateEntryHandler(Object sender, Obrotro.Portica.FiniteStateMachine.FsmState previousState)
        {
            // Receives the state being left as previousState but does not use it.
            FunctionTrace trace = FunctionTrace.Enter(MethodBase.GetCurrentMethod());

            // Releases the gina server and display manager on entry to Final; the Fsm itself stays
            // in place, so the Fsm and SessionId properties keep working after this.
            Shutdown();

            // Pairs with the Enter above; Shutdown does not throw on already-cleared fields, so
            // this is reached on a repeated entry too.
            trace.Exit();
        }
    }
}
