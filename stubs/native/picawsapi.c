/*
 * Stand-in for picaWsApi.dll, the PICA session API of the desktop agent (built as
 * libpicawsapi.so; 007 maps "picaWsApi.dll" to it in Obrotro.HDX.WMI.Provider.dll.config).
 * This machine has one session, the console session 1, and the provider runs in it.
 * A virtual channel <NAME> is open in session <ID> when the file
 *   /dev/shm/ObrotroIcaChannel_<ID>_<NAME>       (NAME without its trailing blanks)
 * exists; the handle is an open file descriptor of it, which kernel32's DeviceIoControl answers
 * from (the file holds the channel driver's answer) and CloseHandle closes.
 * Caller: 007 (Session, VC.VirtualChannel, VC.Graphics).
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#define CONSOLE_SESSION 1

/* DWORD PICAGetCurrentSessionId(DWORD *pCurrentSessionId): 0 on success. */
uint32_t PICAGetCurrentSessionId(uint32_t *sessionId)
{
    if (!sessionId)
        return 87; /* ERROR_INVALID_PARAMETER */
    *sessionId = CONSOLE_SESSION;
    return 0;
}

/* BOOL PICAIsPICASession(HANDLE, DWORD sessionId, BOOL *pIsValid) */
int PICAIsPICASession(void *server, uint32_t sessionId, int *isValid)
{
    if (!isValid)
        return 0;
    *isValid = sessionId == CONSOLE_SESSION;
    return 1;
}

/* Path of the device file of a channel; the name loses its trailing blanks. */
static int channel_path(char *path, size_t size, uint32_t sessionId, const char *name)
{
    size_t length;
    if (!name || !*name)
        return 0;
    length = strlen(name);
    while (length > 0 && name[length - 1] == ' ')
        length--;
    return snprintf(path, size, "/dev/shm/ObrotroIcaChannel_%u_%.*s", sessionId, (int)length, name) < (int)size;
}

/* HANDLE PICAVirtualOpen(HANDLE serverHandle, DWORD sessionId, LPCSTR pVirtualName):
   NULL when the channel is not open in the session. */
intptr_t PICAVirtualOpen(void *server, uint32_t sessionId, const char *virtualName)
{
    char path[256];
    int fd;
    if (!channel_path(path, sizeof path, sessionId, virtualName)) {
        errno = EINVAL;
        return 0;
    }
    fd = open(path, O_RDWR);
    return fd < 0 ? 0 : fd;
}

/* DWORD PICASendMessage(HANDLE, DWORD sessionId, LPWSTR title, DWORD titleBytes, LPWSTR message, DWORD messageBytes,
   DWORD style, DWORD timeout, DWORD *response, BOOL wait): 0 on success. The message box of the session is
   this service's standard error; the answer is IDOK (1) when waited for, else IDASYNC (32001). */
uint32_t PICASendMessage(void *server, uint32_t sessionId, const uint16_t *title, uint32_t titleBytes,
                         const uint16_t *message, uint32_t messageBytes, uint32_t style, uint32_t timeout,
                         uint32_t *response, int wait)
{
    const uint16_t *parts[2] = { title, message };
    int i, j;
    if (!response)
        return 87; /* ERROR_INVALID_PARAMETER */
    fprintf(stderr, "picawsapi: message to session %u:", sessionId);
    for (i = 0; i < 2; i++) {
        fputc(' ', stderr);
        for (j = 0; parts[i] && parts[i][j]; j++)
            fputc(parts[i][j] < 128 ? (int)parts[i][j] : '?', stderr);
    }
    fputc('\n', stderr);
    *response = wait ? 1 : 32001;
    return 0;
}
