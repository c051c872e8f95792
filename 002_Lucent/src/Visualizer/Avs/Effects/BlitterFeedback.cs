/*
 * Each frame either zooms the whole screen into fbout or shrinks it into a centred rectangle of
 * the framebuffer. Which one runs depends on a zoom value that Render eases from a beat-triggered
 * level back to the resting one. _position holds that eased level between frames, and Load and
 * Restart set it back to _scale. Zoom 32 leaves the frame as it is. Below 32, ZoomIn fills all of
 * fbout and returns 1; above 32, ShrinkInto leaves its result in framebuffer and Render returns 0.
 */
using System;

namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Blitter Feedback: a recursively zoomed copy of the screen, eased towards a
/// beat-driven zoom target, optionally sub-pixel interpolated and averaged with
/// the previous frame (effect group 4).
/// </summary>
[AvsEffect(4)]
public sealed class BlitterFeedback(AvsShared shared) : AvsEffect(shared)
{
    // Resting zoom level: 32 is a 1:1 mapping, below zooms in and above shrinks
    // away.
    private int _scale = 30;
    /// <summary>
    /// Zoom level jumped to on a beat when _onBeat is set.
    /// </summary>
    private int _beatScale = 30;
    private int _blend;
    private int _onBeat;
    private int _subpixel = 1; // blitter default is smooth
    private int _position = 30;

    public override void Load(AvsConfigReader config)
    {
        _scale = config.ReadInt(_scale);
        _beatScale = config.ReadInt(_beatScale);
        _blend = config.ReadInt(_blend);
        _onBeat = config.ReadInt(_onBeat);
        _subpixel = config.ReadInt(0);
        _position = _scale;
    }

    public override void Restart() => _position = _scale;

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (context.IsBeat && _onBeat != 0)
        {
            _position = _beatScale;
        }

        int zoom;
        // _position moves 3 per frame away from _beatScale, and the zoom is clamped at _scale, so
        // it settles there. Example: _scale 30, _beatScale 40 gives zoom 40 on a beat, then 37 and
        // 34 (shrinking), then 31 (zooming in), then 30 from then on.
        if (_scale < _beatScale)
        {
            zoom = Math.Max(_position, _scale);
            _position -= 3;
        }
        else
        {
            zoom = Math.Min(_position, _scale);
            _position += 3;
        }

        // Negative zoom levels are treated as 0.
        zoom = Math.Max(zoom, 0);
        if (zoom < 32)
        {
            return ZoomIn(context, framebuffer, fbout, zoom);
        }

        if (zoom > 32)
        {
            ShrinkInto(context, framebuffer, fbout, zoom);
        }

        return 0;
    }

    // Walk the output row, following each output pixel back to where it came
    // from in the input framebuffer.
    private int ZoomIn(AvsRenderContext context, int[] framebuffer, int[] fbout, int zoom)
    {
        int w = context.Width;
        int h = context.Height;
        // 16.16 step through the source per output pixel. Zoom 30 gives 62 * 65536 / 64 = 63488,
        // about 0.97 source pixels per output pixel; zoom 0 gives half a pixel.
        int dsX = ((zoom + 32) << 16) / 64;  // 65536 would be 1:1
        // Offset that centres the sampled area. For w 640 and step 63488 it is 640 * 2048 / 2 =
        // 655360, so sampling starts 10 pixels in and ends near pixel 630.
        int startX = (int)(((((long)w << 16) - ((long)dsX * w)) / 2));
        int startY = (int)(((((long)h << 16) - ((long)dsX * h)) / 2));
        bool subpixel = _subpixel != 0;
        bool blend = _blend != 0;
        // Highest start allowed for the interpolated read, keeping start + w + 1 inside the frame.
        int lastStart = w * h - w - 2;

        context.ForEachRow(y =>
        {
            int pos = startY + (y * dsX);
            int srcIndex = (pos >> 16) * w;
            // Vertical fraction in 0..254, taken from the top 8 bits of the 16-bit fraction.
            int rowFraction = ((pos >> 8) & 255) * 255 >> 8;
            int xp = startX;

            int dest = y * w;
            int end = dest + w;
            while (dest < end)
            {
                int pixel;
                if (subpixel)
                {
                    int start = Math.Max(0, Math.Min(srcIndex + (xp >> 16), lastStart));
                    pixel = AvsBlend.Bilinear(framebuffer, start, w, (xp >> 8) & 255, rowFraction);
                }
                else
                {
                    pixel = framebuffer[srcIndex + (xp >> 16)];
                }

                // Blending averages with the pixel already at this place in the framebuffer, so
                // the previous content persists.
                fbout[dest] = blend ? AvsBlend.Average(framebuffer[dest], pixel) : pixel;
                dest++;
                xp += dsX;
            }
        });
        return 1;
    }

    // Blit the screen shrunk into the middle of the output, then copy that
    // area back over the framebuffer.
    private void ShrinkInto(
        AvsRenderContext context,
        int[] framebuffer,
        int[] fbout,
        int zoom)
    {
        int w = context.Width;
        int h = context.Height;

        // 16.16 step larger than 1: zoom 40 gives (40 + 96) * 512 = 69632, about 1.06 source
        // pixels per output pixel.
        int dsX = ((zoom + 128 - 32) << 9) & -1;
        // Width of the shrunk area, rounded down to a multiple of 4. With w 640 and step 69632
        // this gives 602, then 600, so startX is 20.
        int xLength = (int)(((long)w << 16) / dsX) & -4;
        int yLength = (int)(((long)h << 16) / dsX);

        // Nothing to shrink when the area would fill the frame.
        if (xLength >= w || yLength >= h)
        {
            return;
        }

        int startX = (w - xLength) / 2;
        int startY = (h - yLength) / 2;
        bool blend = _blend != 0;

        context.ForEachRow(0, yLength, y =>
        {
            // The 32768 half-pixel offset, here and in pos, rounds each row and column to the
            // nearest source pixel.
            int src = (((32768 + (y * dsX)) >> 16) * w);
            int dest = ((y + startY) * w) + startX;
            int pos = 32768;
            int x = 0;
            while (x < xLength)
            {
                int c = framebuffer[src + (pos >> 16)];

                fbout[dest + x] = blend
                    ? AvsBlend.Average(framebuffer[dest + x], c)
                    : c;

                x++;
                pos += dsX;
            }
        });

        // The copy back stays separate from the sampling loop because the shrunk rectangle
        // overlaps rows that are still being read. Writing into framebuffer directly would sample
        // pixels that were already shrunk.
        for (int y = 0; y < yLength; y++)
        {
            int row = ((y + startY) * w) + startX;
            Array.Copy(fbout, row, framebuffer, row, xLength);
        }
    }
}
