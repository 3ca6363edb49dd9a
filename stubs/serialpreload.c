/*
 * Stand-in support, not part of the tool: an LD_PRELOAD library for running the tool on Mono
 * against the userInterface module stand-in (userinterface_module.py) on a pseudo-terminal.
 * (a) Mono's SerialPort.Open sets DTR/RTS with the modem-line ioctls, which fail with ENOTTY on
 *     a pseudo-terminal; there they succeed, and TIOCMGET reports no line set.
 * (b) /dev/ttyS* is this machine's console: opening it is refused with ENODEV, so a port scan
 *     never touches it.
 * Built by stubs/env.sh: gcc -shared -fPIC -o stubs/serialpreload.so stubs/serialpreload.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int is_pseudo_terminal(int fd)
{
	char *name = ttyname(fd);
	return name != NULL && strncmp(name, "/dev/pts/", 9) == 0;
}

int ioctl(int fd, unsigned long request, ...)
{
	static int (*real_ioctl)(int, unsigned long, ...);
	va_list args;
	void *arg;
	int result, saved_errno;

	va_start(args, request);
	arg = va_arg(args, void *);
	va_end(args);
	if (real_ioctl == NULL)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

	result = real_ioctl(fd, request, arg);
	if (result == -1 && errno == ENOTTY
		&& (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
	{
		saved_errno = errno;
		if (!is_pseudo_terminal(fd))
		{
			errno = saved_errno;
			return result;
		}
		if (request == TIOCMGET)
			*(int *)arg = 0;
		return 0;
	}
	return result;
}

static int refused(const char *path)
{
	if (path != NULL && strncmp(path, "/dev/ttyS", 9) == 0)
	{
		errno = ENODEV;
		return 1;
	}
	return 0;
}

/* open and open64 both refuse the console, then hand on to the real function of their name. */
#define REFUSING_OPEN(name) \
	int name(const char *path, int flags, ...) \
	{ \
		static int (*real)(const char *, int, ...); \
		va_list args; \
		mode_t mode = 0; \
		\
		va_start(args, flags); \
		if (flags & (O_CREAT | O_TMPFILE)) \
			mode = va_arg(args, mode_t); \
		va_end(args); \
		if (refused(path)) \
			return -1; \
		if (real == NULL) \
			real = (int (*)(const char *, int, ...))dlsym(RTLD_NEXT, #name); \
		return real(path, flags, mode); \
	}

REFUSING_OPEN(open)
REFUSING_OPEN(open64)
