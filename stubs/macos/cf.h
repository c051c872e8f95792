/*
 * Stand-in for the macOS host (shared header): the object layout of the CoreFoundation stand-in
 * (CoreFoundation.c), made and read by the other framework stand-ins that hand out or take CF objects
 * (CoreAudio's device names, Security's keychain items, IOKit's power sources).
 * Not Apple's code or layout; only what the app's P/Invoke calls need.
 */
#ifndef LUCENT_STANDIN_CF_H
#define LUCENT_STANDIN_CF_H

#include <stdint.h>
#include <stddef.h>
#include <stdbool.h>
#include <stdlib.h>

typedef long CFIndex;
typedef const void *CFTypeRef;
typedef uint32_t CFStringEncoding;

#define kCFStringEncodingUTF8 0x08000100u
#define kCFStringEncodingASCII 0x0600u
#define kCFStringEncodingMacRoman 0u

enum cf_kind { CF_STRING = 1, CF_DATA, CF_DICTIONARY, CF_URL, CF_BOOLEAN, CF_ARRAY, CF_OPAQUE };

#define CF_MAGIC 0x43464f42u /* 'CFOB' */

/* Every object starts with this; refs < 0 marks a constant that is never freed. */
typedef struct cf_object {
    uint32_t magic;
    uint32_t kind;
    int32_t refs;
} cf_object;

typedef struct cf_string {
    cf_object base;
    CFIndex length;      /* UTF-16 code units */
    uint16_t *chars;
} cf_string;

typedef struct cf_data {
    cf_object base;
    CFIndex length;
    uint8_t *bytes;
} cf_data;

typedef struct cf_dictionary {
    cf_object base;
    CFIndex count;
    const void **keys;
    const void **values;
    bool retains;        /* made with the CFType callbacks: keys and values are CF objects it owns */
} cf_dictionary;

typedef struct cf_array {
    cf_object base;
    CFIndex count;
    const void **values;
} cf_array;

typedef struct cf_url {
    cf_object base;
    char *path;
} cf_url;

typedef struct cf_boolean {
    cf_object base;
    bool value;
} cf_boolean;

/* A thing with no contents of its own (a colour space, a power-source snapshot). */
typedef struct cf_opaque {
    cf_object base;
    void (*finalize)(struct cf_opaque *);
} cf_opaque;

/* A new object of the given size and kind, held once by its maker. */
static inline void *cf_new(size_t size, uint32_t kind)
{
    cf_object *object = calloc(1, size);
    if (object == NULL) return NULL;
    object->magic = CF_MAGIC;
    object->kind = kind;
    object->refs = 1;
    return object;
}

static inline const cf_object *cf_as(const void *ref, uint32_t kind)
{
    const cf_object *object = (const cf_object *)ref;
    return object != NULL && object->magic == CF_MAGIC && object->kind == kind ? object : NULL;
}

static inline void cf_retain(const void *ref)
{
    cf_object *object = (cf_object *)ref;
    if (object != NULL && object->magic == CF_MAGIC && object->refs >= 0)
        __atomic_add_fetch(&object->refs, 1, __ATOMIC_SEQ_CST);
}

/* Equal as CFEqual is for the kinds here: strings and data by contents, the rest by identity. */
static inline bool cf_equal(const void *a, const void *b)
{
    if (a == b) return true;
    const cf_string *sa = (const cf_string *)cf_as(a, CF_STRING), *sb = (const cf_string *)cf_as(b, CF_STRING);
    if (sa && sb) {
        if (sa->length != sb->length) return false;
        for (CFIndex i = 0; i < sa->length; i++)
            if (sa->chars[i] != sb->chars[i]) return false;
        return true;
    }
    const cf_data *da = (const cf_data *)cf_as(a, CF_DATA), *db = (const cf_data *)cf_as(b, CF_DATA);
    if (da && db) {
        if (da->length != db->length) return false;
        for (CFIndex i = 0; i < da->length; i++)
            if (da->bytes[i] != db->bytes[i]) return false;
        return true;
    }
    const cf_boolean *ba = (const cf_boolean *)cf_as(a, CF_BOOLEAN), *bb = (const cf_boolean *)cf_as(b, CF_BOOLEAN);
    if (ba && bb) return ba->value == bb->value;
    return false;
}

static inline const void *cf_dictionary_get(const void *dictionary, const void *key)
{
    const cf_dictionary *d = (const cf_dictionary *)cf_as(dictionary, CF_DICTIONARY);
    if (d == NULL) return NULL;
    for (CFIndex i = 0; i < d->count; i++)
        if (cf_equal(d->keys[i], key)) return d->values[i];
    return NULL;
}

/* Exported by the CoreFoundation stand-in; the app imports these. */
extern void CFRelease(CFTypeRef item);
extern const void *CFStringCreateWithCString(const void *allocator, const char *text, CFStringEncoding encoding);
extern const void *CFDataCreate(const void *allocator, const uint8_t *bytes, CFIndex length);

/* A string made from UTF-8 text, as the frameworks' named constants are. */
static inline const void *cf_text(const char *text)
{
    return CFStringCreateWithCString(NULL, text, kCFStringEncodingUTF8);
}

#endif
