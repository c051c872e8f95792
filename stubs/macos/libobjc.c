/*
 * Stand-in for the macOS host: /usr/lib/libobjc.A.dylib, the Objective-C runtime.
 * No Cocoa class exists here, so objc_getClass finds none and every objc_msgSend is a message to
 * nil: it returns 0 (0.0 for a floating result) whatever its argument shapes. Selectors are
 * registered by name; classes the app builds (objc_allocateClassPair, class_addMethod,
 * objc_registerClassPair) are accepted and found by name afterwards, but nothing ever calls them.
 * Written for this project from the app's calls; not Apple's code.
 */
#include <pthread.h>
#include <stdbool.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

/*
 * objc_msgSend: a message to nil clears every result register, integer and floating, and returns;
 * written in assembly so that one entry serves every argument and result shape the app declares.
 */
#if defined(__x86_64__)
__asm__(".text\n"
        ".globl objc_msgSend\n"
        ".type objc_msgSend, @function\n"
        "objc_msgSend:\n"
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
    bool registered;     /* classes: after objc_registerClassPair */
    char name[];
} named;

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static named *selectors;
static named *classes;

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

EXPORT void *sel_registerName(const char *name)
{
    if (name == NULL) return NULL;
    pthread_mutex_lock(&gate);
    named *selector = find(selectors, name);
    if (selector == NULL) selector = add(&selectors, name);
    pthread_mutex_unlock(&gate);
    return selector;
}

/* Only classes the app itself registered exist. */
EXPORT void *objc_getClass(const char *name)
{
    if (name == NULL) return NULL;
    pthread_mutex_lock(&gate);
    named *found = find(classes, name);
    pthread_mutex_unlock(&gate);
    return found != NULL && found->registered ? found : NULL;
}

/* As the runtime does, a name already in use gives nil. */
EXPORT void *objc_allocateClassPair(void *superclass, const char *name, size_t extraBytes)
{
    (void)superclass; (void)extraBytes;
    if (name == NULL) return NULL;
    pthread_mutex_lock(&gate);
    named *made = find(classes, name) != NULL ? NULL : add(&classes, name);
    pthread_mutex_unlock(&gate);
    return made;
}

EXPORT void objc_registerClassPair(void *subclass)
{
    if (subclass == NULL) return;
    pthread_mutex_lock(&gate);
    ((named *)subclass)->registered = true;
    pthread_mutex_unlock(&gate);
}

/* Methods can be added to a class not yet registered; the implementation is never called here. */
EXPORT bool class_addMethod(void *subclass, void *selector, void *implementation, const char *types)
{
    (void)selector; (void)implementation; (void)types;
    return subclass != NULL && !((named *)subclass)->registered;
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
