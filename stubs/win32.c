/* Stands in for Windows' user32.dll and dwmapi.dll under Mono on Linux (hosts.md §5.5).
 *
 * stubs/start compiles this one file twice, into run/app/user32.dll and run/app/dwmapi.dll:
 * Mono loads a P/Invoke library from a file of exactly that name beside the .exe. Each copy
 * exports every entry point that src/SingleInstance.cs and src/Native.cs declare. */
#include <stdint.h>

typedef int32_t BOOL;
typedef uint16_t WCHAR;

/* The number a name stands for must be the same in every process without any shared state,
 * so it is a hash of the name. Windows compares the names without regard to case and hands
 * out numbers in 0xC000..0xFFFF. SingleInstance declares CharSet.Unicode, so the text is
 * UTF-16; Mono may bind the plain name or the W one. */
uint32_t RegisterWindowMessageW(const WCHAR *text)
{
    uint32_t hash = 2166136261u;
    if (!text) return 0;
    for (; *text; text++)
    {
        uint32_t c = *text >= 'A' && *text <= 'Z' ? *text + ('a' - 'A') : *text;
        hash = (hash ^ c) * 16777619u;
    }
    return 0xC000 + hash % 0x4000;
}
uint32_t RegisterWindowMessage(const WCHAR *text) { return RegisterWindowMessageW(text); }

/* No message queue is shared between processes here: the broadcast is accepted and no window
 * receives it, so a second launcher waits its two seconds and reports the first as stuck. */
BOOL PostMessageW(void *window, uint32_t message, uintptr_t w, intptr_t l) { return 1; }
BOOL PostMessage(void *window, uint32_t message, uintptr_t w, intptr_t l) { return 1; }

/* Dragging: Native.Drag presses the caption with WM_NCLBUTTONDOWN/HTCAPTION, and Windows then
 * moves the window with the mouse until the button is let go. Under Mono a window handle is an
 * X window, so the same happens here: its top-level window follows the pointer while button 1 is
 * down. ReleaseCapture has nothing to give up, as only the pointer is polled. libX11 is opened at
 * run time (Mono has loaded it already), so no X headers are needed to build this file. */
#include <dlfcn.h>
#include <unistd.h>
#define WM_NCLBUTTONDOWN 0xA1
#define HTCAPTION 2
#define BUTTON1_MASK (1 << 8)
typedef unsigned long XID;
static int quiet(void *display, void *error) { return 0; }
BOOL ReleaseCapture(void) { return 0; }
intptr_t SendMessageW(void *window, uint32_t message, uintptr_t w, intptr_t l)
{
    void *x11 = message == WM_NCLBUTTONDOWN && w == HTCAPTION ? dlopen("libX11.so.6", RTLD_LAZY) : NULL;
    if (!x11) return 0;
    void *(*open)(const char *) = dlsym(x11, "XOpenDisplay");
    int (*close)(void *) = dlsym(x11, "XCloseDisplay");
    int (*tree)(void *, XID, XID *, XID *, XID **, unsigned *) = dlsym(x11, "XQueryTree");
    int (*geometry)(void *, XID, XID *, int *, int *, unsigned *, unsigned *, unsigned *, unsigned *) = dlsym(x11, "XGetGeometry");
    int (*pointer)(void *, XID, XID *, XID *, int *, int *, int *, int *, unsigned *) = dlsym(x11, "XQueryPointer");
    int (*move)(void *, XID, int, int) = dlsym(x11, "XMoveWindow");
    int (*flush)(void *) = dlsym(x11, "XFlush");
    int (*release)(void *) = dlsym(x11, "XFree");
    void *(*handler)(void *) = dlsym(x11, "XSetErrorHandler");
    void *display = open && close && tree && geometry && pointer && move && flush && release && handler ? open(NULL) : NULL;
    if (!display) return 0;
    /* Xlib's own handler ends the process on a bad window; Mono's handler comes back at the end. */
    void *previous = handler((void *)quiet);
    /* The window to move is the ancestor whose parent is the root. */
    XID top = (XID)window, root, parent, child, *children;
    unsigned count, width, height, border, depth, mask;
    int found;
    while ((found = tree(display, top, &root, &parent, &children, &count)))
    {
        if (children) release(children);
        if (parent == root) break;
        top = parent;
    }
    int x, y, startX, startY, pointerX, pointerY, windowX, windowY;
    if (found && geometry(display, top, &root, &x, &y, &width, &height, &border, &depth) &&
        pointer(display, root, &root, &child, &startX, &startY, &windowX, &windowY, &mask))
    {
        while (pointer(display, root, &root, &child, &pointerX, &pointerY, &windowX, &windowY, &mask) && (mask & BUTTON1_MASK))
        {
            move(display, top, x + pointerX - startX, y + pointerY - startY);
            flush(display);
            usleep(10000);
        }
    }
    close(display);
    handler(previous);
    return 0;
}

/* Animations read as on, as on a default Windows desktop; other queries fail. */
#define SPI_GETCLIENTAREAANIMATION 0x1042
BOOL SystemParametersInfoW(uint32_t action, uint32_t parameter, void *value, uint32_t update)
{
    if (action != SPI_GETCLIENTAREAANIMATION || !value) return 0;
    *(BOOL *)value = 1;
    return 1;
}

/* No compositor takes rounded corners or border colours: answered as a Windows that does not
 * know the attribute, with E_INVALIDARG. */
int32_t DwmSetWindowAttribute(void *window, uint32_t attribute, const void *value, uint32_t size) { return (int32_t)0x80070057; }
