using System;
using System.Collections.Generic;
using System.Threading;

namespace Obrotro.Portica.Sdk
{
    /// <summary>
    /// An EventArgs class for conveying state changes
    /// </summary>
    class StateChangeArgs : EventArgs
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="oldState">Previous state</param>
        /// <param name="newState">New state</param>
        public StateChangeArgs(IcaStackStateEnum oldState, IcaStackStateEnum newState)
        {
            m_oldState = oldState;
            m_newState = newState;
        }

        /// <summary>
        /// The previous state
        /// </summary>
        public IcaStackStateEnum OldState { get { return m_oldState; } }

        /// <summary>
        /// The current state
        /// </summary>
        public IcaStackStateEnum NewState { get { return m_newState; } }

        IcaStackStateEnum m_oldState;
        IcaStackStateEnum m_newState;
    }

    /// <summary>
    /// Tracks a current state of type T and keeps one manual-reset event per registered state. Only
    /// the event of the current state is left set, so waiters can block until any of several states
    /// is reached.
    /// </summary>
    class SubstateManager<T>
    {
        /// <summary>
        /// The current state
        /// </summary>
        private T m_state;

        /// <summary>
        /// Map state -> ManualResetEvent
        /// </summary>
        private Dictionary<T, EventWaitHandle> m_events = new Dictionary<T, EventWaitHandle>();
        /// <summary>
        /// Destructor -- close event waithandles
        /// </summary>
        ~SubstateManager()
        {
            // Finalizer closes the wait handles so the OS events are released when the manager is
            // collected.
            foreach (var pair in m_events)
            {
                if (pair.Value != null)
                {
                    pair.Value.Close();
                }
            }
        }

        /// <summary>
        /// Gets/sets the current state
        /// </summary>
        public T State
        {
            get
            {
                return m_state;
            }

            set
            {
                UpdateState(value);
            }
        }

        /// <summary>
        /// Registers a state
        /// </summary>
        /// <param name="state">The state to register</param>
        public void RegisterState(T state)
        {
            // Registering a state twice keeps the existing event.
            if (!m_events.ContainsKey(state))
            {
                m_events[state] = new EventWaitHandle(EqualityComparer<T>.Default.Equals(state, m_state), EventResetMode.ManualReset);
            }
        }

        /// <summary>
        /// Wait for state change.
        /// </summary>
        /// <param name="states">Wait for any of these states.</param>
        /// <param name="timeoutMs">Timeout in milliseconds after which state is expected to be 'states[0]'; Zero indicating infinite wait.</param>
        /// <param name="newState">New stack state.</param>
        /// <returns>True if a state could be found within the timeout, false if time-out occured.</returns>
        public bool Wait(IList<T> states, int timeoutMs, ref T newState)
        {
            bool bWaitTimedOut;
            return Wait(states, timeoutMs, ref newState, out bWaitTimedOut);
        }

        /// <summary>
        /// Helper method for Wait(status, timeoutMs, newStatus)
        /// </summary>
        /// <param name="states">Wait for any of these states.</param>
        /// <param name="timeoutMs">Timeout in milliseconds after which state is expected to be 'states[0]'; Zero indicating infinite wait.</param>
        /// <param name="newState">New stack state.</param>
        /// <param name="bWaitTimedOut">Indicate if wait timed out.</param>
        /// <returns>True if a state could be found within the timeout, false if time-out occured.</returns>
        public bool Wait(IList<T> states, int timeoutMs, ref T newState, out bool bWaitTimedOut)
        {
            // Unregistered states are skipped. handles and stateList stay index-aligned, so the
            // index WaitAny returns maps straight back to a state.
            List<System.Threading.WaitHandle> handles = new List<System.Threading.WaitHandle>();
            List<T> stateList = new List<T>();
            bWaitTimedOut = false;

            foreach (var state in states)
            {
                if (m_events.ContainsKey(state))
                {
                    handles.Add(m_events[state]);
                    stateList.Add(state);
                }
            }

            bool result = false;
            // When no requested state is registered, the method returns false at once with
            // bWaitTimedOut still false, which tells this apart from a real timeout.
            if (handles.Count > 0)
            {
                try
                {
                    // If several events are already set, WaitAny returns the lowest index. It
                    // throws NotSupportedException for more than 64 handles.
                    int i = System.Threading.WaitHandle.WaitAny(handles.ToArray(), timeoutMs == 0 ? Timeout.Infinite : timeoutMs, true);

                    if (i != System.Threading.WaitHandle.WaitTimeout)
                    {
                        newState = stateList[i];
                        result = true;
                    }
                    else
                    {
                        bWaitTimedOut = true;
                    }
                }
                catch (ArgumentNullException)
                {
                }
                catch (NotSupportedException)
                {
                }
                catch (ArgumentOutOfRangeException)
                {
                }
                catch (AbandonedMutexException)
                {
                }
                catch (ArgumentException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }

            return result;
        }

        /// <summary>
        /// Update the state and signal pending wait-handles if appropriate
        /// </summary>
        /// <param name="state">New state</param>
        private void UpdateState(T state)
        {
            // Assigning the current state again changes nothing and signals no one.
            if (!m_state.Equals(state))
            {
                T oldState = m_state;
                m_state = state;

                // The old state is reset before the new one is set, so at no moment are two state
                // events set together.
                if (m_events.ContainsKey(oldState))
                {
                    m_events[oldState].Reset();
                }
                if (m_events.ContainsKey(m_state))
                {
                    m_events[m_state].Set();
                }
            }
        }
    }
}
