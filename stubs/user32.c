/* Stand-in for Windows' user32 under Mono: FlashWindowEx, the window manager's flash of a window.
   It flashes nothing: it tells on standard error which window would flash and how often. */
#include <stdio.h>

typedef struct {
    unsigned int cbSize;
    void *hwnd;
    unsigned int dwFlags;
    unsigned int uCount;
    unsigned int dwTimeout;
} FLASHWINFO;

int FlashWindowEx(FLASHWINFO *info)
{
    fprintf(stderr, "FlashWindowEx: window %p, count %u\n", info->hwnd, info->uCount);
    return 1;
}
