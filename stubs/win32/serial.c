/* Stand-in for the Win32 kernel32 serial API so the library runs under Mono on Linux.
 * COMn is the tty or pty named by the environment setting TRANSPORT_COM<n>. A pty has no
 * modem lines, so they are wired like a loopback plug: RTS drives CTS, DTR drives DSR and DCD
 * (all drop when the far end closes). A real tty uses its own lines. I/O completes at once. */
#define _GNU_SOURCE
#include "win32.h"
#include <ctype.h>
#include <fcntl.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>
#include <sys/ioctl.h>
#include <sys/stat.h>

#define EV_RXCHAR 0x1
#define EV_TXEMPTY 0x4
#define EV_CTS 0x8
#define EV_DSR 0x10
#define EV_RLSD 0x20
#define EV_RING 0x100
#define MS_CTS_ON 0x10
#define MS_DSR_ON 0x20
#define MS_RING_ON 0x40
#define MS_RLSD_ON 0x80

/* The Win32 DCB (28 bytes) and COMSTAT, as Structs.cs lays them out. */
typedef struct {
	uint32_t DCBlength, BaudRate, Flags;
	uint16_t wReserved, XonLim, XoffLim;
	uint8_t ByteSize, Parity, StopBits, XonChar, XoffChar, ErrorChar, EofChar, EvtChar;
	uint16_t wReserved1;
} DCB;
typedef struct { uint32_t Flags, InQue, OutQue; } COMSTAT;

typedef struct serial {
	int fd, wake[2], refs, closed, real, dtr, rts, txpend;
	unsigned mask, gen, last;
	DCB dcb;
	dev_t dev;
	ino_t ino;
	struct serial *next;
} serial_t;

static serial_t *opened; /* ports opened by CreateFile, for its exclusive access */

static const struct { uint32_t baud; speed_t sp; } bauds[] = {
	{50, B50}, {75, B75}, {110, B110}, {134, B134}, {150, B150}, {200, B200}, {300, B300},
	{600, B600}, {1200, B1200}, {1800, B1800}, {2400, B2400}, {4800, B4800}, {9600, B9600},
	{19200, B19200}, {38400, B38400}, {57600, B57600}, {115200, B115200}, {230400, B230400},
	{460800, B460800}, {921600, B921600}, {1000000, B1000000}, {2000000, B2000000},
};
#define NBAUDS (sizeof bauds / sizeof bauds[0])

void tty_raw(int fd)
{
	struct termios t;
	if (tcgetattr(fd, &t) == 0) {
		cfmakeraw(&t);
		t.c_cflag |= CLOCAL | CREAD;
		t.c_cc[VMIN] = 0;
		t.c_cc[VTIME] = 0;
		tcsetattr(fd, TCSANOW, &t);
	}
}

static void wake(serial_t *s)
{
	if (write(s->wake[1], "", 1) < 0) {
		/* the pipe is full: the waiter is awake already */
	}
}

static int far_end_gone(int fd)
{
	struct pollfd p = {fd, 0, 0};
	return poll(&p, 1, 0) > 0 && (p.revents & (POLLHUP | POLLERR));
}

static unsigned modem_status(serial_t *s)
{
	int m = 0;
	if (s->real) {
		ioctl(s->fd, TIOCMGET, &m);
		return (m & TIOCM_CTS ? MS_CTS_ON : 0) | (m & TIOCM_DSR ? MS_DSR_ON : 0) |
			(m & TIOCM_RI ? MS_RING_ON : 0) | (m & TIOCM_CD ? MS_RLSD_ON : 0);
	}
	if (far_end_gone(s->fd))
		return 0;
	return (s->rts ? MS_CTS_ON : 0) | (s->dtr ? MS_DSR_ON | MS_RLSD_ON : 0);
}

static void set_lines(serial_t *s)
{
	int dtr = TIOCM_DTR, rts = TIOCM_RTS;
	if (s->real) {
		ioctl(s->fd, s->dtr ? TIOCMBIS : TIOCMBIC, &dtr);
		ioctl(s->fd, s->rts ? TIOCMBIS : TIOCMBIC, &rts);
	}
	wake(s);
}

/* Wraps an open descriptor in a comm handle (w32_lock held); DTR and RTS start raised. */
intptr_t serial_wrap_locked(int fd)
{
	serial_t *s = calloc(1, sizeof *s);
	struct termios t;
	int m;
	intptr_t h = 0;
	if (!s || pipe2(s->wake, O_NONBLOCK | O_CLOEXEC) < 0) {
		free(s);
		close(fd);
		return 0;
	}
	s->fd = fd;
	s->dtr = s->rts = 1;
	s->real = ioctl(fd, TIOCMGET, &m) == 0;
	s->dcb.DCBlength = sizeof(DCB);
	s->dcb.Flags = 0x1 | 0x10 | 0x1000; /* fBinary, DTR_CONTROL_ENABLE, RTS_CONTROL_ENABLE */
	s->dcb.XonLim = 2048;
	s->dcb.XoffLim = 512;
	s->dcb.XonChar = 0x11;
	s->dcb.XoffChar = 0x13;
	s->dcb.BaudRate = 9600;
	s->dcb.ByteSize = 8;
	if (tcgetattr(fd, &t) == 0) {
		for (size_t i = 0; i < NBAUDS; i++)
			if (bauds[i].sp == cfgetospeed(&t))
				s->dcb.BaudRate = bauds[i].baud;
		s->dcb.StopBits = (t.c_cflag & CSTOPB) ? 2 : 0;
		s->dcb.Flags |= (t.c_cflag & CRTSCTS ? 0x4 : 0) | (t.c_iflag & IXON ? 0x100 : 0) | (t.c_iflag & IXOFF ? 0x200 : 0);
	}
	set_lines(s);
	s->last = modem_status(s);
	if (!(h = h_new(H_SERIAL, s))) {
		s->closed = 1;
		serial_close_locked(s);
	}
	return h;
}

static void destroy(serial_t *s)
{
	serial_t **p;
	for (p = &opened; *p; p = &(*p)->next)
		if (*p == s) {
			*p = s->next;
			break;
		}
	close(s->fd);
	close(s->wake[0]);
	close(s->wake[1]);
	free(s);
}

/* CloseHandle: wakes a waiting WaitCommEvent; the last user frees the port. */
void serial_close_locked(void *o)
{
	serial_t *s = o;
	s->closed = 1;
	s->gen++;
	wake(s);
	if (s->refs == 0)
		destroy(s);
}

static serial_t *get(intptr_t h)
{
	serial_t *s;
	pthread_mutex_lock(&w32_lock);
	if ((s = h_get(h, H_SERIAL)) != NULL)
		s->refs++;
	pthread_mutex_unlock(&w32_lock);
	if (!s)
		errno = ERROR_INVALID_HANDLE;
	return s;
}

static BOOL put(serial_t *s, BOOL ok, int err)
{
	pthread_mutex_lock(&w32_lock);
	if (--s->refs == 0 && s->closed)
		destroy(s);
	pthread_mutex_unlock(&w32_lock);
	return ok ? 1 : fail(err);
}

/* "\\.\COMn" (or "COMn", "COMn:") opens the device TRANSPORT_COM<n> names, exclusively. */
intptr_t CreateFile(const char *name, uint32_t access, int share, void *sa, uint32_t disp,
	uint32_t flags, intptr_t tmpl)
{
	char var[32];
	const char *p = name ? name : "", *path;
	struct stat st;
	serial_t *s;
	int fd, n;
	intptr_t h;

	if (!strncmp(p, "\\\\.\\", 4))
		p += 4;
	if (strncasecmp(p, "COM", 3) || !isdigit((unsigned char)p[3]) || (n = atoi(p + 3)) < 1) {
		errno = ERROR_FILE_NOT_FOUND;
		return -1;
	}
	snprintf(var, sizeof var, "TRANSPORT_COM%d", n);
	if (!(path = getenv(var)) || !*path) {
		errno = ERROR_FILE_NOT_FOUND;
		return -1;
	}
	if ((fd = open(path, O_RDWR | O_NOCTTY | O_NONBLOCK | O_CLOEXEC)) < 0) {
		errno = (errno == ENOENT || errno == ENXIO || errno == ENODEV) ? ERROR_FILE_NOT_FOUND : ERROR_ACCESS_DENIED;
		return -1;
	}
	fstat(fd, &st);
	pthread_mutex_lock(&w32_lock);
	for (s = opened; s; s = s->next)
		if (!s->closed && s->dev == st.st_dev && s->ino == st.st_ino)
			break;
	if (s) {
		pthread_mutex_unlock(&w32_lock);
		close(fd);
		errno = ERROR_ACCESS_DENIED;
		return -1;
	}
	tty_raw(fd);
	if ((h = serial_wrap_locked(fd)) != 0) {
		s = h_get(h, H_SERIAL);
		s->dev = st.st_dev;
		s->ino = st.st_ino;
		s->next = opened;
		opened = s;
	}
	pthread_mutex_unlock(&w32_lock);
	if (!h) {
		errno = ERROR_GEN_FAILURE;
		return -1;
	}
	return h;
}

/* The DCB last set (at first the tty's settings): a pty keeps no data bits or parity. */
BOOL GetCommState(intptr_t h, DCB *d)
{
	serial_t *s = get(h);
	if (!s)
		return 0;
	if (d)
		*d = s->dcb;
	return put(s, d != NULL, ERROR_INVALID_PARAMETER);
}

/* Baud (the nearest the tty has), data bits, parity, stop bits, CTS (or RTS handshake) flow and XON/XOFF to termios;
 * the DTR and RTS control fields set the lines. */
BOOL SetCommState(intptr_t h, const DCB *d)
{
	serial_t *s = get(h);
	struct termios t;
	size_t i;
	if (!s)
		return 0;
	for (size_t k = i = 0; d && k < NBAUDS; k++) /* the nearest speed the tty has */
		if (labs((long)bauds[k].baud - (long)d->BaudRate) < labs((long)bauds[i].baud - (long)d->BaudRate))
			i = k;
	if (!d || d->BaudRate == 0 || d->ByteSize < 5 || d->ByteSize > 8 || d->Parity > 4 || d->StopBits > 2)
		return put(s, 0, ERROR_INVALID_PARAMETER);
	if (tcgetattr(s->fd, &t) == 0) {
		cfsetispeed(&t, bauds[i].sp);
		cfsetospeed(&t, bauds[i].sp);
		t.c_cflag &= ~(CSIZE | PARENB | PARODD | CMSPAR | CSTOPB | CRTSCTS);
		t.c_cflag |= CREAD | CLOCAL | (d->ByteSize == 5 ? CS5 : d->ByteSize == 6 ? CS6 : d->ByteSize == 7 ? CS7 : CS8);
		if (d->Parity)
			t.c_cflag |= PARENB | (d->Parity == 1 || d->Parity == 3 ? PARODD : 0) | (d->Parity >= 3 ? CMSPAR : 0);
		if (d->StopBits)
			t.c_cflag |= CSTOPB;
		if ((d->Flags & 0x4) || (d->Flags & 0x3000) == 0x2000)
			t.c_cflag |= CRTSCTS;
		t.c_iflag &= ~(IXON | IXOFF | IXANY);
		t.c_iflag |= (d->Flags & 0x100 ? IXON : 0) | (d->Flags & 0x200 ? IXOFF : 0);
		if (d->XonChar != d->XoffChar) {
			t.c_cc[VSTART] = d->XonChar;
			t.c_cc[VSTOP] = d->XoffChar;
		}
		tcsetattr(s->fd, TCSANOW, &t); /* a pty refuses data bits and parity: best effort */
	}
	s->dcb = *d;
	s->dtr = (d->Flags & 0x30) != 0;
	s->rts = (d->Flags & 0x3000) == 0x1000 || (d->Flags & 0x3000) == 0x2000;
	set_lines(s);
	return put(s, 1, 0);
}

/* Queue sizes and timeouts: reads always return what is there, writes complete at once. */
BOOL SetupComm(intptr_t h, int in, int out)
{
	serial_t *s = get(h);
	return s ? put(s, in >= 0 && out >= 0, ERROR_INVALID_PARAMETER) : 0;
}

BOOL SetCommTimeouts(intptr_t h, const void *timeouts)
{
	serial_t *s = get(h);
	return s ? put(s, timeouts != NULL, ERROR_INVALID_PARAMETER) : 0;
}

/* There is no stored default configuration for a port. */
BOOL GetDefaultCommConfig(const char *name, void *cc, uint32_t *size)
{
	return fail(ERROR_NOT_SUPPORTED);
}

BOOL SetCommMask(intptr_t h, unsigned mask)
{
	serial_t *s = get(h);
	if (!s)
		return 0;
	s->mask = mask;
	s->gen++;
	wake(s);
	return put(s, 1, 0);
}

/* CancelIo and PurgeComm end a pending WaitCommEvent (TRUE, mask 0). */
BOOL CancelIo(intptr_t h)
{
	serial_t *s = get(h);
	if (!s)
		return 0;
	s->gen++;
	wake(s);
	return put(s, 1, 0);
}

BOOL PurgeComm(intptr_t h, unsigned flags)
{
	serial_t *s = get(h);
	if (!s)
		return 0;
	if (flags & 0x8)
		tcflush(s->fd, TCIFLUSH);
	if (flags & 0x4)
		tcflush(s->fd, TCOFLUSH);
	s->gen++;
	wake(s);
	return put(s, 1, 0);
}

/* Blocks until data is waiting, the output drained after a write, or a line changed; returns
 * the EV_ bits. CloseHandle, CancelIo, PurgeComm or SetCommMask end it with TRUE and 0. */
BOOL WaitCommEvent(intptr_t h, int *mask, void *overlapped)
{
	serial_t *s = get(h);
	unsigned gen, ev = 0;
	char junk[64];
	if (!s)
		return 0;
	gen = s->gen;
	while (!s->closed && s->gen == gen) {
		unsigned st = modem_status(s), d = st ^ s->last;
		int n = 0, gone;
		s->last = st;
		ev = (d & MS_CTS_ON ? EV_CTS : 0) | (d & MS_DSR_ON ? EV_DSR : 0) |
			(d & MS_RLSD_ON ? EV_RLSD : 0) | (d & st & MS_RING_ON ? EV_RING : 0);
		if (ioctl(s->fd, FIONREAD, &n) == 0 && n > 0)
			ev |= EV_RXCHAR;
		if (s->txpend && ioctl(s->fd, TIOCOUTQ, &n) == 0 && n == 0) {
			s->txpend = 0;
			ev |= EV_TXEMPTY;
		}
		if ((ev &= s->mask) != 0)
			break;
		gone = far_end_gone(s->fd);
		struct pollfd p[2] = {{gone || !(s->mask & EV_RXCHAR) ? -1 : s->fd, POLLIN, 0}, {s->wake[0], POLLIN, 0}};
		poll(p, 2, s->txpend ? 10 : s->real ? 50 : 250);
		while (read(s->wake[0], junk, sizeof junk) > 0)
			;
	}
	if (mask)
		*mask = (int)ev;
	return put(s, 1, 0);
}

/* Returns at once with what is waiting, up to the count (COMMTIMEOUTS MAXDWORD, 0, 0). */
BOOL ReadFile(intptr_t h, void *buf, int count, int *got, void *overlapped)
{
	serial_t *s = get(h);
	ssize_t r = 0;
	if (got)
		*got = 0;
	if (!s)
		return 0;
	if (count > 0 && (r = read(s->fd, buf, count)) < 0 && errno != EAGAIN && errno != EIO)
		return put(s, 0, ERROR_GEN_FAILURE);
	if (got)
		*got = r > 0 ? (int)r : 0;
	return put(s, 1, 0);
}

/* Completes before returning; bytes sent after the far end has gone are lost, as on a line
 * with nothing plugged in. */
BOOL WriteFile(intptr_t h, const char *buf, uint32_t count, uint32_t *done, void *overlapped)
{
	serial_t *s = get(h);
	uint32_t off = 0;
	if (done)
		*done = 0;
	if (!s)
		return 0;
	while (off < count && !s->closed) {
		ssize_t r = write(s->fd, buf + off, count - off);
		if (r > 0) {
			off += r;
		} else if (r < 0 && errno == EAGAIN) {
			struct pollfd p = {s->fd, POLLOUT, 0};
			poll(&p, 1, 100);
		} else if (r < 0 && errno == EIO) {
			off = count;
		} else {
			return put(s, 0, ERROR_GEN_FAILURE);
		}
	}
	if (done)
		*done = off;
	s->txpend = 1;
	wake(s);
	return put(s, off == count, ERROR_INVALID_HANDLE);
}

/* No line errors are reported; InQue/OutQue are the bytes waiting in the tty. */
BOOL ClearCommError(intptr_t h, uint32_t *errors, COMSTAT *cs)
{
	serial_t *s = get(h);
	int in = 0, out = 0;
	if (errors)
		*errors = 0;
	if (!s)
		return 0;
	if (cs) {
		if (ioctl(s->fd, FIONREAD, &in) < 0 || in < 0)
			in = 0;
		if (ioctl(s->fd, TIOCOUTQ, &out) < 0 || out < 0)
			out = 0;
		cs->Flags = 0;
		cs->InQue = in;
		cs->OutQue = out;
	}
	return put(s, 1, 0);
}

BOOL GetCommModemStatus(intptr_t h, uint32_t *status)
{
	serial_t *s = get(h);
	if (!s)
		return 0;
	if (status)
		*status = modem_status(s);
	return put(s, status != NULL, ERROR_INVALID_PARAMETER);
}

/* SETXOFF 1, SETXON 2, SETRTS 3, CLRRTS 4, SETDTR 5, CLRDTR 6, RESETDEV 7, SETBREAK 8, CLRBREAK 9 */
BOOL EscapeCommFunction(intptr_t h, unsigned func)
{
	serial_t *s = get(h);
	if (!s)
		return 0;
	switch (func) {
	case 1: tcflow(s->fd, TCOOFF); break;
	case 2: tcflow(s->fd, TCOON); break;
	case 3: case 4: s->rts = func == 3; set_lines(s); break;
	case 5: case 6: s->dtr = func == 5; set_lines(s); break;
	case 7: break;
	case 8: ioctl(s->fd, TIOCSBRK); break;
	case 9: ioctl(s->fd, TIOCCBRK); break;
	default: return put(s, 0, ERROR_INVALID_PARAMETER);
	}
	return put(s, 1, 0);
}
