/*
 * Stand-in for wtsapi32.dll, the session API (built as libwtsapi32.so). This machine has one
 * session: the console session 1 ("Console", active), whose client is this machine itself
 * (client name = host name, address 127.0.0.1, user = $USER). Strings are UTF-16 (the W calls).
 * Callers: 007 (Session), 033, 036/042 (session lists and client data).
 * WTS_WINSTATION (environment) renames the console session's window station, e.g. "RDP-Tcp#0" when this
 * machine's session is to count as a remote desktop session (the RDP plug-in looks for "RDP-Tcp").
 * WTS_CONSOLE_SESSION (environment) gives the console session another id, e.g. 0 as on a machine before
 * session 0 isolation (PicaSvc builds the XP state machines on Mono, which look for the console as session 0).
 */
#include <errno.h>
#include <stdio.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define CONSOLE_SESSION console_session()
#define WTSActive 0
#define WTSConnected 1
#define WTSDisconnected 4
#define ERROR_INVALID_PARAMETER_ 87

enum { WTSInitialProgram, WTSApplicationName, WTSWorkingDirectory, WTSOEMId, WTSSessionId, WTSUserName,
       WTSWinStationName, WTSDomainName, WTSConnectState, WTSClientBuildNumber, WTSClientName,
       WTSClientDirectory, WTSClientProductId, WTSClientHardwareId, WTSClientAddress, WTSClientDisplay,
       WTSClientProtocolType, WTSClientInfo = 23 };

/* The console session's connect state, changed by WTSDisconnectSession and WTSLogoffSession. */
static int32_t console_state = WTSActive;

/* The console session's id: 1, or the number in WTS_CONSOLE_SESSION. */
static int32_t console_session(void)
{
    const char *id = getenv("WTS_CONSOLE_SESSION");
    return id && *id ? atoi(id) : 1;
}

typedef struct { uint32_t SessionId; uint16_t *pWinStationName; int32_t State; } WTS_SESSION_INFOW;

/* Copies an ASCII string into a new UTF-16 buffer at out (room for max characters). */
static void widen(uint16_t *out, const char *in, size_t max)
{
    size_t i;
    for (i = 0; in && in[i] && i + 1 < max; i++)
        out[i] = (unsigned char)in[i];
    out[i] = 0;
}

static uint16_t *wide_string(const char *in)
{
    size_t n = strlen(in ? in : "") + 1;
    uint16_t *out = calloc(n, sizeof(uint16_t));
    if (out)
        widen(out, in, n);
    return out;
}

static const char *host_name(void)
{
    static char name[64];
    if (!name[0] && gethostname(name, sizeof name - 1) != 0)
        strcpy(name, "localhost");
    return name;
}

/* The console session's window station: "Console", or the name in WTS_WINSTATION. */
static const char *station_name(void)
{
    const char *station = getenv("WTS_WINSTATION");
    return station && *station ? station : "Console";
}

static const char *user_name(void)
{
    const char *user = getenv("USER");
    return user ? user : "";
}

/* BOOL WTSEnumerateSessionsW(HANDLE hServer, DWORD Reserved, DWORD Version,
   PWTS_SESSION_INFOW *ppSessionInfo, DWORD *pCount): one block, freed with WTSFreeMemory. */
int WTSEnumerateSessionsW(void *server, uint32_t reserved, uint32_t version, WTS_SESSION_INFOW **sessions, uint32_t *count)
{
    const char *station = station_name();
    WTS_SESSION_INFOW *info;
    if (!sessions || !count) {
        errno = ERROR_INVALID_PARAMETER_;
        return 0;
    }
    info = calloc(1, sizeof *info + (strlen(station) + 1) * sizeof(uint16_t));
    if (!info)
        return 0;
    info->SessionId = CONSOLE_SESSION;
    info->pWinStationName = (uint16_t *)(info + 1);
    widen(info->pWinStationName, station, strlen(station) + 1);
    info->State = console_state;
    *sessions = info;
    *count = 1;
    return 1;
}

/* BOOL WTSQuerySessionInformationW(HANDLE hServer, DWORD SessionId, WTS_INFO_CLASS WTSInfoClass,
   LPWSTR *ppBuffer, DWORD *pBytesReturned); WTS_CURRENT_SESSION (-1) is the console session. */
int WTSQuerySessionInformationW(void *server, uint32_t sessionId, int infoClass, void **buffer, uint32_t *bytes)
{
    void *out = NULL;
    uint32_t size = 0;
    if (sessionId == 0xFFFFFFFFu)
        sessionId = CONSOLE_SESSION;
    if (!buffer || !bytes || sessionId != CONSOLE_SESSION) {
        errno = ERROR_INVALID_PARAMETER_;
        return 0;
    }
    switch (infoClass) {
    case WTSSessionId:
    case WTSConnectState:
    case WTSClientBuildNumber:
    case WTSClientHardwareId:
        out = calloc(1, size = 4);
        if (out)
            *(uint32_t *)out = infoClass == WTSSessionId ? CONSOLE_SESSION : infoClass == WTSConnectState ? (uint32_t)console_state : 0;
        break;
    case WTSClientProductId:
    case WTSClientProtocolType:
        out = calloc(1, size = 2);
        if (out)
            *(uint16_t *)out = infoClass == WTSClientProductId ? 1 : 0; /* protocol 0: console */
        break;
    case WTSUserName:
    case WTSWinStationName:
    case WTSDomainName:
    case WTSClientName: {
        const char *s = infoClass == WTSUserName ? user_name() : infoClass == WTSWinStationName ? station_name()
                      : infoClass == WTSDomainName ? "" : host_name();
        out = wide_string(s);
        size = (uint32_t)((strlen(s) + 1) * sizeof(uint16_t));
        break;
    }
    case WTSClientAddress: /* WTS_CLIENT_ADDRESS: DWORD family, BYTE Address[20]; IPv4 in 2..5 */
        out = calloc(1, size = 24);
        if (out) {
            unsigned char *a = (unsigned char *)out + 4;
            *(uint32_t *)out = 2; /* AF_INET */
            a[2] = 127; a[3] = 0; a[4] = 0; a[5] = 1;
        }
        break;
    case WTSClientInfo: { /* WTSCLIENTW, up to EncryptionLevel and the address */
        uint16_t *w;
        out = calloc(1, size = 1188);
        if (out) {
            w = out;
            widen(w, host_name(), 21);                 /* ClientName[21] */
            widen(w + 21 + 18, user_name(), 21);       /* UserName[21], after Domain[18] */
            ((unsigned char *)out)[1164] = 1;          /* EncryptionLevel: basic */
            *(uint32_t *)((unsigned char *)out + 1168) = 2;  /* ClientAddressFamily: AF_INET */
            widen((uint16_t *)((unsigned char *)out + 1172), "127.0.0.1", 8);
        }
        break;
    }
    default:
        out = wide_string("");
        size = 2;
        break;
    }
    if (!out)
        return 0;
    *buffer = out;
    *bytes = size;
    return 1;
}

/* void WTSFreeMemory(PVOID pMemory) */
void WTSFreeMemory(void *memory)
{
    free(memory);
}

static int is_console(int32_t sessionId)
{
    return sessionId == -1 || sessionId == CONSOLE_SESSION;
}

/* BOOL WTSDisconnectSession(HANDLE hServer, DWORD SessionId, BOOL bWait) */
int WTSDisconnectSession(void *server, int32_t sessionId, int wait)
{
    if (!is_console(sessionId)) {
        errno = ERROR_INVALID_PARAMETER_;
        return 0;
    }
    console_state = WTSDisconnected;
    return 1;
}

/* BOOL WTSLogoffSession(HANDLE hServer, DWORD SessionId, BOOL bWait): the console stays, with no user. */
int WTSLogoffSession(void *server, int32_t sessionId, int wait)
{
    if (!is_console(sessionId)) {
        errno = ERROR_INVALID_PARAMETER_;
        return 0;
    }
    console_state = WTSConnected;
    return 1;
}

/* Prints UTF-16 text of len bytes as ASCII. */
static void print_wide(const uint16_t *text, uint32_t len)
{
    uint32_t i;
    for (i = 0; text && i < len / 2 && text[i]; i++)
        fputc(text[i] < 128 ? (int)text[i] : '?', stderr);
}

/* BOOL WTSSendMessageW(...): the message is shown on this machine's console (standard error). */
int WTSSendMessageW(void *server, int32_t sessionId, uint16_t *title, uint32_t titleLength, uint16_t *message,
                    uint32_t messageLength, uint32_t style, uint32_t timeout, uint32_t *response, int wait)
{
    if (!is_console(sessionId) || !response) {
        errno = ERROR_INVALID_PARAMETER_;
        return 0;
    }
    fprintf(stderr, "wtsapi32: message to session %d: ", CONSOLE_SESSION);
    print_wide(title, titleLength);
    fputs(": ", stderr);
    print_wide(message, messageLength);
    fputc('\n', stderr);
    *response = wait ? 1 /* IDOK */ : 32001 /* IDASYNC */;
    return 1;
}
