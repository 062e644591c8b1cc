/*
 * Stand-in for PicaVDIProviders.dll, the ICA stack's VDI provider library (built as
 * libpicavdiproviders.so). It tells whether this machine is a Xen, VMware or Hyper-V guest.
 * Where the environment variable VDI_HYPERVISOR is set to Xen, VMware or HyperV, that is the
 * hypervisor (its check answers true, the other two false); where it is unset, the answer comes
 * from what the machine itself reports:
 *   1. the DMI strings /sys/class/dmi/id/sys_vendor and product_name,
 *   2. /sys/hypervisor/type (Xen guests),
 *   3. else the CPUID hypervisor vendor leaf 0x40000000 (x86 only).
 * A KVM or other guest, or bare metal, is none of the three.
 * Callers: 045 VDIProvider.IsVM, 033 RestoreConsolePolicy.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#if defined(__x86_64__) || defined(__i386__)
#include <cpuid.h>
#endif

static int read_line(const char *path, char *buf, int size)
{
    FILE *f = fopen(path, "r");
    if (!f)
        return 0;
    if (!fgets(buf, size, f))
        buf[0] = 0;
    fclose(f);
    buf[strcspn(buf, "\r\n")] = 0;
    return buf[0] != 0;
}

static int dmi_has(const char *file, const char *text)
{
    char path[128], buf[256];
    snprintf(path, sizeof path, "/sys/class/dmi/id/%s", file);
    return read_line(path, buf, sizeof buf) && strstr(buf, text) != NULL;
}

/* True when the CPUID hypervisor leaf names the given 12-character vendor. */
static int cpuid_vendor_is(const char *vendor)
{
#if defined(__x86_64__) || defined(__i386__)
    unsigned int a, b, c, d;
    char v[13];
    __cpuid(1, a, b, c, d);
    if (!(c & (1u << 31)))
        return 0;
    __cpuid(0x40000000, a, b, c, d);
    memcpy(v, &b, 4);
    memcpy(v + 4, &c, 4);
    memcpy(v + 8, &d, 4);
    v[12] = 0;
    return strcmp(v, vendor) == 0;
#else
    return 0;
#endif
}

/* -1 where VDI_HYPERVISOR is unset, else whether it names the given hypervisor. */
static int given_hypervisor_is(const char *name)
{
    const char *v = getenv("VDI_HYPERVISOR");
    return v == NULL ? -1 : strcmp(v, name) == 0;
}

int IsXenHostedVM(void)
{
    char buf[32];
    int given = given_hypervisor_is("Xen");
    if (given >= 0)
        return given;
    return dmi_has("sys_vendor", "Xen") || dmi_has("product_name", "HVM domU") ||
           (read_line("/sys/hypervisor/type", buf, sizeof buf) && strcmp(buf, "xen") == 0) ||
           cpuid_vendor_is("XenVMMXenVMM");
}

int IsVMWareHostedVM(void)
{
    int given = given_hypervisor_is("VMware");
    if (given >= 0)
        return given;
    return dmi_has("sys_vendor", "VMware") || dmi_has("product_name", "VMware") ||
           cpuid_vendor_is("VMwareVMware");
}

int IsHyperVHostedVM(void)
{
    int given = given_hypervisor_is("HyperV");
    if (given >= 0)
        return given;
    return (dmi_has("sys_vendor", "Microsoft Corporation") && dmi_has("product_name", "Virtual Machine")) ||
           cpuid_vendor_is("Microsoft Hv");
}
