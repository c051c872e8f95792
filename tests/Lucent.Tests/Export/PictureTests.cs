/*
 * Tests the PNG writer and the GIF encoder on raw BGRA pixel buffers, and decodes what they
 * produce with SkiaSharp. Each buffer is pinned with a GCHandle so its address can be passed in.
 */
using System.Runtime.InteropServices;
using Lucent.Export;
using SkiaSharp;
using Xunit;

namespace Lucent.Tests.Export;

public class PictureTests
{
    /// <summary>A BGRA picture: red on the left half, blue on the right, and `shade` green throughout.</summary>
    private static byte[] Picture(int width, int height, byte shade)
    {
        var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                // Four bytes per pixel with rows packed and no padding, so the stride is width ×
                // 4.
                var at = (y * width + x) * 4;
                // In BGRA order byte 0 is blue and byte 2 is red, so the left half is red and the
                // right half is blue.
                pixels[at] = (byte)(x < width / 2 ? 0 : 255);
                pixels[at + 1] = shade;
                pixels[at + 2] = (byte)(x < width / 2 ? 255 : 0);
                pixels[at + 3] = 255;
            }
        return pixels;
    }

    [Fact]
    public void PngWriterWritesAPictureThatDecodes()
    {
        var pixels = Picture(40, 30, 0);
        using var png = new MemoryStream();
        // Pinning keeps the garbage collector from moving the array while the writer reads through
        // the pointer, and the handle is freed in finally.
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try { PngWriter.Write(png, handle.AddrOfPinnedObject(), 40, 30, 40 * 4); }
        finally { handle.Free(); }
        using var bitmap = SKBitmap.Decode(png.ToArray());
        Assert.Equal(40, bitmap.Width);
        Assert.Equal(30, bitmap.Height);
        // (5, 29) is bottom left and (35, 0) is top right, so both halves and both vertical edges
        // are checked.
        Assert.Equal(new SKColor(255, 0, 0), bitmap.GetPixel(5, 29));
        Assert.Equal(new SKColor(0, 0, 255), bitmap.GetPixel(35, 0));
    }

    [Fact]
    public void GifEncoderWritesEveryFrame()
    {
        var gif = new GifEncoder(32, 16);
        foreach (var shade in new byte[] { 0, 255 })
        {
            var pixels = Picture(32, 16, shade);
            var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try { gif.Add(handle.AddrOfPinnedObject(), 32 * 4, 10); }
            finally { handle.Free(); }
        }
        using var stream = new MemoryStream();
        gif.Write(stream, loop: true, dither: false);
        var bytes = stream.ToArray();
        // The GIF89a header at the start and the 0x3B trailer at the end mark a complete file.
        Assert.True(bytes.AsSpan(0, 6).SequenceEqual("GIF89a"u8));
        Assert.Equal(0x3B, bytes[^1]);
        using var codec = SKCodec.Create(new MemoryStream(bytes));
        Assert.Equal(2, codec.FrameCount);
        using var second = new SKBitmap(new SKImageInfo(32, 16, SKColorType.Bgra8888, SKAlphaType.Premul));
        // Frame index 1 is the second picture, which has full green, so its left half of red plus
        // green has to read as yellow.
        Assert.Equal(SKCodecResult.Success, codec.GetPixels(second.Info, second.GetPixels(), new SKCodecOptions(1)));
        var pixel = second.GetPixel(2, 2);
        Assert.InRange(pixel.Red, 200, 255);
        Assert.InRange(pixel.Green, 200, 255);
        Assert.InRange(pixel.Blue, 0, 60);
    }

    [Fact]
    public void GifEncoderRefusesNoPictures()
    {
        // Writing before any picture has been added throws.
        Assert.Throws<InvalidOperationException>(() => new GifEncoder(8, 8).Write(new MemoryStream(), false, false));
    }
}
