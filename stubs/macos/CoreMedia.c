/*
 * Stand-in for the macOS host: CoreMedia.framework/CoreMedia.
 * Format descriptions, block buffers (memory the stand-in owns) and sample buffers are made and
 * filled for real; nothing here encodes, since the writer that would take them (AVFoundation) is
 * absent on this machine.
 * Written for this project from the app's calls; not Apple's code.
 */
#include "cf.h"
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t OSStatus;
typedef struct { int64_t value; int32_t timescale; uint32_t flags; int64_t epoch; } CMTime;

enum { noErr = 0, kCMFormatDescriptionError_InvalidParameter = -12710, kCMBlockBufferBadCustomBlockSourceErr = -12702,
       kCMBlockBufferBadOffsetParameterErr = -12703, kCMBlockBufferBadLengthParameterErr = -12704,
       kCMBlockBufferStructureAllocationFailedErr = -12700, kCMSampleBufferError_RequiredParameterMissing = -12731 };

typedef struct { double rate; uint32_t id, flags, bytesPerPacket, framesPerPacket, bytesPerFrame, channels, bits, reserved; } asbd;

typedef struct { cf_opaque base; asbd format; } format_description;
typedef struct { cf_opaque base; uint8_t *bytes; size_t length; } block_buffer;
typedef struct { cf_opaque base; const void *data, *format; long samples; CMTime time; } sample_buffer;

static void free_block(cf_opaque *o) { free(((block_buffer *)o)->bytes); }
static void free_sample(cf_opaque *o) { CFRelease(((sample_buffer *)o)->data); CFRelease(((sample_buffer *)o)->format); }

static void *opaque(size_t size, void (*finalize)(cf_opaque *))
{
    cf_opaque *o = cf_new(size, CF_OPAQUE);
    if (o != NULL) o->finalize = finalize;
    return o;
}

EXPORT OSStatus CMAudioFormatDescriptionCreate(const void *allocator, const asbd *format, size_t layoutSize, const void *layout,
                                               size_t cookieSize, const void *cookie, const void *extensions, const void **made)
{
    (void)allocator; (void)layoutSize; (void)layout; (void)cookieSize; (void)cookie; (void)extensions;
    if (made == NULL) return kCMFormatDescriptionError_InvalidParameter;
    *made = NULL;
    if (format == NULL || format->rate <= 0 || format->channels == 0) return kCMFormatDescriptionError_InvalidParameter;
    format_description *d = opaque(sizeof *d, NULL);
    if (d == NULL) return kCMFormatDescriptionError_InvalidParameter;
    d->format = *format;
    *made = d;
    return noErr;
}

/* Only the form the app uses: no memory of the caller's, the block allocated here. */
EXPORT OSStatus CMBlockBufferCreateWithMemoryBlock(const void *structureAllocator, void *memoryBlock, size_t blockLength,
                                                   const void *blockAllocator, const void *customBlockSource, size_t offsetToData,
                                                   size_t dataLength, uint32_t flags, const void **made)
{
    (void)structureAllocator; (void)blockAllocator; (void)flags;
    if (made == NULL) return kCMBlockBufferStructureAllocationFailedErr;
    *made = NULL;
    if (customBlockSource != NULL || memoryBlock != NULL) return kCMBlockBufferBadCustomBlockSourceErr;
    if (offsetToData > blockLength) return kCMBlockBufferBadOffsetParameterErr;
    if (dataLength > blockLength - offsetToData) return kCMBlockBufferBadLengthParameterErr;
    block_buffer *b = opaque(sizeof *b, free_block);
    if (b == NULL) return kCMBlockBufferStructureAllocationFailedErr;
    b->bytes = calloc(1, dataLength ? dataLength : 1);
    if (b->bytes == NULL) { free(b); return kCMBlockBufferStructureAllocationFailedErr; }
    b->length = dataLength;
    *made = b;
    return noErr;
}

EXPORT OSStatus CMBlockBufferReplaceDataBytes(const void *source, const void *destination, size_t offset, size_t length)
{
    block_buffer *b = (block_buffer *)destination;
    if (source == NULL || b == NULL || cf_as(b, CF_OPAQUE) == NULL || b->base.finalize != free_block)
        return kCMBlockBufferBadCustomBlockSourceErr;
    if (offset > b->length || length > b->length - offset) return kCMBlockBufferBadLengthParameterErr;
    memcpy(b->bytes + offset, source, length);
    return noErr;
}

EXPORT OSStatus CMAudioSampleBufferCreateReadyWithPacketDescriptions(const void *allocator, const void *dataBuffer,
                                                                     const void *formatDescription, long sampleCount,
                                                                     CMTime presentationTime, const void *packetDescriptions,
                                                                     const void **made)
{
    (void)allocator; (void)packetDescriptions;
    if (made == NULL) return kCMSampleBufferError_RequiredParameterMissing;
    *made = NULL;
    if (dataBuffer == NULL || formatDescription == NULL || sampleCount <= 0) return kCMSampleBufferError_RequiredParameterMissing;
    sample_buffer *s = opaque(sizeof *s, free_sample);
    if (s == NULL) return kCMSampleBufferError_RequiredParameterMissing;
    cf_retain(dataBuffer);
    cf_retain(formatDescription);
    s->data = dataBuffer;
    s->format = formatDescription;
    s->samples = sampleCount;
    s->time = presentationTime;
    *made = s;
    return noErr;
}
