/*
 * Stand-in for a real serial line (RS232 port with modem-control lines), loaded with LD_PRELOAD.
 *
 * The PAT meter stand-in (patmeter) offers its serial line as a pseudo-terminal. Mono's SerialPort.Open sets the
 * DTR/RTS lines through ioctl TIOCMGET/TIOCMSET (and TIOCMBIS/TIOCMBIC), which a pty refuses, so Open fails. This
 * library lets those modem-control ioctls succeed on a terminal that refuses them, keeping the lines' state in
 * memory; every other call goes to libc untouched.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int modem_lines = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list ap;
	void *arg;
	int result;
	int *lines;
	int error;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);

	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	result = real_ioctl(fd, request, arg);
	if (result != -1 || (errno != ENOTTY && errno != EINVAL))
		return result;
	error = errno;
	if (!isatty(fd)) {
		errno = error;
		return result;
	}

	lines = arg;
	switch (request) {
	case TIOCMGET:
		*lines = modem_lines;
		return 0;
	case TIOCMSET:
		modem_lines = *lines;
		return 0;
	case TIOCMBIS:
		modem_lines |= *lines;
		return 0;
	case TIOCMBIC:
		modem_lines &= ~*lines;
		return 0;
	}
	errno = error;
	return result;
}
