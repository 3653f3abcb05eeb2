/*
 * Stand-in for serial hardware's modem-control lines (DTR, RTS, ...), for LD_PRELOAD.
 * A pseudo-terminal has no such lines, so the TIOCM* ioctls fail on it with ENOTTY or EINVAL
 * and SerialPort.Open throws when CommPort sets DtrEnable and RtsEnable. Every ioctl is passed
 * on; where one of those four fails that way, this answers as a line would, keeping each
 * descriptor's line bits.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

#define MAX_FDS 4096

static int lines[MAX_FDS];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...) = 0;
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && (errno == ENOTTY || errno == EINVAL) && fd >= 0 && fd < MAX_FDS)
    {
        int *bits = (int *)arg;
        switch (request)
        {
        case TIOCMGET: *bits = lines[fd]; return 0;
        case TIOCMSET: lines[fd] = *bits; return 0;
        case TIOCMBIS: lines[fd] |= *bits; return 0;
        case TIOCMBIC: lines[fd] &= ~*bits; return 0;
        }
    }
    return result;
}
