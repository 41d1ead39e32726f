/* Stand-in for the Win32 kernel32/Tapi32 API so the library runs under Mono on Linux:
 * shared declarations of win32.c (handles, events), serial.c and tapi.c. */
#ifndef WIN32_STANDIN_H
#define WIN32_STANDIN_H

#include <errno.h>
#include <pthread.h>
#include <stdint.h>

typedef int BOOL;

/* Win32 error codes, handed back through errno (Marshal.GetLastWin32Error reads it). */
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_GEN_FAILURE 31
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87

#define WAIT_TIMEOUT 258
#define WAIT_FAILED ((int)0xFFFFFFFF)
#define INFINITE (-1)

/* Kinds of object a handle can name. */
enum { H_FREE, H_EVENT, H_SERIAL, H_APP, H_LINE, H_CALL };

int WaitForSingleObject(intptr_t h, int ms);

/* Shared by the three files, not exported. */
#pragma GCC visibility push(hidden)

/* One lock guards the handle table and every object behind it. */
extern pthread_mutex_t w32_lock;

/* Handle table; call with w32_lock held. Handles are small positive numbers. */
intptr_t h_new(int type, void *obj);
void *h_get(intptr_t h, int type);
void h_free(intptr_t h);

/* Events (win32.c); the _locked forms expect w32_lock held. */
intptr_t event_new_locked(int manual, int initial);
void event_set_locked(intptr_t h, int on);

/* Milliseconds of a monotonic clock; deadline waits on the shared condition. */
long long now_ms(void);
void cond_wait_until(long long deadline_ms);
void cond_wake_all(void);

/* Serial (serial.c): a comm handle over an already open tty/pty descriptor. */
intptr_t serial_wrap_locked(int fd);
void serial_close_locked(void *s);
void tty_raw(int fd);

#pragma GCC visibility pop

/* Records a Win32 error for the caller and returns FALSE. */
static inline BOOL fail(int err)
{
	errno = err;
	return 0;
}

#endif
