/*
 * Stand-in for the macOS host: CoreServices.framework/CoreServices (Launch Services).
 * No application is registered as a handler at first; a handler set for a content type is kept
 * for the life of the process and read back. CFRelease comes from the CoreFoundation stand-in,
 * which this library loads, as CoreServices brings CoreFoundation with it on the Mac.
 * Written for this project from the app's calls; not Apple's code.
 */
#include "cf.h"
#include <pthread.h>
#include <stdlib.h>

#define EXPORT __attribute__((visibility("default")))

enum { noErr = 0, paramErr = -50 };

typedef struct handler {
    struct handler *next;
    const void *type, *bundle;
    uint32_t roles;
} handler;

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static handler *handlers;

EXPORT const void *LSCopyDefaultRoleHandlerForContentType(const void *contentType, uint32_t role)
{
    const void *found = NULL;
    pthread_mutex_lock(&gate);
    for (handler *h = handlers; h != NULL; h = h->next)
        if (cf_equal(h->type, contentType) && (h->roles & role)) { found = h->bundle; cf_retain(found); break; }
    pthread_mutex_unlock(&gate);
    return found;
}

EXPORT int32_t LSSetDefaultRoleHandlerForContentType(const void *contentType, uint32_t role, const void *bundle)
{
    if (cf_as(contentType, CF_STRING) == NULL || cf_as(bundle, CF_STRING) == NULL) return paramErr;
    pthread_mutex_lock(&gate);
    handler *h = handlers;
    while (h != NULL && !(cf_equal(h->type, contentType) && h->roles == role)) h = h->next;
    if (h == NULL) {
        h = calloc(1, sizeof *h);
        if (h == NULL) { pthread_mutex_unlock(&gate); return paramErr; }
        cf_retain(contentType);
        h->type = contentType;
        h->roles = role;
        h->next = handlers;
        handlers = h;
    } else CFRelease(h->bundle);
    cf_retain(bundle);
    h->bundle = bundle;
    pthread_mutex_unlock(&gate);
    return noErr;
}
