/*
 * Stand-in for the parts of Windows' kernel32.dll that WaitableTimer and Power call: a waitable
 * timer (CreateWaitableTimer, SetWaitableTimer, CancelWaitableTimer, WaitForSingleObject) and
 * IsSystemResumeAutomatic. Mono answers kernel32.dll from its own process, so this library is
 * loaded with LD_PRELOAD. The timer really waits; nothing here can wake a machine, and since this
 * machine never suspends, no resume is ever automatic.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

#define WAIT_OBJECT_0 0x0
#define WAIT_TIMEOUT 0x102
#define INFINITE 0xFFFFFFFF

typedef struct {
    pthread_mutex_t lock;
    pthread_cond_t changed;
    int manual_reset;
    int armed;
    int signaled;
    struct timespec due;
} waitable_timer;

static int before(const struct timespec *a, const struct timespec *b)
{
    return a->tv_sec < b->tv_sec || (a->tv_sec == b->tv_sec && a->tv_nsec < b->tv_nsec);
}

static void add_100ns(struct timespec *t, int64_t units)
{
    t->tv_sec += units / 10000000;
    t->tv_nsec += (long)(units % 10000000) * 100;
    if (t->tv_nsec >= 1000000000) {
        t->tv_sec++;
        t->tv_nsec -= 1000000000;
    }
}

void *CreateWaitableTimer(void *attributes, int manual_reset, const void *name)
{
    waitable_timer *timer = calloc(1, sizeof(waitable_timer));
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_mutex_init(&timer->lock, NULL);
    pthread_cond_init(&timer->changed, &attr);
    timer->manual_reset = manual_reset;
    return timer;
}

/* A negative due time is relative, in 100 ns units; a positive one (absolute) is taken as relative too. */
int SetWaitableTimer(void *handle, const int64_t *due_time, int period, void *routine, void *arg, int resume)
{
    waitable_timer *timer = handle;
    int64_t units = *due_time < 0 ? -*due_time : *due_time;
    pthread_mutex_lock(&timer->lock);
    clock_gettime(CLOCK_MONOTONIC, &timer->due);
    add_100ns(&timer->due, units);
    timer->armed = 1;
    timer->signaled = 0;
    pthread_cond_broadcast(&timer->changed);
    pthread_mutex_unlock(&timer->lock);
    return 1;
}

int CancelWaitableTimer(void *handle)
{
    waitable_timer *timer = handle;
    pthread_mutex_lock(&timer->lock);
    timer->armed = 0;
    pthread_cond_broadcast(&timer->changed);
    pthread_mutex_unlock(&timer->lock);
    return 1;
}

uint32_t WaitForSingleObject(void *handle, uint32_t milliseconds)
{
    waitable_timer *timer = handle;
    struct timespec now, limit;
    uint32_t result = WAIT_OBJECT_0;
    clock_gettime(CLOCK_MONOTONIC, &limit);
    add_100ns(&limit, (int64_t)milliseconds * 10000);
    pthread_mutex_lock(&timer->lock);
    for (;;) {
        clock_gettime(CLOCK_MONOTONIC, &now);
        if (timer->armed && !before(&now, &timer->due)) {
            timer->armed = 0;
            timer->signaled = 1;
        }
        if (timer->signaled) {
            break;
        }
        if (milliseconds != INFINITE && !before(&now, &limit)) {
            result = WAIT_TIMEOUT;
            break;
        }
        if (timer->armed && (milliseconds == INFINITE || before(&timer->due, &limit))) {
            pthread_cond_timedwait(&timer->changed, &timer->lock, &timer->due);
        } else if (milliseconds != INFINITE) {
            pthread_cond_timedwait(&timer->changed, &timer->lock, &limit);
        } else {
            pthread_cond_wait(&timer->changed, &timer->lock);
        }
    }
    if (result == WAIT_OBJECT_0 && !timer->manual_reset) {
        timer->signaled = 0;
    }
    pthread_mutex_unlock(&timer->lock);
    return result;
}

int IsSystemResumeAutomatic(void)
{
    return 0;
}
