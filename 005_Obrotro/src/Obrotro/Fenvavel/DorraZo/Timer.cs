/*
 * Puts System.Threading.Timer behind the abstract ITimer, so that timers, the clock and
 * signal-and-wait are all reached through Win32TimerFactory. The factory's two CreateTimer
 * overloads build a private Win32Timer that forwards each Change and Dispose call straight to its
 * wrapped timer. That timer runs the callback with the given state once the due time passes, and
 * then again every period.
 */
using System;
using System.Security.Permissions;
using System.Threading;

namespace Obrotro.Fenvavel.DorraZo 
{
    #region Timer/Timer Factory
    
    public abstract class ITimer : IDisposable
    {
        /// <summary>
        /// Timeout.Infinite is -1, so Never is minus one millisecond, which System.Threading.Timer
        /// takes as an infinite delay or period, disabling the callback or its repeats.
        /// </summary>
        public static readonly TimeSpan Never = new TimeSpan(0, 0, 0, 0, Timeout.Infinite);

        public abstract void Change(long dueTime, long period);
        public abstract void Change(TimeSpan delay, TimeSpan period);

        protected abstract void Dispose(bool isDisposing);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public class Win32TimerFactory : ITimerFactory
    {
        public DateTime Now
        {
            // Reports UTC time, not local time.
            get { return DateTime.UtcNow; }
        }

        public bool SignalAndWait(WaitHandle signalHandle, WaitHandle waitHandle, int timeoutMS)
        {
            // Passing false leaves the synchronization domain alone. The call returns true when
            // waitHandle is signalled and false if the timeout passes first.
            return WaitHandle.SignalAndWait(signalHandle, waitHandle, timeoutMS, false);
        }

        public ITimer CreateTimer(TimerCallback callback, object state, long dueTime, long period)
        {
            return new Win32Timer(callback, state, dueTime, period);
        }

        public ITimer CreateTimer(TimerCallback callback, object state, TimeSpan delay, TimeSpan period)
        {
            return new Win32Timer(callback, state, delay, period);
        }

        private sealed class Win32Timer : ITimer
        {
            private readonly System.Threading.Timer timer;

            public Win32Timer(TimerCallback callback, object state, long dueTime, long period)
            {
                timer = new System.Threading.Timer(callback, state, dueTime, period);
            }

            public Win32Timer(TimerCallback callback, object state, TimeSpan delay, TimeSpan period)
            {
                timer = new System.Threading.Timer(callback, state, delay, period);
            }

            public override void Change(long dueTime, long period)
            {
                timer.Change(dueTime, period);
            }

            public override void Change(TimeSpan delay, TimeSpan period)
            {
                timer.Change(delay, period);
            }

            protected override void Dispose(bool isDisposing)
            {
                // Disposes the wrapped timer whatever isDisposing is, so no further callbacks are
                // scheduled after this call.
                timer.Dispose();
            }
        }
    }
    #endregion // Timer
}
