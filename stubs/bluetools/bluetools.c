/*
 * bluetools.c - a plain stand-in for the device's native Bluetooth stack, BlueTools.dll,
 * which can't be had here. Mono loads it as libBlueTools.so for the managed library's
 * DllImport("BlueTools.dll") calls and, through a dllmap, for oleaut32.dll's SysFreeString.
 * The managed callers under src/ are its specification.
 *
 * What it models: one local radio (one network) with its local host device, the "server";
 * a neighbourhood of remote devices and their services, read from a text file; services
 * the server advertises listen on 127.0.0.1, and each accepted TCP connection becomes a
 * session whose stream reads and writes that socket; SDP data elements, attributes and
 * service records, kept in memory. Only the functions that the library calls are here.
 *
 * Settings (environment variables):
 *   BLUETOOLS_NEIGHBOURHOOD  path of the neighbourhood file; unset (or empty) means an empty
 *                            neighbourhood. When it is set and the file can't be opened,
 *                            Manager_Create fails (Manager_GetLoadErrorMessage says why), and
 *                            a discovery then reports DeviceError.
 *   BLUETOOLS_PORT           base TCP port, default 9600: a service advertised on RFCOMM
 *                            channel N (1..30) listens on 127.0.0.1:(BLUETOOLS_PORT + N).
 *
 * Neighbourhood file, read anew at every discovery, FindGpsReceivers and ConnectDevice:
 *   # comment lines and blank lines are skipped
 *   device 00:11:22:33:44:55 0x200 gps Name of the device (the rest of the line)
 *   service 0x1106 3 OBEX File Transfer
 * A device line gives the address (six hex bytes, ':' between them), the class of device in
 * hex (its major class is class & 0x1F00), "gps" for a GPS receiver or "-" otherwise, and
 * the name. A service line belongs to the device line above it: the 16-bit service class
 * UUID in hex, the RFCOMM channel, the name. Malformed lines are skipped.
 *
 * Every object handed out starts with a common header: type, refcount, last errors. A
 * function that returns an object returns a new reference; Object_Destroy and the
 * X_Destroy functions release one. Each other function that works on an object (its first
 * argument) first clears that object's error and, on failure, sets a number and a message
 * on it; Object_GetError* only read it, and a failed X_Create puts it on the object it makes.
 * An error belongs to the thread whose call made it: only that thread reads or clears it.
 * Strings go out as BSTR-like UTF-16 (a 4-byte byte count before the text, freed with
 * SysFreeString), but for Service_GetComment's plain UTF-8, and are kept inside as UTF-8.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <errno.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

/* The stand-in's own version, reported for both the API and the stack. */
#define VERSION_MAJOR 1
#define VERSION_MINOR 0
#define VERSION_BUILD 0
#define VERSION_REVISION 0

#define DEFAULT_PORT 9600
#define MAX_CHANNEL 30
#define NO_FILE "cannot read the neighbourhood file %s: %s"

/* Error numbers: the managed ErrorCode enum, and the raw numbers it maps to exceptions. */
enum {
    E_ALREADY_OPENED = 2, E_REJECTED = 4, E_PENDING = 6, E_STACK = 12, E_ADDRESS = 13,
    E_DEVICE = 14, E_SDP_TYPE = 15, E_NOT_ADVERTISED = 17,
    E_ARGUMENT = 10003, E_INDEX = 10004, E_CLOSED = 10027
};

/* Event types, as the managed EventType enum. */
enum { EV_SERVICE, EV_CONNECTION_FAILED, EV_FOUND, EV_DONE, EV_LOST, EV_STARTED, EV_ERROR,
       EV_SESSION };

/* SDP data element types; the numbers are SDP's own type descriptors too. */
enum { DT_NULL, DT_UINT, DT_SINT, DT_UUID, DT_STR, DT_BOOL, DT_SEQ, DT_ALT, DT_URL };

enum { RADIO_OFF, RADIO_CONNECTABLE, RADIO_DISCOVERABLE };

enum { O_MGR = 1, O_NET, O_LIST, O_DEV, O_ADDR, O_SVC, O_REC, O_ATTR, O_DE, O_SES, O_PROV,
       O_SINK, O_EVT };

/* ---- objects, references, errors ---- */

/* An object's last error, one per thread: the thread whose call made it sees it. */
typedef struct terr { struct terr *next; pthread_t tid; int code; char *msg; } terr;

typedef struct obj {
    int type, refs;
    terr *errs;
    void (*fini)(struct obj *);
} obj;

/* g_lock guards the object graph; g_errlock only the error lists (taken after g_lock). */
static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_mutex_t g_errlock = PTHREAD_MUTEX_INITIALIZER;
#define LOCK() pthread_mutex_lock(&g_lock)
#define UNLOCK() pthread_mutex_unlock(&g_lock)
#define ERR_LOCK() pthread_mutex_lock(&g_errlock)
#define ERR_UNLOCK() pthread_mutex_unlock(&g_errlock)
#define SINK_LOCK(k) pthread_mutex_lock(&(k)->mu)
#define SINK_UNLOCK(k) pthread_mutex_unlock(&(k)->mu)

static void *obj_new(size_t size, int type, void (*fini)(obj *)) {
    obj *o = calloc(1, size);
    o->type = type;
    o->refs = 1;
    o->fini = fini;
    return o;
}

static void *ref(void *p) {
    if (p) __atomic_add_fetch(&((obj *)p)->refs, 1, __ATOMIC_RELAXED);
    return p;
}

/* Releases one reference. Finalizers never take g_lock, so this may run under it. */
static void unref(void *p) {
    obj *o = p;
    if (!o || __atomic_sub_fetch(&o->refs, 1, __ATOMIC_ACQ_REL) != 0) return;
    if (o->fini) o->fini(o);
    for (terr *t = o->errs, *next; t; t = next) { next = t->next; free(t->msg); free(t); }
    free(o);
}

/* The calling thread's entry in o's error list, or where it would go (under g_errlock). */
static terr **terr_at(obj *o) {
    terr **t = &o->errs;
    while (*t && !pthread_equal((*t)->tid, pthread_self())) t = &(*t)->next;
    return t;
}

static void clr(void *p) {
    obj *o = p;
    if (!o) return;
    ERR_LOCK();
    terr **at = terr_at(o), *t = *at;
    if (t) { *at = t->next; free(t->msg); free(t); }
    ERR_UNLOCK();
}

static void __attribute__((format(printf, 3, 4))) set_err(void *p, int code, const char *fmt, ...) {
    obj *o = p;
    char buf[512];
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(buf, sizeof buf, fmt, ap);
    va_end(ap);
    clr(o);
    terr *t = malloc(sizeof *t);
    t->tid = pthread_self();
    t->code = code;
    t->msg = strdup(buf);
    ERR_LOCK();
    t->next = o->errs;
    o->errs = t;
    ERR_UNLOCK();
}

static void version(int *major, int *minor, int *build, int *revision) {
    *major = VERSION_MAJOR;
    *minor = VERSION_MINOR;
    *build = VERSION_BUILD;
    *revision = VERSION_REVISION;
}

/* Reads and writes of the plain settings kept on objects. */
static int get_int(void *o, int *field) { clr(o); LOCK(); int v = *field; UNLOCK(); return v; }
static void set_int(void *o, int *field, int v) { clr(o); LOCK(); *field = v; UNLOCK(); }

/* ---- strings ---- */

/* UTF-16 (NUL-terminated, may be NULL) to a malloc'd UTF-8 string. */
static char *u8_of(const uint16_t *s) {
    static const uint8_t lead[4] = { 0, 0xC0, 0xE0, 0xF0 };
    size_t n = 0;
    while (s && s[n]) n++;
    char *out = malloc(3 * n + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        int more = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;   /* continuation bytes */
        *p++ = lead[more] | c >> (6 * more);
        while (more--) *p++ = 0x80 | (c >> (6 * more) & 0x3F);
    }
    *p = 0;
    return out;
}

/* UTF-8 to a BSTR-like UTF-16 string; *units gets its length in UTF-16 units. */
static uint16_t *bstr_n(const char *s, int *units) {
    if (!s) return NULL;
    const unsigned char *p = (const unsigned char *)s;
    char *mem = malloc(4 + 2 * strlen(s) + 2);
    uint16_t *out = (uint16_t *)(mem + 4);
    uint32_t k = 0;
    while (*p) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (c >= 0x80 && c < 0xC0) c = 0xFFFD;
        else if (extra) c &= 0x3F >> extra;
        while (extra-- > 0 && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (c >= 0x10000) {
            c -= 0x10000;
            out[k++] = 0xD800 | c >> 10;
            out[k++] = 0xDC00 | (c & 0x3FF);
        } else {
            out[k++] = c;
        }
    }
    out[k] = 0;
    memcpy(mem, &(uint32_t){ 2 * k }, 4);
    if (units) *units = k;
    return out;
}

static uint16_t *bstr(const char *s) { return bstr_n(s, NULL); }

int SysFreeString(void *s) { if (s) free((char *)s - 4); return 0; }

/* The length in UTF-16 units of a UTF-8 string. */
static int u16_len(const char *s) { int n = 0; SysFreeString(bstr_n(s, &n)); return n; }

/* ---- lists (networks, devices, data elements, attributes share this) ---- */

typedef struct list { obj h; int n, cap; obj **v; } list;

static void list_fini(obj *o) {
    list *l = (list *)o;
    for (int i = 0; i < l->n; i++) unref(l->v[i]);
    free(l->v);
}

static list *list_new(void) { return obj_new(sizeof(list), O_LIST, list_fini); }

/* Inserts at i, retaining p. */
static void list_ins(list *l, int i, void *p) {
    if (l->n == l->cap) {
        l->cap = l->cap ? 2 * l->cap : 8;
        l->v = realloc(l->v, l->cap * sizeof *l->v);
    }
    memmove(l->v + i + 1, l->v + i, (l->n - i) * sizeof *l->v);
    l->v[i] = ref(p);
    l->n++;
}

static void list_add(list *l, void *p) { list_ins(l, l->n, p); }

/* Adds p and drops the caller's reference: the list takes it over. */
static void list_take(list *l, void *p) { list_add(l, p); unref(p); }

static void list_del(list *l, int i) {
    obj *p = l->v[i];
    memmove(l->v + i, l->v + i + 1, (l->n - i - 1) * sizeof *l->v);
    l->n--;
    unref(p);
}

static int list_find(list *l, void *p) {
    for (int i = 0; i < l->n; i++)
        if (l->v[i] == p) return i;
    return -1;
}

static list *list_copy(list *src) {
    list *l = list_new();
    for (int i = 0; i < src->n; i++) list_add(l, src->v[i]);
    return l;
}

/* Count and item of a list held at *lp by owner; errors go on the owner. */
static int count(void *owner, list **lp) {
    if (!owner) return 0;
    clr(owner);
    LOCK(); int n = *lp ? (*lp)->n : 0; UNLOCK();
    return n;
}

static void *item(void *owner, list **lp, int i) {
    if (!owner) return NULL;
    clr(owner);
    LOCK();
    list *l = *lp;
    int n = l ? l->n : 0;
    void *p = i >= 0 && i < n ? ref(l->v[i]) : NULL;
    UNLOCK();
    if (!p) set_err(owner, E_INDEX, "index %d is out of range (count %d)", i, n);
    return p;
}

/* ---- addresses ---- */

typedef struct { obj h; char *text; int ok; uint8_t b[6]; } addr;   /* ok: b holds the bytes */

static void addr_fini(obj *o) { free(((addr *)o)->text); }

static int hex_digit(int c) {
    return c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10
         : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
}

/* "AA:BB:CC:DD:EE:FF", either case, to six bytes; 0 when malformed. */
static int addr_parse(const char *s, uint8_t b[6]) {
    if (strlen(s) != 17) return 0;
    for (int i = 0; i < 6; i++) {
        int hi = hex_digit(s[3 * i]), lo = hex_digit(s[3 * i + 1]);
        if (hi < 0 || lo < 0 || (i < 5 && s[3 * i + 2] != ':')) return 0;
        b[i] = hi << 4 | lo;
    }
    return 1;
}

static void addr_format(char out[18], const uint8_t b[6]) {
    snprintf(out, 18, "%02X:%02X:%02X:%02X:%02X:%02X", b[0], b[1], b[2], b[3], b[4], b[5]);
}

/* Takes over text. */
static addr *addr_new(char *text) {
    addr *a = obj_new(sizeof(addr), O_ADDR, addr_fini);
    a->text = text;
    a->ok = addr_parse(text, a->b);
    return a;
}

addr *Address_Create(const uint16_t *text) { return addr_new(u8_of(text)); }

uint16_t *Address_ToString(addr *a) {
    char buf[18];
    clr(a);
    if (!a->ok) return bstr(a->text);
    addr_format(buf, a->b);
    return bstr(buf);
}

/* ---- data elements ---- */

typedef struct {
    obj h;
    int type, size;
    uint64_t v;      /* integers and booleans */
    uint8_t g[16];   /* UUID, in .NET's Guid byte layout */
    char *s;         /* string or URL, UTF-8 */
    list *l;         /* sequence or alternative */
} de;

static const char *type_name(int t) {
    static const char *names[] = { "Null", "UnsignedInteger", "SignedInteger",
        "UniversallyUniqueIdentifier", "String", "Boolean", "DataElementSequence",
        "DataElementAlternative", "UniversalResourceLocator" };
    return t >= DT_NULL && t <= DT_URL ? names[t] : "unknown";
}

static void de_fini(obj *o) { de *d = (de *)o; free(d->s); unref(d->l); }

static de *de_new(int type, int size) {
    de *d = obj_new(sizeof(de), O_DE, de_fini);
    d->type = type;
    d->size = size;
    if (type == DT_SEQ || type == DT_ALT) d->l = list_new();
    return d;
}

static de *de_uint(int size, uint64_t v) { de *d = de_new(DT_UINT, size); d->v = v; return d; }

static de *de_uuid(const uint8_t g[16]) {
    de *d = de_new(DT_UUID, 16);
    memcpy(d->g, g, 16);
    return d;
}

/* A 16-bit Bluetooth UUID on the base UUID, in the Guid byte layout. */
static void uuid16(uint8_t g[16], int x) {
    static const uint8_t base[16] = { 0, 0, 0, 0, 0, 0, 0x00, 0x10,
                                      0x80, 0x00, 0x00, 0x80, 0x5F, 0x9B, 0x34, 0xFB };
    memcpy(g, base, 16);
    g[0] = x & 0xFF;
    g[1] = x >> 8 & 0xFF;
}

static de *de_uuid16(int x) { uint8_t g[16]; uuid16(g, x); return de_uuid(g); }
static de *de_str(const char *s) { de *d = de_new(DT_STR, u16_len(s)); d->s = strdup(s); return d; }

/* A sequence holding l; takes over the reference to l. */
static de *de_seq(list *l) { de *d = de_new(DT_NULL, 0); d->type = DT_SEQ; d->l = l; return d; }

/* Gives d a new type and value; takes over s and l. */
static void de_set(de *d, int type, int size, uint64_t v, char *s, const uint8_t *g, list *l) {
    clr(d);
    LOCK();
    char *old_s = d->s;
    list *old_l = d->l;
    d->type = type;
    d->size = size;
    d->v = v;
    d->s = s;
    d->l = l;
    if (g) memcpy(d->g, g, 16);
    UNLOCK();
    free(old_s);
    unref(old_l);
}

/* For getters: 1 when d has the type, else InvalidSdpType on d. */
static int de_want(de *d, int type) {
    clr(d);
    LOCK(); int t = d->type; UNLOCK();
    if (t == type) return 1;
    set_err(d, E_SDP_TYPE, "the data element is %s, not %s", type_name(t), type_name(type));
    return 0;
}

static uint64_t de_int(de *d, int type) {
    if (!de_want(d, type)) return 0;
    LOCK(); uint64_t v = d->v; UNLOCK();
    return v;
}

static uint16_t *de_text(de *d, int type) {
    if (!de_want(d, type)) return NULL;
    LOCK(); uint16_t *s = bstr(d->s); UNLOCK();
    return s;
}

static list *de_list(de *d, int type) {
    if (!de_want(d, type)) return NULL;
    LOCK(); list *l = ref(d->l); UNLOCK();
    return l;
}

static void de_set_int(de *d, int type, int size, uint64_t v) {
    de_set(d, type, size, v, NULL, NULL, NULL);
}

static void de_set_text(de *d, int type, const uint16_t *s) {
    int n = 0;
    while (s && s[n]) n++;
    de_set(d, type, n, 0, u8_of(s), NULL, NULL);
}

static void de_set_list(de *d, int type, list *l) {
    if (!l) { clr(d); set_err(d, E_ARGUMENT, "no data element list"); return; }
    de_set(d, type, 0, 0, NULL, NULL, ref(l));
}

de *DataElement_Create(int type, int size) {
    if (type >= DT_NULL && type <= DT_URL) return de_new(type, size);
    de *d = de_new(DT_NULL, 0);
    set_err(d, E_ARGUMENT, "unknown data element type %d", type);
    return d;
}

de *DataElement_CreateEmpty(void) { return de_new(DT_NULL, 0); }
void DataElement_Destroy(de *d) { unref(d); }
int DataElement_GetType(de *d) { return get_int(d, &d->type); }

/* A sequence's or alternative's size is its live item count. */
int DataElement_GetSize(de *d) {
    clr(d);
    LOCK(); int n = d->l ? d->l->n : d->size; UNLOCK();
    return n;
}

/* Getters check the type only; integers come back cut to the getter's width. */
int DataElement_GetBooleanValue(de *d) { return de_int(d, DT_BOOL) != 0; }
int DataElement_GetInt8(de *d) { return (int8_t)de_int(d, DT_SINT); }
int DataElement_GetInt16(de *d) { return (int16_t)de_int(d, DT_SINT); }
int DataElement_GetInt32(de *d) { return (int32_t)de_int(d, DT_SINT); }
int64_t DataElement_GetInt64(de *d) { return (int64_t)de_int(d, DT_SINT); }
uint8_t DataElement_GetUInt8(de *d) { return (uint8_t)de_int(d, DT_UINT); }
uint32_t DataElement_GetUInt16(de *d) { return (uint16_t)de_int(d, DT_UINT); }
uint32_t DataElement_GetUInt32(de *d) { return (uint32_t)de_int(d, DT_UINT); }
uint64_t DataElement_GetUInt64(de *d) { return de_int(d, DT_UINT); }

/* Setters set the type and size too; signed values are kept sign-extended. */
int DataElement_SetBooleanValue(de *d, int v) { de_set_int(d, DT_BOOL, 1, v != 0); return 1; }
void DataElement_SetInt8(de *d, int v) { de_set_int(d, DT_SINT, 1, (int64_t)(int8_t)v); }
void DataElement_SetInt16(de *d, int v) { de_set_int(d, DT_SINT, 2, (int64_t)(int16_t)v); }
void DataElement_SetInt32(de *d, int v) { de_set_int(d, DT_SINT, 4, (int64_t)v); }
void DataElement_SetInt64(de *d, int64_t v) { de_set_int(d, DT_SINT, 8, v); }
void DataElement_SetUInt8(de *d, uint8_t v) { de_set_int(d, DT_UINT, 1, v); }
void DataElement_SetUInt16(de *d, uint32_t v) { de_set_int(d, DT_UINT, 2, (uint16_t)v); }
void DataElement_SetUInt32(de *d, uint32_t v) { de_set_int(d, DT_UINT, 4, v); }
void DataElement_SetUInt64(de *d, uint64_t v) { de_set_int(d, DT_UINT, 8, v); }

void DataElement_GetGUID(de *d, uint8_t *bytes) {
    if (!de_want(d, DT_UUID)) return;
    LOCK(); memcpy(bytes, d->g, 16); UNLOCK();
}

void DataElement_SetGUID(de *d, const uint8_t *bytes) {
    if (!bytes) { clr(d); set_err(d, E_ARGUMENT, "no GUID bytes"); return; }
    de_set(d, DT_UUID, 16, 0, NULL, bytes, NULL);
}

uint16_t *DataElement_GetStringValue(de *d) { return de_text(d, DT_STR); }
uint16_t *DataElement_GetURLValue(de *d) { return de_text(d, DT_URL); }
void DataElement_SetStringValue(de *d, const uint16_t *s) { de_set_text(d, DT_STR, s); }
void DataElement_SetURLValue(de *d, const uint16_t *s) { de_set_text(d, DT_URL, s); }
list *DataElement_GetSequenceValue(de *d) { return de_list(d, DT_SEQ); }
list *DataElement_GetAlternativeValue(de *d) { return de_list(d, DT_ALT); }
void DataElement_SetSequenceValue(de *d, list *l) { de_set_list(d, DT_SEQ, l); }
void DataElement_SetAlternativeValue(de *d, list *l) { de_set_list(d, DT_ALT, l); }
list *DataElementList_Create(void) { return list_new(); }
int DataElementList_GetCount(list *l) { return count(l, &l); }
list *DataElementList_Get(list *l, int i) { return item(l, &l, i); }

void DataElementList_Add(list *l, de *d) {
    clr(l);
    if (!d) { set_err(l, E_ARGUMENT, "no data element"); return; }
    LOCK(); list_add(l, d); UNLOCK();
}

void DataElementList_Remove(list *l, int i) {
    clr(l);
    LOCK();
    int n = l->n;
    if (i >= 0 && i < n) list_del(l, i);
    UNLOCK();
    if (i < 0 || i >= n) set_err(l, E_INDEX, "index %d is out of range (count %d)", i, n);
}

/* ---- attributes and service records ---- */

typedef struct { obj h; int id; de *val; } attr;
typedef struct { obj h; list *attrs; } rec;   /* attributes by ascending id */

static void attr_fini(obj *o) { unref(((attr *)o)->val); }

static attr *attr_new(int id, de *val) {
    attr *a = obj_new(sizeof(attr), O_ATTR, attr_fini);
    a->id = id;
    a->val = ref(val);
    return a;
}

static void rec_fini(obj *o) { unref(((rec *)o)->attrs); }

static int rec_find(rec *r, int id) {
    for (int i = 0; i < r->attrs->n; i++)
        if (((attr *)r->attrs->v[i])->id == id) return i;
    return -1;
}

static void rec_insert(rec *r, attr *a) {
    int i = 0;
    while (i < r->attrs->n && ((attr *)r->attrs->v[i])->id < a->id) i++;
    list_ins(r->attrs, i, a);
}

static void rec_drop(rec *r, int id) {
    int i = rec_find(r, id);
    if (i >= 0) list_del(r->attrs, i);
}

/* Sets attribute id to val, taking over val. */
static void rec_set(rec *r, int id, de *val) {
    rec_drop(r, id);
    attr *a = attr_new(id, val);
    rec_insert(r, a);
    unref(a);
    unref(val);
}

/* ServiceRecordState (0x0002) counts the record's changes. */
static void rec_bump(rec *r) {
    int i = rec_find(r, 0x0002);
    de *d = i < 0 ? NULL : ((attr *)r->attrs->v[i])->val;
    if (d && d->type == DT_UINT) d->v = (uint32_t)(d->v + 1);
}

attr *Attribute_Create(int id, de *val) {
    if (val) return attr_new(id, val);
    de *d = de_new(DT_NULL, 0);
    attr *a = attr_new(id, d);
    unref(d);
    return a;
}

int Attribute_GetID(attr *a) { clr(a); return a->id; }
de *Attribute_GetDataElement(attr *a) { clr(a); return ref(a->val); }
int AttributeList_GetCount(list *l) { return count(l, &l); }
attr *AttributeList_Get(list *l, int i) { return item(l, &l, i); }
void ServiceRecord_Destroy(rec *r) { unref(r); }

list *ServiceRecord_GetAttributes(rec *r) {
    clr(r);
    LOCK(); list *l = list_copy(r->attrs); UNLOCK();
    return l;
}

attr *ServiceRecord_GetAttribute(rec *r, int id) {
    clr(r);
    LOCK();
    int i = rec_find(r, id);
    attr *a = i < 0 ? NULL : ref(r->attrs->v[i]);
    UNLOCK();
    return a;
}

/* Adding or removing an attribute bumps the record's ServiceRecordState. */
void ServiceRecord_AddAttribute(rec *r, attr *a) {
    clr(r);
    if (!a) { set_err(r, E_ARGUMENT, "no attribute"); return; }
    LOCK();
    int dup = rec_find(r, a->id) >= 0;
    if (!dup) { rec_insert(r, a); rec_bump(r); }
    UNLOCK();
    if (dup) set_err(r, E_ARGUMENT, "attribute 0x%04X is already in the record", a->id);
}

void ServiceRecord_RemoveAttribute(rec *r, attr *a) {
    clr(r);
    if (!a) { set_err(r, E_ARGUMENT, "no attribute"); return; }
    LOCK();
    int i = rec_find(r, a->id);
    if (i >= 0) { list_del(r->attrs, i); rec_bump(r); }
    UNLOCK();
    if (i < 0) set_err(r, E_ARGUMENT, "attribute 0x%04X is not in the record", a->id);
}

/* ---- event sink and events ---- */

typedef struct evt {
    obj h;
    struct evt *next;
    int kind, code;   /* code and text: an Error event's error */
    obj *src, *arg;
    char *text;
} evt;

typedef struct sink {
    obj h;
    pthread_mutex_t mu;
    pthread_cond_t cv;
    evt *head, *tail;
    int consumeable, released;
} sink;

static void evt_fini(obj *o) { evt *e = (evt *)o; unref(e->src); unref(e->arg); free(e->text); }

static void drop_events(evt *e) {
    while (e) {
        evt *next = e->next;
        unref(e);
        e = next;
    }
}

static void sink_fini(obj *o) {
    sink *k = (sink *)o;
    drop_events(k->head);
    pthread_mutex_destroy(&k->mu);
    pthread_cond_destroy(&k->cv);
}

static sink *sink_new(void) {
    sink *k = obj_new(sizeof(sink), O_SINK, sink_fini);
    pthread_mutex_init(&k->mu, NULL);
    pthread_cond_init(&k->cv, NULL);
    return k;
}

/* Queues an event; while the sink isn't consumeable, or once released, it is dropped. */
static void post(sink *k, int kind, void *src, void *arg, int code, const char *text) {
    evt *e = obj_new(sizeof(evt), O_EVT, evt_fini);
    e->kind = kind;
    e->code = code;
    e->src = ref(src);
    e->arg = ref(arg);
    e->text = text ? strdup(text) : NULL;
    SINK_LOCK(k);
    if (k->consumeable && !k->released) {
        if (k->tail) k->tail->next = e;
        else k->head = e;
        k->tail = e;
        e = NULL;
        pthread_cond_broadcast(&k->cv);
    }
    SINK_UNLOCK(k);
    unref(e);
}

void EventSink_Destroy(sink *k) { unref(k); }

/* Hands out the oldest event. */
evt *EventSink_Consume(sink *k) {
    clr(k);
    SINK_LOCK(k);
    evt *e = k->head;
    if (e) {
        k->head = e->next;
        if (!k->head) k->tail = NULL;
        e->next = NULL;
    }
    SINK_UNLOCK(k);
    return e;
}

int EventSink_IsEmpty(sink *k) {
    clr(k);
    SINK_LOCK(k); int empty = !k->head; SINK_UNLOCK(k);
    return empty;
}

void EventSink_SetConsumeable(sink *k, int v) {
    clr(k);
    SINK_LOCK(k); k->consumeable = v != 0; SINK_UNLOCK(k);
}

int EventSink_IsConsumeable(sink *k) {
    clr(k);
    SINK_LOCK(k); int v = k->consumeable; SINK_UNLOCK(k);
    return v;
}

/* Blocks until there is an event or a quarter second has passed (1), or the sink is released
 * (0). Returning now and then lets the runtime end the waiting thread when the program ends. */
int EventSink_WaitForEvent(sink *k) {
    struct timespec until;
    clr(k);
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_nsec += 250 * 1000 * 1000;
    if (until.tv_nsec >= 1000000000) { until.tv_sec++; until.tv_nsec -= 1000000000; }
    SINK_LOCK(k);
    while (!k->head && !k->released && pthread_cond_timedwait(&k->cv, &k->mu, &until) == 0) ;
    int ok = !k->released;
    SINK_UNLOCK(k);
    return ok;
}

/* Ends the waits. Nobody consumes the queued events any more: they are dropped, which also
 * frees the networks and sessions they hold (they hold the sink in turn). */
void EventSink_ReleaseEvent(sink *k) {
    clr(k);
    SINK_LOCK(k);
    evt *e = k->head;
    k->head = k->tail = NULL;
    k->released = 1;
    pthread_cond_broadcast(&k->cv);
    SINK_UNLOCK(k);
    drop_events(e);
}

obj *Event_GetSource(evt *e) { clr(e); return ref(e->src); }

/* Reading an Error event's type puts its error on its source, for the reading thread. */
int Event_GetType(evt *e) {
    clr(e);
    if (e->kind == EV_ERROR) set_err(e->src, e->code, "%s", e->text ? e->text : "error");
    return e->kind;
}

obj *Event_GetArgument(evt *e) { clr(e); return ref(e->arg); }

/* ---- devices and services ---- */

typedef struct svc svc;

typedef struct {
    obj h;
    int remote, gps;
    unsigned cls;
    char *name;
    uint8_t b[6];
    list *svcs;   /* a remote device's services; the server's advertised ones */
    sink *sink;   /* the server's: where sessions are announced */
    list *conns;  /* the server's: its sessions' connections, closed with the manager */
} dev;

struct svc {
    obj h;
    int remote, uuid16, ch, policy;
    char *name;
    uint8_t id[16];
    list *classes;   /* service class ids, shared with record attribute 0x0001 */
    rec *rec;
    dev *srv;        /* while advertised: the server (retained), the listener and its thread */
    int lfd;
    pthread_t thr;
};

static void dev_fini(obj *o) {
    dev *d = (dev *)o;
    free(d->name);
    unref(d->svcs);
    unref(d->sink);
    unref(d->conns);
}

static dev *dev_new(int remote, const char *name) {
    dev *d = obj_new(sizeof(dev), O_DEV, dev_fini);
    d->remote = remote;
    d->name = strdup(name);
    d->svcs = list_new();
    return d;
}

static void svc_fini(obj *o) { svc *s = (svc *)o; free(s->name); unref(s->classes); unref(s->rec); }

/* ProtocolDescriptorList: ((L2CAP), (RFCOMM, channel)). */
static de *protocols(int ch) {
    list *all = list_new(), *l2cap = list_new(), *rfcomm = list_new();
    list_take(l2cap, de_uuid16(0x0100));
    list_take(rfcomm, de_uuid16(0x0003));
    list_take(rfcomm, de_uint(1, ch));
    list_take(all, de_seq(l2cap));
    list_take(all, de_seq(rfcomm));
    return de_seq(all);
}

/* A channel adds ProtocolDescriptorList (0x0004) to the record; channel 0 removes it. */
static void svc_set_channel(svc *s, int ch) {
    s->ch = ch;
    if (ch) rec_set(s->rec, 0x0004, protocols(ch));
    else rec_drop(s->rec, 0x0004);
}

static unsigned g_handles;

static svc *svc_new(int remote, const char *name, de *cls) {
    svc *s = obj_new(sizeof(svc), O_SVC, svc_fini);
    s->remote = remote;
    s->name = strdup(name);
    s->lfd = -1;
    s->classes = list_new();
    if (cls) list_add(s->classes, cls);
    if (getentropy(s->id, sizeof s->id) != 0)
        for (int i = 0; i < 16; i++) s->id[i] = random();
    s->id[7] = (s->id[7] & 0x0F) | 0x40;   /* version 4, in the Guid layout */
    s->id[8] = (s->id[8] & 0x3F) | 0x80;
    s->rec = obj_new(sizeof(rec), O_REC, rec_fini);
    s->rec->attrs = list_new();
    unsigned handle = 0x10000 + __atomic_add_fetch(&g_handles, 1, __ATOMIC_RELAXED);
    rec_set(s->rec, 0x0000, de_uint(4, handle));
    rec_set(s->rec, 0x0001, de_seq(ref(s->classes)));
    rec_set(s->rec, 0x0002, de_uint(4, 0));
    rec_set(s->rec, 0x0003, de_uuid(s->id));
    rec_set(s->rec, 0x0100, de_str(name));
    return s;
}

int Entity_IsRemote(obj *o) {
    clr(o);
    return o && ((o->type == O_DEV && ((dev *)o)->remote)
                 || (o->type == O_SVC && ((svc *)o)->remote));
}

int Device_GetServiceCount(dev *d) { return count(d, &d->svcs); }
svc *Device_GetService(dev *d, int i) { return item(d, &d->svcs, i); }

uint16_t *RemoteDevice_GetName(dev *d) {
    clr(d);
    LOCK(); uint16_t *s = bstr(d->name); UNLOCK();
    return s;
}

addr *RemoteDevice_GetAddress(dev *d) {
    char buf[18];
    clr(d);
    addr_format(buf, d->b);
    return addr_new(strdup(buf));
}

/* The service's name, as a UTF-8 string the runtime frees. */
char *Service_GetComment(svc *s) {
    clr(s);
    LOCK(); char *name = strdup(s->name); UNLOCK();
    return name;
}

de *Service_GetServiceClassID(svc *s) {
    clr(s);
    LOCK(); de *d = s->classes->n ? ref(s->classes->v[0]) : NULL; UNLOCK();
    return d;
}

rec *Service_GetServiceRecord(svc *s) { clr(s); return ref(s->rec); }
void Service_GetServiceID(svc *s, uint8_t *bytes) { clr(s); memcpy(bytes, s->id, 16); }
int Service_GetSecurityPolicy(svc *s) { return get_int(s, &s->policy); }
void Service_SetSecurityPolicy(svc *s, int v) { set_int(s, &s->policy, v); }

svc *LocalService_Create(de *cls, const uint16_t *name) {
    char *text = u8_of(name);
    LOCK(); int type = cls ? cls->type : -1; UNLOCK();
    svc *s = svc_new(0, text, type == DT_UUID ? cls : NULL);
    free(text);
    if (type != DT_UUID)
        set_err(s, E_SDP_TYPE, "the service class id is %s, not %s",
                cls ? type_name(type) : "missing", type_name(DT_UUID));
    return s;
}

list *LocalService_GetServiceClassIDList(svc *s) { clr(s); return ref(s->classes); }

/* ---- sessions and their providers (the connection's socket) ---- */

typedef struct { obj h; int fd, closed; } prov;
typedef struct { obj h; prov *p; svc *svc; dev *host, *peer; } ses;

static int prov_closed(prov *p) { return __atomic_load_n(&p->closed, __ATOMIC_ACQUIRE); }

/* Marks the connection closed; shutdown wakes a blocked read. */
static void prov_close(prov *p) {
    if (!__atomic_exchange_n(&p->closed, 1, __ATOMIC_ACQ_REL)) shutdown(p->fd, SHUT_RDWR);
}

static void prov_fini(obj *o) { close(((prov *)o)->fd); }

static void ses_fini(obj *o) {
    ses *x = (ses *)o;
    prov_close(x->p);
    unref(x->p);
    unref(x->svc);
    unref(x->host);
    unref(x->peer);
}

static ses *ses_new(int fd, svc *s, dev *srv, const struct sockaddr_in *peer) {
    char ip[INET_ADDRSTRLEN], name[32];
    unsigned port = ntohs(peer->sin_port);
    inet_ntop(AF_INET, &peer->sin_addr, ip, sizeof ip);
    snprintf(name, sizeof name, "%s:%u", ip, port);
    ses *x = obj_new(sizeof(ses), O_SES, ses_fini);
    x->p = obj_new(sizeof(prov), O_PROV, prov_fini);
    x->p->fd = fd;
    x->svc = ref(s);
    x->host = ref(srv);
    x->peer = dev_new(1, name);
    memcpy(x->peer->b, &peer->sin_addr, 4);
    x->peer->b[4] = port >> 8;
    x->peer->b[5] = port & 0xFF;
    return x;
}

void Session_Destroy(ses *x) { unref(x); }
svc *Session_GetLocalService(ses *x) { clr(x); return ref(x->svc); }
/* The Server wrapper checks the server's own error as it is made, so handing it out clears it. */
dev *Session_GetLocalHost(ses *x) { clr(x); clr(x->host); return ref(x->host); }
dev *Session_GetRemoteDevice(ses *x) { clr(x); return ref(x->peer); }

prov *Session_GetProvider(ses *x) {
    clr(x);
    if (!prov_closed(x->p)) return ref(x->p);
    set_err(x, E_CLOSED, "the connection is closed");
    return NULL;
}

void Session_Close(ses *x) { clr(x); prov_close(x->p); }
int Session_Equals(ses *a, ses *b) { clr(a); return a == b; }

int Provider_Read(prov *p, uint8_t *buf, int offset, int count) {
    ssize_t r = -1;
    clr(p);
    if (!buf || offset < 0 || count < 0) {
        set_err(p, E_ARGUMENT, "bad buffer, offset or count");
        return 0;
    }
    if (count == 0 && !prov_closed(p)) return 0;
    while (!prov_closed(p) && (r = recv(p->fd, buf + offset, count, 0)) < 0 && errno == EINTR)
        ;
    if (r > 0) return (int)r;
    prov_close(p);
    set_err(p, E_CLOSED, "the connection is closed");
    return 0;
}

int Provider_Write(prov *p, const uint8_t *buf, int offset, int count) {
    int done = 0;
    clr(p);
    if (!buf || offset < 0 || count < 0) {
        set_err(p, E_ARGUMENT, "bad buffer, offset or count");
        return 0;
    }
    while (done < count && !prov_closed(p)) {
        ssize_t r = send(p->fd, buf + offset + done, count - done, MSG_NOSIGNAL);
        if (r < 0 && errno == EINTR) continue;
        if (r <= 0) break;
        done += r;
    }
    if (done == count && !prov_closed(p)) return done;
    prov_close(p);
    set_err(p, E_CLOSED, "the connection is closed");
    return done;
}

/* ---- the server: advertising services ---- */

struct listener { svc *s; int fd; };

/* Accepts connections to an advertised service; each one is announced as a session. */
static void *accept_main(void *arg) {
    struct listener ln = *(struct listener *)arg;
    free(arg);
    for (;;) {
        struct sockaddr_in peer;
        socklen_t len = sizeof peer;
        int fd = accept(ln.fd, (struct sockaddr *)&peer, &len);
        if (fd < 0) {
            if (errno == EINTR || errno == ECONNABORTED) continue;
            break;   /* the listener was shut down */
        }
        LOCK();
        dev *srv = ln.s->srv;
        ses *x = srv ? ses_new(fd, ln.s, srv, &peer) : NULL;
        if (x) {
            for (int i = srv->conns->n; i-- > 0; )   /* forgets the closed connections */
                if (prov_closed((prov *)srv->conns->v[i])) list_del(srv->conns, i);
            list_add(srv->conns, x->p);
            post(srv->sink, EV_SESSION, ln.s, x, 0, NULL);
        }
        UNLOCK();
        if (!x) { close(fd); break; }
        unref(x);
    }
    return NULL;
}

static int port_base(void) {
    const char *s = getenv("BLUETOOLS_PORT");
    return s && *s ? atoi(s) : DEFAULT_PORT;
}

/* A socket listening on 127.0.0.1:port, or -1 with the reason in msg. */
static int listen_on(int port, char *msg, size_t msglen) {
    struct sockaddr_in sa = { .sin_family = AF_INET, .sin_port = htons(port) };
    int one = 1, fd = socket(AF_INET, SOCK_STREAM, 0);
    sa.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (fd >= 0 && setsockopt(fd, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one) == 0
        && bind(fd, (struct sockaddr *)&sa, sizeof sa) == 0 && listen(fd, 8) == 0)
        return fd;
    snprintf(msg, msglen, "cannot listen on 127.0.0.1:%d: %s", port, strerror(errno));
    if (fd >= 0) close(fd);
    return -1;
}

static int channel_used(dev *srv, int ch) {
    for (int i = 0; i < srv->svcs->n; i++)
        if (((svc *)srv->svcs->v[i])->ch == ch) return 1;
    return 0;
}

/* Advertises s on channel ch, or on the lowest free one when pick is set. */
static void advertise(dev *srv, svc *s, int ch, int pick) {
    char msg[256] = "";
    int code = 0;
    clr(srv);
    if (!s || s->remote || (!pick && (ch < 1 || ch > MAX_CHANNEL))) {
        set_err(srv, E_ARGUMENT, "a local service is advertised on channel 1..%d", MAX_CHANNEL);
        return;
    }
    LOCK();
    if (pick)
        for (ch = 1; ch <= MAX_CHANNEL && channel_used(srv, ch); ch++) ;
    if (s->srv) {
        code = E_ALREADY_OPENED;
        snprintf(msg, sizeof msg, "the service is already advertised");
    } else if (ch > MAX_CHANNEL || channel_used(srv, ch)) {
        code = E_REJECTED;
        snprintf(msg, sizeof msg, pick ? "no free channel" : "channel %d is taken", ch);
    } else {   /* listen, then a thread accepting the connections */
        int fd = listen_on(port_base() + ch, msg, sizeof msg);
        struct listener *ln = malloc(sizeof *ln);
        ln->s = s;
        ln->fd = fd;
        if (fd >= 0 && pthread_create(&s->thr, NULL, accept_main, ln) != 0) {
            close(fd);
            fd = -1;
            snprintf(msg, sizeof msg, "cannot start the listener thread");
        }
        if (fd < 0) {
            code = E_STACK;
            free(ln);
        } else {
            s->srv = ref(srv);
            s->lfd = fd;
            svc_set_channel(s, ch);
            list_add(srv->svcs, s);
        }
    }
    UNLOCK();
    if (code) set_err(srv, code, "%s", msg);
}

/* Stops advertising s: 0, or -1 when it isn't advertised on srv. */
static int withdraw(dev *srv, svc *s) {
    LOCK();
    int i = s ? list_find(srv->svcs, s) : -1;
    if (i < 0) { UNLOCK(); return -1; }
    dev *held = s->srv;
    int fd = s->lfd;
    pthread_t thr = s->thr;
    s->srv = NULL;
    s->lfd = -1;
    svc_set_channel(s, 0);
    list_del(srv->svcs, i);   /* the caller still holds s */
    UNLOCK();
    shutdown(fd, SHUT_RDWR);
    pthread_join(thr, NULL);
    close(fd);
    unref(held);
    return 0;
}

void Server_Advertise(dev *srv, svc *s) { advertise(srv, s, 0, 1); }
void Server_Advertise2(dev *srv, svc *s, int ch) { advertise(srv, s, ch, 0); }

void Server_Deadvertise(dev *srv, svc *s) {
    clr(srv);
    if (withdraw(srv, s) < 0) set_err(srv, E_NOT_ADVERTISED, "the service is not advertised");
}

/* ---- the network: neighbourhood and discovery ---- */

typedef struct {
    obj h;
    dev *server;
    sink *sink;
    list *cache;   /* every remote device seen, one object per address */
    list *found;   /* the last discovery's devices */
    int radio, autodisc, refresh, discall;
    int pending, cancel, cls, has_thr;
    pthread_t thr;
} net;

static void net_fini(obj *o) {
    net *n = (net *)o;
    if (n->has_thr) {
        if (pthread_equal(n->thr, pthread_self())) pthread_detach(n->thr);
        else pthread_join(n->thr, NULL);
    }
    unref(n->server);
    unref(n->sink);
    unref(n->cache);
    unref(n->found);
}

static char *read_file(const char *path) {
    FILE *f = fopen(path, "r");
    size_t len = 0, cap = 4096, r;
    if (!f) return NULL;
    char *buf = malloc(cap);
    while ((r = fread(buf + len, 1, cap - len - 1, f)) > 0)
        if ((len += r) == cap - 1) buf = realloc(buf, cap *= 2);
    int bad = ferror(f), e = errno;
    fclose(f);
    if (bad) { free(buf); errno = e; return NULL; }
    buf[len] = 0;
    return buf;
}

/* The network's one object for a remote device address (called locked). */
static dev *device_for(net *n, const uint8_t b[6]) {
    for (int i = 0; i < n->cache->n; i++)
        if (!memcmp(((dev *)n->cache->v[i])->b, b, 6)) return (dev *)n->cache->v[i];
    dev *d = dev_new(1, "");
    memcpy(d->b, b, 6);
    list_take(n->cache, d);
    return d;
}

/* A new reference to d's service of that class and channel, kept from the last reading. */
static svc *service_for(dev *d, int uuid, int ch, const char *name) {
    for (int i = 0; i < d->svcs->n; i++) {
        svc *s = (svc *)d->svcs->v[i];
        if (s->uuid16 == uuid && s->ch == ch) {
            if (strcmp(s->name, name)) {
                free(s->name);
                s->name = strdup(name);
                rec_set(s->rec, 0x0100, de_str(name));
            }
            return ref(s);
        }
    }
    de *cls = de_uuid16(uuid);
    svc *s = svc_new(1, name, cls);
    unref(cls);
    s->uuid16 = uuid;
    svc_set_channel(s, ch);
    return s;
}

static void set_services(dev *d, list *fresh) {
    if (d) { unref(d->svcs); d->svcs = fresh; }
}

/*
 * Reads the neighbourhood file into the network's devices and returns a new list of those
 * of major class cls (0: all), only GPS receivers when gps is set. NULL, with the reason in
 * err, when the file can't be read. Called unlocked.
 */
static list *load_neighbourhood(net *n, int cls, int gps, char *err, size_t errlen) {
    const char *path = getenv("BLUETOOLS_NEIGHBOURHOOD");
    char *text = NULL, *save = NULL, *line;
    if (path && *path && !(text = read_file(path))) {
        snprintf(err, errlen, NO_FILE, path, strerror(errno));
        return NULL;
    }
    list *out = list_new(), *fresh = NULL;
    dev *cur = NULL;
    if (!text) return out;
    LOCK();
    for (line = strtok_r(text, "\n", &save); line; line = strtok_r(NULL, "\n", &save)) {
        char a[32], flag[8];
        unsigned c;
        int ch, off = -1;
        uint8_t b[6];
        line += strspn(line, " \t");
        for (size_t k = strlen(line); k && strchr(" \t\r", line[k - 1]); ) line[--k] = 0;
        if (!*line || *line == '#') continue;
        if (sscanf(line, "device %31s %x %7s %n", a, &c, flag, &off) == 3 && off >= 0
            && addr_parse(a, b) && (!strcmp(flag, "gps") || !strcmp(flag, "-"))) {
            set_services(cur, fresh);
            cur = device_for(n, b);
            fresh = list_new();
            free(cur->name);
            cur->name = strdup(line + off);
            cur->cls = c;
            cur->gps = !strcmp(flag, "gps");
            int wanted = (!cls || (c & 0x1F00) == (unsigned)cls) && (!gps || cur->gps);
            if (wanted && list_find(out, cur) < 0) list_add(out, cur);
        } else if (sscanf(line, "service %x %d %n", &c, &ch, &off) == 2 && off >= 0 && cur) {
            list_take(fresh, service_for(cur, c & 0xFFFF, ch, line + off));
        } else if (!strncmp(line, "device", 6)) {
            set_services(cur, fresh);   /* a malformed device line; its services are skipped */
            cur = NULL;
            fresh = NULL;
        }
    }
    set_services(cur, fresh);
    UNLOCK();
    free(text);
    return out;
}

static int discovery_canceled(net *n) { LOCK(); int c = n->cancel; UNLOCK(); return c; }

/* The asynchronous discovery; holds a reference to the network. */
static void *discovery_main(void *arg) {
    net *n = arg;
    char err[512];
    LOCK(); int off = n->radio == RADIO_OFF, cls = n->cls; UNLOCK();
    list *all = off ? NULL : load_neighbourhood(n, cls, 0, err, sizeof err);
    if (!all) {
        if (off) snprintf(err, sizeof err, "the radio is off");
        LOCK();
        post(n->sink, EV_ERROR, n, NULL, E_DEVICE, err);
        n->pending = n->cancel = 0;
        UNLOCK();
        unref(n);
        return NULL;
    }
    list *got = list_new();
    post(n->sink, EV_STARTED, n, NULL, 0, NULL);
    for (int i = 0; i < all->n; i++) {
        struct timespec tick = { 0, 10 * 1000 * 1000 };
        for (int k = 0; k < 10 && !discovery_canceled(n); k++) nanosleep(&tick, NULL);
        if (discovery_canceled(n)) break;
        list_add(got, all->v[i]);
        post(n->sink, EV_FOUND, n, all->v[i], 0, NULL);
    }
    LOCK();
    if (!n->cancel)
        for (int i = 0; i < n->found->n; i++)
            if (list_find(got, n->found->v[i]) < 0)
                post(n->sink, EV_LOST, n, n->found->v[i], 0, NULL);
    list *old = n->found;
    n->found = got;
    post(n->sink, EV_DONE, n, got, 0, NULL);
    n->pending = n->cancel = 0;
    UNLOCK();
    unref(old);
    unref(all);
    unref(n);
    return NULL;
}

void Network_Destroy(net *n) { unref(n); }
uint16_t *Network_GetName(net *n) { clr(n); return bstr("Bluetooth"); }
int Network_GetRadioStatus(net *n) { return get_int(n, &n->radio); }

void Network_SetRadioStatus(net *n, int v) {
    clr(n);
    if (v >= RADIO_OFF && v <= RADIO_DISCOVERABLE) set_int(n, &n->radio, v);
    else set_err(n, E_ARGUMENT, "unknown radio status %d", v);
}

int Network_GetAutoDiscover(net *n) { return get_int(n, &n->autodisc); }
void Network_SetAutoDiscover(net *n, int v) { set_int(n, &n->autodisc, v != 0); }
int Network_GetAutoRefreshInterval(net *n) { return get_int(n, &n->refresh); }
void Network_SetAutoRefreshInterval(net *n, int v) { set_int(n, &n->refresh, v); }
int Network_GetDiscoverAll(net *n) { return get_int(n, &n->discall); }
void Network_SetDiscoverAll(net *n, int v) { set_int(n, &n->discall, v != 0); }
int Network_IsDiscoveryPending(net *n) { return get_int(n, &n->pending); }
int Network_HardwareAvailable(net *n) { clr(n); return 1; }

void Network_GetStackVersion(net *n, int *major, int *minor, int *build, int *revision) {
    clr(n);
    version(major, minor, build, revision);
}

dev *Network_GetServer(net *n) { clr(n); clr(n->server); return ref(n->server); }

list *Network_DiscoverDevices(net *n, int cls) {
    char err[512];
    clr(n);
    LOCK(); int off = n->radio == RADIO_OFF, busy = n->pending; UNLOCK();
    if (off) { set_err(n, E_DEVICE, "the radio is off"); return NULL; }
    if (busy) { set_err(n, E_PENDING, "a device discovery is pending"); return NULL; }
    list *l = load_neighbourhood(n, cls, 0, err, sizeof err);
    if (!l) { set_err(n, E_DEVICE, "%s", err); return NULL; }
    LOCK(); list *old = n->found; n->found = ref(l); UNLOCK();
    unref(old);
    return l;
}

void Network_DiscoverDevicesAsync(net *n, int cls) {
    clr(n);
    LOCK();
    if (n->pending) { UNLOCK(); set_err(n, E_PENDING, "a device discovery is pending"); return; }
    int join = n->has_thr;
    pthread_t old = n->thr;
    n->pending = 1;
    n->cancel = 0;
    n->cls = cls;
    int failed = pthread_create(&n->thr, NULL, discovery_main, ref(n)) != 0;
    if (failed) { n->pending = 0; n->thr = old; }
    else n->has_thr = 1;
    UNLOCK();
    if (failed) { unref(n); set_err(n, E_STACK, "cannot start the discovery thread"); return; }
    if (join) pthread_join(old, NULL);   /* the previous discovery, already finished */
}

void Network_CancelDeviceDiscovery(net *n) {
    clr(n);
    LOCK(); if (n->pending) n->cancel = 1; UNLOCK();
}

list *Network_GetDevices(net *n) {
    clr(n);
    LOCK(); list *l = list_copy(n->found); UNLOCK();
    return l;
}

list *Network_FindGpsReceivers(net *n) {
    char err[512];
    clr(n);
    list *l = load_neighbourhood(n, 0, 1, err, sizeof err);
    if (!l) set_err(n, E_DEVICE, "%s", err);
    return l;
}

dev *Network_ConnectDevice(net *n, addr *a, const uint16_t *name) {
    char err[512];
    dev *d = NULL;
    clr(n);
    if (!a || !a->ok) {
        set_err(n, E_ADDRESS, "malformed device address \"%s\"", a ? a->text : "");
        return NULL;
    }
    list *l = load_neighbourhood(n, 0, 0, err, sizeof err);
    if (!l) { set_err(n, E_DEVICE, "%s", err); return NULL; }
    LOCK();
    for (int i = 0; i < l->n && !d; i++)
        if (!memcmp(((dev *)l->v[i])->b, a->b, 6)) d = ref(l->v[i]);
    if (d && name && name[0]) { free(d->name); d->name = u8_of(name); }
    UNLOCK();
    unref(l);
    return d;
}

int NetworkList_GetCount(list *l) { return count(l, &l); }
net *NetworkList_Get(list *l, int i) { return item(l, &l, i); }
void NetworkList_Destroy(list *l) { unref(l); }
void DeviceList_Destroy(list *l) { unref(l); }
int DeviceList_GetDeviceCount(list *l) { return count(l, &l); }
dev *DeviceList_GetDevice(list *l, int i) { return item(l, &l, i); }

/* ---- the manager ---- */

typedef struct { obj h; net *net; sink *sink; int policy, autopower; } mgr;

static char *g_load_error;
static int g_stack_id;

static void mgr_fini(obj *o) { mgr *m = (mgr *)o; unref(m->net); unref(m->sink); }

/* Stops the manager's activity: the discovery, every advertised service and its sessions. */
static void mgr_stop(mgr *m) {
    net *n = m->net;
    LOCK();
    if (n->pending) n->cancel = 1;
    int join = n->has_thr;
    pthread_t thr = n->thr;
    n->has_thr = 0;
    UNLOCK();
    if (join) pthread_join(thr, NULL);
    for (;;) {
        LOCK(); svc *s = n->server->svcs->n ? ref(n->server->svcs->v[0]) : NULL; UNLOCK();
        if (!s) break;
        withdraw(n->server, s);
        unref(s);
    }
    LOCK(); list *conns = list_copy(n->server->conns); UNLOCK();
    for (int i = 0; i < conns->n; i++) prov_close((prov *)conns->v[i]);
    unref(conns);
}

mgr *Manager_Create(void) {
    const char *path = getenv("BLUETOOLS_NEIGHBOURHOOD");
    char msg[512] = "", host[256];
    FILE *f;
    if (path && *path && !(f = fopen(path, "r")))
        snprintf(msg, sizeof msg, NO_FILE, path, strerror(errno));
    else if (path && *path)
        fclose(f);
    LOCK(); free(g_load_error); g_load_error = *msg ? strdup(msg) : NULL; UNLOCK();
    if (*msg) return NULL;
    if (gethostname(host, sizeof host) != 0) strcpy(host, "localhost");
    host[sizeof host - 1] = 0;
    mgr *m = obj_new(sizeof(mgr), O_MGR, mgr_fini);
    net *n = obj_new(sizeof(net), O_NET, net_fini);
    m->sink = sink_new();
    m->net = n;
    n->sink = ref(m->sink);
    n->server = dev_new(0, host);
    n->server->sink = ref(m->sink);
    n->server->conns = list_new();
    n->cache = list_new();
    n->found = list_new();
    n->radio = RADIO_CONNECTABLE;
    return m;
}

void Manager_Destroy(mgr *m) { if (m) { mgr_stop(m); unref(m); } }

uint16_t *Manager_GetLoadErrorMessage(void) {
    LOCK(); uint16_t *s = bstr(g_load_error); UNLOCK();
    return s;
}

list *Manager_GetNetworks(mgr *m) {
    clr(m);
    list *l = list_new();
    list_add(l, m->net);
    return l;
}

sink *Manager_GetEventDispatcher(mgr *m) { clr(m); return ref(m->sink); }
int Manager_GetSecurityPolicy(mgr *m) { return get_int(m, &m->policy); }
void Manager_SetSecurityPolicy(mgr *m, int v) { set_int(m, &m->policy, v); }
int Manager_GetAutoPowerOn(mgr *m) { return get_int(m, &m->autopower); }
void Manager_SetAutoPowerOn(mgr *m, int v) { set_int(m, &m->autopower, v); }
void Manager_SetStackID(int id) { LOCK(); g_stack_id = id; UNLOCK(); }
int Manager_GetStackID(void) { LOCK(); int id = g_stack_id; UNLOCK(); return id; }

void Manager_GetBlueToolsVersion(int *major, int *minor, int *build, int *revision) {
    version(major, minor, build, revision);
}

/* ---- any object ---- */

int Object_Destroy(obj *o) { unref(o); return 0; }

int Object_GetErrorNumber(obj *o) {
    if (!o) return 0;
    ERR_LOCK(); terr *t = *terr_at(o); int e = t ? t->code : 0; ERR_UNLOCK();
    return e;
}

/* A BSTR copy of the calling thread's last error message, NULL when there is no error. */
uint16_t *Object_GetErrorMessage(obj *o) {
    if (!o) return NULL;
    ERR_LOCK(); terr *t = *terr_at(o); uint16_t *s = t ? bstr(t->msg) : NULL; ERR_UNLOCK();
    return s;
}
