/*
 * Stand-in for the four desktop apps (Claude, ChatGPT, Antigravity, OpenCode), which do not run
 * here. stubs/lay.sh puts it where the program looks for each app, under that app's executable
 * name. It notes its arguments and the profile folders it was given (CODEX_HOME, XDG_*_HOME) in
 * stand-in.log inside its data folder, the --user-data-dir it was started with or, without one,
 * ~/.config/<its name>, and then runs until it is ended, holding 24 MB as an app holds memory.
 * The user32 stand-in (stubs/user32.c) gives it its one window; WM_CLOSE to that window ends it.
 */
#include <libgen.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

/* The user32 stand-in tells the processes of this program by this text in their executable. */
__attribute__((used)) static const char marker[] = "FreeDesktop app stand-in";

static void make_dirs(const char *path) {
    char buf[4096];
    snprintf(buf, sizeof buf, "%s", path);
    for (char *p = buf + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(buf, 0755); *p = '/'; }
    mkdir(buf, 0755);
}

int main(int argc, char **argv) {
    const char *prefix = "--user-data-dir=";
    char dir[4096] = "";
    for (int i = 1; i < argc; i++)
        if (strncmp(argv[i], prefix, strlen(prefix)) == 0)
            snprintf(dir, sizeof dir, "%s", argv[i] + strlen(prefix));
    if (!dir[0]) {
        char self[4096];
        snprintf(self, sizeof self, "%s", argv[0]);
        char *name = basename(self), *dot = strrchr(name, '.');
        if (dot) *dot = 0;
        const char *config = getenv("XDG_CONFIG_HOME");
        if (config && *config) snprintf(dir, sizeof dir, "%s/%s", config, name);
        else snprintf(dir, sizeof dir, "%s/.config/%s", getenv("HOME") ? getenv("HOME") : "/tmp", name);
    }
    make_dirs(dir);
    char log[4200];
    snprintf(log, sizeof log, "%s/stand-in.log", dir);
    FILE *f = fopen(log, "a");
    if (f) {
        fprintf(f, "started %ld pid %d:", (long)time(NULL), (int)getpid());
        for (int i = 1; i < argc; i++) fprintf(f, " [%s]", argv[i]);
        fputc('\n', f);
        const char *vars[] = { "CODEX_HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_STATE_HOME", "XDG_CACHE_HOME" };
        for (size_t i = 0; i < sizeof vars / sizeof *vars; i++)
            if (getenv(vars[i])) fprintf(f, "%s=%s\n", vars[i], getenv(vars[i]));
        fclose(f);
    }
    size_t size = 24 << 20;
    char *held = malloc(size);
    if (held) memset(held, 1, size);
    for (;;) pause();
}
