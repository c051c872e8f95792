/*
 * Stand-in for the macOS host: /usr/lib/libSystem.B.dylib, only what the app looks up in it.
 * Written for this project from the app's calls; not Apple's code.
 */
#include <pthread.h>

#define EXPORT __attribute__((visibility("default")))

/* The isa of a block literal made at file scope; the app takes its address only. */
EXPORT void *_NSConcreteGlobalBlock[32];

/* Quality-of-service classes are a Darwin scheduler notion; accepted and left to Linux. */
EXPORT int pthread_set_qos_class_self_np(int qosClass, int relativePriority)
{
    (void)qosClass; (void)relativePriority;
    return 0;
}

/* sysctlbyname: a machine with no names to tell of, so every name is unknown (ENOENT). */
#include <errno.h>
#include <stddef.h>
EXPORT int sysctlbyname(const char *name, void *oldp, size_t *oldlenp, void *newp, size_t newlen)
{
    (void)name; (void)oldp; (void)oldlenp; (void)newp; (void)newlen;
    errno = ENOENT;
    return -1;
}
