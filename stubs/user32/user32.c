/* 替身: stands in for Windows' user32.dll, which does not exist under mono.
 * Built by gcc into libuser32.so beside SelreTo.exe on non-Windows builds.
 * It answers the user32 functions that SelreTo imports: there are no windows
 * here, so a window search finds none (0) and a window call succeeds. */
#include <stdint.h>

void *GetForegroundWindow(void) { return 0; }
void *FindWindow(const void *className, const void *windowName) { return 0; }
void *FindWindowW(const void *className, const void *windowName) { return 0; }
void *FindWindowA(const char *className, const char *windowName) { return 0; }
int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, unsigned int flags) { return 1; }
int ShowWindow(void *hwnd, int cmd) { return 1; }
int SetForegroundWindow(void *hwnd) { return 1; }
