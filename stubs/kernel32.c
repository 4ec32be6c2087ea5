/* Stand-in for Windows' kernel32.dll, built as libkernel32.so and preloaded into the process,
   because Mono maps kernel32.dll to its own symbols. */
#include <sys/syscall.h>
#include <unistd.h>

/* The same id that PostThreadMessage in libuser32.so takes. */
int GetCurrentThreadId(void) { return (int)syscall(SYS_gettid); }

/* A null module names the process's executable. */
int GetModuleFileName(void *module, char *buffer, int length)
{
    if (module || length < 1)
        return 0;
    ssize_t n = readlink("/proc/self/exe", buffer, length - 1);
    if (n < 0)
        n = 0;
    buffer[n] = 0;
    return (int)n;
}
