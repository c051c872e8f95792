namespace Lucent.ClassicSkins;

/// <summary>A decoded skin image: its pixels, as ARGB, and its size.</summary>
public sealed class SkinImage {
    public SkinImage(int width, int height, uint[] pixels) {
        // The buffer must hold exactly one pixel per position, so 2 by 3 needs six.
        if (width <= 0 || height <= 0 || pixels.Length != width * height)
            throw new ArgumentException("The pixels don't match the size.");
        Width = width;
        Height = height;
        Pixels = pixels;
    }

    public int Width { get; }
    public int Height { get; }

    /// <summary>The pixels, ARGB and row by row.</summary>
    public uint[] Pixels { get; }

    /// <summary>
    /// The indexer doesn't check its bounds; x past the width reads into the next row.
    /// </summary>
    public uint this[int x, int y] => Pixels[y * Width + x];
}
