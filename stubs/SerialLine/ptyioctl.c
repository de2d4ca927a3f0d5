/*
 * Stand-in fuer die Modem-Steuerleitungen (DTR, RTS, CTS, DSR, DCD) einer echten seriellen Schnittstelle,
 * die ein Pseudo-Terminal (socat-Paar) nicht hat. Mono setzt beim SerialPort.Open DTR/RTS ueber
 * ioctl(TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC); auf einem pty scheitert das mit ENOTTY und Open wirft.
 * Mit LD_PRELOAD geladen gelingen diese Aufrufe auf einem pty: der Zustand der Leitungen wird je
 * Dateideskriptor gemerkt (CTS, DSR und DCD stehen immer an). Alle anderen Aufrufe gehen an das echte ioctl.
 * Paritaet und Zeichenlaenge (7E1) nimmt ein pty nicht an (es bleibt bei CS8); glibc meldet dann EINVAL, sobald
 * sonst nichts zu aendern war, also beim zweiten Oeffnen. Eine echte Schnittstelle nimmt sie an: auf einem pty
 * gilt tcsetattr dann als gelungen.
 *
 * Bauen: gcc -shared -fPIC -o stubs/SerialLine/bin/ptyioctl.so stubs/SerialLine/ptyioctl.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>
#include <unistd.h>

#define MAX_FD 1024
#define IMMER_AN (TIOCM_CTS | TIOCM_DSR | TIOCM_CD)

static int leitungen[MAX_FD];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*echt)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int ret, fehler;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!echt)
        echt = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    ret = echt(fd, request, arg);
    fehler = errno;
    if (ret == 0 || (fehler != ENOTTY && errno != EINVAL) || fd < 0 || fd >= MAX_FD || !isatty(fd))
        return ret;
    switch (request)
    {
    case TIOCMGET:
        *(int *)arg = leitungen[fd] | IMMER_AN;
        return 0;
    case TIOCMSET:
        leitungen[fd] = *(int *)arg;
        return 0;
    case TIOCMBIS:
        leitungen[fd] |= *(int *)arg;
        return 0;
    case TIOCMBIC:
        leitungen[fd] &= ~*(int *)arg;
        return 0;
    }
    errno = fehler;
    return ret;
}

int tcsetattr(int fd, int optional_actions, const struct termios *termios_p)
{
    static int (*echt)(int, int, const struct termios *);
    int ret;

    if (!echt)
        echt = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    ret = echt(fd, optional_actions, termios_p);
    if (ret != 0 && errno == EINVAL && isatty(fd))
        return 0;
    return ret;
}
