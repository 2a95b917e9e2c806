/* Stand-in for Windows path handling under Mono. The program joins folders with backslashes
   (MailBodyFormatPath + @"\x.txt"); MONO_IOMAP=all maps them only in some of Mono's file calls
   (open, not stat, mkdir or rename). Preloaded into mono (LD_PRELOAD), this turns every '\' into
   '/' in the paths that Mono hands to the C library's file calls. */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <fcntl.h>
#include <limits.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statfs.h>
#include <sys/statvfs.h>
#include <sys/time.h>
#include <unistd.h>
#include <utime.h>

static const char *map(const char *path, char *buffer)
{
    if (path == NULL || strchr(path, '\\') == NULL || strlen(path) >= PATH_MAX)
        return path;
    char *to = buffer;
    for (const char *from = path; (*to = *from == '\\' ? '/' : *from) != '\0'; from++, to++)
        ;
    return buffer;
}

#define NEXT(name) static __typeof__(name) *next; if (next == NULL) next = dlsym(RTLD_NEXT, #name)
#define MAPPED(ret, name, params, ...) \
    ret name params { char mapped[PATH_MAX]; NEXT(name); path = map(path, mapped); return next(__VA_ARGS__); }

MAPPED(FILE *, fopen, (const char *path, const char *mode), path, mode)
MAPPED(int, stat, (const char *path, struct stat *buf), path, buf)
MAPPED(int, lstat, (const char *path, struct stat *buf), path, buf)
MAPPED(int, access, (const char *path, int mode), path, mode)
MAPPED(int, rmdir, (const char *path), path)
MAPPED(int, unlink, (const char *path), path)
MAPPED(int, chdir, (const char *path), path)
MAPPED(int, chmod, (const char *path, mode_t mode), path, mode)
MAPPED(DIR *, opendir, (const char *path), path)
MAPPED(int, utime, (const char *path, const struct utimbuf *times), path, times)
MAPPED(int, utimes, (const char *path, const struct timeval times[2]), path, times)
MAPPED(ssize_t, readlink, (const char *restrict path, char *restrict buf, size_t size), path, buf, size)
MAPPED(int, statfs, (const char *path, struct statfs *buf), path, buf)
MAPPED(int, statvfs, (const char *restrict path, struct statvfs *restrict buf), path, buf)
MAPPED(char *, realpath, (const char *restrict path, char *restrict resolved), path, resolved)

int open(const char *path, int flags, ...)
{
    char mapped[PATH_MAX];
    va_list args;
    va_start(args, flags);
    mode_t mode = (flags & (O_CREAT | O_TMPFILE)) ? va_arg(args, mode_t) : 0;
    va_end(args);
    NEXT(open);
    return next(map(path, mapped), flags, mode);
}

/* Mono creates the parents of a folder by splitting at '/' alone: a mapped path gets its parents here */
int mkdir(const char *path, mode_t mode)
{
    char mapped[PATH_MAX];
    NEXT(mkdir);
    if (map(path, mapped) == path)
        return next(path, mode);
    for (char *slash = strchr(mapped + 1, '/'); slash != NULL; slash = strchr(slash + 1, '/'))
    {
        *slash = '\0';
        next(mapped, mode);
        *slash = '/';
    }
    return next(mapped, mode);
}

int rename(const char *path, const char *to)
{
    char mapped[PATH_MAX], mappedTo[PATH_MAX];
    NEXT(rename);
    return next(map(path, mapped), map(to, mappedTo));
}

int link(const char *path, const char *to)
{
    char mapped[PATH_MAX], mappedTo[PATH_MAX];
    NEXT(link);
    return next(map(path, mapped), map(to, mappedTo));
}
