using System;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;

using Obrotro.Utils.Diagnostics;
using Obrotro.Portica.Sdk;

namespace Obrotro.Portica {
    /// <summary>
    /// Manages logon and session state synchronization between PICA and PortPrn.
    /// </summary>
    class PrintManager {

        /// <summary>
        /// Holds session state.
        /// </summary>
        internal enum SessionState {
            Idle,           // Initial state before first call to NotifyLogon
            Connected,      // 1st printer connect
            Reconnected,    // N'th printer connect (N > 1)
            Disconnected,   // 1st printer connect after printer disconnect
            Ended           // NotifyLogoff called before next printer connect
        }

        public void NotifyLogon() {

            FunctionTrace trace = Enter(MethodBase.GetCurrentMethod());
            
            // Only the first logon after a logoff resets state to Idle. A repeated NotifyLogon
            // while logged on does nothing.
            lock (m_lock) {
                if (m_loggedOn == false) {

                    // While the stack is in Shutdown, the printer state is left as it is, though
                    // the logon is still recorded.
                    if (m_stackState != StackManager.StackState.Shutdown)
                    {
                        SetState(SessionState.Idle);
                    }

                    m_loggedOn = true;
                }
            }

            Exit(trace);
        }

        public void NotifyLogoff() {

            FunctionTrace trace = Enter(MethodBase.GetCurrentMethod());

            lock (m_lock) {

                m_loggedOn = false;

                EndSession();
            }

            Exit(trace);
        }

        public void NotifyUnlock()
        {
            FunctionTrace trace = Enter(MethodBase.GetCurrentMethod());

            lock (m_lock)
            {
                // A stack state other than Shutdown means the logon was processed. Ending the session here keeps PICA and
                // PrintNotify from hanging when XPe is logged on as a server connection begins.
                if (m_stackState != StackManager.StackState.Shutdown)
                {
                    EndSession();
                }
            }

            Exit(trace);
        }

        public void NotifyLaunchShell() {

            FunctionTrace trace = Enter(MethodBase.GetCurrentMethod());

            lock (m_lock) {

                // After a disconnect, the next shell launch counts as a reconnect. In every other
                // state it counts as a first connect.
                SetState(m_sessionState != SessionState.Disconnected ? SessionState.Connected : SessionState.Reconnected);
            }

            Exit(trace);
        }

        public void NotifyNewSession(uint SessionId) {

            FunctionTrace trace = Enter(MethodBase.GetCurrentMethod());

            lock (m_lock) {

                trace.Log("Received notification for session {0}", SessionId);

                m_sessionId = SessionId;
            }

            Exit(trace);
        }

        public void SetStackState(StackManager.StackState newStackState) {

            FunctionTrace trace = Enter(MethodBase.GetCurrentMethod(), newStackState);
            
            lock (m_lock) {

                // Disconnect session printers on any stack state change other than shutdown
                if (newStackState != StackManager.StackState.Shutdown) {

                    switch (m_sessionState) {

                        case SessionState.Connected:
                        case SessionState.Reconnected:
                            SetState(SessionState.Disconnected);
                            trace.Log("Disconnecting printers for session {0}", m_sessionId);
                            CtxPrn.DisconnectSession(m_sessionId);
                            break;
                        default:
                            break;
                    }
                }

                m_stackState = newStackState;
            }

            Exit(trace);
        }

        // Moves session state to Ended, or to Idle if the session had already ended
        private void EndSession() {

            switch (m_sessionState) {

                case SessionState.Idle:
                    break;

                case SessionState.Ended:
                    SetState(SessionState.Idle);
                    break;

                default:
                    SetState(SessionState.Ended);
                    break;
            }
        }

        /// <summary>
        /// Must be called with m_lock held. Every caller shown here holds it.
        /// </summary>
        private void SetState(SessionState state) {

            m_sessionState = state;
            Single<HotCache>.instance.PrintSessionState = state;
        }

        private FunctionTrace Enter(MethodBase method) {

            return FunctionTrace.Enter(method, FunctionTraceLevel.Full,
                                       "Printers={0}, Stack={1}",
                                       m_sessionState, m_stackState);
        }

        private FunctionTrace Enter(MethodBase method, StackManager.StackState newStackState) {

            return FunctionTrace.Enter(method, FunctionTraceLevel.Full,
                                       "Printers={0}, Stack={1}, NewStack={2}",
                                       m_sessionState, m_stackState, newStackState);
        }

        private void Exit(FunctionTrace trace) {

            trace.Exit("Printers={0}", m_sessionState);
        }

        private object m_lock = new object();

        /// <summary>
        /// The stack starts in Shutdown, so NotifyLogon leaves the printer state alone and
        /// NotifyUnlock does nothing until SetStackState is first called.
        /// </summary>
        private StackManager.StackState m_stackState = StackManager.StackState.Shutdown;
        private SessionState m_sessionState = SessionState.Idle;
        private bool m_loggedOn = false;
        private uint m_sessionId;
    }
}
