/*
 * Stand-in for the macOS host: CoreGraphics.framework/CoreGraphics.
 * Colour spaces are made by name and bitmap contexts over the caller's memory; images only ever
 * come from Cocoa, which is absent here, so there is never an image to measure or draw.
 * Written for this project from the app's calls; not Apple's code.
 */
#include "cf.h"
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

typedef struct { double x, y, width, height; } CGRect;

EXPORT const void *kCGColorSpaceSRGB;
EXPORT const void *kCGColorSpaceExtendedLinearSRGB;

__attribute__((constructor)) static void load(void)
{
    kCGColorSpaceSRGB = cf_text("kCGColorSpaceSRGB");
    kCGColorSpaceExtendedLinearSRGB = cf_text("kCGColorSpaceExtendedLinearSRGB");
}

typedef struct {
    cf_opaque base;
    void *data;
    size_t width, height, bits, bytes_per_row;
    uint32_t info;
} bitmap_context;

EXPORT const void *CGColorSpaceCreateWithName(const void *name)
{
    if (!cf_equal(name, kCGColorSpaceSRGB) && !cf_equal(name, kCGColorSpaceExtendedLinearSRGB)) return NULL;
    return cf_new(sizeof(cf_opaque), CF_OPAQUE);
}

EXPORT const void *CGBitmapContextCreate(void *data, size_t width, size_t height, size_t bitsPerComponent,
                                         size_t bytesPerRow, const void *colorSpace, uint32_t bitmapInfo)
{
    /* Four components a pixel; a row too short for that, or no colour space, is refused. */
    if (data == NULL || colorSpace == NULL || bitsPerComponent != 8 || bytesPerRow < width * 4) return NULL;
    bitmap_context *c = cf_new(sizeof *c, CF_OPAQUE);
    if (c == NULL) return NULL;
    c->data = data;
    c->width = width;
    c->height = height;
    c->bits = bitsPerComponent;
    c->bytes_per_row = bytesPerRow;
    c->info = bitmapInfo;
    return c;
}

EXPORT void CGContextDrawImage(const void *context, CGRect rect, const void *image)
{
    (void)context; (void)rect; (void)image; /* no image can exist here */
}

EXPORT void CGContextRelease(const void *context) { if (context) CFRelease(context); }
EXPORT size_t CGImageGetWidth(const void *image) { (void)image; return 0; }
EXPORT size_t CGImageGetHeight(const void *image) { (void)image; return 0; }
EXPORT void CGImageRelease(const void *image) { if (image) CFRelease(image); }
