/* Serial shim for the chip stand-in, preloaded (LD_PRELOAD) into the app and the tests. Mono's SerialPort sets DTR
 * and RTS when it opens a port, and a Linux pty refuses those modem-line ioctls with ENOTTY. This makes TIOCMGET,
 * TIOCMSET, TIOCMBIS and TIOCMBIC succeed where the real call fails so, and leaves every other call alone. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);

    if (!real)
        real = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

    int r = real(fd, request, arg);
    if (r < 0 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return r;
}
