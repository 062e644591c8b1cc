/*
 * A small finite state machine that holds named states and, for each event, asks the current state
 * which state comes next. ProcessEvent switches the current state under one static lock shared by
 * every Fsm instance. It then runs the old state's leave handler and the new state's entry handler
 * outside that lock, so handlers can raise new events. States belong to exactly one Fsm and are
 * stored by their name-based hash code.
 */
using System;
using System.Threading;
using System.Reflection;
using System.Collections.Generic;

using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica.FiniteStateMachine
{
    internal class Fsm
    {
        /// <summary>
        /// Holds the given lock from construction until disposal. Used with `using`, it keeps a
        /// block exclusive with every Fsm's ProcessEvent and GetCurrentStateName.
        /// </summary>
        public class LockContext : SafeDispose
        {
            object m_lock;

            public LockContext(object obj)
            {
                m_lock = obj;
                Monitor.Enter(m_lock);
            }
            /// <summary>
            /// Releases the monitor taken in the constructor, on the same thread that must have
            /// entered it.
            /// </summary>
            protected override void SafeDisposeObj(bool disposing)
            {
                Monitor.Exit(m_lock);
            }
        }

        /// <summary>
        /// Static, so events on different machines and sessions are processed one at a time.
        /// </summary>
        static object m_lock; // class global lock so all instances of class are thread safe

        string m_name;
        uint m_sessionId;
        FsmState m_currentState;
        bool m_eventProcessing;
        /// <summary>
        /// Keyed by FsmState.GetHashCode, which is the hash of the state's name.
        /// </summary>
        Dictionary<int, FsmState> m_states;

        static Fsm()
        {
            m_lock = new Object();
        }

        public Fsm(string name, uint sessionId, FsmState initialState)
        {
            m_name = name;
            m_sessionId = sessionId;
            m_states = new Dictionary<int, FsmState>();
            m_eventProcessing = false;
            m_currentState = initialState;
            AddState(initialState);
        }

        #region Entry State

        public string Name
        {
            get
            {
                return m_name;
            }
        }

        public uint SessionId
        {
            get
            {
                return m_sessionId;
            }
        }

        /// <summary>
        /// Adding the same instance again is ignored. A state owned by another Fsm throws. A
        /// different state instance whose name matches one already stored makes Dictionary.Add
        /// throw.
        /// </summary>
        public void AddState(FsmState state)
        {
            FunctionTrace ft = FunctionTrace.FsmEnter(MethodBase.GetCurrentMethod());

            if (state.Owner == this)
            {
                // OK to add state multiple times
                ft.Log("Fsm:{0,15}:State = " + state + " already added.  Skip.", ToString());
                return;
            }
            else if (state.Owner != null)
            {
                throw new Exception("FsmState must be unique for each Fsm class.  This state has already been associated with another Fsm class.");
            }

            state.Owner = this;

            m_states.Add(state.GetHashCode(), state);
            ft.Log("Fsm:{0,15}:State = " + state + " added.", ToString());
        }

        /// <summary>
        /// Returns a disposable guard over the class-wide lock; dispose it to release.
        /// </summary>
        public LockContext AcquireFsmLock()
        {
            return new LockContext(m_lock);
        }

        /// <summary>
        /// Processing event usually involves changing states. This function takes care of the state transition.
        /// </summary>
        /// <param name="evt">Indicate the Event that has occured.</param>
        public void ProcessEvent(object sender, FsmEvent evt, FsmTransitionArg arg)
        {
            FunctionTrace ft = FunctionTrace.FsmEnter(MethodBase.GetCurrentMethod());

            FsmState next = null;
            FsmState leaveState = null;
            FsmState entryState = null;

            lock (m_lock)
            {
                try
                {
                    m_eventProcessing = true;

                    try
                    {
                        // The current state must have been added with AddState, or this lookup
                        // throws KeyNotFoundException. So every state reachable by a transition
                        // needs adding, not just the initial one.
                        next = m_states[m_currentState.GetHashCode()].ProcessEvent(sender, evt, arg);
                    }
                    catch (Exception e)
                    {
                        ft.Log(FormatTransition(m_currentState.ToString(), m_currentState.ToString(), "ProcessEvent raised exception."));
                        ft.Log(e.ToString());
                        // Exceptions from the state's handlers are logged and passed to the
                        // caller. The finally block still clears m_eventProcessing.
                        throw e;
                    }

                    // A null next state, or the same state, leaves the current state unchanged and
                    // runs no entry or leave handlers.
                    if (next != null)
                    {
                        if (m_currentState != next)
                        {
                            ft.Log(FormatTransition(m_currentState.ToString(), next.ToString()));
                            entryState = next;
                            leaveState = m_currentState;
                            m_currentState = next;
                        }
                        else
                        {
                            ft.Log(FormatTransition(m_currentState.ToString(), m_currentState.ToString()));
                        }
                    }
                    else
                    {
                        ft.Log(FormatTransition(m_currentState.ToString(), m_currentState.ToString()));
                    }
                }
                finally
                {
                    m_eventProcessing = false;
                }
            }

            // Process state entry and leave.
            // Out of state lock to avoid a deadlock problem: New event can be triggered
            // within the handler which requires the state lock to be acquired.

            if (leaveState != null && leaveState.LeaveHandler != null)
            {
                // For example, moving from A to B calls A's leave handler with B, then B's entry
                // handler with A, after the lock is released.
                leaveState.LeaveHandler(sender, entryState);
            }
            if (entryState != null && entryState.EntryHandler != null)
            {
                entryState.EntryHandler(sender, leaveState);   
            }
        }

        /// <summary>
        /// Reads the field without taking the lock, unlike GetCurrentStateName.
        /// </summary>
        public FsmState GetCurrentState()
        {
            return m_currentState;
        }

        public string GetCurrentStateName()
        {
            lock (m_lock)
            {
                return m_currentState.Name;
            }
        }

        public override string ToString()
        {
            return m_name + "(" + m_sessionId + ")";
        }

        private string FormatTransition(string current, string next)
        {
            // The {0,15} specifiers right-align each name in a 15-character column so log lines
            // line up.
            return String.Format("Fsm:{0,15}:Transition  curr: {1,15},  next: {2,15}", ToString(), current, next);
        }

        private string FormatTransition(string current, string next, string msg)
        {
            return String.Format("Fsm:{0,15}:Transition  curr: {1,15},  next: {2,15},   {3}", ToString(), current, next, msg);
        }

        #endregion Entry State
    }
}
