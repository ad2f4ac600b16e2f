/* Stand-in for a Windows rule this machine lacks: there any *.exe file can be started, here only a
   file with an execute bit. Preloaded into Mono (LD_PRELOAD), it gives a file whose name ends in
   .exe the execute bits of its read bits when it is created, renamed or linked into place, as the
   launcher does with the game it downloads and the mobile helpers it unpacks. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <fcntl.h>
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

static void mark(const char *path)
{
    struct stat st;
    size_t n = path ? strlen(path) : 0;
    if (n > 4 && strcasecmp(path + n - 4, ".exe") == 0 && stat(path, &st) == 0 && S_ISREG(st.st_mode))
        chmod(path, st.st_mode | ((st.st_mode & 0444) >> 2));
}

static int open_marked(const char *name, const char *path, int flags, mode_t mode)
{
    int (*real)(const char *, int, ...) = (int (*)(const char *, int, ...))dlsym(RTLD_NEXT, name);
    int fd = real(path, flags, mode);
    if (fd >= 0 && (flags & O_CREAT)) mark(path);
    return fd;
}

int open(const char *path, int flags, ...)
{
    va_list args; va_start(args, flags); mode_t mode = (flags & O_CREAT) ? va_arg(args, mode_t) : 0; va_end(args);
    return open_marked("open", path, flags, mode);
}

int open64(const char *path, int flags, ...)
{
    va_list args; va_start(args, flags); mode_t mode = (flags & O_CREAT) ? va_arg(args, mode_t) : 0; va_end(args);
    return open_marked("open64", path, flags, mode);
}

int rename(const char *from, const char *to)
{
    int (*real)(const char *, const char *) = (int (*)(const char *, const char *))dlsym(RTLD_NEXT, "rename");
    int result = real(from, to);
    if (result == 0) mark(to);
    return result;
}

int link(const char *from, const char *to)
{
    int (*real)(const char *, const char *) = (int (*)(const char *, const char *))dlsym(RTLD_NEXT, "link");
    int result = real(from, to);
    if (result == 0) mark(to);
    return result;
}
