/*
 * Stand-in for the macOS host: IOKit.framework/IOKit, the power-source calls.
 * A desktop on mains power: no power sources are listed, and what provides power is AC power.
 * Written for this project from the app's calls; not Apple's code.
 */
#include "cf.h"
#include <stdlib.h>

#define EXPORT __attribute__((visibility("default")))

static const void *ac_power;

__attribute__((constructor)) static void load(void)
{
    ac_power = CFStringCreateWithCString(NULL, "AC Power", kCFStringEncodingUTF8);
}

EXPORT const void *IOPSCopyPowerSourcesInfo(void)
{
    cf_opaque *snapshot = calloc(1, sizeof *snapshot);
    if (snapshot == NULL) return NULL;
    snapshot->base.magic = CF_MAGIC;
    snapshot->base.kind = CF_OPAQUE;
    snapshot->base.refs = 1;
    return snapshot;
}

EXPORT const void *IOPSCopyPowerSourcesList(const void *snapshot)
{
    if (snapshot == NULL) return NULL;
    cf_array *list = calloc(1, sizeof *list);
    if (list == NULL) return NULL;
    list->base.magic = CF_MAGIC;
    list->base.kind = CF_ARRAY;
    list->base.refs = 1;
    return list;
}

EXPORT const void *IOPSGetPowerSourceDescription(const void *snapshot, const void *source)
{
    (void)snapshot; (void)source;
    return NULL; /* there are no sources to describe */
}

EXPORT const void *IOPSGetProvidingPowerSourceType(const void *snapshot)
{
    return snapshot != NULL ? ac_power : NULL;
}
