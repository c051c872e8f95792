using Avalonia.Media.Imaging;

namespace Lucent.Mac.Library;

/// <summary>
/// A track's cover art, decoded once for display.
/// </summary>
public sealed class CoverImage
{
    public CoverImage(Bitmap image, byte[] data, string mimeType, int pixelWidth, int pixelHeight, string? filePath)
    {
        Image = image;
        Data = data;
        MimeType = mimeType;
        PixelWidth = pixelWidth;
        PixelHeight = pixelHeight;
        FilePath = filePath;
    }

    public Bitmap Image { get; }
    public byte[] Data { get; }
    public string MimeType { get; }
    public int PixelWidth { get; }
    public int PixelHeight { get; }

    /// <summary>The file the art came from, if it has one.</summary>
    public string? FilePath { get; }

    /// <summary>
    /// For example, 1200 × 1200.
    /// </summary>
    public string SizeText => $"{PixelWidth} × {PixelHeight}";
}
