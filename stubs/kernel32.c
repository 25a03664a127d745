/* Stand-in for the kernel32.dll console calls that CoreLifecycle.StopAsync imports. Mono looks
   kernel32.dll up among the symbols already in the process, so stubs/run builds this into a shared
   library loaded with LD_PRELOAD. SIGINT stands for the Ctrl-Break sent to the attached console. */
#include <signal.h>
#include <sys/types.h>

static pid_t attached;

int AttachConsole(unsigned int pid) {
    if (kill((pid_t)pid, 0) != 0) return 0;
    attached = (pid_t)pid;
    return 1;
}

int GenerateConsoleCtrlEvent(unsigned int event, unsigned int group) {
    return event == 1 && group == 0 && attached > 0 && kill(attached, SIGINT) == 0;
}

int FreeConsole(void) {
    attached = 0;
    return 1;
}

int SetConsoleCtrlHandler(void *handler, int add) {
    return 1;
}
