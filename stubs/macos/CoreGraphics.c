/* Substitut de CoreGraphics.framework (macOS) per a Linux: permisos de gravació de pantalla,
 * mida de la pantalla principal (la del display X) i esdeveniments de ratolí i teclat.
 * Els esdeveniments no s'injecten: CGEventPost escriu una línia per esdeveniment a stderr. */
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>

typedef struct { double x, y; } CGPoint;

typedef struct {
    const char *kind;      /* "mouse", "key" o "scroll" */
    uint32_t type, button;
    CGPoint pos;
    uint16_t keycode;
    int down, wheel;
    int64_t clickState;
    char text[32];
} Event;

static int screenGranted = 0;

static int permissionsGranted(void)
{
    const char *p = getenv("MACOS_STANDIN_PERMISSIONS");
    return p != NULL && strcmp(p, "granted") == 0;
}

bool CGPreflightScreenCaptureAccess(void) { return screenGranted || permissionsGranted(); }

/* L'usuari accepta el diàleg del sistema: concedit per a la resta del procés */
bool CGRequestScreenCaptureAccess(void) { screenGranted = 1; return true; }

uint32_t CGMainDisplayID(void) { return 1; }

static size_t displaySize(int wide)
{
    Display *dpy = XOpenDisplay(NULL);
    if (dpy == NULL) return 0;
    size_t size = wide ? DisplayWidth(dpy, DefaultScreen(dpy)) : DisplayHeight(dpy, DefaultScreen(dpy));
    XCloseDisplay(dpy);
    return size;
}

size_t CGDisplayPixelsWide(uint32_t display) { (void)display; return displaySize(1); }
size_t CGDisplayPixelsHigh(uint32_t display) { (void)display; return displaySize(0); }

static Event *newEvent(const char *kind)
{
    Event *e = calloc(1, sizeof(Event));
    e->kind = kind;
    e->clickState = 1;
    return e;
}

void *CGEventCreateMouseEvent(void *source, uint32_t type, CGPoint pos, uint32_t button)
{
    (void)source;
    Event *e = newEvent("mouse");
    e->type = type; e->pos = pos; e->button = button;
    return e;
}

void *CGEventCreateKeyboardEvent(void *source, uint16_t keycode, _Bool down)
{
    (void)source;
    Event *e = newEvent("key");
    e->keycode = keycode; e->down = down;
    return e;
}

void *CGEventCreateScrollWheelEvent2(void *source, uint32_t units, uint32_t count, int32_t w1, int32_t w2, int32_t w3)
{
    (void)source; (void)units; (void)count; (void)w2; (void)w3;
    Event *e = newEvent("scroll");
    e->wheel = w1;
    return e;
}

/* UTF-16 → UTF-8 (només el pla bàsic) */
void CGEventKeyboardSetUnicodeString(void *event, size_t length, const uint16_t *chars)
{
    Event *e = event;
    size_t o = 0;
    for (size_t i = 0; i < length && o + 4 < sizeof e->text; i++) {
        uint16_t c = chars[i];
        if (c < 0x80) e->text[o++] = (char)c;
        else if (c < 0x800) { e->text[o++] = (char)(0xC0 | (c >> 6)); e->text[o++] = (char)(0x80 | (c & 0x3F)); }
        else { e->text[o++] = (char)(0xE0 | (c >> 12)); e->text[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); e->text[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    e->text[o] = 0;
}

void CGEventSetIntegerValueField(void *event, uint32_t field, int64_t value)
{
    if (field == 1) ((Event *)event)->clickState = value;   /* kCGMouseEventClickState */
}

void CGEventPost(uint32_t tap, void *event)
{
    Event *e = event;
    (void)tap;
    if (strcmp(e->kind, "mouse") == 0)
        fprintf(stderr, "CGEventPost mouse type=%u x=%.1f y=%.1f button=%u clicks=%lld\n",
                e->type, e->pos.x, e->pos.y, e->button, (long long)e->clickState);
    else if (strcmp(e->kind, "key") == 0)
        fprintf(stderr, "CGEventPost key keycode=%u down=%d text=\"%s\"\n", e->keycode, e->down, e->text);
    else
        fprintf(stderr, "CGEventPost scroll delta=%d\n", e->wheel);
}
