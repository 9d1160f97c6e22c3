/*
 * Stand-in for bckprstc.dll, the native dedup engine that ManifestDedupEngineDotNet's Engine calls as
 * abskdop(InData *, FileIO *). It does each operation through the managed FileIO callbacks (all of its file
 * access) and the status callbacks in InData; it keeps nothing between calls. Plain copies: no dedup, no
 * compression.
 *
 * The store (InData.target) holds one folder per backup, named by its POSIX time (UTC seconds):
 *   <target>/<time>/<n>/...   the n-th source folder of the backup, as it was
 *   <target>/<time>/manifest  the source folders, one a line (UTF-16), written last: a backup without it did not
 *                             finish.
 * Strings are UTF-16 (char16_t). '/' and '\' both separate; a folder path ends with a separator, and the folders
 * this engine names end with '\'.
 * The free space of a local target (a path on this machine) is read with statvfs: a backup that does not fit asks for
 * a cleanup of the oldest backups (ErrorTargetFullPrune) instead of starting.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/statvfs.h>
#include <time.h>
#include <uchar.h>

#define PATHMAX 1024
#define BUFSIZE 65536
#define A_SUBDIR 0x10
#define S_IFDIR_ 0x4000
#define FILETIME_1970 116444736000000000LL

/* Operation */
enum { OP_BACKUP = 0, OP_RESTORE = 1, OP_LISTDATES = 3, OP_LISTFILESWIDTH = 4, OP_PRUNE = 6, OP_PRUNEANDBACKUP = 7,
       OP_STARTDISKCLEANUP = 10, OP_FORCECONSISTENCY = 11, OP_NONE = -1 };

/* BackupRestoreStatus.ErrorCode */
enum { ERROR_TARGET_MISSING = 2, ERROR_TARGET_FULL_PRUNE = 4, ERROR_FILE_READ = 9, ERROR_FILE_WRITE = 10 };

/* C runtime open flags and modes */
enum { CRT_RDONLY = 0, CRT_WRONLY = 1, CRT_CREAT = 0x100, CRT_TRUNC = 0x200, CRT_READWRITE = 0x180 };

typedef struct {
    uint32_t attrib;
    int64_t time_create, time_access, time_write, size;
    char16_t name[260];
} finddata;

typedef struct {
    uint32_t st_dev;
    uint16_t st_ino, st_mode;
    int16_t st_nlink, st_uid, st_gid;
    uint32_t st_rdev;
    int64_t st_size, st_atime, st_mtime, st_ctime;
} stat64data;

/* ManifestDedupEngineDotNet.FileIO */
typedef struct {
    uint32_t (*geterrno)(void);
    int (*stat)(const char16_t *path, stat64data *buffer);
    int (*open)(const char16_t *path, int oflag);
    int (*openm)(const char16_t *path, int oflag, int pmode);
    int (*chmod)(const char16_t *path, int pmode);
    int (*read)(int handle, void *buffer, uint32_t count);
    int (*write)(int handle, const void *buffer, uint32_t count);
    int64_t (*lseek)(int handle, int64_t offset, int origin);
    int64_t (*tell)(int handle);
    int (*close)(int handle);
    int (*truncate)(int handle, int size);
    int (*mkdir)(const char16_t *path);
    intptr_t (*intraverse)(const char16_t *spec, finddata *entry);
    int64_t (*traverse)(intptr_t handle, finddata *entry);
    int (*endtraverse)(intptr_t handle);
    int (*remove)(const char16_t *path);
} FileIO;

/* ManifestDedupEngineDotNet.InData */
typedef struct {
    int op;
    const char16_t *srcfiles, *target, *wrestoretoname;
    int index, datelistsize;
    int64_t *pdatelist;
    uint32_t DeleteBackup_Start, DeleteBackup_End;
    uint64_t NextBkpSize;
    void (*started)(int64_t totalSize);
    void (*filestarted)(const char16_t *name, int64_t size);
    void (*progress)(int64_t jobBytes, int64_t fileBytes);
    void (*fileended)(void);
    int (*error)(int code, const char16_t *message);
    int (*errorwithdata)(int code, uint32_t begin, uint32_t end, uint64_t files, uint64_t nextsize);
    void (*message)(int code, const char16_t *message);
    int (*cancelled)(void);
    void (*listentry)(const char16_t *name, int64_t filetime, int64_t size);
} InData;

/* One call: the store, and the folder being walked (src) with the folder it maps to (dst). */
typedef struct {
    InData *in;
    FileIO *io;
    char16_t store[PATHMAX];
    const char16_t *src, *dst;
    int recurse, restoring;
    int64_t total, files, done, time;
} Job;

typedef int (*visit_fn)(Job *j, const char16_t *path, const finddata *entry);

static size_t len16(const char16_t *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    return n;
}

static int issep(char16_t c)
{
    return c == '/' || c == '\\';
}

/* out = a + b + c (out may be a); -1 when it does not fit. */
static int join(char16_t *out, const char16_t *a, const char16_t *b, const char16_t *c)
{
    size_t la = len16(a), lb = len16(b), lc = len16(c);
    if (la + lb + lc >= PATHMAX) return -1;
    memmove(out, a, la * sizeof *out);
    memcpy(out + la, b, lb * sizeof *out);
    memcpy(out + la + lb, c, lc * sizeof *out);
    out[la + lb + lc] = 0;
    return 0;
}

/* The path as a folder path: with '\' added when it does not end with a separator. */
static int asfolder(char16_t *out, const char16_t *path)
{
    size_t n = len16(path);
    return join(out, path, n && issep(path[n - 1]) ? u"" : u"\\", u"");
}

static void num16(char16_t *out, int64_t v)
{
    char16_t digits[24];
    int n = 0;
    do digits[n++] = (char16_t)(u'0' + v % 10); while ((v /= 10) > 0);
    while (n) *out++ = digits[--n];
    *out = 0;
}

/* The number a name of digits holds, or -1. */
static int64_t parse16(const char16_t *s)
{
    int64_t v = 0;
    if (!*s) return -1;
    for (; *s; s++) {
        if (*s < '0' || *s > '9') return -1;
        v = v * 10 + (*s - '0');
    }
    return v;
}

/* The length of folder when path lies in it (or is it, with or without its last separator), else 0. */
static size_t within(const char16_t *path, const char16_t *folder)
{
    size_t i = 0, n = len16(folder);
    for (; i < n && path[i] && (path[i] == folder[i] || (issep(path[i]) && issep(folder[i]))); i++);
    return i == n || (i == n - 1 && !path[i]) ? i : 0;
}

/* The i-th line of list, as a folder path; 0 when there is none. */
static int line(char16_t *out, const char16_t *list, int i)
{
    char16_t item[PATHMAX];
    size_t n = 0;
    if (!list) return 0;
    for (; i > 0; i--) {
        while (*list && *list != '\n') list++;
        if (!*list++) return 0;
    }
    while (list[n] && list[n] != '\n') n++;
    if (n == 0 || n >= PATHMAX) return 0;
    memcpy(item, list, n * sizeof *item);
    item[n] = 0;
    return asfolder(out, item) == 0;
}

static int isdots(const char16_t *name)
{
    return name[0] == '.' && (!name[1] || (name[1] == '.' && !name[2]));
}

static void version(char16_t *out, const Job *j, int64_t seconds)
{
    char16_t name[24];
    num16(name, seconds);
    join(out, j->store, name, u"\\");
}

/* Creates the folder and every missing folder above it. */
static void mkdirs(Job *j, const char16_t *path)
{
    char16_t part[PATHMAX];
    size_t i;
    for (i = 1; path[i - 1]; i++) {
        if (!issep(path[i - 1])) continue;
        memcpy(part, path, i * sizeof *part);
        part[i] = 0;
        j->io->mkdir(part);
    }
}

/* Calls visit for each entry of the folder (and, with recurse, of the folders in it, each after the folder);
   stops at the first non-zero result and returns it. */
static int walk(Job *j, const char16_t *folder, visit_fn visit)
{
    finddata entry;
    char16_t path[PATHMAX];
    int result = 0;
    intptr_t handle = j->io->intraverse(folder, &entry);

    if (handle == -1) return 0;
    do {
        int isfolder = (entry.attrib & A_SUBDIR) != 0;
        if (!isdots(entry.name) && join(path, folder, entry.name, isfolder ? u"\\" : u"") == 0) {
            result = visit(j, path, &entry);
            if (result == 0 && isfolder && j->recurse) result = walk(j, path, visit);
        }
    } while (result == 0 && j->io->traverse(handle, &entry) == 0);
    j->io->endtraverse(handle);
    return result;
}

static int cmp64(const void *a, const void *b)
{
    int64_t x = *(const int64_t *)a, y = *(const int64_t *)b;
    return x < y ? -1 : x > y;
}

/* The times of the backups in the store, oldest first: the finished ones, or (finished 0) the others. */
static int versions(Job *j, int finished, int64_t **out)
{
    finddata entry;
    stat64data st;
    char16_t manifest[PATHMAX];
    int64_t *list = NULL, seconds;
    int n = 0;
    intptr_t handle = j->io->intraverse(j->store, &entry);

    if (handle != -1) {
        do {
            seconds = parse16(entry.name);
            if (!(entry.attrib & A_SUBDIR) || seconds < 0 || join(manifest, j->store, entry.name, u"\\manifest") != 0) continue;
            if ((j->io->stat(manifest, &st) == 0) != finished) continue;
            list = realloc(list, (n + 1) * sizeof *list);
            list[n++] = seconds;
        } while (j->io->traverse(handle, &entry) == 0);
        j->io->endtraverse(handle);
    }
    if (n) qsort(list, n, sizeof *list, cmp64);
    *out = list;
    return n;
}

/* The folder of the backup at InData.index, with its manifest (to be freed); NULL when there is none. */
static char16_t *indexed(Job *j, char16_t *folder)
{
    int64_t *list;
    int n = versions(j, 1, &list);
    char16_t manifest[PATHMAX], *text = NULL;
    stat64data st;
    int handle, got = 0, read = 0;

    if (j->in->index >= 0 && j->in->index < n) {
        j->time = list[j->in->index];
        version(folder, j, j->time);
        join(manifest, folder, u"manifest", u"");
        if (j->io->stat(manifest, &st) == 0 && (handle = j->io->open(manifest, CRT_RDONLY)) >= 0) {
            text = calloc(st.st_size / sizeof *text + 1, sizeof *text);
            while (got < st.st_size && (read = j->io->read(handle, (char *)text + got, (uint32_t)(st.st_size - got))) > 0) got += read;
            j->io->close(handle);
        }
    }
    free(list);
    return text;
}

/* The source folder (index in the manifest) that holds path, with the length of its path; -1 when none does. */
static int source(const char16_t *manifest, const char16_t *path, size_t *length)
{
    char16_t base[PATHMAX];
    int i;
    for (i = 0; line(base, manifest, i); i++) {
        if ((*length = within(path, base)) > 0) return i;
    }
    return -1;
}

/* Copies one file, raising file started, progress, file ended, and an error when it cannot be read or written. */
static void copy(Job *j, const char16_t *from, const char16_t *to, int64_t size)
{
    char buffer[BUFSIZE];
    int in, out, n = 0;
    int64_t filedone = 0;

    j->in->filestarted(j->restoring ? to : from, size);
    in = j->io->open(from, CRT_RDONLY);
    out = in < 0 ? -1 : j->io->openm(to, CRT_WRONLY | CRT_CREAT | CRT_TRUNC, CRT_READWRITE);
    if (in < 0) {
        j->in->error(ERROR_FILE_READ, from);
    } else if (out < 0) {
        j->in->error(ERROR_FILE_WRITE, to);
    } else {
        while ((n = j->io->read(in, buffer, BUFSIZE)) > 0 && j->io->write(out, buffer, (uint32_t)n) >= 0) {
            filedone += n;
            j->done += n;
            j->in->progress(j->done, filedone);
        }
        if (n < 0) j->in->error(ERROR_FILE_READ, from);
        if (j->io->close(out) != 0 || n > 0) j->in->error(ERROR_FILE_WRITE, to);
    }
    if (in >= 0) j->io->close(in);
    j->in->fileended();
}

static int add_size(Job *j, const char16_t *path, const finddata *entry)
{
    if (!(entry->attrib & A_SUBDIR)) {
        j->total += entry->size;
        j->files++;
    }
    return 0;
}

/* Copies an entry of src to the same place under dst; non-zero once the job is cancelled. */
static int copy_entry(Job *j, const char16_t *path, const finddata *entry)
{
    char16_t to[PATHMAX];
    if (join(to, j->dst, path + len16(j->src), u"") != 0) return 0;
    if (entry->attrib & A_SUBDIR) {
        j->io->mkdir(to);
        return 0;
    }
    if (j->in->cancelled()) return 1;
    copy(j, path, to, entry->size);
    return j->in->cancelled();
}

static int list_entry(Job *j, const char16_t *path, const finddata *entry)
{
    char16_t name[PATHMAX];
    if (join(name, j->dst, path + len16(j->src), u"") == 0) {
        j->in->listentry(name, entry->time_write * 10000000 + FILETIME_1970, entry->size);
    }
    return 0;
}

/* The free bytes of the file system that holds path when it is a path on this machine; -1 otherwise. */
static int64_t freespace(const char16_t *path)
{
    char local[PATHMAX * 3], *out = local;
    struct statvfs fs;
    for (; *path && out < local + sizeof local - 3; path++) {
        unsigned c = *path == '\\' ? '/' : *path;
        if (c < 0x80) {
            *out++ = (char)c;
        } else if (c < 0x800) {
            *out++ = (char)(0xC0 | c >> 6);
            *out++ = (char)(0x80 | (c & 0x3F));
        } else {
            *out++ = (char)(0xE0 | c >> 12);
            *out++ = (char)(0x80 | (c >> 6 & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *out = 0;
    return local[0] == '/' && statvfs(local, &fs) == 0 ? (int64_t)fs.f_bavail * (int64_t)fs.f_frsize : -1;
}

/* A backup of j->total bytes that does not fit in the target asks for a cleanup of the oldest backups whose removal
   makes room: their first and last time, the files they hold and the size it needs. Non-zero when it asked. */
static int ask_cleanup(Job *j)
{
    char16_t folder[PATHMAX];
    int64_t *list, room = freespace(j->store);
    int n = versions(j, 1, &list), i, asked = 0;
    Job old = *j;

    old.total = old.files = 0;
    old.recurse = 1;
    for (i = 0; room >= 0 && room < j->total && i < n && !asked; i++) {
        version(folder, j, list[i]);
        walk(&old, folder, add_size);
        if (room + old.total >= j->total) {
            j->in->errorwithdata(ERROR_TARGET_FULL_PRUNE, (uint32_t)list[0], (uint32_t)list[i], (uint64_t)old.files, (uint64_t)j->total);
            asked = 1;
        }
    }
    free(list);
    return asked;
}

/* backup: a new backup of the source folders. */
static int backup(Job *j)
{
    char16_t source[PATHMAX], folder[PATHMAX], name[24], manifest[PATHMAX], *text;
    stat64data st;
    int64_t now = (int64_t)time(NULL);
    size_t length = 0;
    int i, handle, result = -1;

    if (j->in->cancelled()) return -1;
    j->recurse = 1;
    for (i = 0; line(source, j->in->srcfiles, i); i++) walk(j, source, add_size);
    if (ask_cleanup(j)) return -1;
    j->in->started(j->total);

    j->io->mkdir(j->store);
    for (;; now++) {
        version(folder, j, now);
        if (j->io->stat(folder, &st) != 0) break;
    }
    if (j->io->mkdir(folder) != 0) {
        j->in->error(ERROR_TARGET_MISSING, j->in->target);
        return -1;
    }

    text = calloc(len16(j->in->srcfiles) * 2 + 2, sizeof *text);
    for (i = 0; line(source, j->in->srcfiles, i) && !j->in->cancelled(); i++) {
        char16_t to[PATHMAX];
        num16(name, i);
        if (join(to, folder, name, u"\\") != 0) continue;
        j->io->mkdir(to);
        j->src = source;
        j->dst = to;
        walk(j, source, copy_entry);
        join(text + length, source, u"\n", u"");
        length = len16(text);
    }

    join(manifest, folder, u"manifest", u"");
    if (!j->in->cancelled()) {
        handle = j->io->openm(manifest, CRT_WRONLY | CRT_CREAT | CRT_TRUNC, CRT_READWRITE);
        if (handle >= 0 && j->io->write(handle, text, (uint32_t)(length * sizeof *text)) >= 0 && j->io->close(handle) == 0) result = 0;
        else j->in->error(ERROR_FILE_WRITE, manifest);
    }
    free(text);
    return result;
}

/* restore: srcfiles (a source folder, or a folder or file in one) of the backup at index, to its own place or,
   by its name, into wrestoretoname. */
static int restore(Job *j)
{
    char16_t folder[PATHMAX], from[PATHMAX], item[PATHMAX], to[PATHMAX], *manifest = indexed(j, folder), name[24];
    const char16_t *path = j->in->srcfiles, *into = j->in->wrestoretoname;
    stat64data st;
    size_t length, end = len16(path), start;
    int base = manifest ? source(manifest, path, &length) : -1;

    free(manifest);
    if (base < 0 || j->in->cancelled()) return -1;
    num16(name, base);
    if (join(item, folder, name, u"\\") != 0 || join(from, item, path + length, u"") != 0 || j->io->stat(from, &st) != 0) return -1;

    while (end > 0 && issep(path[end - 1])) end--;
    for (start = end; start > 0 && !issep(path[start - 1]); start--);
    if (into && *into) {
        memcpy(item, path + start, (end - start) * sizeof *item);
        item[end - start] = 0;
        if (asfolder(to, into) != 0 || join(to, to, item, u"") != 0) return -1;
    } else if (join(to, path, u"", u"") != 0) {
        return -1;
    }

    j->restoring = 1;
    if (st.st_mode & S_IFDIR_) {
        if (asfolder(from, from) != 0 || asfolder(to, to) != 0) return -1;
        mkdirs(j, to);
        j->recurse = 1;
        j->src = from;
        j->dst = to;
        walk(j, from, copy_entry);
    } else {
        mkdirs(j, to);
        copy(j, from, to, st.st_size);
    }
    return j->in->cancelled() ? -1 : 0;
}

/* listfileswidth: the entries of a folder in the backup at index; with no folder, the source folders and
   everything in them. */
static int list(Job *j)
{
    char16_t folder[PATHMAX], from[PATHMAX], base[PATHMAX], name[24], *manifest = indexed(j, folder);
    size_t length;
    int i = 0, result = -1;

    if (manifest && j->in->listentry) {
        result = 0;
        if (!j->in->srcfiles || !*j->in->srcfiles) {
            j->recurse = 1;
            for (; line(base, manifest, i); i++) {
                num16(name, i);
                join(from, base, u"", u"");
                from[len16(from) - 1] = '\\';
                j->in->listentry(from, j->time * 10000000 + FILETIME_1970, 0);
                if (join(from, folder, name, u"\\") == 0) {
                    j->src = from;
                    j->dst = base;
                    walk(j, from, list_entry);
                }
            }
        } else if ((i = source(manifest, j->in->srcfiles, &length)) >= 0 && line(base, manifest, i)) {
            num16(name, i);
            if (join(from, folder, name, u"\\") == 0 && join(from, from, j->in->srcfiles + length, u"") == 0 && asfolder(from, from) == 0) {
                char16_t path[PATHMAX];
                join(path, j->in->srcfiles, u"", u"");
                asfolder(path, path);
                j->src = from;
                j->dst = path;
                walk(j, from, list_entry);
            }
        }
    }
    free(manifest);
    return result;
}

/* Removes one backup: its manifest first, so a removal cut short leaves a backup that did not finish. */
static int remove_version(Job *j, int64_t seconds)
{
    char16_t folder[PATHMAX], manifest[PATHMAX];
    version(folder, j, seconds);
    join(manifest, folder, u"manifest", u"");
    j->io->remove(manifest);
    return j->io->remove(folder);
}

/* prune and startDiskCleanup: remove the backups from DeleteBackup_Start to DeleteBackup_End; prune with no range
   removes the oldest backup while more than one is kept. */
static int prune(Job *j)
{
    int64_t *list;
    int n = versions(j, 1, &list), i, result = 0;
    int64_t start = j->in->DeleteBackup_Start, end = j->in->DeleteBackup_End;
    if (j->in->op == OP_PRUNE && !start && !end && n > 1) start = end = list[0];
    for (i = 0; i < n && !j->in->cancelled(); i++) {
        if (list[i] >= start && list[i] <= end && remove_version(j, list[i]) != 0) result = -1;
    }
    free(list);
    return result;
}

/* forceConsistency: removes the backups that did not finish. */
static int force_consistency(Job *j)
{
    int64_t *list;
    int n = versions(j, 0, &list), i, result = 0;
    for (i = 0; i < n; i++) {
        if (remove_version(j, list[i]) != 0) result = -1;
    }
    free(list);
    return result;
}

int abskdop(InData *in, FileIO *io)
{
    Job j;
    memset(&j, 0, sizeof j);
    j.in = in;
    j.io = io;
    if (asfolder(j.store, in->target ? in->target : u"") != 0) return -1;

    switch (in->op) {
    case OP_BACKUP:
        return backup(&j);
    case OP_PRUNEANDBACKUP:
        return prune(&j) == 0 ? backup(&j) : -1;
    case OP_RESTORE:
        return restore(&j);
    case OP_LISTDATES:
        in->datelistsize = versions(&j, 1, &in->pdatelist);
        return 0;
    case OP_LISTFILESWIDTH:
        return list(&j);
    case OP_PRUNE:
    case OP_STARTDISKCLEANUP:
        return prune(&j);
    case OP_FORCECONSISTENCY:
        return force_consistency(&j);
    case OP_NONE:
        free(in->pdatelist);
        in->pdatelist = NULL;
        in->datelistsize = 0;
        return 0;
    default:
        return -1;
    }
}
