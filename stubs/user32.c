/*
 * Stand-in for Windows' user32.dll and the two kernel32.dll calls the program makes (GetModuleHandle,
 * GetCurrentThreadId), so the window starts under Mono on Linux. It is built into libuser32.so and
 * libkernel32.so beside the exe. Every function gives the neutral answer of a desktop with no
 * windows of the apps: nothing found, nothing hooked, no focus, no messages.
 */
#include <stdint.h>
#include <string.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef void *HANDLE;
typedef struct { int32_t left, top, right, bottom; } RECT;

HANDLE SetWindowsHookEx(int id, void *proc, HANDLE module, uint32_t thread) { return 0; }
int UnhookWindowsHookEx(HANDLE hook) { return 0; }
HANDLE CallNextHookEx(HANDLE hook, int code, HANDLE message, HANDLE data) { return 0; }
HANDLE GetModuleHandle(const uint16_t *name) { return 0; }
uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
short GetAsyncKeyState(int key) { return 0; }
int GetGUIThreadInfo(uint32_t thread, void *info) { return 0; }
int PostThreadMessage(uint32_t thread, int msg, HANDLE w, HANDLE l) { return 0; }
/* 0 is WM_QUIT: a message loop here ends at once */
int GetMessage(void *msg, HANDLE hwnd, uint32_t min, uint32_t max) { return 0; }
int TranslateMessage(void *msg) { return 0; }
HANDLE DispatchMessage(void *msg) { return 0; }
int PrintWindow(HANDLE hwnd, HANDLE dc, uint32_t flags) { return 0; }
HANDLE WindowFromPoint(int64_t point) { return 0; }
int EnumWindows(void *proc, HANDLE lParam) { return 1; }
uint32_t GetWindowThreadProcessId(HANDLE hwnd, uint32_t *pid) { if (pid) *pid = 0; return 0; }
int IsWindow(HANDLE hwnd) { return 0; }
int IsWindowVisible(HANDLE hwnd) { return 0; }
int IsIconic(HANDLE hwnd) { return 0; }
int IsZoomed(HANDLE hwnd) { return 0; }
HANDLE GetWindow(HANDLE hwnd, uint32_t cmd) { return 0; }
HANDLE GetAncestor(HANDLE hwnd, uint32_t flags) { return 0; }
HANDLE SetParent(HANDLE child, HANDLE parent) { return 0; }
int GetClassName(HANDLE hwnd, uint16_t *name, int max) { if (name && max > 0) name[0] = 0; return 0; }
int GetWindowRect(HANDLE hwnd, RECT *rect) { if (rect) memset(rect, 0, sizeof *rect); return 0; }
int SetWindowPos(HANDLE hwnd, HANDLE after, int x, int y, int cx, int cy, uint32_t flags) { return 0; }
int ShowWindow(HANDLE hwnd, int cmd) { return 0; }
int SetForegroundWindow(HANDLE hwnd) { return 0; }
HANDLE GetForegroundWindow(void) { return 0; }
int RegisterHotKey(HANDLE hwnd, int id, uint32_t modifiers, uint32_t key) { return 0; }
int UnregisterHotKey(HANDLE hwnd, int id) { return 0; }
HANDLE SetFocus(HANDLE hwnd) { return 0; }
int ReleaseCapture(void) { return 0; }
int PostMessage(HANDLE hwnd, int msg, HANDLE w, HANDLE l) { return 0; }
HANDLE SendMessage(HANDLE hwnd, int msg, HANDLE w, HANDLE l) { return 0; }
HANDLE SendMessageTimeout(HANDLE hwnd, int msg, HANDLE w, HANDLE l, uint32_t flags, uint32_t timeout, HANDLE *result) {
    if (result) *result = 0;
    return 0;
}
HANDLE SetWinEventHook(uint32_t min, uint32_t max, HANDLE module, void *proc, uint32_t pid, uint32_t thread, uint32_t flags) { return 0; }
int UnhookWinEvent(HANDLE hook) { return 0; }
HANDLE SetThreadDpiHostingBehavior(HANDLE value) { return 0; }
HANDLE GetWindowLongPtrW(HANDLE hwnd, int index) { return 0; }
int GetWindowLongW(HANDLE hwnd, int index) { return 0; }
HANDLE SetWindowLongPtrW(HANDLE hwnd, int index, HANDLE value) { return 0; }
int SetWindowLongW(HANDLE hwnd, int index, int value) { return 0; }
