/*
 * MapleStory.c - a stand-in, for Linux only, of the game client MapleStory.exe, used by the
 * TortaTor v272 launcher under mono. It replaces the game client so the launcher's own code
 * (start the game, find its process and window by pid, retitle the window) can run here.
 *
 * Build: gcc -O2 -Wall -o MapleStory.exe MapleStory.c -lX11
 * (the .exe name matters: the launcher looks the process up by the name MapleStory)
 *
 * It writes its arguments to MapleStory.cmdline.txt beside itself, so tests can check what the
 * launcher passed, then shows one window titled "MapleStoryVN (x64)" that displays its current
 * title and that command line, until the window is closed or SIGTERM/SIGINT arrives.
 */
#define _GNU_SOURCE
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <limits.h>
#include <poll.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static volatile sig_atomic_t stop;
static void on_signal(int s) { (void)s; stop = 1; }

/* argv[1..] joined by single spaces; the caller frees it. */
static char *join_args(int argc, char **argv)
{
    size_t n = 1;
    for (int i = 1; i < argc; i++) n += strlen(argv[i]) + 1;
    char *s = calloc(n, 1);
    for (int i = 1; s && i < argc; i++) {
        if (i > 1) strcat(s, " ");
        strcat(s, argv[i]);
    }
    return s;
}

static void record_cmdline(const char *cmd)
{
    char path[PATH_MAX + 32];
    ssize_t n = readlink("/proc/self/exe", path, PATH_MAX);
    if (n <= 0) { fprintf(stderr, "MapleStory: cannot find own executable\n"); return; }
    path[n] = 0;
    char *sl = strrchr(path, '/');
    strcpy(sl ? sl + 1 : path, "MapleStory.cmdline.txt");
    FILE *f = fopen(path, "w");
    if (!f || fprintf(f, "%s\n", cmd) < 0 || fclose(f) != 0) perror(path);
}

/* Title as the launcher would see it: _NET_WM_NAME, else WM_NAME. Caller XFrees it. */
static char *read_title(Display *d, Window w, Atom net_name, Atom utf8)
{
    Atom type;
    int fmt;
    unsigned long n, after;
    unsigned char *data = NULL;
    if (XGetWindowProperty(d, w, net_name, 0, 4096, False, utf8, &type, &fmt, &n, &after, &data) == Success
        && data && type == utf8 && n)
        return (char *)data;
    if (data) XFree(data);
    char *name = NULL;
    return XFetchName(d, w, &name) ? name : NULL;
}

int main(int argc, char **argv)
{
    static const char title[] = "MapleStoryVN (x64)";
    char *cmd = join_args(argc, argv);
    record_cmdline(cmd ? cmd : "");

    struct sigaction sa = { 0 };
    sa.sa_handler = on_signal;   /* no SA_RESTART: poll must return so the loop sees stop */
    sigaction(SIGTERM, &sa, NULL);
    sigaction(SIGINT, &sa, NULL);

    Display *d = XOpenDisplay(NULL);
    if (!d) { fprintf(stderr, "MapleStory: cannot open display \"%s\"\n", XDisplayName(NULL)); return 1; }
    int scr = DefaultScreen(d);
    Window w = XCreateSimpleWindow(d, RootWindow(d, scr), 0, 0, 480, 270, 0,
                                   BlackPixel(d, scr), WhitePixel(d, scr));
    Atom utf8 = XInternAtom(d, "UTF8_STRING", False);
    Atom net_name = XInternAtom(d, "_NET_WM_NAME", False);
    Atom wm_delete = XInternAtom(d, "WM_DELETE_WINDOW", False);
    unsigned long pid = (unsigned long)getpid();   /* format-32 data is passed as longs */
    XClassHint cls = { "MapleStory", "MapleStory" };

    XStoreName(d, w, title);
    XChangeProperty(d, w, net_name, utf8, 8, PropModeReplace, (const unsigned char *)title, sizeof title - 1);
    XSetClassHint(d, w, &cls);
    XChangeProperty(d, w, XInternAtom(d, "_NET_WM_PID", False), XA_CARDINAL, 32, PropModeReplace,
                    (unsigned char *)&pid, 1);
    XSetWMProtocols(d, w, &wm_delete, 1);
    XSelectInput(d, w, ExposureMask | PropertyChangeMask | StructureNotifyMask);
    XMapWindow(d, w);

    GC gc = XCreateGC(d, w, 0, NULL);
    XFontStruct *font = XLoadQueryFont(d, "fixed");
    if (font) XSetFont(d, gc, font->fid);
    XSetForeground(d, gc, BlackPixel(d, scr));
    int lh = font ? font->ascent + font->descent + 4 : 16;
    char *shown = read_title(d, w, net_name, utf8);
    XFlush(d);

    while (!stop) {
        /* Waiting in poll rather than XNextEvent lets a signal end the loop; the timeout covers
         * a signal that lands just before poll starts. */
        if (!XPending(d)) {
            struct pollfd p = { ConnectionNumber(d), POLLIN, 0 };
            poll(&p, 1, 500);
            if (!XPending(d)) continue;
        }
        XEvent ev;
        XNextEvent(d, &ev);
        int redraw = 0;
        if (ev.type == ClientMessage && (Atom)ev.xclient.data.l[0] == wm_delete) break;
        if (ev.type == Expose && ev.xexpose.count == 0) redraw = 1;
        if (ev.type == PropertyNotify && (ev.xproperty.atom == XA_WM_NAME || ev.xproperty.atom == net_name)) {
            if (shown) XFree(shown);
            shown = read_title(d, w, net_name, utf8);
            XClearWindow(d, w);
            redraw = 1;
        }
        if (redraw) {
            /* The core font is Latin-1; non-ASCII titles may show as mojibake, which is fine here. */
            const char *lines[] = { "MapleStory stand-in (TortaTor test client)", "Title:", shown ? shown : "",
                                    "Command line:", cmd ? cmd : "" };
            for (int i = 0; i < 5; i++)
                XDrawString(d, w, gc, 12, 20 + i * lh, lines[i], (int)strlen(lines[i]));
            XFlush(d);
        }
    }
    if (shown) XFree(shown);
    free(cmd);
    XCloseDisplay(d);
    return 0;
}
