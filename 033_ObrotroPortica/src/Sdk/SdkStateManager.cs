using System;
using System.Collections.Generic; // IList, List
using System.Reflection; // MethodBase, MethodInfo, ParameterInfo
using System.Runtime.CompilerServices; // MethodImplOptions
using System.Threading; // Monitor

using Obrotro.Utils.Diagnostics; // FunctionTrace, FunctionTraceLevel

// It's difficult or impossible to add a reference to this assembly from within a WCF assembly,
// so I'm having to put this one into the PicaSvc.exe-hosted server framework.


namespace Obrotro.Portica.Sdk
{
    /// <summary>
    /// Combines three substates (logon, session type and stack state) into one public resultant
    /// state. Changes are queued while m_stateLock is held, then delivered to StateChanged
    /// subscribers afterwards.
    /// </summary>
    internal class SdkStateManager
    {
        /// <summary>
        /// Each value is a separate bit, so callers can OR several together to wait for any one of
        /// them.
        /// </summary>
        [Flags]
        public enum Substates
        {
            LoggedOff      = 0x0001,
            LoggedOn       = 0x0002,
            StackIdle      = 0x0004,
            StackListening = 0x0008,
            StackConnected = 0x0010,
            StackShutdown  = 0x0020,
            UserConsole    = 0x0040,
            UserIca        = 0x0080,
        }


        /// <summary>
        /// This enum is used when we're checking to determine whether a session is running within Session 0 (ICA) or not.
        /// </summary>
        private enum SessionType
        {
            Ica,
            Console,
            Rdp, // Currently only used to define a default value in the ProtocolType enum; needed for checking stack state
        }


        /// <summary>
        /// This enum is used to tell whether a session is ICA or RDP.  It should probably be rolled into the above (private) enum.
        /// </summary>
        public enum ProtocolType
        {
            Ica,
            Rdp,
        }


        public SdkStateManager(SdkServer parent, ProtocolType protocolType)
        {
            m_protocolType = protocolType;
            m_stateLock = new object();

            // Register logged-on substate.  It's a lot easier to keep track of it standing alone.
            m_bLoggedOn.RegisterState(true);
            m_bLoggedOn.RegisterState(false);
            // Starts logged off, with the stack shut down, so the resultant state begins as
            // whatever the default IcaStackStateEnum value is until the first recalculation.
            m_bLoggedOn.State = false;

            // Register StackManager stack state substate.  It's a lot easier to keep track of it standing alone.
            m_stackState.RegisterState(StackManager.StackState.Connected);
            m_stackState.RegisterState(StackManager.StackState.Idle);
            m_stackState.RegisterState(StackManager.StackState.Listening);
            m_stackState.RegisterState(StackManager.StackState.Shutdown);
            m_stackState.State = StackManager.StackState.Shutdown;

            m_sessionType.RegisterState(SessionType.Console);
            m_sessionType.RegisterState(SessionType.Ica);
            // The default is that we're ICA.  Master-side RDP clients will be ICA everywhere.
            // We're creating a frankenvillain ICA/RDP status system above here without really thinking it
            // through.
            if (m_protocolType == ProtocolType.Ica)
            {
                m_sessionType.State = SessionType.Ica;
            }
            else
            {
                // Rdp is assigned here but never registered as a value in m_sessionType.
                m_sessionType.State = SessionType.Rdp;
            }
        }


        /// <summary>
        /// Returns the aggregated stack manager state, represented in a "public" format.
        /// </summary>
        public IcaStackStateEnum State
        {
            get
            {
                IcaStackStateEnum result;
                lock (m_stateLock)
                {
                    result = m_resultant;
                }
                return result;
            }
        }


        /// <summary>
        /// Returns true if the user has logged on.
        /// </summary>
        public bool UserLoggedOn
        {
            get
            {
                bool result;
                lock (m_stateLock)
                {
                    result = m_bLoggedOn.State;
                }
                return result;
            }
        }


        /// <summary>
        /// Returns true if the user is logged on in a non-console session whose stack is idle.
        /// </summary>
        public bool IsDisconnected
        {
            get
            {
                bool result;
                lock (m_stateLock)
                {
                    // Console sessions are excluded, because an idle stack there is normal and
                    // does not mean disconnected.
                    if (m_bLoggedOn.State && m_sessionType.State != SessionType.Console &&
                        m_stackState.State == StackManager.StackState.Idle)
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                    }
                }
                return result;
            }
        }


        /// <summary>
        /// Waits for the logged-on substate to reach one of the values selected in subStates.
        /// </summary>
        public bool WaitOnLoggedInState(Substates subStates, int timeoutMs, ref bool newState)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(),
                                                   FunctionTraceLevel.Full);

            // An empty selection, or one with only stack bits set, returns false at once without
            // waiting.
            List<bool> states = new List<bool>();

            if ((subStates & Substates.LoggedOff) == Substates.LoggedOff)
            {
                states.Add(false);
            }

            if ((subStates & Substates.LoggedOn) == Substates.LoggedOn)
            {
                states.Add(true);
            }

            bool bResult = false;
            if (states.Count > 0)
            {
                // newState is passed by ref, so it keeps the caller's value unless the wait writes
                // to it.
                bResult = m_bLoggedOn.Wait(states, timeoutMs, ref newState);
            }

            ft.Exit("Return:{0}", bResult);
            return bResult;
        }


        public bool WaitForStackState(Substates states, int timeoutMs, ref StackManager.StackState newState)
        {
            bool bWaitTimedOut;
            return WaitForStackState(states, timeoutMs, ref newState, out bWaitTimedOut);
        }


        public bool WaitForStackState(Substates states, int timeoutMs, ref StackManager.StackState newState, 
                                      out bool bWaitTimedOut)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(),
                                                   FunctionTraceLevel.Full);

            bWaitTimedOut = false;
            List<StackManager.StackState> stackStates = new List<StackManager.StackState>();

            if ((states & Substates.StackIdle) == Substates.StackIdle)
            {
                stackStates.Add(StackManager.StackState.Idle);
            }

            if ((states & Substates.StackListening) == Substates.StackListening)
            {
                stackStates.Add(StackManager.StackState.Listening);
            }

            if ((states & Substates.StackConnected) == Substates.StackConnected)
            {
                stackStates.Add(StackManager.StackState.Connected);
            }

            if ((states & Substates.StackShutdown) == Substates.StackShutdown)
            {
                stackStates.Add(StackManager.StackState.Shutdown);
            }

            bool bResult = false;
            if (stackStates.Count > 0)
            {
                // bWaitTimedOut lets callers tell a timeout apart from other false results.
                bResult = m_stackState.Wait(stackStates, timeoutMs, ref newState, out bWaitTimedOut);
            }

            ft.Exit("Return:{0}", bResult);
            return bResult;
        }


        public void NotifyLogon()
        {
            // The states are read for tracing before the lock is taken, so the logged values may
            // be stale.
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), 
                                                   FunctionTraceLevel.Short,
                                                   "Current logon state={0}, stack state={1}",
                                                   m_bLoggedOn.State, m_stackState.State);
            lock (m_stateLock)
            {
                // A repeated logon does nothing, which keeps the session type from being
                // reclassified.
                if (!m_bLoggedOn.State)
                {
                    m_bLoggedOn.State = true;
                    if (m_stackState.State == StackManager.StackState.Connected)
                    {
                        // A logon that arrives while the stack is connected is taken to be a
                        // remote ICA session.
                        m_sessionType.State = SessionType.Ica;
                    }
                    else
                    {
                        // Make sure that if the stack state is Idle we don't set the session type to Rdp.  We do this
                        // because for master-side RDP connections, we don't use the RDP codebase for everything.  There
                        // may be a more graceful way to do this with just the stack state instead of with both that and
                        // a local "hack" variable.
                        if (m_protocolType == ProtocolType.Rdp &&
                            m_stackState.State != StackManager.StackState.Idle)
                        {
                            m_sessionType.State = SessionType.Rdp;
                        }
                        else
                        {
                            // By default, if we're getting this message we're running on the console
                            m_sessionType.State = SessionType.Console;
                        }
                    }
                    RecalculateResultantState();
                }
            }
            // Called outside m_stateLock so that subscriber callbacks cannot deadlock against
            // state updates. When nothing changed, the queue is empty and only the cache is
            // refreshed.
            NotifyNewState();

            ft.Exit();
        }


        public void NotifyLogoff()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(),
                                                   FunctionTraceLevel.Short,
                                                   "Current logon state={0}", m_bLoggedOn.State);

            // For RDP, a logoff puts the stack back into the Idle state before the logon state is cleared.
            if (m_protocolType == ProtocolType.Rdp)
            {
                // This runs before the logon flag is cleared, so recalculation briefly sees a
                // logged-on user with an idle stack and may queue Disconnected ahead of the
                // logged-off state.
                SetStackState(StackManager.StackState.Idle, StackManager.ListenSubstate.Normal);
            }

            lock (m_stateLock)
            {
                if (m_bLoggedOn.State)
                {
                    m_bLoggedOn.State = false;
                    RecalculateResultantState();
                }
            }

            NotifyNewState();
            ft.Exit();
        }


        public void NotifyUnlock()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), 
                                                   FunctionTraceLevel.Short,
                                                   "Current logon state={0}, session type={1}, stack state={2}",
                                                   m_bLoggedOn.State, m_sessionType.State, m_stackState.State);
            lock (m_stateLock)
            {
                // An unlock on a logged-on session whose stack is not connected moves it to the
                // console. With a connected stack it stays remote.
                if (m_bLoggedOn.State && m_sessionType.State != SessionType.Console &&
                    m_stackState.State != StackManager.StackState.Connected)
                {
                    m_sessionType.State = SessionType.Console;
                    RecalculateResultantState();
                }
            }
            NotifyNewState();

            ft.Exit();
        }


        public void SetStackState(StackManager.StackState stackState, StackManager.ListenSubstate listenSubstate)
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(),
                                                   FunctionTraceLevel.Short,
                                                   "New stack state={0}, curr state={1}, curr logon state={2}",
                                                   stackState, m_stackState.State, m_bLoggedOn.State);
            lock (m_stateLock)
            {
                // Setting the current stack state again does nothing. The listen substate is then
                // also left unchanged, even if it differs.
                if (stackState != m_stackState.State)
                {
                    m_stackState.State = stackState;
                    m_listenSubstate = listenSubstate;
                    // A logged-on user whose stack becomes connected is treated as an ICA session
                    // whatever the session type was before.
                    if (m_bLoggedOn.State && m_stackState.State == StackManager.StackState.Connected)
                    {
                        m_sessionType.State = SessionType.Ica;
                    }
                    RecalculateResultantState();
                }
            }
            NotifyNewState();

            ft.Exit();
        }


        // This is a function that takes a session type, a logon state, and a stack state, and watches the state
        // transition diagram around based on those inputs.
        private void RecalculateResultantState()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(),
                                                   FunctionTraceLevel.Short,
                                                   "Current state={0}", m_resultant);
            
            IcaStackStateEnum oldState = m_resultant;
            StateChangeArgs e;

            // Convert our three-substate situation into a single value for determining the state.
            if (m_bLoggedOn.State)
            {
                if (m_sessionType.State == SessionType.Console)
                {
                    // For example, logged on at the console with the stack Listening gives
                    // Listening. Any other stack state gives ConsoleLoggedIn.
                    if (m_stackState.State == StackManager.StackState.Listening)
                    {
                        m_resultant = IcaStackStateEnum.Listening;
                    }
                    else
                    {
                        m_resultant = IcaStackStateEnum.ConsoleLoggedIn;
                    }
                }
                else
                {
                    if (m_stackState.State == StackManager.StackState.Idle)
                    {
                        m_resultant = IcaStackStateEnum.Disconnected;
                    }
                    else if (m_stackState.State == StackManager.StackState.Connected)
                    {
                        m_resultant = IcaStackStateEnum.Active;
                    }
                    else
                    {
                        if (m_sessionType.State == SessionType.Ica)
                        {
                            m_resultant = StackStateToPublicEquiv(m_stackState.State);
                            // A listening stack in the Acr substate is reported as Reconnecting
                            // instead of Listening.
                            if (m_resultant == IcaStackStateEnum.Listening &&
                                m_listenSubstate == StackManager.ListenSubstate.Acr)
                            {
                                m_resultant = IcaStackStateEnum.Reconnecting;
                            }
                        }
                        else
                        {
                            // In this case we have a loggedon state, so we're not stuck in ACR reconnection.
                            // Furthermore, the session type isn't ICA or Console, so it has to be RDP.  At
                            // this point, we haven't decided on a combination of session type and stack state
                            // that would let this code go into StackStateToPublicEquiv(), so the only way
                            // would be to call that function with Rdp, causing us to switch over its default.
                            // To keep it simple and clean, however, we now simply set the resultant code to
                            // show that the "software" in Session 1 is (or should be) active.
                            m_resultant = IcaStackStateEnum.Active;
                        }
                    }
                }
            }
            else
            {
                // When logged off, the stack alone decides the state. For example, Idle gives
                // Available and Shutdown gives Offline.
                m_resultant = StackStateToPublicEquiv(m_stackState.State);
            }

            // If we are in a new resultant state, queue the new state for subscribers.
            if (m_resultant != oldState)
            {
                e = new StateChangeArgs(oldState, m_resultant);
                // The queue has its own lock because it is drained by NotifyNewState outside
                // m_stateLock.
                lock (m_stateQueueLock)
                {
                    m_stateChanges.Enqueue(e);
                }
            }
            ft.Exit("Final state={0}", m_resultant);
        }


        /// <summary>
        /// Notifies subscribers about state changes.
        /// </summary>
        private void NotifyNewState()
        {
            FunctionTrace ft = FunctionTrace.Enter(MethodBase.GetCurrentMethod(), FunctionTraceLevel.Full);
            lock (m_stateQueueLock)
            {
                while (m_stateChanges.Count > 0)
                {
                    StateChangeArgs e = m_stateChanges.Dequeue();
                    // Events are invoked while the queue lock is held, so a handler that sets
                    // state on this manager will block other notifiers until it returns.
                    if (e != null && StateChanged != null)
                    {
                        StateChanged(e);
                    }
                }

                // The cache is written on every notify call, even when no change was queued.
                // m_resultant is read here without m_stateLock.
                Single<HotCache>.instance.ResultantSdkState = m_resultant;
                Single<HotCache>.instance.SessionLoggedOn = m_bLoggedOn.State;
            }
            ft.Exit();
        }


        private IcaStackStateEnum StackStateToPublicEquiv(StackManager.StackState state)
        {
            // Any unexpected stack value maps to Available.
            IcaStackStateEnum result = IcaStackStateEnum.Available;
            switch (state)
            {
                case StackManager.StackState.Idle:
                    result = IcaStackStateEnum.Available;
                    break;
                case StackManager.StackState.Listening:
                    result = IcaStackStateEnum.Listening;
                    break;
                case StackManager.StackState.Connected:
                    result = IcaStackStateEnum.Connected;
                    break;
                case StackManager.StackState.Shutdown:
                    result = IcaStackStateEnum.Offline;
                    break;
            }
            return result;
        }


        public delegate void StateChangeNotification(StateChangeArgs args);
        public event StateChangeNotification StateChanged;

        private SubstateManager<bool> m_bLoggedOn = new SubstateManager<bool>();
        private SubstateManager<SessionType> m_sessionType = new SubstateManager<SessionType>();
        private SubstateManager<StackManager.StackState> m_stackState = new SubstateManager<StackManager.StackState>();
        private Queue<StateChangeArgs> m_stateChanges = new Queue<StateChangeArgs>();
        private object m_stateQueueLock = new object();

        private object m_stateLock;
        private StackManager.ListenSubstate m_listenSubstate;
        private IcaStackStateEnum m_resultant;
        private ProtocolType m_protocolType;
    }
}
