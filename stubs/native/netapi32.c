/* Stand-in for netapi32.dll (built into bin/libnetapi32.so; PicaSvc.exe.config maps NetApi32.dll to
   it), for NetLocalGroupAddMembers, which PicaSvc's installer (033 PorticaInstallerAuthzGroup)
   uses to put accounts in its local group "Portica SDK Users". This machine has no Windows local
   groups: none exists, so every group is not found (NERR_GroupNotFound). */
#include <stdint.h>

#define NERR_GroupNotFound 2220

/* NET_API_STATUS NetLocalGroupAddMembers(LPCWSTR servername, LPCWSTR groupname, DWORD level,
   LPBYTE buf, DWORD totalentries) */
uint32_t NetLocalGroupAddMembers(const uint16_t *serverName, const uint16_t *groupName, uint32_t level,
                                 void *buf, uint32_t totalEntries)
{
    return NERR_GroupNotFound;
}
