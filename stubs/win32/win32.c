/* Stands in for Windows itself (user32, kernel32, dwmapi, winmm, advapi32, shcore)
 * so Thumbtile's own code runs under Mono on Linux; hid.c stands in for the HID
 * stack and the MX Master 4. Built once and linked as lib<dll>.so for each DLL
 * the program imports.
 *   WIN32_DESK  the desktop: a text file of windows, one a line, first in front,
 *               tab separated: handle title class x y w h state [nx ny nw nh]
 *               (state normal, max, min or full; n* the restored rectangle)
 *   WIN32_FEED  input: a file or named pipe of lines (move X Y, xdown N, xup N,
 *               down|up left|right|middle, middle, wheel D, key VK down|up, sleep MS)
 *   WIN32_LOG   where each notable call is written, one line each
 * Monitors are the X screen or its Xinerama screens, as Mono's Screen sees them. */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
enum { FALSE, TRUE };
typedef struct { int x, y; } POINT;
typedef struct { int l, t, r, b; } RECT;
typedef intptr_t (*HOOKPROC)(int code, intptr_t wp, void *lp);

/* ---- the log ---- */

void wlog(const char *fmt, ...)
{
    static pthread_mutex_t m = PTHREAD_MUTEX_INITIALIZER;
    const char *path = getenv("WIN32_LOG");
    if (!path) return;
    struct timespec ts; struct tm tm; va_list a;
    clock_gettime(CLOCK_REALTIME, &ts); localtime_r(&ts.tv_sec, &tm);
    pthread_mutex_lock(&m);
    FILE *f = fopen(path, "a");
    if (f) {
        fprintf(f, "%02d:%02d:%02d.%03ld ", tm.tm_hour, tm.tm_min, tm.tm_sec, ts.tv_nsec / 1000000);
        va_start(a, fmt); vfprintf(f, fmt, a); va_end(a);
        fputc('\n', f); fclose(f);
    }
    pthread_mutex_unlock(&m);
}

/* Sleeps the whole time: the runtime's signals cut a plain sleep short. */
static void nap(int ms)
{
    struct timespec t = { ms / 1000, ms % 1000 * 1000000L };
    while (nanosleep(&t, &t) && errno == EINTR) ;
}

/* GetTickCount's clock: the one Mono's Environment.TickCount reads, so no input is later than now. */
static unsigned tick(void)
{
    struct timespec ts; clock_gettime(CLOCK_MONOTONIC_COARSE, &ts);
    return (unsigned)(ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
}

/* ---- Mono's embedding API, for what only the runtime can do ---- */

static void *mono(const char *name) { return dlsym(RTLD_DEFAULT, name); }

/* Attaches a thread of ours to the root domain (the runtime's own keep theirs) and
 * finds a class in a loaded image (NULL: the launcher's own). */
void *runtime_class(const char *image, const char *ns, const char *name)
{
    void *(*root)(void) = mono("mono_get_root_domain");
    void *(*current)(void) = mono("mono_domain_get");
    void *(*attach)(void *) = mono("mono_thread_attach");
    void *(*loaded)(const char *) = mono("mono_image_loaded");
    void *(*find)(void *, const char *, const char *) = mono("mono_class_from_name");
    if (!root || !current || !attach || !loaded || !find) return NULL;
    void *(*main)(void) = mono("mono_assembly_get_main"), *(*image_of)(void *) = mono("mono_assembly_get_image");
    if (!current()) attach(root());
    void *img = image ? loaded(image) : image_of(main());
    return img ? find(img, ns, name) : NULL;
}

/* A static method's result, unboxed into out (size bytes); 0 when it threw. */
int runtime_call(void *method, void **args, void *out, size_t size)
{
    void *(*invoke)(void *, void *, void **, void **) = mono("mono_runtime_invoke");
    void *(*unbox)(void *) = mono("mono_object_unbox");
    void *exc = NULL;
    if (!method) return 0;
    void *r = invoke(method, NULL, args, &exc);
    if (exc || !r) return 0;
    if (out) memcpy(out, unbox(r), size);
    return 1;
}

/* PostMessage through System.Windows.Forms.XplatUI.PostMessage, so the message
 * reaches the NativeWindow's WndProc on its own thread. */
BOOL PostMessage(intptr_t h, int msg, intptr_t w, intptr_t l)
{
    static void *method;
    void *(*get)(void *, const char *, int) = mono("mono_class_get_method_from_name");
    void *k = runtime_class("System.Windows.Forms", "System.Windows.Forms", "XplatUI");
    if (!method && k) method = get(k, "PostMessage", 4);
    void *args[] = { &h, &msg, &w, &l };
    char ok = 0;
    return runtime_call(method, args, &ok, sizeof ok) && ok;
}

/* ---- the X display: monitors and the pointer ---- */

static pthread_mutex_t xm = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;

static Display *x(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    return dpy;
}

typedef struct { int screen; short x, y, w, h; } XineramaScreenInfo;

static int monitors(RECT *m, int max)
{
    int n = 0;
    pthread_mutex_lock(&xm);
    if (x()) {
        static void *lib;
        if (!lib) lib = dlopen("libXinerama.so.1", RTLD_LAZY);
        int (*active)(Display *) = lib ? dlsym(lib, "XineramaIsActive") : NULL;
        XineramaScreenInfo *(*query)(Display *, int *) = lib ? dlsym(lib, "XineramaQueryScreens") : NULL;
        int count = 0;
        XineramaScreenInfo *s = active && query && active(dpy) ? query(dpy, &count) : NULL;
        for (int i = 0; s && i < count && n < max; i++, n++)
            m[n] = (RECT){ s[i].x, s[i].y, s[i].x + s[i].w, s[i].y + s[i].h };
        if (s) XFree(s);
        if (!n) m[n++] = (RECT){ 0, 0, DisplayWidth(dpy, DefaultScreen(dpy)), DisplayHeight(dpy, DefaultScreen(dpy)) };
    }
    pthread_mutex_unlock(&xm);
    if (!n) m[n++] = (RECT){ 0, 0, 1024, 768 };
    return n;
}

static POINT pointer(void)
{
    POINT p = { 0, 0 };
    pthread_mutex_lock(&xm);
    if (x()) {
        Window r, c; int wx, wy; unsigned mask;
        XQueryPointer(dpy, DefaultRootWindow(dpy), &r, &c, &p.x, &p.y, &wx, &wy, &mask);
    }
    pthread_mutex_unlock(&xm);
    return p;
}

static void warp(int px, int py)
{
    pthread_mutex_lock(&xm);
    if (x()) { XWarpPointer(dpy, None, DefaultRootWindow(dpy), 0, 0, 0, 0, px, py); XSync(dpy, False); }
    pthread_mutex_unlock(&xm);
}

static int area(RECT a, RECT b)
{
    int w = (a.r < b.r ? a.r : b.r) - (a.l > b.l ? a.l : b.l);
    int h = (a.b < b.b ? a.b : b.b) - (a.t > b.t ? a.t : b.t);
    return w > 0 && h > 0 ? w * h : 0;
}

/* HMONITOR is the monitor's number + 1. The one sharing most of the rectangle,
 * else by flags: 0 none, 1 the primary, 2 the nearest. */
static intptr_t monitor_of(RECT rc, int flags)
{
    RECT m[16]; int n = monitors(m, 16), best = -1, most = 0;
    for (int i = 0; i < n; i++) if (area(rc, m[i]) > most) { most = area(rc, m[i]); best = i; }
    if (best < 0 && flags == 2) {
        long d = -1; int cx = (rc.l + rc.r) / 2, cy = (rc.t + rc.b) / 2;
        for (int i = 0; i < n; i++) {
            long dx = cx < m[i].l ? m[i].l - cx : cx > m[i].r ? cx - m[i].r : 0;
            long dy = cy < m[i].t ? m[i].t - cy : cy > m[i].b ? cy - m[i].b : 0;
            if (d < 0 || dx * dx + dy * dy < d) { d = dx * dx + dy * dy; best = i; }
        }
    }
    if (best < 0 && flags == 1) best = 0;
    return best + 1;
}

intptr_t MonitorFromPoint(POINT p, unsigned flags) { return monitor_of((RECT){ p.x, p.y, p.x + 1, p.y + 1 }, flags); }

/* ---- the program's own windows in front ---- */

static intptr_t ours;     /* the program's window in front, or 0 for the desk's first */

/* The top-level X window of the program's form behind a handle when that form takes
 * the front on showing (not one shown without activation, as the overlays and the
 * note are), else 0: Launch.Front asks WinForms. */
static intptr_t front(intptr_t h)
{
    static void *method;
    void *(*get)(void *, const char *, int) = mono("mono_class_get_method_from_name");
    void *k = runtime_class(NULL, "", "Launch");
    if (!method && k) method = get(k, "Front", 1);
    void *args[] = { &h };
    intptr_t w = 0;
    return runtime_call(method, args, &w, sizeof w) ? w : 0;
}

/* The top-level X windows showing, top first, that contain the point (all when no point). */
static int showing(Window *out, int max, POINT *p)
{
    Window r, parent, *c = NULL; unsigned nc = 0; int n = 0;
    XWindowAttributes a;
    if (XQueryTree(dpy, DefaultRootWindow(dpy), &r, &parent, &c, &nc))
        for (int i = (int)nc - 1; i >= 0 && n < max; i--)
            if (XGetWindowAttributes(dpy, c[i], &a) && a.map_state == IsViewable
                && (!p || (p->x >= a.x && p->x < a.x + a.width && p->y >= a.y && p->y < a.y + a.height))) out[n++] = c[i];
    if (c) XFree(c);
    return n;
}

/* Watches the X screen as a window manager would: one of the program's forms is in
 * front once it is mapped or asked to be active (_NET_ACTIVE_WINDOW), until it is
 * unmapped or destroyed, or a desk window comes to the front. */
static void watch(void)
{
    static int watching;
    static Atom active;
    Window w[64]; int shown[64], n = 0;
    XEvent e;
    pthread_mutex_lock(&xm);
    if (x() && !watching) {
        watching = 1;
        active = XInternAtom(dpy, "_NET_ACTIVE_WINDOW", False);
        XSelectInput(dpy, DefaultRootWindow(dpy), SubstructureNotifyMask);
        Window now[64];
        for (int i = showing(now, 64, NULL) - 1; i >= 0; i--) { w[n] = now[i]; shown[n++] = 1; }   /* what shows already, bottom first */
    }
    while (dpy && n < 64 && XPending(dpy)) {
        XNextEvent(dpy, &e);
        if (e.type == MapNotify) { w[n] = e.xmap.window; shown[n++] = 1; }
        else if (e.type == ClientMessage && e.xclient.message_type == active) { w[n] = e.xclient.window; shown[n++] = 1; }
        else if (e.type == UnmapNotify) { w[n] = e.xunmap.window; shown[n++] = 0; }
        else if (e.type == DestroyNotify) { w[n] = e.xdestroywindow.window; shown[n++] = 0; }
    }
    pthread_mutex_unlock(&xm);
    for (int i = 0; i < n; i++)
        if (shown[i] && front(w[i])) ours = w[i];
        else if (!shown[i] && (intptr_t)w[i] == ours) ours = 0;
}

/* Something new is in front (0: the desk's first), after what X said before it. */
static void bring(intptr_t f)
{
    watch();
    ours = f;
}

/* The program's form that a click at the point reaches, or 0: windows shown without
 * activation let it through. */
static intptr_t own_at(POINT p)
{
    Window w[64]; int n; intptr_t f = 0;
    pthread_mutex_lock(&xm);
    n = x() ? showing(w, 64, &p) : 0;
    pthread_mutex_unlock(&xm);
    for (int i = 0; i < n && !f; i++) f = front(w[i]);
    return f;
}

/* ---- the desktop: the windows of WIN32_DESK ---- */

enum { NORMAL, MAX, MIN, FULL };
static const char *states[] = { "normal", "max", "min", "full" };
typedef struct { intptr_t h; char title[256], cls[128]; RECT rc, normal; int state; } Win;
static Win desk[64];
static int ndesk;
static pthread_mutex_t dm = PTHREAD_MUTEX_INITIALIZER;

/* Locks the desk and reads the file again: a test may have changed it. */
static void load(void)
{
    char line[1024];
    pthread_mutex_lock(&dm);
    ndesk = 0;
    FILE *f = getenv("WIN32_DESK") ? fopen(getenv("WIN32_DESK"), "r") : NULL;
    while (f && ndesk < 64 && fgets(line, sizeof line, f)) {
        char *p = line, *v[12]; int n = 0;
        line[strcspn(line, "\r\n")] = 0;
        while (n < 12 && p) v[n++] = strsep(&p, "\t");
        if (n < 8) continue;
        Win *w = &desk[ndesk++];
        memset(w, 0, sizeof *w);
        w->h = strtol(v[0], NULL, 0);
        snprintf(w->title, sizeof w->title, "%s", v[1]);
        snprintf(w->cls, sizeof w->cls, "%s", v[2]);
        w->rc = (RECT){ atoi(v[3]), atoi(v[4]), atoi(v[3]) + atoi(v[5]), atoi(v[4]) + atoi(v[6]) };
        for (int s = 0; s < 4; s++) if (!strcmp(v[7], states[s])) w->state = s;
        w->normal = n >= 12 ? (RECT){ atoi(v[8]), atoi(v[9]), atoi(v[8]) + atoi(v[10]), atoi(v[9]) + atoi(v[11]) } : w->rc;
    }
    if (f) fclose(f);
}

/* Writes the desk back (when changed) and unlocks it. */
static void save(int changed)
{
    const char *path = getenv("WIN32_DESK");
    char tmp[4096];
    if (changed && path) {
        snprintf(tmp, sizeof tmp, "%s.new", path);
        FILE *f = fopen(tmp, "w");
        for (int i = 0; f && i < ndesk; i++) {
            Win *w = &desk[i];
            fprintf(f, "0x%lx\t%s\t%s\t%d\t%d\t%d\t%d\t%s", (long)w->h, w->title, w->cls,
                w->rc.l, w->rc.t, w->rc.r - w->rc.l, w->rc.b - w->rc.t, states[w->state]);
            if (w->state != NORMAL)
                fprintf(f, "\t%d\t%d\t%d\t%d", w->normal.l, w->normal.t, w->normal.r - w->normal.l, w->normal.b - w->normal.t);
            fputc('\n', f);
        }
        if (f) { fclose(f); rename(tmp, path); }
    }
    pthread_mutex_unlock(&dm);
}

static Win *find(intptr_t h)
{
    for (int i = 0; i < ndesk; i++) if (desk[i].h == h) return &desk[i];
    return NULL;
}

static void to_front(Win *w)
{
    Win t = *w;
    memmove(&desk[1], &desk[0], (char *)w - (char *)desk);
    desk[0] = t;
    bring(0);
}

typedef BOOL (*ENUMPROC)(intptr_t h, intptr_t l);

BOOL EnumWindows(ENUMPROC fn, intptr_t l)
{
    intptr_t hs[64]; int n;
    load();
    n = ndesk;
    for (int i = 0; i < n; i++) hs[i] = desk[i].h;
    save(0);
    for (int i = 0; i < n; i++) if (!fn(hs[i], l)) break;
    return TRUE;
}

/* The frontmost window of the desk under the point that isn't minimized. */
intptr_t WindowFromPoint(POINT p)
{
    intptr_t h = 0;
    load();
    for (int i = 0; i < ndesk && !h; i++)
        if (desk[i].state != MIN && p.x >= desk[i].rc.l && p.x < desk[i].rc.r && p.y >= desk[i].rc.t && p.y < desk[i].rc.b) h = desk[i].h;
    save(0);
    return h;
}

/* The program's window in front, else the desk's first. */
intptr_t GetForegroundWindow(void)
{
    intptr_t h;
    watch();
    load();
    h = ours ? ours : ndesk ? desk[0].h : 0;
    save(0);
    return h;
}

BOOL SetForegroundWindow(intptr_t h)
{
    load();
    Win *w = find(h);
    if (w) { wlog("window 0x%lx: to the front", (long)h); to_front(w); }
    else { intptr_t f = front(h); if (f) bring(f); }
    save(w != NULL);
    return h != 0;
}

/* What each call below reads of one window; 0 when the handle isn't on the desk. */
static int with(intptr_t h, Win *out)
{
    load();
    Win *w = find(h);
    if (w) *out = *w;
    save(0);
    if (!w) errno = 1400;   /* ERROR_INVALID_WINDOW_HANDLE */
    return w != NULL;
}

BOOL IsWindow(intptr_t h) { Win w; return with(h, &w); }
BOOL IsWindowVisible(intptr_t h) { Win w; return with(h, &w); }
BOOL IsIconic(intptr_t h) { Win w; return with(h, &w) && w.state == MIN; }
BOOL IsZoomed(intptr_t h) { Win w; return with(h, &w) && w.state == MAX; }
BOOL GetWindowRect(intptr_t h, RECT *r) { Win w; if (!with(h, &w)) return FALSE; *r = w.rc; return TRUE; }
/* The desk's windows are all top-level: each is its own root. */
intptr_t GetAncestor(intptr_t h, unsigned how) { Win w; return with(h, &w) ? h : 0; }
/* The desk's windows all answer at once (WM_NULL and the like). */
intptr_t SendMessageTimeoutW(intptr_t h, unsigned msg, intptr_t w, intptr_t l, unsigned flags, unsigned ms, intptr_t *result)
{
    Win win;
    if (result) *result = 0;
    return with(h, &win);
}

/* Style bits: a captioned, resizable window; a fullscreen one is a bare popup. */
int GetWindowLongW(intptr_t h, int index)
{
    Win w;
    if (!with(h, &w)) return 0;
    if (index == -16) return 0x10000000 | (w.state == FULL ? (int)0x80000000 : 0x00CF0000)
        | (w.state == MAX ? 0x01000000 : 0) | (w.state == MIN ? 0x20000000 : 0);
    return index == -20 ? 0x100 : 0;   /* WS_EX_WINDOWEDGE */
}

/* The desk's windows belong to a process that isn't ours. */
unsigned GetWindowThreadProcessId(intptr_t h, unsigned *pid)
{
    Win w;
    unsigned p = with(h, &w) ? (unsigned)getpid() + 1 + (unsigned)(h & 0xFFF) : h ? (unsigned)getpid() : 0;
    if (pid) *pid = p;
    return p ? p + 1 : 0;
}

/* GW_HWNDFIRST 0, GW_HWNDLAST 1, GW_HWNDNEXT 2, GW_HWNDPREV 3; no owners or children. */
intptr_t GetWindow(intptr_t h, unsigned cmd)
{
    intptr_t r = 0;
    load();
    Win *w = find(h);
    int i = w ? (int)(w - desk) : -1;
    if (w && cmd == 0) r = desk[0].h;
    if (w && cmd == 1) r = desk[ndesk - 1].h;
    if (w && cmd == 2 && i + 1 < ndesk) r = desk[i + 1].h;
    if (w && cmd == 3 && i > 0) r = desk[i - 1].h;
    save(0);
    return r;
}

static int text(intptr_t h, int title, uint16_t *buf, int max)
{
    Win w;
    if (!with(h, &w)) { if (max > 0) buf[0] = 0; return 0; }
    const char *s = title ? w.title : w.cls;
    int n = 0;
    /* UTF-8 to UTF-16 (the BMP is enough for titles here) */
    for (const unsigned char *p = (const unsigned char *)s; *p && n < max - 1; n++) {
        unsigned c = *p++;
        if (c >= 0xE0 && p[0] && p[1]) { c = (c & 0x0F) << 12 | (p[0] & 0x3F) << 6 | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = (c & 0x1F) << 6 | (p[0] & 0x3F); p++; }
        buf[n] = (uint16_t)c;
    }
    if (max > 0) buf[n] = 0;
    return n;
}

int GetWindowTextW(intptr_t h, uint16_t *buf, int max) { return text(h, 1, buf, max); }
int GetClassNameW(intptr_t h, uint16_t *buf, int max) { return text(h, 0, buf, max); }
int GetWindowTextLengthW(intptr_t h) { uint16_t buf[256]; return text(h, 1, buf, 256); }

/* ---- moving the desk's windows ---- */

static void moved(Win *w, const char *how)
{
    wlog("window 0x%lx: %s -> %d,%d %dx%d %s", (long)w->h, how, w->rc.l, w->rc.t,
        w->rc.r - w->rc.l, w->rc.b - w->rc.t, states[w->state]);
}

/* SWP_NOSIZE 1, SWP_NOMOVE 2, SWP_NOZORDER 4, SWP_NOACTIVATE 0x10; HWND_TOP 0, HWND_BOTTOM 1. */
BOOL SetWindowPos(intptr_t h, intptr_t after, int px, int py, int cx, int cy, unsigned flags)
{
    load();
    Win *w = find(h);
    if (!w) { save(0); errno = 1400; return FALSE; }
    if (!(flags & 2)) { w->rc.r += px - w->rc.l; w->rc.b += py - w->rc.t; w->rc.l = px; w->rc.t = py; }
    if (!(flags & 1)) { w->rc.r = w->rc.l + cx; w->rc.b = w->rc.t + cy; }
    if (w->state == NORMAL) w->normal = w->rc;
    moved(w, "SetWindowPos");
    if (!(flags & 4) && after == 1) { Win t = *w; memmove(w, w + 1, (char *)&desk[ndesk - 1] - (char *)w); desk[ndesk - 1] = t; }
    else if ((!(flags & 4) && after <= 0) || !(flags & 0x10)) to_front(w);
    save(1);
    return TRUE;
}

/* SW_MAXIMIZE 3 fills the work area, SW_RESTORE 9 / SW_SHOWNORMAL 1 bring back the
 * normal rectangle, SW_MINIMIZE 6 / 2 / 7 / 11 minimize; all but those and 4, 8 activate. */
BOOL ShowWindow(intptr_t h, int cmd)
{
    load();
    Win *w = find(h);
    if (!w) { save(0); errno = 1400; return FALSE; }
    if (w->state == NORMAL) w->normal = w->rc;
    if (cmd == 3) {
        RECT m[16];
        monitors(m, 16);
        w->rc = m[monitor_of(w->normal, 2) - 1];
        w->state = MAX;
    } else if (cmd == 2 || cmd == 6 || cmd == 7 || cmd == 11) w->state = MIN;
    else if ((cmd == 1 || cmd == 9) && w->state != NORMAL) { w->rc = w->normal; w->state = NORMAL; }
    moved(w, cmd == 3 ? "maximized" : w->state == MIN ? "minimized" : cmd == 1 || cmd == 9 ? "restored" : "shown");
    if (cmd == 1 || cmd == 3 || cmd == 5 || cmd == 9) to_front(w);
    save(1);
    return TRUE;
}

/* ---- DWM ---- */

/* DWMWA_EXTENDED_FRAME_BOUNDS 9 is the window's rectangle (no invisible borders
 * here); DWMWA_CLOAKED 14 is 0. Setting anything succeeds. */
int DwmGetWindowAttribute(intptr_t h, int attr, void *value, int size)
{
    Win w;
    if (!with(h, &w)) return (int)0x80070578;   /* HRESULT of ERROR_INVALID_WINDOW_HANDLE */
    if (attr == 9 && size >= (int)sizeof(RECT)) { *(RECT *)value = w.rc; return 0; }
    if (attr == 14 && size >= 4) { *(int *)value = 0; return 0; }
    return (int)0x80070057;   /* E_INVALIDARG */
}

int DwmSetWindowAttribute(intptr_t h, int attr, void *value, int size) { return 0; }

/* ---- input: hooks, hotkeys, the held keys, SendInput ---- */

typedef struct { int x, y; unsigned data, flags, time; uintptr_t extra; } MSLLHOOKSTRUCT;
typedef struct { unsigned vk, scan, flags, time; uintptr_t extra; } KBDLLHOOKSTRUCT;
static struct { int id; HOOKPROC fn; } hooks[8];
static struct { intptr_t hwnd; int id; unsigned mods, vk; } hotkeys[16];
static int nhotkeys;
static volatile unsigned char held[256];
static volatile unsigned last_input;   /* the tick of the feed's last input line, or of its start */
static pthread_mutex_t im = PTHREAD_MUTEX_INITIALIZER;
static void *feed(void *);

static void go(void) { pthread_t t; if (getenv("WIN32_FEED")) pthread_create(&t, NULL, feed, NULL); }

/* The feed starts with the first hook or hotkey, so nothing it says goes unheard. */
static void start_feed(void)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, go);
}

/* Only the low-level hooks mean anything here: WH_KEYBOARD_LL 13, WH_MOUSE_LL 14. */
intptr_t SetWindowsHookExW(int id, HOOKPROC fn, intptr_t mod, unsigned thread)
{
    int i;
    pthread_mutex_lock(&im);
    for (i = 0; i < 8 && hooks[i].fn; i++) ;
    if (i < 8) { hooks[i].id = id; hooks[i].fn = fn; }
    pthread_mutex_unlock(&im);
    if (i == 8) { errno = 1428; return 0; }   /* ERROR_HOOK_NOT_INSTALLED */
    wlog("hook: %s hook set", id == 14 ? "mouse" : id == 13 ? "keyboard" : "other");
    start_feed();
    return 0x4000 + i;
}

BOOL UnhookWindowsHookEx(intptr_t h)
{
    int i = (int)(h - 0x4000), ok;
    pthread_mutex_lock(&im);
    ok = i >= 0 && i < 8 && hooks[i].fn;
    if (ok) wlog("hook: %s hook removed", hooks[i].id == 14 ? "mouse" : hooks[i].id == 13 ? "keyboard" : "other");
    if (ok) hooks[i].fn = NULL;
    pthread_mutex_unlock(&im);
    return ok;
}

/* Ours is the only hook in the chain: nothing after it has a say. */
intptr_t CallNextHookEx(intptr_t h, int code, intptr_t wp, intptr_t lp) { return 0; }

/* Foreground events are never raised: Input's two-second guard timer looks anyway. */
intptr_t SetWinEventHook(unsigned min, unsigned max, intptr_t mod, void *fn, unsigned pid, unsigned tid, unsigned flags) { return 0x5000; }
BOOL UnhookWinEvent(intptr_t h) { return h == 0x5000; }

/* The hooks of one kind, last set first; true when one swallowed the event. */
static int run_hooks(int id, int msg, void *info)
{
    HOOKPROC fns[8]; int n = 0;
    pthread_mutex_lock(&im);
    for (int i = 7; i >= 0; i--) if (hooks[i].fn && hooks[i].id == id) fns[n++] = hooks[i].fn;
    pthread_mutex_unlock(&im);
    for (int i = 0; i < n; i++) if (fns[i](0, msg, info)) return 1;
    return 0;
}

/* A generic modifier (VK_SHIFT, VK_CONTROL, VK_MENU) is down while either side is. */
static int down(int vk)
{
    vk &= 0xFF;
    if (vk >= 0x10 && vk <= 0x12) return held[vk] || held[0xA0 + 2 * (vk - 0x10)] || held[0xA1 + 2 * (vk - 0x10)];
    return held[vk];
}

typedef struct { unsigned size, time; } LASTINPUTINFO;

BOOL GetLastInputInfo(LASTINPUTINFO *i) { i->time = last_input; return TRUE; }

short GetAsyncKeyState(int vk) { return down(vk) ? (short)0x8000 : 0; }

static unsigned mods(void) { return (down(0x12) ? 1 : 0) | (down(0x11) ? 2 : 0) | (down(0x10) ? 4 : 0) | (held[0x5B] || held[0x5C] ? 8 : 0); }

/* MOD_ALT 1, MOD_CONTROL 2, MOD_SHIFT 4, MOD_WIN 8, MOD_NOREPEAT 0x4000. */
BOOL RegisterHotKey(intptr_t hwnd, int id, unsigned m, unsigned vk)
{
    int ok = 1;
    pthread_mutex_lock(&im);
    for (int i = 0; i < nhotkeys; i++)
        if ((hotkeys[i].vk == vk && (hotkeys[i].mods & 15) == (m & 15)) || (hotkeys[i].hwnd == hwnd && hotkeys[i].id == id)) ok = 0;
    if (ok && nhotkeys < 16) hotkeys[nhotkeys++] = (typeof(hotkeys[0])){ hwnd, id, m, vk };
    pthread_mutex_unlock(&im);
    wlog("hotkey: register id %d mods 0x%X vk 0x%02X%s", id, m, vk, ok ? "" : " - refused, already registered");
    if (!ok) { errno = 1409; return FALSE; }   /* ERROR_HOTKEY_ALREADY_REGISTERED */
    start_feed();
    return TRUE;
}

BOOL UnregisterHotKey(intptr_t hwnd, int id)
{
    int ok = 0;
    pthread_mutex_lock(&im);
    for (int i = 0; i < nhotkeys; i++)
        if (hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) { hotkeys[i] = hotkeys[--nhotkeys]; ok = 1; break; }
    pthread_mutex_unlock(&im);
    if (ok) wlog("hotkey: unregister id %d", id);
    else errno = 1419;   /* ERROR_HOTKEY_NOT_REGISTERED */
    return ok;
}

typedef struct {
    int type;
    union {
        struct { int dx, dy; unsigned data, flags, time; uintptr_t extra; } mi;
        struct { uint16_t vk, scan; unsigned flags, time; uintptr_t extra; } ki;
    } u;
} INPUT;

/* Nothing is injected here: each input is written to the log. */
unsigned SendInput(unsigned n, INPUT *in, int size)
{
    for (unsigned i = 0; i < n; i++) {
        INPUT *e = (INPUT *)((char *)in + i * size);
        if (e->type == 0)
            wlog("sendinput: mouse flags 0x%04X data %u%s", e->u.mi.flags, e->u.mi.data,
                e->u.mi.flags & 0x80 ? " (X button down)" : e->u.mi.flags & 0x100 ? " (X button up)" : "");
        else if (e->type == 1)
            wlog("sendinput: key 0x%02X %s", e->u.ki.vk, e->u.ki.flags & 2 ? "up" : "down");
    }
    return n;
}

/* ---- the feed ---- */

static void mouse(const char *what, int msg, int data, int vk, int isdown)
{
    POINT p = pointer();
    MSLLHOOKSTRUCT s = { p.x, p.y, (unsigned)data << 16, 0, tick(), 0 };
    int swallowed = run_hooks(14, msg, &s);
    if (msg == 0x200) return;
    wlog("feed: %s at %d,%d -> %s", what, p.x, p.y, swallowed ? "swallowed" : "passed on");
    if (swallowed || !vk) return;
    held[vk] = isdown;
    /* a click that reaches one of the program's forms, or else a window of the desk, brings it to the front */
    if (isdown && vk <= 4) {
        intptr_t own = own_at(p), h = own ? 0 : WindowFromPoint(p);
        if (own) bring(own);
        load();
        Win *w = find(h);
        if (w) to_front(w);
        save(w && w != desk);
    }
}

static void key(int vk, int isdown)
{
    unsigned m = mods();
    int sys = ((m & 1) || vk == 0x12 || vk == 0xA4 || vk == 0xA5) && !(m & 2);
    KBDLLHOOKSTRUCT k = { vk, 0, (isdown ? 0 : 0x80) | ((m & 1) ? 0x20 : 0), tick(), 0 };
    int swallowed = run_hooks(13, isdown ? (sys ? 0x104 : 0x100) : (sys ? 0x105 : 0x101), &k);
    wlog("feed: key 0x%02X %s -> %s", vk, isdown ? "down" : "up", swallowed ? "swallowed" : "passed on");
    if (swallowed) return;
    int repeat = held[vk] && isdown;
    held[vk] = isdown;
    if (!isdown) return;
    pthread_mutex_lock(&im);
    for (int i = 0; i < nhotkeys; i++)
        if (hotkeys[i].vk == (unsigned)vk && (hotkeys[i].mods & 15) == m && !(repeat && (hotkeys[i].mods & 0x4000))) {
            wlog("hotkey: id %d pressed -> WM_HOTKEY", hotkeys[i].id);
            PostMessage(hotkeys[i].hwnd, 0x0312, hotkeys[i].id, (intptr_t)vk << 16 | m);
        }
    pthread_mutex_unlock(&im);
}

static void line(char *l)
{
    char verb[16] = "", arg[16] = "";
    int a = 0, b = 0, btn;
    if (sscanf(l, "%15s", verb) < 1) return;
    if (strcmp(verb, "sleep")) last_input = tick();
    btn = strstr(l, "left") ? 0 : strstr(l, "right") ? 1 : 2;
    if (!strcmp(verb, "move") && sscanf(l, "%*s %d %d", &a, &b) == 2) { warp(a, b); mouse("move", 0x200, 0, 0, 0); }
    else if (!strcmp(verb, "xdown") || !strcmp(verb, "xup")) {
        a = atoi(l + strlen(verb));
        mouse(l, verb[1] == 'd' ? 0x20B : 0x20C, a, a == 2 ? 6 : 5, verb[1] == 'd');
    }
    else if (!strcmp(verb, "down")) mouse(l, btn == 0 ? 0x201 : btn == 1 ? 0x204 : 0x207, 0, btn == 0 ? 1 : btn == 1 ? 2 : 4, 1);
    else if (!strcmp(verb, "up")) mouse(l, btn == 0 ? 0x202 : btn == 1 ? 0x205 : 0x208, 0, btn == 0 ? 1 : btn == 1 ? 2 : 4, 0);
    else if (!strcmp(verb, "middle")) { mouse("down middle", 0x207, 0, 4, 1); mouse("up middle", 0x208, 0, 4, 0); }
    else if (!strcmp(verb, "wheel")) mouse(l, 0x20A, atoi(l + 5), 0, 0);
    else if (!strcmp(verb, "key") && sscanf(l, "%*s %i %15s", &a, arg) == 2) key(a & 0xFF, !strcmp(arg, "down"));
    else if (!strcmp(verb, "sleep")) nap(atoi(l + 5));
    else wlog("feed: not understood: %s", l);
}

/* Reads the feed line by line: a named pipe is opened again after each writer,
 * a plain file is followed as it grows. */
static void *feed(void *unused)
{
    const char *path = getenv("WIN32_FEED");
    char l[256]; int n = 0, c;
    void *(*attach)(void *) = mono("mono_thread_attach"), *(*root)(void) = mono("mono_get_root_domain");
    void (*detach)(void *) = mono("mono_thread_detach");
    wlog("feed: reading %s", path);
    last_input = tick();
    for (;;) {
        FILE *f = fopen(path, "r");
        struct stat st;
        if (!f) { nap(100); continue; }
        int fifo = fstat(fileno(f), &st) == 0 && S_ISFIFO(st.st_mode);
        for (;;) {
            c = getc(f);
            if (c == EOF) { if (fifo) break; clearerr(f); nap(20); continue; }
            if (c != '\n') { if (n < (int)sizeof l - 1) l[n++] = (char)c; continue; }
            l[n] = 0; n = 0;
            /* attached to the runtime only while a line is acted on, so it never holds up the exit */
            void *t = attach(root());
            line(l);
            detach(t);
        }
        fclose(f);
    }
    return NULL;
}

/* ---- what has nothing to say ---- */

BOOL DestroyIcon(intptr_t h) { return TRUE; }
unsigned GetDpiForWindow(intptr_t h) { return 96; }
int GetDpiForMonitor(intptr_t m, int type, unsigned *dx, unsigned *dy) { *dx = *dy = 96; return 0; }
unsigned MapVirtualKey(unsigned code, unsigned type) { return 0; }
int GetKeyNameText(int l, uint16_t *buf, int n) { if (n > 0) buf[0] = 0; return 0; }
/* no display-config paths: the monitors keep the names Mono gives them */
int GetDisplayConfigBufferSizes(unsigned flags, unsigned *paths, unsigned *modes) { *paths = *modes = 0; return 0; }
int QueryDisplayConfig(unsigned flags, unsigned *np, void *p, unsigned *nm, void *m, void *topo) { *np = *nm = 0; return 0; }
int DisplayConfigGetDeviceInfo(void *r) { return 87; }   /* ERROR_INVALID_PARAMETER */
unsigned timeBeginPeriod(unsigned ms) { return 0; }
unsigned timeEndPeriod(unsigned ms) { return 0; }
intptr_t GetModuleHandleW(const uint16_t *name) { return 0x400000; }
intptr_t GetCurrentProcess(void) { return -1; }
BOOL OpenProcessToken(intptr_t process, unsigned access, intptr_t *token) { *token = 0x6000; return TRUE; }
/* TokenElevation 20 and TokenUIAccess 26: neither */
BOOL GetTokenInformation(intptr_t token, int cls, int *value, int size, int *returned) { *value = 0; *returned = 4; return TRUE; }
BOOL CloseHandle(intptr_t h) { return h == 0x6000; }   /* the token's; files close through Mono */
