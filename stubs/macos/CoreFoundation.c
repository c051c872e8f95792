/*
 * Stand-in for the macOS host: CoreFoundation.framework/CoreFoundation.
 * Strings, data, dictionaries and file URLs work for real (reference counted, freed on the last
 * CFRelease); only the functions and constants the app imports are exported.
 * Written for this project from the app's calls; not Apple's code.
 */
#include "cf.h"
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct { CFIndex location; CFIndex length; } CFRange;

/* CFDictionaryKeyCallBacks / ValueCallBacks: their addresses are what matters to callers. */
typedef struct {
    CFIndex version;
    const void *retain, *release, *copyDescription, *equal, *hash;
} cf_callbacks;

EXPORT const cf_callbacks kCFTypeDictionaryKeyCallBacks = { 0, 0, 0, 0, 0, 0 };
EXPORT const cf_callbacks kCFTypeDictionaryValueCallBacks = { 0, 0, 0, 0, 0, 0 };

static cf_boolean true_value = { { CF_MAGIC, CF_BOOLEAN, -1 }, true };
EXPORT const void *kCFBooleanTrue = &true_value;

EXPORT void CFRelease(CFTypeRef item)
{
    cf_object *object = (cf_object *)item;
    if (object == NULL || object->magic != CF_MAGIC || object->refs < 0) return;
    if (__atomic_sub_fetch(&object->refs, 1, __ATOMIC_SEQ_CST) > 0) return;
    switch (object->kind) {
    case CF_STRING: free(((cf_string *)object)->chars); break;
    case CF_DATA: free(((cf_data *)object)->bytes); break;
    case CF_URL: free(((cf_url *)object)->path); break;
    case CF_DICTIONARY: {
        cf_dictionary *d = (cf_dictionary *)object;
        if (d->retains)
            for (CFIndex i = 0; i < d->count; i++) { CFRelease(d->keys[i]); CFRelease(d->values[i]); }
        free(d->keys);
        free(d->values);
        break;
    }
    case CF_ARRAY: {
        cf_array *a = (cf_array *)object;
        for (CFIndex i = 0; i < a->count; i++) CFRelease(a->values[i]);
        free(a->values);
        break;
    }
    case CF_OPAQUE:
        if (((cf_opaque *)object)->finalize) ((cf_opaque *)object)->finalize((cf_opaque *)object);
        break;
    }
    object->magic = 0;
    free(object);
}

/* ---- strings ---- */

EXPORT const void *CFStringCreateWithCharacters(const void *allocator, const uint16_t *characters, CFIndex length)
{
    (void)allocator;
    if (length < 0) return NULL;
    cf_string *s = cf_new(sizeof *s, CF_STRING);
    if (s == NULL) return NULL;
    s->chars = malloc((size_t)(length ? length : 1) * sizeof(uint16_t));
    if (s->chars == NULL) { free(s); return NULL; }
    if (length) memcpy(s->chars, characters, (size_t)length * sizeof(uint16_t));
    s->length = length;
    return s;
}

/* Decodes UTF-8 into UTF-16; false on a malformed sequence. */
static bool utf8_to_utf16(const unsigned char *in, size_t size, uint16_t *out, CFIndex *count)
{
    CFIndex n = 0;
    for (size_t i = 0; i < size;) {
        uint32_t c = in[i];
        int extra = c < 0x80 ? 0 : (c >> 5) == 6 ? 1 : (c >> 4) == 14 ? 2 : (c >> 3) == 30 ? 3 : -1;
        if (extra < 0) return false;
        if (extra) c &= 0x3Fu >> extra;
        for (int k = 1; k <= extra; k++) {
            if (i + (size_t)k >= size || (in[i + k] & 0xC0) != 0x80) return false;
            c = (c << 6) | (in[i + k] & 0x3F);
        }
        i += (size_t)extra + 1;
        if (c >= 0x10000) {
            c -= 0x10000;
            if (out) { out[n] = (uint16_t)(0xD800 + (c >> 10)); out[n + 1] = (uint16_t)(0xDC00 + (c & 0x3FF)); }
            n += 2;
        } else {
            if (out) out[n] = (uint16_t)c;
            n++;
        }
    }
    *count = n;
    return true;
}

EXPORT const void *CFStringCreateWithCString(const void *allocator, const char *text, CFStringEncoding encoding)
{
    if (text == NULL) return NULL;
    size_t size = strlen(text);
    if (encoding == kCFStringEncodingUTF8 || encoding == kCFStringEncodingASCII) {
        CFIndex count;
        if (!utf8_to_utf16((const unsigned char *)text, size, NULL, &count)) return NULL;
        if (encoding == kCFStringEncodingASCII && count != (CFIndex)size) return NULL;
        uint16_t *chars = malloc((size_t)(count ? count : 1) * sizeof(uint16_t));
        if (chars == NULL) return NULL;
        utf8_to_utf16((const unsigned char *)text, size, chars, &count);
        const void *made = CFStringCreateWithCharacters(allocator, chars, count);
        free(chars);
        return made;
    }
    /* Any other 8-bit encoding is taken byte for byte as Latin-1. */
    uint16_t *chars = malloc((size ? size : 1) * sizeof(uint16_t));
    if (chars == NULL) return NULL;
    for (size_t i = 0; i < size; i++) chars[i] = (unsigned char)text[i];
    const void *made = CFStringCreateWithCharacters(allocator, chars, (CFIndex)size);
    free(chars);
    return made;
}

EXPORT CFIndex CFStringGetLength(const void *text)
{
    const cf_string *s = (const cf_string *)cf_as(text, CF_STRING);
    return s ? s->length : 0;
}

EXPORT void CFStringGetCharacters(const void *text, CFRange range, uint16_t *buffer)
{
    const cf_string *s = (const cf_string *)cf_as(text, CF_STRING);
    if (s == NULL || buffer == NULL || range.location < 0 || range.length < 0
        || range.location + range.length > s->length) return;
    memcpy(buffer, s->chars + range.location, (size_t)range.length * sizeof(uint16_t));
}

EXPORT CFIndex CFStringGetMaximumSizeForEncoding(CFIndex length, CFStringEncoding encoding)
{
    /* Each UTF-16 unit takes at most three bytes in UTF-8 (a surrogate pair takes four for two). */
    return encoding == kCFStringEncodingUTF8 ? length * 3 : length;
}

EXPORT bool CFStringGetCString(const void *text, char *buffer, CFIndex size, CFStringEncoding encoding)
{
    const cf_string *s = (const cf_string *)cf_as(text, CF_STRING);
    if (s == NULL || buffer == NULL || size <= 0) return false;
    CFIndex at = 0;
    for (CFIndex i = 0; i < s->length; i++) {
        uint32_t c = s->chars[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < s->length && s->chars[i + 1] >= 0xDC00 && s->chars[i + 1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s->chars[i + 1] - 0xDC00);
            i++;
        }
        unsigned char bytes[4];
        int n;
        if (encoding != kCFStringEncodingUTF8) {
            if (c > (encoding == kCFStringEncodingASCII ? 0x7Fu : 0xFFu)) return false;
            bytes[0] = (unsigned char)c; n = 1;
        } else if (c < 0x80) { bytes[0] = (unsigned char)c; n = 1; }
        else if (c < 0x800) { bytes[0] = 0xC0 | (c >> 6); bytes[1] = 0x80 | (c & 0x3F); n = 2; }
        else if (c < 0x10000) { bytes[0] = 0xE0 | (c >> 12); bytes[1] = 0x80 | ((c >> 6) & 0x3F); bytes[2] = 0x80 | (c & 0x3F); n = 3; }
        else { bytes[0] = 0xF0 | (c >> 18); bytes[1] = 0x80 | ((c >> 12) & 0x3F); bytes[2] = 0x80 | ((c >> 6) & 0x3F); bytes[3] = 0x80 | (c & 0x3F); n = 4; }
        if (at + n + 1 > size) return false;
        memcpy(buffer + at, bytes, (size_t)n);
        at += n;
    }
    buffer[at] = 0;
    return true;
}

/* ---- data ---- */

EXPORT const void *CFDataCreate(const void *allocator, const uint8_t *bytes, CFIndex length)
{
    (void)allocator;
    if (length < 0) return NULL;
    cf_data *d = cf_new(sizeof *d, CF_DATA);
    if (d == NULL) return NULL;
    d->bytes = malloc((size_t)(length ? length : 1));
    if (d->bytes == NULL) { free(d); return NULL; }
    if (length) memcpy(d->bytes, bytes, (size_t)length);
    d->length = length;
    return d;
}

EXPORT CFIndex CFDataGetLength(const void *data)
{
    const cf_data *d = (const cf_data *)cf_as(data, CF_DATA);
    return d ? d->length : 0;
}

EXPORT const uint8_t *CFDataGetBytePtr(const void *data)
{
    const cf_data *d = (const cf_data *)cf_as(data, CF_DATA);
    return d ? d->bytes : NULL;
}

/* ---- dictionaries ---- */

EXPORT const void *CFDictionaryCreate(const void *allocator, const void **keys, const void **values, CFIndex count,
                                      const void *keyCallbacks, const void *valueCallbacks)
{
    (void)allocator;
    if (count < 0) return NULL;
    cf_dictionary *d = cf_new(sizeof *d, CF_DICTIONARY);
    if (d == NULL) return NULL;
    d->keys = calloc((size_t)(count ? count : 1), sizeof(void *));
    d->values = calloc((size_t)(count ? count : 1), sizeof(void *));
    if (d->keys == NULL || d->values == NULL) { free(d->keys); free(d->values); free(d); return NULL; }
    d->retains = keyCallbacks != NULL && valueCallbacks != NULL;
    for (CFIndex i = 0; i < count; i++) {
        /* A repeated key keeps the last value, as a dictionary does. */
        CFIndex at = d->count;
        for (CFIndex j = 0; j < d->count; j++)
            if (cf_equal(d->keys[j], keys[i])) { at = j; break; }
        if (d->retains) {
            cf_retain(values[i]);
            if (at < d->count) CFRelease(d->values[at]);
            else cf_retain(keys[i]);
        }
        if (at == d->count) { d->keys[at] = keys[i]; d->count++; }
        d->values[at] = values[i];
    }
    return d;
}

/* ---- URLs ---- */

EXPORT const void *CFURLCreateFromFileSystemRepresentation(const void *allocator, const uint8_t *buffer, CFIndex length, uint8_t isDirectory)
{
    (void)allocator; (void)isDirectory;
    if (buffer == NULL || length < 0) return NULL;
    cf_url *u = cf_new(sizeof *u, CF_URL);
    if (u == NULL) return NULL;
    u->path = malloc((size_t)length + 1);
    if (u->path == NULL) { free(u); return NULL; }
    memcpy(u->path, buffer, (size_t)length);
    u->path[length] = 0;
    return u;
}
