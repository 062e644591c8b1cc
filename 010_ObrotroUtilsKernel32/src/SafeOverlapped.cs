using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Obrotro.Utils.Kernel32
{
    /// <summary>
    /// A native OVERLAPPED structure in unmanaged memory, signalled through its own manual-reset event.
    /// </summary>
    public class SafeOverlapped : SafeDispose
    {
        private IntPtr m_native;

        public SafeOverlapped()
        {
            Event = new EventWaitHandle(false, EventResetMode.ManualReset);
            NativeOverlapped overlapped = new NativeOverlapped();
            overlapped.EventHandle = Event.SafeWaitHandle.DangerousGetHandle();
            m_native = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(NativeOverlapped)));
            Marshal.StructureToPtr(overlapped, m_native, false);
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
            Marshal.FreeHGlobal(m_native);
            m_native = IntPtr.Zero;
            if (disposing)
            {
                Event.Dispose();
            }
        }
    }
}
