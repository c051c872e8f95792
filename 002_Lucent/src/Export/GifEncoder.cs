using System.Buffers.Binary;
using System.Text;

namespace Lucent.Export;

/// <summary>
/// Builds an animated GIF from captured pictures. Every picture shares one
/// 256 colour table, so the animation does not flicker. The table is made from the
/// pictures' own colours by median cut over a histogram that is counted as each
/// picture is added. Frames after the first store only the area that changed, and
/// a picture that changes nothing adds its delay to the one before it. The
/// palette, the LZW compression GIF uses and the container are all written here.
/// </summary>
public sealed class GifEncoder
{
    // Five bits a channel: 32 * 32 * 32, the precision the palette is built at.
    // The buckets cost 256 KB however many pictures are kept, so a long recording
    // is only its own frames.
    private const int ColourBits = 5;
    /// <summary>
    /// 5 bits a channel gives 15 bits, so Bins is 32768 and a bin index always fits in the
    /// histogram and the colour map.
    /// </summary>
    private const int Bins = 1 << (ColourBits * 3);

    private readonly List<byte[]> _frames = [];
    private readonly List<int> _delays = [];
    private readonly long[] _histogram = new long[Bins];

    public GifEncoder(int width, int height)
    {
        if (width is < 1 or > 65535 || height is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(width),
                "A GIF is 1 to 65535 pixels each way.");
        }

        Width = width;
        Height = height;
    }

    public int Width { get; }
    public int Height { get; }
    public int Count => _frames.Count;

    /// <summary> The pictures' size before the GIF's own compression, for the save to report. </summary>
    public long Bytes => (long)_frames.Count * Width * Height * 3;

    /// <summary>
    /// Keeps a picture as three bytes a pixel and counts its colours, so the
    /// palette is the animation's own.
    /// </summary>
    /// <param name="centiseconds">
    /// How long the picture stays, in 1/100 s: the unit the format itself works in,
    /// anything under 20 ms drawn as 20 (a zero delay is what browsers turn into
    /// 100 ms or so).
    /// </param>
    public unsafe void Add(nint bgra, int stride, int centiseconds)
    {
        // Each picture keeps its own copy, because the caller's buffer is read only during this
        // call.
        var rgb = new byte[Width * Height * 3];

        for (var y = 0; y < Height; y++)
        {
            // The row offset is computed in long so that a tall picture with a wide stride does
            // not overflow int before it is added to the pointer.
            var row = new ReadOnlySpan<byte>((void*)(bgra + (nint)((long)y * stride)), Width * 4);
            var at = y * Width * 3;

            for (var x = 0; x < Width; x++)
            {
                var red = row[x * 4 + 2];
                var green = row[x * 4 + 1];
                var blue = row[x * 4];

                rgb[at++] = red;
                rgb[at++] = green;
                rgb[at++] = blue;
                // The histogram is counted as each picture arrives, so Write never rescans the
                // frames to build the palette.
                _histogram[Bin(red, green, blue)]++;
            }
        }

        _frames.Add(rgb);
        // The delay never drops below 2 centiseconds. For example, 0 or 1 is stored as 2, which is
        // 20 ms.
        _delays.Add(Math.Max(2, centiseconds));
    }

    /// <param name="loop">
    /// Write the animation in a loop ("repeat") rather than once: Netscape's
    /// application extension, which every browser and viewer reads as zero meaning
    /// forever.
    /// </param>
    public void Write(Stream target, bool loop, bool dither,
        IProgress<double>? progress = null, CancellationToken cancellation = default)
    {
        if (_frames.Count == 0)
        {
            throw new InvalidOperationException("A GIF needs at least one picture.");
        }

        // One table for every picture, and a map from the 5-bit colour to its
        // nearest entry so a picture's pixels need one look-up each.
        var palette = MedianCut(_histogram, 256);
        // This map is built once for the whole animation: 32768 look-ups against at most 256
        // entries, whatever the number of frames.
        var colourMap = NearestForEachBin(palette);

        using var output = new BinaryWriter(target, Encoding.ASCII, leaveOpen: true);
        output.Write("GIF89a"u8);
        output.Write((ushort)Width);
        output.Write((ushort)Height);
        // 0xF7 sets the global table flag, a colour resolution of 7 (8 bits) and a table size
        // field of 7, meaning 2^(7+1) = 256 entries. The loop below must therefore always write
        // 256 entries.
        output.Write((byte)0xF7);        // Global table present, 8 bit colour, 256 entries
        output.Write((byte)0);           // Background takes whatever the pictures do not cover
        output.Write((byte)0);           // Square pixels

        for (var index = 0; index < 256; index++)
        {
            // Median cut can return fewer than 256 colours. The unused slots are padded with black
            // so the table keeps the length the header declares.
            var colour = index < palette.Count ? palette[index] : (R: 0, G: 0, B: 0);
            output.Write((byte)colour.R);
            output.Write((byte)colour.G);
            output.Write((byte)colour.B);
        }

        if (loop)
        {
            output.Write([0x21, 0xFF, 11]);
            output.Write("NETSCAPE2.0"u8);
            // The sub-block holds id 1 and a loop count of 0 (little-endian), then the block
            // terminator.
            output.Write([3, 1, 0, 0, 0]);
        }

        // Each picture that changes something writes only that something, at the
        // place it goes. A picture that changes nothing is not written: its delay
        // is added to the picture before it, which stays on screen that much longer.
        (int X, int Y, int Width, int Height, byte[] Indexed)? pending = null;
        byte[]? previous = null;
        var pendingDelay = 0;

        for (var frame = 0; frame < _frames.Count; frame++)
        {
            cancellation.ThrowIfCancellationRequested();

            var indexed = Map(_frames[frame], palette, colourMap, dither);
            // The first picture is always written whole. Every later one is compared with the last
            // picture that was actually written.
            var changed = previous is null ? ((int X, int Y, int Width, int Height)?)(0, 0, Width, Height) : ChangedArea(previous, indexed);

            // A picture identical to the one before it only lengthens that one's delay. For
            // example, delays 5, 5 and 5 where the second matches the first give frames of 10 and
            // 5.
            if (changed is not { } area)
            {
                pendingDelay += _delays[frame];
                progress?.Report((frame + 1.0) / _frames.Count);
                continue;
            }

            if (pending is not null)
            {
                // A frame is held back until the next change is found, because its delay is not
                // final until then.
                WriteFrame(output, pending.Value, pendingDelay);
            }

            var (x, y, width, height) = area;
            pending = (x, y, width, height, Crop(indexed, x, y, width, height));
            pendingDelay = _delays[frame];
            // The previous picture only moves forward on a written frame, so skipped pictures are
            // compared against what is on screen.
            previous = indexed;

            progress?.Report((frame + 1.0) / _frames.Count);
        }

        if (pending is not null)
        {
            WriteFrame(output, pending.Value, pendingDelay);
        }

        output.Write((byte)0x3B);        // End of the data
    }

    private void WriteFrame(BinaryWriter output, (int X, int Y, int Width, int Height, byte[] Indexed) frame, int delay)
    {
        // A graphic control extension: the picture's delay, What to do before the
        // next one with "leave it" (which is what lets a picture that changes
        // only part of the screen draw over the one before it), and transparency off.
        output.Write([0x21, 0xF9, 4, 0x04]);
        // The delay field is 16 bits. Merged delays above 65535 centiseconds are capped.
        output.Write((ushort)Math.Min(65535, delay));
        output.Write((byte)0);
        output.Write((byte)0);

        // An image descriptor for the changed rectangle, no local table, not
        // interlaced, then its pixels, broken as the format demands.
        output.Write((byte)0x2C);
        output.Write((ushort)frame.X);
        output.Write((ushort)frame.Y);
        output.Write((ushort)frame.Width);
        output.Write((ushort)frame.Height);
        output.Write((byte)0);
        output.Write((byte)8);           // Minimum code size for an 8 bit table

        var data = Lzw(frame.Indexed);

        for (var sent = 0; sent < data.Length; sent += 255)
        {
            var chunk = Math.Min(255, data.Length - sent);
            output.Write((byte)chunk);
            output.Write(data, sent, chunk);
        }

        output.Write((byte)0);           // End of the picture's pixels
    }

    // --- colours --------------------------------------------------------------------------

    private static int Bin(int r, int g, int b) => (r >> (8 - ColourBits)) << (2 * ColourBits)
        | (g >> (8 - ColourBits)) << ColourBits
        | (b >> (8 - ColourBits));

    /// <summary> The middle of a colour's 5-bit bucket, so the palette reproduces it. </summary>
    private static (int R, int G, int B) BinColour(int bin)
    {
        // The half is 4 for 5-bit buckets, so bucket value 3 reproduces as 3*8+4 = 28, the centre
        // of 24..31.
        const int half = 1 << (8 - ColourBits - 1);

        return ((((bin >> (2 * ColourBits)) & 31) << (8 - ColourBits)) + half,
               (((bin >> ColourBits) & 31) << (8 - ColourBits)) + half,
               ((bin & 31) << (8 - ColourBits)) + half);
    }

    /// <summary>
    /// Median cut over the colour boxes the pictures actually used: repeatedly the
    /// box with the most to spend is cut across its widest channel at its median
    /// (by pixel count), so the colours the animation uses spread over 256 entries
    /// instead of being crushed into a fixed grain. Each box's average colour
    /// (weighted by how often its colours appear) is the entry.
    /// </summary>
    private static List<(int R, int G, int B)> MedianCut(long[] histogram, int colours)
    {
        var nonEmpty = Enumerable.Range(0, Bins).Where(bin => histogram[bin] > 0).ToArray();
        var boxes = new List<int[]> { nonEmpty };

        while (boxes.Count < colours)
        {
            // The box with the most to spend: its weighted spread along its widest
            // channel times the square root of how many pixels it holds.
            var chosen = -1;
            var best = 0L;
            var bestChannel = 0;

            for (var boxIndex = 0; boxIndex < boxes.Count; boxIndex++)
            {
                // A box with a single bin cannot be split, so it is never chosen.
                if (boxes[boxIndex].Length < 2) continue;

                var (channel, range) = WidestChannel(boxes[boxIndex]);
                var count = boxes[boxIndex].Sum(bin => histogram[bin]);
                // The square root damps the pixel count, so a large flat area does not take every
                // cut away from a small colourful one.
                var spend = range * (long)Math.Sqrt(count);

                if (spend > best)
                {
                    chosen = boxIndex;
                    best = spend;
                    bestChannel = channel;
                }
            }

            // When no box can be split, the loop stops with fewer than `colours` boxes.
            if (chosen < 0) break;

            var box = boxes[chosen].OrderBy(bin => Channel(bin, bestChannel)).ToArray();
            var weight = box.Sum(bin => histogram[bin]);
            var spent = 0L;
            var cut = 1;

            // The cut stops at Length-1 and starts at 1, so both halves always keep at least one
            // bin.
            for (var index = 0; index < box.Length - 1; index++)
            {
                spent += histogram[box[index]];
                cut = index + 1;
                // The box is cut at the first bin where the running pixel count reaches half of
                // the box's weight.
                if (spent * 2 >= weight) break;
            }

            boxes[chosen] = box[..cut];
            boxes.Add(box[cut..]);
        }

        var palette = new List<(int R, int G, int B)>();

        foreach (var box in boxes.Where(box => box.Length > 0))
        {
            double red = 0, green = 0, blue = 0, weight = 0;

            foreach (var bin in box)
            {
                var colour = BinColour(bin);
                var pixels = (double)histogram[bin];

                red += colour.R * pixels;
                green += colour.G * pixels;
                blue += colour.B * pixels;
                weight += pixels;
            }

            palette.Add(((int)Math.Round(red / weight), (int)Math.Round(green / weight), (int)Math.Round(blue / weight)));
        }

        if (palette.Count == 0)
        {
            // With no pixels counted, the palette still gets one entry, so Nearest always has
            // something to return.
            palette.Add((0, 0, 0));
        }

        return palette;
    }

    private static int Channel(int bin, int channel) => (bin >> ((2 - channel) * ColourBits)) & 31;

    private static (int Channel, int Range) WidestChannel(int[] box)
    {
        var widest = (Channel: 0, Range: -1);

        for (var channel = 0; channel < 3; channel++)
        {
            // The box's extent along this channel, weighted as Nearest weighs the
            // channel's differences.
            var low = int.MaxValue;
            var high = int.MinValue;

            foreach (var bin in box)
            {
                var value = Channel(bin, channel);
                low = Math.Min(low, value);
                high = Math.Max(high, value);
            }

            // These weights are 3, 4 and 2, the same as in Nearest's distance, so boxes are split
            // along the channel the matching step is most sensitive to.
            var weight = channel switch { 0 => 3, 1 => 4, _ => 2 };
            var range = (high - low) * weight;

            if (range > widest.Range)
            {
                widest = (channel, range);
            }
        }

        return widest;
    }

    /// <summary> The palette entry each of the 32768 possible colours is nearest to. </summary>
    private static byte[] NearestForEachBin(List<(int R, int G, int B)> palette)
    {
        var map = new byte[Bins];

        for (var bin = 0; bin < Bins; bin++)
        {
            var colour = BinColour(bin);
            map[bin] = Nearest(palette, colour.R, colour.G, colour.B);
        }

        return map;
    }

    private static byte Nearest(List<(int R, int G, int B)> palette, int r, int g, int b)
    {
        var best = 0;
        var bestDistance = int.MaxValue;

        for (var index = 0; index < palette.Count; index++)
        {
            var (pr, pg, pb) = palette[index];
            // Weighted distance: green counts most, blue least.
            var distance = 3 * (pr - r) * (pr - r)
                + 4 * (pg - g) * (pg - g)
                + 2 * (pb - b) * (pb - b);

            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = index;
            }
        }

        return (byte)best;
    }

    // --- mapping ----------------------------------------------------------------------------

    /// <summary>
    /// The picture as the table's indices: each pixel read through the nearest
    /// colour map, with Floyd-Steinberg error diffusion when dithering is asked for.
    /// </summary>
    private byte[] Map(byte[] rgb, List<(int R, int G, int B)> palette, byte[] nearest, bool dither)
    {
        var indexed = new byte[Width * Height];

        if (!dither)
        {
            for (var pixel = 0; pixel < indexed.Length; pixel++)
            {
                indexed[pixel] = nearest[Bin(rgb[pixel * 3], rgb[pixel * 3 + 1], rgb[pixel * 3 + 2])];
            }

            return indexed;
        }

        // Floyd-Steinberg: each pixel's error (the colour it got against the colour
        // it was asked for) is pushed to the pixels not yet decided, weighted
        // 7/16 right, 3/16 below-left, 5/16 below and 1/16 below-right, so a colour
        // between two table entries comes out as a mix of them.
        var error = new int[2, (Width + 2) * 3];

        for (var y = 0; y < Height; y++)
        {
            var row = y & 1;
            var next = row ^ 1;

            for (var cell = 0; cell < (Width + 2) * 3; cell++)
            {
                // The next row is cleared before it collects the error spread from this row.
                error[next, cell] = 0;
            }

            for (var x = 0; x < Width; x++)
            {
                var source = (y * Width + x) * 3;
                var at = (x + 1) * 3;
                // The error is stored multiplied by 16 (the weights in Spread are 7, 3, 5 and 1),
                // so it is divided by 16 here when applied.
                var r = Math.Clamp(rgb[source] + error[row, at] / 16, 0, 255);
                var g = Math.Clamp(rgb[source + 1] + error[row, at + 1] / 16, 0, 255);
                var b = Math.Clamp(rgb[source + 2] + error[row, at + 2] / 16, 0, 255);
                var entry = nearest[Bin(r, g, b)];

                indexed[y * Width + x] = entry;

                var (er, eg, eb) = palette[entry];

                Spread(error, row, next, at, r - er, 0);
                Spread(error, row, next, at, g - eg, 1);
                Spread(error, row, next, at, b - eb, 2);
            }
        }

        return indexed;
    }

    private static void Spread(int[,] errors, int row, int next, int e, int error, int channel)
    {
        errors[row, e + 3 + channel] += error * 7;
        errors[next, e - 3 + channel] += error * 3;
        errors[next, e + channel] += error * 5;
        errors[next, e + 3 + channel] += error;
    }

    /// <summary> The smallest rectangle of pixels the two pictures differ in. </summary>
    private (int X, int Y, int Width, int Height)? ChangedArea(byte[] before, byte[] now)
    {
        var left = Width;
        var right = -1;
        var top = Height;
        var bottom = -1;

        for (var y = 0; y < Height; y++)
        {
            var row = y * Width;

            for (var x = 0; x < Width; x++)
            {
                // The comparison is done on palette indices, not RGB, so colours that map to the
                // same entry do not count as a change.
                if (before[row + x] == now[row + x])
                {
                    continue;
                }

                left = Math.Min(left, x);
                right = Math.Max(right, x);
                top = Math.Min(top, y);
                bottom = Math.Max(bottom, y);
            }
        }

        // This returns null when nothing differs. Otherwise it returns the inclusive bounds as a
        // size. For example, a change at columns 3 to 5 gives a width of 3.
        return right < 0 ? null : (left, top, right - left + 1, bottom - top + 1);
    }

    private byte[] Crop(byte[] indexed, int left, int top, int width, int height)
    {
        if (left == 0 && top == 0 && width == Width && height == Height)
        {
            // A full-frame area returns the same array, with no copy.
            return indexed;
        }

        var rectangle = new byte[width * height];

        for (var y = 0; y < height; y++)
        {
            Array.Copy(indexed, (top + y) * Width + left, rectangle, y * width, width);
        }

        return rectangle;
    }

    // --- LZW ----------------------------------------------------------------------------------

    /// <summary>
    /// GIF's compression over the 256 entry table: codes a little wider as the
    /// dictionary grows, a clear (256) whenever it would overflow 4096 entries, and
    /// the stream closed with 257.
    /// </summary>
    private static byte[] Lzw(byte[] pixels)
    {
        var output = new MemoryStream();
        var bits = 0;
        var buffered = 0;
        var size = 9;

        void Emit(int code)
        {
            // Codes are packed least significant bit first, as GIF requires. Whole bytes are
            // flushed as soon as 8 bits are available.
            buffered |= code << bits;
            bits += size;

            while (bits >= 8)
            {
                output.WriteByte((byte)buffered);
                buffered >>= 8;
                bits -= 8;
            }
        }

        // 256 is the clear code and 257 is the end code, so new dictionary entries start at 258.
        var next = 258;
        var build = new Dictionary<int, int>(4096);
        Emit(256);

        int prefix = pixels[0];

        for (var cursor = 1; cursor < pixels.Length; cursor++)
        {
            var colour = pixels[cursor];
            // The key is the prefix code shifted above the 8-bit pixel value. This key is unique
            // because codes stay below 4096.
            var key = (prefix << 8) | colour;

            if (build.TryGetValue(key, out var longer))
            {
                prefix = longer;
                continue;
            }

            Emit(prefix);

            if (next < 4096)
            {
                build[key] = next++;

                if (next > (1 << size) && size < 12)
                {
                    size++;
                }
            }
            else
            {
                // When the dictionary is full, a clear code is sent and everything resets to 9-bit
                // codes.
                Emit(256);
                build.Clear();
                next = 258;
                size = 9;
            }

            prefix = colour;
        }

        Emit(prefix);
        Emit(257);

        // The final partial byte is written, with its unused high bits set to zero.
        if (bits > 0)
        {
            output.WriteByte((byte)buffered);
        }

        return output.ToArray();
    }
}
