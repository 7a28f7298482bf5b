/*
 * Stand-in for the Windows DLLs that Mono lacks (kernel32, user32, winmm), for running
 * Torsalix under Mono on Linux/X11. Torsalix.exe.config maps the three DLL names here.
 * It is not a Windows emulation: it holds only the calls Torsalix makes.
 *  - SetDllDirectory, SetProcessDPIAware, ReleaseCapture succeed and do nothing.
 *  - SendMessage(window, WM_NCLBUTTONDOWN, HTCAPTION, 0) drags the window's top-level X window
 *    with the pointer until the left button is up; any other message returns 0.
 *  - WindowFromPoint gives the deepest X window at a screen point (under Mono a control's
 *    handle is its X window id).
 *  - waveOut*: the sound device. 16-bit stereo 44.1 kHz is accepted; every written block is
 *    marked done at once and its audio discarded.
 * Built by src/Torsalix.csproj with gcc on Linux: gcc -shared -fPIC -o libwin32stub.so win32stub.c -lX11
 */
#include <stdint.h>
#include <stddef.h>
#include <unistd.h>
#include <X11/Xlib.h>

#define WM_NCLBUTTONDOWN 0xA1
#define HTCAPTION 2
#define WHDR_DONE 1
#define WHDR_PREPARED 2
#define WAVERR_BADFORMAT 32

typedef struct { int x, y; } POINT;

#pragma pack(push, 2)
typedef struct {
    uint16_t tag, channels;
    uint32_t rate, bytes;
    uint16_t align, bits, size;
} WAVEFORMATEX;
#pragma pack(pop)

typedef struct {
    void *data;
    uint32_t length, recorded;
    uintptr_t user;
    uint32_t flags, loops;
    void *next;
    uintptr_t reserved;
} WAVEHDR;

static Display *display;

static Display *connection(void)
{
    if (!display) display = XOpenDisplay(NULL);
    return display;
}

int SetDllDirectory(const void *path) { (void)path; return 1; }
int SetProcessDPIAware(void) { return 1; }
int ReleaseCapture(void) { return 1; }

/* The ancestor of window that is a child of the root: the one a window manager would move. */
static Window top_level(Display *d, Window window)
{
    for (;;) {
        Window root, parent, *children = NULL;
        unsigned int count;
        if (!XQueryTree(d, window, &root, &parent, &children, &count)) return window;
        if (children) XFree(children);
        if (parent == root || parent == None) return window;
        window = parent;
    }
}

intptr_t SendMessage(intptr_t window, int message, intptr_t wparam, intptr_t lparam)
{
    (void)lparam;
    Display *d = connection();
    if (!d || message != WM_NCLBUTTONDOWN || wparam != HTCAPTION || !window) return 0;
    Window top = top_level(d, (Window)window), root, child;
    XWindowAttributes attributes;
    int x, y, last_x, last_y, inner_x, inner_y;
    unsigned int mask;
    if (!XQueryPointer(d, top, &root, &child, &last_x, &last_y, &inner_x, &inner_y, &mask)) return 0;
    while (mask & Button1Mask) {
        usleep(10000);
        if (!XQueryPointer(d, top, &root, &child, &x, &y, &inner_x, &inner_y, &mask)) break;
        if (x != last_x || y != last_y) {
            /* The window follows the pointer by the distance it moved since the last look. */
            if (!XGetWindowAttributes(d, top, &attributes)) break;
            XMoveWindow(d, top, attributes.x + x - last_x, attributes.y + y - last_y);
            XFlush(d);
            last_x = x;
            last_y = y;
        }
    }
    return 0;
}

intptr_t WindowFromPoint(POINT point)
{
    Display *d = connection();
    if (!d) return 0;
    Window window = DefaultRootWindow(d), child = None, found = 0;
    int x, y;
    /* From the root downwards, each step finds the mapped child under the point. */
    while (XTranslateCoordinates(d, DefaultRootWindow(d), window, point.x, point.y, &x, &y, &child) && child != None) {
        found = child;
        window = child;
    }
    return (intptr_t)found;
}

uint32_t waveOutOpen(void **handle, uint32_t device, const WAVEFORMATEX *format, void *callback, void *user, uint32_t flags)
{
    static int device_handle;
    (void)device; (void)callback; (void)user; (void)flags;
    if (format->tag != 1 || format->channels != 2 || format->rate != 44100 || format->bits != 16) return WAVERR_BADFORMAT;
    *handle = &device_handle;
    return 0;
}

uint32_t waveOutPrepareHeader(void *handle, WAVEHDR *header, uint32_t size) { (void)handle; (void)size; header->flags |= WHDR_PREPARED; return 0; }
uint32_t waveOutUnprepareHeader(void *handle, WAVEHDR *header, uint32_t size) { (void)handle; (void)size; header->flags &= ~WHDR_PREPARED; return 0; }
uint32_t waveOutWrite(void *handle, WAVEHDR *header, uint32_t size) { (void)handle; (void)size; header->flags |= WHDR_DONE; return 0; }
uint32_t waveOutReset(void *handle) { (void)handle; return 0; }
uint32_t waveOutPause(void *handle) { (void)handle; return 0; }
uint32_t waveOutRestart(void *handle) { (void)handle; return 0; }
uint32_t waveOutClose(void *handle) { (void)handle; return 0; }
