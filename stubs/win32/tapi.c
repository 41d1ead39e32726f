/* Stand-in for the Win32 Tapi32 API so the library runs under Mono on Linux: one line device
 * (named by TRANSPORT_TAPI_NAME) whose data path is the tty or pty TRANSPORT_TAPI_LINE names.
 * A dialled call connects when the far end is there; the far end offers a call as a modem
 * announces one ("RING" lines, caller id as "NMBR = ..." / "NAME = ..." lines) and ends it by
 * closing its side. Nothing is ever written to the device. Messages reach the application
 * through lineGetMessage, each a little after the one before it. */
#define _GNU_SOURCE
#include "win32.h"
#include <fcntl.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define LINEERR_ALLOCATED ((int)0x80000001)
#define LINEERR_BADDEVICEID ((int)0x80000002)
#define LINEERR_CALLUNAVAIL ((int)0x80000005)
#define LINEERR_INCOMPATIBLEAPIVERSION ((int)0x8000000C)
#define LINEERR_INVALAPPHANDLE ((int)0x80000014)
#define LINEERR_INVALCALLHANDLE ((int)0x80000018)
#define LINEERR_INVALCALLSELECT ((int)0x8000001B)
#define LINEERR_INVALCALLSTATE ((int)0x8000001C)
#define LINEERR_INVALDEVICECLASS ((int)0x80000023)
#define LINEERR_INVALLINEHANDLE ((int)0x8000002B)
#define LINEERR_INVALMEDIAMODE ((int)0x8000002F)
#define LINEERR_INVALPARAM ((int)0x80000032)
#define LINEERR_INVALPOINTER ((int)0x80000035)
#define LINEERR_INVALPRIVSELECT ((int)0x80000036)
#define LINEERR_OPERATIONFAILED ((int)0x80000048)
#define LINEERR_RESOURCEUNAVAIL ((int)0x8000004B)
#define LINEERR_STRUCTURETOOSMALL ((int)0x8000004D)

enum { LINE_CALLINFO = 1, LINE_CALLSTATE = 2, LINE_LINEDEVSTATE = 8, LINE_REPLY = 12, LINE_APPNEWCALL = 23 };
enum { IDLE = 0x1, OFFERING = 0x2, ACCEPTED = 0x4, DIALING = 0x10, CONNECTED = 0x100,
	PROCEEDING = 0x200, DISCONNECTED = 0x4000 };
#define DISCONNECT_NORMAL 0x1
#define DISCONNECT_UNREACHABLE 0x100
#define LINEDEVSTATE_RINGING 0x2
#define LINECALLINFOSTATE_CALLERID 0x8000
#define PARTY_NAME 0x4
#define PARTY_ADDRESS 0x8
#define PARTY_UNKNOWN 0x20
#define BEARER_VOICE 0x1
#define BEARER_PASSTHROUGH 0x40
#define MEDIA_MODES 0x14 /* INTERACTIVEVOICE | DATAMODEM */
#define PRIVILEGE_OWNER 0x4
#define API_LO 0x00010003
#define API_HI 0x00020002
#define DELAY_MS 30

typedef struct { uint32_t dwTotalSize, dwNeededSize, dwUsedSize, dwOptions; intptr_t hEvent; uint32_t dwCompletionKey; } LINEINITIALIZEEXPARAMS;
typedef struct { intptr_t hDevice; int32_t dwMessageID, dwParam1, dwParam2, dwParam3; } LINEMESSAGE;
typedef struct { uint32_t dwTotalSize, dwBearerMode; } LINECALLPARAMS; /* the fields read here */
typedef struct { uint32_t dwTotalSize, dwNeededSize, dwUsedSize, dwStringFormat, dwStringSize, dwStringOffset; } VARSTRING;
typedef struct {
	uint32_t dwTotalSize, dwNeededSize, dwUsedSize;
	uint32_t dwProviderInfoSize, dwProviderInfoOffset, dwSwitchInfoSize, dwSwitchInfoOffset;
	uint32_t dwPermanentLineID, dwLineNameSize, dwLineNameOffset, dwStringFormat;
	uint32_t dwAddressModes, dwNumAddresses, dwBearerModes, dwMaxRate, dwMediaModes;
	uint32_t ToneDigitMedCtl[12]; /* dwGenerateToneModes .. dwMedCtlCallStateMaxListSize */
	uint32_t dwDevCapFlags, dwMaxNumActiveCalls, dwAnswerMode, dwRingModes, dwLineStates;
	uint32_t UUI[6], DialParams[12], Terminals[6]; /* dwUUIAcceptSize .. dwTerminalTextOffset */
	uint32_t dwDevSpecificSize, dwDevSpecificOffset, dwLineFeatures;
	uint32_t dwSettableDevStatus, dwDeviceClassesSize, dwDeviceClassesOffset;
	uint8_t PermanentLineGuid[16];
} LINEDEVCAPS;
typedef struct { uint32_t dwFlags, dwSize, dwOffset, dwNameSize, dwNameOffset; } PARTYID;
typedef struct { uint32_t dwSize, dwOffset; } VARFIELD;
typedef struct {
	uint32_t dwTotalSize, dwNeededSize, dwUsedSize, hLine;
	uint32_t dwLineDeviceID, dwAddressID, dwBearerMode, dwRate, dwMediaMode, dwAppSpecific;
	uint32_t dwCallID, dwRelatedCallID, dwCallParamFlags, dwCallStates;
	uint32_t dwMonitorDigitModes, dwMonitorMediaModes, DialParams[4];
	uint32_t dwOrigin, dwReason, dwCompletionID, dwNumOwners, dwNumMonitors, dwCountryCode, dwTrunk;
	PARTYID CallerID, CalledID, ConnectedID, RedirectionID, RedirectingID;
	VARFIELD AppName, DisplayableAddress, CalledParty, Comment, Display, UserUserInfo;
	VARFIELD HighLevelComp, LowLevelComp, ChargingInfo, TerminalModes, DevSpecific;
	uint32_t dwCallTreatment, dwCallDataSize, dwCallDataOffset, Flowspecs[4];
} LINECALLINFO;

#define QMAX 256
#define MAXAPPS 16
typedef struct { LINEMESSAGE m; long long due; } qmsg_t;
typedef struct { intptr_t h, ev; qmsg_t q[QMAX]; int head, n; long long last_due; } app_t;

static app_t *apps[MAXAPPS];
static struct { intptr_t h; app_t *app; int fd, blen, hup; uint32_t states; char buf[128], num[64], name[64]; } line;
static struct { intptr_t h; int state, inbound, passthrough, rings; char num[64], name[64], called[64]; } call;
static int next_request = 1, worker_started;

static const char *dev_path(void)
{
	const char *p = getenv("TRANSPORT_TAPI_LINE");
	return p && *p ? p : NULL;
}

static const char *dev_name(void)
{
	const char *n = getenv("TRANSPORT_TAPI_NAME");
	return n && *n ? n : "TransPort Modem";
}

static void copy(char *dst, const char *src, size_t size)
{
	snprintf(dst, size, "%s", src ? src : "");
}

/* Queues a message for the line's application, due DELAY_MS after the one before it. */
static void post(intptr_t dev, int msg, int p1, int p2, int p3)
{
	app_t *a = line.app;
	long long due = now_ms() + DELAY_MS;
	if (!a || a->n == QMAX)
		return;
	if (due < a->last_due + DELAY_MS)
		due = a->last_due + DELAY_MS;
	a->q[(a->head + a->n++) % QMAX] = (qmsg_t){{dev, msg, p1, p2, p3}, due};
	a->last_due = due;
}

/* Drops the queued messages about a device that is gone (replies stay). */
static void purge(app_t *a, intptr_t dev)
{
	int k = 0;
	for (int i = 0; a && i < a->n; i++) {
		qmsg_t m = a->q[(a->head + i) % QMAX];
		if (m.m.hDevice != dev || m.m.dwMessageID == LINE_REPLY)
			a->q[(a->head + k++) % QMAX] = m;
	}
	if (a)
		a->n = k;
}

static void set_state(int state, int p2, int p3)
{
	call.state = state;
	post(call.h, LINE_CALLSTATE, state, p2, p3);
}

static void disconnect(int mode)
{
	set_state(DISCONNECTED, mode, 0);
	set_state(IDLE, 0, 0);
}

/* Starts an asynchronous request that succeeds: returns its id, LINE_REPLY follows. */
static int reply_ok(void)
{
	int id = next_request;
	next_request = next_request == 0x7FFFFFFF ? 1 : next_request + 1;
	post(0, LINE_REPLY, id, 0, (int)call.h);
	return id;
}

static void new_call(int inbound)
{
	memset(&call, 0, sizeof call);
	call.h = h_new(H_CALL, &call);
	call.inbound = inbound;
	call.state = IDLE;
}

static void free_call(void)
{
	if (call.h) {
		purge(line.app, call.h);
		h_free(call.h);
	}
	memset(&call, 0, sizeof call);
}

static void caller_id(void)
{
	if (line.num[0])
		copy(call.num, line.num, sizeof call.num);
	if (line.name[0])
		copy(call.name, line.name, sizeof call.name);
	line.num[0] = line.name[0] = 0;
	post(call.h, LINE_CALLINFO, LINECALLINFOSTATE_CALLERID, 0, 0);
}

/* One line from the far end: RING offers a call (or rings it again), NMBR/NAME give caller id. */
static void far_end_line(char *s)
{
	char *v = s + 4;
	if (!strcmp(s, "RING")) {
		if (!call.h) {
			new_call(1);
			post(line.h, LINE_APPNEWCALL, 0, (int)call.h, PRIVILEGE_OWNER);
			set_state(OFFERING, 1, PRIVILEGE_OWNER);
			if (line.num[0] || line.name[0])
				caller_id();
		}
		call.rings++;
		if (line.states & LINEDEVSTATE_RINGING)
			post(line.h, LINE_LINEDEVSTATE, LINEDEVSTATE_RINGING, 1, call.rings);
		return;
	}
	if (strncmp(s, "NMBR", 4) && strncmp(s, "NAME", 4))
		return;
	while (*v == ' ' || *v == '=' || *v == ':')
		v++;
	copy(s[1] == 'M' ? line.num : line.name, v, sizeof line.num);
	if (call.h)
		caller_id();
}

/* The far end is read only while no call is up or one is being offered. */
static int listening(void)
{
	return line.h && (!call.h || call.state == OFFERING || call.state == ACCEPTED);
}

/* Watches the open line: reads the far end's announcements while no call is up, and turns the
 * far end closing into DISCONNECTED, IDLE; makes due messages visible through the event. */
static void *worker(void *unused)
{
	for (;;) {
		struct pollfd p = {-1, 0, 0};
		long long now, next = -1;
		intptr_t hl;
		pthread_mutex_lock(&w32_lock);
		now = now_ms();
		for (int i = 0; i < MAXAPPS; i++) {
			app_t *a = apps[i];
			if (a && a->n && a->q[a->head].due <= now)
				event_set_locked(a->ev, 1);
			else if (a && a->n && (next < 0 || a->q[a->head].due < next))
				next = a->q[a->head].due;
		}
		if (!(hl = line.h)) {
			cond_wait_until(next); /* lineOpen and lineGetMessage wake it */
			pthread_mutex_unlock(&w32_lock);
			continue;
		}
		if (!line.hup) {
			p.fd = line.fd;
			p.events = listening() ? POLLIN : 0;
		}
		pthread_mutex_unlock(&w32_lock);
		poll(&p, 1, next < 0 ? 20 : (int)(next - now));
		pthread_mutex_lock(&w32_lock);
		if (hl == line.h && (p.revents & (POLLHUP | POLLERR))) {
			line.hup = 1;
			if (call.h && call.state != IDLE)
				disconnect(DISCONNECT_NORMAL);
		} else if (hl == line.h && (p.revents & POLLIN) && listening()) {
			ssize_t r = read(line.fd, line.buf + line.blen, sizeof line.buf - 1 - line.blen);
			char *b = line.buf, *e;
			line.blen += r > 0 ? r : 0;
			line.buf[line.blen] = 0;
			for (; (e = strpbrk(b, "\r\n")) != NULL; b = e + 1) {
				*e = 0;
				far_end_line(b);
			}
			line.blen = strlen(b) < sizeof line.buf - 1 ? (int)strlen(b) : 0;
			memmove(line.buf, b, line.blen);
		}
		pthread_mutex_unlock(&w32_lock);
	}
	return unused;
}

/* Copies a string (or block) into the variable part of a TAPI structure if it fits. */
static void put_var(void *base, uint32_t *size, uint32_t *offset, const char *s, uint32_t n)
{
	uint32_t *hdr = base; /* dwTotalSize, dwNeededSize, dwUsedSize */
	if (!s || !*s)
		return;
	hdr[1] += n;
	if (hdr[2] + n <= hdr[0]) {
		memcpy((char *)base + hdr[2], s, n);
		*size = n;
		*offset = hdr[2];
		hdr[2] += n;
	}
}
#define PUT_STR(b, f, s) put_var(b, &(b)->f##Size, &(b)->f##Offset, s, (s) ? strlen(s) + 1 : 0)

static app_t *get_app(intptr_t h)
{
	return h_get(h, H_APP);
}

int lineInitializeEx(intptr_t *app, intptr_t inst, void *callback, const char *name,
	uint32_t *devices, uint32_t *version, LINEINITIALIZEEXPARAMS *p)
{
	app_t *a;
	pthread_t t;
	int i, r = 0;
	if (!app || !devices || !version || !p)
		return LINEERR_INVALPOINTER;
	if (p->dwTotalSize < sizeof *p)
		return LINEERR_STRUCTURETOOSMALL;
	if (p->dwOptions != 2) /* LINEINITIALIZEEXOPTION_USEEVENT is the one mode served */
		return LINEERR_INVALPARAM;
	pthread_mutex_lock(&w32_lock);
	for (i = 0; i < MAXAPPS && apps[i]; i++)
		;
	if (i == MAXAPPS || !(a = calloc(1, sizeof *a))) {
		r = LINEERR_OPERATIONFAILED;
	} else {
		a->ev = event_new_locked(1, 0);
		a->h = h_new(H_APP, a);
		apps[i] = a;
		p->hEvent = a->ev;
		p->dwNeededSize = p->dwUsedSize = sizeof *p;
		*app = a->h;
		*devices = dev_path() ? 1 : 0;
		*version = API_HI;
		if (!worker_started && pthread_create(&t, NULL, worker, NULL) == 0) {
			pthread_detach(t);
			worker_started = 1;
		}
	}
	pthread_mutex_unlock(&w32_lock);
	return r;
}

static int check_device(intptr_t app, uint32_t device)
{
	if (!get_app(app))
		return LINEERR_INVALAPPHANDLE;
	return device == 0 && dev_path() ? 0 : LINEERR_BADDEVICEID;
}

int lineNegotiateAPIVersion(intptr_t app, uint32_t device, uint32_t lo, uint32_t hi,
	uint32_t *version, uint32_t *extension_id)
{
	int r;
	pthread_mutex_lock(&w32_lock);
	if ((r = check_device(app, device)) == 0) {
		if (!version || !extension_id)
			r = LINEERR_INVALPOINTER;
		else if (hi < API_LO || lo > API_HI)
			r = LINEERR_INCOMPATIBLEAPIVERSION;
		else {
			*version = hi < API_HI ? hi : API_HI;
			memset(extension_id, 0, 16);
		}
	}
	pthread_mutex_unlock(&w32_lock);
	return r;
}

int lineGetDevCaps(intptr_t app, uint32_t device, uint32_t version, uint32_t ext, LINEDEVCAPS *c)
{
	static const char classes[] = "tapi/line\0comm\0comm/datamodem\0";
	uint32_t total;
	int r;
	pthread_mutex_lock(&w32_lock);
	if ((r = check_device(app, device)) == 0) {
		if (!c)
			r = LINEERR_INVALPOINTER;
		else if ((total = c->dwTotalSize) < sizeof *c)
			r = LINEERR_STRUCTURETOOSMALL;
		else {
			memset(c, 0, sizeof *c);
			c->dwTotalSize = total;
			c->dwNeededSize = c->dwUsedSize = sizeof *c;
			PUT_STR(c, dwProviderInfo, "TransPort stand-in line");
			PUT_STR(c, dwLineName, dev_name());
			put_var(c, &c->dwDeviceClassesSize, &c->dwDeviceClassesOffset, classes, sizeof classes);
			c->dwPermanentLineID = 1;
			c->dwStringFormat = 1; /* STRINGFORMAT_ASCII */
			c->dwAddressModes = 1; /* LINEADDRESSMODE_ADDRESSID */
			c->dwNumAddresses = 1;
			c->dwBearerModes = BEARER_VOICE | BEARER_PASSTHROUGH;
			c->dwMaxRate = 115200;
			c->dwMediaModes = MEDIA_MODES;
			c->dwMaxNumActiveCalls = 1;
			c->dwAnswerMode = 1; /* LINEANSWERMODE_NONE */
			c->dwRingModes = 1;
			c->dwLineStates = LINEDEVSTATE_RINGING;
			c->dwLineFeatures = 0x8; /* LINEFEATURE_MAKECALL */
		}
	}
	pthread_mutex_unlock(&w32_lock);
	return r;
}

/* Opens the device: from now on the far end can offer calls. */
int lineOpen(intptr_t app, uint32_t device, intptr_t *hline, uint32_t version, uint32_t ext,
	intptr_t instance, uint32_t privileges, uint32_t media, void *params)
{
	int r;
	pthread_mutex_lock(&w32_lock);
	if ((r = check_device(app, device)) != 0)
		;
	else if (!hline)
		r = LINEERR_INVALPOINTER;
	else if (line.h)
		r = LINEERR_ALLOCATED;
	else if (!(privileges & 0x7))
		r = LINEERR_INVALPRIVSELECT;
	else if ((privileges & PRIVILEGE_OWNER) && (!media || (media & ~MEDIA_MODES)))
		r = LINEERR_INVALMEDIAMODE;
	else if ((line.fd = open(dev_path(), O_RDWR | O_NOCTTY | O_NONBLOCK | O_CLOEXEC)) < 0)
		r = LINEERR_RESOURCEUNAVAIL;
	else {
		int fd = line.fd;
		tty_raw(fd);
		memset(&line, 0, sizeof line);
		line.fd = fd;
		line.app = get_app(app);
		*hline = line.h = h_new(H_LINE, &line);
		cond_wake_all();
	}
	pthread_mutex_unlock(&w32_lock);
	return r;
}

int lineSetStatusMessages(intptr_t hline, uint32_t states, uint32_t address_states)
{
	int r = LINEERR_INVALLINEHANDLE;
	pthread_mutex_lock(&w32_lock);
	if (h_get(hline, H_LINE)) {
		line.states = states;
		r = 0;
	}
	pthread_mutex_unlock(&w32_lock);
	return r;
}

static void close_line(void)
{
	free_call();
	purge(line.app, line.h);
	close(line.fd);
	h_free(line.h);
	memset(&line, 0, sizeof line);
}

int lineClose(intptr_t hline)
{
	int r = LINEERR_INVALLINEHANDLE;
	pthread_mutex_lock(&w32_lock);
	if (h_get(hline, H_LINE)) {
		close_line();
		r = 0;
	}
	pthread_mutex_unlock(&w32_lock);
	return r;
}

/* Dials: PASSTHROUGH connects at once (the device itself); otherwise DIALING, PROCEEDING, then
 * CONNECTED if the far end is there, else DISCONNECTED (UNREACHABLE), IDLE. */
int lineMakeCall(intptr_t hline, intptr_t *hcall, const char *address, uint32_t country,
	const LINECALLPARAMS *params)
{
	int r;
	pthread_mutex_lock(&w32_lock);
	if (!h_get(hline, H_LINE))
		r = LINEERR_INVALLINEHANDLE;
	else if (!hcall)
		r = LINEERR_INVALPOINTER;
	else if (call.h)
		r = LINEERR_CALLUNAVAIL;
	else {
		struct pollfd p = {line.fd, 0, 0};
		new_call(0);
		call.passthrough = params && params->dwTotalSize >= 8 && (params->dwBearerMode & BEARER_PASSTHROUGH);
		copy(call.called, address, sizeof call.called);
		*hcall = call.h;
		r = reply_ok();
		if (!call.passthrough) {
			set_state(DIALING, 0, 0);
			set_state(PROCEEDING, 0, 0);
		}
		if (!call.passthrough && poll(&p, 1, 0) > 0 && (p.revents & (POLLHUP | POLLERR)))
			disconnect(DISCONNECT_UNREACHABLE);
		else
			set_state(CONNECTED, 1, 0); /* LINECONNECTEDMODE_ACTIVE */
	}
	pthread_mutex_unlock(&w32_lock);
	return r;
}

/* Checks a call handle and its state (a mask of the states allowed). */
static int check_call(intptr_t hcall, int states)
{
	if (!h_get(hcall, H_CALL))
		return LINEERR_INVALCALLHANDLE;
	return (call.state & states) ? 0 : LINEERR_INVALCALLSTATE;
}

int lineAccept(intptr_t hcall, const void *uui, uint32_t size)
{
	int r;
	pthread_mutex_lock(&w32_lock);
	if ((r = check_call(hcall, OFFERING)) == 0) {
		r = reply_ok();
		set_state(ACCEPTED, 0, 0);
	}
	pthread_mutex_unlock(&w32_lock);
	return r;
}

int lineAnswer(intptr_t hcall, const void *uui, uint32_t size)
{
	int r;
	pthread_mutex_lock(&w32_lock);
	if ((r = check_call(hcall, OFFERING | ACCEPTED)) == 0) {
		r = reply_ok();
		set_state(CONNECTED, 1, 0);
	}
	pthread_mutex_unlock(&w32_lock);
	return r;
}

/* A local drop: the call goes IDLE, with no DISCONNECTED. */
int lineDrop(intptr_t hcall, const char *uui, uint32_t size)
{
	int r;
	pthread_mutex_lock(&w32_lock);
	if ((r = check_call(hcall, ~IDLE)) == 0) {
		r = reply_ok();
		set_state(IDLE, 0, 0);
	}
	pthread_mutex_unlock(&w32_lock);
	return r;
}

int lineDeallocateCall(intptr_t hcall)
{
	int r;
	pthread_mutex_lock(&w32_lock);
	if ((r = check_call(hcall, IDLE)) == 0)
		free_call();
	pthread_mutex_unlock(&w32_lock);
	return r;
}

int lineGetCallInfo(intptr_t hcall, LINECALLINFO *ci)
{
	uint32_t total;
	int r = LINEERR_INVALCALLHANDLE;
	pthread_mutex_lock(&w32_lock);
	if (!h_get(hcall, H_CALL))
		;
	else if (!ci)
		r = LINEERR_INVALPOINTER;
	else if ((total = ci->dwTotalSize) < sizeof *ci)
		r = LINEERR_STRUCTURETOOSMALL;
	else {
		memset(ci, 0, sizeof *ci);
		ci->dwTotalSize = total;
		ci->dwNeededSize = ci->dwUsedSize = sizeof *ci;
		ci->hLine = (uint32_t)line.h;
		ci->dwBearerMode = call.passthrough ? BEARER_PASSTHROUGH : BEARER_VOICE;
		ci->dwMediaMode = 0x10; /* DATAMODEM */
		ci->dwCallID = (uint32_t)call.h;
		ci->dwCallStates = IDLE | OFFERING | ACCEPTED | DIALING | PROCEEDING | CONNECTED | DISCONNECTED;
		ci->dwOrigin = call.inbound ? 0x80 : 0x1; /* LINECALLORIGIN_INBOUND / OUTBOUND */
		ci->dwReason = 0x1; /* LINECALLREASON_DIRECT */
		ci->dwNumOwners = 1;
		ci->CallerID.dwFlags = (call.num[0] ? PARTY_ADDRESS : 0) | (call.name[0] ? PARTY_NAME : 0);
		if (!ci->CallerID.dwFlags)
			ci->CallerID.dwFlags = PARTY_UNKNOWN;
		ci->CalledID.dwFlags = call.called[0] ? PARTY_ADDRESS : PARTY_UNKNOWN;
		ci->ConnectedID.dwFlags = ci->RedirectionID.dwFlags = ci->RedirectingID.dwFlags = PARTY_UNKNOWN;
		put_var(ci, &ci->CallerID.dwSize, &ci->CallerID.dwOffset, call.num, strlen(call.num) + 1);
		put_var(ci, &ci->CallerID.dwNameSize, &ci->CallerID.dwNameOffset, call.name, strlen(call.name) + 1);
		put_var(ci, &ci->CalledID.dwSize, &ci->CalledID.dwOffset, call.called, strlen(call.called) + 1);
		r = 0;
	}
	pthread_mutex_unlock(&w32_lock);
	return r;
}

/* "comm/datamodem": a new comm handle on the device (the caller closes it), then its name. */
int lineGetID(intptr_t hline, uint32_t address, intptr_t hcall, uint32_t select, VARSTRING *vs,
	const char *device_class)
{
	int r = 0;
	pthread_mutex_lock(&w32_lock);
	if (!device_class || strcasecmp(device_class, "comm/datamodem"))
		r = LINEERR_INVALDEVICECLASS;
	else if (select == 4 && !h_get(hcall, H_CALL)) /* LINECALLSELECT_CALL */
		r = LINEERR_INVALCALLHANDLE;
	else if (select == 1 && !h_get(hline, H_LINE)) /* LINECALLSELECT_LINE */
		r = LINEERR_INVALLINEHANDLE;
	else if (select != 1 && select != 4)
		r = LINEERR_INVALCALLSELECT;
	else if (!vs)
		r = LINEERR_INVALPOINTER;
	else if (vs->dwTotalSize < sizeof *vs)
		r = LINEERR_STRUCTURETOOSMALL;
	else {
		const char *name = dev_name();
		uint32_t need = sizeof *vs + sizeof(intptr_t) + strlen(name) + 1;
		vs->dwNeededSize = need;
		vs->dwUsedSize = sizeof *vs;
		vs->dwStringFormat = 4; /* STRINGFORMAT_BINARY */
		vs->dwStringSize = vs->dwStringOffset = 0;
		if (need <= vs->dwTotalSize) {
			int fd = fcntl(line.fd, F_DUPFD_CLOEXEC, 0);
			intptr_t comm = fd < 0 ? 0 : serial_wrap_locked(fd);
			if (!comm) {
				r = LINEERR_RESOURCEUNAVAIL;
			} else {
				memcpy(vs + 1, &comm, sizeof comm);
				strcpy((char *)(vs + 1) + sizeof comm, name);
				vs->dwStringSize = need - sizeof *vs;
				vs->dwStringOffset = sizeof *vs;
				vs->dwUsedSize = need;
			}
		}
	}
	pthread_mutex_unlock(&w32_lock);
	return r;
}

/* The next message that is due; the event stays set while one is due. */
int lineGetMessage(intptr_t happ, LINEMESSAGE *m, int timeout)
{
	long long deadline = timeout < 0 ? -1 : now_ms() + timeout;
	int r = 0;
	app_t *a;
	pthread_mutex_lock(&w32_lock);
	for (;;) {
		long long now = now_ms();
		if (!(a = get_app(happ))) {
			r = LINEERR_INVALAPPHANDLE;
			break;
		}
		if (!m) {
			r = LINEERR_INVALPOINTER;
			break;
		}
		if (a->n && a->q[a->head].due <= now) {
			*m = a->q[a->head].m;
			a->head = (a->head + 1) % QMAX;
			a->n--;
			event_set_locked(a->ev, a->n && a->q[a->head].due <= now);
			break;
		}
		event_set_locked(a->ev, 0);
		if (deadline >= 0 && now >= deadline) {
			r = LINEERR_OPERATIONFAILED;
			break;
		}
		cond_wait_until(deadline >= 0 && deadline < now + 10 ? deadline : now + 10);
	}
	pthread_mutex_unlock(&w32_lock);
	return r;
}

/* Closes the application's line; its event stays set so a waiting reader wakes and learns
 * that the handle is gone. */
int lineShutdown(intptr_t happ)
{
	app_t *a;
	int i;
	pthread_mutex_lock(&w32_lock);
	if (!(a = get_app(happ))) {
		pthread_mutex_unlock(&w32_lock);
		return LINEERR_INVALAPPHANDLE;
	}
	if (line.h && line.app == a)
		close_line();
	for (i = 0; i < MAXAPPS; i++)
		if (apps[i] == a)
			apps[i] = NULL;
	h_free(a->h);
	event_set_locked(a->ev, 1);
	free(a);
	pthread_mutex_unlock(&w32_lock);
	return 0;
}
