/* Stand-in for the Windows print spooler: winspool.drv with the few advapi32.dll, netapi32.dll and
 * kernel32.dll functions that the program imports, for running it off Windows. Its state is an
 * in-memory spooler (drivers, ports, shares and queues) that it reads once, at load, from the text
 * file that WINSPOOL_SEED names, and never writes back. It exports the functions under the names
 * Windows exports, with the struct layouts the C# code marshals, and leaves the last error in
 * errno, where Mono reads it after an import marked SetLastError. Built by Directory.Build.targets. */
#include <errno.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>
#include <unistd.h>

typedef char16_t WCHAR;
typedef uint32_t DWORD;
typedef int BOOL;

enum { NOT_FOUND = 2, BAD_HANDLE = 6, NOT_SUPPORTED = 50, BAD_PARAMETER = 87, SHORT_BUFFER = 122, BAD_LEVEL = 124,
    ALREADY_EXISTS = 183, MORE_DATA = 234, NOT_ALL_ASSIGNED = 1300, NO_SUCH_PRIVILEGE = 1313, BAD_SECURITY = 1338,
    UNKNOWN_PORT = 1796, UNKNOWN_DRIVER = 1797, BAD_PRINTER_NAME = 1801, PRINTER_EXISTS = 1802 };
enum { SHARED = 0x8, PUBLISHED = 0x2000, DEVMODE_SIZE = 220 };
static const char DEFAULT_SECURITY[] = "S-1-5-32-544:0xF000C S-1-1-0:0x20008"; /* Administrators all, Everyone print */

typedef struct { WCHAR *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation; uint8_t *pDevMode;
    WCHAR *pSepFile, *pPrintProcessor, *pDatatype, *pParameters; uint8_t *pSecurityDescriptor;
    DWORD Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM; } PRINTER_INFO_2;
typedef struct { WCHAR *pszObjectGUID; DWORD dwAction; } PRINTER_INFO_7;
typedef struct { WCHAR *pPortName, *pMonitorName, *pDescription; DWORD fPortType, Reserved; } PORT_INFO_2;
typedef struct { WCHAR *pValueName; DWORD cbValueName, dwType; uint8_t *pData; DWORD cbData; } PRINTER_ENUM_VALUES;
typedef struct { WCHAR sztPortName[64]; DWORD dwVersion, dwProtocol, cbSize, dwReserved; WCHAR sztHostAddress[49], sztSNMPCommunity[33];
    DWORD dwDoubleSpool; WCHAR sztQueue[33], sztIPAddress[16]; uint8_t Reserved[540]; DWORD dwPortNumber, dwSNMPEnabled, dwSNMPDevIndex; } PORT_DATA_1;
typedef struct { WCHAR psztPortName[64]; uint8_t Reserved[98]; DWORD dwVersion, dwReserved; } DELETE_PORT_DATA_1;
typedef struct { DWORD LowPart; int32_t HighPart; } LUID;
typedef struct { DWORD PrivilegeCount; LUID Luid; DWORD Attributes; } TOKEN_PRIVILEGES;

/* Each list item starts with its next pointer. */
typedef struct Name { struct Name *next; WCHAR *text; } Name;
typedef struct Value { struct Value *next; WCHAR *key, *name; DWORD type, size; uint8_t *data; } Value;
typedef struct Queue {
    struct Queue *next;
    WCHAR *name, *share, *port, *driver, *comment, *location, *separator, *processor, *datatype, *parameters;
    DWORD attributes, priority, default_priority, start_time, until_time, status;
    uint8_t *devmode, *user_devmode, *security;
    Name *keys; Value *values; /* a key's path names its parents: "PrinterDriverData\Sub" */
} Queue;
typedef struct Port { struct Port *next; int tcp; PORT_DATA_1 data; } Port;
typedef struct { enum { QUEUE, MONITOR, XCV_PORT } kind; Queue *queue; Port *port; } Handle;

static Name *drivers, *shares;
static Queue *queues;
static Port *ports;

static BOOL fail(int code) { errno = code; return 0; }
static BOOL ok(void) { errno = 0; return 1; }

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s && s[n]) n++; return n; }
static WCHAR *wdup(const WCHAR *s) { size_t n = (wlen(s) + 1) * 2; return s ? memcpy(malloc(n), s, n) : NULL; }
static WCHAR fold(WCHAR c) { return c >= 'a' && c <= 'z' ? c - 32 : c; }
/* The rest of s after prefix, compared ignoring case, or NULL when s does not start with it. */
static const WCHAR *after(const WCHAR *s, const WCHAR *prefix) {
    if (!s) s = u"";
    while (*prefix && fold(*s) == fold(*prefix)) s++, prefix++;
    return *prefix ? NULL : s;
}
static int same(const WCHAR *a, const WCHAR *b) { const WCHAR *rest = after(a, b ? b : u""); return rest && !*rest; }
static WCHAR *widen(const char *s) { size_t n = strlen(s); WCHAR *w = malloc((n + 1) * 2); for (size_t i = 0; i <= n; i++) w[i] = (unsigned char)s[i]; return w; }
static void replace(WCHAR **field, const WCHAR *text) { free(*field); *field = wdup(text); }
static void append(void *list, void *item) { void **at = list; while (*at) at = *at; *at = item; }
static Name *find_name(Name *list, const WCHAR *text) { while (list && !same(list->text, text)) list = list->next; return list; }
static Queue *find_queue(const WCHAR *name) { Queue *q = queues; while (q && !same(q->name, name)) q = q->next; return q; }
static Port *find_port(const WCHAR *name) { Port *p = ports; while (p && !same(p->data.sztPortName, name)) p = p->next; return p; }
static Name *new_name(const WCHAR *text) { Name *n = calloc(1, sizeof *n); n->text = wdup(text); return n; }

static uint16_t read16(const uint8_t *p, size_t at) { uint16_t v; memcpy(&v, p + at, 2); return v; }
static DWORD read32(const uint8_t *p, size_t at) { DWORD v; memcpy(&v, p + at, 4); return v; }
static void write16(uint8_t *p, size_t at, uint16_t v) { memcpy(p + at, &v, 2); }
static void write32(uint8_t *p, size_t at, DWORD v) { memcpy(p + at, &v, 4); }
/* A DEVMODE is dmSize (offset 68) bytes of public fields plus dmDriverExtra (offset 70) private ones. */
static DWORD devmode_size(const uint8_t *d) { return d ? read16(d, 68) + read16(d, 70) : 0; }
static uint8_t *copy_bytes(const uint8_t *p, DWORD size) { return p ? memcpy(malloc(size ? size : 1), p, size) : NULL; }

/* The driver's defaults: a DEVMODEW named after the queue, with extra driver-private bytes. */
static uint8_t *new_devmode(const WCHAR *name, unsigned extra, unsigned orientation, unsigned copies) {
    uint8_t *d = calloc(1, DEVMODE_SIZE + extra);
    memcpy(d, name, 2 * (wlen(name) < 31 ? wlen(name) : 31));
    write16(d, 64, 0x0401); write16(d, 68, DEVMODE_SIZE); write16(d, 70, extra);
    write32(d, 72, 0x101); write16(d, 76, orientation); write16(d, 86, copies); /* dmFields: orientation, copies */
    for (unsigned i = 0; i < extra; i++) d[DEVMODE_SIZE + i] = (uint8_t)(i * 7 + 1);
    return d;
}

BOOL IsValidSecurityDescriptor(const uint8_t *sd) {
    /* Read as self-relative (Mono leaves that control bit out of a binary form): revision 1, and a
     * present DACL with ACL revision 2 or 4. */
    if (!sd || sd[0] != 1) return 0;
    DWORD dacl = read32(sd, 16);
    return !(read16(sd, 2) & 0x4) || !dacl || sd[dacl] == 2 || sd[dacl] == 4;
}

DWORD GetSecurityDescriptorLength(const uint8_t *sd) {
    DWORD length = 20, control = read16(sd, 2);
    for (int part = 0; part < 4; part++) {
        DWORD at = read32(sd, 4 + 4 * part), end = 0;
        if (at && part < 2) end = at + 8 + 4 * sd[at + 1];
        else if (at && (control & (part == 2 ? 0x10 : 0x4))) end = at + read16(sd, at + 2);
        if (end > length) length = end;
    }
    return length;
}

/* A self-relative descriptor whose DACL allows each "SID:MASK" of the list, such as "S-1-1-0:0x20008". */
static uint8_t *build_security(const char *aces) {
    uint8_t acl[2048] = { 2 }, *ace = acl + 8;
    char *list = strdup(aces), *rest, *item;
    uint16_t count = 0;
    for (item = strtok_r(list, " ", &rest); item && ace < acl + sizeof acl - 80; item = strtok_r(NULL, " ", &rest)) {
        char *colon = strchr(item, ':'), *at;
        if (strncmp(item, "S-1-", 4) || !colon) continue;
        uint64_t authority = strtoull(item + 4, &at, 10);
        uint8_t *sid = ace + 8, subs = 0;
        sid[0] = 1;
        for (int i = 0; i < 6; i++) sid[2 + i] = (uint8_t)(authority >> (8 * (5 - i)));
        while (*at == '-' && subs < 15) write32(sid, 8 + 4 * subs++, (DWORD)strtoul(at + 1, &at, 10));
        sid[1] = subs;
        ace[0] = 0; ace[1] = 0; write16(ace, 2, 8 + 8 + 4 * subs); write32(ace, 4, (DWORD)strtoul(colon + 1, NULL, 0));
        ace += read16(ace, 2); count++;
    }
    free(list);
    uint16_t size = (uint16_t)(ace - acl);
    write16(acl, 2, size); write16(acl, 4, count);
    uint8_t *sd = calloc(1, 20 + size);
    sd[0] = 1; write16(sd, 2, 0x8004); write32(sd, 16, 20); /* self-relative, DACL present at 20 */
    memcpy(sd + 20, acl, size);
    return sd;
}

/* A queue with the defaults of a new one: winprint, RAW, the driver's DEVMODE and DEFAULT_SECURITY. */
static Queue *new_queue(const WCHAR *name) {
    Queue *q = calloc(1, sizeof *q);
    q->name = wdup(name); q->processor = wdup(u"winprint"); q->datatype = wdup(u"RAW");
    q->devmode = new_devmode(name, 0, 1, 1); q->security = build_security(DEFAULT_SECURITY);
    append(&queues, q);
    return q;
}

/* Answers go into the caller's buffer: an array of fixed structs, then the strings and blocks
 * they point to. A pass without a buffer only counts the bytes. */
typedef struct { uint8_t *buffer; DWORD used; } Pack;
static void *put(Pack *p, const void *data, DWORD size) {
    if (!data) return NULL;
    p->used = (p->used + 7) & ~7u;
    void *at = p->buffer ? memcpy(p->buffer + p->used, data, size) : NULL;
    p->used += size;
    return at;
}
static WCHAR *put_text(Pack *p, const WCHAR *s) { return put(p, s, s ? (DWORD)(wlen(s) + 1) * 2 : 0); }
typedef void (*Fill)(Pack *, void *item, void *out);

/* 0 when written, else SHORT_BUFFER with *needed set; nothing to list needs 0 bytes. */
static DWORD answer(void **items, DWORD count, DWORD size, Fill fill, uint8_t *buffer, DWORD capacity, DWORD *needed) {
    PRINTER_INFO_2 scratch; /* the largest fixed struct */
    Pack pack = { NULL, count * size };
    for (DWORD i = 0; i < count; i++) fill(&pack, items[i], &scratch);
    *needed = pack.used;
    if (pack.used > capacity || (pack.used && !buffer)) return SHORT_BUFFER;
    pack = (Pack){ buffer, count * size };
    for (DWORD i = 0; i < count; i++) fill(&pack, items[i], buffer + i * size);
    return 0;
}

static void fill_info2(Pack *p, void *item, void *out) {
    Queue *q = item;
    *(PRINTER_INFO_2 *)out = (PRINTER_INFO_2){ NULL, put_text(p, q->name), put_text(p, q->share), put_text(p, q->port), put_text(p, q->driver),
        put_text(p, q->comment), put_text(p, q->location), put(p, q->devmode, devmode_size(q->devmode)), put_text(p, q->separator),
        put_text(p, q->processor), put_text(p, q->datatype), put_text(p, q->parameters), put(p, q->security, GetSecurityDescriptorLength(q->security)),
        q->attributes, q->priority, q->default_priority, q->start_time, q->until_time, q->status, 0, 0 };
}
static void fill_info3(Pack *p, void *item, void *out) { Queue *q = item; *(void **)out = put(p, q->security, GetSecurityDescriptorLength(q->security)); }
static void fill_info7(Pack *p, void *item, void *out) { *(PRINTER_INFO_7 *)out = (PRINTER_INFO_7){ NULL, ((Queue *)item)->attributes & PUBLISHED ? 1 : 4 }; (void)p; }
static void fill_info8(Pack *p, void *item, void *out) { Queue *q = item; *(void **)out = put(p, q->devmode, devmode_size(q->devmode)); }
static void fill_info9(Pack *p, void *item, void *out) { Queue *q = item; *(void **)out = put(p, q->user_devmode, devmode_size(q->user_devmode)); }
static void fill_port2(Pack *p, void *item, void *out) {
    Port *port = item;
    const WCHAR *monitor = port->tcp ? u"Standard TCP/IP Port" : u"Local Port";
    *(PORT_INFO_2 *)out = (PORT_INFO_2){ put_text(p, port->data.sztPortName), put_text(p, monitor), put_text(p, monitor), 1, 0 };
}
static void fill_name(Pack *p, void *item, void *out) { *(WCHAR **)out = put_text(p, ((Name *)item)->text); }
static void fill_value(Pack *p, void *item, void *out) {
    Value *v = item;
    *(PRINTER_ENUM_VALUES *)out = (PRINTER_ENUM_VALUES){ put_text(p, v->name), (DWORD)(wlen(v->name) + 1) * 2, v->type, put(p, v->data, v->size), v->size };
}

/* The items of a list as an array. */
static DWORD gather(void *list, void ***items) {
    DWORD count = 0;
    for (void **i = list; i; i = *i) count++;
    *items = malloc((count ? count : 1) * sizeof(void *));
    count = 0;
    for (void **i = list; i; i = *i) (*items)[count++] = i;
    return count;
}

static BOOL enumerate(void *list, DWORD size, Fill fill, uint8_t *buffer, DWORD capacity, DWORD *needed, DWORD *returned) {
    void **items;
    DWORD count = gather(list, &items), status = answer(items, count, size, fill, buffer, capacity, needed);
    free(items);
    *returned = status ? 0 : count;
    return status ? fail(status) : ok();
}

BOOL EnumPrintersW(DWORD flags, const WCHAR *name, DWORD level, uint8_t *buffer, DWORD capacity, DWORD *needed, DWORD *returned) {
    (void)flags; (void)name;
    if (level != 2) return fail(BAD_LEVEL);
    return enumerate(queues, sizeof(PRINTER_INFO_2), fill_info2, buffer, capacity, needed, returned);
}

BOOL EnumPortsW(const WCHAR *server, DWORD level, uint8_t *buffer, DWORD capacity, DWORD *needed, DWORD *returned) {
    (void)server;
    if (level != 2) return fail(BAD_LEVEL);
    return enumerate(ports, sizeof(PORT_INFO_2), fill_port2, buffer, capacity, needed, returned);
}

BOOL EnumPrinterDriversW(const WCHAR *server, const WCHAR *environment, DWORD level, uint8_t *buffer, DWORD capacity, DWORD *needed, DWORD *returned) {
    (void)server; (void)environment;
    if (level != 1) return fail(BAD_LEVEL);
    return enumerate(drivers, sizeof(WCHAR *), fill_name, buffer, capacity, needed, returned);
}

BOOL OpenPrinterW(const WCHAR *name, Handle **handle, void *defaults) {
    (void)defaults;
    Handle h = { QUEUE, NULL, NULL };
    const WCHAR *port = after(name, u",XcvPort ");
    if (same(name, u",XcvMonitor Standard TCP/IP Port")) h.kind = MONITOR;
    else if (port) { h.kind = XCV_PORT; h.port = find_port(port); }
    else h.queue = find_queue(name);
    *handle = NULL;
    if (h.kind != MONITOR && !h.queue && !h.port) return fail(BAD_PRINTER_NAME);
    *handle = memcpy(malloc(sizeof h), &h, sizeof h);
    return ok();
}

BOOL ClosePrinter(Handle *handle) {
    if (!handle) return fail(BAD_HANDLE);
    free(handle);
    return ok();
}

static Queue *queue_of(Handle *handle) { return handle && handle->kind == QUEUE ? handle->queue : NULL; }

BOOL DeletePrinter(Handle *handle) {
    Queue *q = queue_of(handle), **at = &queues;
    while (*at && *at != q) at = &(*at)->next;
    if (!q || !*at) return fail(BAD_HANDLE);
    *at = q->next; /* The queue's memory stays, as other handles may still point at it. */
    handle->queue = NULL;
    return ok();
}

BOOL GetPrinterW(Handle *handle, DWORD level, uint8_t *buffer, DWORD capacity, DWORD *needed) {
    static const Fill fills[] = { [2] = fill_info2, [3] = fill_info3, [7] = fill_info7, [8] = fill_info8, [9] = fill_info9 };
    Queue *q = queue_of(handle);
    *needed = 0;
    if (!q) return fail(BAD_HANDLE);
    if (level > 9 || !fills[level]) return fail(BAD_LEVEL);
    void *items[] = { q };
    DWORD size = level == 2 ? sizeof(PRINTER_INFO_2) : level == 7 ? sizeof(PRINTER_INFO_7) : sizeof(void *);
    DWORD status = answer(items, 1, size, fills[level], buffer, capacity, needed);
    return status ? fail(status) : ok();
}

static int ports_exist(const WCHAR *list) {
    /* A queue's port field may name several ports, separated by commas. */
    WCHAR *copy = wdup(list), *name = copy;
    int found = copy && *copy;
    for (WCHAR *c = copy; found && *c; c++) if (*c == ',') { *c = 0; found = find_port(name) != NULL; name = c + 1; }
    found = found && find_port(name);
    free(copy);
    return found;
}

static void set_fields(Queue *q, const PRINTER_INFO_2 *info) {
    replace(&q->share, info->pShareName); replace(&q->port, info->pPortName); replace(&q->driver, info->pDriverName);
    replace(&q->comment, info->pComment); replace(&q->location, info->pLocation); replace(&q->separator, info->pSepFile);
    replace(&q->processor, info->pPrintProcessor); replace(&q->datatype, info->pDatatype); replace(&q->parameters, info->pParameters);
    q->attributes = info->Attributes; q->priority = info->Priority; q->default_priority = info->DefaultPriority;
    q->start_time = info->StartTime; q->until_time = info->UntilTime;
    if (info->pDevMode) { free(q->devmode); q->devmode = copy_bytes(info->pDevMode, devmode_size(info->pDevMode)); }
    if (info->pSecurityDescriptor) { free(q->security); q->security = copy_bytes(info->pSecurityDescriptor, GetSecurityDescriptorLength(info->pSecurityDescriptor)); }
}

Handle *AddPrinterW(const WCHAR *server, DWORD level, const PRINTER_INFO_2 *info) {
    (void)server;
    Handle *handle;
    if (level != 2) { errno = BAD_LEVEL; return NULL; }
    if (find_queue(info->pPrinterName)) { errno = PRINTER_EXISTS; return NULL; }
    if (!find_name(drivers, info->pDriverName)) { errno = UNKNOWN_DRIVER; return NULL; }
    if (!ports_exist(info->pPortName)) { errno = UNKNOWN_PORT; return NULL; }
    if (info->pSecurityDescriptor && !IsValidSecurityDescriptor(info->pSecurityDescriptor)) { errno = BAD_SECURITY; return NULL; }
    Queue *q = new_queue(info->pPrinterName);
    set_fields(q, info);
    OpenPrinterW(q->name, &handle, NULL);
    return handle;
}

BOOL SetPrinterW(Handle *handle, DWORD level, void *info, DWORD command) {
    Queue *q = queue_of(handle);
    (void)command;
    if (!q) return fail(BAD_HANDLE);
    void *pointer = level == 2 || level == 7 ? NULL : *(void **)info;
    switch (level) {
    case 2: set_fields(q, info); break;
    case 3:
        if (!IsValidSecurityDescriptor(pointer)) return fail(BAD_SECURITY);
        free(q->security); q->security = copy_bytes(pointer, GetSecurityDescriptorLength(pointer));
        break;
    case 7:
        if (((PRINTER_INFO_7 *)info)->dwAction == 1) q->attributes |= PUBLISHED;
        else if (((PRINTER_INFO_7 *)info)->dwAction == 4) q->attributes &= ~PUBLISHED;
        break;
    case 8: if (pointer) { free(q->devmode); q->devmode = copy_bytes(pointer, devmode_size(pointer)); } break;
    case 9: free(q->user_devmode); q->user_devmode = copy_bytes(pointer, devmode_size(pointer)); break;
    default: return fail(BAD_LEVEL);
    }
    return ok();
}

int DocumentPropertiesW(void *window, Handle *handle, const WCHAR *name, uint8_t *output, const uint8_t *input, DWORD mode) {
    (void)window; (void)name;
    Queue *q = queue_of(handle);
    if (!q) return -1;
    DWORD size = devmode_size(q->devmode);
    if (mode == 0) return (int)size;
    /* DM_OUT_BUFFER (2) writes the settings, taken from the input with DM_IN_BUFFER (8): the
     * stand-in driver accepts every setting of a DEVMODE that fits its own size. */
    const uint8_t *settings = (mode & 8) && input ? input : q->devmode;
    if (devmode_size(settings) > size) return -1;
    if (mode & 2) memcpy(output, settings, devmode_size(settings));
    return 1;
}

static int key_exists(Queue *q, const WCHAR *key) { return !!find_name(q->keys, key); }

DWORD EnumPrinterDataExW(Handle *handle, const WCHAR *key, uint8_t *buffer, DWORD capacity, DWORD *needed, DWORD *returned) {
    Queue *q = queue_of(handle);
    *needed = *returned = 0;
    if (!q) return BAD_HANDLE;
    if (!key_exists(q, key)) return NOT_FOUND;
    void **items;
    DWORD count = gather(q->values, &items), kept = 0;
    for (DWORD i = 0; i < count; i++) if (same(((Value *)items[i])->key, key)) items[kept++] = items[i];
    DWORD status = answer(items, kept, sizeof(PRINTER_ENUM_VALUES), fill_value, buffer, capacity, needed);
    free(items);
    if (status) return MORE_DATA;
    *returned = kept;
    return 0;
}

DWORD EnumPrinterKeyW(Handle *handle, const WCHAR *key, WCHAR *buffer, DWORD capacity, DWORD *needed) {
    /* The direct subkeys of key as a multi-string: each name and its terminator, then one more. */
    Queue *q = queue_of(handle);
    *needed = 0;
    if (!q) return BAD_HANDLE;
    if (!key_exists(q, key)) return NOT_FOUND;
    for (int pass = 0; pass < 2; pass++) {
        DWORD used = 0;
        for (Name *k = q->keys; k; k = k->next) {
            const WCHAR *child = after(k->text, key);
            if (!child || *child != '\\' || !child[1]) continue;
            size_t length = wlen(++child), i = 0;
            while (i < length && child[i] != '\\') i++;
            if (i < length) continue;
            if (pass) memcpy(buffer + used, child, (length + 1) * 2);
            used += (DWORD)length + 1;
        }
        if (!used) return 0;
        if (pass) { buffer[used] = 0; return 0; }
        *needed = (used + 1) * 2;
        if (*needed > capacity || !buffer) return MORE_DATA;
    }
    return 0;
}

static void add_key(Queue *q, const WCHAR *path) {
    /* Adds the key and each of its parents that is missing. */
    WCHAR *copy = wdup(path);
    for (size_t i = 0, n = wlen(copy); i <= n; i++) {
        if (copy[i] != '\\' && copy[i] != 0) continue;
        WCHAR kept = copy[i];
        copy[i] = 0;
        if (!key_exists(q, copy)) append(&q->keys, new_name(copy));
        copy[i] = kept;
    }
    free(copy);
}

DWORD SetPrinterDataExW(Handle *handle, const WCHAR *key, const WCHAR *name, DWORD type, const uint8_t *data, DWORD size) {
    Queue *q = queue_of(handle);
    if (!q) return BAD_HANDLE;
    if (!key || !*key || !name) return BAD_PARAMETER;
    add_key(q, key);
    Value *v = q->values;
    while (v && !(same(v->key, key) && same(v->name, name))) v = v->next;
    if (!v) { v = calloc(1, sizeof *v); v->key = wdup(key); v->name = wdup(name); append(&q->values, v); }
    free(v->data);
    v->type = type; v->size = size; v->data = copy_bytes(data ? data : (const uint8_t *)"", size);
    return 0;
}

static Port *add_port(const WCHAR *name) {
    Port *p = calloc(1, sizeof *p);
    memcpy(p->data.sztPortName, name, 2 * (wlen(name) < 63 ? wlen(name) : 63));
    append(&ports, p);
    return p;
}

BOOL XcvDataW(Handle *handle, const WCHAR *command, const uint8_t *input, DWORD input_size, uint8_t *output, DWORD output_size, DWORD *needed, DWORD *status) {
    if (!handle || handle->kind == QUEUE) return fail(BAD_HANDLE);
    *needed = 0; *status = NOT_SUPPORTED;
    if (handle->kind == MONITOR && same(command, u"AddPort")) {
        const PORT_DATA_1 *data = (const PORT_DATA_1 *)input;
        if (input_size < sizeof *data) *status = BAD_PARAMETER;
        else if (find_port(data->sztPortName)) *status = ALREADY_EXISTS;
        else { Port *p = add_port(data->sztPortName); p->tcp = 1; p->data = *data; *status = 0; }
    } else if (handle->kind == MONITOR && same(command, u"DeletePort")) {
        Port *p = input_size >= sizeof(DELETE_PORT_DATA_1) ? find_port(((const DELETE_PORT_DATA_1 *)input)->psztPortName) : NULL, **at = &ports;
        while (*at && *at != p) at = &(*at)->next;
        if (p) *at = p->next;
        *status = p ? 0 : UNKNOWN_PORT;
    } else if (handle->kind == XCV_PORT && same(command, u"GetConfigInfo") && handle->port->tcp) {
        *needed = sizeof(PORT_DATA_1);
        if (output_size < sizeof(PORT_DATA_1)) *status = SHORT_BUFFER;
        else { memcpy(output, &handle->port->data, sizeof(PORT_DATA_1)); *status = 0; }
    }
    return ok();
}

DWORD NetShareEnum(const WCHAR *server, DWORD level, uint8_t **buffer, DWORD max_length, DWORD *read, DWORD *total, DWORD *resume) {
    /* Level 0 lists share names: the shares of the seed, then those of shared queues. */
    (void)server; (void)max_length; (void)resume;
    *buffer = NULL; *read = *total = 0;
    if (level != 0) return BAD_LEVEL;
    Name *names = NULL;
    for (Name *s = shares; s; s = s->next) append(&names, new_name(s->text));
    for (Queue *q = queues; q; q = q->next) if ((q->attributes & SHARED) && wlen(q->share)) append(&names, new_name(q->share));
    void **items;
    DWORD count = gather(names, &items), size;
    answer(items, count, sizeof(WCHAR *), fill_name, NULL, 0, &size);
    if (count) { *buffer = malloc(size); answer(items, count, sizeof(WCHAR *), fill_name, *buffer, size, &size); }
    *read = *total = count;
    for (DWORD i = 0; i < count; i++) { free(((Name *)items[i])->text); free(items[i]); }
    free(items);
    return 0;
}

DWORD NetApiBufferFree(void *buffer) { free(buffer); return 0; }

/* The privilege calls: the process token is a marker, and the printer administration privilege
 * is granted only to root, as Windows grants it only to an administrator. */
static int token;
void *GetCurrentProcess(void) { return (void *)(intptr_t)-1; }
BOOL CloseHandle(void *handle) { return handle ? ok() : fail(BAD_HANDLE); }
BOOL OpenProcessToken(void *process, DWORD access, void **result) { (void)process; (void)access; *result = &token; return ok(); }

BOOL LookupPrivilegeValueW(const WCHAR *system, const WCHAR *name, LUID *id) {
    (void)system;
    if (!same(name, u"SeLoadDriverPrivilege")) return fail(NO_SUCH_PRIVILEGE);
    *id = (LUID){ 10, 0 };
    return ok();
}

BOOL AdjustTokenPrivileges(void *handle, BOOL disable_all, const TOKEN_PRIVILEGES *state, DWORD size, TOKEN_PRIVILEGES *previous, DWORD *needed) {
    (void)disable_all; (void)size;
    if (handle != &token) return fail(BAD_HANDLE);
    if (previous) *previous = (TOKEN_PRIVILEGES){ 1, state->Luid, 0 };
    if (needed) *needed = sizeof *previous;
    errno = geteuid() == 0 ? 0 : NOT_ALL_ASSIGNED;
    return 1;
}

/* The seed: "driver NAME", "share NAME", "port NAME" and "printer NAME" lines, each port or printer
 * followed by indented "field=value" lines; see printers.txt. */
static const struct { const char *name; size_t at; } text_fields[] = { { "share", offsetof(Queue, share) }, { "port", offsetof(Queue, port) },
    { "driver", offsetof(Queue, driver) }, { "comment", offsetof(Queue, comment) }, { "location", offsetof(Queue, location) },
    { "separator", offsetof(Queue, separator) }, { "processor", offsetof(Queue, processor) }, { "datatype", offsetof(Queue, datatype) },
    { "parameters", offsetof(Queue, parameters) } };
static const struct { const char *name; size_t at; } number_fields[] = { { "attributes", offsetof(Queue, attributes) },
    { "priority", offsetof(Queue, priority) }, { "defaultpriority", offsetof(Queue, default_priority) }, { "starttime", offsetof(Queue, start_time) },
    { "untiltime", offsetof(Queue, until_time) }, { "status", offsetof(Queue, status) } };
static const struct { const char *name; size_t at; } port_fields[] = { { "protocol", offsetof(PORT_DATA_1, dwProtocol) },
    { "number", offsetof(PORT_DATA_1, dwPortNumber) }, { "snmp", offsetof(PORT_DATA_1, dwSNMPEnabled) }, { "index", offsetof(PORT_DATA_1, dwSNMPDevIndex) },
    { "doublespool", offsetof(PORT_DATA_1, dwDoubleSpool) } };

static void copy_text(WCHAR *field, size_t capacity, const char *text) {
    size_t length = strnlen(text, capacity - 1);
    for (size_t i = 0; i < length; i++) field[i] = (unsigned char)text[i];
    field[length] = 0;
}

static void set_port_field(Port *p, const char *field, const char *value) {
    PORT_DATA_1 *d = &p->data;
    if (!strcmp(field, "host")) { copy_text(d->sztHostAddress, 49, value); p->tcp = 1; }
    else if (!strcmp(field, "queue")) copy_text(d->sztQueue, 33, value);
    else if (!strcmp(field, "community")) copy_text(d->sztSNMPCommunity, 33, value);
    for (size_t i = 0; i < sizeof port_fields / sizeof *port_fields; i++)
        if (!strcmp(field, port_fields[i].name)) *(DWORD *)((uint8_t *)d + port_fields[i].at) = (DWORD)strtoul(value, NULL, 0);
}

static void set_queue_field(Queue *q, const char *field, char *value) {
    unsigned extra, orientation, copies;
    for (size_t i = 0; i < sizeof text_fields / sizeof *text_fields; i++)
        if (!strcmp(field, text_fields[i].name)) { WCHAR **at = (WCHAR **)((uint8_t *)q + text_fields[i].at); free(*at); *at = widen(value); }
    for (size_t i = 0; i < sizeof number_fields / sizeof *number_fields; i++)
        if (!strcmp(field, number_fields[i].name)) *(DWORD *)((uint8_t *)q + number_fields[i].at) = (DWORD)strtoul(value, NULL, 0);
    if (!strcmp(field, "security")) { free(q->security); q->security = build_security(value); }
    else if (!strcmp(field, "devmode") && sscanf(value, "%u %u %u", &extra, &orientation, &copies) == 3) { free(q->devmode); q->devmode = new_devmode(q->name, extra, orientation, copies); }
    else if (!strcmp(field, "userdevmode") && sscanf(value, "%u %u %u", &extra, &orientation, &copies) == 3) { free(q->user_devmode); q->user_devmode = new_devmode(q->name, extra, orientation, copies); }
    else if (!strcmp(field, "data")) {
        /* data=KEY|NAME|dword|NUMBER or data=KEY|NAME|sz|TEXT */
        char *name = strchr(value, '|'), *type = name ? strchr(name + 1, '|') : NULL, *text = type ? strchr(type + 1, '|') : NULL;
        if (!text) return;
        *name++ = *type++ = *text++ = 0;
        WCHAR *key = widen(value), *wname = widen(name), *wtext = widen(text);
        DWORD number = (DWORD)strtoul(text, NULL, 0);
        Handle h = { QUEUE, q, NULL };
        if (!strncmp(type, "dword", 5)) SetPrinterDataExW(&h, key, wname, 4, (uint8_t *)&number, 4);
        else SetPrinterDataExW(&h, key, wname, 1, (uint8_t *)wtext, (DWORD)(wlen(wtext) + 1) * 2);
        free(key); free(wname); free(wtext);
    }
}

__attribute__((constructor)) static void load_seed(void) {
    const char *path = getenv("WINSPOOL_SEED");
    FILE *file = path && *path ? fopen(path, "r") : NULL;
    char line[2048];
    Queue *q = NULL;
    Port *p = NULL;
    while (file && fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        char *text = line + strspn(line, " \t"), *split;
        if (!*text || *text == '#') continue;
        if (text == line && (split = strchr(text, ' '))) {
            *split++ = 0;
            WCHAR *name = widen(split);
            q = NULL; p = NULL;
            if (!strcmp(text, "driver")) append(&drivers, new_name(name));
            else if (!strcmp(text, "share")) append(&shares, new_name(name));
            else if (!strcmp(text, "port")) p = add_port(name);
            else if (!strcmp(text, "printer")) q = new_queue(name);
            free(name);
        } else if (text != line && (split = strchr(text, '='))) {
            *split++ = 0;
            if (q) set_queue_field(q, text, split);
            if (p) set_port_field(p, text, split);
        }
    }
    if (file) fclose(file);
}
