/*
 * win272.c - a stand-in, for Linux only, of the Windows API calls (kernel32 + user32) made by
 * the TortaTor v272 launcher under mono. The launcher's exe config maps kernel32.dll and
 * user32.dll to this library (dllmap os="!windows"), so it replaces the Windows API here and
 * the launcher's own code can run unchanged.
 *
 * Build: gcc -shared -fPIC -O2 -Wall -o libwin272.so win272.c -lX11
 *
 * Marshalling under mono: BOOL is a 4-byte int, Unicode strings are NUL-terminated UTF-16, and
 * with SetLastError=true mono takes errno after the call as the Win32 last error, so failures
 * set errno to a Win32 code. Handles of OpenProcess are the pid; HWNDs are X Window ids.
 */
#define _GNU_SOURCE
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t wchar16;

/* ---- text conversion ---- */

/* Lone surrogates and malformed UTF-8 become U+FFFD rather than failing the whole call. */
static char *utf16_to_utf8(const wchar16 *s)
{
    size_t n = 0, o = 0;
    if (!s) return NULL;
    while (s[n]) n++;
    char *r = malloc(n * 3 + 1);
    if (!r) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = 0xFFFD;
        if (c < 0x80) r[o++] = c;
        else if (c < 0x800) { r[o++] = 0xC0 | c >> 6; r[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { r[o++] = 0xE0 | c >> 12; r[o++] = 0x80 | (c >> 6 & 0x3F); r[o++] = 0x80 | (c & 0x3F); }
        else { r[o++] = 0xF0 | c >> 18; r[o++] = 0x80 | (c >> 12 & 0x3F); r[o++] = 0x80 | (c >> 6 & 0x3F); r[o++] = 0x80 | (c & 0x3F); }
    }
    r[o] = 0;
    return r;
}

/* Writes at most max-1 units plus NUL, never splitting a surrogate pair; returns units written.
 * latin1 selects byte = code point (ICCCM STRING) instead of UTF-8. */
static int to_utf16(const unsigned char *s, size_t len, int latin1, wchar16 *out, int max)
{
    int o = 0;
    size_t i = 0;
    if (!out || max <= 0) return 0;
    while (i < len && s[i]) {
        uint32_t c = s[i++];
        if (!latin1 && c >= 0x80) {
            int k = c >= 0xF5 ? -1 : c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC2 ? 1 : -1;
            uint32_t min = k == 3 ? 0x10000 : k == 2 ? 0x800 : 0x80;
            c = k < 0 ? 0xFFFD : c & (0x3F >> k);
            for (int j = 0; j < k; j++, i++) {
                if (i >= len || (s[i] & 0xC0) != 0x80) { c = 0xFFFD; break; }
                c = c << 6 | (s[i] & 0x3F);
            }
            if (c < min || c > 0x10FFFF || (c >= 0xD800 && c < 0xE000)) c = 0xFFFD;
        }
        if (c >= 0x10000) {
            if (o + 2 > max - 1) break;
            out[o++] = 0xD800 + ((c - 0x10000) >> 10);
            out[o++] = 0xDC00 + ((c - 0x10000) & 0x3FF);
        } else {
            if (o + 1 > max - 1) break;
            out[o++] = c;
        }
    }
    out[o] = 0;
    return o;
}

/* ---- kernel32 ---- */

static int win32_error(int e)
{
    switch (e) {
    case ENOENT: return 2;                    /* ERROR_FILE_NOT_FOUND */
    case ENOTDIR: return 3;                   /* ERROR_PATH_NOT_FOUND */
    case EACCES: case EPERM: case EISDIR: case EROFS: return 5; /* ERROR_ACCESS_DENIED */
    case EBUSY: case ETXTBSY: return 32;      /* ERROR_SHARING_VIOLATION */
    case EXDEV: return 17;                    /* ERROR_NOT_SAME_DEVICE */
    case ENOSPC: case EDQUOT: return 112;     /* ERROR_DISK_FULL */
    case ENOTEMPTY: return 145;               /* ERROR_DIR_NOT_EMPTY */
    case EEXIST: return 183;                  /* ERROR_ALREADY_EXISTS */
    case ENAMETOOLONG: return 206;            /* ERROR_FILENAME_EXCED_RANGE */
    case EINVAL: return 87;                   /* ERROR_INVALID_PARAMETER */
    default: return 1;                        /* ERROR_INVALID_FUNCTION */
    }
}

/* fsync of the parent directory is what makes a rename itself durable. */
static void sync_path(const char *path, int dir_too)
{
    int fd = open(path, O_RDONLY);
    if (fd >= 0) { fsync(fd); close(fd); }
    if (dir_too) {
        char d[PATH_MAX];
        const char *sl = strrchr(path, '/');
        snprintf(d, sizeof d, "%.*s", sl ? (sl == path ? 1 : (int)(sl - path)) : 1, sl ? path : ".");
        sync_path(d, 0);
    }
}

/* Cross-filesystem move of a regular file: copy into a temp file beside the target, then rename,
 * so a read-only or half-written target is never opened for writing. Returns errno or 0. */
static int copy_move(const char *from, const char *to, const struct stat *st, int sync)
{
    char tmp[PATH_MAX], buf[65536];
    int e = 0, in, out;
    ssize_t n;
    if (!S_ISREG(st->st_mode)) return EXDEV;  /* Windows cannot move directories across volumes */
    if (snprintf(tmp, sizeof tmp, "%s.%ld.mvtmp", to, (long)getpid()) >= (int)sizeof tmp) return ENAMETOOLONG;
    if ((in = open(from, O_RDONLY)) < 0) return errno;
    if ((out = open(tmp, O_WRONLY | O_CREAT | O_EXCL, 0600)) < 0) { e = errno; close(in); return e; }
    while ((n = read(in, buf, sizeof buf)) != 0) {
        if (n < 0) { if (errno == EINTR) continue; e = errno; break; }
        for (ssize_t w = 0, k; w < n; w += k)
            if ((k = write(out, buf + w, n - w)) < 0) { if (errno == EINTR) { k = 0; continue; } e = errno; break; }
        if (e) break;
    }
    if (!e) {
        struct timespec ts[2] = { st->st_atim, st->st_mtim };   /* the launcher sets mtimes it checks later */
        fchmod(out, st->st_mode & 07777);
        futimens(out, ts);
        if (sync && fsync(out) < 0) e = errno;
    }
    if (close(out) < 0 && !e) e = errno;
    close(in);
    if (!e && rename(tmp, to) < 0) e = errno;
    if (e) { unlink(tmp); return e; }
    unlink(from);
    return 0;
}

/* Windows lets a running program's image be renamed but not overwritten. Mono maps the image it
 * runs, so a target listed in /proc/self/maps is this process's own image. */
static int running_image(const char *path)
{
    char real[PATH_MAX], *line = NULL, *p;
    size_t cap = 0;
    int hit = 0;
    FILE *f;
    if (!realpath(path, real) || !(f = fopen("/proc/self/maps", "r"))) return 0;
    while (!hit && getline(&line, &cap, f) > 0) {
        line[strcspn(line, "\n")] = 0;
        hit = (p = strchr(line, '/')) && strcmp(p, real) == 0;
    }
    free(line);
    fclose(f);
    return hit;
}

int MoveFileEx(const wchar16 *wfrom, const wchar16 *wto, int flags)
{
    char *from = utf16_to_utf8(wfrom), *to = utf16_to_utf8(wto), *p;
    struct stat st, dst;
    int e = 0;
    size_t tl;
    if (!from || !to) { e = EINVAL; goto out; }
    for (p = from; *p; p++) if (*p == '\\') *p = '/';
    for (p = to; *p; p++) if (*p == '\\') *p = '/';
    if (lstat(from, &st) < 0) { e = errno; goto out; }
    if (!(flags & 1) && lstat(to, &dst) == 0) { e = EEXIST; goto out; }
    if (running_image(to)) { e = EACCES; goto out; }
    if (rename(from, to) < 0) {
        e = errno;
        if (e == EXDEV) e = copy_move(from, to, &st, flags & 8);
        if (e == ENOENT) e = ENOTDIR;   /* the source exists, so the target's folder is missing */
        if (e) goto out;
    }
    if (flags & 8) sync_path(to, 1);
    /* Windows runs any placed .exe; here it needs the execute bits. A chmod failure does not undo
     * a move that already happened. */
    tl = strlen(to);
    if (tl >= 4 && strcasecmp(to + tl - 4, ".exe") == 0 && stat(to, &st) == 0 && S_ISREG(st.st_mode))
        chmod(to, (st.st_mode & 07777) | S_IXUSR | (st.st_mode & S_IRGRP ? S_IXGRP : 0) | (st.st_mode & S_IROTH ? S_IXOTH : 0));
out:
    free(from);
    free(to);
    errno = e ? win32_error(e) : 0;   /* mono reads errno even on success */
    return !e;
}
int MoveFileExW(const wchar16 *from, const wchar16 *to, int flags) __attribute__((alias("MoveFileEx")));

intptr_t OpenProcess(int rights, int inherit, int pid)
{
    char p[32];
    (void)rights; (void)inherit;
    snprintf(p, sizeof p, "/proc/%d", pid);
    if (pid <= 0 || access(p, F_OK) != 0) { errno = 87; return 0; }
    return pid;
}

/* Reads a /proc symlink into buf; returns 0 or errno. */
static int read_link(int pid, const char *what, char *buf, size_t cap)
{
    char p[64];
    snprintf(p, sizeof p, "/proc/%d/%s", pid, what);
    ssize_t n = readlink(p, buf, cap - 1);
    if (n < 0) return errno;
    if ((size_t)n >= cap - 1) return ENAMETOOLONG;
    buf[n] = 0;
    return 0;
}

/* Under mono the image is the runtime; the program the launcher wants is the .exe it runs.
 * Leaves path unchanged (the mono binary) when no such argument is found. Returns 0 or errno. */
static int managed_image(int pid, char *path, size_t cap)
{
    char p[64], cmd[8192], cwd[PATH_MAX], full[PATH_MAX * 2], real[PATH_MAX];
    snprintf(p, sizeof p, "/proc/%d/cmdline", pid);
    FILE *f = fopen(p, "rb");
    if (!f) return errno;
    size_t n = fread(cmd, 1, sizeof cmd - 1, f);
    fclose(f);
    cmd[n] = 0;
    for (char *a = cmd + strlen(cmd) + 1; a < cmd + n; a += strlen(a) + 1) {
        size_t l = strlen(a);
        if (a[0] == '-' || l < 4 || strcasecmp(a + l - 4, ".exe") != 0) continue;
        if (a[0] == '/') snprintf(full, sizeof full, "%s", a);
        else {
            int e = read_link(pid, "cwd", cwd, sizeof cwd);
            if (e) return e;
            snprintf(full, sizeof full, "%s/%s", cwd, a);
        }
        const char *res = realpath(full, real) ? real : full;
        if (strlen(res) >= cap) return ENAMETOOLONG;
        strcpy(path, res);
        return 0;
    }
    return 0;
}

int QueryFullProcessImageName(intptr_t h, int flags, wchar16 *buf, int *size)
{
    char path[PATH_MAX];
    int pid = (int)h, e;
    const char *base;
    (void)flags;
    if (!buf || !size || pid <= 0) { errno = 87; return 0; }
    if ((e = read_link(pid, "exe", path, sizeof path))) { errno = win32_error(e); return 0; }
    base = strrchr(path, '/');
    base = base ? base + 1 : path;
    if (strncmp(base, "mono", 4) == 0 && (e = managed_image(pid, path, sizeof path))) { errno = win32_error(e); return 0; }
    if (*size <= 0) { errno = 122; return 0; }
    /* Converting into a buffer one larger than allowed tells "fits" from "truncated". */
    wchar16 *tmp = malloc(((size_t)*size + 1) * sizeof *tmp);
    if (!tmp) { errno = 8; return 0; }           /* ERROR_NOT_ENOUGH_MEMORY */
    int n = to_utf16((const unsigned char *)path, strlen(path), 0, tmp, *size + 1);
    if (n >= *size) { free(tmp); errno = 122; return 0; }   /* ERROR_INSUFFICIENT_BUFFER */
    memcpy(buf, tmp, ((size_t)n + 1) * sizeof *tmp);
    free(tmp);
    *size = n;
    return 1;
}
int QueryFullProcessImageNameW(intptr_t h, int flags, wchar16 *buf, int *size) __attribute__((alias("QueryFullProcessImageName")));

int CloseHandle(intptr_t h)
{
    (void)h;
    return 1;
}

/* ---- user32 ---- */

/* One display shared by all callers; Xlib calls on it are serialised by this mutex. */
static pthread_mutex_t xlock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int xfailed;       /* set by the error handler, read under xlock after XSync */
static XErrorHandler prev_handler;
static Atom a_pid, a_net_name, a_utf8;

/* A window may vanish between EnumWindows and use; BadWindow must be a plain failure, not the
 * default handler's exit. Errors on other displays (mono's WinForms has its own) go to the
 * handler that was installed before. */
static int on_xerror(Display *d, XErrorEvent *ev)
{
    if (d == dpy) { xfailed = 1; return 0; }
    return prev_handler ? prev_handler(d, ev) : 0;
}

/* Call with xlock held. */
static Display *display(void)
{
    static int tried;
    if (!dpy && !tried) {
        tried = 1;   /* no display now means none for this process; do not retry on every call */
        XInitThreads();
        if ((dpy = XOpenDisplay(NULL))) {
            a_pid = XInternAtom(dpy, "_NET_WM_PID", False);
            a_net_name = XInternAtom(dpy, "_NET_WM_NAME", False);
            a_utf8 = XInternAtom(dpy, "UTF8_STRING", False);
        }
    }
    /* The handler is process-wide and mono's WinForms installs its own when it starts, possibly
     * after us; re-installing here keeps ours in front with theirs chained behind. */
    if (dpy) {
        XErrorHandler cur = XSetErrorHandler(on_xerror);
        if (cur != on_xerror) prev_handler = cur;
    }
    return dpy;
}

/* _NET_WM_PID of w, 0 if none or on error. Call with xlock held. */
static int window_pid(Window w)
{
    Atom type;
    int fmt, pid = 0;
    unsigned long n, after;
    unsigned char *data = NULL;
    if (XGetWindowProperty(dpy, w, a_pid, 0, 1, False, XA_CARDINAL, &type, &fmt, &n, &after, &data) == Success
        && data && type == XA_CARDINAL && fmt == 32 && n == 1)
        pid = (int)*(unsigned long *)data;     /* Xlib returns format-32 items as longs */
    if (data) XFree(data);
    return pid;
}

typedef int (*EnumWindowsProc)(intptr_t hwnd, intptr_t lparam);

int EnumWindows(EnumWindowsProc cb, intptr_t lparam)
{
    Window root, parent, *top = NULL, *kids, *list = NULL;
    unsigned int ntop = 0, nk, n = 0;
    pthread_mutex_lock(&xlock);
    if (!display()) { pthread_mutex_unlock(&xlock); return 0; }
    /* Collect first, so the callback runs without the lock (it calls back into this library). */
    if (XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &top, &ntop) && ntop) {
        list = malloc(sizeof *list * ntop);
        for (unsigned int i = 0; list && i < ntop; i++) {
            if (window_pid(top[i])) { list[n++] = top[i]; continue; }
            /* A reparenting window manager puts the client one level down, inside its frame.
             * Children of a window that already has a pid are its own widgets, not top-levels. */
            if (!XQueryTree(dpy, top[i], &root, &parent, &kids, &nk)) continue;
            Window *more = nk ? realloc(list, sizeof *list * (ntop + n + nk)) : list;
            if (more) {
                list = more;
                for (unsigned int j = 0; j < nk; j++)
                    if (window_pid(kids[j])) list[n++] = kids[j];
            }
            if (kids) XFree(kids);
        }
    }
    if (top) XFree(top);
    pthread_mutex_unlock(&xlock);
    for (unsigned int i = 0; i < n; i++)
        if (!cb((intptr_t)list[i], lparam)) break;
    free(list);
    return 1;
}

int GetWindowThreadProcessId(intptr_t hwnd, int *pid)
{
    int p = 0;
    pthread_mutex_lock(&xlock);
    if (display()) p = window_pid((Window)hwnd);
    pthread_mutex_unlock(&xlock);
    if (pid) *pid = p;
    return p;   /* there are no thread ids here; the pid stands in as a non-zero one */
}

int GetWindowText(intptr_t hwnd, wchar16 *buf, int max)
{
    Atom type;
    int fmt, n = 0;
    unsigned long len, after;
    unsigned char *data = NULL;
    XTextProperty tp = { 0 };
    if (!buf || max <= 0) return 0;
    buf[0] = 0;
    pthread_mutex_lock(&xlock);
    if (!display()) goto out;
    if (XGetWindowProperty(dpy, (Window)hwnd, a_net_name, 0, 65536, False, a_utf8, &type, &fmt, &len, &after, &data) == Success
        && data && type == a_utf8 && fmt == 8 && len)
        n = to_utf16(data, len, 0, buf, max);
    else if (XGetWMName(dpy, (Window)hwnd, &tp) && tp.value && tp.format == 8)
        n = to_utf16(tp.value, tp.nitems, tp.encoding != a_utf8, buf, max);
    if (data) XFree(data);
    if (tp.value) XFree(tp.value);
out:
    pthread_mutex_unlock(&xlock);
    return n;
}
int GetWindowTextW(intptr_t hwnd, wchar16 *buf, int max) __attribute__((alias("GetWindowText")));

int SetWindowText(intptr_t hwnd, const wchar16 *text)
{
    static const wchar16 empty[1];
    char *s = utf16_to_utf8(text ? text : empty);
    int ok = 0;
    if (!s) return 0;
    pthread_mutex_lock(&xlock);
    if (display()) {
        xfailed = 0;
        XChangeProperty(dpy, (Window)hwnd, XA_WM_NAME, a_utf8, 8, PropModeReplace, (unsigned char *)s, strlen(s));
        XChangeProperty(dpy, (Window)hwnd, a_net_name, a_utf8, 8, PropModeReplace, (unsigned char *)s, strlen(s));
        XSync(dpy, False);
        ok = !xfailed;
    }
    pthread_mutex_unlock(&xlock);
    free(s);
    return ok;
}
int SetWindowTextW(intptr_t hwnd, const wchar16 *text) __attribute__((alias("SetWindowText")));
