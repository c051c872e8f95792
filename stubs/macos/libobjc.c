/*
 * Stand-in for the macOS host: /usr/lib/libobjc.A.dylib, the Objective-C runtime, with the few
 * Foundation classes the app's Now Playing and Trash code sends to.
 * objc_msgSend looks the selector up in the receiver's class and its superclasses and jumps to
 * the method with the caller's arguments untouched, so one entry serves every argument and result
 * shape the app declares. A message to nil, to anything this runtime did not make, or with a
 * selector the class lacks returns 0 (0.0 for a floating result), as before.
 * The classes: NSObject (alloc, init, retain, release, autorelease, respondsToSelector:),
 * NSAutoreleasePool (drain), NSString (stringWithUTF8String:, UTF8String), NSNumber
 * (numberWithDouble:, numberWithInteger:), NSData (dataWithBytes:length:), NSMutableDictionary
 * (dictionary, setObject:forKey:, objectForKey:), NSURL (fileURLWithPath:), NSImage (initWithData:)
 * and NSFileManager (defaultManager, trashItemAtURL:resultingItemURL:error:, which moves the item
 * into the freedesktop Trash under $XDG_DATA_HOME, as a Linux desktop's file manager does).
 * Classes the app builds (objc_allocateClassPair, class_addMethod, objc_registerClassPair) and
 * those other stand-ins build the same way (MediaPlayer's) answer with their own methods.
 * Written for this project from the app's calls; not Apple's code.
 */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

/*
 * objc_msgSend: nil answers 0 at once; otherwise every argument register is kept while the method
 * is looked up, and the method is jumped to as if it had been called directly. Nothing found clears
 * every result register, integer and floating, and returns.
 */
#if defined(__x86_64__)
__asm__(".text\n"
        ".globl objc_msgSend\n"
        ".type objc_msgSend, @function\n"
        "objc_msgSend:\n"
        "  testq %rdi, %rdi\n"
        "  je 1f\n"
        "  subq $184, %rsp\n"
        "  movq %rdi, 0(%rsp)\n"
        "  movq %rsi, 8(%rsp)\n"
        "  movq %rdx, 16(%rsp)\n"
        "  movq %rcx, 24(%rsp)\n"
        "  movq %r8, 32(%rsp)\n"
        "  movq %r9, 40(%rsp)\n"
        "  movq %rax, 48(%rsp)\n"
        "  movdqu %xmm0, 56(%rsp)\n"
        "  movdqu %xmm1, 72(%rsp)\n"
        "  movdqu %xmm2, 88(%rsp)\n"
        "  movdqu %xmm3, 104(%rsp)\n"
        "  movdqu %xmm4, 120(%rsp)\n"
        "  movdqu %xmm5, 136(%rsp)\n"
        "  movdqu %xmm6, 152(%rsp)\n"
        "  movdqu %xmm7, 168(%rsp)\n"
        "  call lucent_objc_lookup@PLT\n"
        "  movq %rax, %r11\n"
        "  movq 0(%rsp), %rdi\n"
        "  movq 8(%rsp), %rsi\n"
        "  movq 16(%rsp), %rdx\n"
        "  movq 24(%rsp), %rcx\n"
        "  movq 32(%rsp), %r8\n"
        "  movq 40(%rsp), %r9\n"
        "  movq 48(%rsp), %rax\n"
        "  movdqu 56(%rsp), %xmm0\n"
        "  movdqu 72(%rsp), %xmm1\n"
        "  movdqu 88(%rsp), %xmm2\n"
        "  movdqu 104(%rsp), %xmm3\n"
        "  movdqu 120(%rsp), %xmm4\n"
        "  movdqu 136(%rsp), %xmm5\n"
        "  movdqu 152(%rsp), %xmm6\n"
        "  movdqu 168(%rsp), %xmm7\n"
        "  addq $184, %rsp\n"
        "  testq %r11, %r11\n"
        "  je 1f\n"
        "  jmp *%r11\n"
        "1:\n"
        "  xorl %eax, %eax\n"
        "  xorl %edx, %edx\n"
        "  xorps %xmm0, %xmm0\n"
        "  xorps %xmm1, %xmm1\n"
        "  ret\n"
        ".size objc_msgSend, .-objc_msgSend\n");
#elif defined(__aarch64__)
__asm__(".text\n"
        ".globl objc_msgSend\n"
        ".type objc_msgSend, %function\n"
        "objc_msgSend:\n"
        "  cbz x0, 1f\n"
        "  stp x29, x30, [sp, #-224]!\n"
        "  mov x29, sp\n"
        "  stp x0, x1, [sp, #16]\n"
        "  stp x2, x3, [sp, #32]\n"
        "  stp x4, x5, [sp, #48]\n"
        "  stp x6, x7, [sp, #64]\n"
        "  str x8, [sp, #80]\n"
        "  stp q0, q1, [sp, #96]\n"
        "  stp q2, q3, [sp, #128]\n"
        "  stp q4, q5, [sp, #160]\n"
        "  stp q6, q7, [sp, #192]\n"
        "  bl lucent_objc_lookup\n"
        "  mov x16, x0\n"
        "  ldp x0, x1, [sp, #16]\n"
        "  ldp x2, x3, [sp, #32]\n"
        "  ldp x4, x5, [sp, #48]\n"
        "  ldp x6, x7, [sp, #64]\n"
        "  ldr x8, [sp, #80]\n"
        "  ldp q0, q1, [sp, #96]\n"
        "  ldp q2, q3, [sp, #128]\n"
        "  ldp q4, q5, [sp, #160]\n"
        "  ldp q6, q7, [sp, #192]\n"
        "  ldp x29, x30, [sp], #224\n"
        "  cbz x16, 1f\n"
        "  br x16\n"
        "1:\n"
        "  mov x0, #0\n"
        "  mov x1, #0\n"
        "  movi d0, #0\n"
        "  movi d1, #0\n"
        "  movi d2, #0\n"
        "  movi d3, #0\n"
        "  ret\n"
        ".size objc_msgSend, .-objc_msgSend\n");
#else
#error "objc_msgSend stand-in written for x86-64 and Arm64 only"
#endif

typedef struct named {
    struct named *next;
    char name[];
} named;

typedef struct method {
    struct method *next;
    void *selector;
    void *implementation;
} method;

typedef struct cls cls;

/* Every object starts with its class and its count of holders; a count below 0 is never freed. */
typedef struct object {
    cls *isa;
    long refs;
} object;

/* A class is an object too: its isa is its metaclass, which holds the class methods. */
struct cls {
    object base;
    cls *super;
    method *methods;
    size_t size;         /* of an instance, this header included */
    bool registered;     /* after objc_registerClassPair */
    cls *next;           /* classes are found by name along this list */
    char name[];
};

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static named *selectors;
static cls *classes;

static named *find(named *list, const char *name)
{
    for (; list != NULL; list = list->next)
        if (strcmp(list->name, name) == 0) return list;
    return NULL;
}

static named *add(named **list, const char *name)
{
    size_t size = strlen(name) + 1;
    named *entry = calloc(1, sizeof *entry + size);
    if (entry == NULL) return NULL;
    memcpy(entry->name, name, size);
    entry->next = *list;
    *list = entry;
    return entry;
}

/* ---- What this runtime made: only those get their messages answered. ---- */

#define LIVE_BUCKETS 4096
typedef struct live { struct live *next; const void *object; } live;
static live *alive[LIVE_BUCKETS];

static size_t bucket(const void *object) { return ((uintptr_t)object >> 4) % LIVE_BUCKETS; }

/* Under the gate. */
static bool is_live(const void *object)
{
    for (live *entry = alive[bucket(object)]; entry != NULL; entry = entry->next)
        if (entry->object == object) return true;
    return false;
}

static void set_live(const void *object, bool on)
{
    pthread_mutex_lock(&gate);
    live **at = &alive[bucket(object)];
    if (on) {
        live *entry = malloc(sizeof *entry);
        if (entry != NULL) { entry->object = object; entry->next = *at; *at = entry; }
    } else
        for (; *at != NULL; at = &(*at)->next)
            if ((*at)->object == object) { live *gone = *at; *at = gone->next; free(gone); break; }
    pthread_mutex_unlock(&gate);
}

/* Called by objc_msgSend: the method for the selector, or NULL when the receiver isn't ours. */
__attribute__((used)) void *lucent_objc_lookup(const object *receiver, const void *selector)
{
    void *found = NULL;
    pthread_mutex_lock(&gate);
    if (is_live(receiver))
        for (cls *c = receiver->isa; c != NULL && found == NULL; c = c->super)
            for (method *m = c->methods; m != NULL; m = m->next)
                if (m->selector == selector) { found = m->implementation; break; }
    pthread_mutex_unlock(&gate);
    return found;
}

EXPORT void *sel_registerName(const char *name)
{
    if (name == NULL) return NULL;
    pthread_mutex_lock(&gate);
    named *selector = find(selectors, name);
    if (selector == NULL) selector = add(&selectors, name);
    pthread_mutex_unlock(&gate);
    return selector;
}

/* Classes this runtime defines, and those registered with it. */
EXPORT void *objc_getClass(const char *name)
{
    if (name == NULL) return NULL;
    pthread_mutex_lock(&gate);
    cls *found = classes;
    while (found != NULL && strcmp(found->name, name) != 0) found = found->next;
    pthread_mutex_unlock(&gate);
    return found != NULL && found->registered ? found : NULL;
}

static cls *new_class(cls *isa, cls *super, const char *name, size_t size)
{
    size_t length = strlen(name) + 1;
    cls *made = calloc(1, sizeof *made + length);
    if (made == NULL) return NULL;
    made->base.isa = isa;
    made->base.refs = -1;
    made->super = super;
    made->size = size;
    memcpy(made->name, name, length);
    return made;
}

/*
 * As the runtime does, a name already in use gives nil. The metaclass's superclass is the
 * superclass's metaclass, and the root's is the root class, so classes answer NSObject's methods.
 */
EXPORT void *objc_allocateClassPair(cls *superclass, const char *name, size_t extraBytes)
{
    (void)extraBytes;
    if (name == NULL) return NULL;
    pthread_mutex_lock(&gate);
    cls *same = classes;
    while (same != NULL && strcmp(same->name, name) != 0) same = same->next;
    pthread_mutex_unlock(&gate);
    if (same != NULL) return NULL;
    cls *meta = new_class(NULL, superclass != NULL ? superclass->base.isa : NULL, name, sizeof(cls));
    cls *made = new_class(meta, superclass, name, superclass != NULL ? superclass->size : sizeof(object));
    if (meta == NULL || made == NULL) { free(meta); free(made); return NULL; }
    meta->base.isa = superclass != NULL ? superclass->base.isa->base.isa : meta;
    if (superclass == NULL) meta->super = made;
    pthread_mutex_lock(&gate);
    made->next = classes;
    classes = made;
    pthread_mutex_unlock(&gate);
    set_live(made, true);
    set_live(meta, true);
    return made;
}

EXPORT void objc_registerClassPair(cls *subclass)
{
    if (subclass == NULL) return;
    pthread_mutex_lock(&gate);
    subclass->registered = true;
    pthread_mutex_unlock(&gate);
}

/* Adds the method unless the class (or metaclass) already has one for the selector. */
EXPORT bool class_addMethod(cls *subclass, void *selector, void *implementation, const char *types)
{
    (void)types;
    if (subclass == NULL || selector == NULL) return false;
    method *made = calloc(1, sizeof *made);
    if (made == NULL) return false;
    made->selector = selector;
    made->implementation = implementation;
    pthread_mutex_lock(&gate);
    bool known = false;
    for (method *m = subclass->methods; m != NULL; m = m->next) known |= m->selector == selector;
    if (!known) { made->next = subclass->methods; subclass->methods = made; }
    pthread_mutex_unlock(&gate);
    if (known) free(made);
    return !known;
}

/* An object's class; a class's is its metaclass, where class methods are added. */
EXPORT void *object_getClass(const object *item)
{
    if (item == NULL) return NULL;
    pthread_mutex_lock(&gate);
    cls *found = is_live(item) ? item->isa : NULL;
    pthread_mutex_unlock(&gate);
    return found;
}

/* A new instance held once, with extraBytes of its own after the class's fields. */
EXPORT void *class_createInstance(cls *type, size_t extraBytes)
{
    if (type == NULL) return NULL;
    object *made = calloc(1, type->size + extraBytes);
    if (made == NULL) return NULL;
    made->isa = type;
    made->refs = 1;
    set_live(made, true);
    return made;
}

EXPORT void *object_getIndexedIvars(object *item)
{
    return item == NULL ? NULL : (char *)item + item->isa->size;
}

/* No protocols exist without the frameworks that declare them. */
EXPORT void *objc_getProtocol(const char *name)
{
    (void)name;
    return NULL;
}

EXPORT bool class_addProtocol(void *subclass, void *protocol)
{
    (void)subclass; (void)protocol;
    return false;
}

/* ---- Foundation's classes, only with what the app sends them. ---- */

extern char objc_msgSend[];   /* the entry above, called through the type of each method */
#define SEND(type, ...) ((type)(void *)objc_msgSend)(__VA_ARGS__)

static void *s_retain, *s_release, *s_dealloc;
static cls *NSObject, *NSString, *NSURL, *NSData;

static object *retain(object *self, void *cmd)
{
    (void)cmd;
    if (self->refs >= 0) __atomic_add_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
    return self;
}

static void release(object *self, void *cmd)
{
    (void)cmd;
    if (self->refs >= 0 && __atomic_sub_fetch(&self->refs, 1, __ATOMIC_SEQ_CST) == 0)
        SEND(void (*)(void *, void *), self, s_dealloc);
}

static void dealloc(object *self, void *cmd)
{
    (void)cmd;
    set_live(self, false);
    free(self);
}

static object *alloc(cls *self, void *cmd) { (void)cmd; return class_createInstance(self, 0); }
static object *init(object *self, void *cmd) { (void)cmd; return self; }

static bool respondsToSelector(object *self, void *cmd, void *selector)
{
    (void)cmd;
    return selector != NULL && lucent_objc_lookup(self, selector) != NULL;
}

/* Whether an object this runtime made is of the class or a subclass of it. */
static bool is_a(const void *item, const cls *type)
{
    pthread_mutex_lock(&gate);
    bool yes = false;
    if (is_live(item))
        for (const cls *c = ((const object *)item)->isa; c != NULL && !yes; c = c->super) yes = c == type;
    pthread_mutex_unlock(&gate);
    return yes;
}

/* Autorelease pools: a stack on each thread; what is autoreleased with none open is kept. */
typedef struct pool {
    object base;
    struct pool *outer;
    object **items;
    size_t count, room;
} pool;
static __thread pool *pools;

static object *pool_init(pool *self, void *cmd)
{
    (void)cmd;
    self->outer = pools;
    pools = self;
    return &self->base;
}

static object *autorelease(object *self, void *cmd)
{
    (void)cmd;
    pool *top = pools;
    if (top == NULL || self->refs < 0) return self;
    if (top->count == top->room) {
        size_t room = top->room ? top->room * 2 : 16;
        object **items = realloc(top->items, room * sizeof *items);
        if (items == NULL) return self;
        top->items = items;
        top->room = room;
    }
    top->items[top->count++] = self;
    return self;
}

static void pool_empty(pool *self)
{
    /* Releasing may autorelease more into this pool, so it is read to its end as it grows. */
    for (size_t i = 0; i < self->count; i++) SEND(void (*)(void *, void *), self->items[i], s_release);
    free(self->items);
    self->items = NULL;
    self->count = self->room = 0;
}

/* Drains the pools opened after this one as well, then this one, and frees it. */
static void drain(pool *self, void *cmd)
{
    (void)cmd;
    bool mine = false;
    for (pool *p = pools; p != NULL && !mine; p = p->outer) mine = p == self;
    if (!mine) { pool_empty(self); return; }
    while (pools != self) { pool *inner = pools; pool_empty(inner); pools = inner->outer; dealloc(&inner->base, NULL); }
    pool_empty(self);
    pools = self->outer;
    dealloc(&self->base, NULL);
}

typedef struct string { object base; char *text; } string;

static object *string_with_text(void *type, void *cmd, const char *text)
{
    (void)cmd;
    if (text == NULL) return NULL;
    string *made = class_createInstance(type, 0);
    if (made == NULL || (made->text = strdup(text)) == NULL) { free(made); return NULL; }
    return autorelease(&made->base, NULL);
}

static const char *string_text(string *self, void *cmd) { (void)cmd; return self->text; }

static void string_dealloc(string *self, void *cmd) { free(self->text); dealloc(&self->base, cmd); }

typedef struct number { object base; double value; long integer; bool whole; } number;

static object *number_with_double(void *type, void *cmd, double value)
{
    (void)cmd;
    number *made = class_createInstance(type, 0);
    if (made == NULL) return NULL;
    made->value = value;
    made->integer = (long)value;
    return autorelease(&made->base, NULL);
}

static object *number_with_integer(void *type, void *cmd, long value)
{
    (void)cmd;
    number *made = class_createInstance(type, 0);
    if (made == NULL) return NULL;
    made->value = (double)value;
    made->integer = value;
    made->whole = true;
    return autorelease(&made->base, NULL);
}

typedef struct data { object base; size_t length; unsigned char *bytes; } data;

static object *data_with_bytes(void *type, void *cmd, const void *bytes, size_t length)
{
    (void)cmd;
    data *made = class_createInstance(type, 0);
    if (made == NULL) return NULL;
    made->bytes = malloc(length ? length : 1);
    if (made->bytes == NULL) { dealloc(&made->base, NULL); return NULL; }
    if (length) memcpy(made->bytes, bytes, length);
    made->length = length;
    return autorelease(&made->base, NULL);
}

static void data_dealloc(data *self, void *cmd) { free(self->bytes); dealloc(&self->base, cmd); }

/* Keys are equal when they are the same object, or strings with the same text. */
typedef struct dictionary { object base; size_t count, room; void **keys, **values; } dictionary;

static bool same_key(void *a, void *b)
{
    return a == b || (is_a(a, NSString) && is_a(b, NSString) && strcmp(((string *)a)->text, ((string *)b)->text) == 0);
}

static object *dictionary_new(void *type, void *cmd)
{
    (void)cmd;
    object *made = class_createInstance(type, 0);
    return made == NULL ? NULL : autorelease(made, NULL);
}

static void *dictionary_get(dictionary *self, void *cmd, void *key)
{
    (void)cmd;
    for (size_t i = 0; i < self->count; i++)
        if (same_key(self->keys[i], key)) return self->values[i];
    return NULL;
}

/* The value and key are held (a key this runtime didn't make, like a CFString constant, stays as it is). */
static void dictionary_set(dictionary *self, void *cmd, void *value, void *key)
{
    (void)cmd;
    if (value == NULL || key == NULL) return;
    SEND(void *(*)(void *, void *), value, s_retain);
    for (size_t i = 0; i < self->count; i++)
        if (same_key(self->keys[i], key)) {
            SEND(void (*)(void *, void *), self->values[i], s_release);
            self->values[i] = value;
            return;
        }
    if (self->count == self->room) {
        size_t room = self->room ? self->room * 2 : 8;
        void **keys = realloc(self->keys, room * sizeof *keys);
        if (keys != NULL) self->keys = keys;
        void **values = realloc(self->values, room * sizeof *values);
        if (values != NULL) self->values = values;
        if (keys == NULL || values == NULL) { SEND(void (*)(void *, void *), value, s_release); return; }
        self->room = room;
    }
    SEND(void *(*)(void *, void *), key, s_retain);
    self->keys[self->count] = key;
    self->values[self->count++] = value;
}

static void dictionary_dealloc(dictionary *self, void *cmd)
{
    for (size_t i = 0; i < self->count; i++) {
        SEND(void (*)(void *, void *), self->keys[i], s_release);
        SEND(void (*)(void *, void *), self->values[i], s_release);
    }
    free(self->keys);
    free(self->values);
    dealloc(&self->base, cmd);
}

/* A file URL keeps its absolute path; a relative one is taken from the current folder. */
typedef struct url { object base; char *path; } url;

static object *url_with_path(void *type, void *cmd, string *path)
{
    (void)cmd;
    if (!is_a(path, NSString)) return NULL;
    url *made = class_createInstance(type, 0);
    if (made == NULL) return NULL;
    char here[4096];
    if (path->text[0] == '/' || getcwd(here, sizeof here) == NULL) made->path = strdup(path->text);
    else if ((made->path = malloc(strlen(here) + strlen(path->text) + 2)) != NULL)
        sprintf(made->path, "%s/%s", here, path->text);
    if (made->path == NULL) { dealloc(&made->base, NULL); return NULL; }
    return autorelease(&made->base, NULL);
}

static void url_dealloc(url *self, void *cmd) { free(self->path); dealloc(&self->base, cmd); }

/* An image keeps its data; data that isn't a picture (JPEG, PNG, GIF, TIFF, BMP) gives nil. */
typedef struct image { object base; data *bytes; } image;

static object *image_init_with_data(image *self, void *cmd, data *bytes)
{
    (void)cmd;
    static const struct { size_t length; const char *start; } kinds[] = {
        { 3, "\xff\xd8\xff" }, { 8, "\x89PNG\r\n\x1a\n" }, { 4, "GIF8" }, { 4, "II*\0" }, { 4, "MM\0*" }, { 2, "BM" },
    };
    bool picture = false;
    if (is_a(bytes, NSData))
        for (size_t i = 0; i < sizeof kinds / sizeof *kinds; i++)
            picture |= bytes->length >= kinds[i].length && memcmp(bytes->bytes, kinds[i].start, kinds[i].length) == 0;
    if (!picture) { release(&self->base, NULL); return NULL; }
    self->bytes = SEND(data *(*)(void *, void *), bytes, s_retain);
    return &self->base;
}

static void image_dealloc(image *self, void *cmd)
{
    SEND(void (*)(void *, void *), self->bytes, s_release);
    dealloc(&self->base, cmd);
}

/* ---- NSFileManager: the Trash is the freedesktop one, $XDG_DATA_HOME/Trash. ---- */

static object *file_manager;

static object *default_manager(void *type, void *cmd)
{
    (void)cmd;
    pthread_mutex_lock(&gate);
    bool make = file_manager == NULL;
    pthread_mutex_unlock(&gate);
    if (make) {
        object *made = class_createInstance(type, 0);
        if (made != NULL) made->refs = -1;
        pthread_mutex_lock(&gate);
        if (file_manager == NULL) file_manager = made; else if (made != NULL) { made->refs = 1; made = NULL; }
        pthread_mutex_unlock(&gate);
    }
    return file_manager;
}

/* A copy, for a file on another file system than the Trash. */
static bool copy_file(const char *from, const char *to)
{
    int in = open(from, O_RDONLY), out = in < 0 ? -1 : open(to, O_WRONLY | O_CREAT | O_EXCL, 0600);
    bool done = in >= 0 && out >= 0;
    char buffer[65536];
    ssize_t got;
    while (done && (got = read(in, buffer, sizeof buffer)) != 0)
        done = got > 0 && write(out, buffer, (size_t)got) == got;
    if (in >= 0) close(in);
    if (out >= 0 && close(out) != 0) done = false;
    if (!done && out >= 0) unlink(to);
    return done;
}

static bool make_folder(const char *path)
{
    return mkdir(path, 0700) == 0 || errno == EEXIST;
}

/*
 * The item goes to Trash/files under a name not yet used there ("name", "name 2", ...), with
 * Trash/info/<name>.trashinfo saying where it was and when, as the Trash specification asks; the
 * info file is made first so the name is taken.
 */
static bool trash_item(void *self, void *cmd, url *item, object **resulting, object **error)
{
    (void)self; (void)cmd;
    if (resulting != NULL) *resulting = NULL;
    if (error != NULL) *error = NULL;
    if (!is_a(item, NSURL)) return false;
    struct stat about;
    if (lstat(item->path, &about) != 0) return false;

    const char *data_home = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    char trash[4096], files[4200], info[4200];
    if (data_home != NULL && data_home[0] == '/') snprintf(trash, sizeof trash, "%s/Trash", data_home);
    else if (home != NULL) snprintf(trash, sizeof trash, "%s/.local/share/Trash", home);
    else return false;
    snprintf(files, sizeof files, "%s/files", trash);
    snprintf(info, sizeof info, "%s/info", trash);
    char parent[4096];
    snprintf(parent, sizeof parent, "%s", trash);
    for (char *slash = strchr(parent + 1, '/'); slash != NULL; slash = strchr(slash + 1, '/')) {
        *slash = 0;
        make_folder(parent);
        *slash = '/';
    }
    if (!make_folder(trash) || !make_folder(files) || !make_folder(info)) return false;

    const char *base = strrchr(item->path, '/');
    base = base != NULL ? base + 1 : item->path;
    char name[1024], info_path[5400], file_path[5400];
    int fd = -1;
    for (int n = 1; fd < 0 && n < 10000; n++) {
        const char *dot = strrchr(base, '.');
        if (n == 1) snprintf(name, sizeof name, "%s", base);
        else if (dot != NULL && dot != base) snprintf(name, sizeof name, "%.*s %d%s", (int)(dot - base), base, n, dot);
        else snprintf(name, sizeof name, "%s %d", base, n);
        snprintf(info_path, sizeof info_path, "%s/%s.trashinfo", info, name);
        snprintf(file_path, sizeof file_path, "%s/%s", files, name);
        struct stat taken;
        if (lstat(file_path, &taken) == 0) continue;
        fd = open(info_path, O_WRONLY | O_CREAT | O_EXCL, 0600);
        if (fd < 0 && errno != EEXIST) return false;
    }
    if (fd < 0) return false;

    /* The original path, percent-encoded but for the characters a URI path keeps. */
    FILE *out = fdopen(fd, "w");
    if (out == NULL) { close(fd); unlink(info_path); return false; }
    fputs("[Trash Info]\nPath=", out);
    for (const unsigned char *c = (const unsigned char *)item->path; *c; c++)
        if ((*c >= 'a' && *c <= 'z') || (*c >= 'A' && *c <= 'Z') || (*c >= '0' && *c <= '9') || strchr("/-_.~!$&'()*+,;=:@", *c))
            fputc(*c, out);
        else
            fprintf(out, "%%%02X", *c);
    char when[32];
    time_t now = time(NULL);
    struct tm local;
    strftime(when, sizeof when, "%Y-%m-%dT%H:%M:%S", localtime_r(&now, &local));
    fprintf(out, "\nDeletionDate=%s\n", when);
    if (fclose(out) != 0) { unlink(info_path); return false; }

    bool moved = rename(item->path, file_path) == 0;
    if (!moved && errno == EXDEV && S_ISREG(about.st_mode))
        moved = copy_file(item->path, file_path) && (unlink(item->path) == 0 || (unlink(file_path), false));
    if (!moved) { unlink(info_path); return false; }
    if (resulting != NULL) {
        string *path = (string *)string_with_text(NSString, NULL, file_path);
        *resulting = path == NULL ? NULL : url_with_path(NSURL, NULL, path);
    }
    return true;
}

/* Selectors are named once; methods go to the class or, for class methods, its metaclass. */
static void method_of(cls *type, bool onClass, const char *selector, void *implementation)
{
    class_addMethod(onClass ? type->base.isa : type, sel_registerName(selector), implementation, NULL);
}

static cls *define(const char *name, cls *super, size_t size)
{
    cls *made = objc_allocateClassPair(super, name, 0);
    made->size = size;
    objc_registerClassPair(made);
    return made;
}

__attribute__((constructor)) static void load(void)
{
    s_retain = sel_registerName("retain");
    s_release = sel_registerName("release");
    s_dealloc = sel_registerName("dealloc");

    NSObject = define("NSObject", NULL, sizeof(object));
    method_of(NSObject, true, "alloc", alloc);
    method_of(NSObject, false, "init", init);
    method_of(NSObject, false, "retain", retain);
    method_of(NSObject, false, "release", release);
    method_of(NSObject, false, "autorelease", autorelease);
    method_of(NSObject, false, "dealloc", dealloc);
    method_of(NSObject, false, "respondsToSelector:", respondsToSelector);

    cls *NSAutoreleasePool = define("NSAutoreleasePool", NSObject, sizeof(pool));
    method_of(NSAutoreleasePool, false, "init", pool_init);
    method_of(NSAutoreleasePool, false, "drain", drain);

    NSString = define("NSString", NSObject, sizeof(string));
    method_of(NSString, true, "stringWithUTF8String:", string_with_text);
    method_of(NSString, false, "UTF8String", string_text);
    method_of(NSString, false, "dealloc", string_dealloc);

    cls *NSNumber = define("NSNumber", NSObject, sizeof(number));
    method_of(NSNumber, true, "numberWithDouble:", number_with_double);
    method_of(NSNumber, true, "numberWithInteger:", number_with_integer);

    NSData = define("NSData", NSObject, sizeof(data));
    method_of(NSData, true, "dataWithBytes:length:", data_with_bytes);
    method_of(NSData, false, "dealloc", data_dealloc);

    cls *NSMutableDictionary = define("NSMutableDictionary", NSObject, sizeof(dictionary));
    method_of(NSMutableDictionary, true, "dictionary", dictionary_new);
    method_of(NSMutableDictionary, false, "objectForKey:", dictionary_get);
    method_of(NSMutableDictionary, false, "setObject:forKey:", dictionary_set);
    method_of(NSMutableDictionary, false, "dealloc", dictionary_dealloc);

    NSURL = define("NSURL", NSObject, sizeof(url));
    method_of(NSURL, true, "fileURLWithPath:", url_with_path);
    method_of(NSURL, false, "dealloc", url_dealloc);

    cls *NSImage = define("NSImage", NSObject, sizeof(image));
    method_of(NSImage, false, "initWithData:", image_init_with_data);
    method_of(NSImage, false, "dealloc", image_dealloc);

    cls *NSFileManager = define("NSFileManager", NSObject, sizeof(object));
    method_of(NSFileManager, true, "defaultManager", default_manager);
    method_of(NSFileManager, false, "trashItemAtURL:resultingItemURL:error:", trash_item);
}
