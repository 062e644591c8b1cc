using System;
using System.Threading;

namespace Obrotro.Fenvavel.DorraZo
{
    /// <summary>
    /// Source of time and timers, so that tests can supply their own (see <see cref="Win32TimerFactory"/>).
    /// </summary>
    public interface ITimerFactory
    {
        DateTime Now { get; }
        bool SignalAndWait(WaitHandle signalHandle, WaitHandle waitHandle, int timeoutMS);
        ITimer CreateTimer(TimerCallback callback, object state, long dueTime, long period);
        ITimer CreateTimer(TimerCallback callback, object state, TimeSpan delay, TimeSpan period);
    }
}
