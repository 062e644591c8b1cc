/*
 * Binds two native ctxprn.dll exports that take a session id and return nothing, one for session
 * disconnect and one for session terminate.
 */
using System.Runtime.InteropServices;

namespace Obrotro.Portica
{
    static class CtxPrn
    {
        [DllImport("ctxprn.dll", EntryPoint = "CtxPrnDisconnectSession")]
        internal static extern void DisconnectSession(uint sessionId);

        [DllImport("ctxprn.dll", EntryPoint = "CtxPrnTerminateSession")]
        internal static extern void TerminateSession(uint sessionId);
}
}
