/*
 * STAND-IN for the two user32.dll calls MainForm makes; user32 is Windows-only. Built beside the exe
 * as libuser32.so, the name Mono looks for when a DllImport names "user32.dll".
 * GetLastInputInfo: the X server's last input (XScreenSaver extension), on the clock of Mono's
 * Environment.TickCount (CLOCK_MONOTONIC, in milliseconds), so MainForm's idle arithmetic holds.
 * FlashWindowEx: no taskbar to flash here; it does nothing.
 */
#include <stdint.h>
#include <time.h>
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>

typedef struct { uint32_t cbSize; uint32_t dwTime; } LASTINPUTINFO;

int GetLastInputInfo(LASTINPUTINFO *info)
{
    static Display *display;
    int event_base, error_base;
    XScreenSaverInfo *saver;
    struct timespec now;

    if (!display && !(display = XOpenDisplay(NULL)))
        return 0;
    if (!XScreenSaverQueryExtension(display, &event_base, &error_base) || !(saver = XScreenSaverAllocInfo()))
        return 0;
    XScreenSaverQueryInfo(display, DefaultRootWindow(display), saver);
    clock_gettime(CLOCK_MONOTONIC, &now);
    info->dwTime = (uint32_t)(now.tv_sec * 1000ULL + now.tv_nsec / 1000000) - (uint32_t)saver->idle;
    XFree(saver);
    return 1;
}

int FlashWindowEx(void *info)
{
    (void)info;
    return 0;
}
