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
