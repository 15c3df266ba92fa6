/* Stands in for Windows' HID stack (setupapi, hid, CreateFileW) and the Logitech
 * MX Master 4 on it: one HID++ long-report collection over Bluetooth. Each open
 * of it is a pseudo-terminal opened through Mono's own MonoIO.Open, so Mono's
 * FileStream takes the handle; a thread of ours serves the other end and answers
 * as the mouse does what Haptics asks, logging each request. */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <termios.h>
#include <unistd.h>

typedef int BOOL;
void wlog(const char *fmt, ...);
void *runtime_class(const char *image, const char *ns, const char *name);
int runtime_call(void *method, void **args, void *out, size_t size);

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
static const GUID hid_guid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };
static const char path[] = "\\\\?\\hid#{00001812-0000-1000-8000-00805f9b34fb}_dev_vid&02046d_pid&b042_rev&0012_d4f3a1c27e10&col02"
    "#9&1f2e3d4c&0&0001#{4d1e55b2-f16f-11cf-88cb-001111000030}";
enum { VID = 0x046D, PID = 0xB042 };

/* ---- the device list ---- */

void HidD_GetHidGuid(GUID *g) { *g = hid_guid; }

intptr_t SetupDiGetClassDevsW(const GUID *g, const uint16_t *enumerator, intptr_t parent, unsigned flags) { return 0x7000; }
BOOL SetupDiDestroyDeviceInfoList(intptr_t set) { return set == 0x7000; }

typedef struct { int size; GUID guid; int flags; uintptr_t reserved; } SP_DEVICE_INTERFACE_DATA;

/* One interface of the HID class: the mouse's long-report collection. */
BOOL SetupDiEnumDeviceInterfaces(intptr_t set, intptr_t info, const GUID *g, unsigned index, SP_DEVICE_INTERFACE_DATA *d)
{
    if (d->size != sizeof *d) { errno = 1784; return 0; }   /* ERROR_INVALID_USER_BUFFER */
    if (index > 0 || memcmp(g, &hid_guid, sizeof *g)) { errno = 259; return 0; }   /* ERROR_NO_MORE_ITEMS */
    d->guid = *g; d->flags = 1; d->reserved = 1;
    return 1;
}

/* SP_DEVICE_INTERFACE_DETAIL_DATA_W: cbSize, then the path in UTF-16. */
BOOL SetupDiGetDeviceInterfaceDetailW(intptr_t set, SP_DEVICE_INTERFACE_DATA *d, void *detail, int size, int *needed, void *info)
{
    int need = 4 + (int)sizeof path * 2;
    if (needed) *needed = need;
    if (!detail || size < need) { errno = 122; return 0; }   /* ERROR_INSUFFICIENT_BUFFER */
    if (*(int *)detail != (sizeof(void *) == 8 ? 8 : 6)) { errno = 1784; return 0; }
    uint16_t *p = (uint16_t *)((char *)detail + 4);
    for (size_t i = 0; i < sizeof path; i++) p[i] = (unsigned char)path[i];
    return 1;
}

/* ---- opening the collection ---- */

static struct { intptr_t handle; int master; } opened[32];
static pthread_mutex_t om = PTHREAD_MUTEX_INITIALIZER;
static void *serve(void *);

static int master_of(intptr_t h)
{
    int m = -1;
    pthread_mutex_lock(&om);
    for (int i = 0; i < 32; i++) if (opened[i].master > 0 && opened[i].handle == h) m = opened[i].master;
    pthread_mutex_unlock(&om);
    return m;
}

/* System.IO.MonoIO.Open(string, FileMode, FileAccess, FileShare, FileOptions, out MonoIOError) */
static intptr_t monoio_open(const char *name, int access)
{
    void *(*methods)(void *, void **) = dlsym(RTLD_DEFAULT, "mono_class_get_methods");
    const char *(*mname)(void *) = dlsym(RTLD_DEFAULT, "mono_method_get_name");
    void *(*sig)(void *) = dlsym(RTLD_DEFAULT, "mono_method_signature");
    void *(*params)(void *, void **) = dlsym(RTLD_DEFAULT, "mono_signature_get_params");
    int (*type)(void *) = dlsym(RTLD_DEFAULT, "mono_type_get_type");
    void *(*str)(void *, const char *) = dlsym(RTLD_DEFAULT, "mono_string_new");
    void *(*domain)(void) = dlsym(RTLD_DEFAULT, "mono_get_root_domain");
    void *k = runtime_class("mscorlib", "System.IO", "MonoIO"), *m, *it = NULL, *open = NULL;
    while (k && !open && (m = methods(k, &it))) {
        void *pit = NULL;
        if (!strcmp(mname(m), "Open") && type(params(sig(m), &pit)) == 0x0e) open = m;   /* MONO_TYPE_STRING */
    }
    int mode = 3, share = 3, options = 0, error = 0;   /* Open, ReadWrite, None */
    intptr_t h = -1;
    void *args[] = { open ? str(domain(), name) : NULL, &mode, &access, &share, &options, &error };
    if (!runtime_call(open, args, &h, sizeof h) || error) h = -1;
    return h;
}

/* The mouse's collection and nothing else; GENERIC_READ 0x80000000, GENERIC_WRITE 0x40000000. */
intptr_t CreateFileW(const uint16_t *name, unsigned access, unsigned share, void *sec, unsigned creation, unsigned flags, intptr_t tmpl)
{
    size_t i;
    for (i = 0; i < sizeof path && name[i] && name[i] < 128 && tolower(name[i]) == tolower(path[i]); i++) ;
    if (i != sizeof path - 1 || name[i]) { errno = 2; return -1; }   /* ERROR_FILE_NOT_FOUND */

    char slave[64];
    int m = posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK), s = -1;
    if (m < 0 || grantpt(m) || unlockpt(m) || ptsname_r(m, slave, sizeof slave) || (s = open(slave, O_RDWR | O_NOCTTY)) < 0) {
        if (m >= 0) close(m);
        errno = 5; return -1;   /* ERROR_ACCESS_DENIED */
    }
    struct termios t;
    tcgetattr(s, &t); cfmakeraw(&t); tcsetattr(s, TCSANOW, &t);
    int mono_access = (access & 0x80000000 ? 1 : 0) | (access & 0x40000000 ? 2 : 0);
    intptr_t h = monoio_open(slave, mono_access ? mono_access : 1);
    close(s);
    if (h == -1) { close(m); errno = 5; return -1; }
    pthread_mutex_lock(&om);
    for (i = 0; i < 32; i++) if (opened[i].handle == h) opened[i].handle = -1;   /* a closed one's number again */
    for (i = 0; i < 32 && opened[i].master > 0; i++) ;
    if (i < 32) { opened[i].handle = h; opened[i].master = m; }
    pthread_mutex_unlock(&om);
    pthread_t th;
    pthread_create(&th, NULL, serve, (void *)(intptr_t)m);
    pthread_detach(th);
    wlog("hid: MX Master 4 opened%s%s (%s)", access & 0x80000000 ? " read" : "", access & 0x40000000 ? " write" : "", slave);
    return h;
}

/* A read waiting on the handle ends: the mouse's end sends an empty report. */
BOOL CancelIoEx(intptr_t h, void *overlapped)
{
    static const unsigned char none[20];
    int m = master_of(h);
    if (m < 0) { errno = 1168; return 0; }   /* ERROR_NOT_FOUND */
    return write(m, none, sizeof none) == sizeof none;
}

typedef struct { uint32_t size; uint16_t vendor, product, version; } HIDD_ATTRIBUTES;

BOOL HidD_GetAttributes(intptr_t h, HIDD_ATTRIBUTES *a)
{
    if (master_of(h) < 0) { errno = 6; return 0; }   /* ERROR_INVALID_HANDLE */
    a->vendor = VID; a->product = PID; a->version = 0x0012;
    return 1;
}

static char preparsed[64];

BOOL HidD_GetPreparsedData(intptr_t h, void **data)
{
    if (master_of(h) < 0) { errno = 6; return 0; }
    *data = preparsed;
    return 1;
}

BOOL HidD_FreePreparsedData(void *data) { return data == preparsed; }

/* Vendor usage page 0xFF43, usage 0x0202: HID++ long reports of 20 bytes with the id. */
int HidP_GetCaps(void *data, uint16_t *caps)
{
    if (data != preparsed) return (int)0xC0110001;   /* HIDP_STATUS_INVALID_PREPARSED_DATA */
    memset(caps, 0, 64);
    caps[0] = 0x0202; caps[1] = 0xFF43; caps[2] = 20; caps[3] = 20;
    return 0x00110000;   /* HIDP_STATUS_SUCCESS */
}

/* ---- the mouse ---- */

/* Its features by index: root, feature set, firmware, name, battery, controls, haptics. */
static const uint16_t features[] = { 0x0000, 0x0001, 0x0003, 0x0005, 0x1004, 0x1B04, 0x19B0 };
enum { NFEAT = sizeof features / sizeof features[0] };
static pthread_mutex_t dm = PTHREAD_MUTEX_INITIALIZER;
/* What the mouse holds: haptics on and its level, and the Actions button (0x0053)
 * as other software leaves it: diverted with raw XY (bit 0 divert, 4 raw XY). */
static int haptic_on = 1, haptic_level = 60, actions_flags = 0x11;

static void hex(char *out, const unsigned char *b, int n)
{
    for (int i = 0; i < n; i++) sprintf(out + 3 * i, "%02x ", b[i]);
    out[3 * n - 1] = 0;
}

/* The answer to one request, or 0 when there is none (another device index). */
static int answer(const unsigned char *q, unsigned char *a, char *what)
{
    int feat = q[2], fn = q[3] >> 4;
    if (q[0] != 0x11 || q[1] != 0xFF) { strcpy(what, "not for this device"); return 0; }
    memset(a, 0, 20);
    memcpy(a, q, 4);
    pthread_mutex_lock(&dm);
    uint16_t id = feat < NFEAT ? features[feat] : 0xFFFF;
    int err = 0;
    if (id == 0x0000 && fn == 0) {
        uint16_t want = q[4] << 8 | q[5];
        for (int i = 0; i < NFEAT; i++) if (features[i] == want) a[4] = (unsigned char)i;
        sprintf(what, "root: feature 0x%04X -> index %d", want, a[4]);
    } else if (id == 0x0000 && fn == 1) {
        a[4] = 4; a[5] = 5; a[6] = q[6];
        strcpy(what, "root: ping -> HID++ 4.5");
    } else if (id == 0x19B0 && fn == 1) {
        a[4] = (unsigned char)haptic_on; a[5] = (unsigned char)haptic_level;
        sprintf(what, "haptics: level read -> %s %d", haptic_on ? "on" : "off", haptic_level);
    } else if (id == 0x19B0 && fn == 2) {
        haptic_on = q[4] & 1; haptic_level = q[5] > 100 ? 100 : q[5];
        a[4] = (unsigned char)haptic_on; a[5] = (unsigned char)haptic_level;
        sprintf(what, "haptics: level set -> %s %d", haptic_on ? "on" : "off", haptic_level);
    } else if (id == 0x19B0 && fn == 4) {
        sprintf(what, "haptics: play form 0x%02X at level %d%s", q[4], haptic_level, haptic_on ? "" : " (off: nothing felt)");
    } else if (id == 0x1B04 && (fn == 2 || fn == 3) && (q[4] << 8 | q[5]) == 0x0053) {
        if (fn == 3) {
            int f = q[6];
            if (f & 0x02) actions_flags = (actions_flags & ~0x01) | (f & 0x01);   /* divert valid */
            if (f & 0x08) actions_flags = (actions_flags & ~0x04) | (f & 0x04);   /* persist valid */
            if (f & 0x20) actions_flags = (actions_flags & ~0x10) | (f & 0x10);   /* raw XY valid */
        }
        a[4] = 0x00; a[5] = 0x53; a[6] = (unsigned char)actions_flags; a[7] = 0x00; a[8] = 0x53;
        sprintf(what, "controls: Actions button 0x0053 flags %s -> 0x%02X", fn == 2 ? "read" : "set", actions_flags);
    } else {
        err = feat < NFEAT ? 7 : 6;   /* INVALID_FUNCTION_ID, INVALID_FEATURE_INDEX */
        a[2] = 0xFF; a[3] = q[2]; a[4] = q[3]; a[5] = (unsigned char)err;
        sprintf(what, "error %d (feature index %d, function %d)", err, feat, fn);
    }
    pthread_mutex_unlock(&dm);
    return 1;
}

/* One open's other end: 20-byte requests in, answers out. An answer nobody reads
 * is dropped once the buffer is full, as a HID handle's ring of reports does. */
static void *serve(void *arg)
{
    int m = (int)(intptr_t)arg, n = 0;
    unsigned char q[20], a[20];
    char what[128], hq[64];
    struct pollfd p = { m, POLLIN, 0 };
    while (poll(&p, 1, -1) >= 0) {
        ssize_t r = read(m, q + n, sizeof q - n);
        if (r < 0 && errno == EAGAIN) continue;
        if (r <= 0) break;   /* the handle was closed */
        if ((n += (int)r) < 20) continue;
        n = 0;
        hex(hq, q, 6);
        if (answer(q, a, what) && write(m, a, sizeof a) != sizeof a) strcat(what, " (answer dropped)");
        wlog("hid: %s  [%s]", what, hq);
    }
    pthread_mutex_lock(&om);
    for (int i = 0; i < 32; i++) if (opened[i].master == m) opened[i].master = 0;
    pthread_mutex_unlock(&om);
    close(m);
    return NULL;
}
