/* Stand-in for the two kernel32 functions that BelriFen.ApplicationMonitoring.Interop imports, for Mono
 * on Linux, where kernel32.dll resolves to the process itself: load it with LD_PRELOAD.
 * QueryThreadCycleTime answers with the calling thread's CPU time in nanoseconds instead of cycles. */
#include <stdint.h>
#include <time.h>

/* The pseudo handle of the calling thread, as on Windows. */
void *GetCurrentThread(void)
{
    return (void *)(intptr_t)-2;
}

int QueryThreadCycleTime(void *thread, uint64_t *cycleTime)
{
    struct timespec ts;
    (void)thread;
    if (clock_gettime(CLOCK_THREAD_CPUTIME_ID, &ts) != 0)
        return 0;
    *cycleTime = (uint64_t)ts.tv_sec * 1000000000u + (uint64_t)ts.tv_nsec;
    return 1;
}
