/*
 * Stand-in for the modem lines and serial settings of a real serial port, loaded with LD_PRELOAD.
 * Mono's SerialPort refuses a pseudo-terminal, which has no modem-line or serial-info ioctls; where
 * the real ioctl fails with ENOTTY, this answers TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC from one kept
 * set of lines and accepts TIOCGSERIAL/TIOCSSERIAL. Every other call goes to the real ioctl.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <linux/serial.h>

static int lines = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, void *);
	va_list ap;
	void *arg;
	int ret;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");

	ret = real_ioctl(fd, request, arg);
	if (ret != -1 || errno != ENOTTY)
		return ret;

	switch (request) {
	case TIOCMGET:
		*(int *)arg = lines;
		return 0;
	case TIOCMSET:
		lines = *(int *)arg;
		return 0;
	case TIOCMBIS:
		lines |= *(int *)arg;
		return 0;
	case TIOCMBIC:
		lines &= ~*(int *)arg;
		return 0;
	case TIOCGSERIAL:
		memset(arg, 0, sizeof(struct serial_struct));
		return 0;
	case TIOCSSERIAL:
		return 0;
	}
	return ret;
}
