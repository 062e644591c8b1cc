/* Stand-in for ctxrpc.dll, the client of the licence server. Built into bin/libctxrpc.so.
   There is no licence server here: the local server opens and answers every component query,
   and the answer is always "not licensed". */
#include <stdint.h>

static int local_server;

void *CtxOpenLocalServer(void)
{
    return &local_server;
}

/* ERROR_SUCCESS with ComponentState FALSE: the server answered, and the component has no licence. */
int CtxQueryCompStatus(void *serverHandle, const uint16_t *componentName, uint32_t *majorVersion,
                       uint32_t *minorVersion, int32_t *componentState)
{
    (void)componentName;
    if (serverHandle != &local_server)
        return 6; /* ERROR_INVALID_HANDLE */
    *majorVersion = 0;
    *minorVersion = 0;
    *componentState = 0;
    return 0;
}

int CtxCloseServer(void *serverHandle)
{
    return serverHandle == &local_server;
}
