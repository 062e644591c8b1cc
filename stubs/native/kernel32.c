/* Stand-in for the Windows kernel32.dll, for the functions that the project's code calls through
   P/Invoke and that Mono does not provide itself. Built into bin/libkernel32.so. */
#include <stdint.h>
#include <time.h>

/* BOOL QueryPerformanceCounter(LARGE_INTEGER*): a monotonic count in nanoseconds. */
int QueryPerformanceCounter(int64_t *count)
{
    struct timespec ts;
    if (clock_gettime(CLOCK_MONOTONIC, &ts) != 0)
        return 0;
    *count = (int64_t)ts.tv_sec * 1000000000LL + ts.tv_nsec;
    return 1;
}

/* BOOL QueryPerformanceFrequency(LARGE_INTEGER*): the counter above ticks in nanoseconds. */
int QueryPerformanceFrequency(int64_t *frequency)
{
    *frequency = 1000000000LL;
    return 1;
}

/* DWORD QueryDosDevice(LPCSTR lpDeviceName, LPSTR lpTargetPath, DWORD ucchMax), the ANSI call
   (QueryDosDeviceA; Mono looks it up under the imported name), for drive names
   ("C:"): drive C: is this machine's root file system (the drive that Mono's path mapping gives
   "C:\..." paths), named \Device\<its device from /proc/mounts>; no other drive letter exists.
   Writes the device name followed by the list's terminating null and returns the characters
   stored; 0 on failure. */
#include <stdio.h>
#include <string.h>
#include <errno.h>

uint32_t QueryDosDevice(const char *lpDeviceName, char *lpTargetPath, uint32_t ucchMax)
{
    char device[256], mountPoint[256], line[1024];
    const char *name = NULL, *slash;
    FILE *mounts;
    size_t length;
    if (!lpDeviceName || !lpTargetPath || (lpDeviceName[0] != 'C' && lpDeviceName[0] != 'c') || strcmp(lpDeviceName + 1, ":") != 0) {
        errno = ENOENT;
        return 0;
    }
    mounts = fopen("/proc/mounts", "r");
    if (!mounts)
        return 0;
    while (fgets(line, sizeof line, mounts)) {
        if (sscanf(line, "%255s %255s", device, mountPoint) == 2 && strcmp(mountPoint, "/") == 0)
            name = device;
    }
    fclose(mounts);
    if (!name) {
        errno = ENOENT;
        return 0;
    }
    slash = strrchr(name, '/');
    if (slash)
        name = slash + 1;
    length = strlen("\\Device\\") + strlen(name);
    if (length + 2 > ucchMax) {
        errno = ENOBUFS;
        return 0;
    }
    strcpy(lpTargetPath, "\\Device\\");
    strcat(lpTargetPath, name);
    lpTargetPath[length + 1] = '\0';
    return (uint32_t)(length + 2);
}

/* ---- Named shared memory, device handles (007 HDX WMI provider, through 010's Kernel32) ----
   A handle is a file descriptor. A named file mapping "Global\<name>" (or "Local\<name>", or
   plain "<name>") is the file /dev/shm/<name>, written by the component (or a test) that owns
   it. A device (e.g. a virtual channel opened by picawsapi.c) is a file whose contents are the
   driver's answer to a control request. */
#include <fcntl.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#define FILE_MAP_WRITE_ 0x0002
#define ERROR_FILE_NOT_FOUND_ 2
#define ERROR_INVALID_HANDLE_ 6
#define ERROR_NOT_SUPPORTED_ 50
#define ERROR_INVALID_ADDRESS_ 487

/* HANDLE OpenFileMappingW(DWORD dwDesiredAccess, BOOL bInheritHandle, LPCWSTR lpName): NULL when
   the section does not exist. */
intptr_t OpenFileMappingW(uint32_t desiredAccess, int inheritHandle, const uint16_t *name)
{
    char path[300] = "/dev/shm/";
    size_t at = strlen(path), i = 0;
    int fd;
    if (!name) {
        errno = ERROR_FILE_NOT_FOUND_;
        return 0;
    }
    for (i = 0; name[i]; i++) {
        if (name[i] == '\\')
            at = strlen("/dev/shm/"); /* drop the Global\ or Local\ prefix */
        else if (at < sizeof path - 1)
            path[at++] = name[i] < 128 ? (char)name[i] : '_';
    }
    path[at] = '\0';
    fd = open(path, (desiredAccess & FILE_MAP_WRITE_) ? O_RDWR : O_RDONLY);
    if (fd < 0) {
        errno = ERROR_FILE_NOT_FOUND_;
        return 0;
    }
    return fd;
}

/* The views that MapViewOfFile handed out, with their sizes, which munmap needs. */
#include <pthread.h>
#define MAX_VIEWS_ 256
static struct { void *view; size_t bytes; } views_[MAX_VIEWS_];
static pthread_mutex_t views_lock_ = PTHREAD_MUTEX_INITIALIZER;

/* LPVOID MapViewOfFile(HANDLE hFileMappingObject, DWORD dwDesiredAccess, DWORD dwFileOffsetHigh,
   DWORD dwFileOffsetLow, SIZE_T dwNumberOfBytesToMap): 0 bytes maps to the end of the section. */
void *MapViewOfFile(intptr_t mapping, uint32_t desiredAccess, uint32_t offsetHigh, uint32_t offsetLow, uint32_t bytes)
{
    struct stat st;
    off_t offset = ((off_t)offsetHigh << 32) | offsetLow;
    void *view;
    if (fstat((int)mapping, &st) != 0 || offset > st.st_size) {
        errno = ERROR_INVALID_HANDLE_;
        return NULL;
    }
    if (bytes == 0)
        bytes = (uint32_t)(st.st_size - offset);
    if (bytes == 0) {
        errno = ERROR_INVALID_HANDLE_;
        return NULL;
    }
    view = mmap(NULL, bytes, (desiredAccess & FILE_MAP_WRITE_) ? PROT_READ | PROT_WRITE : PROT_READ, MAP_SHARED, (int)mapping, offset);
    if (view == MAP_FAILED)
        return NULL;
    pthread_mutex_lock(&views_lock_);
    for (int i = 0; i < MAX_VIEWS_; i++)
        if (!views_[i].view) { views_[i].view = view; views_[i].bytes = bytes; break; }
    pthread_mutex_unlock(&views_lock_);
    return view;
}

/* BOOL UnmapViewOfFile(LPCVOID lpBaseAddress): a view that MapViewOfFile returned. */
int UnmapViewOfFile(void *view)
{
    size_t bytes = 0;
    pthread_mutex_lock(&views_lock_);
    for (int i = 0; view && i < MAX_VIEWS_; i++)
        if (views_[i].view == view) { bytes = views_[i].bytes; views_[i].view = NULL; break; }
    pthread_mutex_unlock(&views_lock_);
    if (!bytes || munmap(view, bytes) != 0) {
        errno = ERROR_INVALID_ADDRESS_;
        return 0;
    }
    return 1;
}

/* BOOL CloseHandle(HANDLE hObject) */
int CloseHandle(intptr_t handle)
{
    if (handle <= 0 || close((int)handle) != 0) {
        errno = ERROR_INVALID_HANDLE_;
        return 0;
    }
    return 1;
}

/* BOOL DeviceIoControl(HANDLE hDevice, DWORD dwIoControlCode, LPVOID lpInBuffer, DWORD nInBufferSize,
   LPVOID lpOutBuffer, DWORD nOutBufferSize, LPDWORD lpBytesReturned, LPOVERLAPPED lpOverlapped):
   the output is the start of the device file; a request with an output buffer fails when the
   device has no answer. When the file <device file>.requests exists, each request is appended to
   it as its code, its input size and its input (what a driver was told, for whoever checks). */
static void record_request(intptr_t device, uint32_t code, const void *in, uint32_t inSize)
{
    char link[64], path[300];
    ssize_t length;
    int fd;
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)device);
    length = readlink(link, path, sizeof path - sizeof ".requests");
    if (length <= 0)
        return;
    strcpy(path + length, ".requests");
    fd = open(path, O_WRONLY | O_APPEND);
    if (fd < 0)
        return;
    if (!in)
        inSize = 0;
    if (write(fd, &code, 4) != 4 || write(fd, &inSize, 4) != 4 || (inSize && write(fd, in, inSize) != (ssize_t)inSize))
        errno = 0;
    close(fd);
}

int DeviceIoControl(intptr_t device, uint32_t code, void *in, uint32_t inSize, void *out, uint32_t outSize,
                    uint32_t *bytesReturned, void *overlapped)
{
    ssize_t got = 0;
    if (device <= 0) {
        errno = ERROR_INVALID_HANDLE_;
        return 0;
    }
    record_request(device, code, in, inSize);
    if (out && outSize > 0) {
        got = pread((int)device, out, outSize, 0);
        if (got <= 0) {
            errno = got < 0 ? ERROR_INVALID_HANDLE_ : ERROR_NOT_SUPPORTED_;
            return 0;
        }
    }
    if (bytesReturned)
        *bytesReturned = (uint32_t)got;
    return 1;
}

/* ---- 010 Obrotro.Utils.Kernel32 (PicaSvc 033): memory, files, devices, pipes ----
   Files and devices are file descriptors as above: "\\.\<name>" is the device file
   /dev/shm/<name>. I/O is synchronous: a call given an OVERLAPPED completes before it returns and
   leaves the byte count in OVERLAPPED.InternalHigh for GetOverlappedResult. Named pipes go through
   System.IO.Pipes (010 NamedPipeServer/NamedPipeClient), not through here. */
#include <stddef.h>

typedef struct { uintptr_t Internal; uintptr_t InternalHigh; uint32_t Offset; uint32_t OffsetHigh; intptr_t hEvent; } OVERLAPPED_;
#define GENERIC_WRITE_ 0x40000000u

/* VOID RtlMoveMemory(PVOID Destination, const VOID *Source, SIZE_T Length) (CopyMemory) */
void RtlMoveMemory(void *destination, const void *source, size_t length)
{
    memmove(destination, source, length);
}

/* BOOL IsWow64Process(HANDLE hProcess, PBOOL Wow64Process): this process is never a 32-bit
   process on a 64-bit Windows. */
int IsWow64Process(intptr_t process, int *wow64Process)
{
    *wow64Process = 0;
    return 1;
}

/* HANDLE CreateFileW(LPCWSTR lpFileName, DWORD dwDesiredAccess, DWORD dwShareMode, LPSECURITY_ATTRIBUTES,
   DWORD dwCreationDisposition, DWORD dwFlagsAndAttributes, HANDLE hTemplateFile): opens an existing
   device or file; INVALID_HANDLE_VALUE (-1) when it does not exist. */
intptr_t CreateFileW(const uint16_t *name, uint32_t desiredAccess, uint32_t shareMode, void *securityAttributes,
                     uint32_t creationDisposition, uint32_t flags, intptr_t templateFile)
{
    char path[300];
    size_t at = 0, i = 0;
    int fd;
    if (!name) {
        errno = ERROR_FILE_NOT_FOUND_;
        return -1;
    }
    if (name[0] == '\\' && name[1] == '\\' && name[2] == '.' && name[3] == '\\') {
        if ((name[4] == 'p' || name[4] == 'P') && name[8] == '\\') {
            errno = ERROR_FILE_NOT_FOUND_; /* \\.\pipe\...: no pipe server exists */
            return -1;
        }
        strcpy(path, "/dev/shm/");
        at = strlen(path);
        i = 4;
    }
    for (; name[i] && at < sizeof path - 1; i++)
        path[at++] = name[i] == '\\' ? '/' : (name[i] < 128 ? (char)name[i] : '_');
    path[at] = '\0';
    fd = open(path, (desiredAccess & GENERIC_WRITE_) ? O_RDWR : O_RDONLY);
    if (fd < 0) {
        errno = ERROR_FILE_NOT_FOUND_;
        return -1;
    }
    return fd;
}

/* BOOL ReadFile(HANDLE hFile, LPVOID lpBuffer, DWORD nNumberOfBytesToRead, LPDWORD lpNumberOfBytesRead,
   LPOVERLAPPED lpOverlapped) */
int ReadFile(intptr_t file, void *buffer, uint32_t toRead, uint32_t *read_, OVERLAPPED_ *overlapped)
{
    ssize_t got = read((int)file, buffer, toRead);
    if (got < 0) {
        errno = ERROR_INVALID_HANDLE_;
        return 0;
    }
    if (read_)
        *read_ = (uint32_t)got;
    if (overlapped) {
        overlapped->Internal = 0;
        overlapped->InternalHigh = (uintptr_t)got;
    }
    return 1;
}

/* BOOL WriteFile(HANDLE hFile, LPCVOID lpBuffer, DWORD nNumberOfBytesToWrite, LPDWORD lpNumberOfBytesWritten,
   LPOVERLAPPED lpOverlapped) */
int WriteFile(intptr_t file, const void *buffer, uint32_t toWrite, uint32_t *written, OVERLAPPED_ *overlapped)
{
    ssize_t put = write((int)file, buffer, toWrite);
    if (put < 0) {
        errno = ERROR_INVALID_HANDLE_;
        return 0;
    }
    if (written)
        *written = (uint32_t)put;
    if (overlapped) {
        overlapped->Internal = 0;
        overlapped->InternalHigh = (uintptr_t)put;
    }
    return 1;
}

/* BOOL GetOverlappedResult(HANDLE hFile, LPOVERLAPPED lpOverlapped, LPDWORD lpNumberOfBytesTransferred,
   BOOL bWait): every operation has completed already. */
int GetOverlappedResult(intptr_t file, OVERLAPPED_ *overlapped, uint32_t *transferred, int wait)
{
    if (transferred)
        *transferred = (uint32_t)overlapped->InternalHigh;
    return overlapped->Internal == 0;
}


/* Loading a native library by path and finding its exports (the agent's VdaEnvironment DLL and
   FullArmor CSE DLL): dlopen/dlsym/dlclose. */
#include <dlfcn.h>

/* HMODULE LoadLibrary(LPCSTR fileName): NULL when it cannot be loaded. */
void *LoadLibrary(const char *fileName)
{
    return fileName ? dlopen(fileName, RTLD_NOW | RTLD_LOCAL) : NULL;
}

/* FARPROC GetProcAddress(HMODULE, LPCSTR procName) */
void *GetProcAddress(void *module, const char *procName)
{
    return module && procName ? dlsym(module, procName) : NULL;
}

/* BOOL FreeLibrary(HMODULE) */
int FreeLibrary(void *module)
{
    return module && dlclose(module) == 0;
}

/* Sessions: every process of this machine runs in its one console session, 1, or the id in
   WTS_CONSOLE_SESSION (as the wtsapi32 stand-in lists it). */
#include <stdlib.h>

static uint32_t console_session_id(void)
{
    const char *id = getenv("WTS_CONSOLE_SESSION");
    return id && *id ? (uint32_t)atoi(id) : 1;
}

/* DWORD WTSGetActiveConsoleSessionId(void) */
uint32_t WTSGetActiveConsoleSessionId(void)
{
    return console_session_id();
}

/* BOOL ProcessIdToSessionId(DWORD processId, DWORD *sessionId) */
int ProcessIdToSessionId(uint32_t processId, uint32_t *sessionId)
{
    if (!sessionId)
        return 0;
    *sessionId = console_session_id();
    return 1;
}
