/*
 * Stand-in for the Windows API functions the program declares (src/NativeMethods.cs), so its
 * own code runs under Mono on Linux.
 *   kernel32: process and CPU answered from /proc; the power status and the battery driver's
 *             answers (CreateFileW, DeviceIoControl) from a power-supply folder in the layout of
 *             /sys/class/power_supply, or the one LANMELIO_POWER_SUPPLY names.
 *   setupapi: one battery interface per present battery of that folder.
 *   ntdll:    NtQuerySystemInformation is not exported, so the activity reader falls back to
 *             its per-process calls.
 *   powrprof, user32: the power plan, power mode, timeouts, saver threshold and display modes
 *             come from a key=value file a tester can edit (LANMELIO_WINDOWS_INI, stubs/windows.ini).
 * No PDH: the program then reads no GPU or disk counters.
 */
#include <dirent.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

#define HANDLE_BASE 0x10000000L     /* a process handle is HANDLE_BASE + pid */
#define SELF ((intptr_t)-1)         /* GetCurrentProcess's pseudo handle */
#define TICKS_1601_TO_1970 116444736000000000LL

static long hz(void) { return sysconf(_SC_CLK_TCK); }
static int64_t to100ns(unsigned long long ticks) { return (int64_t)(ticks * 10000000ULL / hz()); }

static int pid_of(intptr_t h)
{
    if (h == SELF) return getpid();
    return h > HANDLE_BASE ? (int)(h - HANDLE_BASE) : -1;
}

/* ---- kernel32 ---- */

BOOL GetSystemTimes(int64_t *idle, int64_t *kernel, int64_t *user)
{
    unsigned long long us, ni, sy, id, io, irq, sirq, st;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int n = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &us, &ni, &sy, &id, &io, &irq, &sirq, &st);
    fclose(f);
    if (n != 8) return 0;
    /* Windows counts idle time inside kernel time. */
    *idle = to100ns(id + io);
    *kernel = to100ns(sy + irq + sirq + id + io);
    *user = to100ns(us + ni);
    return 1;
}

intptr_t OpenProcess(DWORD rights, BOOL inherit, int pid)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    return pid > 0 && access(path, R_OK) == 0 ? HANDLE_BASE + pid : 0;
}

intptr_t GetCurrentProcess(void) { return SELF; }

BOOL GetProcessTimes(intptr_t h, int64_t *creation, int64_t *exit, int64_t *kernel, int64_t *user)
{
    char path[64], buf[1024];
    unsigned long long utime, stime, start, btime = 0;
    int pid = pid_of(h);
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t len = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[len] = 0;
    char *p = strrchr(buf, ')');     /* the name may hold spaces and parentheses */
    if (!p || sscanf(p + 2, "%*c %*d %*d %*d %*d %*d %*u %*u %*u %*u %*u %llu %llu %*d %*d %*d %*d %*d %*d %llu",
                     &utime, &stime, &start) != 3) return 0;
    f = fopen("/proc/stat", "r");
    if (f)
    {
        while (fgets(buf, sizeof buf, f)) if (sscanf(buf, "btime %llu", &btime) == 1) break;
        fclose(f);
    }
    /* The start is in clock ticks after boot; boot time is seconds since 1970. */
    *creation = TICKS_1601_TO_1970 + (int64_t)btime * 10000000LL + to100ns(start);
    *exit = 0;
    *kernel = to100ns(stime);
    *user = to100ns(utime);
    return 1;
}

typedef struct { uint64_t ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount; } IO_COUNTERS;

BOOL GetProcessIoCounters(intptr_t h, IO_COUNTERS *c)
{
    char path[64], line[128];
    unsigned long long v;
    int found = 0;
    snprintf(path, sizeof path, "/proc/%d/io", pid_of(h));
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    memset(c, 0, sizeof *c);
    while (fgets(line, sizeof line, f))
    {
        if (sscanf(line, "rchar: %llu", &v) == 1) { c->ReadTransferCount = v; found++; }
        else if (sscanf(line, "wchar: %llu", &v) == 1) { c->WriteTransferCount = v; found++; }
        else if (sscanf(line, "syscr: %llu", &v) == 1) c->ReadOperationCount = v;
        else if (sscanf(line, "syscw: %llu", &v) == 1) c->WriteOperationCount = v;
    }
    fclose(f);
    return found == 2;
}

/* Writes the executable's path as UTF-16; size is in characters, in and out. */
BOOL QueryFullProcessImageNameW(intptr_t h, DWORD flags, uint16_t *name, DWORD *size)
{
    char path[64], target[4096];
    int pid = pid_of(h);
    snprintf(path, sizeof path, "/proc/%d/exe", pid);
    ssize_t len = readlink(path, target, sizeof target - 1);
    if (len <= 0)
    {
        snprintf(path, sizeof path, "/proc/%d/comm", pid);
        FILE *f = fopen(path, "r");
        if (!f) return 0;
        len = fgets(target, sizeof target, f) ? (ssize_t)strcspn(target, "\n") : 0;
        fclose(f);
        if (len <= 0) return 0;
    }
    target[len] = 0;
    DWORD n = 0;
    for (const unsigned char *s = (const unsigned char *)target; *s; )
    {
        uint32_t cp = *s++;
        int more = cp >= 0xF0 ? 3 : cp >= 0xE0 ? 2 : cp >= 0xC0 ? 1 : 0;
        if (more) cp &= 0x3F >> more;
        while (more-- > 0 && (*s & 0xC0) == 0x80) cp = (cp << 6) | (*s++ & 0x3F);
        if (n + (cp > 0xFFFF ? 2 : 1) >= *size) return 0;
        if (cp > 0xFFFF) { cp -= 0x10000; name[n++] = 0xD800 | (cp >> 10); name[n++] = 0xDC00 | (cp & 0x3FF); }
        else name[n++] = cp;
    }
    name[n] = 0;
    *size = n;
    return 1;
}

typedef struct { uint8_t ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag; DWORD BatteryLifeTime, BatteryFullLifeTime; } SYSTEM_POWER_STATUS;

static const char *supplies(void)
{
    const char *d = getenv("LANMELIO_POWER_SUPPLY");
    return d && *d ? d : "/sys/class/power_supply";
}

static int read_sys(const char *dir, const char *file, char *out, size_t size)
{
    char path[512];
    snprintf(path, sizeof path, "%s/%s/%s", supplies(), dir, file);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    int ok = fgets(out, size, f) != NULL;
    fclose(f);
    out[strcspn(out, "\n")] = 0;
    return ok;
}

/* A supply's value as a number; 0 when the file is missing. */
static int sys_num(const char *dir, const char *file, long long *out)
{
    char v[64];
    if (!read_sys(dir, file, v, sizeof v) || !*v) return 0;
    *out = strtoll(v, NULL, 10);
    return 1;
}

static int is_battery(const char *dir)
{
    char v[64];
    long long present;
    return read_sys(dir, "type", v, sizeof v) && !strcmp(v, "Battery") && sys_num(dir, "present", &present) && present == 1;
}

#define SLOTS 16

typedef struct { int count; char names[SLOTS][256]; } DEVICES;

/* The present batteries of the folder, the first SLOTS of them. */
static void list_batteries(DEVICES *list)
{
    DIR *d = opendir(supplies());
    struct dirent *e;
    list->count = 0;
    while (d && (e = readdir(d)) && list->count < SLOTS)
        if (e->d_name[0] != '.' && is_battery(e->d_name))
            snprintf(list->names[list->count++], sizeof list->names[0], "%s", e->d_name);
    if (d) closedir(d);
}

/* ---- the battery driver: a device path names a battery's folder ---- */

#define DEVICE_PREFIX "\\\\?\\power_supply#"
#define BATTERY_BASE 0x20000000L    /* a battery handle is BATTERY_BASE + the slot of its name */
#define UNKNOWN 0xFFFFFFFFu         /* BATTERY_UNKNOWN_CAPACITY and _VOLTAGE */
#define BATTERY_UNKNOWN_RATE ((int32_t)0x80000000)
#define TAG 1

static char opened[SLOTS][256];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static const char *battery_of(intptr_t h)
{
    long slot = h - BATTERY_BASE;
    return slot >= 0 && slot < SLOTS && opened[slot][0] ? opened[slot] : NULL;
}

intptr_t CreateFileW(const uint16_t *path, DWORD access, DWORD share, void *security, DWORD creation, DWORD flags, intptr_t template_)
{
    char name[256];
    size_t n = 0, k = strlen(DEVICE_PREFIX);
    for (; path[n] && n < sizeof name - 1; n++) name[n] = path[n] < 128 ? (char)path[n] : '?';
    name[n] = 0;
    if (strncmp(name, DEVICE_PREFIX, k) || strchr(name + k, '/') || !is_battery(name + k)) return -1;
    intptr_t h = -1;
    pthread_mutex_lock(&lock);
    /* A name keeps its slot, so a handle needs no closing. */
    for (int i = 0; i < SLOTS && h < 0; i++)
        if (!opened[i][0] || !strcmp(opened[i], name + k)) { snprintf(opened[i], sizeof opened[i], "%s", name + k); h = BATTERY_BASE + i; }
    pthread_mutex_unlock(&lock);
    return h;
}

BOOL CloseHandle(intptr_t h) { return 1; }

/* A value in micro-units as milli-units, or UNKNOWN when the file is missing. */
static uint32_t milli(const char *dir, const char *file)
{
    long long v;
    return sys_num(dir, file, &v) && v >= 0 ? (uint32_t)(v / 1000) : UNKNOWN;
}

/* Whether a mains supply of the folder is online; without one listed, whether the battery
   is not discharging. */
static int on_line(int discharging)
{
    int mains = -1;
    char v[64];
    DIR *d = opendir(supplies());
    struct dirent *e;
    while (d && (e = readdir(d)))
        if (e->d_name[0] != '.' && read_sys(e->d_name, "type", v, sizeof v) && !strcmp(v, "Mains")
            && read_sys(e->d_name, "online", v, sizeof v)) mains = mains == 1 || atoi(v) == 1;
    if (d) closedir(d);
    return mains >= 0 ? mains : !discharging;
}

BOOL GetSystemPowerStatus(SYSTEM_POWER_STATUS *s)
{
    int percent = 255, charging = 0, discharging = 0;
    char v[64];
    DEVICES list;
    list_batteries(&list);
    for (int i = 0; i < list.count; i++)
    {
        if (read_sys(list.names[i], "capacity", v, sizeof v)) percent = atoi(v);
        if (read_sys(list.names[i], "status", v, sizeof v)) { charging |= !strcmp(v, "Charging"); discharging |= !strcmp(v, "Discharging"); }
    }
    int battery = list.count > 0;
    s->ACLineStatus = on_line(discharging);
    s->BatteryFlag = battery ? (charging ? 8 : 0) : 128;
    s->BatteryLifePercent = battery && percent <= 100 ? percent : 255;
    s->SystemStatusFlag = 0;
    s->BatteryLifeTime = s->BatteryFullLifeTime = 0xFFFFFFFF;
    return 1;
}

#define IOCTL_BATTERY_QUERY_TAG 0x00294040u
#define IOCTL_BATTERY_QUERY_INFORMATION 0x00294044u
#define IOCTL_BATTERY_QUERY_STATUS 0x0029404Cu

BOOL DeviceIoControl(intptr_t h, DWORD code, void *in, int inSize, void *out, int outSize, int *returned, void *overlapped)
{
    const char *bat = battery_of(h);
    *returned = 0;
    if (!bat || !is_battery(bat)) return 0;
    /* Only the capacity in percent, no energy: the driver reports relative values. */
    long long v;
    int relative = !sys_num(bat, "energy_now", &v) && !sys_num(bat, "energy_full", &v) && sys_num(bat, "capacity", &v);
    if (code == IOCTL_BATTERY_QUERY_TAG && outSize >= 4)
    {
        *(uint32_t *)out = TAG;
        *returned = 4;
        return 1;
    }
    if (inSize < 8 || *(uint32_t *)in != TAG) return 0;
    if (code == IOCTL_BATTERY_QUERY_INFORMATION && outSize >= 36 && ((uint32_t *)in)[1] == 0)
    {
        /* BATTERY_INFORMATION: capabilities, technology, chemistry, designed and full
           capacity, two alerts, critical bias, cycle count. */
        uint32_t *info = out;
        memset(out, 0, 36);
        info[0] = 0x80000000u | (relative ? 0x40000000u : 0);   /* system battery, relative */
        info[3] = relative ? 100 : milli(bat, "energy_full_design");
        info[4] = relative ? 100 : milli(bat, "energy_full");
        info[8] = sys_num(bat, "cycle_count", &v) && v > 0 ? (uint32_t)v : 0;
        *returned = 36;
        return 1;
    }
    if (code == IOCTL_BATTERY_QUERY_STATUS && outSize >= 16)
    {
        /* BATTERY_STATUS: power state, remaining capacity, voltage, signed rate. */
        char status[64] = "";
        read_sys(bat, "status", status, sizeof status);
        int charging = !strcmp(status, "Charging"), discharging = !strcmp(status, "Discharging");
        uint32_t *st = out;
        st[0] = (on_line(discharging) ? 1 : 0) | (discharging ? 2 : 0) | (charging ? 4 : 0);
        st[1] = relative ? (sys_num(bat, "capacity", &v) ? (uint32_t)v : UNKNOWN) : milli(bat, "energy_now");
        st[2] = milli(bat, "voltage_now");
        uint32_t mw = relative ? UNKNOWN : milli(bat, "power_now");
        ((int32_t *)st)[3] = mw == UNKNOWN ? BATTERY_UNKNOWN_RATE : discharging ? -(int32_t)mw : (int32_t)mw;
        *returned = 16;
        return 1;
    }
    return 0;
}

void *LocalFree(void *p) { free(p); return NULL; }

/* ---- setupapi: the present batteries, listed when asked for ---- */

typedef struct { DWORD cbSize; GUID InterfaceClassGuid; DWORD Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;

intptr_t SetupDiGetClassDevsW(const GUID *cls, const uint16_t *enumerator, intptr_t hwnd, DWORD flags)
{
    DEVICES *list = malloc(sizeof *list);
    list_batteries(list);
    return (intptr_t)list;
}

BOOL SetupDiEnumDeviceInterfaces(intptr_t devs, void *info, const GUID *cls, DWORD index, SP_DEVICE_INTERFACE_DATA *did)
{
    DEVICES *list = (DEVICES *)devs;
    if (index >= (DWORD)list->count) return 0;
    did->InterfaceClassGuid = *cls;
    did->Flags = 1;          /* SPINT_ACTIVE */
    did->Reserved = index;
    return 1;
}

/* SP_DEVICE_INTERFACE_DETAIL_DATA_W: cbSize, then the device path in UTF-16. */
BOOL SetupDiGetDeviceInterfaceDetailW(intptr_t devs, SP_DEVICE_INTERFACE_DATA *did, void *detail, DWORD size, DWORD *need, void *info)
{
    DEVICES *list = (DEVICES *)devs;
    char path[300];
    if (did->Reserved >= (uintptr_t)list->count) return 0;
    int n = snprintf(path, sizeof path, "%s%s", DEVICE_PREFIX, list->names[did->Reserved]);
    DWORD bytes = 4 + (n + 1) * 2;
    if (need) *need = bytes;
    if (!detail || size < bytes) return 0;
    uint16_t *w = (uint16_t *)((char *)detail + 4);
    for (int i = 0; i <= n; i++) w[i] = (unsigned char)path[i];
    return 1;
}

BOOL SetupDiDestroyDeviceInfoList(intptr_t devs) { free((void *)devs); return 1; }

/* ---- the tester's settings file ---- */

/* Copies the value of key into out; 0 when the file or the key is missing. */
static int ini(const char *key, char *out, size_t size)
{
    const char *path = getenv("LANMELIO_WINDOWS_INI");
    char line[256];
    size_t k = strlen(key);
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f) return 0;
    int found = 0;
    while (!found && fgets(line, sizeof line, f))
    {
        if (strncmp(line, key, k) || line[k] != '=') continue;
        line[strcspn(line, "\r\n")] = 0;
        snprintf(out, size, "%s", line + k + 1);
        found = 1;
    }
    fclose(f);
    return found;
}

static int ini_num(const char *key, DWORD *out)
{
    char v[64];
    if (!ini(key, v, sizeof v) || !*v) return 0;
    *out = (DWORD)strtoul(v, NULL, 10);
    return 1;
}

static GUID guid(const char *s)
{
    GUID g;
    unsigned b, c, d[8];
    memset(&g, 0, sizeof g);
    if (sscanf(s, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", &g.Data1, &b, &c, &d[0], &d[1], &d[2], &d[3], &d[4], &d[5], &d[6], &d[7]) == 11)
    {
        g.Data2 = b; g.Data3 = c;
        for (int i = 0; i < 8; i++) g.Data4[i] = d[i];
    }
    return g;
}

static int same(const GUID *g, const char *s) { GUID o = guid(s); return !memcmp(g, &o, sizeof o); }

/* ---- powrprof ---- */

/* plan = balanced, high_performance, power_saver or any other plan's GUID. */
DWORD PowerGetActiveScheme(void *root, GUID **scheme)
{
    char v[64];
    if (!ini("plan", v, sizeof v)) return 2;     /* ERROR_FILE_NOT_FOUND */
    const char *id = !strcmp(v, "balanced") ? "381b4222-f694-41f0-9685-ff5bb260df2e"
        : !strcmp(v, "high_performance") ? "8c5e7fda-e8bf-4a96-9a85-a6e23a8c635c"
        : !strcmp(v, "power_saver") ? "a1841308-3541-4c6f-a2ec-f8abb9c0d7ad" : v;
    *scheme = malloc(sizeof(GUID));
    **scheme = guid(id);
    return 0;
}

/* mode = best_efficiency, balanced or best_performance. */
DWORD PowerGetEffectiveOverlayScheme(GUID *overlay)
{
    char v[64];
    if (!ini("mode", v, sizeof v)) return 2;
    *overlay = guid(!strcmp(v, "best_efficiency") ? "961cc777-2547-4f9d-8174-7d86181b8a7a"
        : !strcmp(v, "best_performance") ? "ded574b5-45a0-4f42-8737-46345c09c238" : "00000000-0000-0000-0000-000000000000");
    return 0;
}

/* Timeouts in seconds (screen_off_*, sleep_*) and the saver threshold (saver_percent). */
static DWORD read_value(const GUID *setting, DWORD *value, const char *source)
{
    char key[32];
    const char *name = same(setting, "3c0bc021-c8a8-4e07-a973-6b14cbcb2b7e") ? "screen_off"
        : same(setting, "29f6c1db-86da-48c5-9fdb-f2b67b1f44da") ? "sleep" : NULL;
    if (name) snprintf(key, sizeof key, "%s_%s", name, source);
    else if (same(setting, "e69653ca-cf7f-4f05-aa73-cb833fa90ad4")) snprintf(key, sizeof key, "saver_percent");
    else return 2;
    return ini_num(key, value) ? 0 : 2;
}

DWORD PowerReadACValueIndex(void *root, const GUID *scheme, const GUID *group, const GUID *setting, DWORD *value)
{
    return read_value(setting, value, "ac");
}

DWORD PowerReadDCValueIndex(void *root, const GUID *scheme, const GUID *group, const GUID *setting, DWORD *value)
{
    return read_value(setting, value, "dc");
}

/* ---- user32 ---- */

typedef struct
{
    uint16_t dmDeviceName[32];
    uint16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    DWORD dmFields;
    int32_t dmPositionX, dmPositionY;
    DWORD dmDisplayOrientation, dmDisplayFixedOutput;
    int16_t dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    uint16_t dmFormName[32];
    uint16_t dmLogPixels;
    DWORD dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
} DEVMODEW_DISPLAY;

#define ENUM_CURRENT_SETTINGS 0xFFFFFFFF

/* The mode in use is width x height x bits at refresh; the modes offered are the same size
   at each rate of the comma-separated rates list. */
BOOL EnumDisplaySettingsW(const uint16_t *device, DWORD mode, DEVMODEW_DISPLAY *dm)
{
    DWORD w, h, bits = 32, hz;
    char rates[256];
    if (!ini_num("width", &w) || !ini_num("height", &h)) return 0;
    ini_num("bits", &bits);
    if (mode == ENUM_CURRENT_SETTINGS) { if (!ini_num("refresh", &hz)) return 0; }
    else
    {
        char *p = rates;
        if (!ini("rates", rates, sizeof rates)) return 0;
        for (DWORD i = 0; i < mode && p; i++) { p = strchr(p, ','); if (p) p++; }
        if (!p || !*p) return 0;
        hz = (DWORD)strtoul(p, NULL, 10);
    }
    dm->dmFields = 0x40000 | 0x80000 | 0x100000 | 0x400000;   /* BITSPERPEL, PELSWIDTH, PELSHEIGHT, DISPLAYFREQUENCY */
    dm->dmBitsPerPel = bits;
    dm->dmPelsWidth = w;
    dm->dmPelsHeight = h;
    dm->dmDisplayFrequency = hz;
    return 1;
}
