/*
 * Serial-line glue for this machine (not part of the product): Mono's SerialPort cannot drive a
 * pseudo-terminal, which is where the terminal stand-in sits. Loaded with LD_PRELOAD into the Mono
 * processes that open ports, it lets the modem-control ioctls (DTR, RTS) succeed on a
 * pseudo-terminal, and turns tcsendbreak on one into a single NUL byte, as a UART reads a BREAK.
 * Build: gcc -shared -fPIC -o serialline.so serialline.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

static int is_pseudo_terminal(int fd)
{
    char name[64];
    return ttyname_r(fd, name, sizeof(name)) == 0 && strncmp(name, "/dev/pts/", 9) == 0;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    if ((request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)
        && is_pseudo_terminal(fd)) {
        if (request == TIOCMGET)
            *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        return 0;
    }
    return real_ioctl(fd, request, arg);
}

int tcsendbreak(int fd, int duration)
{
    static int (*real_tcsendbreak)(int, int);

    if (is_pseudo_terminal(fd))
        return write(fd, "", 1) == 1 ? 0 : -1;
    if (real_tcsendbreak == NULL)
        real_tcsendbreak = (int (*)(int, int))dlsym(RTLD_NEXT, "tcsendbreak");
    return real_tcsendbreak(fd, duration);
}
