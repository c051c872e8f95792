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
    ac_power = cf_text("AC Power");
}

EXPORT const void *IOPSCopyPowerSourcesInfo(void)
{
    return cf_new(sizeof(cf_opaque), CF_OPAQUE);
}

EXPORT const void *IOPSCopyPowerSourcesList(const void *snapshot)
{
    if (snapshot == NULL) return NULL;
    return cf_new(sizeof(cf_array), CF_ARRAY);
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
