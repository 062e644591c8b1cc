/* Stand-in for the Windows iphlpapi.dll (IP helper), for the functions that the project's code
   calls through P/Invoke. Built into bin/libiphlpapi.so.
   GetExtendedTcpTable: the TCP connections of this machine from /proc/net/tcp and /proc/net/tcp6,
   in the Windows table layout (addresses and ports in network byte order). Only the
   TCP_TABLE_OWNER_PID_* classes; the owning PID is not looked up (0), and rows are not sorted. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <stdlib.h>
#include <arpa/inet.h>

#define NO_ERROR 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NOT_SUPPORTED 50
#define AF_INET_WIN 2
#define AF_INET6_WIN 23
#define TCP_TABLE_OWNER_PID_LISTENER 3
#define TCP_TABLE_OWNER_PID_CONNECTIONS 4
#define TCP_TABLE_OWNER_PID_ALL 5
#define MIB_TCP_STATE_LISTEN 2

typedef struct { uint32_t state, localAddr, localPort, remoteAddr, remotePort, owningPid; } ROW4;
typedef struct { uint8_t localAddr[16]; uint32_t localScopeId, localPort; uint8_t remoteAddr[16];
                 uint32_t remoteScopeId, remotePort, state, owningPid; } ROW6;

/* Linux TCP states (1..11) to MIB_TCP_STATE values. */
static const uint32_t mib_state[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };

static void parse6(const char *hex, uint8_t *out)
{
    int i;
    for (i = 0; i < 4; i++) {
        char word[9];
        uint32_t value;
        memcpy(word, hex + 8 * i, 8);
        word[8] = 0;
        value = (uint32_t)strtoul(word, NULL, 16);
        memcpy(out + 4 * i, &value, 4);
    }
}

/* Reads the table, at most max rows; rows == NULL only counts. Returns the number of rows. */
static uint32_t read_table(int v6, int tableClass, void *rows, uint32_t max)
{
    FILE *file = fopen(v6 ? "/proc/net/tcp6" : "/proc/net/tcp", "r");
    char line[512], local[64], remote[64];
    unsigned int localPort, remotePort, state;
    uint32_t count = 0;
    if (file == NULL)
        return 0;
    if (fgets(line, sizeof line, file) == NULL) { fclose(file); return 0; }
    while (count < max && fgets(line, sizeof line, file) != NULL) {
        if (sscanf(line, " %*d: %63[0-9A-Fa-f]:%x %63[0-9A-Fa-f]:%x %x", local, &localPort, remote, &remotePort, &state) != 5)
            continue;
        if (state > 11)
            continue;
        if (tableClass == TCP_TABLE_OWNER_PID_LISTENER && mib_state[state] != MIB_TCP_STATE_LISTEN)
            continue;
        if (tableClass == TCP_TABLE_OWNER_PID_CONNECTIONS && mib_state[state] == MIB_TCP_STATE_LISTEN)
            continue;
        if (rows != NULL) {
            if (v6) {
                ROW6 *row = (ROW6 *)rows + count;
                memset(row, 0, sizeof *row);
                parse6(local, row->localAddr);
                parse6(remote, row->remoteAddr);
                row->localPort = htons((uint16_t)localPort);
                row->remotePort = htons((uint16_t)remotePort);
                row->state = mib_state[state];
            } else {
                ROW4 *row = (ROW4 *)rows + count;
                row->localAddr = (uint32_t)strtoul(local, NULL, 16);
                row->remoteAddr = (uint32_t)strtoul(remote, NULL, 16);
                row->localPort = htons((uint16_t)localPort);
                row->remotePort = htons((uint16_t)remotePort);
                row->state = mib_state[state];
                row->owningPid = 0;
            }
        }
        count++;
    }
    fclose(file);
    return count;
}

/* DWORD GetExtendedTcpTable(PVOID table, PDWORD size, BOOL order, ULONG af, TCP_TABLE_CLASS class, ULONG reserved) */
uint32_t GetExtendedTcpTable(void *table, uint32_t *size, int order, uint32_t af, int tableClass, uint32_t reserved)
{
    int v6;
    uint32_t count, needed, rowSize;
    if (size == NULL || (af != AF_INET_WIN && af != AF_INET6_WIN))
        return ERROR_INVALID_PARAMETER;
    if (tableClass < TCP_TABLE_OWNER_PID_LISTENER || tableClass > TCP_TABLE_OWNER_PID_ALL)
        return ERROR_NOT_SUPPORTED;
    v6 = af == AF_INET6_WIN;
    rowSize = v6 ? sizeof(ROW6) : sizeof(ROW4);
    /* A little room for connections opened between the size query and the read. */
    count = read_table(v6, tableClass, NULL, UINT32_MAX) + 8;
    needed = 4 + count * rowSize;
    if (table == NULL || *size < needed) {
        *size = needed;
        return ERROR_INSUFFICIENT_BUFFER;
    }
    {
        void *rows = malloc(count * rowSize);
        uint32_t found = read_table(v6, tableClass, rows, count);
        memcpy(table, &found, 4);
        memcpy((uint8_t *)table + 4, rows, found * rowSize);
        free(rows);
    }
    return NO_ERROR;
}
