/*
 * Stand-in for Windows' user32.dll and the two kernel32.dll calls the program makes (GetModuleHandle,
 * GetCurrentThreadId), so the window starts under Mono on Linux. It is built into libuser32.so and
 * libkernel32.so beside the exe. It keeps a small table of windows: each running process of the app
 * stand-in (stubs/app.c, told by the marker in its executable) has one main window, as the apps do,
 * with the handle 0x40000000 plus its process id, class Chrome_WidgetWin_1, no owner and a normal
 * frame and size. What the program sets on such a window (styles, parent, shown, minimised or
 * maximised, place and size) is kept and read back; a rectangle reads back in the coordinates it
 * was set in, since the program's own windows are not in the table. WM_CLOSE closes the window and
 * ends its process. Foreground and focus are kept for any handle. Everything else gives the
 * neutral answer: nothing hooked, no messages, nothing painted, nothing under the mouse.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/stat.h>
#include <sys/syscall.h>

typedef void *HANDLE;
typedef struct { int32_t left, top, right, bottom; } RECT;

#define BASE 0x40000000L
#define DESKTOP ((HANDLE)BASE)
#define WS_VISIBLE 0x10000000L
#define WS_OVERLAPPEDWINDOW 0x00CF0000L
#define WS_EX_APPWINDOW 0x40000L

typedef struct {
    int pid, iconic, zoomed, closed;
    unsigned long long start;
    long style, exstyle;
    HANDLE parent;
    RECT rect;
} Window;

static Window windows[512];
static int made;
static HANDLE foreground, focus;

/* The start time of a live process (0 when it has ended or is a zombie), which tells a reused id. */
static unsigned long long started(int pid) {
    char path[64], line[1024];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(line, 1, sizeof line - 1, f);
    fclose(f);
    line[n] = 0;
    char *p = strrchr(line, ')'), state;
    unsigned long long start = 0;
    if (!p || sscanf(p + 2, "%c %*d %*d %*d %*d %*d %*u %*u %*u %*u %*u %*u %*u %*d %*d %*d %*d %*d %*d %llu", &state, &start) != 2) return 0;
    return state == 'Z' ? 0 : start;
}

/* Whether the process runs the app stand-in: its executable holds the marker. Answers are kept per file. */
static int is_app(int pid) {
    static struct { dev_t dev; ino_t ino; int app; } seen[128];
    static int count;
    char path[64];
    struct stat st;
    snprintf(path, sizeof path, "/proc/%d/exe", pid);
    if (stat(path, &st) != 0) return 0;
    for (int i = 0; i < count; i++)
        if (seen[i].dev == st.st_dev && seen[i].ino == st.st_ino) return seen[i].app;
    int app = 0;
    FILE *f = fopen(path, "rb");
    if (f) {
        const char marker[] = "FreeDesktop app stand-in";
        char *data = malloc(st.st_size + 1);
        size_t n = data ? fread(data, 1, st.st_size, f) : 0;
        app = data && memmem(data, n, marker, sizeof marker) != NULL;
        free(data);
        fclose(f);
    }
    if (count < 128) { seen[count].dev = st.st_dev; seen[count].ino = st.st_ino; seen[count++].app = app; }
    return app;
}

/* The window of an app stand-in process, made when first seen. */
static Window *track(int pid) {
    unsigned long long start = started(pid);
    Window *slot = NULL;
    for (int i = 0; i < 512; i++) {
        Window *w = &windows[i];
        if (w->pid == pid) { if (w->start == start) return w; slot = w; break; }
        if (!slot && (!w->pid || started(w->pid) != w->start)) slot = w;
    }
    if (!slot || !start) return NULL;
    memset(slot, 0, sizeof *slot);
    slot->pid = pid;
    slot->start = start;
    slot->style = WS_OVERLAPPEDWINDOW | WS_VISIBLE;
    slot->exstyle = WS_EX_APPWINDOW;
    slot->parent = DESKTOP;
    int shift = 40 * (made++ % 8);
    slot->rect = (RECT){ 60 + shift, 40 + shift, 1060 + shift, 740 + shift };
    return slot;
}

/* The open window behind a handle, or NULL. */
static Window *find(HANDLE hwnd) {
    intptr_t h = (intptr_t)hwnd;
    if (h <= BASE || h > BASE + 0x400000) return NULL;
    for (int i = 0; i < 512; i++) {
        Window *w = &windows[i];
        if (w->pid == h - BASE) return !w->closed && started(w->pid) == w->start ? w : NULL;
    }
    return NULL;
}

static HANDLE handle(Window *w) { return (HANDLE)(BASE + w->pid); }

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
/* Top-level windows only, as on Windows. */
int EnumWindows(int (*proc)(HANDLE, HANDLE), HANDLE lParam) {
    DIR *dir = opendir("/proc");
    struct dirent *e;
    int pids[4096], n = 0;
    while (dir && (e = readdir(dir)) && n < 4096)
        if (atoi(e->d_name) > 0 && is_app(atoi(e->d_name))) pids[n++] = atoi(e->d_name);
    if (dir) closedir(dir);
    for (int i = 0; i < n; i++) {
        Window *w = track(pids[i]);
        if (w && !w->closed && w->parent == DESKTOP && !proc(handle(w), lParam)) break;
    }
    return 1;
}
uint32_t GetWindowThreadProcessId(HANDLE hwnd, uint32_t *pid) {
    Window *w = find(hwnd);
    if (pid) *pid = w ? w->pid : 0;
    return w ? w->pid : 0;
}
int IsWindow(HANDLE hwnd) { return find(hwnd) != NULL; }
int IsWindowVisible(HANDLE hwnd) { Window *w = find(hwnd); return w && (w->style & WS_VISIBLE); }
int IsIconic(HANDLE hwnd) { Window *w = find(hwnd); return w && w->iconic; }
int IsZoomed(HANDLE hwnd) { Window *w = find(hwnd); return w && w->zoomed; }
HANDLE GetWindow(HANDLE hwnd, uint32_t cmd) { return 0; }
/* 1 is GA_PARENT. */
HANDLE GetAncestor(HANDLE hwnd, uint32_t flags) { Window *w = find(hwnd); return w && flags == 1 ? w->parent : 0; }
HANDLE SetParent(HANDLE child, HANDLE parent) {
    Window *w = find(child);
    if (!w) return 0;
    HANDLE before = w->parent;
    w->parent = parent ? parent : DESKTOP;
    return before;
}
int GetClassName(HANDLE hwnd, uint16_t *name, int max) {
    const char *text = find(hwnd) ? "Chrome_WidgetWin_1" : "";
    int n = 0;
    for (; name && text[n] && n < max - 1; n++) name[n] = (uint16_t)text[n];
    if (name && max > 0) name[n] = 0;
    return n;
}
int GetWindowRect(HANDLE hwnd, RECT *rect) {
    Window *w = find(hwnd);
    if (rect) *rect = w ? w->rect : (RECT){ 0, 0, 0, 0 };
    return w != NULL;
}
/* 1 is SWP_NOSIZE, 2 SWP_NOMOVE. */
int SetWindowPos(HANDLE hwnd, HANDLE after, int x, int y, int cx, int cy, uint32_t flags) {
    Window *w = find(hwnd);
    if (!w) return 0;
    int width = w->rect.right - w->rect.left, height = w->rect.bottom - w->rect.top;
    if (!(flags & 2)) w->rect = (RECT){ x, y, x + width, y + height };
    if (!(flags & 1)) { w->rect.right = w->rect.left + cx; w->rect.bottom = w->rect.top + cy; }
    return 1;
}
/* 0 hides; 2, 6, 7 and 11 minimise; 3 maximises; 1 and 9 restore; any other shows. */
int ShowWindow(HANDLE hwnd, int cmd) {
    Window *w = find(hwnd);
    if (!w) return 0;
    int was = (w->style & WS_VISIBLE) != 0;
    if (cmd == 0) { w->style &= ~WS_VISIBLE; return was; }
    if (cmd != 6 && cmd != 11) w->style |= WS_VISIBLE;
    if (cmd == 2 || cmd == 6 || cmd == 7 || cmd == 11) { w->iconic = 1; w->zoomed = 0; }
    else if (cmd == 3) { w->zoomed = 1; w->iconic = 0; }
    else if (cmd == 1 || cmd == 9) w->iconic = w->zoomed = 0;
    return was;
}
int SetForegroundWindow(HANDLE hwnd) { foreground = hwnd; return 1; }
HANDLE GetForegroundWindow(void) { return foreground; }
int RegisterHotKey(HANDLE hwnd, int id, uint32_t modifiers, uint32_t key) { return 0; }
int UnregisterHotKey(HANDLE hwnd, int id) { return 0; }
HANDLE SetFocus(HANDLE hwnd) { HANDLE before = focus; focus = hwnd; return before; }
int ReleaseCapture(void) { return 0; }
/* 0x10 is WM_CLOSE: the window closes, and the app stand-in, whose only window it is, ends. */
int PostMessage(HANDLE hwnd, int msg, HANDLE wParam, HANDLE lParam) {
    Window *w = find(hwnd);
    if (!w) return 0;
    if (msg == 0x10) { w->closed = 1; kill(w->pid, SIGTERM); }
    return 1;
}
HANDLE SendMessage(HANDLE hwnd, int msg, HANDLE w, HANDLE l) { return 0; }
HANDLE SendMessageTimeout(HANDLE hwnd, int msg, HANDLE w, HANDLE l, uint32_t flags, uint32_t timeout, HANDLE *result) {
    if (result) *result = 0;
    return 0;
}
HANDLE SetWinEventHook(uint32_t min, uint32_t max, HANDLE module, void *proc, uint32_t pid, uint32_t thread, uint32_t flags) { return 0; }
int UnhookWinEvent(HANDLE hook) { return 0; }
HANDLE SetThreadDpiHostingBehavior(HANDLE value) { return 0; }
/* -16 is GWL_STYLE, -20 GWL_EXSTYLE. */
static long *field(HANDLE hwnd, int index) {
    Window *w = find(hwnd);
    return !w ? NULL : index == -16 ? &w->style : index == -20 ? &w->exstyle : NULL;
}
HANDLE GetWindowLongPtrW(HANDLE hwnd, int index) { long *f = field(hwnd, index); return f ? (HANDLE)*f : 0; }
int GetWindowLongW(HANDLE hwnd, int index) { long *f = field(hwnd, index); return f ? (int)*f : 0; }
HANDLE SetWindowLongPtrW(HANDLE hwnd, int index, HANDLE value) {
    long *f = field(hwnd, index), before = f ? *f : 0;
    if (f) *f = (long)(uint32_t)(intptr_t)value;
    return (HANDLE)before;
}
int SetWindowLongW(HANDLE hwnd, int index, int value) { return (int)(intptr_t)SetWindowLongPtrW(hwnd, index, (HANDLE)(intptr_t)value); }
