/* Stand-in for ctxprn.dll, the ICA printing library (built into bin/libctxprn.so; PicaSvc.exe.config
   maps ctxprn.dll to it). PicaSvc (033 PrintManager) tells it when a session's client printers must
   be disconnected or the session's printing ended. This machine has no client printers
   (no print spooler with session printers), so there is nothing to disconnect or end. */
#include <stdint.h>

/* void CtxPrnDisconnectSession(DWORD sessionId) */
void CtxPrnDisconnectSession(uint32_t sessionId)
{
}

/* void CtxPrnTerminateSession(DWORD sessionId) */
void CtxPrnTerminateSession(uint32_t sessionId)
{
}
