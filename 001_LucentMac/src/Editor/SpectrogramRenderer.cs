/*
 * Renders one channel of an audio buffer into a spectrogram bitmap for a visible range, one pixel
 * column per slice of samplesPerPixel samples. Parallel.For spreads the columns over worker
 * threads; each worker keeps its own FFT and scratch arrays, and each column writes only its own
 * pixels in a shared array. The pixels are then copied row by row into a WriteableBitmap. Rows sit
 * on a log frequency axis from 20 Hz up to half the sample rate, which Frequency computes and
 * Height inverts.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Lucent.Audio;
using Lucent.Editor;
using Lucent.Editor.Dsp;

namespace Lucent.Mac.Editor;

/// <summary>
/// Paints a channel's spectrogram for the visible range, at the editor's zoom, on worker threads — the FFTs
/// and the pixels are independent per column. The palette is magma.
/// </summary>
public sealed class SpectrogramRenderer
{
    public const double LowestHz = 20;
    public const double FloorDb = -110;

    /// <summary>
    /// Built once: 256 opaque colours, indexed by a level from 0 to 1 scaled to 0–255.
    /// </summary>
    static readonly uint[] Palette = BuildPalette();

    /// <param name="samplesPerPixel">A column covers the span at up to four offsets and averages their power.</param>
    public static Image Render(AudioBuffer audio, int channel, double viewStart, double samplesPerPixel, int width, int height, CancellationToken cancellation)
    {
        width = Math.Max(1, width);
        height = Math.Max(1, height);
        var rate = audio.SampleRate;
        // Doubling the FFT size above 64 kHz keeps the bin width about the same, e.g. 48000/2048
        // and 96000/4096 both give about 23.4 Hz.
        var size = rate > 64_000 ? 4096 : 2048;
        var bins = size / 2;
        var highest = rate / 2.0;
        var rowLow = new double[height];
        var rowHigh = new double[height];
        // Each row's frequency band, as fractional FFT bin indices (Hz / rate * size); row 0 is
        // the top row and reaches up to half the sample rate.
        for (var y = 0; y < height; y++)
        {
            var hi = Frequency(height - y, height, highest);
            var lo = Frequency(height - y - 1, height, highest);
            rowLow[y] = lo / rate * size;
            rowHigh[y] = hi / rate * size;
        }
        var window = AudioAnalysis.Hann(size);
        var reference = window.Sum() / 2; // a full-scale sine has this amplitude in its bin
        var pixels = new uint[width * height];
        var samples = audio.Channels[channel];

        var options = new ParallelOptions { CancellationToken = cancellation };
        // The pixel array is shared, but column x writes only indices y * width + x, so workers
        // never touch the same entry; a cancelled token makes Parallel.For throw
        // OperationCanceledException.
        Parallel.For(0, width, options,
            () => (fft: new Fft(size), real: new double[size], imaginary: new double[size], power: new double[bins + 1]),
            (x, _, local) =>
            {
                var (fft, re, im, power) = local;
                Array.Clear(power);
                var start = viewStart + x * samplesPerPixel;
                // E.g. with size 2048, 4096 samples per pixel gives 4096 / 1024 = 4 hops, while
                // 512 gives 0.5, which is raised to 1.
                var hops = (int)Math.Clamp(samplesPerPixel / (size / 2.0), 1, 4); // 50 % overlap caps at four offsets
                var any = false;
                for (var h = 0; h < hops; h++)
                {
                    var mid = (long)(start + samplesPerPixel * (h + 0.5) / hops); // centred, so a tone dot lands on its column
                    // Hops whose centre falls outside the audio are skipped; windows that only
                    // overhang an edge are zero-padded below.
                    if (mid < 0 || mid >= samples.Length) continue;
                    any = true;
                    var offset = mid - size / 2;
                    for (var i = 0; i < size; i++)
                    {
                        var index = offset + i;
                        re[i] = index >= 0 && index < samples.Length ? samples[index] * window[i] : 0;
                        im[i] = 0;
                    }
                    fft.Transform(re, im, inverse: false);
                    // Dividing each hop by the hop count makes power the mean across hops.
                    for (var k = 0; k <= bins; k++) power[k] += (re[k] * re[k] + im[k] * im[k]) / hops;
                }
                // A column with no hop inside the audio keeps its zero pixels, which are fully
                // transparent.
                if (!any) return local;
                for (var y = 0; y < height; y++)
                {
                    var low = rowLow[y];
                    var high = rowHigh[y];
                    double magnitude;
                    // Rows spanning at least one bin take the strongest bin, so a narrow tone is
                    // not lost; narrower rows interpolate linearly between the two bins around the
                    // row's centre, capped at bins - 1 so index + 1 stays in range.
                    if (high - low >= 1)
                    {
                        magnitude = 0;
                        for (var k = (int)Math.Floor(low); k <= Math.Min(bins, (int)Math.Ceiling(high)); k++) magnitude = Math.Max(magnitude, power[k]);
                    }
                    else
                    {
                        var position = Math.Min(bins - 1.0, (low + high) / 2);
                        var index = (int)position;
                        magnitude = power[index] + (power[index + 1] - power[index]) * (position - index);
                    }
                    // Decibels relative to a full-scale sine, with 1e-30 keeping the logarithm
                    // finite; the level maps -110 dB to 0 and 0 dB to 1, e.g. -55 dB gives 0.5,
                    // which selects palette entry 127.
                    var db = 10 * Math.Log10(Math.Max(magnitude, 1e-30) / (reference * reference));
                    var level = Math.Clamp((db - FloorDb) / -FloorDb, 0, 1);
                    pixels[y * width + x] = Palette[(int)(level * (Palette.Length - 1))];
                }
                return local;
            },
            _ => { });
        // On a little-endian machine, a uint packed as 0xAARRGGBB is laid out in memory as B, G,
        // R, A, which matches Bgra8888.
        var bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using (var framebuffer = bitmap.Lock())
        {
            // The copy goes row by row because the framebuffer's RowBytes can exceed width * 4.
            for (var y = 0; y < height; y++)
                System.Runtime.InteropServices.Marshal.Copy(MemoryMarshal.AsBytes(pixels.AsSpan(y * width, width)).ToArray(),
                    0, framebuffer.Address + y * framebuffer.RowBytes, width * 4);
        }
        return new Image(bitmap, audio, channel, viewStart, samplesPerPixel, width, height);
    }

    /// <summary>Frequency of the row <paramref name="fromBottom"/> rows above the bottom edge, on a log axis from 20 Hz.</summary>
    public static double Frequency(double fromBottom, double height, double highest) =>
        LowestHz * Math.Pow(highest / LowestHz, fromBottom / height);

    /// <summary>Rows above the bottom edge to put a frequency on — the ruler's inverse.</summary>
    public static double Height(double frequency, double height, double highest) =>
        height * Math.Log(frequency / LowestHz) / Math.Log(highest / LowestHz);

    static uint[] BuildPalette()
    {
        // Magma at seven anchors, blended linearly between them.
        var anchors = new (double At, Avalonia.Media.Color Colour)[]
        {
            (0.00, Avalonia.Media.Color.FromRgb(0, 0, 4)),
            (0.20, Avalonia.Media.Color.FromRgb(27, 12, 65)),
            (0.40, Avalonia.Media.Color.FromRgb(93, 18, 110)),
            (0.58, Avalonia.Media.Color.FromRgb(156, 46, 127)),
            (0.74, Avalonia.Media.Color.FromRgb(225, 82, 79)),
            (0.88, Avalonia.Media.Color.FromRgb(251, 155, 6)),
            (1.00, Avalonia.Media.Color.FromRgb(252, 255, 164)),
        };
        var palette = new uint[256];
        for (var i = 0; i < palette.Length; i++)
        {
            var level = i / 255.0;
            // Finds the first anchor at or above the level; e.g. i = 128 gives a level of about
            // 0.502, which falls between the anchors at 0.40 and 0.58, with a weight of about
            // 0.57.
            var band = 1;
            while (band < anchors.Length - 1 && anchors[band].At < level) band++;
            var (atLow, low) = anchors[band - 1];
            var (atHigh, high) = anchors[band];
            var weight = (level - atLow) / (atHigh - atLow);
            byte Mix(byte a, byte b) => (byte)Math.Round(a + (b - a) * weight);
            // Full alpha goes in the top byte, then red, green and blue.
            palette[i] = 0xFF000000u | ((uint)Mix(low.R, high.R) << 16) | ((uint)Mix(low.G, high.G) << 8) | Mix(low.B, high.B);
        }
        return palette;
    }

    /// <summary>A spectrogram and how its columns were placed.</summary>
    public sealed record Image(Bitmap Bitmap, AudioBuffer Audio, int Channel, double ViewStart, double SamplesPerPixel, int Width, int Height);
}
