/*
 * Checks two timing helpers. A timer factory's timers keep passing their state to the callback
 * until Change disarms them, the factory's clock reads UTC, and its SignalAndWait sets one handle
 * and then waits on another. A retry algorithm's timeouts double from a start value up to a cap,
 * begin again after Reset, and reject invalid constructor arguments.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Obrotro.Fenvavel.DorraZo;
using Xunit;

namespace Tests.DorraZo
{
    public class TimerFactoryTests
    {
        [Fact]
        public void TimersFireRepeatAndStop()
        {
            ITimerFactory factory = new Win32TimerFactory();
            var fired = new List<object>();
            using (var ticked = new AutoResetEvent(false))
            using (ITimer timer = factory.CreateTimer(state => { lock (fired) fired.Add(state); ticked.Set(); }, "s", TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(50)))
            {
                Assert.True(ticked.WaitOne(10000));
                Assert.True(ticked.WaitOne(10000));
                // Passing Never as both due time and period stops further ticks; the sleep lets
                // any tick already under way land before the event is reset.
                timer.Change(ITimer.Never, ITimer.Never);
                Thread.Sleep(1000);
                ticked.Reset();
                Assert.False(ticked.WaitOne(500));
                Assert.All(fired, state => Assert.Equal("s", state));
            }
            Assert.Equal(DateTimeKind.Utc, factory.Now.Kind);

            using (var signal = new AutoResetEvent(false))
            using (var other = new ManualResetEvent(true))
            {
                // SignalAndWait sets the first handle and reports whether the second is signaled
                // within 100 ms: true while the manual event is set, false once it has been reset.
                Assert.True(factory.SignalAndWait(signal, other, 100));
                Assert.True(signal.WaitOne(0));
                other.Reset();
                Assert.False(factory.SignalAndWait(signal, other, 100));
            }
        }
    }

    public class RetryAlgorithmTests
    {
        [Fact]
        public void BackoffDoublesUpToTheMaximumAndResetStartsAgain()
        {
            IRetryAlgorithm retry = new SimpleBinaryExponentialRetryAlgorithm(3, 3, 20);
            // Worked sequence: 3, then 3*2=6, then 12, then 24 is capped to 20, and every later
            // call stays at 20.
            Assert.Equal(new[] { 3, 6, 12, 20, 20 }, new[] { retry.NextRetryTimeout(null), retry.NextRetryTimeout(null), retry.NextRetryTimeout(null), retry.NextRetryTimeout(null), retry.NextRetryTimeout(null) });
            retry.Reset();
            Assert.Equal(3, retry.NextRetryTimeout(null));

            // A negative maximum means no cap: doubling stops short of overflowing.
            IRetryAlgorithm uncapped = new SimpleBinaryExponentialRetryAlgorithm(int.MaxValue / 2 + 1, int.MaxValue / 2 + 1, -1);
            Assert.Equal(int.MaxValue / 2 + 1, uncapped.NextRetryTimeout(null));
            // Doubling 1073741824 would give 2^31, one past int.MaxValue, so the value is clamped
            // to int.MaxValue instead of wrapping negative.
            Assert.Equal(int.MaxValue, uncapped.NextRetryTimeout(null));

            // The three rejected cases: a zero first argument, a second argument below the first,
            // and a second argument above the cap.
            Assert.Throws<ArgumentOutOfRangeException>(() => new SimpleBinaryExponentialRetryAlgorithm(0, 1, 5));
            Assert.Throws<ArgumentOutOfRangeException>(() => new SimpleBinaryExponentialRetryAlgorithm(3, 2, 5));
            Assert.Throws<ArgumentOutOfRangeException>(() => new SimpleBinaryExponentialRetryAlgorithm(3, 6, 5));
        }
    }
}
