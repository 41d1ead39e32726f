/* Stand-in for the Win32 kernel32 API so the library runs under Mono on Linux: handles,
 * memory, clocks, thread ids and events. Mono loads it through DraraTix.TransPort.dll.config. */
#define _GNU_SOURCE
#include "win32.h"
#include <stdlib.h>
#include <time.h>
#include <unistd.h>
#include <sys/syscall.h>

pthread_mutex_t w32_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t w32_cond;

#define MAXH 4096
static struct { int type; void *obj; } tab[MAXH];
static int next_h = 1;

typedef struct { int manual, on; unsigned pulses; } event_t;

__attribute__((constructor)) static void w32_init(void)
{
	pthread_condattr_t a;
	pthread_condattr_init(&a);
	pthread_condattr_setclock(&a, CLOCK_MONOTONIC);
	pthread_cond_init(&w32_cond, &a);
}

long long now_ms(void)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	return t.tv_sec * 1000LL + t.tv_nsec / 1000000;
}

/* Waits on the shared condition (w32_lock held) until woken or the deadline (-1: none). */
void cond_wait_until(long long deadline)
{
	struct timespec t;
	if (deadline < 0) {
		pthread_cond_wait(&w32_cond, &w32_lock);
		return;
	}
	t.tv_sec = deadline / 1000;
	t.tv_nsec = (deadline % 1000) * 1000000;
	pthread_cond_timedwait(&w32_cond, &w32_lock, &t);
}

void cond_wake_all(void)
{
	pthread_cond_broadcast(&w32_cond);
}

/* Slots are handed out round robin, so a closed handle's number is not reused soon. */
intptr_t h_new(int type, void *obj)
{
	for (int k = 1; k < MAXH; k++) {
		int i = next_h;
		next_h = next_h % (MAXH - 1) + 1;
		if (tab[i].type == H_FREE) {
			tab[i].type = type;
			tab[i].obj = obj;
			return i;
		}
	}
	return 0;
}

void *h_get(intptr_t h, int type)
{
	if (h <= 0 || h >= MAXH || tab[h].type != type)
		return NULL;
	return tab[h].obj;
}

void h_free(intptr_t h)
{
	if (h > 0 && h < MAXH)
		tab[h].type = H_FREE;
}

BOOL CloseHandle(intptr_t h)
{
	void *o;
	pthread_mutex_lock(&w32_lock);
	if ((o = h_get(h, H_EVENT)) != NULL) {
		free(o);
	} else if ((o = h_get(h, H_SERIAL)) != NULL) {
		serial_close_locked(o);
	} else {
		pthread_mutex_unlock(&w32_lock);
		return fail(ERROR_INVALID_HANDLE);
	}
	h_free(h);
	cond_wake_all();
	pthread_mutex_unlock(&w32_lock);
	return 1;
}

/* LMEM_ZEROINIT (0x40) zero-fills; memory is malloc's, so Marshal.AllocHGlobal blocks mix. */
void *LocalAlloc(int flags, int bytes)
{
	void *p = (flags & 0x40) ? calloc(1, bytes > 0 ? bytes : 1) : malloc(bytes > 0 ? bytes : 1);
	if (!p)
		errno = 8; /* ERROR_NOT_ENOUGH_MEMORY */
	return p;
}

void *LocalFree(void *p)
{
	free(p);
	return NULL;
}

/* 100 ns counts of the monotonic clock, as Windows' usual 10 MHz counter. */
BOOL QueryPerformanceFrequency(long long *f)
{
	*f = 10000000;
	return 1;
}

BOOL QueryPerformanceCounter(long long *c)
{
	struct timespec t;
	clock_gettime(CLOCK_MONOTONIC, &t);
	*c = t.tv_sec * 10000000LL + t.tv_nsec / 100;
	return 1;
}

int GetCurrentThreadId(void)
{
	return (int)syscall(SYS_gettid);
}

intptr_t event_new_locked(int manual, int initial)
{
	event_t *e = calloc(1, sizeof *e);
	intptr_t h;
	if (!e)
		return 0;
	e->manual = manual;
	e->on = initial;
	if (!(h = h_new(H_EVENT, e)))
		free(e);
	return h;
}

void event_set_locked(intptr_t h, int on)
{
	event_t *e = h_get(h, H_EVENT);
	if (e && e->on != on) {
		e->on = on;
		cond_wake_all();
	}
}

intptr_t CreateEvent(void *sa, BOOL manual, BOOL initial, const char *name)
{
	intptr_t h;
	pthread_mutex_lock(&w32_lock);
	h = event_new_locked(manual, initial);
	pthread_mutex_unlock(&w32_lock);
	if (!h)
		errno = 8;
	return h;
}

/* EVENT_PULSE = 1, EVENT_RESET = 2, EVENT_SET = 3: the values 004/ResetEvent.cs passes. */
BOOL EventModify(intptr_t h, unsigned func)
{
	event_t *e;
	pthread_mutex_lock(&w32_lock);
	if (!(e = h_get(h, H_EVENT)) || func < 1 || func > 3) {
		pthread_mutex_unlock(&w32_lock);
		return fail(e ? ERROR_INVALID_PARAMETER : ERROR_INVALID_HANDLE);
	}
	e->on = func == 3;
	if (func == 1)
		e->pulses++; /* releases the threads waiting now, leaves the event reset */
	cond_wake_all();
	pthread_mutex_unlock(&w32_lock);
	return 1;
}

BOOL SetEvent(intptr_t h)
{
	return EventModify(h, 3);
}

BOOL ResetEvent(intptr_t h)
{
	return EventModify(h, 2);
}

/* WAIT_OBJECT_0 + index, WAIT_TIMEOUT or WAIT_FAILED; a satisfied wait resets auto-reset events. */
int WaitForMultipleObjects(int n, intptr_t *hs, BOOL all, int ms)
{
	long long deadline = ms < 0 ? -1 : now_ms() + ms;
	unsigned seen[64];
	event_t *e;
	int i;

	if (n < 1 || n > 64 || !hs) {
		errno = ERROR_INVALID_PARAMETER;
		return WAIT_FAILED;
	}
	pthread_mutex_lock(&w32_lock);
	for (i = 0; i < n; i++) {
		if (!(e = h_get(hs[i], H_EVENT)))
			goto bad;
		seen[i] = e->pulses;
	}
	for (;;) {
		int ready = 0, first = -1;
		for (i = 0; i < n; i++) {
			if (!(e = h_get(hs[i], H_EVENT)))
				goto bad;
			if (e->on || e->pulses != seen[i]) {
				ready++;
				if (first < 0)
					first = i;
			}
		}
		if (all ? ready == n : ready > 0) {
			for (i = 0; i < n; i++) {
				e = h_get(hs[i], H_EVENT);
				if ((all || i == first) && !e->manual)
					e->on = 0;
			}
			pthread_mutex_unlock(&w32_lock);
			return all ? 0 : first;
		}
		if (deadline >= 0 && now_ms() >= deadline)
			break;
		cond_wait_until(deadline);
	}
	pthread_mutex_unlock(&w32_lock);
	return WAIT_TIMEOUT;
bad:
	pthread_mutex_unlock(&w32_lock);
	errno = ERROR_INVALID_HANDLE;
	return WAIT_FAILED;
}

int WaitForSingleObject(intptr_t h, int ms)
{
	return WaitForMultipleObjects(1, &h, 0, ms);
}
