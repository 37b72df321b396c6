/*
 * Stand-in for the Windows API (user32, gdi32, kernel32, advapi32) under Mono on Linux.
 * Windows is the one host that is not here. This file is built into libuser32.so,
 * libgdi32.so, libkernel32.so and libadvapi32.so, which Mono loads from the program's folder
 * in place of those DLLs. Each function does the least that lets the program run, and does it
 * consistently: no cursor, no windows, one desktop named "Default", nothing elevated, and every
 * injected input accepted. It exports every function that src/Native.cs and src/TextBox.cs
 * declare.
 */
#include <stdint.h>
#include <errno.h>
#include <string.h>

typedef int32_t BOOL;
typedef intptr_t HANDLE;

/* A non-null handle for the objects this stand-in hands out. */
#define FAKE_HANDLE ((HANDLE)0x5eed)

/* Native.cs reads errno as the last Win32 error; none of these fail, and none leaves 5
   ("access denied") behind. */
static void ok(void) { errno = 0; }

/* user32: windows, messages and the clipboard listener */
intptr_t SendMessageW(HANDLE hwnd, int32_t msg, intptr_t wparam, const uint16_t *lparam) { return 0; }
intptr_t SendMessage(HANDLE hwnd, int32_t msg, intptr_t wparam, const uint16_t *lparam) { return 0; }
BOOL AddClipboardFormatListener(HANDLE hwnd) { return 1; }
BOOL RemoveClipboardFormatListener(HANDLE hwnd) { return 1; }
BOOL SetWindowPos(HANDLE hwnd, HANDLE after, int32_t x, int32_t y, int32_t cx, int32_t cy, uint32_t flags) { return 1; }
BOOL PrintWindow(HANDLE hwnd, HANDLE hdc, uint32_t flags) { return 0; }

typedef struct { int32_t x, y; } POINT;
HANDLE WindowFromPoint(POINT p) { return 0; }
HANDLE GetForegroundWindow(void) { return 0; }
HANDLE GetAncestor(HANDLE hwnd, uint32_t flags) { return hwnd; }
uint32_t GetWindowThreadProcessId(HANDLE hwnd, uint32_t *pid) { if (pid) *pid = 0; return 0; }
int32_t GetWindowTextW(HANDLE hwnd, uint16_t *text, int32_t max) { if (text && max > 0) text[0] = 0; return 0; }
int32_t GetWindowText(HANDLE hwnd, uint16_t *text, int32_t max) { return GetWindowTextW(hwnd, text, max); }

/* user32: the cursor. There is none to report; each standard cursor id has its own handle. */
BOOL GetCursorInfo(void *info) { return 0; }
BOOL GetIconInfo(HANDLE icon, void *info) { return 0; }
HANDLE LoadCursorW(HANDLE instance, intptr_t name) { return (HANDLE)0x10000 + name; }
HANDLE LoadCursor(HANDLE instance, intptr_t name) { return LoadCursorW(instance, name); }
BOOL DrawIconEx(HANDLE hdc, int32_t x, int32_t y, HANDLE icon, int32_t w, int32_t h, int32_t step, HANDLE brush, int32_t flags) { return 1; }
BOOL SetCursorPos(int32_t x, int32_t y) { return 1; }

/* user32: input. Every input is accepted; nobody sits at this machine, so the last input
   time never changes. */
uint32_t SendInput(uint32_t count, void *inputs, int32_t size) { ok(); return count; }
typedef struct { uint32_t cbSize, dwTime; } LASTINPUTINFO;
BOOL GetLastInputInfo(LASTINPUTINFO *info) { info->dwTime = 0; return 1; }

/* user32: desktops. One input desktop, named "Default". */
HANDLE OpenInputDesktop(uint32_t flags, BOOL inherit, uint32_t access) { ok(); return FAKE_HANDLE; }
BOOL SetThreadDesktop(HANDLE desktop) { ok(); return 1; }
BOOL CloseDesktop(HANDLE desktop) { return 1; }
BOOL GetUserObjectInformationW(HANDLE obj, int32_t index, uint16_t *info, int32_t length, int32_t *needed)
{
    static const char name[] = "Default";
    int32_t n = (int32_t)sizeof name;            /* characters, with the terminating zero */
    if (needed) *needed = n * 2;
    ok();
    if (!info || length < n * 2) return 0;
    for (int32_t i = 0; i < n; i++) info[i] = (uint16_t)name[i];
    return 1;
}
BOOL GetUserObjectInformation(HANDLE obj, int32_t index, uint16_t *info, int32_t length, int32_t *needed)
{
    return GetUserObjectInformationW(obj, index, info, length, needed);
}

/* gdi32 */
BOOL DeleteObject(HANDLE o) { return 1; }

/* kernel32 */
BOOL CloseHandle(HANDLE h) { return 1; }
HANDLE GetCurrentProcess(void) { return (HANDLE)-1; }
HANDLE OpenProcess(uint32_t access, BOOL inherit, uint32_t pid) { ok(); return FAKE_HANDLE; }

/* advapi32: every process runs unelevated. */
BOOL OpenProcessToken(HANDLE process, uint32_t access, HANDLE *token) { ok(); *token = FAKE_HANDLE; return 1; }
BOOL GetTokenInformation(HANDLE token, int32_t cls, int32_t *value, int32_t size, int32_t *returned)
{
    *value = 0;
    if (returned) *returned = 4;
    return 1;
}
