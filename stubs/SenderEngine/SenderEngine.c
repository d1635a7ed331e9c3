/*
 * SenderEngine.c - stand-in for the native sender engine (SenderEngine.dll).
 *
 * Screen capture, encoding and streaming are NOT rebuilt. This DLL exports the
 * entry points declared in src/SenderEngineInterop.cs and speaks a small text
 * protocol over one TCP connection to the receiver stand-in (stubs/Receiver),
 * so that the program's jobs (connect, PIN, pause, window layout, backchannel
 * input, file transfer, logs, crash handler) can run. It has no TLS: a
 * conntcps:// URL (a receiver's SecureUrl) is connected to as plain TCP.
 *
 * Each transfer begins with a progress report of 0 bytes of its size and ends
 * with one report of completion or one transfer error; one still unfinished
 * when the connection ends gets -60001, before the error callback.
 *
 * Protocol: UTF-8 lines ending in "\n" (a trailing "\r" is stripped).
 *   engine -> receiver: HELLO <name> | PIN <code> | PUT <size> <name> |
 *                       CHUNK <n> + n bytes | ABORT | GET <id> | BYE
 *   receiver -> engine: OK <n> | PIN <length> <legacy> | RETRY |
 *                       FILE <id> <size> <name> | HID <hex> | FAIL <id> |
 *                       CHUNK <n> + n bytes
 *
 * Build: x86_64-w64-mingw32-gcc -O2 -Wall -shared -o SenderEngine.dll
 *        SenderEngine.c -lws2_32 -Wl,--kill-at
 */
#define WIN32_LEAN_AND_MEAN
#define __USE_MINGW_ANSI_STDIO 1
#include <winsock2.h>
#include <ws2tcpip.h>
#include <windows.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <wchar.h>

#define API __declspec(dllexport)

enum { CHUNK_MAX = 65536, LINE_MAX_ = 16384, WPATH_MAX = 1024, CFG_COUNT = 16 };
enum { CONN_CONTROL = 0, CONN_BACKCHANNEL = 3, TRANSFER_FILE = 1, DIR_SEND = 1,
       DIR_RECEIVE = 2 };
enum { ERR_CONNECT_FAILED = -21004, ERR_CONNECTION_LOST = -21005,
       ERR_TRANSFER_FAILED = -60001, ERR_TRANSFER_CANCEL = -60006 };

typedef struct Ctx Ctx;

/* Callback types, matching the delegates of SenderEngineInterop. */
typedef void (WINAPI *LogCb)(int, const void *, int, void *);
typedef void (WINAPI *ConnCb)(Ctx *, int, const char *, void *);
typedef void (WINAPI *ErrCb)(Ctx *, int, void *);
typedef void (WINAPI *PauseCb)(Ctx *, int, int, void *);
typedef void (WINAPI *BackCb)(Ctx *, void *, int, void *);
typedef void (WINAPI *WinCb)(Ctx *, int, int, void *);
typedef void (WINAPI *FileCb)(Ctx *, const wchar_t *, int, long long, void *);
typedef void (WINAPI *ProgCb)(Ctx *, int, int, int, const wchar_t *,
                              const wchar_t *, int, long long, long long, void *);
typedef void (WINAPI *XerrCb)(Ctx *, int, int, void *);
typedef void (WINAPI *PinCb)(Ctx *, int, int, int, void *);

/* Callback slots of a context (the CB_* names are taken by windows.h). */
enum { S_CONN, S_ERR, S_PAUSE, S_BACK, S_WIN, S_FILE, S_PROG, S_CLIP, S_XERR,
       S_PIN, S_COUNT };
typedef struct { void *fn, *param; } Slot;

struct Ctx {
    int video[8];               /* offset x/y, capture w/h, scale w/h, fps, zoom */
    int useHwAccel, clipType;   /* clip*: last RequestClipboardSend values */
    long long clipSize, clipHash;
    wchar_t *url, *machineName;
    char host[256], port[16], localAddr[64];
    CRITICAL_SECTION lock;      /* callbacks, socket handle, transfer state */
    CRITICAL_SECTION sendLock;  /* every write to the socket */
    Slot cb[S_COUNT];
    HANDLE thread, upThread;
    volatile SOCKET sock;
    volatile LONG stop, disconnecting, shutDown, connected, backchannel, bcReported;
    int receivers, pinLength, pinLegacy;    /* from OK and PIN */
    int winState;               /* last RequestWindowStateChange */
    struct {                    /* file transfer, one at a time */
        int dir, tid, nextTid;  /* dir: 0 = idle, DIR_SEND or DIR_RECEIVE */
        volatile LONG cancel;
        int announce;           /* download: its 0-byte report is due */
        HANDLE file;            /* download only, from here on */
        int fileId;
        long long size, done, discard;  /* discard: bytes of a cancelled one */
        wchar_t base[WPATH_MAX], path[WPATH_MAX];
    } xfer;
    wchar_t upPath[WPATH_MAX];  /* read by the upload thread */
    char rbuf[8192], chunk[CHUNK_MAX];  /* line reader */
    int rpos, rlen;
};

static LogCb g_logCb;
static void *g_logParam;
static int g_config[CFG_COUNT];
static BOOL g_mute;
static volatile LONG g_wsaStarted;

static void log_msg(const char *fmt, ...)
{
    LogCb cb = g_logCb;
    char buf[1024];
    va_list ap;

    if (!cb) return;
    va_start(ap, fmt);
    buf[sizeof buf - 1] = 0;
    vsnprintf(buf, sizeof buf - 1, fmt, ap);
    va_end(ap);
    cb(3, buf, (int)strlen(buf), g_logParam);
}

static void w2u(const wchar_t *w, char *out, int size)
{
    if (!w || !WideCharToMultiByte(CP_UTF8, 0, w, -1, out, size, NULL, NULL)) out[0] = 0;
}

/* Logs "<what> <text>" for a call that takes a wide string. */
static void log_w(const char *what, const wchar_t *text)
{
    char u[WPATH_MAX * 3];

    w2u(text, u, sizeof u);
    log_msg("%s %s", what, u);
}

/* Every exported call logs itself, then refuses a NULL context. */
#define ENTER(fail, ...) do { log_msg(__VA_ARGS__); if (!c) return fail; } while (0)

static const wchar_t *base_name(const wchar_t *path)
{
    const wchar_t *p, *b = path;

    for (p = path; *p; p++)
        if (*p == L'\\' || *p == L'/' || *p == L':') b = p + 1;
    return b;
}

/* Copies a callback slot; nonzero when it may be called. */
static int get_cb(Ctx *c, int slot, Slot *s)
{
    EnterCriticalSection(&c->lock);
    *s = c->cb[slot];
    LeaveCriticalSection(&c->lock);
    return s->fn && !c->stop;
}

/* Calls a callback as fn(c, args..., param), unless unset or stopping. */
#define FIRE(c, slot, type, ...) do { \
        Slot s_; \
        if (get_cb((c), (slot), &s_)) ((type)s_.fn)((c), __VA_ARGS__, s_.param); \
    } while (0)

static int send_all(SOCKET s, const char *p, int n)
{
    int k;

    for (; n > 0; p += k, n -= k)
        if ((k = send(s, p, n, 0)) <= 0) return -1;
    return 0;
}

/* Sends a line and optional raw bytes as one unit. */
static int send_frame(Ctx *c, const char *line, const char *data, int n)
{
    int r;

    EnterCriticalSection(&c->sendLock);
    r = send_all(c->sock, line, (int)strlen(line)) || send_all(c->sock, data, n);
    LeaveCriticalSection(&c->sendLock);
    return r ? -1 : 0;
}

static int send_linef(Ctx *c, const char *fmt, ...)
{
    char buf[4096];
    va_list ap;
    int n;

    va_start(ap, fmt);
    n = vsnprintf(buf, sizeof buf - 1, fmt, ap);
    va_end(ap);
    if (n < 0 || n >= (int)sizeof buf - 1) return -1;
    strcpy(buf + n, "\n");
    return send_frame(c, buf, NULL, 0);
}

static void close_sock(Ctx *c)
{
    EnterCriticalSection(&c->lock);
    if (c->sock != INVALID_SOCKET) closesocket(c->sock);    /* unblocks connect/recv/send */
    c->sock = INVALID_SOCKET;
    LeaveCriticalSection(&c->lock);
}

/* Ends the current transfer; a download's partial file is deleted. */
static void end_transfer(Ctx *c)
{
    EnterCriticalSection(&c->lock);     /* recursive: callers may hold it */
    if (c->xfer.file != INVALID_HANDLE_VALUE) {
        CloseHandle(c->xfer.file);
        DeleteFileW(c->xfer.path);
    }
    c->xfer.file = INVALID_HANDLE_VALUE;
    c->xfer.dir = 0;
    c->xfer.cancel = 0;
    c->xfer.announce = 0;
    LeaveCriticalSection(&c->lock);
}

/* A download is complete: its file is kept. */
static void keep_download(Ctx *c)
{
    CloseHandle(c->xfer.file);
    c->xfer.file = INVALID_HANDLE_VALUE;
    c->xfer.dir = 0;
}

/* Engine thread: reports 0 bytes of a download that RequestFileReceive took
 * (an empty one is complete with it), and stops one that RequestCancelTransfer
 * marked. */
static void poll_download(Ctx *c)
{
    int tid = 0;

    EnterCriticalSection(&c->lock);
    if (c->xfer.dir == DIR_RECEIVE && c->xfer.announce) {
        c->xfer.announce = 0;
        if (c->xfer.size == 0) keep_download(c);
        FIRE(c, S_PROG, ProgCb, c->xfer.tid, TRANSFER_FILE, DIR_RECEIVE, c->xfer.base,
             c->xfer.path, c->xfer.fileId, c->xfer.size, 0LL);
    }
    if (c->xfer.dir == DIR_RECEIVE && c->xfer.cancel) {
        tid = c->xfer.tid;
        c->xfer.discard += c->xfer.size - c->xfer.done;
        end_transfer(c);
    }
    LeaveCriticalSection(&c->lock);
    if (tid) FIRE(c, S_XERR, XerrCb, tid, ERR_TRANSFER_CANCEL);
}

/* Engine thread: one CHUNK for the active download, or to be dropped. */
static void on_chunk(Ctx *c, const char *data, int n)
{
    wchar_t base[WPATH_MAX], path[WPATH_MAX];
    int tid = 0, id = 0, ok = 0;
    long long size = 0, done = 0;
    DWORD wrote;

    poll_download(c);
    EnterCriticalSection(&c->lock);
    if (c->xfer.discard > 0) {
        c->xfer.discard = c->xfer.discard > n ? c->xfer.discard - n : 0;
    } else if (c->xfer.dir == DIR_RECEIVE) {
        ok = WriteFile(c->xfer.file, data, (DWORD)n, &wrote, NULL) && wrote == (DWORD)n;
        tid = c->xfer.tid;
        id = c->xfer.fileId;
        size = c->xfer.size;
        done = c->xfer.done += n;
        wcscpy(base, c->xfer.base);     /* copies: a new transfer may start */
        wcscpy(path, c->xfer.path);     /* once this one is over */
        if (!ok) {
            c->xfer.discard = size - done;  /* drop the rest of it */
            end_transfer(c);
        } else if (done >= size) {
            keep_download(c);
        }
    }
    LeaveCriticalSection(&c->lock);
    if (tid && !ok)
        FIRE(c, S_XERR, XerrCb, tid, ERR_TRANSFER_FAILED);
    else if (tid)
        FIRE(c, S_PROG, ProgCb, tid, TRANSFER_FILE, DIR_RECEIVE, base, path, id, size, done);
}

/* Upload thread: a progress report (err 0) or the error that ends the upload,
 * while it is still the current transfer; the last report ends it. Under the
 * lock, so that none comes after the engine thread ended it with the
 * connection. */
static void upload_report(Ctx *c, int tid, const wchar_t *base, long long size,
                          long long sent, int err)
{
    EnterCriticalSection(&c->lock);
    if (c->xfer.dir == DIR_SEND && c->xfer.tid == tid) {
        if (err || sent >= size) end_transfer(c);  /* a new one may start */
        if (err)
            FIRE(c, S_XERR, XerrCb, tid, err);
        else
            FIRE(c, S_PROG, ProgCb, tid, TRANSFER_FILE, DIR_SEND, base, c->upPath, 0, size, sent);
    }
    LeaveCriticalSection(&c->lock);
}

/* Upload thread: PUT and a report of 0 bytes (an empty file's one report, which
 * completes it), then CHUNK frames with a progress report after each. */
static DWORD WINAPI upload_thread(LPVOID arg)
{
    Ctx *c = arg;
    int tid = c->xfer.tid, err = 0;
    const wchar_t *base = base_name(c->upPath);
    long long size = 0, sent = 0;
    char name[WPATH_MAX * 3], hdr[32], *buf = malloc(CHUNK_MAX);
    DWORD got;
    LARGE_INTEGER li;
    HANDLE f = CreateFileW(c->upPath, GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE,
                           NULL, OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, NULL);

    w2u(base, name, sizeof name);
    if (f == INVALID_HANDLE_VALUE || !buf || !GetFileSizeEx(f, &li)
            || send_linef(c, "PUT %lld %s", size = li.QuadPart, name))
        err = ERR_TRANSFER_FAILED;
    else
        upload_report(c, tid, base, size, 0, 0);
    while (!err && sent < size) {
        if (c->xfer.cancel) {
            err = ERR_TRANSFER_CANCEL;
        } else if (!ReadFile(f, buf, (DWORD)(size - sent < CHUNK_MAX ? size - sent : CHUNK_MAX),
                             &got, NULL) || got == 0) {
            err = ERR_TRANSFER_FAILED;
        } else {
            snprintf(hdr, sizeof hdr, "CHUNK %lu\n", (unsigned long)got);
            if (send_frame(c, hdr, buf, (int)got)) break;   /* connection gone */
            upload_report(c, tid, base, size, sent += got, 0);
            continue;
        }
        send_linef(c, "ABORT");
    }
    if (!err && sent < size) err = ERR_TRANSFER_FAILED;
    if (f != INVALID_HANDLE_VALUE) CloseHandle(f);
    free(buf);
    if (err) upload_report(c, tid, base, size, sent, err);
    return 0;
}

/* Waits for input; -1 when the connection is over or the engine stops. */
static int fill(Ctx *c)
{
    while (c->rpos >= c->rlen) {
        struct timeval tv = { 0, 200000 };
        SOCKET s = c->sock;
        fd_set fds;
        int r;

        if (c->stop || c->shutDown || s == INVALID_SOCKET) return -1;
        FD_ZERO(&fds);
        FD_SET(s, &fds);
        if ((r = select(0, &fds, NULL, NULL, &tv)) < 0) return -1;
        if (r == 0) {           /* idle: a good moment to honour a cancel */
            poll_download(c);
            continue;
        }
        if ((r = recv(s, c->rbuf, sizeof c->rbuf, 0)) <= 0) return -1;
        c->rpos = 0;
        c->rlen = r;
    }
    return 0;
}

/* Reads one line (an overlong one is cut); its length, or -1. */
static int read_line(Ctx *c, char *line, int max)
{
    int len = 0;
    char ch;

    while (fill(c) == 0) {
        if ((ch = c->rbuf[c->rpos++]) != '\n') {
            if (len < max - 1) line[len++] = ch;
            continue;
        }
        if (len > 0 && line[len - 1] == '\r') len--;
        line[len] = 0;
        return len;
    }
    return -1;
}

static int read_exact(Ctx *c, char *buf, int n)
{
    int k;

    for (; n > 0; c->rpos += k, buf += k, n -= k) {
        if (fill(c)) return -1;
        k = c->rlen - c->rpos < n ? c->rlen - c->rpos : n;
        memcpy(buf, c->rbuf + c->rpos, k);
    }
    return 0;
}

/* The argument text when line is "cmd" or "cmd <args>", else NULL. */
static const char *cmd_arg(const char *line, const char *cmd)
{
    size_t n = strlen(cmd);

    if (strncmp(line, cmd, n) != 0) return NULL;
    if (line[n] == 0) return line + n;
    return line[n] == ' ' ? line + n + 1 : NULL;
}

static void on_hid(Ctx *c, const char *hex)
{
    int i, n = (int)strlen(hex) / 2;
    unsigned int v;
    unsigned char *buf;
    Slot s;

    if (c->backchannel != 1 || n == 0 || hex[2 * n] != 0
            || strspn(hex, "0123456789abcdefABCDEF") != 2 * (size_t)n
            || !get_cb(c, S_BACK, &s) || !(buf = malloc(n)))
        return;                 /* dropped */
    for (i = 0; i < n; i++) {
        sscanf(hex + 2 * i, "%2x", &v);
        buf[i] = (unsigned char)v;
    }
    ((BackCb)s.fn)(c, buf, n, s.param);     /* freed by ReleaseBackChannelData */
}

static void on_ok(Ctx *c, int n)
{
    struct sockaddr_in sa;
    int salen = sizeof sa;

    c->receivers = n;
    if (c->connected) {         /* a later OK only updates the count */
        FIRE(c, S_WIN, WinCb, c->winState, n);
        return;
    }
    if (getsockname(c->sock, (struct sockaddr *)&sa, &salen) == 0)
        snprintf(c->localAddr, sizeof c->localAddr, "%s", inet_ntoa(sa.sin_addr));
    c->connected = 1;
    FIRE(c, S_CONN, ConnCb, CONN_CONTROL, c->localAddr);
    if (c->backchannel == 1 && InterlockedExchange(&c->bcReported, 1) == 0)
        FIRE(c, S_CONN, ConnCb, CONN_BACKCHANNEL, c->localAddr);
    FIRE(c, S_WIN, WinCb, 0, n);
    FIRE(c, S_FILE, FileCb, L"", 0, 0LL);   /* upload possible, no file offered */
}

/* Handles one receiver line; -1 ends the connection. */
static int dispatch(Ctx *c, const char *line)
{
    const char *a;
    int i1, i2, pos, tid = 0;
    long long size;
    wchar_t name[WPATH_MAX];

    if ((a = cmd_arg(line, "OK")) && sscanf(a, "%d", &i1) == 1) {
        on_ok(c, i1);
    } else if ((a = cmd_arg(line, "PIN")) && sscanf(a, "%d %d", &i1, &i2) == 2) {
        c->pinLength = i1;
        c->pinLegacy = i2;
        FIRE(c, S_PIN, PinCb, 0, i2, i1);
    } else if (cmd_arg(line, "RETRY")) {
        FIRE(c, S_PIN, PinCb, 1, c->pinLegacy, c->pinLength);
    } else if ((a = cmd_arg(line, "FILE")) && sscanf(a, "%d %lld %n", &i1, &size, &pos) == 2) {
        if (!MultiByteToWideChar(CP_UTF8, 0, a + pos, -1, name, WPATH_MAX)) name[0] = 0;
        FIRE(c, S_FILE, FileCb, name, i1, size);
    } else if ((a = cmd_arg(line, "HID"))) {
        on_hid(c, a);
    } else if ((a = cmd_arg(line, "FAIL")) && sscanf(a, "%d", &i1) == 1) {
        poll_download(c);       /* its 0-byte report first */
        EnterCriticalSection(&c->lock);
        if (c->xfer.dir == DIR_RECEIVE && c->xfer.fileId == i1) {
            tid = c->xfer.tid;
            end_transfer(c);
        } else {
            c->xfer.discard = 0;    /* a cancelled download that sends nothing */
        }
        LeaveCriticalSection(&c->lock);
        if (tid) FIRE(c, S_XERR, XerrCb, tid, ERR_TRANSFER_FAILED);
    } else if ((a = cmd_arg(line, "CHUNK")) && sscanf(a, "%d", &i1) == 1) {
        if (i1 < 0 || i1 > CHUNK_MAX || read_exact(c, c->chunk, i1)) return -1;
        on_chunk(c, c->chunk, i1);
    }
    return 0;                   /* anything else is ignored */
}

static DWORD WINAPI engine_thread(LPVOID arg)
{
    Ctx *c = arg;
    struct addrinfo hints = { .ai_family = AF_INET, .ai_socktype = SOCK_STREAM,
                              .ai_protocol = IPPROTO_TCP }, *ai = NULL;
    char line[LINE_MAX_];
    SOCKET s;
    Slot slot;
    int i, ok = 0;

    /* the window registers its callbacks right after StartSender returns */
    for (i = 0; i < 250 && !c->stop && !get_cb(c, S_CONN, &slot); i++) Sleep(20);
    if (!c->stop && getaddrinfo(c->host, c->port, &hints, &ai) == 0) {
        s = socket(ai->ai_family, ai->ai_socktype, ai->ai_protocol);
        EnterCriticalSection(&c->lock);
        c->sock = s;            /* from here StopSender can close it */
        LeaveCriticalSection(&c->lock);
        ok = s != INVALID_SOCKET && !c->stop
             && connect(s, ai->ai_addr, (int)ai->ai_addrlen) == 0;
        freeaddrinfo(ai);
    }
    if (!ok) {
        close_sock(c);
        log_msg("engine: cannot connect to %s:%s", c->host, c->port);
        FIRE(c, S_ERR, ErrCb, ERR_CONNECT_FAILED);
        return 0;
    }
    EnterCriticalSection(&c->lock);
    w2u(c->machineName, line, sizeof line);
    LeaveCriticalSection(&c->lock);
    send_linef(c, "HELLO %s", line);
    while (read_line(c, line, sizeof line) >= 0 && dispatch(c, line) == 0) {
    }
    /* over: end an unfinished transfer with an error, then report how it ended */
    poll_download(c);
    EnterCriticalSection(&c->lock);
    if (c->xfer.dir != 0) {
        end_transfer(c);
        FIRE(c, S_XERR, XerrCb, c->xfer.tid, ERR_TRANSFER_FAILED);
    }
    LeaveCriticalSection(&c->lock);
    close_sock(c);
    c->connected = 0;
    log_msg("engine: connection ended%s", c->disconnecting ? " (disconnect)" : "");
    FIRE(c, S_ERR, ErrCb, c->disconnecting ? 0 : ERR_CONNECTION_LOST);
    return 0;
}

/* Splits "conntcp://host:port" (or conntcps://, as plain TCP) into c->host and
 * c->port. */
static int parse_url(Ctx *c, const wchar_t *url)
{
    char u[512], *host, *colon, *end;
    long port;

    w2u(url, u, sizeof u);
    if (_strnicmp(u, "conntcp://", 10) == 0) host = u + 10;
    else if (_strnicmp(u, "conntcps://", 11) == 0) host = u + 11;
    else return -1;
    if (!(colon = strrchr(host, ':'))
            || colon == host || colon - host >= (int)sizeof c->host)
        return -1;
    port = strtol(colon + 1, &end, 10);
    if (*end || end == colon + 1 || port < 1 || port > 65535) return -1;
    *colon = 0;
    snprintf(c->host, sizeof c->host, "%s", host);
    snprintf(c->port, sizeof c->port, "%ld", port);
    return 0;
}

static void free_ctx(Ctx *c)
{
    DeleteCriticalSection(&c->lock);
    DeleteCriticalSection(&c->sendLock);
    free(c->url);
    free(c->machineName);
    free(c);
}

API void WINAPI SetLogCallback(LogCb cb, void *param)
{
    g_logParam = param;
    g_logCb = cb;
}

API void WINAPI SetSenderConfig(int cfgType, int value)
{
    log_msg("SetSenderConfig %d %d", cfgType, value);
    if (cfgType >= 0 && cfgType < CFG_COUNT) g_config[cfgType] = value;
}

API int WINAPI GetSenderConfig(int cfgType)
{
    log_msg("GetSenderConfig %d", cfgType);
    return cfgType >= 0 && cfgType < CFG_COUNT ? g_config[cfgType] : 0;
}

API int WINAPI GetVolumeMute(BOOL *mute)
{
    log_msg("GetVolumeMute");
    if (mute) *mute = g_mute;
    return 0;
}

API int WINAPI SetVolumeMute(BOOL mute)
{
    log_msg("SetVolumeMute %d", mute ? 1 : 0);
    g_mute = mute ? TRUE : FALSE;
    return 0;
}

API BOOL WINAPI StartCrashHandler(const wchar_t *dbPath, const wchar_t *progPath,
                                  BOOL sendToServer, const wchar_t *logPath)
{
    log_msg("StartCrashHandler (not rebuilt, nothing started)");
    return TRUE;
}

API Ctx *WINAPI StartSender(int offsetX, int offsetY, int captureWidth, int captureHeight,
                            int scaleWidth, int scaleHeight, int framerate,
                            int screenMagnification, int useBackchannel,
                            const wchar_t *targetUrl, const wchar_t *machineName,
                            int useHwAccel)
{
    int video[8] = { offsetX, offsetY, captureWidth, captureHeight, scaleWidth,
                     scaleHeight, framerate, screenMagnification };
    WSADATA wsa;
    Ctx *c;

    log_w("StartSender", targetUrl);
    if (InterlockedExchange(&g_wsaStarted, 1) == 0) WSAStartup(MAKEWORD(2, 2), &wsa);
    if (!targetUrl || !(c = calloc(1, sizeof *c))) return NULL;
    if (parse_url(c, targetUrl) != 0) {
        log_msg("StartSender: cannot parse the URL");
        free(c);
        return NULL;
    }
    memcpy(c->video, video, sizeof video);
    c->useHwAccel = useHwAccel;
    c->backchannel = useBackchannel;
    c->url = _wcsdup(targetUrl);
    c->machineName = _wcsdup(machineName ? machineName : L"");
    c->sock = INVALID_SOCKET;
    c->xfer.file = INVALID_HANDLE_VALUE;
    InitializeCriticalSection(&c->lock);
    InitializeCriticalSection(&c->sendLock);
    if (!(c->thread = CreateThread(NULL, 0, engine_thread, c, 0, NULL))) {
        free_ctx(c);
        return NULL;
    }
    return c;
}

API void WINAPI StopSender(Ctx *c)
{
    ENTER(, "StopSender");
    c->stop = 1;                /* no callback from here on */
    close_sock(c);
    WaitForSingleObject(c->thread, INFINITE);
    CloseHandle(c->thread);
    if (c->upThread) {
        WaitForSingleObject(c->upThread, INFINITE);
        CloseHandle(c->upThread);
    }
    end_transfer(c);            /* a download left over, if any */
    free_ctx(c);
}

/* Set*Callback(ctx, cb, param): keeps cb and param in the context; NULL clears. */
#define SET_CALLBACK(name, slot, type) \
    API void WINAPI name(Ctx *c, type cb, void *param) \
    { \
        ENTER(, #name " %s", cb ? "set" : "cleared"); \
        EnterCriticalSection(&c->lock); \
        c->cb[slot].fn = cb; \
        c->cb[slot].param = param; \
        LeaveCriticalSection(&c->lock); \
    }

SET_CALLBACK(SetConnectionCallback, S_CONN, ConnCb)
SET_CALLBACK(SetErrorCallback, S_ERR, ErrCb)
SET_CALLBACK(SetPauseResumeCallback, S_PAUSE, PauseCb)
SET_CALLBACK(SetBackChannelCallback, S_BACK, BackCb)
SET_CALLBACK(SetWindowStateCallback, S_WIN, WinCb)
SET_CALLBACK(SetFileAvailableCallback, S_FILE, FileCb)
SET_CALLBACK(SetTransferProgressCallback, S_PROG, ProgCb)
SET_CALLBACK(SetTransferClipboardCallback, S_CLIP, void *)  /* kept, never called */
SET_CALLBACK(SetTransferErrorCallback, S_XERR, XerrCb)
SET_CALLBACK(SetPinRequestCallback, S_PIN, PinCb)

API int WINAPI RequestDisconnect(Ctx *c)
{
    ENTER(-1, "RequestDisconnect");
    /* no callback here: the engine thread reports the end, with code 0 */
    c->disconnecting = 1;
    send_linef(c, "BYE");
    EnterCriticalSection(&c->lock);
    if (c->sock != INVALID_SOCKET) shutdown(c->sock, SD_BOTH);
    LeaveCriticalSection(&c->lock);
    c->shutDown = 1;            /* BYE is out: the reader may stop now */
    return 0;
}

API int WINAPI RequestPause(Ctx *c)
{
    ENTER(-1, "RequestPause");
    FIRE(c, S_PAUSE, PauseCb, 1, 0);    /* 0 = paused */
    return 0;
}

API int WINAPI RequestResume(Ctx *c)
{
    ENTER(-1, "RequestResume");
    FIRE(c, S_PAUSE, PauseCb, 1, 1);
    return 0;
}

API void WINAPI ReleaseBackChannelData(Ctx *c, void *data, int dataSize)
{
    free(data);                 /* from on_hid; needs no context */
}

API int WINAPI PushBackChannelData(Ctx *c, void *data, int dataSize)
{
    ENTER(-1, "PushBackChannelData %d", dataSize);
    return 0;
}

API int WINAPI ResetSenderVideo(Ctx *c, int offsetX, int offsetY, int captureWidth,
                                int captureHeight, int scaleWidth, int scaleHeight,
                                int framerate, int screenMagnification, int useHwAccel)
{
    int video[8] = { offsetX, offsetY, captureWidth, captureHeight, scaleWidth,
                     scaleHeight, framerate, screenMagnification };

    ENTER(-1, "ResetSenderVideo %dx%d", captureWidth, captureHeight);
    memcpy(c->video, video, sizeof video);
    c->useHwAccel = useHwAccel;
    return 0;
}

API int WINAPI SetBackchannelUseFlag(Ctx *c, int flag)
{
    ENTER(-1, "SetBackchannelUseFlag %d", flag);
    c->backchannel = flag;
    if (flag == 1 && c->connected && InterlockedExchange(&c->bcReported, 1) == 0)
        FIRE(c, S_CONN, ConnCb, CONN_BACKCHANNEL, c->localAddr);
    return 0;
}

API int WINAPI ChangeSenderMachineName(Ctx *c, const wchar_t *machineName)
{
    wchar_t *old;

    log_w("ChangeSenderMachineName", machineName);
    if (!c) return -1;
    EnterCriticalSection(&c->lock);
    old = c->machineName;
    c->machineName = _wcsdup(machineName ? machineName : L"");
    LeaveCriticalSection(&c->lock);
    free(old);
    return 0;
}

API int WINAPI RequestWindowStateChange(Ctx *c, int newState)
{
    ENTER(-1, "RequestWindowStateChange %d", newState);
    c->winState = newState;
    FIRE(c, S_WIN, WinCb, newState, c->receivers);
    return 0;
}

/* Takes the next transaction id; starts the transfer unless one is running. */
static int begin_transfer(Ctx *c, int dir, int *tid)
{
    int busy;

    EnterCriticalSection(&c->lock);
    *tid = ++c->xfer.nextTid;
    if (!(busy = c->xfer.dir != 0)) {
        c->xfer.dir = dir;
        c->xfer.tid = *tid;
        c->xfer.cancel = 0;
    }
    LeaveCriticalSection(&c->lock);
    return busy ? -1 : 0;
}

API int WINAPI RequestFileSend(Ctx *c, const wchar_t *fileName)
{
    int tid;

    log_w("RequestFileSend", fileName);
    if (!c) return -1;
    if (begin_transfer(c, DIR_SEND, &tid) == 0) {
        if (c->upThread) {      /* the previous upload has done its work */
            WaitForSingleObject(c->upThread, INFINITE);
            CloseHandle(c->upThread);
        }
        c->upPath[0] = 0;       /* too long: fails to open in the thread */
        if (fileName && wcslen(fileName) < WPATH_MAX) wcscpy(c->upPath, fileName);
        if ((c->upThread = CreateThread(NULL, 0, upload_thread, c, 0, NULL))) return 0;
        end_transfer(c);
    }
    FIRE(c, S_XERR, XerrCb, tid, ERR_TRANSFER_FAILED);  /* busy or no thread */
    return -1;
}

API int WINAPI RequestFileReceive(Ctx *c, const wchar_t *baseName, int fileId,
                                  long long fileSize)
{
    wchar_t dir[WPATH_MAX];
    DWORD n;
    int tid;

    log_w("RequestFileReceive", baseName);
    if (!c) return -1;
    if (begin_transfer(c, DIR_RECEIVE, &tid) == 0) {
        /* %USERPROFILE%\Downloads\<base name>; an existing file is replaced */
        n = GetEnvironmentVariableW(L"USERPROFILE", dir, WPATH_MAX);
        EnterCriticalSection(&c->lock);
        if (baseName && wcslen(baseName) < WPATH_MAX && n > 0
                && n + 12 + wcslen(base_name(baseName)) < WPATH_MAX) {
            wcscat(dir, L"\\Downloads");
            CreateDirectoryW(dir, NULL);
            wcscpy(c->xfer.base, baseName);
            swprintf(c->xfer.path, WPATH_MAX, L"%ls\\%ls", dir, base_name(baseName));
            c->xfer.file = CreateFileW(c->xfer.path, GENERIC_WRITE, FILE_SHARE_READ, NULL,
                                       CREATE_ALWAYS, FILE_ATTRIBUTE_NORMAL, NULL);
            c->xfer.fileId = fileId;
            c->xfer.size = fileSize;
            c->xfer.done = 0;
            c->xfer.announce = 1;   /* by the engine thread, not inside this call */
        }
        if (c->xfer.file == INVALID_HANDLE_VALUE) end_transfer(c);
        LeaveCriticalSection(&c->lock);
        if (c->xfer.dir == DIR_RECEIVE && send_linef(c, "GET %d", fileId) == 0) return 0;
        end_transfer(c);
    }
    FIRE(c, S_XERR, XerrCb, tid, ERR_TRANSFER_FAILED);
    return -1;
}

API int WINAPI RequestClipboardSend(Ctx *c, void *data, long long dataSize, int dataType,
                                    long long dataHash)
{
    ENTER(-1, "RequestClipboardSend %lld bytes, type %d", dataSize, dataType);
    c->clipSize = dataSize;
    c->clipType = dataType;
    c->clipHash = dataHash;
    return 0;
}

API void WINAPI RequestCancelTransfer(Ctx *c, int transactionId)
{
    ENTER(, "RequestCancelTransfer %d", transactionId);
    /* only mark it: the thread carrying the transfer stops it and reports */
    EnterCriticalSection(&c->lock);
    if (c->xfer.dir != 0 && c->xfer.tid == transactionId) c->xfer.cancel = 1;
    LeaveCriticalSection(&c->lock);
}

API void WINAPI SendPinCode(Ctx *c, const wchar_t *pinCode)
{
    char u[256];

    ENTER(, "SendPinCode (%d characters)", pinCode ? (int)wcslen(pinCode) : 0);
    w2u(pinCode, u, sizeof u);
    send_linef(c, "PIN %s", u);
}
