/* Stand-in support, not part of the program: a preload library that lets Mono's SerialPort open a
 * pseudo-terminal (the programmer's stand-in). A pty refuses the modem-line ioctls that Open() and
 * the DTR/RTS setters send; this answers them with success (no lines set) where the real call
 * fails with ENOTTY. What the program has written has left it, as it has once a device's driver
 * took it; on a pty it waits until the stand-in reads it, so an output flush (DiscardOutBuffer)
 * leaves it there. Build: gcc -shared -fPIC -o libptyshim.so ptyshim.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        return 0;
    }
    return result;
}

int tcflush(int fd, int queue)
{
    static int (*real_tcflush)(int, int);
    if (!real_tcflush)
        real_tcflush = (int (*)(int, int))dlsym(RTLD_NEXT, "tcflush");
    return queue == TCOFLUSH ? 0 : real_tcflush(fd, queue);
}
