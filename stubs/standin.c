/* Stand-in for the game executable (Mixmaster.exe) and the two mobile helpers, which this machine
   lacks. It appends its arguments to "<its own path>.log" and stays running (STANDIN_SECONDS,
   600 by default), so the launcher can find it by name and count it. */
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char path[PATH_MAX];
    ssize_t length = readlink("/proc/self/exe", path, sizeof path - 5);
    if (length <= 0) return 1;
    strcpy(path + length, ".log");
    FILE *log = fopen(path, "a");
    if (log == NULL) return 1;
    for (int i = 1; i < argc; i++) fprintf(log, i > 1 ? " %s" : "%s", argv[i]);
    fputc('\n', log);
    fclose(log);
    const char *seconds = getenv("STANDIN_SECONDS");
    sleep(seconds ? (unsigned)atoi(seconds) : 600);
    return 0;
}
