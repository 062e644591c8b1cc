extern alias portica;
using portica::Obrotro.Portica;
using Xunit;

namespace Tests.PorticaIca
{
    /// <summary>
    /// Printing session state: logon, shell launches, stack changes (the session's printers are
    /// disconnected through ctxprn) and logoff move the state that HotCache publishes.
    /// </summary>
    public class PrintingTests
    {
        [Fact]
        public void SessionStateFollowsLogonShellStackAndLogoff()
        {
            PrintManager printing = new PrintManager();
            HotCache cache = Single<HotCache>.instance;
            printing.NotifyNewSession(3);
            printing.SetStackState(StackManager.StackState.Idle);
            printing.NotifyLogon();
            Assert.Equal(PrintManager.SessionState.Idle, cache.PrintSessionState);
            printing.NotifyLaunchShell();
            Assert.Equal(PrintManager.SessionState.Connected, cache.PrintSessionState);
            // A stack change disconnects the session's printers (CtxPrnDisconnectSession).
            printing.SetStackState(StackManager.StackState.Connected);
            Assert.Equal(PrintManager.SessionState.Disconnected, cache.PrintSessionState);
            printing.NotifyLaunchShell();
            Assert.Equal(PrintManager.SessionState.Reconnected, cache.PrintSessionState);
            printing.NotifyLogoff();
            Assert.Equal(PrintManager.SessionState.Ended, cache.PrintSessionState);
            // A second end (unlock after logoff) goes back to idle; while the stack is shut down,
            // a logon leaves the state as it is.
            printing.NotifyUnlock();
            Assert.Equal(PrintManager.SessionState.Idle, cache.PrintSessionState);
            printing.NotifyLaunchShell();
            printing.SetStackState(StackManager.StackState.Shutdown);
            Assert.Equal(PrintManager.SessionState.Connected, cache.PrintSessionState);
            printing.NotifyLogon();
            Assert.Equal(PrintManager.SessionState.Connected, cache.PrintSessionState);
        }
    }
}
