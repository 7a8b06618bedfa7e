/*
 * LD_PRELOAD shim for the serial devices' stand-ins. Mono's SerialPort sets and reads the modem
 * lines (DTR, RTS, CTS, ...) with the TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC ioctls, which a
 * pseudo-terminal refuses with ENOTTY, so Open fails. On a pseudo-terminal this shim answers those
 * four ioctls from modem bits it keeps for the file descriptor; every other call goes to the C
 * library.
 *
 * Build: gcc -shared -fPIC -o stubs/ptyshim/ptyshim.so stubs/ptyshim/ptyshim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

#define MAX_FD 4096
#define KNOWN 0x10000

static int modem_bits[MAX_FD];

/* Unix98 pseudo-terminal slaves have the major numbers 136 to 143. */
static int is_pty(int fd)
{
    struct stat st;
    return fd >= 0 && fd < MAX_FD && fstat(fd, &st) == 0 && S_ISCHR(st.st_mode)
        && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);

    if ((request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC) && is_pty(fd))
    {
        int *bits = arg;
        if (!(modem_bits[fd] & KNOWN))
            modem_bits[fd] = KNOWN | TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CAR;
        if (request == TIOCMGET)
            *bits = modem_bits[fd] & ~KNOWN;
        else if (request == TIOCMSET)
            modem_bits[fd] = KNOWN | *bits;
        else if (request == TIOCMBIS)
            modem_bits[fd] |= *bits;
        else
            modem_bits[fd] &= ~*bits;
        return 0;
    }

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    return real_ioctl(fd, request, arg);
}
