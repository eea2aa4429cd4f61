/*
 * STAND-IN for the modem lines of a serial cable (see the README).
 * A pseudo-terminal pair takes the cable's place, but a pty has no modem lines: TIOCMGET,
 * TIOCMSET, TIOCMBIS and TIOCMBIC fail with ENOTTY, and Mono's SerialPort.Open then throws.
 * Preloaded (LD_PRELOAD), this library answers those four requests from a per-process line
 * state when the real call fails with ENOTTY, and passes every other call through.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

static int lines = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...) = 0;
    va_list ap;
    void *arg;
    int result;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && arg != 0)
    {
        int *bits = (int *)arg;
        switch (request)
        {
        case TIOCMGET:
            *bits = lines;
            return 0;
        case TIOCMSET:
            lines = *bits;
            return 0;
        case TIOCMBIS:
            lines |= *bits;
            return 0;
        case TIOCMBIC:
            lines &= ~*bits;
            return 0;
        }
    }
    return result;
}
