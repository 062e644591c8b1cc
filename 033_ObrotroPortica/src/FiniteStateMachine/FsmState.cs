/*
 * Defines a state of the finite state machine and the argument object passed to its handlers. Each
 * state maps an event's name-based hash code to a handler plus success and error target states.
 * FsmState.ProcessEvent runs the matching handler and reads the TransitionResult it sets to choose
 * the next state. Events without an entry go to an optional default handler that never causes a
 * state change. Fsm owns states and applies the state returned here.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using Obrotro.Utils.Diagnostics;
using Obrotro.Utils.Kernel32;

namespace Obrotro.Portica.FiniteStateMachine
{
    internal class FsmTransitionArg : EventArgs
    {
        /// <summary>
        /// Set by FsmState.ProcessEvent to the event being handled, overwriting any value the
        /// caller put there.
        /// </summary>
        public FsmEvent FsmEvent;  // caller can set this when method is invoked
        /// <summary>
        /// A transition handler sets this to true to move to the success state; otherwise the error
        /// state, if any, is used.
        /// </summary>
        public bool TransitionResult; // caller can check this when method returns

        public FsmTransitionArg() {}
        /// <summary>
        /// Copies the event but resets TransitionResult, so the copy starts as not yet succeeded.
        /// </summary>
        public FsmTransitionArg(FsmTransitionArg arg) 
        {
            FsmEvent = arg.FsmEvent;
            TransitionResult = false;
        }
    }

    internal delegate void StateTransitionHandler(object sender, FsmTransitionArg arg);
    internal delegate void StateEntryHandler(object sender, FsmState prev);
    internal delegate void StateLeaveHandler(object sender, FsmState next);

    /// <summary>
    /// Must be added to an Fsm before ProcessEvent is called. The log formatting there calls
    /// m_owner.ToString() and would throw on a null owner.
    /// </summary>
    internal class FsmState
    {
        string m_name;
        Fsm m_owner;
        Dictionary<int, StateTransition> m_transitionHandlerTable;
        StateTransitionHandler m_defaultTransitionHandler;
        StateEntryHandler m_stateEntryHandler;
        StateLeaveHandler m_stateLeaveHandler;

        /// <summary>
        /// One table entry: the handler to run, the state to move to when TransitionResult is true,
        /// and an optional state for when it is false.
        /// </summary>
        class StateTransition
        {
            public StateTransitionHandler Handler;
            public FsmState NextState;
            public FsmState ErrorState;

            public StateTransition(StateTransitionHandler handler, FsmState nextState, FsmState errorState)
            {
                Handler = handler;
                NextState = nextState;
                ErrorState = errorState;
            }
        }

        public FsmState(string name)
            : this(name, null, null, null)
        {
        }

        public FsmState(string name, StateTransitionHandler defaultTransitionHandler)
            : this(name, defaultTransitionHandler, null, null)
        {
        }

        public FsmState(string name, StateTransitionHandler defaultTransitionHandler, StateEntryHandler stateEntryHandler)
            : this(name, defaultTransitionHandler, stateEntryHandler, null)
        {
        }

        public FsmState(string name, StateTransitionHandler defaultTransitionHandler, StateEntryHandler stateEntryHandler, StateLeaveHandler stateLeaveHandler)
        {
            m_name = name;
            m_owner = null;
            m_defaultTransitionHandler = defaultTransitionHandler;
            m_stateEntryHandler = stateEntryHandler;
            m_stateLeaveHandler = stateLeaveHandler;
            m_transitionHandlerTable = new Dictionary<int, StateTransition>();
        }

        public string Name
        {
            get
            {
                return m_name;
            }
        }

        /// <summary>
        /// Set by Fsm.AddState, which uses it to stop one state from joining two machines.
        /// </summary>
        public Fsm Owner
        {
            get
            {
                return m_owner;
            }
            set
            {
                m_owner = value;
            }
        }

        public StateEntryHandler EntryHandler
        {
            get
            {
                return m_stateEntryHandler;
            }
        }

        public StateLeaveHandler LeaveHandler
        {
            get
            {
                return m_stateLeaveHandler;
            }
        }

        /// <summary>
        /// Adds an event-handler pair to the state machine.
        /// </summary>
        /// <param name="evt">Event that triggers function.</param>
        /// <param name="handler">Function to perform when event is detected.</param>
        /// <param name="nextState">Follows function to the next state.</param>
        public virtual void AddTransitionFn(FsmEvent evt, StateTransitionHandler handler, FsmState nextState)
        {
            StateTransition t = new StateTransition(handler, nextState, null);
            // Assigning through the indexer replaces any earlier transition registered for an
            // event with the same name.
            m_transitionHandlerTable[evt.GetHashCode()] = t;
        }

        public virtual void AddTransitionFn(FsmEvent evt, StateTransitionHandler handler, FsmState nextState, FsmState errorState)
        {
            StateTransition t = new StateTransition(handler, nextState, errorState);
            m_transitionHandlerTable[evt.GetHashCode()] = t;
        }


        /// <summary>
        /// Processing event usually involves changing states. This function takes care of the state transition.
        /// </summary>
        /// <param name="evt">Indicate the Event that has occured.</param>
        public FsmState ProcessEvent(object sender, FsmEvent evt, FsmTransitionArg arg)
        {
            // Returns the state to move to, or null for no change. Fsm.ProcessEvent treats null
            // and the current state alike.
            FunctionTrace ft = FunctionTrace.FsmEnter(MethodBase.GetCurrentMethod());

            FsmState newState = null;

            // arg is attached to the state machine for all state transition calls
            FsmTransitionArg tArg = null;
            // A caller-supplied arg is reused so the caller can read TransitionResult and any
            // subclass fields after the call.
            if (arg == null)
            {
                tArg = new FsmTransitionArg();  // if caller doesn't provide arg, the arg is destroyed after state transition is completed.
            }
            else
            {
                tArg = arg; // reused
            }

            tArg.FsmEvent = evt;  // caller can set this when method is invoked
            tArg.TransitionResult = false; // caller can check this when method returns


            StateTransition t;

            // Lookup uses the event's name hash, so a separate FsmEvent instance with the same
            // name still matches.
            if (!m_transitionHandlerTable.TryGetValue(evt.GetHashCode(), out t))
            {
                if (m_defaultTransitionHandler != null)
                {
                    // If event handler not defined for event,
                    // default event handler is called.
                    ft.Log(FormatPreTransition(ToString(), evt.ToString(), "Calling default transition handler."));
                    // The default handler's TransitionResult is ignored; newState stays null, so
                    // the state never changes on this path.
                    m_defaultTransitionHandler(sender, tArg);
                }
                else
                {
                    // Otherwise, state machine does nothing.
                    ft.Log(FormatTransition(ToString(), evt.ToString(), "Default transition handler not found."));
                }
            }
            else 
            {
                // If handler requests state transition
                ft.Log(FormatPreTransition(ToString(), evt.ToString(), "Calling transition handler."));
                t.Handler(sender, tArg);
                if (tArg.TransitionResult)
                {
                    // transition succeeded
                    ft.Log(FormatTransition(ToString(), evt.ToString(), "Transition success."));
                    // NextState may itself be null, in which case the machine stays where it is.
                    newState = t.NextState;
                }
                else
                {
                    // failed transition
                    ft.Log(FormatTransition(ToString(), evt.ToString(), "Transition failure."));
                    // A failed transition without an error state returns null, leaving the machine
                    // in its current state.
                    if (t.ErrorState != null)
                    {
                        ft.Log(String.Format("Fsm:                            Transitioning to Error state: {0,15}", t.ErrorState));
                        newState = t.ErrorState;
                    }
                }
            }

            return newState;
        }

        /// <summary>
        /// Name-based, which is what Fsm uses as the key in its state table.
        /// </summary>
        public override int GetHashCode()
        {
            return m_name.GetHashCode();
        }

        public override string ToString()
        {
            return m_name;
        }

        private string FormatPreTransition(string current, string evt)
        {
            return String.Format("Fsm:{0,15}:Pre Evt Trg curr: {1,15},        evt : {2,15}", m_owner.ToString(), current, evt);
        }

        private string FormatPreTransition(string current, string evt, string msg)
        {
            return String.Format("Fsm:{0,15}:Pre Evt Trg curr: {1,15},        evt : {2,15},   {3}", m_owner.ToString(), current, evt, msg);
        }

        private string FormatTransition(string current, string evt)
        {
            return String.Format("Fsm:{0,15}:Event trig  curr: {1,15},        evt : {2,15}", m_owner.ToString(), current, evt);
        }

        private string FormatTransition(string current, string evt, string msg)
        {
            return String.Format("Fsm:{0,15}:Event trig  curr: {1,15},        evt : {2,15},   {3}", m_owner.ToString(), current, evt, msg);
        }
    }

}
