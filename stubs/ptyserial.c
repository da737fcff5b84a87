/*
 * Helper for the Kestrel device's stand-in (kestrel.py); not part of the program.
 *
 * An LD_PRELOAD library that lets Mono's SerialPort open a pseudo-terminal: DtrEnable sets the
 * modem lines, and on a pty TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC fail with ENOTTY, which Mono
 * turns into IOException "Inappropriate ioctl for device". Those requests, failing so, succeed
 * here with no lines set; every other ioctl goes through unchanged.
 *
 *     gcc -shared -fPIC -o stubs/ptyserial.so stubs/ptyserial.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (real_ioctl == NULL)
    {
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    }
    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
        {
            *(int *)arg = 0;
        }
        result = 0;
    }
    return result;
}
