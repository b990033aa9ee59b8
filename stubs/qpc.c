/* Stand-in for the performance counter calls of Windows' kernel32.dll, which Mono does not
   have: a monotonic clock counted in nanoseconds. Loaded with LD_PRELOAD. QPC_UPTIME_OFFSET, when
   set, adds that many seconds, as on a machine that has been up that much longer. */
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

int QueryPerformanceCounter(int64_t *count)
{
    struct timespec ts;
    const char *offset = getenv("QPC_UPTIME_OFFSET");
    clock_gettime(CLOCK_MONOTONIC, &ts);
    *count = ((int64_t)ts.tv_sec + (offset ? atoll(offset) : 0)) * 1000000000 + ts.tv_nsec;
    return 1;
}

int QueryPerformanceFrequency(int64_t *frequency)
{
    *frequency = 1000000000;
    return 1;
}
