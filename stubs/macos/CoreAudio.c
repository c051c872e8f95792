/*
 * Stand-in for the macOS host: CoreAudio.framework/CoreAudio.
 * The machine has one output device, the default, and one input: the system object lists both,
 * the output has one output stream of two channels, a name and a UID (handed out as CFStrings the
 * caller releases), a nominal sample rate that can be set among the ones it lists, hog mode, and a
 * main volume, mute and decibel level. The input has one input stream of two channels, its name,
 * UID and rates; what it hears comes from the AudioToolbox stand-in's input queue. Process taps, aggregate devices and device IO procs are not
 * supported; property listeners are kept but never called, as nothing changes by itself.
 * The audio itself goes through the AudioToolbox stand-in's queue, which plays into nothing.
 * Written for this project from the app's calls; not Apple's code.
 */
#include "cf.h"
#include <math.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t OSStatus;

#define FOURCC(a, b, c, d) ((uint32_t)(a) << 24 | (uint32_t)(b) << 16 | (uint32_t)(c) << 8 | (uint32_t)(d))

enum {
    noErr = 0,
    kAudioHardwareUnknownPropertyError = (int32_t)FOURCC('w', 'h', 'o', '?'),
    kAudioHardwareBadPropertySizeError = (int32_t)FOURCC('!', 's', 'i', 'z'),
    kAudioHardwareIllegalOperationError = (int32_t)FOURCC('n', 'o', 'p', 'e'),
    kAudioHardwareBadObjectError = (int32_t)FOURCC('!', 'o', 'b', 'j'),
    kAudioHardwareUnsupportedOperationError = (int32_t)FOURCC('u', 'n', 'o', 'p'),
    kAudioDeviceUnsupportedFormatError = (int32_t)FOURCC('!', 'd', 'a', 't'),
};

#define SYSTEM_OBJECT 1u
#define OUTPUT_DEVICE 40u
#define OUTPUT_STREAM 41u

#define OUTPUT_NAME "Stand-in Output"
#define OUTPUT_UID "LucentStandInOutput"

#define INPUT_DEVICE 50u
#define INPUT_STREAM 51u
#define INPUT_NAME "Stand-in Input"
#define INPUT_UID "LucentStandInInput"

#define SCOPE_GLOBAL FOURCC('g', 'l', 'o', 'b')
#define SCOPE_OUTPUT FOURCC('o', 'u', 't', 'p')
#define SCOPE_INPUT FOURCC('i', 'n', 'p', 't')
#define SCOPE_WILDCARD FOURCC('*', '*', '*', '*')

typedef struct { uint32_t selector, scope, element; } AudioObjectPropertyAddress;
typedef struct { double minimum, maximum; } AudioValueRange;
typedef struct { uint32_t channels, bytes; void *data; } AudioBuffer;
typedef struct { uint32_t count; AudioBuffer buffers[1]; } AudioBufferList;

static const double rates[] = { 44100, 48000, 88200, 96000 };
#define RATE_COUNT (sizeof rates / sizeof rates[0])

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static double nominal_rate = 48000;
static double input_rate = 48000;
static int32_t hog_owner = -1;
static float main_volume = 1.0f;
static uint32_t muted = 0;

static const double min_db = -64, max_db = 0;

static float scalar_to_db(float scalar)
{
    if (scalar <= 0) return (float)min_db;
    double db = 20 * log10(scalar);
    return (float)(db < min_db ? min_db : db > max_db ? max_db : db);
}

static float db_to_scalar(float db)
{
    if (db <= min_db) return 0;
    return (float)pow(10, (db > max_db ? max_db : db) / 20);
}

/* What a property holds, or an error; *size in: room given (0 when only the size is asked). */
typedef struct {
    OSStatus status;
    uint32_t size;
    uint8_t bytes[64];
    bool makes_string;    /* bytes hold a C string to hand out as a new CFString */
} answer;

static answer no_such(void) { answer a = { kAudioHardwareUnknownPropertyError, 0, {0}, false }; return a; }

static answer value(const void *data, uint32_t size)
{
    answer a = { noErr, size, {0}, false };
    if (size) memcpy(a.bytes, data, size);
    return a;
}

static answer text(const char *s)
{
    answer a = { noErr, sizeof(void *), {0}, true };
    strncpy((char *)a.bytes, s, sizeof a.bytes - 1);
    return a;
}

/* A device's stream configuration: one stereo buffer on the side it has streams on, none on the other. */
static answer stream_layout(bool has_streams)
{
    AudioBufferList list = { 0, { { 0, 0, NULL } } };
    if (!has_streams) return value(&list, (uint32_t)offsetof(AudioBufferList, buffers));
    list.count = 1;
    list.buffers[0].channels = 2;
    return value(&list, sizeof list);
}

/* The sample rates a device offers, each as a range of one rate. */
static answer rate_ranges(void)
{
    AudioValueRange ranges[RATE_COUNT];
    for (size_t i = 0; i < RATE_COUNT; i++) ranges[i].minimum = ranges[i].maximum = rates[i];
    return value(ranges, sizeof ranges);
}

static bool output_side(uint32_t scope) { return scope == SCOPE_OUTPUT || scope == SCOPE_GLOBAL || scope == SCOPE_WILDCARD; }

static answer look_up(uint32_t object, const AudioObjectPropertyAddress *address)
{
    uint32_t selector = address->selector, scope = address->scope, element = address->element;
    if (object == SYSTEM_OBJECT) {
        uint32_t device = OUTPUT_DEVICE, input = INPUT_DEVICE, both[] = { OUTPUT_DEVICE, INPUT_DEVICE };
        switch (selector) {
        case FOURCC('d', 'e', 'v', '#'): return value(both, sizeof both);
        case FOURCC('d', 'O', 'u', 't'):
        case FOURCC('s', 'O', 'u', 't'): return value(&device, sizeof device);
        case FOURCC('d', 'I', 'n', ' '): return value(&input, sizeof input);
        default: return no_such();
        }
    }
    if (object == OUTPUT_DEVICE) {
        switch (selector) {
        case FOURCC('l', 'n', 'a', 'm'): return text(OUTPUT_NAME);
        case FOURCC('u', 'i', 'd', ' '): return text(OUTPUT_UID);
        case FOURCC('s', 't', 'm', '#'): {
            if (scope == SCOPE_INPUT) return value(NULL, 0);
            uint32_t stream = OUTPUT_STREAM;
            return value(&stream, sizeof stream);
        }
        case FOURCC('s', 'l', 'a', 'y'): return stream_layout(scope != SCOPE_INPUT);
        case FOURCC('n', 's', 'r', 't'): return value(&nominal_rate, sizeof nominal_rate);
        case FOURCC('n', 's', 'r', '#'): return rate_ranges();
        case FOURCC('o', 'i', 'n', 'k'): return value(&hog_owner, sizeof hog_owner);
        case FOURCC('v', 'o', 'l', 'm'):
            if (!output_side(scope) || element != 0) return no_such();
            return value(&main_volume, sizeof main_volume);
        case FOURCC('v', 'd', 'd', 'b'): {
            if (!output_side(scope) || element != 0) return no_such();
            float db = scalar_to_db(main_volume);
            return value(&db, sizeof db);
        }
        case FOURCC('v', 'd', 'b', 'r'): {
            if (!output_side(scope) || element != 0) return no_such();
            AudioValueRange range = { min_db, max_db };
            return value(&range, sizeof range);
        }
        case FOURCC('m', 'u', 't', 'e'):
            if (!output_side(scope) || element != 0) return no_such();
            return value(&muted, sizeof muted);
        default: return no_such();
        }
    }
    if (object == INPUT_DEVICE) {
        switch (selector) {
        case FOURCC('l', 'n', 'a', 'm'): return text(INPUT_NAME);
        case FOURCC('u', 'i', 'd', ' '): return text(INPUT_UID);
        case FOURCC('s', 't', 'm', '#'): {
            if (scope != SCOPE_INPUT) return value(NULL, 0);
            uint32_t stream = INPUT_STREAM;
            return value(&stream, sizeof stream);
        }
        case FOURCC('s', 'l', 'a', 'y'): return stream_layout(scope == SCOPE_INPUT);
        case FOURCC('n', 's', 'r', 't'): return value(&input_rate, sizeof input_rate);
        case FOURCC('n', 's', 'r', '#'): return rate_ranges();
        default: return no_such();
        }
    }
    if (object == OUTPUT_STREAM || object == INPUT_STREAM) return no_such();
    answer bad = { kAudioHardwareBadObjectError, 0, {0}, false };
    return bad;
}

EXPORT OSStatus AudioObjectGetPropertyDataSize(uint32_t object, const AudioObjectPropertyAddress *address,
                                               uint32_t qualifierSize, const void *qualifier, uint32_t *size)
{
    (void)qualifierSize; (void)qualifier;
    if (address == NULL || size == NULL) return kAudioHardwareIllegalOperationError;
    pthread_mutex_lock(&gate);
    answer a = look_up(object, address);
    pthread_mutex_unlock(&gate);
    if (a.status == noErr) *size = a.size;
    return a.status;
}

EXPORT OSStatus AudioObjectGetPropertyData(uint32_t object, const AudioObjectPropertyAddress *address,
                                           uint32_t qualifierSize, const void *qualifier, uint32_t *size, void *data)
{
    (void)qualifierSize; (void)qualifier;
    if (address == NULL || size == NULL || data == NULL) return kAudioHardwareIllegalOperationError;
    pthread_mutex_lock(&gate);
    answer a = look_up(object, address);
    pthread_mutex_unlock(&gate);
    if (a.status != noErr) return a.status;
    if (a.makes_string) {
        if (*size < sizeof(void *)) return kAudioHardwareBadPropertySizeError;
        const void *made = cf_text((const char *)a.bytes);
        memcpy(data, &made, sizeof made);
        *size = sizeof made;
        return noErr;
    }
    /* Lists give as many whole items as fit; single values need their full size. */
    uint32_t give = a.size < *size ? a.size : *size;
    if (give < a.size && (address->selector == FOURCC('n', 's', 'r', 't') || address->selector == FOURCC('o', 'i', 'n', 'k')
                          || address->selector == FOURCC('s', 'l', 'a', 'y')))
        return kAudioHardwareBadPropertySizeError;
    memcpy(data, a.bytes, give);
    *size = give;
    return noErr;
}

EXPORT OSStatus AudioObjectSetPropertyData(uint32_t object, const AudioObjectPropertyAddress *address,
                                           uint32_t qualifierSize, const void *qualifier, uint32_t size, const void *data)
{
    (void)qualifierSize; (void)qualifier;
    if (address == NULL || data == NULL) return kAudioHardwareIllegalOperationError;
    if (object == INPUT_DEVICE && address->selector != FOURCC('n', 's', 'r', 't')) return kAudioHardwareUnknownPropertyError;
    if (object != OUTPUT_DEVICE && object != INPUT_DEVICE)
        return object == SYSTEM_OBJECT ? kAudioHardwareUnknownPropertyError : kAudioHardwareBadObjectError;
    OSStatus status = noErr;
    pthread_mutex_lock(&gate);
    switch (address->selector) {
    case FOURCC('n', 's', 'r', 't'): {
        double rate;
        if (size != sizeof rate) { status = kAudioHardwareBadPropertySizeError; break; }
        memcpy(&rate, data, sizeof rate);
        status = kAudioDeviceUnsupportedFormatError;
        for (size_t i = 0; i < RATE_COUNT; i++)
            if (fabs(rates[i] - rate) < 0.5) { *(object == INPUT_DEVICE ? &input_rate : &nominal_rate) = rates[i]; status = noErr; }
        break;
    }
    case FOURCC('o', 'i', 'n', 'k'): {
        int32_t pid;
        if (size != sizeof pid) { status = kAudioHardwareBadPropertySizeError; break; }
        memcpy(&pid, data, sizeof pid);
        hog_owner = pid < 0 ? -1 : pid;
        break;
    }
    case FOURCC('v', 'o', 'l', 'm'):
    case FOURCC('v', 'd', 'd', 'b'): {
        float level;
        if (!output_side(address->scope) || address->element != 0) { status = kAudioHardwareUnknownPropertyError; break; }
        if (size != sizeof level) { status = kAudioHardwareBadPropertySizeError; break; }
        memcpy(&level, data, sizeof level);
        if (address->selector == FOURCC('v', 'd', 'd', 'b')) level = db_to_scalar(level);
        main_volume = level < 0 ? 0 : level > 1 ? 1 : level;
        break;
    }
    case FOURCC('m', 'u', 't', 'e'):
        if (!output_side(address->scope) || address->element != 0) { status = kAudioHardwareUnknownPropertyError; break; }
        if (size != sizeof muted) { status = kAudioHardwareBadPropertySizeError; break; }
        memcpy(&muted, data, sizeof muted);
        muted = muted != 0;
        break;
    default:
        status = kAudioHardwareUnknownPropertyError;
    }
    pthread_mutex_unlock(&gate);
    return status;
}

/* ---- property listeners: kept, and never called, since nothing here ever changes by itself ---- */

typedef struct listener {
    struct listener *next;
    uint32_t object;
    AudioObjectPropertyAddress address;
    void *proc, *client;
} listener;

static listener *listeners;

EXPORT OSStatus AudioObjectAddPropertyListener(uint32_t object, const AudioObjectPropertyAddress *address, void *proc, void *client)
{
    if (address == NULL || proc == NULL) return kAudioHardwareIllegalOperationError;
    if (object != SYSTEM_OBJECT && object != OUTPUT_DEVICE && object != OUTPUT_STREAM && object != INPUT_DEVICE)
        return kAudioHardwareBadObjectError;
    listener *l = calloc(1, sizeof *l);
    if (l == NULL) return kAudioHardwareIllegalOperationError;
    l->object = object;
    l->address = *address;
    l->proc = proc;
    l->client = client;
    pthread_mutex_lock(&gate);
    l->next = listeners;
    listeners = l;
    pthread_mutex_unlock(&gate);
    return noErr;
}

EXPORT OSStatus AudioObjectRemovePropertyListener(uint32_t object, const AudioObjectPropertyAddress *address, void *proc, void *client)
{
    if (address == NULL || proc == NULL) return kAudioHardwareIllegalOperationError;
    OSStatus status = kAudioHardwareIllegalOperationError;
    pthread_mutex_lock(&gate);
    for (listener **at = &listeners; *at != NULL; at = &(*at)->next) {
        listener *l = *at;
        if (l->object == object && l->proc == proc && l->client == client && l->address.selector == address->selector
            && l->address.scope == address->scope && l->address.element == address->element) {
            *at = l->next;
            free(l);
            status = noErr;
            break;
        }
    }
    pthread_mutex_unlock(&gate);
    return status;
}

/* ---- process taps and aggregate devices: not on this machine ---- */

EXPORT OSStatus AudioHardwareCreateProcessTap(const void *description, uint32_t *tap)
{
    (void)description;
    if (tap) *tap = 0;
    return kAudioHardwareUnsupportedOperationError;
}

EXPORT OSStatus AudioHardwareCreateAggregateDevice(const void *description, uint32_t *device)
{
    (void)description;
    if (device) *device = 0;
    return kAudioHardwareUnsupportedOperationError;
}

EXPORT OSStatus AudioHardwareDestroyProcessTap(uint32_t tap) { (void)tap; return kAudioHardwareBadObjectError; }
EXPORT OSStatus AudioHardwareDestroyAggregateDevice(uint32_t device) { (void)device; return kAudioHardwareBadObjectError; }

/* The output is driven only through audio queues here; device IO procs are not supported. */
EXPORT OSStatus AudioDeviceCreateIOProcID(uint32_t device, void *proc, void *client, void **procId)
{
    (void)proc; (void)client;
    if (procId) *procId = NULL;
    return device == OUTPUT_DEVICE ? kAudioHardwareIllegalOperationError : kAudioHardwareBadObjectError;
}

EXPORT OSStatus AudioDeviceDestroyIOProcID(uint32_t device, void *procId)
{
    (void)procId;
    return device == OUTPUT_DEVICE ? kAudioHardwareIllegalOperationError : kAudioHardwareBadObjectError;
}

EXPORT OSStatus AudioDeviceStart(uint32_t device, void *procId)
{
    (void)procId;
    return device == OUTPUT_DEVICE ? kAudioHardwareIllegalOperationError : kAudioHardwareBadObjectError;
}

EXPORT OSStatus AudioDeviceStop(uint32_t device, void *procId)
{
    (void)procId;
    return device == OUTPUT_DEVICE ? kAudioHardwareIllegalOperationError : kAudioHardwareBadObjectError;
}
