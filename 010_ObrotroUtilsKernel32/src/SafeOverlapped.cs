using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace Obrotro.Utils.Kernel32
{
    /// <summary>
    /// A native OVERLAPPED structure in unmanaged memory, signalled through its own manual-reset event.
    /// </summary>
    public class SafeOverlapped : SafeDispose
    {
        private static readonly Dictionary<IntPtr, SafeOverlapped> s_live = new Dictionary<IntPtr, SafeOverlapped>();
        private IntPtr m_native;
        private Thread m_reading;

        public SafeOverlapped()
        {
            Event = new EventWaitHandle(false, EventResetMode.ManualReset);
            NativeOverlapped overlapped = new NativeOverlapped();
            overlapped.EventHandle = Event.SafeWaitHandle.DangerousGetHandle();
            m_native = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeOverlapped)));
            Marshal.StructureToPtr(overlapped, m_native, false);
            lock (s_live)
            {
                s_live[m_native] = this;
            }
        }

        /// <summary>
        /// Starts a read of size bytes from file into buffer on a thread of the SafeOverlapped
        /// whose structure is native; the thread signals Event when the read is done. False when
        /// native is no live SafeOverlapped.
        /// </summary>
        internal static bool ReadOnThread(IntPtr file, IntPtr buffer, uint size, IntPtr native)
        {
            SafeOverlapped overlapped;
            lock (s_live)
            {
                if (!s_live.TryGetValue(native, out overlapped))
                {
                    return false;
                }
            }
            overlapped.Event.Reset();
            Marshal.WriteIntPtr(native, new IntPtr(0x103)); // STATUS_PENDING until the read ends
            overlapped.m_reading = new Thread(() =>
            {
                uint actual = 0;
                Kernel32.ReadFile(file, buffer, size, ref actual, native);
                try
                {
                    overlapped.Event.Set();
                }
                catch (ObjectDisposedException)
                {
                }
            });
            overlapped.m_reading.IsBackground = true;
            overlapped.m_reading.Start();
            return true;
        }

        public EventWaitHandle Event { get; }

        /// <summary>
        /// Address of the OVERLAPPED structure to pass to overlapped I/O calls.
        /// </summary>
        public IntPtr Native => m_native;

        /// <summary>
        /// The result of the operation last started with this structure (GetOverlappedResult);
        /// wait blocks until it completes.
        /// </summary>
        public bool GetResult(IntPtr handle, bool wait, ref uint actual)
        {
            return Kernel32.GetOverlappedResult(handle, m_native, ref actual, wait);
        }

        protected override void SafeDisposeObj(bool disposing)
        {
            lock (s_live)
            {
                s_live.Remove(m_native);
            }
            // A read on a thread writes into the structure until it ends (its handle was closed).
            if (m_reading != null)
            {
                m_reading.Join(5000);
            }
            Marshal.FreeHGlobal(m_native);
            m_native = IntPtr.Zero;
            if (disposing)
            {
                Event.Dispose();
            }
        }
    }
}
