/* Stand-in for the VDA environment DLL that the Workstation Agent (048 VdaEnvironmentClass) loads from the
 * path in HKLM\Software\Obrotro\VirtualDesktopAgent VdaEnvironmentDll (built as bin/libvdaenvironment.so).
 * It tells the agent its operation mode: VDA_OPERATION_MODE (environment), else HdxDemo (4), the
 * non-brokered mode in which the agent hosts IHDXConnect. No licence is granted to a session. */
#include <stdlib.h>

/* VdaOperationMode QueryOperationMode(void): Brokered 1, BrokeredHA 2, StandAlone 3, HdxDemo 4, Client 5. */
int QueryOperationMode(void)
{
    const char *mode = getenv("VDA_OPERATION_MODE");
    return mode && *mode ? atoi(mode) : 4;
}

/* BOOL IsSessionLicensed(LPCSTR userUpn): this environment has no licence to give. */
int IsSessionLicensed(const char *userUpn)
{
    return 0;
}

/* BOOL SetConfiguration(void): nothing to configure here. */
int SetConfiguration(void)
{
    return 1;
}
