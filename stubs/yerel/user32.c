/*
 * STAND-IN for the Windows user32.dll on Linux (Mono loads it as libuser32.so). It holds only the
 * functions src/yerel.cs declares and acts on the X display: windows through Xlib, pointer and
 * keys through XTest, so input really reaches the Xvfb desktop and GetCursorInfo reads it back.
 * Cursor handles are the standard cursor ids; the reported shape is always the arrow.
 */
#include <stdint.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>

typedef struct { int cbSize, flags; void *hCursor; int x, y; } CURSORINFO;
typedef struct { int dx, dy, mouseData; uint32_t dwFlags, time; void *extra; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; void *extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

static Display *ekran;

static Display *baglan(void)
{
    if (!ekran) ekran = XOpenDisplay(NULL);
    return ekran;
}

/* The window's ancestor that is a child of the root: the one stacking and mapping act on. */
static Window ust(Display *d, Window w)
{
    Window kok, ata, *cocuklar;
    unsigned int n;
    while (XQueryTree(d, w, &kok, &ata, &cocuklar, &n)) {
        if (cocuklar) XFree(cocuklar);
        if (ata == kok || ata == 0) break;
        w = ata;
    }
    return w;
}

static Window ara(Display *d, Window w, const char *baslik)
{
    char *ad = NULL;
    Window kok, ata, *cocuklar, bulunan = 0;
    unsigned int n, i;
    if (XFetchName(d, w, &ad) && ad) {
        int esit = strcmp(ad, baslik) == 0;
        XFree(ad);
        if (esit) return w;
    }
    if (!XQueryTree(d, w, &kok, &ata, &cocuklar, &n)) return 0;
    for (i = 0; i < n && !bulunan; i++) bulunan = ara(d, cocuklar[i], baslik);
    if (cocuklar) XFree(cocuklar);
    return bulunan;
}

/* The class name is not looked at; the title is UTF-16 and compared as UTF-8. */
void *FindWindowW(const uint16_t *sinif, const uint16_t *baslik)
{
    char b[1024];
    size_t j = 0;
    Display *d = baglan();
    (void)sinif;
    if (!d || !baslik) return 0;
    for (; *baslik && j + 4 < sizeof b; baslik++) {
        unsigned c = *baslik;
        if (c < 0x80) b[j++] = (char)c;
        else if (c < 0x800) { b[j++] = (char)(0xC0 | c >> 6); b[j++] = (char)(0x80 | (c & 0x3F)); }
        else { b[j++] = (char)(0xE0 | c >> 12); b[j++] = (char)(0x80 | (c >> 6 & 0x3F)); b[j++] = (char)(0x80 | (c & 0x3F)); }
    }
    b[j] = 0;
    return (void *)ara(d, DefaultRootWindow(d), b);
}

int IsIconic(void *h)
{
    XWindowAttributes a;
    Display *d = baglan();
    if (!d || !XGetWindowAttributes(d, ust(d, (Window)h), &a)) return 0;
    return a.map_state == IsUnmapped;
}

int ShowWindow(void *h, int komut)
{
    Display *d = baglan();
    (void)komut;
    if (!d) return 0;
    XMapRaised(d, ust(d, (Window)h));
    XFlush(d);
    return 1;
}

int SetForegroundWindow(void *h)
{
    XWindowAttributes a;
    Display *d = baglan();
    if (!d || !h) return 0;
    XRaiseWindow(d, ust(d, (Window)h));
    if (XGetWindowAttributes(d, (Window)h, &a) && a.map_state == IsViewable)
        XSetInputFocus(d, (Window)h, RevertToParent, CurrentTime);
    XFlush(d);
    return 1;
}

void *LoadCursor(void *ornek, void *ad) { (void)ornek; return ad; }

int GetCursorInfo(CURSORINFO *c)
{
    Window kok, cocuk;
    int wx, wy;
    unsigned int durum;
    Display *d = baglan();
    if (!d || !XQueryPointer(d, DefaultRootWindow(d), &kok, &cocuk, &c->x, &c->y, &wx, &wy, &durum)) return 0;
    c->flags = 1;                   /* CURSOR_SHOWING */
    c->hCursor = (void *)32512;     /* IDC_ARROW */
    return 1;
}

int SetCursorPos(int x, int y)
{
    Display *d = baglan();
    if (!d) return 0;
    XTestFakeMotionEvent(d, -1, x, y, CurrentTime);
    XFlush(d);
    return 1;
}

/* Windows virtual-key codes that have no plain letter or digit keysym. */
static const struct { int vk; KeySym ks; } tuslar[] = {
    {0x08, XK_BackSpace}, {0x09, XK_Tab}, {0x0D, XK_Return}, {0x10, XK_Shift_L}, {0x11, XK_Control_L},
    {0x12, XK_Alt_L}, {0x13, XK_Pause}, {0x14, XK_Caps_Lock}, {0x1B, XK_Escape}, {0x20, XK_space},
    {0x21, XK_Prior}, {0x22, XK_Next}, {0x23, XK_End}, {0x24, XK_Home}, {0x25, XK_Left}, {0x26, XK_Up},
    {0x27, XK_Right}, {0x28, XK_Down}, {0x2C, XK_Print}, {0x2D, XK_Insert}, {0x2E, XK_Delete},
    {0x5B, XK_Super_L}, {0x5C, XK_Super_R}, {0x5D, XK_Menu}, {0x6A, XK_KP_Multiply}, {0x6B, XK_KP_Add},
    {0x6D, XK_KP_Subtract}, {0x6E, XK_KP_Decimal}, {0x6F, XK_KP_Divide}, {0x90, XK_Num_Lock},
    {0x91, XK_Scroll_Lock}, {0xA0, XK_Shift_L}, {0xA1, XK_Shift_R}, {0xA2, XK_Control_L},
    {0xA3, XK_Control_R}, {0xA4, XK_Alt_L}, {0xA5, XK_Alt_R}, {0xBA, XK_semicolon}, {0xBB, XK_equal},
    {0xBC, XK_comma}, {0xBD, XK_minus}, {0xBE, XK_period}, {0xBF, XK_slash}, {0xC0, XK_grave},
    {0xDB, XK_bracketleft}, {0xDC, XK_backslash}, {0xDD, XK_bracketright}, {0xDE, XK_apostrophe},
};

static KeySym tus_simgesi(int vk, int genis)
{
    size_t i;
    if (genis && vk == 0x0D) return XK_KP_Enter;
    if (genis && vk == 0x11) return XK_Control_R;
    if (genis && vk == 0x12) return XK_Alt_R;
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    for (i = 0; i < sizeof tuslar / sizeof tuslar[0]; i++)
        if (tuslar[i].vk == vk) return tuslar[i].ks;
    return NoSymbol;
}

/* A keycode with no keysym, borrowed for Unicode characters the keymap lacks. */
static KeyCode bos_tus(Display *d)
{
    static KeyCode bos;
    int en_az, en_cok, k, n, i;
    if (bos) return bos;
    XDisplayKeycodes(d, &en_az, &en_cok);
    for (k = en_cok; k >= en_az && !bos; k--) {
        KeySym *s = XGetKeyboardMapping(d, (KeyCode)k, 1, &n);
        int bosta = 1;
        for (i = 0; i < n; i++) if (s[i] != NoSymbol) bosta = 0;
        if (s) XFree(s);
        if (bosta) bos = (KeyCode)k;
    }
    return bos;
}

/* A character the keymap holds is typed with its own key, with Shift for the second level;
 * any other is put on the borrowed keycode first. */
static void harf(Display *d, unsigned c, int bas)
{
    KeySym ks = c < 0x100 ? (KeySym)c : (KeySym)(0x01000000 | c);
    KeyCode k = XKeysymToKeycode(d, ks), shift = XKeysymToKeycode(d, XK_Shift_L);
    int duzey = !k ? -1 : XkbKeycodeToKeysym(d, k, 0, 0) == ks ? 0 : XkbKeycodeToKeysym(d, k, 0, 1) == ks ? 1 : -1;
    if (duzey < 0) {
        if (!(k = bos_tus(d))) return;
        duzey = 0;
        if (bas) {
            KeySym iki[2] = { ks, ks };
            XChangeKeyboardMapping(d, k, 2, iki, 1);
            XSync(d, False);
        }
    }
    if (duzey && bas) XTestFakeKeyEvent(d, shift, True, CurrentTime);
    XTestFakeKeyEvent(d, k, bas, CurrentTime);
    if (duzey && !bas) XTestFakeKeyEvent(d, shift, False, CurrentTime);
}

static void fare(Display *d, const MOUSEINPUT *m)
{
    int i, adim;
    if (m->dwFlags & 0x0002) XTestFakeButtonEvent(d, 1, True, CurrentTime);
    if (m->dwFlags & 0x0004) XTestFakeButtonEvent(d, 1, False, CurrentTime);
    if (m->dwFlags & 0x0008) XTestFakeButtonEvent(d, 3, True, CurrentTime);
    if (m->dwFlags & 0x0010) XTestFakeButtonEvent(d, 3, False, CurrentTime);
    if (m->dwFlags & 0x0020) XTestFakeButtonEvent(d, 2, True, CurrentTime);
    if (m->dwFlags & 0x0040) XTestFakeButtonEvent(d, 2, False, CurrentTime);
    /* WHEEL and HWHEEL: one X click per 120 units, at least one; up is 4, right is 7. */
    if (m->dwFlags & 0x1800) {
        int dugme = m->dwFlags & 0x0800 ? (m->mouseData > 0 ? 4 : 5) : (m->mouseData > 0 ? 7 : 6);
        adim = (m->mouseData < 0 ? -m->mouseData : m->mouseData) / 120;
        for (i = 0; i < (adim ? adim : 1) && m->mouseData; i++) {
            XTestFakeButtonEvent(d, dugme, True, CurrentTime);
            XTestFakeButtonEvent(d, dugme, False, CurrentTime);
        }
    }
}

unsigned int SendInput(unsigned int adet, const INPUT *girdiler, int boyut)
{
    unsigned int i;
    Display *d = baglan();
    if (!d || boyut != (int)sizeof(INPUT)) return 0;
    for (i = 0; i < adet; i++) {
        const INPUT *g = &girdiler[i];
        if (g->type == 0) fare(d, &g->u.mi);
        else if (g->type == 1) {
            int bas = !(g->u.ki.dwFlags & 2);
            if (g->u.ki.dwFlags & 4) harf(d, g->u.ki.wScan, bas);
            else {
                KeySym ks = tus_simgesi(g->u.ki.wVk, g->u.ki.dwFlags & 1);
                KeyCode k = ks == NoSymbol ? 0 : XKeysymToKeycode(d, ks);
                if (k) XTestFakeKeyEvent(d, k, bas, CurrentTime);
            }
        }
    }
    XFlush(d);
    return adet;
}
