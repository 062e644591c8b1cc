/* Stand-in for seamls20.dll, the seamless windowing component of the ICA session (built into
   bin/libseamls20.so; PicaSvc.exe.config maps seamls20.dll to it). PicaSvc (033 IcaSession) asks it
   at session start whether its basic functions work; here they do: it has nothing to hook. */
#include <stdint.h>

/* DWORD TWIVerifyBasicFunctionality(void): 0 when the component works. */
uint32_t TWIVerifyBasicFunctionality(void)
{
    return 0;
}
