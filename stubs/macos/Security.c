/*
 * Stand-in for the macOS host: Security.framework/Security, the generic-password keychain.
 * The keychain starts empty and lives as long as the process: SecItemCopyMatching finds nothing
 * until SecItemAdd has put an item there, and SecItemDelete takes items away again.
 * Written for this project from the app's calls; not Apple's code.
 */
#include "cf.h"
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>

#define EXPORT __attribute__((visibility("default")))

enum { errSecSuccess = 0, errSecParam = -50, errSecDuplicateItem = -25299, errSecItemNotFound = -25300 };

EXPORT const void *kSecClass, *kSecClassGenericPassword, *kSecAttrService, *kSecAttrAccount, *kSecAttrLabel,
    *kSecValueData, *kSecReturnData, *kSecMatchLimit, *kSecMatchLimitOne;

__attribute__((constructor)) static void load(void)
{
    kSecClass = cf_text("class");
    kSecClassGenericPassword = cf_text("genp");
    kSecAttrService = cf_text("svce");
    kSecAttrAccount = cf_text("acct");
    kSecAttrLabel = cf_text("labl");
    kSecValueData = cf_text("v_Data");
    kSecReturnData = cf_text("r_Data");
    kSecMatchLimit = cf_text("m_Limit");
    kSecMatchLimitOne = cf_text("m_LimitOne");
}

typedef struct item {
    struct item *next;
    const void *service, *account, *label, *data;
} item;

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static item *items;

static const void *kept(const void *value) { cf_retain(value); return value; }

/* An attribute the query leaves out matches anything. */
static bool matches(const item *i, const void *query)
{
    const void *service = cf_dictionary_get(query, kSecAttrService);
    const void *account = cf_dictionary_get(query, kSecAttrAccount);
    return (service == NULL || cf_equal(service, i->service)) && (account == NULL || cf_equal(account, i->account));
}

static bool generic_password(const void *query)
{
    return cf_as(query, CF_DICTIONARY) != NULL && cf_equal(cf_dictionary_get(query, kSecClass), kSecClassGenericPassword);
}

EXPORT int32_t SecItemAdd(const void *attributes, const void **result)
{
    if (result != NULL) *result = NULL;
    if (!generic_password(attributes)) return errSecParam;
    const void *data = cf_dictionary_get(attributes, kSecValueData);
    if (data != NULL && cf_as(data, CF_DATA) == NULL) return errSecParam;
    item probe = { 0 };
    probe.service = cf_dictionary_get(attributes, kSecAttrService);
    probe.account = cf_dictionary_get(attributes, kSecAttrAccount);
    pthread_mutex_lock(&gate);
    for (item *i = items; i != NULL; i = i->next)
        if (cf_equal(i->service, probe.service) && cf_equal(i->account, probe.account)) {
            pthread_mutex_unlock(&gate);
            return errSecDuplicateItem;
        }
    item *added = calloc(1, sizeof *added);
    if (added == NULL) { pthread_mutex_unlock(&gate); return errSecParam; }
    added->service = kept(probe.service);
    added->account = kept(probe.account);
    added->label = kept(cf_dictionary_get(attributes, kSecAttrLabel));
    added->data = data != NULL ? kept(data) : CFDataCreate(NULL, NULL, 0);
    added->next = items;
    items = added;
    pthread_mutex_unlock(&gate);
    return errSecSuccess;
}

EXPORT int32_t SecItemCopyMatching(const void *query, const void **result)
{
    if (result == NULL) return errSecParam;
    *result = NULL;
    if (!generic_password(query)) return errSecParam;
    bool wants_data = cf_dictionary_get(query, kSecReturnData) != NULL;
    int32_t status = errSecItemNotFound;
    pthread_mutex_lock(&gate);
    for (item *i = items; i != NULL; i = i->next)
        if (matches(i, query)) {
            if (wants_data) {
                const cf_data *d = (const cf_data *)i->data;
                *result = CFDataCreate(NULL, d->bytes, d->length);
            }
            status = errSecSuccess;
            break;
        }
    pthread_mutex_unlock(&gate);
    return status;
}

EXPORT int32_t SecItemDelete(const void *query)
{
    if (!generic_password(query)) return errSecParam;
    int32_t status = errSecItemNotFound;
    pthread_mutex_lock(&gate);
    for (item **at = &items; *at != NULL;) {
        item *i = *at;
        if (!matches(i, query)) { at = &i->next; continue; }
        *at = i->next;
        CFRelease(i->service); CFRelease(i->account); CFRelease(i->label); CFRelease(i->data);
        free(i);
        status = errSecSuccess;
    }
    pthread_mutex_unlock(&gate);
    return status;
}

EXPORT const void *SecCopyErrorMessageString(int32_t status, void *reserved)
{
    (void)reserved;
    char text[96];
    switch (status) {
    case errSecSuccess: return cf_text("No error.");
    case errSecParam: return cf_text("One or more parameters passed to a function were not valid.");
    case errSecDuplicateItem: return cf_text("The specified item already exists in the keychain.");
    case errSecItemNotFound: return cf_text("The specified item could not be found in the keychain.");
    default:
        snprintf(text, sizeof text, "OSStatus %d", (int)status);
        return cf_text(text);
    }
}
