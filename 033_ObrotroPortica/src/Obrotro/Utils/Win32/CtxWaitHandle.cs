using System.Threading;

namespace Obrotro.Utils.Win32
{
    /// <summary>
    /// An unnamed auto-reset event, not signalled at first.
    /// </summary>
    public class CtxWaitHandle : EventWaitHandle
    {
        public CtxWaitHandle() : base(false, EventResetMode.AutoReset)
        {
        }
    }
}
