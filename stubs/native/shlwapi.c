/* Stand-in for the Windows shlwapi.dll (built into bin/libshlwapi.so): SHDeleteKey, which 033
   NativeRegistryMethods calls with a key handle of the advapi32 stand-in (the key's folder in Mono's
   registry store). */
#define _XOPEN_SOURCE 500
#include <ftw.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define ERROR_FILE_NOT_FOUND_ 2

static int remove_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw)
{
    return remove(path);
}

/* LSTATUS SHDeleteKeyW(HKEY hkey, LPCWSTR pszSubKey): deletes the key (here always the handle's own key:
   the caller passes no subkey) with its values and subkeys. */
int32_t SHDeleteKeyW(intptr_t key, const uint16_t *subKey)
{
    if (subKey && *subKey)
        return ERROR_FILE_NOT_FOUND_;
    return nftw((const char *)key, remove_entry, 16, FTW_DEPTH | FTW_PHYS) == 0 ? 0 : ERROR_FILE_NOT_FOUND_;
}
