/*
 * STAND-IN for the Windows kernel32.dll on Linux (Mono loads it as libkernel32.so), holding only
 * SetThreadExecutionState. ES_DISPLAY_REQUIRED with ES_CONTINUOUS turns the X screen saver off
 * until a call without it turns it back on.
 */
#include <X11/Xlib.h>

static unsigned int durum = 0x80000000u;
static int kapali, bekleme, aralik, karart, olay;

unsigned int SetThreadExecutionState(unsigned int yeni)
{
    unsigned int eski = durum;
    Display *d = XOpenDisplay(NULL);
    if (!d) return 0;
    if (yeni & 0x80000000u) {
        durum = yeni;
        if ((yeni & 2) && !kapali) {
            XGetScreenSaver(d, &bekleme, &aralik, &karart, &olay);
            XSetScreenSaver(d, 0, aralik, karart, olay);
            kapali = 1;
        } else if (!(yeni & 2) && kapali) {
            XSetScreenSaver(d, bekleme, aralik, karart, olay);
            kapali = 0;
        }
    }
    XResetScreenSaver(d);
    XCloseDisplay(d);
    return eski;
}
