/*
 * Stand-in for the Windows DLLs that ValneRix calls (kernel32, sas, wtsapi32, advapi32, user32),
 * for a run on Linux. build.sh makes one shared library and puts it in lib/ under each DLL's name,
 * found through LD_LIBRARY_PATH. Only the functions the code calls:
 *  - GlobalMemoryStatusEx: the kernel's figures (/proc/meminfo).
 *  - SendSAS: records the request on standard error (there is no secure attention sequence).
 *  - the session and process calls: one console session (1); CreateProcessAsUserW starts the
 *    command line as a child that a thread reaps; a .exe runs under mono under its own process
 *    name (through a link named after it), so GetProcessesByName finds it.
 *  - the service manager: a service runs while a process of its name runs.
 *  - SetForegroundWindow: succeeds.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef void *HANDLE;

/* ---- kernel32 ---------------------------------------------------------------------------- */
typedef struct {
    DWORD dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
    uint64_t ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

static uint64_t meminfo_kb(const char *text, const char *key) {
    const char *p = strstr(text, key);
    return p ? strtoull(p + strlen(key), NULL, 10) : 0;
}

BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *m) {
    char buf[8192];
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f || !m) { if (f) fclose(f); return 0; }
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    uint64_t total = meminfo_kb(buf, "MemTotal:") * 1024, avail = meminfo_kb(buf, "MemAvailable:") * 1024;
    uint64_t swap = meminfo_kb(buf, "SwapTotal:") * 1024, swapFree = meminfo_kb(buf, "SwapFree:") * 1024;
    m->ullTotalPhys = total;
    m->ullAvailPhys = avail;
    m->dwMemoryLoad = total ? (DWORD)((total - avail) * 100 / total) : 0;
    m->ullTotalPageFile = total + swap;
    m->ullAvailPageFile = avail + swapFree;
    m->ullTotalVirtual = m->ullAvailVirtual = (uint64_t)1 << 47;
    m->ullAvailExtendedVirtual = 0;
    return 1;
}

DWORD WTSGetActiveConsoleSessionId(void) { return 1; }
HANDLE GetCurrentProcess(void) { return (HANDLE)(intptr_t)-1; }
BOOL CloseHandle(HANDLE h) { (void)h; return 1; }

/* ---- sas --------------------------------------------------------------------------------- */
void SendSAS(BOOL asUser) {
    fprintf(stderr, "[win32 stand-in] SendSAS(asUser=%d): secure attention sequence requested\n", asUser);
    fflush(stderr);
}

/* ---- user32 ------------------------------------------------------------------------------ */
BOOL SetForegroundWindow(HANDLE hwnd) { (void)hwnd; return 1; }

/* ---- wtsapi32 / advapi32: tokens --------------------------------------------------------- */
BOOL WTSQueryUserToken(DWORD session, HANDLE *token) { *token = (HANDLE)(intptr_t)(0x1000 + session); return 1; }
BOOL OpenProcessToken(HANDLE p, DWORD access, HANDLE *token) { (void)p; (void)access; *token = (HANDLE)0x2000; return 1; }
BOOL DuplicateTokenEx(HANDLE t, DWORD a, void *attr, int level, int type, HANDLE *out) {
    (void)a; (void)attr; (void)level; (void)type; *out = t; return 1;
}
BOOL SetTokenInformation(HANDLE t, int cls, void *info, DWORD len) { (void)t; (void)cls; (void)info; (void)len; return 1; }

/* ---- advapi32: CreateProcessAsUserW ------------------------------------------------------ */
typedef struct { HANDLE hProcess, hThread; DWORD dwProcessId, dwThreadId; } PROCESS_INFORMATION;
typedef struct { DWORD cb; WCHAR *lpReserved, *lpDesktop, *lpTitle; } STARTUPINFOW_HEAD;

static char *utf8(const WCHAR *w) {
    if (!w) return NULL;
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++) {
        unsigned c = w[i];
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return s;
}

/* Splits a Windows command line: arguments apart by blanks, "quoted" ones may hold blanks. */
static int split_args(char *line, char **argv, int max) {
    int argc = 0;
    char *p = line;
    while (*p && argc < max - 1) {
        while (*p == ' ' || *p == '\t') p++;
        if (!*p) break;
        char *out = p;
        argv[argc++] = out;
        int quoted = 0;
        for (; *p && (quoted || (*p != ' ' && *p != '\t')); p++) {
            if (*p == '"') quoted = !quoted; else *out++ = *p;
        }
        if (*p) p++;
        *out = 0;
    }
    argv[argc] = NULL;
    return argc;
}

static void *reaper(void *arg) {
    pid_t pid = (pid_t)(intptr_t)arg;
    while (waitpid(pid, NULL, 0) < 0 && errno == EINTR) { }
    return NULL;
}

BOOL CreateProcessAsUserW(HANDLE token, const WCHAR *app, WCHAR *cmdLine, void *pa, void *ta, BOOL inherit,
                          DWORD flags, void *env, const WCHAR *dir, STARTUPINFOW_HEAD *si, PROCESS_INFORMATION *pi) {
    (void)token; (void)app; (void)pa; (void)ta; (void)inherit; (void)flags; (void)env;
    char *line = utf8(cmdLine), *cwd = utf8(dir), *desktop = si ? utf8(si->lpDesktop) : NULL;
    char *argv[64], *exec_argv[66];
    int argc = split_args(line, argv, 64);
    if (argc == 0) { free(line); free(cwd); free(desktop); errno = ENOENT; return 0; }
    fprintf(stderr, "[win32 stand-in] CreateProcessAsUserW on %s: %s\n", desktop ? desktop : "(none)", argv[0]);

    const char *path = argv[0];
    char link[4096];
    size_t len = strlen(argv[0]);
    int i = 0;
    if (len > 4 && strcasecmp(argv[0] + len - 4, ".exe") == 0) {
        /* mono, started through a link named after the program, so the process keeps its name */
        const char *base = strrchr(argv[0], '/') ? strrchr(argv[0], '/') + 1 : argv[0];
        snprintf(link, sizeof link, "/tmp/valnerix-win32-%d", (int)getuid());
        mkdir(link, 0700);
        snprintf(link + strlen(link), sizeof link - strlen(link), "/%.*s", (int)strlen(base) - 4, base);
        unlink(link);
        if (symlink("/usr/bin/mono", link) != 0) { free(line); free(cwd); free(desktop); return 0; }
        path = link;
        exec_argv[i++] = link;
    }
    for (int a = 0; a < argc; a++) exec_argv[i++] = argv[a];
    exec_argv[i] = NULL;
    if (access(argv[0], F_OK) != 0) { free(line); free(cwd); free(desktop); errno = ENOENT; return 0; }

    pid_t pid = fork();
    if (pid == 0) {
        if (cwd && *cwd) { if (chdir(cwd) != 0) _exit(127); }
        execv(path, exec_argv);
        _exit(127);
    }
    free(line); free(cwd); free(desktop);
    if (pid < 0) return 0;
    pthread_t t;
    pthread_create(&t, NULL, reaper, (void *)(intptr_t)pid);
    pthread_detach(t);
    pi->hProcess = (HANDLE)(intptr_t)pid;
    pi->hThread = (HANDLE)(intptr_t)pid;
    pi->dwProcessId = (DWORD)pid;
    pi->dwThreadId = (DWORD)pid;
    return 1;
}

/* ---- advapi32: service manager ----------------------------------------------------------- */
typedef struct {
    DWORD dwServiceType, dwCurrentState, dwControlsAccepted, dwWin32ExitCode,
          dwServiceSpecificExitCode, dwCheckPoint, dwWaitHint;
} SERVICE_STATUS;

HANDLE OpenSCManagerW(const WCHAR *machine, const WCHAR *db, DWORD access) {
    (void)machine; (void)db; (void)access;
    return strdup("");
}

HANDLE OpenServiceW(HANDLE scm, const WCHAR *name, DWORD access) {
    (void)scm; (void)access;
    return utf8(name);
}

/* A service runs while a process of its name runs (/proc/<pid>/comm). */
BOOL QueryServiceStatus(HANDLE service, SERVICE_STATUS *st) {
    const char *name = service;
    int running = 0;
    DIR *d = opendir("/proc");
    struct dirent *e;
    while (d && !running && (e = readdir(d))) {
        if (e->d_name[0] < '0' || e->d_name[0] > '9') continue;
        char path[300], comm[64] = "";
        snprintf(path, sizeof path, "/proc/%s/comm", e->d_name);
        FILE *f = fopen(path, "r");
        if (!f) continue;
        if (fgets(comm, sizeof comm, f)) comm[strcspn(comm, "\n")] = 0;
        fclose(f);
        running = strcmp(comm, name) == 0;
    }
    if (d) closedir(d);
    memset(st, 0, sizeof *st);
    st->dwServiceType = 0x10;
    st->dwCurrentState = running ? 4 : 1;
    return 1;
}

BOOL CloseServiceHandle(HANDLE h) { free(h); return 1; }
