/* Stands in for ole32's CoCreateInstance and the one shell object Thumbtile asks it
 * for, CLSID_ShellLink, as Mono's COM interop calls them: a C object whose vtables
 * hold IShellLinkW (slots in the order StartupLink declares them) and IPersistFile.
 * Save writes a small text file instead of a .lnk: target, arguments, working
 * folder and description, one a line. Built into libwin32.so, linked as libole32.so. */
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

void wlog(const char *fmt, ...);

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
typedef uint16_t WCHAR;
enum { S_OK = 0 };
#define E_NOTIMPL ((int)0x80004001)
#define E_NOINTERFACE ((int)0x80004002)
#define E_FAIL ((int)0x80004005)
#define REGDB_E_CLASSNOTREG ((int)0x80040154)

static const GUID CLSID_ShellLink = { 0x00021401, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IUnknown = { 0x00000000, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IShellLinkW = { 0x000214F9, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IPersistFile = { 0x0000010B, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

typedef struct {
    void *const *shell;     /* IUnknown and IShellLinkW */
    void *const *persist;   /* IPersistFile */
    int refs;
    char *target, *args, *dir, *desc;
} Link;

/* COM's UTF-16 string as UTF-8, in a new buffer. */
static char *utf8(const WCHAR *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    char *r = malloc(n * 3 + 1), *o = r;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return r;
}

static Link *from_persist(void *p) { return (Link *)((char *)p - offsetof(Link, persist)); }

static int query(Link *l, const GUID *iid, void **out)
{
    if (!memcmp(iid, &IID_IUnknown, sizeof *iid) || !memcmp(iid, &IID_IShellLinkW, sizeof *iid)) *out = &l->shell;
    else if (!memcmp(iid, &IID_IPersistFile, sizeof *iid)) *out = &l->persist;
    else { *out = NULL; return E_NOINTERFACE; }
    l->refs++;
    return S_OK;
}

static unsigned release(Link *l)
{
    if (--l->refs) return l->refs;
    free(l->target); free(l->args); free(l->dir); free(l->desc); free(l);
    return 0;
}

static unsigned link_addref(Link *l) { return ++l->refs; }
static int set(char **field, const WCHAR *s) { free(*field); *field = utf8(s); return S_OK; }
static int link_description(Link *l, const WCHAR *s) { return set(&l->desc, s); }
static int link_folder(Link *l, const WCHAR *s) { return set(&l->dir, s); }
static int link_arguments(Link *l, const WCHAR *s) { return set(&l->args, s); }
static int link_path(Link *l, const WCHAR *s) { return set(&l->target, s); }
static int not_called(void) { return E_NOTIMPL; }

static int file_query(void *p, const GUID *iid, void **out) { return query(from_persist(p), iid, out); }
static unsigned file_addref(void *p) { return ++from_persist(p)->refs; }
static unsigned file_release(void *p) { return release(from_persist(p)); }

static int file_save(void *p, const WCHAR *name, int remember)
{
    Link *l = from_persist(p);
    char *path = utf8(name);
    FILE *f = fopen(path, "w");
    if (f) {
        fprintf(f, "%s\n%s\n%s\n%s\n", l->target ? l->target : "", l->args ? l->args : "",
                l->dir ? l->dir : "", l->desc ? l->desc : "");
        fclose(f);
        wlog("shell: shortcut %s -> %s %s", path, l->target ? l->target : "", l->args ? l->args : "");
    }
    else wlog("shell: shortcut %s not written", path);
    free(path);
    return f ? S_OK : E_FAIL;
}

static void *const shell_slots[] = {
    query, link_addref, release,
    not_called, not_called, not_called,                 /* GetPath, GetIDList, SetIDList */
    not_called, link_description,                       /* GetDescription, SetDescription */
    not_called, link_folder,                            /* GetWorkingDirectory, SetWorkingDirectory */
    not_called, link_arguments,                         /* GetArguments, SetArguments */
    not_called, not_called, not_called, not_called,     /* Get/SetHotkey, Get/SetShowCmd */
    not_called, not_called, not_called, not_called,     /* Get/SetIconLocation, SetRelativePath, Resolve */
    link_path,                                          /* SetPath */
};
static void *const persist_slots[] = {
    file_query, file_addref, file_release,
    not_called,                                         /* IPersist's GetClassID */
    not_called, not_called, file_save, not_called, not_called,   /* IsDirty, Load, Save, SaveCompleted, GetCurFile */
};

int CoCreateInstance(const GUID *clsid, void *outer, unsigned context, const GUID *iid, void **out)
{
    *out = NULL;
    if (memcmp(clsid, &CLSID_ShellLink, sizeof *clsid)) return REGDB_E_CLASSNOTREG;
    Link *l = calloc(1, sizeof *l);
    l->shell = shell_slots;
    l->persist = persist_slots;
    l->refs = 1;
    int hr = query(l, iid, out);
    release(l);
    return hr;
}
