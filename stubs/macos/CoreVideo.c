/*
 * Stand-in for the macOS host: CoreVideo.framework/CoreVideo.
 * Pixel buffers come only from a pool that an AVFoundation writer hands out; that writer is absent
 * here, so there is never a pool, and every call answers as it does for a missing buffer.
 * Written for this project from the app's calls; not Apple's code.
 */
#include "cf.h"

#define EXPORT __attribute__((visibility("default")))

enum { kCVReturnInvalidArgument = -6661 };

EXPORT int32_t CVPixelBufferPoolCreatePixelBuffer(const void *allocator, const void *pool, const void **made)
{
    (void)allocator; (void)pool;
    if (made) *made = NULL;
    return kCVReturnInvalidArgument;
}

EXPORT int32_t CVPixelBufferLockBaseAddress(const void *buffer, uint64_t flags) { (void)buffer; (void)flags; return kCVReturnInvalidArgument; }
EXPORT int32_t CVPixelBufferUnlockBaseAddress(const void *buffer, uint64_t flags) { (void)buffer; (void)flags; return kCVReturnInvalidArgument; }
EXPORT void *CVPixelBufferGetBaseAddress(const void *buffer) { (void)buffer; return NULL; }
EXPORT size_t CVPixelBufferGetBytesPerRow(const void *buffer) { (void)buffer; return 0; }
EXPORT void CVPixelBufferRelease(const void *buffer) { if (buffer) CFRelease(buffer); }
