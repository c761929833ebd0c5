/*
 * Stand-in for the native core OLCoreWrapper.dll and the online backup service behind it.
 * It exports only the functions the module calls, with the parameters and buffer layouts that
 * src/OLCoreMapper.cs declares and parses, and does the service's work on a folder of this
 * machine: the "server URL" is that folder.
 *
 *   <server>/<login>/member.txt                 the member: key=value lines (password=...)
 *   <server>/<login>/<machine>/machine.txt      a machine: key=value lines (auth=<token>, ...)
 *   <server>/<login>/<machine>/<drive>/         a backed-up volume named by its drive letter
 *   <server>/<login>/<machine>/<drive>/.../<file>@<seconds>   one version of a file
 *
 * Ids are 31-bit hashes of the path below <server>, never 0; folder code 0 is the volume root.
 * Strings: LPTStr and LPStr are UTF-8; Unicode StringBuilders and callback texts are UTF-16.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <ftw.h>
#include <limits.h>
#include <netdb.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define KEYMAX 1024

typedef int (*global_callback)(void *context, int control, void *data, int64_t bytes);

enum { USER_OK = 0x01, USER_DELETED = 0x04, USER_SUSPENDED = 0x08, USER_AUTHENTICATED = 0x20,
       USER_AUTHORIZED_BACKUP = 0x80, USER_AUTHORIZED_RESTORE = 0x100, USER_CANCELED = 0x400 };
enum { CONTROL_SETDATASIZE = 2, CONTROL_SETFILENAME = 3, CONTROL_DATA_TRANSFER = 5 };
enum { DELETE_ERROR_NOFILES = 1, DELETE_ERROR_DELETEFILES = 2 };

/* ---------- small helpers ---------- */

static uint64_t path_id(const char *rel)
{
    uint32_t h = 2166136261u;
    for (const unsigned char *p = (const unsigned char *)rel; *p; p++)
        h = (h ^ *p) * 16777619u;
    h &= 0x7fffffffu;
    return h ? h : 1;
}

static int is_dir(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

static void copy_str(char *dst, size_t cap, const char *src)
{
    if (cap == 0) return;
    snprintf(dst, cap, "%s", src ? src : "");
}

/* Reads key from a key=value file; returns 1 when found. */
static int kv_get(const char *file, const char *key, char *out, size_t cap)
{
    FILE *f = fopen(file, "r");
    char line[KEYMAX * 2];
    size_t klen = strlen(key);
    int found = 0;
    if (out && cap) out[0] = 0;
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (strncmp(line, key, klen) == 0 && line[klen] == '=') {
            if (out) copy_str(out, cap, line + klen + 1);
            found = 1;
        }
    }
    fclose(f);
    return found;
}

static long long kv_num(const char *file, const char *key)
{
    char v[64];
    return kv_get(file, key, v, sizeof v) ? atoll(v) : 0;
}

/* Writes key=value into a key=value file, replacing the key's line or adding one. */
static int kv_set(const char *file, const char *key, const char *value)
{
    char tmp[PATH_MAX], line[KEYMAX * 2];
    size_t klen = strlen(key);
    int done = 0;
    FILE *in = fopen(file, "r"), *out;
    snprintf(tmp, sizeof tmp, "%s.tmp", file);
    out = fopen(tmp, "w");
    if (!out) { if (in) fclose(in); return 0; }
    while (in && fgets(line, sizeof line, in)) {
        line[strcspn(line, "\r\n")] = 0;
        if (strncmp(line, key, klen) == 0 && line[klen] == '=') {
            if (!done) fprintf(out, "%s=%s\n", key, value ? value : "");
            done = 1;
        } else {
            fprintf(out, "%s\n", line);
        }
    }
    if (!done) fprintf(out, "%s=%s\n", key, value ? value : "");
    if (in) fclose(in);
    fclose(out);
    return rename(tmp, file) == 0;
}

static int remove_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw)
{
    (void)st; (void)flag; (void)ftw;
    return remove(path);
}

static int remove_tree(const char *path)
{
    return nftw(path, remove_entry, 16, FTW_DEPTH | FTW_PHYS) == 0;
}

static void make_dirs(const char *path)
{
    char tmp[PATH_MAX];
    copy_str(tmp, sizeof tmp, path);
    for (char *p = tmp + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(tmp, 0755); *p = '/'; }
    mkdir(tmp, 0755);
}

/* UTF-8 to UTF-16 into a buffer of cap units, always terminated. */
static void to_utf16(uint16_t *dst, int cap, const char *src)
{
    const unsigned char *s = (const unsigned char *)(src ? src : "");
    int n = 0;
    if (!dst || cap <= 0) return;
    while (*s && n < cap - 1) {
        uint32_t c = *s++;
        if (c >= 0xF0) { c = (c & 7) << 18; c |= (*s++ & 0x3F) << 12; c |= (*s++ & 0x3F) << 6; c |= *s++ & 0x3F; }
        else if (c >= 0xE0) { c = (c & 15) << 12; c |= (*s++ & 0x3F) << 6; c |= *s++ & 0x3F; }
        else if (c >= 0xC0) { c = (c & 31) << 6; c |= *s++ & 0x3F; }
        if (c >= 0x10000) {
            if (n + 2 > cap - 1) break;
            c -= 0x10000;
            dst[n++] = 0xD800 + (c >> 10);
            dst[n++] = 0xDC00 + (c & 0x3FF);
        } else {
            dst[n++] = (uint16_t)c;
        }
    }
    dst[n] = 0;
}

/* UTF-16 to UTF-8, always terminated. */
static void from_utf16(const uint16_t *src, char *dst, size_t cap)
{
    size_t n = 0;
    if (!src) { dst[0] = 0; return; }
    for (; *src && n + 4 < cap; src++) {
        uint32_t c = *src;
        if (c >= 0xD800 && c < 0xDC00 && src[1] >= 0xDC00 && src[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++src - 0xDC00);
        if (c < 0x80) dst[n++] = c;
        else if (c < 0x800) { dst[n++] = 0xC0 | (c >> 6); dst[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { dst[n++] = 0xE0 | (c >> 12); dst[n++] = 0x80 | ((c >> 6) & 0x3F); dst[n++] = 0x80 | (c & 0x3F); }
        else { dst[n++] = 0xF0 | (c >> 18); dst[n++] = 0x80 | ((c >> 12) & 0x3F); dst[n++] = 0x80 | ((c >> 6) & 0x3F); dst[n++] = 0x80 | (c & 0x3F); }
    }
    dst[n] = 0;
}

/* ---------- reply buffers ---------- */

typedef struct { unsigned char *p; size_t n, cap; } buf;

static void put(buf *b, const void *d, size_t n)
{
    if (b->n + n > b->cap) {
        b->cap = (b->n + n) * 2 + 64;
        b->p = realloc(b->p, b->cap);
    }
    memcpy(b->p + b->n, d, n);
    b->n += n;
}

static void put32(buf *b, int32_t v) { put(b, &v, 4); }
static void put64(buf *b, int64_t v) { put(b, &v, 8); }

static void putstr(buf *b, const char *s)
{
    put32(b, (int32_t)strlen(s));
    put(b, s, strlen(s));
}

/* Ends a list: the 4-byte header holds the count; an empty list gives no buffer. */
static void *finish(buf *b, uint32_t count, uint32_t *out_count, uint32_t *out_len)
{
    *out_count = count;
    *out_len = count ? (uint32_t)b->n : 0;
    if (!count) { free(b->p); return NULL; }
    memcpy(b->p, &count, 4);
    return b->p;
}

EXPORT void FreeBuffer(void *p)
{
    free(p);
}

/* ---------- channels ---------- */

typedef struct {
    char server[PATH_MAX];
    char login[256];       /* empty for an anonymous channel */
    char machine[256];     /* the active machine, if any */
    int open;
} channel;

static channel *channels;
static int channel_count;

static channel *new_channel(const char *server)
{
    channel *c;
    channels = realloc(channels, sizeof(channel) * (channel_count + 1));
    c = &channels[channel_count++];
    memset(c, 0, sizeof *c);
    copy_str(c->server, sizeof c->server, server);
    c->open = 1;
    return c;
}

static void *handle_of(channel *c) { return (void *)(intptr_t)(c - channels + 1); }

/* The open channel behind a handle, or NULL; with member set, only a member's channel. */
static channel *get_channel(void *h, int member)
{
    intptr_t i = (intptr_t)h - 1;
    if (i < 0 || i >= channel_count || !channels[i].open) return NULL;
    if (member && !channels[i].login[0]) return NULL;
    return &channels[i];
}

static void member_file(const channel *c, char *out, size_t cap)
{
    snprintf(out, cap, "%s/%s/member.txt", c->server, c->login);
}

static void machine_file(const char *server, const char *login, const char *machine, char *out, size_t cap)
{
    snprintf(out, cap, "%s/%s/%s/machine.txt", server, login, machine);
}

/* Calls fn for each machine of a member; stops when fn returns non-zero and returns that. */
typedef int (*machine_fn)(const char *server, const char *login, const char *machine, void *arg);

static int each_machine(const char *server, const char *login, machine_fn fn, void *arg)
{
    char dir[PATH_MAX], path[PATH_MAX];
    struct dirent **names;
    int n, r = 0;
    snprintf(dir, sizeof dir, "%s/%s", server, login);
    n = scandir(dir, &names, NULL, alphasort);
    for (int i = 0; i < n; i++) {
        snprintf(path, sizeof path, "%s/%s", dir, names[i]->d_name);
        if (!r && names[i]->d_name[0] != '.' && is_dir(path))
            r = fn(server, login, names[i]->d_name, arg);
        free(names[i]);
    }
    if (n >= 0) free(names);
    return r;
}

static uint64_t machine_id(const char *login, const char *machine)
{
    char rel[PATH_MAX];
    snprintf(rel, sizeof rel, "%s/%s", login, machine);
    return path_id(rel);
}

typedef struct { const char *key; const char *value; char machine[256]; char login[256]; uint64_t id; } machine_query;

static int match_machine_key(const char *server, const char *login, const char *machine, void *arg)
{
    machine_query *q = arg;
    char file[PATH_MAX], value[KEYMAX];
    if (q->key) {
        machine_file(server, login, machine, file, sizeof file);
        if (!kv_get(file, q->key, value, sizeof value) || !q->value[0] || strcmp(value, q->value) != 0) return 0;
    } else if (machine_id(login, machine) != q->id) {
        return 0;
    }
    copy_str(q->machine, sizeof q->machine, machine);
    copy_str(q->login, sizeof q->login, login);
    return 1;
}

/* Finds the member's machine whose machine.txt has key=value. */
static int find_machine_by_key(const char *server, const char *login, const char *key, const char *value, machine_query *q)
{
    memset(q, 0, sizeof *q);
    q->key = key;
    q->value = value ? value : "";
    return each_machine(server, login, match_machine_key, q);
}

/* Finds a machine with key=value among all the members of the server. */
static int find_machine_anywhere(const char *server, const char *key, const char *value, machine_query *q)
{
    struct dirent **names;
    char path[PATH_MAX];
    int n = scandir(server, &names, NULL, alphasort), found = 0;
    for (int i = 0; i < n; i++) {
        snprintf(path, sizeof path, "%s/%s", server, names[i]->d_name);
        if (!found && names[i]->d_name[0] != '.' && is_dir(path))
            found = find_machine_by_key(server, names[i]->d_name, key, value, q);
        free(names[i]);
    }
    if (n >= 0) free(names);
    return found;
}

static int find_machine_by_id(const channel *c, uint64_t id, machine_query *q)
{
    memset(q, 0, sizeof *q);
    q->id = id;
    return each_machine(c->server, c->login, match_machine_key, q);
}

static char engine_machine[PATH_MAX];   /* <server>/<login>/<machine> of the backup engine */
static void engine_use_machine(const char *path);

EXPORT void *OpenChannel(const char *server, const char *login, const char *password, int *status,
                         int useProxy, const char *proxyHost, unsigned proxyPort, const char *user, const char *pass)
{
    char file[PATH_MAX], stored[KEYMAX];
    channel *c;
    (void)useProxy; (void)proxyHost; (void)proxyPort; (void)user; (void)pass;
    if (status) *status = 0;
    if (!server || !login || !login[0] || strchr(login, '/') || !password) return NULL;
    snprintf(file, sizeof file, "%s/%s/member.txt", server, login);
    if (!kv_get(file, "password", stored, sizeof stored) || strcmp(stored, password) != 0) return NULL;
    c = new_channel(server);
    copy_str(c->login, sizeof c->login, login);
    snprintf(stored, sizeof stored, "%lld", (long long)time(NULL));
    kv_set(file, "lastlogin", stored);
    if (status) *status = USER_OK | USER_AUTHENTICATED;
    return handle_of(c);
}

EXPORT void *OpenChannelEx(const char *server, const char *machineAuth, int *status,
                           int useProxy, const char *proxyHost, unsigned proxyPort, const char *user, const char *pass)
{
    machine_query q;
    channel *c;
    char file[PATH_MAX];
    (void)useProxy; (void)proxyHost; (void)proxyPort; (void)user; (void)pass;
    if (status) *status = 0;
    if (!server || !machineAuth || !machineAuth[0] || !find_machine_anywhere(server, "auth", machineAuth, &q)) return NULL;
    c = new_channel(server);
    copy_str(c->login, sizeof c->login, q.login);
    copy_str(c->machine, sizeof c->machine, q.machine);
    snprintf(file, sizeof file, "%s/%s/%s", server, q.login, q.machine);
    engine_use_machine(file);
    if (status) *status = USER_OK | USER_AUTHENTICATED;
    return handle_of(c);
}

EXPORT void *OpenChannelNoUser(const char *server, int useProxy, const char *proxyHost, unsigned proxyPort,
                               const char *user, const char *pass)
{
    (void)useProxy; (void)proxyHost; (void)proxyPort; (void)user; (void)pass;
    if (!server || !is_dir(server)) return NULL;
    return handle_of(new_channel(server));
}

EXPORT void CloseChannel(void *h)
{
    channel *c = get_channel(h, 0);
    if (c) c->open = 0;
}

EXPORT int SetActiveMachine(void *h, const char *machineAuth)
{
    channel *c = get_channel(h, 1);
    machine_query q;
    if (!c || !find_machine_by_key(c->server, c->login, "auth", machineAuth, &q)) return 0;
    copy_str(c->machine, sizeof c->machine, q.machine);
    return 1;
}

EXPORT int GetMachineInformation(void *h, int64_t machineCode, char *machineAuth)
{
    channel *c = get_channel(h, 1);
    machine_query q;
    char file[PATH_MAX];
    if (machineAuth) machineAuth[0] = 0;
    if (!c || !find_machine_by_id(c, (uint64_t)machineCode, &q)) return 0;
    machine_file(c->server, c->login, q.machine, file, sizeof file);
    return kv_get(file, "auth", machineAuth, 1024);
}

/* ---------- the backup index ---------- */

typedef struct { char name[256]; int dir; long long secs; long long size; } entry;

static int entry_order(const void *a, const void *b)
{
    const entry *x = a, *y = b;
    int r = y->dir - x->dir;
    if (!r) r = strcmp(x->name, y->name);
    if (!r) r = (x->secs > y->secs) - (x->secs < y->secs);
    return r;
}

/* Reads a folder of a volume: its subfolders first, then its files' versions (name@seconds),
   by name and oldest first. */
static int read_folder(const char *path, entry **out)
{
    DIR *d = opendir(path);
    struct dirent *e;
    struct stat st;
    char full[PATH_MAX];
    int n = 0, cap = 0;
    *out = NULL;
    if (!d) return 0;
    while ((e = readdir(d))) {
        entry it;
        char *at;
        if (e->d_name[0] == '.') continue;
        snprintf(full, sizeof full, "%s/%s", path, e->d_name);
        if (stat(full, &st) != 0) continue;
        memset(&it, 0, sizeof it);
        copy_str(it.name, sizeof it.name, e->d_name);
        if (S_ISDIR(st.st_mode)) {
            it.dir = 1;
            it.secs = st.st_mtime;
        } else {
            at = strrchr(it.name, '@');
            if (!S_ISREG(st.st_mode) || !at || at == it.name || !at[1] || strspn(at + 1, "0123456789") != strlen(at + 1)) continue;
            *at = 0;
            it.secs = atoll(at + 1);
            it.size = st.st_size;
        }
        if (n == cap) *out = realloc(*out, sizeof(entry) * (cap = cap * 2 + 16));
        (*out)[n++] = it;
    }
    closedir(d);
    qsort(*out, n, sizeof(entry), entry_order);
    return n;
}

/* Number of versions in the run of entries starting at i (1 for a folder). */
static int run_length(const entry *e, int n, int i)
{
    int j = i + 1;
    if (e[i].dir) return 1;
    while (j < n && !e[j].dir && strcmp(e[j].name, e[i].name) == 0) j++;
    return j - i;
}

static void child_rel(const char *rel, const char *name, char *out, size_t cap)
{
    snprintf(out, cap, "%s/%s", rel, name);
}

static uint64_t version_id(const char *file_rel, long long secs)
{
    char rel[PATH_MAX];
    snprintf(rel, sizeof rel, "%s@%lld", file_rel, secs);
    return path_id(rel);
}

typedef struct { char letter; char abs[PATH_MAX]; char rel[PATH_MAX]; uint64_t id; } volume;

/* The volumes of a machine: its folders named by a drive letter. */
static int list_volumes(const char *server, const char *login, const char *machine, volume *out, int max)
{
    char dir[PATH_MAX];
    entry *e;
    int n, count = 0;
    snprintf(dir, sizeof dir, "%s/%s/%s", server, login, machine);
    n = read_folder(dir, &e);
    for (int i = 0; i < n && count < max; i++) {
        if (!e[i].dir || strlen(e[i].name) != 1 || !isalpha((unsigned char)e[i].name[0])) continue;
        out[count].letter = toupper((unsigned char)e[i].name[0]);
        snprintf(out[count].abs, sizeof out[count].abs, "%s/%s", dir, e[i].name);
        snprintf(out[count].rel, sizeof out[count].rel, "%s/%s/%s", login, machine, e[i].name);
        out[count].id = path_id(out[count].rel);
        count++;
    }
    free(e);
    return count;
}

/* Finds the folder with the id below abs; fills its paths. */
static int find_folder(const char *abs, const char *rel, uint64_t id, char *oabs, char *orel)
{
    entry *e;
    int n = read_folder(abs, &e), found = 0;
    char cabs[PATH_MAX], crel[PATH_MAX];
    for (int i = 0; i < n && !found && e[i].dir; i++) {
        child_rel(abs, e[i].name, cabs, sizeof cabs);
        child_rel(rel, e[i].name, crel, sizeof crel);
        if (path_id(crel) == id) {
            copy_str(oabs, PATH_MAX, cabs);
            copy_str(orel, PATH_MAX, crel);
            found = 1;
        } else {
            found = find_folder(cabs, crel, id, oabs, orel);
        }
    }
    free(e);
    return found;
}

typedef struct { char abs[PATH_MAX]; char rel[PATH_MAX]; } place;

/* The folder of a member's machine and volume; folder code 0 is the volume root. */
static int resolve_folder(const channel *c, uint64_t m, uint64_t v, uint64_t f, place *p)
{
    machine_query q;
    volume vols[26];
    int n;
    if (!find_machine_by_id(c, m, &q)) return 0;
    n = list_volumes(c->server, c->login, q.machine, vols, 26);
    for (int i = 0; i < n; i++) {
        if (vols[i].id != v) continue;
        if (f == 0) {
            copy_str(p->abs, sizeof p->abs, vols[i].abs);
            copy_str(p->rel, sizeof p->rel, vols[i].rel);
            return 1;
        }
        return find_folder(vols[i].abs, vols[i].rel, f, p->abs, p->rel);
    }
    return 0;
}

/* Finds a file of the folder by id: its entries start at *first and number *count. */
static int find_file(const place *p, uint64_t file, entry **e, int *first, int *count)
{
    char rel[PATH_MAX];
    int n = read_folder(p->abs, e);
    for (int i = 0; i < n; i += run_length(*e, n, i)) {
        child_rel(p->rel, (*e)[i].name, rel, sizeof rel);
        if (!(*e)[i].dir && path_id(rel) == file) {
            *first = i;
            *count = run_length(*e, n, i);
            return 1;
        }
    }
    return 0;
}

/* Finds one version of a file: fills the path of its bytes. */
static int find_version(const channel *c, uint64_t m, uint64_t v, uint64_t f, uint64_t file, uint64_t version, char *path)
{
    place p;
    entry *e = NULL;
    int first, count, found = 0;
    char rel[PATH_MAX];
    if (resolve_folder(c, m, v, f, &p) && find_file(&p, file, &e, &first, &count)) {
        child_rel(p.rel, e[first].name, rel, sizeof rel);
        for (int i = first; i < first + count && !found; i++) {
            if (version_id(rel, e[i].secs) == version) {
                snprintf(path, PATH_MAX, "%s/%s@%lld", p.abs, e[i].name, e[i].secs);
                found = 1;
            }
        }
    }
    free(e);
    return found;
}

typedef void (*version_fn)(long long secs, long long size, void *arg);

/* Calls fn for each version stored below a folder. */
static void each_version(const char *abs, version_fn fn, void *arg)
{
    entry *e;
    char child[PATH_MAX];
    int n = read_folder(abs, &e);
    for (int i = 0; i < n; i++) {
        if (e[i].dir) {
            child_rel(abs, e[i].name, child, sizeof child);
            each_version(child, fn, arg);
        } else {
            fn(e[i].secs, e[i].size, arg);
        }
    }
    free(e);
}

typedef struct { uint64_t file_count; uint64_t bytes; version_fn fn; void *arg; } totals;

static void add_version(long long secs, long long size, void *arg)
{
    totals *t = arg;
    t->file_count++;
    t->bytes += size;
    if (t->fn) t->fn(secs, size, t->arg);
}

/* Adds up the versions of a machine, handing each to the totals' own fn too. */
static int add_machine_totals(const char *server, const char *login, const char *machine, void *arg)
{
    volume vols[26];
    int n = list_volumes(server, login, machine, vols, 26);
    for (int i = 0; i < n; i++) each_version(vols[i].abs, add_version, arg);
    return 0;
}

static void put_machine(buf *b, const char *server, const char *login, const char *machine, int ex)
{
    char file[PATH_MAX], value[KEYMAX];
    totals t = {0, 0, NULL, NULL};
    add_machine_totals(server, login, machine, &t);
    machine_file(server, login, machine, file, sizeof file);
    putstr(b, machine);
    put64(b, machine_id(login, machine));
    put32(b, (int32_t)kv_num(file, "created"));
    kv_get(file, "servicetag", value, sizeof value);
    putstr(b, value);
    put64(b, t.file_count);
    put64(b, t.bytes);
    kv_get(file, "auth", value, sizeof value);
    putstr(b, value);
    if (!ex) return;
    put32(b, (int32_t)kv_num(file, "archive"));
    kv_get(file, "license", value, sizeof value);
    putstr(b, value);
    put64(b, kv_get(file, "expiry", value, sizeof value) ? atoll(value) : -1);
    put64(b, kv_num(file, "bucket"));
}

typedef struct { buf b; uint32_t count; int ex; } machine_list;

static int add_machine(const char *server, const char *login, const char *machine, void *arg)
{
    machine_list *l = arg;
    put_machine(&l->b, server, login, machine, l->ex);
    l->count++;
    return 0;
}

static void *load_machines(void *h, uint32_t *count, uint32_t *len, int ex)
{
    channel *c = get_channel(h, 1);
    machine_list l;
    *count = *len = 0;
    if (!c) return NULL;
    memset(&l, 0, sizeof l);
    l.ex = ex;
    put32(&l.b, 0);
    each_machine(c->server, c->login, add_machine, &l);
    return finish(&l.b, l.count, count, len);
}

EXPORT void *loadMachines(void *h, uint32_t *count, uint32_t *len) { return load_machines(h, count, len, 0); }

EXPORT void *loadMachinesEx(void *h, uint32_t *count, uint32_t *len) { return load_machines(h, count, len, 1); }

static int add_volumes(const char *server, const char *login, const char *machine, void *arg)
{
    machine_list *l = arg;
    volume vols[26];
    char mount[4];
    int n = list_volumes(server, login, machine, vols, 26);
    for (int i = 0; i < n; i++) {
        snprintf(mount, sizeof mount, "%c:\\", vols[i].letter);
        putstr(&l->b, mount);
        put64(&l->b, machine_id(login, machine));
        put64(&l->b, vols[i].id);
        l->count++;
    }
    return 0;
}

EXPORT void *loadVolumes(void *h, uint32_t *count, uint32_t *len)
{
    channel *c = get_channel(h, 1);
    machine_list l;
    *count = *len = 0;
    if (!c) return NULL;
    memset(&l, 0, sizeof l);
    put32(&l.b, 0);
    each_machine(c->server, c->login, add_volumes, &l);
    return finish(&l.b, l.count, count, len);
}

EXPORT void *loadFolderByFolderCode(void *h, uint32_t *count, uint32_t *len, uint64_t m, uint64_t v, uint64_t f)
{
    channel *c = get_channel(h, 1);
    place p;
    entry *e;
    buf b = {0};
    uint32_t records = 0;
    char rel[PATH_MAX];
    int n;
    *count = *len = 0;
    if (!c || !resolve_folder(c, m, v, f, &p)) return NULL;
    n = read_folder(p.abs, &e);
    put32(&b, 0);
    for (int i = 0, run; i < n; i += run, records++) {
        const entry *last;
        run = run_length(e, n, i);
        last = &e[i + run - 1];
        child_rel(p.rel, e[i].name, rel, sizeof rel);
        putstr(&b, e[i].name);
        put32(&b, (int32_t)last->secs);
        put64(&b, last->size);
        put32(&b, e[i].dir ? 2 : 1);
        put64(&b, e[i].dir ? path_id(rel) : f);
        put64(&b, e[i].dir ? 0 : path_id(rel));
        put32(&b, e[i].dir ? 0 : run);
        put64(&b, e[i].dir ? 0 : version_id(rel, last->secs));
        put32(&b, 0);
        put32(&b, 0);
    }
    free(e);
    return finish(&b, records, count, len);
}

EXPORT void *loadVersion(void *h, uint32_t *count, uint32_t *len, uint64_t m, uint64_t v, uint64_t f, uint64_t file)
{
    channel *c = get_channel(h, 1);
    place p;
    entry *e = NULL;
    buf b = {0};
    int first = 0, n = 0;
    char rel[PATH_MAX];
    *count = *len = 0;
    if (!c || !resolve_folder(c, m, v, f, &p) || !find_file(&p, file, &e, &first, &n)) { free(e); return NULL; }
    child_rel(p.rel, e[first].name, rel, sizeof rel);
    put32(&b, 0);
    for (int i = first; i < first + n; i++) {
        put64(&b, version_id(rel, e[i].secs));
        put32(&b, (int32_t)e[i].secs);
        put64(&b, e[i].size);
    }
    free(e);
    return finish(&b, n, count, len);
}

typedef struct { buf b; uint32_t count; const char *needle; uint64_t machine; uint64_t volume; char letter; } search;

/* Adds the hits below one folder; win is its path on the volume, such as "\Docs" ("" at the root). */
static void search_folder(search *s, const char *abs, const char *rel, const char *win, uint64_t folder)
{
    entry *e;
    int n = read_folder(abs, &e);
    char cabs[PATH_MAX], crel[PATH_MAX], cwin[PATH_MAX], full[PATH_MAX];
    for (int i = 0, run; i < n; i += run) {
        const entry *last;
        int hit;
        run = run_length(e, n, i);
        last = &e[i + run - 1];
        child_rel(abs, e[i].name, cabs, sizeof cabs);
        child_rel(rel, e[i].name, crel, sizeof crel);
        snprintf(cwin, sizeof cwin, "%s\\%s", win, e[i].name);
        snprintf(full, sizeof full, "%c:%s", s->letter, cwin);
        hit = strcasestr(full, s->needle) != NULL;
        if (hit) {
            put64(&s->b, s->machine);
            put64(&s->b, s->volume);
            put64(&s->b, e[i].dir ? path_id(crel) : folder);
            put32(&s->b, e[i].dir ? 1 : 0);
            put64(&s->b, e[i].dir ? 0 : path_id(crel));
            put64(&s->b, e[i].dir ? 0 : version_id(crel, last->secs));
            put32(&s->b, (int32_t)last->secs);
            put64(&s->b, last->size);
            put32(&s->b, 0);
            putstr(&s->b, e[i].dir ? cwin : (win[0] ? win : "\\"));
            putstr(&s->b, e[i].name);
            s->count++;
        }
        if (e[i].dir) search_folder(s, cabs, crel, cwin, path_id(crel));
    }
    free(e);
}

EXPORT void *Search(void *h, uint64_t machineId, const char *text, uint32_t *len)
{
    channel *c = get_channel(h, 1);
    machine_query q;
    volume vols[26];
    search s;
    char needle[KEYMAX];
    size_t l;
    int n;
    *len = 0;
    if (!c || !text) return NULL;
    copy_str(needle, sizeof needle, text + strspn(text, "%"));
    for (l = strlen(needle); l > 0 && needle[l - 1] == '%'; l--) needle[l - 1] = 0;
    memset(&s, 0, sizeof s);
    s.needle = needle;
    s.machine = machineId;
    put32(&s.b, 0);
    put32(&s.b, 0);
    if (find_machine_by_id(c, machineId, &q)) {
        n = list_volumes(c->server, c->login, q.machine, vols, 26);
        for (int i = 0; i < n; i++) {
            s.volume = vols[i].id;
            s.letter = vols[i].letter;
            search_folder(&s, vols[i].abs, vols[i].rel, "", 0);
        }
    }
    memcpy(s.b.p + 4, &s.count, 4);
    *len = (uint32_t)s.b.n;
    return s.b.p;
}

/* ---------- restore and delete ---------- */

/* Copies a file, telling the callback its name, its size and each block sent. */
static int copy_reporting(const char *from, const char *to, global_callback cb)
{
    FILE *in = fopen(from, "rb"), *out;
    struct stat st;
    char block[65536];
    uint16_t name[PATH_MAX];
    size_t n;
    if (!in) return 0;
    out = fopen(to, "wb");
    if (!out) { fclose(in); return 0; }
    fstat(fileno(in), &st);
    if (cb) {
        to_utf16(name, PATH_MAX, to);
        cb(NULL, CONTROL_SETFILENAME, name, 0);
        cb(NULL, CONTROL_SETDATASIZE, NULL, st.st_size);
    }
    while ((n = fread(block, 1, sizeof block, in)) > 0) {
        fwrite(block, 1, n, out);
        if (cb) cb(NULL, CONTROL_DATA_TRANSFER, NULL, (int64_t)n);
    }
    fclose(in);
    return fclose(out) == 0;
}

EXPORT unsigned RestoreFile(void *h, uint64_t m, uint64_t v, uint64_t f, uint64_t file, uint64_t archive,
                            const char *filename, uint64_t filesize, const char *restoreRoot, global_callback cb)
{
    channel *c = get_channel(h, 1);
    char source[PATH_MAX];
    (void)filesize; (void)restoreRoot;
    if (!c || !filename || !find_version(c, m, v, f, file, archive, source)) return 0;
    return copy_reporting(source, filename, cb);
}

/* The local delta file holds the bytes of a version newer than the server's one it is based on. */
EXPORT unsigned RestoreHybridFile(void *h, uint64_t m, uint64_t v, uint64_t f, uint64_t file, uint64_t archive,
                                  const char *localRoot, const char *localFile, const char *target, global_callback cb)
{
    channel *c = get_channel(h, 1);
    char base[PATH_MAX], delta[PATH_MAX];
    if (!c || !localRoot || !localFile || !target || !find_version(c, m, v, f, file, archive, base)) return 0;
    snprintf(delta, sizeof delta, "%s/%s", localRoot, localFile);
    return copy_reporting(delta, target, cb);
}

EXPORT int DeleteServerFileEx(void *h, uint64_t m, uint64_t v, uint64_t f, uint64_t file, uint64_t archive, int *reason)
{
    channel *c = get_channel(h, 1);
    place p;
    entry *e = NULL;
    int first, count, ok = 1;
    char path[PATH_MAX];
    (void)archive;
    *reason = DELETE_ERROR_NOFILES;
    if (!c || !resolve_folder(c, m, v, f, &p) || !find_file(&p, file, &e, &first, &count)) { free(e); return 0; }
    for (int i = first; i < first + count; i++) {
        snprintf(path, sizeof path, "%s/%s@%lld", p.abs, e[i].name, e[i].secs);
        ok &= remove(path) == 0;
    }
    free(e);
    *reason = ok ? 0 : DELETE_ERROR_DELETEFILES;
    return ok;
}

EXPORT int DeleteServerFolderEx(void *h, uint64_t m, uint64_t v, uint64_t f, int *reason)
{
    channel *c = get_channel(h, 1);
    place p;
    *reason = DELETE_ERROR_NOFILES;
    if (!c || !resolve_folder(c, m, v, f, &p)) return 0;
    *reason = remove_tree(p.abs) ? 0 : DELETE_ERROR_DELETEFILES;
    return *reason == 0;
}

/* ---------- the backup engine ---------- */

enum { STEP_SENDING_FILE = 3, STEP_CANCELLED = 6, STEP_SEARCHING = 12, STEP_INITIALIZE = 16,
       STEP_NO_FOLDERS = 20, STEP_UP_TO_DATE = 21, STEP_DEFAULT = 0xFFFF };

typedef void (*step_callback)(const uint16_t *text, int code);
typedef void (*progress_callback)(int total, int estimate, int current, const uint16_t *file);

static pthread_mutex_t engine_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_t engine_thread;
static char engine_source[PATH_MAX];    /* the local folder backed up, from machine.txt */
static char engine_file[PATH_MAX];      /* the file being sent */
static int engine_running, engine_joinable, engine_cancel, engine_step = STEP_DEFAULT;
static int engine_total, engine_done;

static void engine_load_settings(void)
{
    char file[PATH_MAX], source[PATH_MAX];
    snprintf(file, sizeof file, "%s/machine.txt", engine_machine);
    kv_get(file, "source", source, sizeof source);
    pthread_mutex_lock(&engine_lock);
    copy_str(engine_source, sizeof engine_source, source);
    pthread_mutex_unlock(&engine_lock);
}

/* The engine follows the machine of the last channel opened with a machine token. */
static void engine_use_machine(const char *path)
{
    if (strcmp(engine_machine, path) == 0) return;
    copy_str(engine_machine, sizeof engine_machine, path);
    engine_load_settings();
}

/* The running processes named Backup; fills pids when given. */
static int backup_processes(pid_t *pids, int max)
{
    DIR *d = opendir("/proc");
    struct dirent *e;
    char path[PATH_MAX], stat_line[512];
    int n = 0;
    if (!d) return 0;
    while ((e = readdir(d))) {
        FILE *f;
        char *end;
        if (!isdigit((unsigned char)e->d_name[0])) continue;
        snprintf(path, sizeof path, "/proc/%s/stat", e->d_name);
        if (!(f = fopen(path, "r"))) continue;
        if (fgets(stat_line, sizeof stat_line, f) && strstr(stat_line, "(Backup) ") &&
            (end = strrchr(stat_line, ')')) && end[2] != 'Z') {
            if (pids && n < max) pids[n] = atoi(e->d_name);
            n++;
        }
        fclose(f);
    }
    closedir(d);
    return n;
}

static void engine_set(int step, const char *file)
{
    pthread_mutex_lock(&engine_lock);
    engine_step = step;
    copy_str(engine_file, sizeof engine_file, file);
    pthread_mutex_unlock(&engine_lock);
}

/* Whether the source file differs from its newest version in the folder (or has none). */
static int is_changed(const char *source, const char *folder, const char *name, long long *newest)
{
    entry *e;
    int n = read_folder(folder, &e), changed = 1;
    char stored[PATH_MAX];
    *newest = 0;
    for (int i = 0; i < n; i++)
        if (!e[i].dir && strcmp(e[i].name, name) == 0) *newest = e[i].secs;
    free(e);
    if (*newest) {
        FILE *a = fopen(source, "rb"), *b;
        snprintf(stored, sizeof stored, "%s/%s@%lld", folder, name, *newest);
        b = fopen(stored, "rb");
        if (a && b) {
            int x, y;
            do { x = fgetc(a); y = fgetc(b); } while (x == y && x != EOF);
            changed = x != y;
        }
        if (a) fclose(a);
        if (b) fclose(b);
    }
    return changed;
}

typedef struct { char **rel; long long *newest; int count; } file_list;

/* Lists the files below the source folder that are new or changed, by their relative path. */
static void find_changes(const char *source, const char *volume, const char *rel, file_list *l)
{
    struct dirent **names;
    char path[PATH_MAX], crel[PATH_MAX], folder[PATH_MAX];
    struct stat st;
    long long newest;
    int n;
    snprintf(path, sizeof path, "%s%s", source, rel);
    n = scandir(path, &names, NULL, alphasort);
    for (int i = 0; i < n; i++) {
        const char *name = names[i]->d_name;
        snprintf(crel, sizeof crel, "%s/%s", rel, name);
        snprintf(path, sizeof path, "%s%s", source, crel);
        snprintf(folder, sizeof folder, "%s%s", volume, rel);
        if (name[0] != '.' && stat(path, &st) == 0) {
            if (S_ISDIR(st.st_mode)) {
                find_changes(source, volume, crel, l);
            } else if (S_ISREG(st.st_mode) && is_changed(path, folder, name, &newest)) {
                l->rel = realloc(l->rel, sizeof(char *) * (l->count + 1));
                l->newest = realloc(l->newest, sizeof(long long) * (l->count + 1));
                l->newest[l->count] = newest;
                l->rel[l->count++] = strdup(crel);
            }
        }
        free(names[i]);
    }
    if (n >= 0) free(names);
}

/* One backup: each new or changed file of the source becomes a new version on volume C. */
static void *engine_work(void *arg)
{
    char source[PATH_MAX], volume[PATH_MAX], from[PATH_MAX], to[PATH_MAX], folder[PATH_MAX];
    file_list l = {NULL, NULL, 0};
    int cancelled = 0;
    (void)arg;
    pthread_mutex_lock(&engine_lock);
    copy_str(source, sizeof source, engine_source);
    pthread_mutex_unlock(&engine_lock);
    snprintf(volume, sizeof volume, "%s/C", engine_machine);
    engine_set(STEP_SEARCHING, "");
    if (source[0]) find_changes(source, volume, "", &l);
    pthread_mutex_lock(&engine_lock);
    engine_total = l.count;
    pthread_mutex_unlock(&engine_lock);
    for (int i = 0; i < l.count; i++) {
        long long now = time(NULL);
        snprintf(from, sizeof from, "%s%s", source, l.rel[i]);
        snprintf(folder, sizeof folder, "%s%s", volume, l.rel[i]);
        *strrchr(folder, '/') = 0;
        engine_set(STEP_SENDING_FILE, strrchr(l.rel[i], '/') + 1);
        make_dirs(folder);
        snprintf(to, sizeof to, "%s%s@%lld", volume, l.rel[i], now > l.newest[i] ? now : l.newest[i] + 1);
        copy_reporting(from, to, NULL);
        /* sending takes its time: a second a file, while a cancel is still heard */
        for (int t = 0; t < 10 && !cancelled; t++) {
            usleep(100000);
            pthread_mutex_lock(&engine_lock);
            cancelled = engine_cancel;
            pthread_mutex_unlock(&engine_lock);
        }
        pthread_mutex_lock(&engine_lock);
        engine_done++;
        pthread_mutex_unlock(&engine_lock);
        if (cancelled) break;
    }
    for (int i = 0; i < l.count; i++) free(l.rel[i]);
    free(l.rel);
    free(l.newest);
    engine_set(!source[0] ? STEP_NO_FOLDERS : cancelled ? STEP_CANCELLED : STEP_UP_TO_DATE, "");
    pthread_mutex_lock(&engine_lock);
    engine_running = 0;
    pthread_mutex_unlock(&engine_lock);
    return NULL;
}

static void engine_join(void)
{
    if (engine_joinable) pthread_join(engine_thread, NULL);
    engine_joinable = 0;
}

EXPORT unsigned BackupNow(void)
{
    int started = 0;
    /* a service program just started gets a moment to come up */
    for (int t = 0; t < 20 && !backup_processes(NULL, 0); t++) usleep(100000);
    if (!engine_machine[0] || !backup_processes(NULL, 0)) return 0;
    pthread_mutex_lock(&engine_lock);
    if (!engine_running) {
        pthread_mutex_unlock(&engine_lock);
        engine_join();
        pthread_mutex_lock(&engine_lock);
        engine_running = 1;
        engine_cancel = engine_total = engine_done = 0;
        engine_step = STEP_INITIALIZE;
        engine_file[0] = 0;
        started = engine_joinable = pthread_create(&engine_thread, NULL, engine_work, NULL) == 0;
        if (!started) engine_running = 0;
    }
    pthread_mutex_unlock(&engine_lock);
    return started;
}

static int engine_is_running(void)
{
    int running;
    pthread_mutex_lock(&engine_lock);
    running = engine_running;
    pthread_mutex_unlock(&engine_lock);
    return running;
}

EXPORT int IsBackinUpNow(void) { return engine_is_running(); }

EXPORT int IsAnimate(void) { return engine_is_running(); }

/* Cancels a running backup and ends the service program. */
EXPORT unsigned StopService(void)
{
    pid_t pids[64];
    int n;
    pthread_mutex_lock(&engine_lock);
    engine_cancel = 1;
    pthread_mutex_unlock(&engine_lock);
    engine_join();
    n = backup_processes(pids, 64);
    for (int i = 0; i < n && i < 64; i++) kill(pids[i], SIGTERM);
    for (int t = 0; t < 50 && backup_processes(NULL, 0); t++) usleep(100000);
    return backup_processes(NULL, 0) == 0;
}

EXPORT unsigned SettingsUpdate(void)
{
    if (!engine_machine[0]) return 0;
    engine_load_settings();
    return 1;
}

static const char *step_text(int step)
{
    switch (step) {
    case STEP_SENDING_FILE: return "Sending file";
    case STEP_CANCELLED: return "Backup cancelled by user";
    case STEP_SEARCHING: return "Searching for changed files";
    case STEP_INITIALIZE: return "Initializing";
    case STEP_NO_FOLDERS: return "No folders selected for backup";
    case STEP_UP_TO_DATE: return "Backup is up to date";
    default: return "";
    }
}

EXPORT void GetCurrentStep(step_callback cb)
{
    uint16_t text[128];
    int step;
    pthread_mutex_lock(&engine_lock);
    step = engine_step;
    pthread_mutex_unlock(&engine_lock);
    to_utf16(text, 128, step_text(step));
    if (cb) cb(text, step);
}

EXPORT void GetProgressStatus(progress_callback cb)
{
    uint16_t file[PATH_MAX];
    int total, done;
    pthread_mutex_lock(&engine_lock);
    total = engine_total;
    done = engine_done;
    to_utf16(file, PATH_MAX, engine_file);
    pthread_mutex_unlock(&engine_lock);
    if (cb) cb(total ? done * 100 / total : 0, total, done, file);
}

/* The member's status, told by the engine while the service program runs. */
EXPORT int GetUserStatus(int *status)
{
    char file[PATH_MAX];
    if (!engine_machine[0] || !backup_processes(NULL, 0)) return 0;
    snprintf(file, sizeof file, "%s/../member.txt", engine_machine);
    if (kv_num(file, "deleted")) *status = USER_DELETED;
    else if (kv_num(file, "cancelled")) *status = USER_CANCELED;
    else if (kv_num(file, "suspended")) *status = USER_SUSPENDED;
    else *status = USER_OK | USER_AUTHENTICATED | USER_AUTHORIZED_BACKUP | USER_AUTHORIZED_RESTORE;
    return 1;
}

static void base64(const char *in, char *out, size_t cap)
{
    static const char digits[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    size_t len = strlen(in), n = 0;
    for (size_t i = 0; i < len && n + 5 < cap; i += 3) {
        uint32_t v = (unsigned char)in[i] << 16;
        if (i + 1 < len) v |= (unsigned char)in[i + 1] << 8;
        if (i + 2 < len) v |= (unsigned char)in[i + 2];
        out[n++] = digits[(v >> 18) & 63];
        out[n++] = digits[(v >> 12) & 63];
        out[n++] = i + 1 < len ? digits[(v >> 6) & 63] : '=';
        out[n++] = i + 2 < len ? digits[v & 63] : '=';
    }
    out[n] = 0;
}

/* Connects to the proxy and asks it for a tunnel to the remote server (HTTP CONNECT). */
EXPORT unsigned CheckProxySettings(const char *host, unsigned port, const char *user, const char *pass,
                                   const char *remote, unsigned remotePort, char *reason, int size)
{
    struct addrinfo hints, *addr = NULL;
    struct timeval timeout = {10, 0};
    char service[16], request[4096], credentials[1024], encoded[1400], reply[1024];
    int fd = -1, n = 0, ok = 0;
    ssize_t got;
    if (reason && size > 0) reason[0] = 0;
    memset(&hints, 0, sizeof hints);
    hints.ai_socktype = SOCK_STREAM;
    snprintf(service, sizeof service, "%u", port);
    if (!host || getaddrinfo(host, service, &hints, &addr) != 0) {
        if (reason) snprintf(reason, size, "Unknown proxy host %s", host ? host : "");
        return 0;
    }
    fd = socket(addr->ai_family, addr->ai_socktype, addr->ai_protocol);
    if (fd < 0 || connect(fd, addr->ai_addr, addr->ai_addrlen) != 0) {
        if (reason) snprintf(reason, size, "Unable to connect to proxy %s:%u: %s", host, port, strerror(errno));
        if (fd >= 0) close(fd);
        freeaddrinfo(addr);
        return 0;
    }
    freeaddrinfo(addr);
    setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &timeout, sizeof timeout);
    n = snprintf(request, sizeof request, "CONNECT %s:%u HTTP/1.1\r\nHost: %s:%u\r\n", remote ? remote : "", remotePort, remote ? remote : "", remotePort);
    if (user && user[0]) {
        snprintf(credentials, sizeof credentials, "%s:%s", user, pass ? pass : "");
        base64(credentials, encoded, sizeof encoded);
        n += snprintf(request + n, sizeof request - n, "Proxy-Authorization: Basic %s\r\n", encoded);
    }
    n += snprintf(request + n, sizeof request - n, "\r\n");
    got = send(fd, request, n, MSG_NOSIGNAL) == n ? recv(fd, reply, sizeof reply - 1, 0) : -1;
    close(fd);
    if (got <= 0) {
        if (reason) snprintf(reason, size, "No answer from proxy %s:%u", host, port);
        return 0;
    }
    reply[got] = 0;
    reply[strcspn(reply, "\r\n")] = 0;
    ok = strncmp(reply, "HTTP/1.", 7) == 0 && strncmp(reply + 8, " 200", 4) == 0;
    if (!ok && reason) snprintf(reason, size, "Proxy refused the tunnel: %s", reply);
    return ok;
}

/* ---------- accounts and members ---------- */

enum { REASON_AVAILABLE = 1, REASON_TAKEN = 3, CREATE_BADFORMED = 1, CREATE_USERNAME_TAKEN = 4 };

static void fresh_token(char *out, size_t cap)
{
    unsigned char bytes[16] = {0};
    FILE *f = fopen("/dev/urandom", "rb");
    size_t n = 0;
    if (f) { n = fread(bytes, 1, sizeof bytes, f); fclose(f); }
    for (size_t i = 0; i < sizeof bytes && 2 * i + 2 < cap; i++)
        snprintf(out + 2 * i, 3, "%02x", i < n ? bytes[i] : (unsigned)rand() & 0xFF);
}

static int valid_name(const char *name)
{
    return name && name[0] && name[0] != '.' && !strchr(name, '/');
}

static int name_taken(const char *server, const char *login)
{
    char file[PATH_MAX];
    snprintf(file, sizeof file, "%s/%s/member.txt", server, login);
    return access(file, F_OK) == 0;
}

EXPORT unsigned CheckUsername(void *h, const char *username, unsigned *reason)
{
    channel *c = get_channel(h, 0);
    *reason = 0;
    if (!c || !valid_name(username)) return 0;
    *reason = name_taken(c->server, username) ? REASON_TAKEN : REASON_AVAILABLE;
    return 1;
}

/* Writes a new machine of the member, named by its service tag, with a fresh token; when a
   machine folder already has that name, the new one takes the first free name <tag>-2, <tag>-3... */
static void new_machine(const char *server, const char *login, const char *serviceTag, char *token, size_t cap)
{
    char dir[PATH_MAX], file[PATH_MAX], now[32];
    const char *name = valid_name(serviceTag) ? serviceTag : "MACHINE";
    snprintf(dir, sizeof dir, "%s/%s/%s", server, login, name);
    for (int n = 2; is_dir(dir); n++)
        snprintf(dir, sizeof dir, "%s/%s/%s-%d", server, login, name, n);
    make_dirs(dir);
    snprintf(file, sizeof file, "%s/machine.txt", dir);
    fresh_token(token, cap);
    snprintf(now, sizeof now, "%lld", (long long)time(NULL));
    kv_set(file, "auth", token);
    kv_set(file, "servicetag", serviceTag);
    kv_set(file, "created", now);
}

static const char *account_keys[] = {"accountname", "address1", "address2", "city", "province", "postal", "country", "accountphone"};

/* Writes a new member with a fresh member token; fills the tokens. */
static int new_member(const char *server, const char *login, const char *password, const char *email,
                      const char *language, const char *country, const char *serviceTag,
                      char *memberToken, char *machineToken, size_t cap)
{
    char dir[PATH_MAX], file[PATH_MAX], now[32];
    snprintf(dir, sizeof dir, "%s/%s", server, login);
    make_dirs(dir);
    snprintf(file, sizeof file, "%s/member.txt", dir);
    snprintf(now, sizeof now, "%lld", (long long)time(NULL));
    fresh_token(memberToken, cap);
    kv_set(file, "password", password);
    kv_set(file, "email", email);
    kv_set(file, "language", language);
    kv_set(file, "country", country);
    kv_set(file, "joined", now);
    kv_set(file, "memberauth", memberToken);
    new_machine(server, login, serviceTag, machineToken, cap);
    return 1;
}

EXPORT unsigned CreateAccount(void *h, int64_t appid, const char *customernumber, const char *username, const char *password,
                              const char *email, const char *country, const char *brand, const char *sku, const char *mod,
                              unsigned autorenew, const char *language, const char *firstname, const char *lastname,
                              const char *accountname, const char *homenumber, const char *businessphone, const char *cellphone,
                              const char *address1, const char *address2, const char *city, const char *state, const char *postal,
                              const char *lob, const char *servicetag, const char *licensekey, const char *referenceID,
                              char *memberauth, char *machineAuth, uint64_t *reason)
{
    channel *c = get_channel(h, 0);
    const char *account[] = {accountname, address1, address2, city, state, postal, country, customernumber};
    char file[PATH_MAX], value[32];
    (void)appid; (void)brand; (void)sku; (void)mod; (void)businessphone; (void)cellphone; (void)lob; (void)licensekey; (void)referenceID;
    *reason = CREATE_BADFORMED;
    if (!c || !valid_name(username) || !password || !password[0]) return 0;
    *reason = CREATE_USERNAME_TAKEN;
    if (name_taken(c->server, username)) return 0;
    new_member(c->server, username, password, email, language, country, servicetag, memberauth, machineAuth, 1024);
    snprintf(file, sizeof file, "%s/%s/member.txt", c->server, username);
    snprintf(value, sizeof value, "%u", autorenew);
    kv_set(file, "autorenew", value);
    kv_set(file, "firstname", firstname);
    kv_set(file, "lastname", lastname);
    kv_set(file, "phone", homenumber);
    for (int i = 0; i < 8; i++) kv_set(file, account_keys[i], account[i]);
    *reason = 0;
    return 1;
}

/* A trial: size in GB and duration in days; the machine token comes back in authkey. */
EXPORT int CreateTrialCloudAccount(void *h, int64_t appid, const char *servicetag, const char *username, const char *password,
                                   const char *email, const char *language, const char *country, unsigned size,
                                   unsigned duration, unsigned flags, uint16_t *authkey, int *reason)
{
    channel *c = get_channel(h, 0);
    char file[PATH_MAX], member[64], machine[64], value[32];
    (void)appid; (void)flags;
    *reason = CREATE_BADFORMED;
    if (!c || !valid_name(username) || !password || !password[0]) return 0;
    *reason = CREATE_USERNAME_TAKEN;
    if (name_taken(c->server, username)) return 0;
    new_member(c->server, username, password, email, language, country, servicetag, member, machine, sizeof member);
    snprintf(file, sizeof file, "%s/%s/member.txt", c->server, username);
    kv_set(file, "trial", "1");
    snprintf(value, sizeof value, "%llu", (unsigned long long)size << 30);
    kv_set(file, "quota", value);
    snprintf(value, sizeof value, "%lld", (long long)time(NULL) + 86400LL * duration);
    kv_set(file, "expiry", value);
    to_utf16(authkey, 1024, machine);
    *reason = 0;
    return 1;
}

EXPORT int MachineHasAlreadyACloudAccount(void *h, const char *servicetag, int *found, int *reason)
{
    channel *c = get_channel(h, 0);
    machine_query q;
    *found = 0;
    *reason = 0;
    if (!c || !servicetag) return 0;
    *found = find_machine_anywhere(c->server, "servicetag", servicetag, &q);
    return 1;
}

/* The trial is offered to a machine that has no cloud account yet. */
EXPORT int ShowTrialCloudAccountPopup(void *h, int64_t appid, const char *servicetag, int *reason)
{
    int found = 0;
    (void)appid;
    if (!MachineHasAlreadyACloudAccount(h, servicetag, &found, reason)) return 0;
    *reason = found ? 2 : 1;
    return 1;
}

/* The member's token, made on first use. */
static int member_token(const channel *c, char *out, size_t cap)
{
    char file[PATH_MAX];
    member_file(c, file, sizeof file);
    if (kv_get(file, "memberauth", out, cap) && out[0]) return 1;
    fresh_token(out, cap);
    return kv_set(file, "memberauth", out);
}

EXPORT unsigned GetMemberAuth(void *h, char *memberauth)
{
    channel *c = get_channel(h, 1);
    memberauth[0] = 0;
    return c && member_token(c, memberauth, 1024);
}

/* The token of the member's machine with the service tag; a new machine when there is none. */
EXPORT unsigned CreateMachineAuth(void *h, const char *memberauth, const char *serviceTag, char *machineauth)
{
    channel *c = get_channel(h, 1);
    char token[KEYMAX], file[PATH_MAX];
    machine_query q;
    machineauth[0] = 0;
    if (!c || !memberauth || !member_token(c, token, sizeof token) || strcmp(token, memberauth) != 0 || !valid_name(serviceTag)) return 0;
    if (!find_machine_by_key(c->server, c->login, "servicetag", serviceTag, &q)) {
        new_machine(c->server, c->login, serviceTag, machineauth, 1024);
        return 1;
    }
    machine_file(c->server, c->login, q.machine, file, sizeof file);
    return kv_get(file, "auth", machineauth, 1024);
}

EXPORT unsigned CreateMachineAuthEx(void *h, const char *memberauth, const char *serviceTag, char *machineauth)
{
    return CreateMachineAuth(h, memberauth, serviceTag, machineauth);
}

EXPORT int UpdateUsernamePassword(void *h, const char *memberauth, const char *username, const char *password, int *reason)
{
    channel *c = get_channel(h, 1);
    char token[KEYMAX], from[PATH_MAX], to[PATH_MAX], file[PATH_MAX];
    *reason = 1;
    if (!c || !memberauth || !member_token(c, token, sizeof token) || strcmp(token, memberauth) != 0 || !valid_name(username) || !password) return 0;
    *reason = REASON_TAKEN;
    if (strcmp(username, c->login) != 0 && name_taken(c->server, username)) return 0;
    snprintf(from, sizeof from, "%s/%s", c->server, c->login);
    snprintf(to, sizeof to, "%s/%s", c->server, username);
    if (strcmp(from, to) != 0 && rename(from, to) != 0) return 0;
    copy_str(c->login, sizeof c->login, username);
    snprintf(file, sizeof file, "%s/member.txt", to);
    kv_set(file, "password", password);
    *reason = 0;
    return 1;
}

/* The member's bucket: quota and expiry from member.txt, used bytes from the stored versions. */
EXPORT unsigned GetMachineBucketDetails(void *h, const uint16_t *machineAuth, uint64_t *quota, uint64_t *used, uint64_t *expirygmt,
                                        int *autorenew, int *posapos, int *suspendbackup, int *suspendmember, int *suspendaccount,
                                        uint16_t *expiry, int size, uint16_t *purchaseId, uint16_t *subscriptionId, int *isMigrated)
{
    channel *c = get_channel(h, 1);
    char auth[KEYMAX], file[PATH_MAX], value[KEYMAX];
    machine_query q;
    totals t = {0, 0, NULL, NULL};
    time_t when;
    if (!c) return 0;
    from_utf16(machineAuth, auth, sizeof auth);
    if (!find_machine_by_key(c->server, c->login, "auth", auth, &q)) return 0;
    member_file(c, file, sizeof file);
    each_machine(c->server, c->login, add_machine_totals, &t);
    *quota = kv_num(file, "quota");
    *used = t.bytes;
    when = (time_t)kv_num(file, "expiry");
    *expirygmt = when;
    value[0] = 0;
    if (when) strftime(value, sizeof value, "%Y-%m-%d %H:%M:%S", gmtime(&when));
    to_utf16(expiry, size, value);
    *autorenew = (int)kv_num(file, "autorenew");
    *posapos = 0;
    *suspendbackup = (int)kv_num(file, "suspended");
    *suspendmember = (int)kv_num(file, "cancelled");
    *suspendaccount = (int)kv_num(file, "deleted");
    kv_get(file, "purchaseid", value, sizeof value);
    to_utf16(purchaseId, 1024, value);
    kv_get(file, "subscriptionid", value, sizeof value);
    to_utf16(subscriptionId, 1024, value);
    *isMigrated = (int)kv_num(file, "migrated");
    return 1;
}

typedef struct { long long day; uint64_t count, size; } day_stats;
typedef struct { day_stats *days; int count; long long newest; } member_stats;

static void add_to_day(long long secs, long long size, void *arg)
{
    member_stats *m = arg;
    long long day = secs - secs % 86400;
    int i = 0;
    while (i < m->count && m->days[i].day != day) i++;
    if (i == m->count) {
        m->days = realloc(m->days, sizeof(day_stats) * ++m->count);
        m->days[i].day = day;
        m->days[i].count = m->days[i].size = 0;
    }
    m->days[i].count++;
    m->days[i].size += size;
    if (secs > m->newest) m->newest = secs;
}

static int day_order(const void *a, const void *b)
{
    const day_stats *x = a, *y = b;
    return (x->day > y->day) - (x->day < y->day);
}

/* Last login, last backup, then one record a day on which versions were stored. */
EXPORT void *GetMemberStats(void *h, uint32_t *count, uint32_t *len)
{
    channel *c = get_channel(h, 1);
    member_stats m = {NULL, 0, 0};
    totals t = {0, 0, add_to_day, &m};
    char file[PATH_MAX];
    buf b = {0};
    *count = *len = 0;
    if (!c) return NULL;
    each_machine(c->server, c->login, add_machine_totals, &t);
    qsort(m.days, m.count, sizeof(day_stats), day_order);
    member_file(c, file, sizeof file);
    put32(&b, 0);
    put64(&b, kv_get(file, "lastlogin", NULL, 0) ? kv_num(file, "lastlogin") : -1);
    put64(&b, m.newest ? m.newest : -1);
    put32(&b, m.count);
    for (int i = 0; i < m.count; i++) {
        put64(&b, m.days[i].day);
        put64(&b, m.days[i].count);
        put64(&b, m.days[i].size);
    }
    free(m.days);
    *count = m.count;
    *len = (uint32_t)b.n;
    return b.p;
}

EXPORT int GetMemberExtendedInformation(void *h, char *username, char *email, char *language, char *firstname, char *lastname,
                                        char *phone, uint64_t *joindate, uint64_t *lastlogin, unsigned *suspended,
                                        unsigned *cancelled, unsigned *deleted, unsigned *activated, unsigned *corpAdmin,
                                        unsigned *billingContract)
{
    channel *c = get_channel(h, 1);
    char file[PATH_MAX];
    if (!c) return 0;
    member_file(c, file, sizeof file);
    copy_str(username, 1024, c->login);
    kv_get(file, "email", email, 1024);
    kv_get(file, "language", language, 1024);
    kv_get(file, "firstname", firstname, 1024);
    kv_get(file, "lastname", lastname, 1024);
    kv_get(file, "phone", phone, 1024);
    *joindate = kv_get(file, "joined", NULL, 0) ? (uint64_t)kv_num(file, "joined") : UINT64_MAX;
    *lastlogin = kv_get(file, "lastlogin", NULL, 0) ? (uint64_t)kv_num(file, "lastlogin") : UINT64_MAX;
    *suspended = kv_num(file, "suspended");
    *cancelled = kv_num(file, "cancelled");
    *deleted = kv_num(file, "deleted");
    *activated = kv_num(file, "activated");
    *corpAdmin = kv_num(file, "corpadmin");
    *billingContract = kv_num(file, "billingcontract");
    return 1;
}

/* Updates the member's own details; the login and password must be the member's. */
EXPORT int UpdateMemberExtendedInfo(void *h, const char *username, const char *password, const char *email, const char *language,
                                    const char *firstname, const char *lastname, const char *phone)
{
    channel *c = get_channel(h, 1);
    char file[PATH_MAX], stored[KEYMAX];
    if (!c || !username || !password) return 0;
    member_file(c, file, sizeof file);
    if (strcmp(username, c->login) != 0 || !kv_get(file, "password", stored, sizeof stored) || strcmp(stored, password) != 0) return 0;
    kv_set(file, "email", email);
    kv_set(file, "language", language);
    kv_set(file, "firstname", firstname);
    kv_set(file, "lastname", lastname);
    kv_set(file, "phone", phone);
    return 1;
}

EXPORT int GetAccountInformation(void *h, char *name, char *address1, char *address2, char *city, char *province,
                                 char *postal, char *country, char *phone)
{
    channel *c = get_channel(h, 1);
    char *out[] = {name, address1, address2, city, province, postal, country, phone};
    char file[PATH_MAX];
    if (!c) return 0;
    member_file(c, file, sizeof file);
    for (int i = 0; i < 8; i++) kv_get(file, account_keys[i], out[i], 1024);
    return 1;
}

EXPORT int UpdateAccountInformation(void *h, const char *name, const char *address1, const char *address2, const char *city,
                                    const char *province, const char *postal, const char *country, const char *phone)
{
    channel *c = get_channel(h, 1);
    const char *in[] = {name, address1, address2, city, province, postal, country, phone};
    char file[PATH_MAX];
    if (!c) return 0;
    member_file(c, file, sizeof file);
    for (int i = 0; i < 8; i++) kv_set(file, account_keys[i], in[i]);
    return 1;
}

/* The server's state comes from the optional <server>/server.txt (maintenance=1, webportal=0). */
EXPORT int VerifyServer(void *h, uint16_t *dataserver, int *maintenance)
{
    channel *c = get_channel(h, 0);
    char file[PATH_MAX], value[KEYMAX];
    if (!c) return 0;
    snprintf(file, sizeof file, "%s/server.txt", c->server);
    *maintenance = (int)kv_num(file, "maintenance");
    if (!kv_get(file, "dataserver", value, sizeof value)) copy_str(value, sizeof value, c->server);
    to_utf16(dataserver, 1024, value);
    return 1;
}

EXPORT int WebPortalIsEnabled(void *h, int *enabled)
{
    channel *c = get_channel(h, 0);
    char file[PATH_MAX];
    if (!c) return 0;
    snprintf(file, sizeof file, "%s/server.txt", c->server);
    *enabled = !kv_get(file, "webportal", NULL, 0) || kv_num(file, "webportal") != 0;
    return 1;
}

/* The reasons of <server>/reasons.txt, one title a line, numbered from 1. Each record is laid
   out as GetCancellationReasons reads it: the title, the id (8 bytes), the id again as the code
   sent back on cancel, then empty reserved fields. */
EXPORT void *CancellationReasons(void *h, const char *language, int flags, uint32_t *count, uint32_t *len, int *reason)
{
    channel *c = get_channel(h, 0);
    char file[PATH_MAX], line[KEYMAX];
    buf b = {0};
    uint32_t n = 0;
    FILE *f;
    (void)language; (void)flags;
    *count = *len = 0;
    *reason = 1;
    if (!c) return NULL;
    snprintf(file, sizeof file, "%s/reasons.txt", c->server);
    if (!(f = fopen(file, "r"))) return NULL;
    put32(&b, 0);
    put64(&b, 0);
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!line[0]) continue;
        n++;
        putstr(&b, line);
        put64(&b, n);
        put32(&b, n);
        for (int i = 0; i < 4; i++) put64(&b, 0);
        put32(&b, 0);
        put32(&b, 0);
    }
    fclose(f);
    *reason = n ? 0 : 1;
    return finish(&b, n, count, len);
}

/* Cancels the subscription of a machine of the member, by its service tag. */
EXPORT int CancelAccount(void *h, const char *servicetag, int reason, int *confirmcode)
{
    channel *c = get_channel(h, 1);
    char file[PATH_MAX], value[32];
    machine_query q;
    *confirmcode = 0;
    if (!c || !find_machine_by_key(c->server, c->login, "servicetag", servicetag, &q)) return 0;
    member_file(c, file, sizeof file);
    snprintf(value, sizeof value, "%d", reason);
    kv_set(file, "cancelled", "1");
    kv_set(file, "cancelreason", value);
    *confirmcode = (int)path_id(c->login);
    return 1;
}

EXPORT int DeleteMember(void *h, const char *username)
{
    channel *c = get_channel(h, 1);
    char file[PATH_MAX];
    if (!c || !username || strcmp(username, c->login) != 0) return 0;
    member_file(c, file, sizeof file);
    return kv_set(file, "deleted", "1");
}

/* Finds the member whose member token is given; fills its member.txt path. */
static int member_of_token(const char *server, const char *token, char *file)
{
    struct dirent **names;
    char value[KEYMAX];
    int n = scandir(server, &names, NULL, alphasort), found = 0;
    for (int i = 0; i < n; i++) {
        if (!found && token && token[0] && names[i]->d_name[0] != '.') {
            snprintf(file, PATH_MAX, "%s/%s/member.txt", server, names[i]->d_name);
            found = kv_get(file, "memberauth", value, sizeof value) && strcmp(value, token) == 0;
        }
        free(names[i]);
    }
    if (n >= 0) free(names);
    return found;
}

static void sec_key(const char *bu, const char *user, char *out, size_t cap)
{
    snprintf(out, cap, "sec.%s.%s", bu ? bu : "", user ? user : "");
}

/* SEC parameters are kept per business unit and user in the member of the session token,
   one name=value each. */
EXPORT unsigned GetParameters(void *h, const char *token, const char *bu, const char *user,
                              uint16_t *parameter, int parameterSize, uint16_t *value, int valueSize)
{
    channel *c = get_channel(h, 0);
    char file[PATH_MAX], key[KEYMAX], stored[KEYMAX], *eq;
    if (!c || !member_of_token(c->server, token, file)) return 0;
    sec_key(bu, user, key, sizeof key);
    if (!kv_get(file, key, stored, sizeof stored) || !(eq = strchr(stored, '='))) return 0;
    *eq = 0;
    to_utf16(parameter, parameterSize, stored);
    to_utf16(value, valueSize, eq + 1);
    return 1;
}

EXPORT unsigned SetParameters(void *h, const char *token, const char *bu, const char *user, const char *parameter,
                              uint16_t *failed, int failedSize)
{
    channel *c = get_channel(h, 0);
    char file[PATH_MAX], key[KEYMAX];
    if (!c || !parameter || !member_of_token(c->server, token, file)) return 0;
    if (!strchr(parameter, '=') || parameter[0] == '=') {
        to_utf16(failed, failedSize, parameter);
        return 1;
    }
    to_utf16(failed, failedSize, "");
    sec_key(bu, user, key, sizeof key);
    return kv_set(file, key, parameter);
}

/* ---------- licence and billing: refused, whatever is asked ---------- */

EXPORT int GetMachineLicense(void *h, const char *servicetag, const char *key1, const char *email, uint16_t *authkey, int *reason)
{
    (void)h; (void)servicetag; (void)key1; (void)email;
    if (authkey) authkey[0] = 0;
    *reason = 1;
    return 0;
}

EXPORT unsigned UpdateLicenceKey(void *h, const char *servicetag, const char *key, int *reason)
{
    (void)h; (void)servicetag; (void)key;
    *reason = 1;
    return 0;
}

EXPORT unsigned CheckMemberMachineLicense(void *h, const char *servicetag, char *machineAuth, int *found, int *reason)
{
    (void)h; (void)servicetag;
    if (machineAuth) machineAuth[0] = 0;
    *found = 0;
    *reason = 1;
    return 0;
}

EXPORT int MigrateLicense(void *h, const char *servicetag, const char *machineauth, const char *oldmachineauth, const char *licence)
{
    (void)h; (void)servicetag; (void)machineauth; (void)oldmachineauth; (void)licence;
    return 0;
}

EXPORT int SetMachinePlanEx(void *h, const char *servicetag, const char *sku, const char *license, const char *activation,
                            int upgrade, int autoextend)
{
    (void)h; (void)servicetag; (void)sku; (void)license; (void)activation; (void)upgrade; (void)autoextend;
    return 0;
}

/* Billing: the stand-in answers unpaid. */
EXPORT int Purchase(void *h, const char *servicetag, const char *productcode, const char *sku, const char *country,
                    const char *state, const char *cardnumber, const char *expiry, const char *crc, int64_t price, int *reason)
{
    (void)h; (void)servicetag; (void)productcode; (void)sku; (void)country; (void)state; (void)cardnumber; (void)expiry; (void)crc; (void)price;
    *reason = 1;
    return 0;
}

EXPORT int Upgrade(void *h, const char *servicetag, const char *productcode, const char *sku, const char *country,
                   const char *state, const char *cardnumber, const char *expiry, const char *crc, int64_t price, int *reason)
{
    return Purchase(h, servicetag, productcode, sku, country, state, cardnumber, expiry, crc, price, reason);
}
