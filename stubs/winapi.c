/* Stand-in for the user32.dll and kernel32.dll functions that CompatibilityWindow imports, built as
   libuser32.so and libkernel32.so and placed beside Brasserie.exe. Window classes and window
   handles are kept in tables: a window is only made for a registered class, and each handle is
   destroyed once. Names are UTF-16, as the Unicode (W) functions receive them. */
#include <stdint.h>

typedef uint16_t wide;
typedef struct { uint32_t style; void *proc; int32_t class_extra, window_extra; void *instance, *icon, *cursor, *background; const wide *menu, *class_name; } WindowClass;

static wide classes[64][256];
static int class_count;
static intptr_t windows[256];
static intptr_t next_handle = 0x10000;

static int same(const wide *a, const wide *b) { while (*a && *a == *b) { a++; b++; } return *a == *b; }
static int find_class(const wide *name) { for (int i = 0; name && i < class_count; i++) if (same(classes[i], name)) return i; return -1; }

uint16_t RegisterClassW(const WindowClass *wc)
{
    if (wc == 0 || wc->class_name == 0 || wc->proc == 0 || find_class(wc->class_name) >= 0 || class_count == 64) return 0;
    int n = 0;
    for (; wc->class_name[n] && n < 255; n++) classes[class_count][n] = wc->class_name[n];
    classes[class_count][n] = 0;
    return (uint16_t)(0xC000 + class_count++);
}

intptr_t CreateWindowExW(uint32_t ex, const wide *class_name, const wide *title, uint32_t style, int x, int y, int w, int h, intptr_t parent, intptr_t menu, intptr_t instance, void *param)
{
    if (find_class(class_name) < 0) return 0;
    for (int i = 0; i < 256; i++) if (windows[i] == 0) return windows[i] = next_handle++;
    return 0;
}

int DestroyWindow(intptr_t handle)
{
    for (int i = 0; handle && i < 256; i++) if (windows[i] == handle) { windows[i] = 0; return 1; }
    return 0;
}

intptr_t DefWindowProcW(intptr_t handle, uint32_t message, intptr_t w, intptr_t l) { return 0; }

intptr_t GetModuleHandleW(const wide *name) { static char module; return name ? 0 : (intptr_t)&module; }
