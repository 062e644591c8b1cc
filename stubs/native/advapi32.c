/* Stand-in for the Windows advapi32.dll, for the functions that the project's code calls through
   P/Invoke (built into bin/libadvapi32.so). Other helpers: add your functions below, don't replace.
   RtlEncryptMemory/RtlDecryptMemory (exported as SystemFunction040/041; 033 ClientCredentials
   encrypts the client's password with it before it goes to the logon component): the memory is
   XORed with a key stream made from the user id, so that it can be decrypted by any process of the
   same user (the cross-process option) and by no one else's; the size must be a multiple of 16. */
#include <stdint.h>
#include <unistd.h>

#define STATUS_SUCCESS_ 0u
#define STATUS_INVALID_PARAMETER_ 0xC000000Du

static uint32_t crypt_memory(uint8_t *memory, uint32_t size)
{
    uint32_t key = 0x9E3779B9u ^ (uint32_t)getuid(), i;
    if (!memory || size % 16 != 0)
        return STATUS_INVALID_PARAMETER_;
    for (i = 0; i < size; i++) {
        key = key * 1103515245u + 12345u;
        memory[i] ^= (uint8_t)(key >> 16);
    }
    return STATUS_SUCCESS_;
}

/* NTSTATUS RtlEncryptMemory(PVOID Memory, ULONG MemorySize, ULONG OptionFlags) */
uint32_t SystemFunction040(void *memory, uint32_t size, uint32_t options)
{
    return crypt_memory(memory, size);
}

/* NTSTATUS RtlDecryptMemory(PVOID Memory, ULONG MemorySize, ULONG OptionFlags) */
uint32_t SystemFunction041(void *memory, uint32_t size, uint32_t options)
{
    return crypt_memory(memory, size);
}

/* ---- Accounts and services (033 UnmanagedUtils.Authorization, ServiceControl: PicaSvc -install and
   -addservice). This machine has no Windows account database: only the well-known service SIDs
   below have names, and no account name has a SID. There is no service control manager either
   (mono-service runs a service without one): it cannot be opened. ---- */
#include <errno.h>
#include <string.h>

#define ERROR_INVALID_HANDLE_ 6
#define ERROR_NOT_SUPPORTED_ 50
#define ERROR_INSUFFICIENT_BUFFER_ 122
#define ERROR_NONE_MAPPED_ 1332

static const struct { uint32_t rid; const char *name, *domain; int use; } well_known[] = {
    { 18, "SYSTEM", "NT AUTHORITY", 5 },
    { 19, "LOCAL SERVICE", "NT AUTHORITY", 5 },
    { 20, "NETWORK SERVICE", "NT AUTHORITY", 5 },
    { 80, "NT SERVICE", "NT SERVICE", 3 },
};

static int put_name(const char *text, uint16_t *out, uint32_t *length)
{
    uint32_t n = (uint32_t)strlen(text), i;
    if (!out || *length <= n) {
        *length = n + 1;
        return 0;
    }
    for (i = 0; i <= n; i++)
        out[i] = (uint16_t)(unsigned char)text[i];
    *length = n;
    return 1;
}

/* BOOL LookupAccountSidW(LPCWSTR lpSystemName, PSID Sid, LPWSTR Name, LPDWORD cchName,
   LPWSTR ReferencedDomainName, LPDWORD cchReferencedDomainName, PSID_NAME_USE peUse):
   S-1-5-<rid> with one sub-authority, from the table above. */
int LookupAccountSidW(const uint16_t *systemName, const uint8_t *sid, uint16_t *name, uint32_t *nameLength,
                      uint16_t *domain, uint32_t *domainLength, int *use)
{
    size_t i;
    if (sid && sid[0] == 1 && sid[1] == 1 && memcmp(sid + 2, "\0\0\0\0\0\5", 6) == 0) {
        uint32_t rid = sid[8] | sid[9] << 8 | sid[10] << 16 | (uint32_t)sid[11] << 24;
        for (i = 0; i < sizeof well_known / sizeof well_known[0]; i++) {
            if (well_known[i].rid != rid)
                continue;
            if (!put_name(well_known[i].name, name, nameLength) | !put_name(well_known[i].domain, domain, domainLength)) {
                errno = ERROR_INSUFFICIENT_BUFFER_;
                return 0;
            }
            *use = well_known[i].use;
            return 1;
        }
    }
    errno = ERROR_NONE_MAPPED_;
    return 0;
}

/* BOOL LookupAccountNameW(...): no account name is known. */
int LookupAccountNameW(const uint16_t *systemName, const uint16_t *accountName, uint8_t *sid, uint32_t *sidLength,
                       uint16_t *domain, uint32_t *domainLength, int *use)
{
    errno = ERROR_NONE_MAPPED_;
    return 0;
}

/* SC_HANDLE OpenSCManagerW(LPCWSTR lpMachineName, LPCWSTR lpDatabaseName, DWORD dwDesiredAccess) */
intptr_t OpenSCManagerW(const uint16_t *machineName, const uint16_t *databaseName, uint32_t desiredAccess)
{
    errno = ERROR_NOT_SUPPORTED_;
    return 0;
}

/* BOOL CloseServiceHandle(SC_HANDLE hSCObject): no handle is ever open. */
int CloseServiceHandle(intptr_t handle)
{
    errno = ERROR_INVALID_HANDLE_;
    return 0;
}

/* ---- Registry (033 Configuration/NativeRegistryMethods: PicaSvc's start and the re-creation of the
   policy defaults) over Mono's store, the one that Microsoft.Win32.Registry uses: HKEY_LOCAL_MACHINE is
   the folder LocalMachine under $MONO_REGISTRY_PATH (else /etc/mono/registry), a key is a folder named
   in lower case. A key handle is its folder's path (malloc'd); shlwapi's SHDeleteKey takes it too. ---- */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

#define HKEY_LOCAL_MACHINE_ ((intptr_t)(int32_t)0x80000002u)
#define ERROR_FILE_NOT_FOUND_ 2
#define REG_CREATED_NEW_KEY_ 1
#define REG_OPENED_EXISTING_KEY_ 2

static char *key_folder(intptr_t parent, const uint16_t *subKey)
{
    const char *store = getenv("MONO_REGISTRY_PATH");
    char *path = malloc(4096);
    size_t n = parent == HKEY_LOCAL_MACHINE_
        ? (size_t)snprintf(path, 4096, "%s/LocalMachine", store ? store : "/etc/mono/registry")
        : (size_t)snprintf(path, 4096, "%s", (const char *)parent);
    if (subKey && *subKey && n < 4095)
        path[n++] = '/';
    for (; subKey && *subKey && n < 4095; subKey++)
        path[n++] = *subKey == '\\' ? '/' : (char)tolower(*subKey & 0x7F);
    path[n] = 0;
    return path;
}

/* LSTATUS RegOpenKeyExW(HKEY hKey, LPCWSTR lpSubKey, DWORD ulOptions, REGSAM samDesired, PHKEY phkResult) */
int32_t RegOpenKeyExW(intptr_t key, const uint16_t *subKey, uint32_t options, uint32_t sam, intptr_t *result)
{
    struct stat st;
    char *path = key_folder(key, subKey);
    if (stat(path, &st) != 0 || !S_ISDIR(st.st_mode)) {
        free(path);
        *result = 0;
        return ERROR_FILE_NOT_FOUND_;
    }
    *result = (intptr_t)path;
    return 0;
}

/* LSTATUS RegCreateKeyExW(HKEY hKey, LPCWSTR lpSubKey, DWORD Reserved, LPWSTR lpClass, DWORD dwOptions,
   REGSAM samDesired, LPSECURITY_ATTRIBUTES, PHKEY phkResult, LPDWORD lpdwDisposition): creates the key and
   the keys above it that are missing. */
int32_t RegCreateKeyExW(intptr_t key, const uint16_t *subKey, uint32_t reserved, const uint16_t *keyClass, uint32_t options,
                        uint32_t sam, void *security, intptr_t *result, uint32_t *disposition)
{
    struct stat st;
    char *path = key_folder(key, subKey), *slash;
    *disposition = stat(path, &st) == 0 ? REG_OPENED_EXISTING_KEY_ : REG_CREATED_NEW_KEY_;
    for (slash = strchr(path + 1, '/'); ; slash = strchr(slash + 1, '/')) {
        if (slash)
            *slash = 0;
        if (mkdir(path, 0755) != 0 && errno != EEXIST) {
            free(path);
            *result = 0;
            return ERROR_FILE_NOT_FOUND_;
        }
        if (!slash)
            break;
        *slash = '/';
    }
    *result = (intptr_t)path;
    return 0;
}

/* LSTATUS RegCloseKey(HKEY hKey) */
int32_t RegCloseKey(intptr_t key)
{
    if (key != HKEY_LOCAL_MACHINE_)
        free((void *)key);
    return 0;
}
