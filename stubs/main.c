/* Stand-in for the game client's main.exe, for running the launcher without the game.
 * A native program (not a managed exe), so that Mono lists it as the process "main" and the
 * launcher's GameRunning and client slot limit count it like a real client. It appends its
 * start time, pid and arguments to main-stub.log next to itself, then stays up for 120 seconds
 * (or the number of seconds in MAIN_STUB_SECONDS) or until it is killed.
 * Build: gcc -O2 -o <client>/main.exe stubs/main.c */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char log[4096];
    const char *slash = strrchr(argv[0], '/');
    if (slash) snprintf(log, sizeof log, "%.*s/main-stub.log", (int)(slash - argv[0]), argv[0]);
    else snprintf(log, sizeof log, "main-stub.log");
    FILE *f = fopen(log, "a");
    if (f) {
        fprintf(f, "%ld pid=%d argc=%d", (long)time(NULL), (int)getpid(), argc - 1);
        for (int i = 1; i < argc; i++) fprintf(f, " [%s]", argv[i]);
        fputc('\n', f);
        fclose(f);
    }
    const char *env = getenv("MAIN_STUB_SECONDS");
    int seconds = env ? atoi(env) : 120;
    while (seconds-- > 0) sleep(1);
    return 0;
}
