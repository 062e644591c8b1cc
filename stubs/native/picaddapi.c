/* Stand-in for the ICA driver's API DLL (Picaddapi.dll, the PICA* calls of 033 ICA/Pica.cs), built into
 * bin/libpicaddapi.so (PicaSvc.exe.config maps Picaddapi.dll to it).
 * Handles are heap blocks: a connection (listener or session), a stack opened on a connection, a channel.
 * Listen side: PICAStackConnectionWait1 opens a TCP listen socket on the port of the stack configuration
 * (WSCONFIGW.Pd[0].Create.PortNumber) on all adapters, or on 127.0.0.1 when the local address asks for it;
 * PICAStackConnectionWait2 blocks until a client connects (accepts it; the socket goes back in
 * ICA_ENDPOINT.TransportHandle, the client's address in RemoteAddressBytes) or until the wait is cancelled
 * (IOCTL ICA_STACK_CANCEL_IO, or PICAStackConnectionClose), which returns STATUS_CANCELLED and closes the
 * listen socket.
 * Accept and connection data side (PICAStackConnectionAccept...): below, after the listen side.
 * Status codes are NTSTATUS values as the driver returns them: 0 = success.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <fcntl.h>
#include <arpa/inet.h>
#include <netinet/in.h>
#include <sys/socket.h>

#define STATUS_SUCCESS 0u
#define STATUS_INVALID_HANDLE 0xC0000008u
#define STATUS_INVALID_PARAMETER 0xC000000Du
#define STATUS_NO_MEMORY 0xC0000017u
#define STATUS_CANCELLED 0xC0000120u
#define STATUS_ADDRESS_ALREADY_EXISTS 0xC000020Au
#define STATUS_INVALID_DEVICE_STATE 0xC0000184u
#define STATUS_UNSUCCESSFUL 0xC0000001u

#define ICA_STACK_CANCEL_IO_CODE (0x8000007Cu | 0x00000003u)

/* WSCONFIGW as 033 ICA/WsConfig.cs marshals it (sequential, UTF-16): WINSTATIONCREATEW (8 bytes), then
   PDCONFIGW Pd[10] of 168 bytes each; in PDCREATEW: PdName[33] (66), SdClass at 68, PdDll[33] at 72,
   PdFlag at 140, OutBufLength, OutBufCount, OutBufDelay, InteractiveDelay, PortNumber at 160. */
#define WSCONFIG_PD0 8
#define PDCREATE_SDCLASS 68
#define PDCREATE_PORTNUMBER 160

/* ICA_ENDPOINT (140 bytes): TransportHandle, SdClass, EndpointFlags, LocalAddress[64], RemoteAddress[64].
   An address: family (2 bytes, 2 = IPv4, 23 = IPv6), port (2 bytes, network order), then the address. */
typedef struct {
    uint32_t TransportHandle;
    uint32_t SdClass;
    uint32_t EndpointFlags;
    uint8_t LocalAddress[64];
    uint8_t RemoteAddress[64];
} ICA_ENDPOINT;

typedef struct connection {
    int type;                   /* 0 ICA_CONNECTION, 1 ICA_LISTENER */
} connection_t;

typedef struct stack {
    connection_t *connection;
    int stack_class;
    pthread_mutex_t lock;
    int listen_fd;              /* -1 until Wait1 */
    int cancel_pipe[2];         /* written by CANCEL_IO and ConnectionClose to end a pending Wait2 */
    int cancelled;
    int waiters;                /* threads inside Wait2 */
    int closed;                 /* PICACloseStack called while a Wait2 was inside: the last waiter frees */
    int shut;                   /* PICAStackConnectionClose called while a Wait2 was inside: the last waiter closes */
    int client_fd;              /* an accepted client socket handed over to this stack, -1 if none */
} stack_t_;

typedef struct channel {
    connection_t *connection;
    int channel_class;
    char name[16];
} channel_t;

static void free_stack(stack_t_ *s)
{
    close(s->cancel_pipe[0]);
    close(s->cancel_pipe[1]);
    pthread_mutex_destroy(&s->lock);
    free(s);
}

uint32_t PICAOpenConnection(void **hConnection, int connectType)
{
    connection_t *c;
    if (!hConnection)
        return STATUS_INVALID_PARAMETER;
    c = calloc(1, sizeof(*c));
    if (!c)
        return STATUS_NO_MEMORY;
    c->type = connectType;
    *hConnection = c;
    return STATUS_SUCCESS;
}

uint32_t PICACloseConnection(void *hConnection)
{
    if (!hConnection)
        return STATUS_INVALID_HANDLE;
    free(hConnection);
    return STATUS_SUCCESS;
}

uint32_t PICAIOCTLConnection(void *hConnection, uint32_t code, void *in, uint32_t inSize, void *out, uint32_t outSize, uint32_t *returned)
{
    if (returned)
        *returned = 0;
    return hConnection ? STATUS_SUCCESS : STATUS_INVALID_HANDLE;
}

uint32_t PICAOpenStack(void *hConnection, int stackClass, void **hStack)
{
    stack_t_ *s;
    if (!hConnection || !hStack)
        return STATUS_INVALID_PARAMETER;
    s = calloc(1, sizeof(*s));
    if (!s)
        return STATUS_NO_MEMORY;
    if (pipe(s->cancel_pipe) != 0) {
        free(s);
        return STATUS_NO_MEMORY;
    }
    fcntl(s->cancel_pipe[0], F_SETFL, O_NONBLOCK);
    fcntl(s->cancel_pipe[1], F_SETFL, O_NONBLOCK);
    pthread_mutex_init(&s->lock, NULL);
    s->connection = hConnection;
    s->stack_class = stackClass;
    s->listen_fd = -1;
    s->client_fd = -1;
    *hStack = s;
    return STATUS_SUCCESS;
}

/* Ends a pending (or the next) Wait2 of the stack. */
static void cancel_wait(stack_t_ *s)
{
    char b = 1;
    pthread_mutex_lock(&s->lock);
    s->cancelled = 1;
    if (write(s->cancel_pipe[1], &b, 1) < 0) { /* the pipe is full: a wake-up is pending anyway */ }
    pthread_mutex_unlock(&s->lock);
}

uint32_t PICAStackConnectionClose(void *hStack)
{
    stack_t_ *s = hStack;
    if (!s)
        return STATUS_INVALID_HANDLE;
    cancel_wait(s);
    pthread_mutex_lock(&s->lock);
    if (s->listen_fd >= 0 && s->waiters == 0) {
        close(s->listen_fd);
        s->listen_fd = -1;
    } else
        s->shut = 1;
    if (s->client_fd >= 0) {
        close(s->client_fd);
        s->client_fd = -1;
    }
    pthread_mutex_unlock(&s->lock);
    return STATUS_SUCCESS;
}

uint32_t PICACloseStack(void *hStack)
{
    stack_t_ *s = hStack;
    int waiters;
    if (!s)
        return STATUS_INVALID_HANDLE;
    cancel_wait(s);
    pthread_mutex_lock(&s->lock);
    waiters = s->waiters;
    s->closed = 1;
    if (waiters == 0) {
        if (s->listen_fd >= 0)
            close(s->listen_fd);
        if (s->client_fd >= 0)
            close(s->client_fd);
    }
    pthread_mutex_unlock(&s->lock);
    if (waiters == 0)
        free_stack(s);
    return STATUS_SUCCESS;
}

uint32_t PICAStackTerminate(void *hStack)
{
    return PICAStackConnectionClose(hStack);
}

/* Writes a socket address in the driver's address form. */
static void put_address(uint8_t *out, const struct sockaddr_storage *sa)
{
    memset(out, 0, 64);
    if (sa->ss_family == AF_INET) {
        const struct sockaddr_in *in4 = (const struct sockaddr_in *)sa;
        uint16_t family = 2;
        memcpy(out, &family, 2);
        memcpy(out + 2, &in4->sin_port, 2);
        memcpy(out + 4, &in4->sin_addr, 4);
    } else if (sa->ss_family == AF_INET6) {
        const struct sockaddr_in6 *in6 = (const struct sockaddr_in6 *)sa;
        uint16_t family = 23;
        memcpy(out, &family, 2);
        memcpy(out + 2, &in6->sin6_port, 2);
        memcpy(out + 4, &in6->sin6_flowinfo, 4);
        memcpy(out + 8, &in6->sin6_addr, 16);
    }
}

/* NTSTATUS PICAStackConnectionWait1(hStack, WSCONFIGW*, ICA_STACK_ADDRESS *local, ICA_ENDPOINT*, length,
   ULONG *written): creates the listen endpoint. The local address is all zeros (every adapter) or an
   IPv4-mapped address in its last four bytes (e.g. ::ffff:127.0.0.1, localhost only). */
uint32_t PICAStackConnectionWait1(void *hStack, const uint8_t *config, const uint8_t *local, ICA_ENDPOINT *endpoint, uint32_t length, uint32_t *written)
{
    stack_t_ *s = hStack;
    struct sockaddr_in addr;
    struct sockaddr_storage bound;
    socklen_t bound_len = sizeof(bound);
    uint32_t port;
    int fd, one = 1;
    char drain[16];
    if (written)
        *written = 0;
    if (!s || !config || !endpoint || length < sizeof(ICA_ENDPOINT))
        return STATUS_INVALID_PARAMETER;
    memcpy(&port, config + WSCONFIG_PD0 + PDCREATE_PORTNUMBER, 4);
    if (port == 0 || port > 65535)
        return STATUS_INVALID_PARAMETER;
    memset(&addr, 0, sizeof(addr));
    addr.sin_family = AF_INET;
    addr.sin_port = htons((uint16_t)port);
    addr.sin_addr.s_addr = htonl(INADDR_ANY);
    if (local && local[10] == 0xFF && local[11] == 0xFF)
        memcpy(&addr.sin_addr, local + 12, 4);
    fd = socket(AF_INET, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (fd < 0)
        return STATUS_UNSUCCESSFUL;
    setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof(one));
    if (bind(fd, (struct sockaddr *)&addr, sizeof(addr)) != 0 || listen(fd, 16) != 0) {
        uint32_t status = errno == EADDRINUSE ? STATUS_ADDRESS_ALREADY_EXISTS : STATUS_UNSUCCESSFUL;
        close(fd);
        return status;
    }
    pthread_mutex_lock(&s->lock);
    if (s->listen_fd >= 0)
        close(s->listen_fd);
    s->listen_fd = fd;
    s->cancelled = s->shut = 0;
    while (read(s->cancel_pipe[0], drain, sizeof(drain)) > 0) { }
    pthread_mutex_unlock(&s->lock);
    memset(endpoint, 0, sizeof(*endpoint));
    memcpy(&endpoint->SdClass, config + WSCONFIG_PD0 + PDCREATE_SDCLASS, 4);
    if (getsockname(fd, (struct sockaddr *)&bound, &bound_len) == 0)
        put_address(endpoint->LocalAddress, &bound);
    if (written)
        *written = sizeof(ICA_ENDPOINT);
    return STATUS_SUCCESS;
}

/* NTSTATUS PICAStackConnectionWait2(hStack, ICA_ENDPOINT*, length, ULONG *actual): waits for a client. */
uint32_t PICAStackConnectionWait2(void *hStack, ICA_ENDPOINT *endpoint, uint32_t length, uint32_t *actual)
{
    stack_t_ *s = hStack;
    struct pollfd fds[2];
    struct sockaddr_storage peer;
    socklen_t peer_len = sizeof(peer);
    uint32_t status = STATUS_CANCELLED;
    int fd = -1, last;
    char drain[16];
    if (actual)
        *actual = 0;
    if (!s || !endpoint || length < sizeof(ICA_ENDPOINT))
        return STATUS_INVALID_PARAMETER;
    pthread_mutex_lock(&s->lock);
    if (s->listen_fd < 0 || s->closed) {
        pthread_mutex_unlock(&s->lock);
        return STATUS_INVALID_DEVICE_STATE;
    }
    s->waiters++;
    fds[0].fd = s->listen_fd;
    fds[1].fd = s->cancel_pipe[0];
    pthread_mutex_unlock(&s->lock);
    fds[0].events = fds[1].events = POLLIN;
    for (;;) {
        pthread_mutex_lock(&s->lock);
        if (s->cancelled) {
            s->cancelled = 0;
            while (read(s->cancel_pipe[0], drain, sizeof(drain)) > 0) { }
            pthread_mutex_unlock(&s->lock);
            break;
        }
        pthread_mutex_unlock(&s->lock);
        if (poll(fds, 2, -1) < 0 && errno != EINTR) {
            status = STATUS_UNSUCCESSFUL;
            break;
        }
        if (fds[1].revents & POLLIN) {
            pthread_mutex_lock(&s->lock);
            while (read(s->cancel_pipe[0], drain, sizeof(drain)) > 0) { }
            pthread_mutex_unlock(&s->lock);
        }
        if (fds[0].revents & POLLIN) {
            fd = accept4(fds[0].fd, (struct sockaddr *)&peer, &peer_len, SOCK_CLOEXEC);
            if (fd >= 0) {
                endpoint->TransportHandle = (uint32_t)fd;
                put_address(endpoint->RemoteAddress, &peer);
                if (actual)
                    *actual = sizeof(ICA_ENDPOINT);
                status = STATUS_SUCCESS;
                break;
            }
        }
    }
    pthread_mutex_lock(&s->lock);
    last = --s->waiters == 0 && s->closed;
    /* A cancelled wait ends the listen endpoint too: the port is free for the next Wait1. */
    if (s->waiters == 0 && (s->closed || s->shut || status == STATUS_CANCELLED) && s->listen_fd >= 0) {
        close(s->listen_fd);
        s->listen_fd = -1;
    }
    pthread_mutex_unlock(&s->lock);
    if (last)
        free_stack(s);
    return status;
}

/* PICAStackConnectionWait: Wait1 and Wait2 in one call. */
uint32_t PICAStackConnectionWait(void *hStack, const uint8_t *config, const uint8_t *local, ICA_ENDPOINT *endpoint, uint32_t length, uint32_t *written)
{
    uint32_t status = PICAStackConnectionWait1(hStack, config, local, endpoint, length, written);
    return status == STATUS_SUCCESS ? PICAStackConnectionWait2(hStack, endpoint, length, written) : status;
}

/* IOCTLs on a stack: ICA_STACK_CANCEL_IO ends a pending Wait2; the others succeed with no output. */
uint32_t PICAIOCTLStack(void *hStack, uint32_t code, void *in, uint32_t inSize, void *out, uint32_t outSize, uint32_t *returned)
{
    if (returned)
        *returned = 0;
    if (!hStack)
        return STATUS_INVALID_HANDLE;
    if (code == ICA_STACK_CANCEL_IO_CODE)
        cancel_wait(hStack);
    return STATUS_SUCCESS;
}

/* ---- Accept and connection data side ---- */
/* A pending connection accepted into a session (PICAStackConnectionAccept): the client's TCP socket
   belongs to a watcher thread. The client's first line is its data, "key=value" pairs separated by
   ';': ClientName, UserName, Domain, Password, TicketType, Ticket, LaunchRef (all optional); the
   client's address is the socket's peer. AcceptComplete answers the client "ACCEPTED\n". The stack
   gets one end of a control socket pair as its client_fd: when the stack closes it, the watcher
   closes the client's socket. When the client goes away, the COMMAND channel of the connection
   reads an ICA_BROKEN_CONNECTION (reason Unexpected).
   A channel handle (PICAOpenChannel) is a file descriptor, one end of a socket pair (kernel32's
   ReadFile reads it); the other end is the driver's: only the COMMAND channel ever says something. */
#include <dlfcn.h>
#include <stdio.h>
#include <sys/random.h>

#define SESSION_SLOTS 16
#define CHANNEL_COMMAND 4
#define BROKEN_UNEXPECTED 1

typedef struct session {
    connection_t *connection;   /* NULL: free slot */
    stack_t_ *stack;
    int tcp_fd, control_fd, command_peer, broken, listener;
    char address[64], client_name[32], user[257], domain[257], password[257];
    char ticket_type[18], ticket[32], launch_ref[64];
} session_t;

static session_t sessions[SESSION_SLOTS];
static pthread_mutex_t sessions_lock = PTHREAD_MUTEX_INITIALIZER;

/* The session of a stack or a connection; called with sessions_lock held. */
static session_t *find_session(stack_t_ *stack, connection_t *connection)
{
    int i;
    for (i = 0; i < SESSION_SLOTS; i++)
        if (sessions[i].connection && ((stack && sessions[i].stack == stack) || (connection && sessions[i].connection == connection)))
            return &sessions[i];
    return NULL;
}

/* Tells the COMMAND channel that the connection broke (sessions_lock held). */
static void send_broken(session_t *s)
{
    uint8_t msg[24] = { 0 };
    uint32_t cmd = 1 /* BROKEN_CONNECTION */, reason = BROKEN_UNEXPECTED;
    memcpy(msg, &cmd, 4);
    memcpy(msg + 4, &reason, 4);
    if (s->command_peer >= 0 && write(s->command_peer, msg, sizeof msg) != sizeof msg) { /* the channel is gone */ }
}

static void *watch_session(void *arg)
{
    session_t *s = arg;
    struct pollfd fds[2];
    char data[512];
    int tcp_fd = s->tcp_fd, control_fd = s->control_fd;
    fds[0].fd = tcp_fd;
    fds[1].fd = control_fd;
    fds[0].events = fds[1].events = POLLIN;
    for (;;) {
        if (poll(fds, 2, -1) < 0 && errno != EINTR)
            break;
        if (fds[1].revents)
            break; /* the stack closed its end */
        if (fds[0].revents && read(tcp_fd, data, sizeof data) <= 0) {
            pthread_mutex_lock(&sessions_lock);
            s->broken = 1;
            send_broken(s);
            pthread_mutex_unlock(&sessions_lock);
            fds[0].fd = -1;
        }
    }
    pthread_mutex_lock(&sessions_lock);
    if (s->command_peer >= 0)
        close(s->command_peer);
    memset(s, 0, sizeof *s);
    pthread_mutex_unlock(&sessions_lock);
    shutdown(tcp_fd, SHUT_RDWR);
    close(tcp_fd);
    close(control_fd);
    return NULL;
}

/* Copies the value of key in the client's line (key=value;...) into out. */
static void client_value(const char *line, const char *key, char *out, size_t size)
{
    size_t length = strlen(key);
    const char *at = line;
    while (at && *at) {
        if (strncmp(at, key, length) == 0 && at[length] == '=') {
            size_t n = strcspn(at + length + 1, ";\r\n");
            if (n >= size)
                n = size - 1;
            memcpy(out, at + length + 1, n);
            out[n] = 0;
            return;
        }
        at = strchr(at, ';');
        if (at)
            at++;
    }
}

/* NTSTATUS PICAStackConnectionAccept(hStack, WSCONFIGW*, ICA_ENDPOINT*, length, stackState, bufferLength) */
uint32_t PICAStackConnectionAccept(void *hStack, const uint8_t *config, ICA_ENDPOINT *endpoint, uint32_t length, void *stackState, uint32_t bufferLength)
{
    stack_t_ *st = hStack;
    session_t *s = NULL;
    char line[2048] = { 0 };
    size_t used = 0;
    int control[2], i, fd;
    struct sockaddr_storage peer;
    socklen_t peer_len = sizeof peer;
    struct pollfd pfd;
    pthread_t thread;
    if (!st || !endpoint)
        return STATUS_INVALID_PARAMETER;
    fd = (int)endpoint->TransportHandle;
    if (fd <= 0 || getpeername(fd, (struct sockaddr *)&peer, &peer_len) != 0)
        return STATUS_INVALID_HANDLE;
    /* The client's line, within 5 s. */
    pfd.fd = fd;
    pfd.events = POLLIN;
    while (used < sizeof line - 1 && !memchr(line, '\n', used) && poll(&pfd, 1, 5000) > 0) {
        ssize_t got = recv(fd, line + used, sizeof line - 1 - used, 0);
        if (got <= 0)
            break;
        used += (size_t)got;
    }
    if (socketpair(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0, control) != 0)
        return STATUS_NO_MEMORY;
    pthread_mutex_lock(&sessions_lock);
    for (i = 0; i < SESSION_SLOTS && !s; i++)
        if (!sessions[i].connection)
            s = &sessions[i];
    if (s) {
        memset(s, 0, sizeof *s);
        s->connection = st->connection;
        s->stack = st;
        s->tcp_fd = fd;
        s->control_fd = control[1];
        s->command_peer = -1;
        s->listener = st->connection->type == 1;
        if (peer.ss_family == AF_INET)
            inet_ntop(AF_INET, &((struct sockaddr_in *)&peer)->sin_addr, s->address, sizeof s->address);
        client_value(line, "ClientName", s->client_name, sizeof s->client_name);
        client_value(line, "UserName", s->user, sizeof s->user);
        client_value(line, "Domain", s->domain, sizeof s->domain);
        client_value(line, "Password", s->password, sizeof s->password);
        client_value(line, "TicketType", s->ticket_type, sizeof s->ticket_type);
        client_value(line, "Ticket", s->ticket, sizeof s->ticket);
        client_value(line, "LaunchRef", s->launch_ref, sizeof s->launch_ref);
        if (pthread_create(&thread, NULL, watch_session, s) == 0)
            pthread_detach(thread);
        else
            memset(s, 0, sizeof *s), s = NULL;
    }
    pthread_mutex_unlock(&sessions_lock);
    if (!s) {
        close(control[0]);
        close(control[1]);
        return STATUS_NO_MEMORY;
    }
    pthread_mutex_lock(&st->lock);
    if (st->client_fd >= 0)
        close(st->client_fd);
    st->client_fd = control[0];
    pthread_mutex_unlock(&st->lock);
    return STATUS_SUCCESS;
}

/* NTSTATUS PICAStackConnectionAcceptComplete(hStack): the client is told it is in (a listener
   connection, which only closes the client, tells it nothing). */
uint32_t PICAStackConnectionAcceptComplete(void *hStack)
{
    session_t *s;
    uint32_t status = STATUS_INVALID_DEVICE_STATE;
    pthread_mutex_lock(&sessions_lock);
    s = find_session(hStack, NULL);
    if (s) {
        if (!s->listener && send(s->tcp_fd, "ACCEPTED\n", 9, MSG_NOSIGNAL) != 9) { /* the client is gone: its watcher says so */ }
        status = STATUS_SUCCESS;
    }
    pthread_mutex_unlock(&sessions_lock);
    return status;
}

/* NTSTATUS PICAStackQueryState(hStack, ICA_STACK_STATE_HEADER*, length, ULONG *stateLength) */
uint32_t PICAStackQueryState(void *hStack, uint32_t *header, uint32_t length, uint32_t *stateLength)
{
    if (!hStack || !header || length < 8)
        return STATUS_INVALID_PARAMETER;
    header[0] = 1;
    header[1] = 8;
    if (stateLength)
        *stateLength = 8;
    return STATUS_SUCCESS;
}

static void put_text(uint8_t *out, const char *text, size_t chars)
{
    size_t i;
    for (i = 0; i + 1 < chars && text[i]; i++) {
        out[2 * i] = (uint8_t)text[i];
        out[2 * i + 1] = 0;
    }
    out[2 * i] = out[2 * i + 1] = 0;
}

/* NTSTATUS PICAStackGetClientData(hStack, PICADDAPI_CONFIG*) (2032 bytes as 033 marshals it):
   a 1024x768 thinwire 2 client with the name and address of the connection. */
uint32_t PICAStackGetClientData(void *hStack, uint8_t *config)
{
    session_t *s;
    uint32_t value;
    if (!config)
        return STATUS_INVALID_PARAMETER;
    pthread_mutex_lock(&sessions_lock);
    s = find_session(hStack, NULL);
    if (s) {
        memset(config, 0, 2032);
        value = 0x409; memcpy(config + 0, &value, 4);    /* KeyboardLayout */
        value = 4; memcpy(config + 4, &value, 4);        /* KeyboardType */
        value = 24; memcpy(config + 24, &value, 4);      /* MaxColorDepth */
        value = 1024; memcpy(config + 28, &value, 4);    /* HorizontalRes */
        value = 768; memcpy(config + 32, &value, 4);     /* VerticalRes */
        value = 1; memcpy(config + 188, &value, 4);      /* MousePresent */
        memcpy(config + 224, &value, 4);                 /* WantThinwire2 */
        put_text(config + 236, s->address, 32);          /* ClientAddress */
        value = 2; memcpy(config + 300, &value, 4);      /* ClientAddressFamily: IPv4 */
        put_text(config + 304, s->client_name, 22);      /* ClientName */
        put_text(config + 866, s->launch_ref, 64);       /* LaunchRef */
    }
    pthread_mutex_unlock(&sessions_lock);
    return s ? STATUS_SUCCESS : STATUS_INVALID_DEVICE_STATE;
}

/* NTSTATUS PICAStackSetClientData(hStack, PICADDAPI_CLIENT_DATA*) */
uint32_t PICAStackSetClientData(void *hStack, void *clientData)
{
    return hStack && clientData ? STATUS_SUCCESS : STATUS_INVALID_PARAMETER;
}

/* NTSTATUS PICAStackGetWanScalerConfig(hStack, WANSCALER_QUERY_OPTIMIZED_OUTBUF*): no WAN scalers. */
uint32_t PICAStackGetWanScalerConfig(void *hStack, uint8_t *config)
{
    if (!hStack || !config)
        return STATUS_INVALID_PARAMETER;
    memset(config, 0, 44);
    return STATUS_SUCCESS;
}

/* The password as the driver hands it over: UTF-16 in the caller's buffer, encrypted with
   RtlEncryptMemory (advapi32 stand-in beside this library). */
static int encrypt_password(uint8_t *data, uint32_t size)
{
    Dl_info self;
    char path[512], *slash;
    void *advapi;
    uint32_t (*encrypt)(void *, uint32_t, uint32_t);
    if (!dladdr((void *)encrypt_password, &self) || !self.dli_fname)
        return 0;
    snprintf(path, sizeof path, "%s", self.dli_fname);
    slash = strrchr(path, '/');
    snprintf(slash ? slash + 1 : path, sizeof path - (slash ? (size_t)(slash + 1 - path) : 0), "libadvapi32.so");
    advapi = dlopen(path, RTLD_NOW);
    encrypt = advapi ? (uint32_t (*)(void *, uint32_t, uint32_t))dlsym(advapi, "SystemFunction040") : NULL;
    return encrypt && encrypt(data, size, 1) == 0;
}

/* NTSTATUS PICAStackGetCredentials(hStack, PICADDAPI_CREDENTIALS*, PICADDAPI_CONFIG*) (1136 bytes:
   UserName@0, Domain@514, PasswordSize@1028, PasswordData@1032, TicketType@1040, Ticket@1074). */
uint32_t PICAStackGetCredentials(void *hStack, uint8_t *credentials, uint8_t *config)
{
    session_t *s;
    uint32_t size, status = STATUS_INVALID_DEVICE_STATE;
    uint8_t *password;
    if (!credentials)
        return STATUS_INVALID_PARAMETER;
    memcpy(&size, credentials + 1028, 4);
    memcpy(&password, credentials + 1032, sizeof password);
    pthread_mutex_lock(&sessions_lock);
    s = find_session(hStack, NULL);
    if (s) {
        put_text(credentials, s->user, 257);
        put_text(credentials + 514, s->domain, 257);
        put_text(credentials + 1040, s->ticket_type, 17);
        put_text(credentials + 1074, s->ticket, 31);
        status = STATUS_SUCCESS;
        if (password && size >= 2 * strlen(s->password) + 2) {
            memset(password, 0, size);
            put_text(password, s->password, size / 2);
            if (!encrypt_password(password, size))
                status = STATUS_UNSUCCESSFUL;
        }
    }
    pthread_mutex_unlock(&sessions_lock);
    return status;
}

/* NTSTATUS PICAStackGetClientMonitorLayout(hStack, buffer, ULONG *size): the client reports no
   monitor layout (size 0). */
uint32_t PICAStackGetClientMonitorLayout(void *hStack, void *buffer, uint32_t *size)
{
    if (!hStack || !size)
        return STATUS_INVALID_PARAMETER;
    *size = 0;
    return STATUS_SUCCESS;
}

/* NTSTATUS PICAOpenChannel(hConnection, CHANNELCLASS, LPCSTR name, HANDLE *hChannel) */
uint32_t PICAOpenChannel(void *hConnection, int channelClass, const char *name, void **hChannel)
{
    session_t *s;
    int pair[2];
    if (!hConnection || !hChannel)
        return STATUS_INVALID_PARAMETER;
    if (socketpair(AF_UNIX, SOCK_STREAM | SOCK_CLOEXEC, 0, pair) != 0)
        return STATUS_NO_MEMORY;
    pthread_mutex_lock(&sessions_lock);
    s = find_session(NULL, hConnection);
    if (s && channelClass == CHANNEL_COMMAND) {
        if (s->command_peer >= 0)
            close(s->command_peer);
        s->command_peer = pair[1];
        pair[1] = -1;
        if (s->broken)
            send_broken(s);
    }
    pthread_mutex_unlock(&sessions_lock);
    if (pair[1] >= 0)
        close(pair[1]); /* a channel the driver says nothing on: its reads end when it is closed */
    *hChannel = (void *)(intptr_t)pair[0];
    return STATUS_SUCCESS;
}

/* NTSTATUS PICACloseChannel(hChannel): ends a read that is pending on it. */
uint32_t PICACloseChannel(void *hChannel)
{
    int fd = (int)(intptr_t)hChannel;
    if (fd <= 0)
        return STATUS_INVALID_HANDLE;
    shutdown(fd, SHUT_RDWR);
    close(fd);
    return STATUS_SUCCESS;
}

/* NTSTATUS PICAIOCTLChannel(hChannel, code, in, inSize, out, outSize, ULONG *returned): succeeds
   with no output. */
uint32_t PICAIOCTLChannel(void *hChannel, uint32_t code, void *in, uint32_t inSize, void *out, uint32_t outSize, uint32_t *returned)
{
    if (returned)
        *returned = 0;
    return (intptr_t)hChannel > 0 ? STATUS_SUCCESS : STATUS_INVALID_HANDLE;
}

/* NTSTATUS PICAGenerateCookie(ACRCOOKIE*): a new random 32-byte auto reconnect key. */
uint32_t PICAGenerateCookie(uint8_t *cookie)
{
    uint32_t length = 32;
    if (!cookie)
        return STATUS_INVALID_PARAMETER;
    memcpy(cookie, &length, 4);
    return getrandom(cookie + 4, 32, 0) == 32 ? STATUS_SUCCESS : STATUS_UNSUCCESSFUL;
}
