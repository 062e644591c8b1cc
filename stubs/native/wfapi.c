/*
 * Stand-in for wfapi.dll, the ICA server API of the application server (built as libwfapi.so):
 * its virtual channel calls. Channels are the device files that picawsapi.c describes
 * (/dev/shm/ObrotroIcaChannel_<ID>_<NAME>); a channel handle is the file descriptor itself.
 * Caller: 007 (VC.VirtualChannel, VC.Graphics on xa).
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

/* HANDLE CtxWSVirtualChannelOpen(HANDLE hServer, DWORD SessionId, LPSTR pVirtualName) */
intptr_t CtxWSVirtualChannelOpen(void *server, uint32_t sessionId, const char *virtualName)
{
    char path[256];
    size_t length;
    int fd;
    if (!virtualName || !*virtualName) {
        errno = EINVAL;
        return 0;
    }
    length = strlen(virtualName);
    while (length > 0 && virtualName[length - 1] == ' ')
        length--;
    snprintf(path, sizeof path, "/dev/shm/ObrotroIcaChannel_%u_%.*s", sessionId, (int)length, virtualName);
    fd = open(path, O_RDWR);
    return fd < 0 ? 0 : fd;
}

/* HANDLE CtxWSGetFileHandleFromChannel(HANDLE hChannelHandle) */
intptr_t CtxWSGetFileHandleFromChannel(intptr_t channel)
{
    return channel;
}

/* BOOL CtxWSVirtualChannelClose(HANDLE hChannelHandle) */
int CtxWSVirtualChannelClose(intptr_t channel)
{
    return channel > 0 && close((int)channel) == 0;
}
