/* Stand-in for serial hardware: an LD_PRELOAD shim that lets a pseudo-terminal act as a serial
 * device. Mono's SerialPort.Open sets and reads the modem-control lines (TIOCMBIS, TIOCMBIC,
 * TIOCMGET, TIOCMSET), which a pty refuses with ENOTTY. Exactly those calls, on exactly that
 * error, succeed here; TIOCMGET reports no line raised. Everything else goes to the real ioctl. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMSET || request == TIOCMGET)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return result;
}
