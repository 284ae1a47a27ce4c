/*
 * Stand-in for Windows' user32, shell32, kernel32, powrprof and dwmapi off Windows: the Win32 calls
 * of src/Native.cs, answered on the X server of $DISPLAY (a window handle is an X window id, a
 * top-level window is a child of the root) or as a Windows with no shell or power plan would.
 */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xlibint.h>
#include <X11/extensions/XResproto.h>
#include <X11/extensions/scrnsaver.h>
#include <ctype.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>

typedef intptr_t HWND;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint32_t cbSize, dwTime; } LASTINPUTINFO;

static Display *dpy, *keys;   /* keys: the global shortcuts' own connection */
static XErrorHandler prev;
static int grab_failed;

/* A bad window id is the caller's mistake to answer with 0, not a reason for Xlib to exit; on the
 * shortcuts' connection the error is a key that another client has grabbed. */
static int onerr(Display *d, XErrorEvent *e)
{
    if (d == keys) grab_failed = 1;
    return d == dpy || d == keys || !prev ? 0 : prev(d, e);
}

static void open_display(void) { XInitThreads(); dpy = XOpenDisplay(NULL); }

static Display *X(void)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, open_display);
    if (dpy) { XErrorHandler h = XSetErrorHandler(onerr); if (h != onerr) prev = h; }
    return dpy;
}

static Window parent(Display *d, Window w)
{
    Window r, p = 0, *kids = NULL;
    unsigned n;
    if (!XQueryTree(d, w, &r, &p, &kids, &n)) return 0;
    if (kids) XFree(kids);
    return p;
}

static Window toplevel(Display *d, Window w)
{
    Window p;
    while (w && (p = parent(d, w)) && p != DefaultRootWindow(d)) w = p;
    return w;
}

/* The property on the window or its nearest ancestor that has it, which *w is left at, and its length
 * in items in *n; XFree the result. */
static unsigned char *prop_at(Display *d, Window *w, const char *name, unsigned long *n)
{
    Atom a = XInternAtom(d, name, False), type;
    int format;
    unsigned long after;
    unsigned char *v = NULL;
    for (*n = 0; *w && *w != DefaultRootWindow(d); *w = parent(d, *w))
    {
        if (XGetWindowProperty(d, *w, a, 0, 1024, False, AnyPropertyType, &type, &format, n, &after, &v) != Success) return NULL;
        if (v && *n) return v;
        if (v) XFree(v);
        v = NULL;
    }
    return NULL;
}

static unsigned char *prop(Display *d, Window w, const char *name)
{
    unsigned long n;
    return prop_at(d, &w, name, &n);
}

/* Whether the window's _NET_WM_STATE (or its nearest ancestor's) holds the state; with drop set, the
 * state is taken out of it. */
static int wm_state(Display *d, Window w, const char *state, int drop)
{
    unsigned long n, i, k = 0;
    Atom s = XInternAtom(d, state, False), *v = (Atom *)prop_at(d, &w, "_NET_WM_STATE", &n);
    for (i = 0; v && i < n; i++) if (v[i] != s) v[k++] = v[i];
    if (drop && k < n) XChangeProperty(d, w, XInternAtom(d, "_NET_WM_STATE", False), XA_ATOM, 32, PropModeReplace, (unsigned char *)v, k);
    if (v) XFree(v);
    return k < n;
}

/* The pid of the X client that made the window, asked of the X-Resource extension (Mono's windows
 * carry no _NET_WM_PID). */
static uint32_t owner_pid(Window w)
{
    int op, ev, er;
    uint32_t pid = 0, value[4];
    xXResQueryClientIdsReq *req;
    xXResQueryClientIdsReply rep;
    if (!XQueryExtension(dpy, XRES_NAME, &op, &ev, &er)) return 0;
    LockDisplay(dpy);
    GetReqExtra(XResQueryClientIds, sz_xXResClientIdSpec, req);
    req->reqType = op;
    req->XResReqType = X_XResQueryClientIds;
    req->numSpecs = 1;
    ((CARD32 *)(req + 1))[0] = w;
    ((CARD32 *)(req + 1))[1] = X_XResLocalClientPIDMask;
    if (_XReply(dpy, (xReply *)&rep, 0, xFalse))
    {
        if (rep.length == 4) { _XRead(dpy, (char *)value, 16); pid = value[3]; }
        else _XEatDataWords(dpy, rep.length);
    }
    UnlockDisplay(dpy);
    SyncHandle();
    return pid;
}

static int to16(const unsigned char *s, uint16_t *out, int max)
{
    int n = 0;
    while (*s && n < max - 1)
    {
        uint32_t c = *s++;
        int k = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= k ? 0x3F >> k : 0x7F;
        while (k-- && (*s & 0xC0) == 0x80) c = c << 6 | (*s++ & 0x3F);
        if (c < 0x10000) out[n++] = c;
        else if (n < max - 2) { out[n++] = 0xD7C0 + (c >> 10); out[n++] = 0xDC00 | (c & 0x3FF); }
        else break;
    }
    if (max > 0) out[n] = 0;
    return n;
}

static char *to8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *o = malloc(3 * n + 1), *p = o;
    for (; *s; s++)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) *p++ = 0xC0 | c >> 6, *p++ = 0x80 | (c & 0x3F);
        else if (c < 0x10000) *p++ = 0xE0 | c >> 12, *p++ = 0x80 | (c >> 6 & 0x3F), *p++ = 0x80 | (c & 0x3F);
        else *p++ = 0xF0 | c >> 18, *p++ = 0x80 | (c >> 12 & 0x3F), *p++ = 0x80 | (c >> 6 & 0x3F), *p++ = 0x80 | (c & 0x3F);
    }
    *p = 0;
    return o;
}

/* user32 */

HWND GetForegroundWindow(void)
{
    Display *d = X();
    Window w = 0;
    int revert;
    if (d) XGetInputFocus(d, &w, &revert);
    return w == PointerRoot || (d && w == DefaultRootWindow(d)) ? 0 : w;   /* the desktop: no app in front */
}

int SetForegroundWindow(HWND h)
{
    Display *d = X();
    if (!d) return 0;
    XRaiseWindow(d, toplevel(d, h));
    XSetInputFocus(d, h, RevertToParent, CurrentTime);
    XSync(d, False);
    return 1;
}

uint32_t GetWindowThreadProcessId(HWND h, uint32_t *pid)
{
    Display *d = X();
    unsigned char *v = d ? prop(d, h, "_NET_WM_PID") : NULL;
    *pid = v ? *(unsigned long *)v : d && h ? owner_pid(h) : 0;
    if (v) XFree(v);
    return d ? 1 : 0;
}

int IsZoomed(HWND h)
{
    Display *d = X();
    return d && h && wm_state(d, h, "_NET_WM_STATE_MAXIMIZED_VERT", 0) && wm_state(d, h, "_NET_WM_STATE_MAXIMIZED_HORZ", 0);
}

int IsIconic(HWND h) { return 0; }

int IsWindowVisible(HWND h)
{
    Display *d = X();
    XWindowAttributes a;
    return d && h && XGetWindowAttributes(d, h, &a) && a.map_state == IsViewable;
}

int EnumWindows(int (*proc)(HWND, intptr_t), intptr_t param)
{
    Display *d = X();
    Window r, p, *kids = NULL;
    unsigned n;
    if (!d || !XQueryTree(d, DefaultRootWindow(d), &r, &p, &kids, &n)) return 0;
    while (n > 0 && proc(kids[--n], param)) ;   /* XQueryTree lists bottom first */
    if (kids) XFree(kids);
    return 1;
}

int GetWindowTextW(HWND h, uint16_t *text, int max)
{
    Display *d = X();
    unsigned char *v;
    if (max > 0) text[0] = 0;
    if (!d || !h || !((v = prop(d, h, "_NET_WM_NAME")) || (v = prop(d, h, "WM_NAME")))) return 0;
    int n = to16(v, text, max);
    XFree(v);
    return n;
}

int GetWindowRect(HWND h, RECT *rc)
{
    Display *d = X();
    XWindowAttributes a;
    Window c;
    int x, y;
    if (!d || !h || !XGetWindowAttributes(d, h, &a)) return 0;
    XTranslateCoordinates(d, h, a.root, -a.border_width, -a.border_width, &x, &y, &c);
    *rc = (RECT){ x, y, x + a.width + 2 * a.border_width, y + a.height + 2 * a.border_width };
    return 1;
}

int MoveWindow(HWND h, int x, int y, int width, int height, int repaint)
{
    Display *d = X();
    XWindowAttributes a, ta;
    Window t, c;
    int ox, oy;
    if (!d || !h || !XGetWindowAttributes(d, h, &a)) return 0;
    t = toplevel(d, h);
    XGetWindowAttributes(d, t, &ta);
    XTranslateCoordinates(d, h, t, 0, 0, &ox, &oy, &c);
    /* The rectangle includes the border, as on Windows and in GetWindowRect. */
    x += a.border_width - ta.border_width - ox, y += a.border_width - ta.border_width - oy;
    XMoveResizeWindow(d, t, x, y, width - 2 * a.border_width + ta.width - a.width, height - 2 * a.border_width + ta.height - a.height);
    XSync(d, False);
    return 1;
}

int ShowWindow(HWND h, int cmd)
{
    Display *d = X();
    int was = IsWindowVisible(h);
    if (!d || !h) return 0;
    if (cmd == 0) XUnmapWindow(d, toplevel(d, h));
    else if (cmd == 1 || cmd == 5 || cmd == 9) XMapWindow(d, toplevel(d, h));
    if (cmd == 9) wm_state(d, h, "_NET_WM_STATE_MAXIMIZED_VERT", 1), wm_state(d, h, "_NET_WM_STATE_MAXIMIZED_HORZ", 1);   /* SW_RESTORE */
    XSync(d, False);
    return was;
}

HWND FindWindowW(const uint16_t *cls, const uint16_t *title) { return 0; }
HWND FindWindowExW(HWND parent, HWND after, const uint16_t *cls, const uint16_t *title) { return 0; }
HWND SetParent(HWND child, HWND parent) { return 0; }
intptr_t SendMessageA(HWND h, uint32_t msg, intptr_t w, intptr_t l) { return 0; }
int PostMessageA(HWND h, uint32_t msg, intptr_t w, intptr_t l) { return 1; }

intptr_t SendMessageTimeoutW(HWND h, uint32_t msg, intptr_t w, const uint16_t *l, uint32_t flags, uint32_t timeout, intptr_t *result)
{
    *result = 0;
    return 1;
}

/* Global shortcuts: each a grab of its key on the root window, on a connection of their own, whose
 * thread posts WM_HOTKEY to the registering window when one is pressed. Mono's X11 driver takes a
 * ClientMessage of type _SWF_PostMessageAtom as a posted message { hWnd, message, wParam, lParam }. */
static struct { HWND h; int id; unsigned mods; KeyCode code; } hot[64];
static int nhot;

static void *hotkey_loop(void *arg)
{
    Atom post = XInternAtom(keys, "_SWF_PostMessageAtom", False);
    struct pollfd p = { ConnectionNumber(keys), POLLIN };
    XEvent e;
    for (;;)
    {
        XLockDisplay(keys);
        while (XPending(keys))
        {
            XNextEvent(keys, &e);
            for (int i = 0; e.type == KeyPress && i < nhot; i++)
                if (hot[i].code == e.xkey.keycode && hot[i].mods == (e.xkey.state & (ShiftMask | ControlMask | Mod1Mask)))
                {
                    XEvent m = { .xclient = { .type = ClientMessage, .window = hot[i].h, .message_type = post, .format = 32,
                                              .data.l = { hot[i].h, 0x0312 /*WM_HOTKEY*/, hot[i].id, 0 } } };
                    XSendEvent(keys, hot[i].h, False, NoEventMask, &m);
                }
        }
        XFlush(keys);
        XUnlockDisplay(keys);
        poll(&p, 1, 500);   /* a key read into the queue by RegisterHotKey's sync waits at most this long */
    }
    return NULL;
}

static void open_keys(void)
{
    pthread_t t;
    if ((keys = XOpenDisplay(NULL))) pthread_create(&t, NULL, hotkey_loop, NULL);
}

/* The modifiers are MOD_ALT, MOD_CONTROL and MOD_SHIFT; the keys are letters and digits, whose
 * keysyms are the lower-case characters. */
int RegisterHotKey(HWND h, int id, uint32_t modifiers, uint32_t key)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    unsigned mods = (modifiers & 1 ? Mod1Mask : 0) | (modifiers & 2 ? ControlMask : 0) | (modifiers & 4 ? ShiftMask : 0);
    KeyCode code;
    if (!X()) return 0;
    pthread_once(&once, open_keys);
    if (!keys || !(code = XKeysymToKeycode(keys, tolower(key)))) return 0;
    XLockDisplay(keys);
    grab_failed = nhot == 64;
    if (!grab_failed) XGrabKey(keys, code, mods, DefaultRootWindow(keys), False, GrabModeAsync, GrabModeAsync);
    XSync(keys, False);
    if (!grab_failed) hot[nhot].h = h, hot[nhot].id = id, hot[nhot].mods = mods, hot[nhot++].code = code;
    XUnlockDisplay(keys);
    return !grab_failed;
}

int UnregisterHotKey(HWND h, int id)
{
    int i, found = 0;
    if (!keys) return 0;
    XLockDisplay(keys);
    for (i = nhot - 1; i >= 0; i--)
        if (hot[i].h == h && hot[i].id == id)
        {
            XUngrabKey(keys, hot[i].code, hot[i].mods, DefaultRootWindow(keys));
            hot[i] = hot[--nhot];
            found = 1;
        }
    XFlush(keys);
    XUnlockDisplay(keys);
    return found;
}

void keybd_event(uint8_t key, uint8_t scan, uint32_t flags, intptr_t extra) {}
int LockWorkStation(void) { return 1; }
int SystemParametersInfoW(uint32_t action, uint32_t param, void *pv, uint32_t winIni) { return 1; }

/* kernel32 */

uint32_t GetTickCount(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000u + t.tv_nsec / 1000000;
}

/* The tick of the last input: the X idle time taken from the tick count, kept steady while the
 * server's answer stays consistent with it, as callers compare it for equality. */
int GetLastInputInfo(LASTINPUTINFO *info)
{
    static uint32_t last;
    Display *d = X();
    XScreenSaverInfo s;
    uint32_t t0 = GetTickCount(), t1;
    if (!d || !XScreenSaverQueryInfo(d, DefaultRootWindow(d), &s)) { info->dwTime = 0; return 1; }
    t1 = GetTickCount();
    if ((uint32_t)(last - (t0 - (uint32_t)s.idle - 5)) > t1 - t0 + 10) last = t1 - (uint32_t)s.idle;
    info->dwTime = last;
    return 1;
}

int CreateHardLinkW(const uint16_t *link_path, const uint16_t *existing, intptr_t security)
{
    char *l = to8(link_path), *e = to8(existing);
    int ok = link(e, l) == 0;
    free(l);
    free(e);
    return ok;
}

void *LocalFree(void *mem) { free(mem); return NULL; }
/* On mains power, no battery (BatteryFlag 128), percentages unknown. */
int GetSystemPowerStatus(uint8_t *s) { s[0] = 1; s[1] = 128; s[2] = 255; s[3] = 0; ((int32_t *)s)[1] = ((int32_t *)s)[2] = -1; return 1; }

/* shell32 */

/* QUNS_BUSY (2) while the focused top-level window is full screen, by its state or by covering the
 * whole X screen; otherwise QUNS_ACCEPTS_NOTIFICATIONS (5). */
int SHQueryUserNotificationState(int *state)
{
    Display *d = X();
    HWND w = GetForegroundWindow();
    RECT rc = { 0 };
    if (d && w) GetWindowRect(toplevel(d, w), &rc);
    *state = d && w && (wm_state(d, w, "_NET_WM_STATE_FULLSCREEN", 0) || (rc.left <= 0 && rc.top <= 0
        && rc.right >= DisplayWidth(d, DefaultScreen(d)) && rc.bottom >= DisplayHeight(d, DefaultScreen(d)))) ? 2 : 5;
    return 0;
}
intptr_t SHAppBarMessage(uint32_t msg, void *data) { return msg != 4; }   /* ABM_GETSTATE: 0 */

/* powrprof: a plan whose display never turns off */

uint32_t PowerGetActiveScheme(intptr_t root, void **scheme) { *scheme = calloc(1, 16); return 0; }
uint32_t PowerReadACValueIndex(intptr_t root, void *scheme, void *sub, void *setting, uint32_t *value) { *value = 0; return 0; }
uint32_t PowerReadDCValueIndex(intptr_t root, void *scheme, void *sub, void *setting, uint32_t *value) { *value = 0; return 0; }

/* dwmapi */

int DwmSetWindowAttribute(HWND h, int attribute, const void *value, int size) { return 0; }
