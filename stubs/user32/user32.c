/* 替身: stands in for Windows' user32.dll, which does not exist under mono.
 * Built by gcc into libuser32.so beside SelreTo.exe on non-Windows builds.
 * It answers the user32 functions that SelreTo imports.
 * GetForegroundWindow: the topmost viewable top-level window of the X display,
 * given as the handle mono uses for it (its client window, the first child);
 * 0 when there is no display or no such window. Mono's MessageBox needs an
 * owner that is one of its own windows, so a message box owned by the
 * "foreground window" opens over the program's window as on Windows.
 * FindWindow finds nothing (0); the window calls succeed. */
#include <X11/Xlib.h>
#include <stdint.h>

/* 窗口可能在查询时被关闭：这段时间里忽略X错误，不让Xlib结束进程 */
static int IgnoreXError(Display *display, XErrorEvent *error) { return 0; }

void *GetForegroundWindow(void)
{
    Display *display = XOpenDisplay(NULL);
    if (!display)
        return 0;
    int (*previous)(Display *, XErrorEvent *) = XSetErrorHandler(IgnoreXError);
    Window root, parent, *children = NULL, *inner = NULL;
    unsigned int count = 0, innerCount = 0;
    uintptr_t found = 0;
    if (XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count))
    {
        /* 按堆叠顺序从上往下找可见的顶层窗口 */
        for (int i = (int)count - 1; i >= 0 && !found; i--)
        {
            XWindowAttributes attrs;
            if (!XGetWindowAttributes(display, children[i], &attrs) || attrs.map_state != IsViewable)
                continue;
            if (XQueryTree(display, children[i], &root, &parent, &inner, &innerCount) && innerCount > 0)
                found = inner[0];
            if (inner)
                XFree(inner);
            inner = NULL;
        }
        if (children)
            XFree(children);
    }
    XSync(display, False);
    XSetErrorHandler(previous);
    XCloseDisplay(display);
    return (void *)found;
}

void *FindWindow(const void *className, const void *windowName) { return 0; }
void *FindWindowW(const void *className, const void *windowName) { return 0; }
void *FindWindowA(const char *className, const char *windowName) { return 0; }
int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, unsigned int flags) { return 1; }
int ShowWindow(void *hwnd, int cmd) { return 1; }
int SetForegroundWindow(void *hwnd) { return 1; }
