using System;
using System.Threading;

namespace Obrotro.Utils.Kernel32
{
    /// <summary>
    /// Base of the disposable wrappers: SafeDisposeObj runs exactly once, from Dispose
    /// (disposing = true) or from the finalizer (disposing = false).
    /// </summary>
    public abstract class SafeDispose : IDisposable
    {
        private int m_disposed = 0;

        ~SafeDispose()
        {
            DisposeOnce(false);
        }

        public void Dispose()
        {
            DisposeOnce(true);
            GC.SuppressFinalize(this);
        }

        private void DisposeOnce(bool disposing)
        {
            if (Interlocked.Exchange(ref m_disposed, 1) == 0)
            {
                SafeDisposeObj(disposing);
            }
        }

        /// <summary>
        /// Releases the object's resources; managed members only when disposing is true.
        /// </summary>
        protected abstract void SafeDisposeObj(bool disposing);
    }
}
