/*
 * Stand-in for the two kernel32.dll calls that ThreadPerfCPU makes, which Mono on Linux lacks.
 * Built by src/Lanralin.csproj into libkernel32.so; Lanralin.dll.config maps kernel32.dll to it.
 * Times are in 100-ns units, as on Windows.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <sys/resource.h>

/* A pseudo-handle meaning "the calling thread". */
void *GetCurrentThread(void)
{
    return (void *)(intptr_t)-2;
}

static int64_t to_100ns(struct timeval tv)
{
    return (int64_t)tv.tv_sec * 10000000 + (int64_t)tv.tv_usec * 10;
}

/* Fills the calling thread's kernel and user times; creation and exit times are 0. */
int GetThreadTimes(void *thread, int64_t *creationTime, int64_t *exitTime,
                   int64_t *kernelTime, int64_t *userTime)
{
    struct rusage usage;
    (void)thread;
    if (getrusage(RUSAGE_THREAD, &usage) != 0)
        return 0;
    *creationTime = 0;
    *exitTime = 0;
    *kernelTime = to_100ns(usage.ru_stime);
    *userTime = to_100ns(usage.ru_utime);
    return 1;
}
