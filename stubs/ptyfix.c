/*
 * Stand-in shim, not part of the program: an LD_PRELOAD library for running it on a
 * pseudo-terminal (the stand-in unit, stubs/unit.py). Mono's SerialPort.Open sets DTR and RTS
 * with TIOCMGET/TIOCMSET, which a pseudo-terminal refuses with ENOTTY; here those modem-line
 * calls succeed (TIOCMGET reports no lines) and every other ioctl is passed on unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <termios.h>
#include <asm/ioctls.h>

int ioctl(int fd, unsigned long request, void *arg)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}
