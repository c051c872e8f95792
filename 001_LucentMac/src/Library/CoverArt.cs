using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Lucent.Library;
using SkiaSharp;

namespace Lucent.Mac.Library;

/// <summary>
/// A track's cover art: read from the file's own pictures or from an image beside it, decoded
/// for display at a given size, and made small enough to embed.
/// </summary>
public static class CoverArt
{
    /// <summary>The longest side an embedded picture keeps; larger pictures are shrunk to it.</summary>
    public const int MaxEmbedPixels = 1400;

    public static IReadOnlyList<string> ImageExtensions { get; } = [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp"];

    /// <summary>Pictures beside a track that count as its cover, in the order they are tried.</summary>
    private static readonly string[] FolderNames = ["cover", "folder", "front", "album"];

    public static bool IsImageFile(string path) =>
        ImageExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Decodes a picture no wider than maxPixels (0 keeps its own size). The size reported is the
    /// picture's own. Null when the data isn't a picture.
    /// </summary>
    public static CoverImage? Decode(byte[] data, int maxPixels, string? mimeType = null, string? filePath = null)
    {
        try
        {
            using var codec = SKCodec.Create(new MemoryStream(data));
            if (codec is null) return null;
            var (width, height) = (codec.Info.Width, codec.Info.Height);
            using var stream = new MemoryStream(data);
            var image = maxPixels > 0 && Math.Max(width, height) > maxPixels
                ? width >= height
                    ? Bitmap.DecodeToWidth(stream, maxPixels)
                    : Bitmap.DecodeToHeight(stream, maxPixels)
                : new Bitmap(stream);
            return new CoverImage(image, data, mimeType ?? ImageFormats.MimeTypeOf(data), width, height, filePath);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The front cover in the file (else its first picture), else a cover image in its folder.</summary>
    public static CoverImage? LoadForTrack(string path, int maxPixels, CancellationToken token = default)
    {
        try
        {
            var pictures = TrackTags.Read(path).Pictures;
            var picture = pictures.FirstOrDefault(p => p.Type == TagLib.PictureType.FrontCover) ?? pictures.FirstOrDefault();
            token.ThrowIfCancellationRequested();
            if (picture is not null && Decode(picture.Data, maxPixels, picture.MimeType) is { } embedded) return embedded;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
        }

        var folder = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return null;
        var files = Directory.EnumerateFiles(folder).Where(IsImageFile).ToList();
        foreach (var name in FolderNames)
            foreach (var file in files.Where(f => Path.GetFileNameWithoutExtension(f).Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                token.ThrowIfCancellationRequested();
                if (Decode(File.ReadAllBytes(file), maxPixels, null, file) is { } found) return found;
            }
        return null;
    }

    public static Task<CoverImage?> LoadForTrackAsync(string path, int maxPixels, CancellationToken token) =>
        Task.Run(() => LoadForTrack(path, maxPixels, token), token);

    public static byte[] EncodeJpeg(Bitmap bitmap, int quality)
    {
        var size = bitmap.PixelSize;
        var stride = size.Width * 4;
        var pixels = Marshal.AllocHGlobal(stride * size.Height);
        try
        {
            bitmap.CopyPixels(new PixelRect(size), pixels, stride * size.Height, stride);
            return EncodeJpeg(pixels, size.Width, size.Height, stride, quality);
        }
        finally
        {
            Marshal.FreeHGlobal(pixels);
        }
    }

    /// <summary>Encodes premultiplied BGRA pixels as JPEG.</summary>
    public static byte[] EncodeJpeg(IntPtr pixels, int width, int height, int stride, int quality)
    {
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var image = SKImage.FromPixelCopy(info, pixels, stride);
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, quality);
        return data.ToArray();
    }

    /// <summary>
    /// The picture as it goes into a file: kept as it is when small enough, otherwise shrunk to
    /// MaxEmbedPixels on its longest side and stored as JPEG. Throws when the data isn't a picture.
    /// </summary>
    public static EmbeddableImage PrepareForEmbedding(byte[] data)
    {
        using var original = SKBitmap.Decode(data) ?? throw new InvalidDataException("Not a picture.");
        var (width, height) = (original.Width, original.Height);
        if (Math.Max(width, height) <= MaxEmbedPixels)
            return new EmbeddableImage(data, ImageFormats.MimeTypeOf(data), false, width, height);

        var scale = (double)MaxEmbedPixels / Math.Max(width, height);
        var target = new SKImageInfo(Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
        using var shrunk = original.Resize(target, SKFilterQuality.High);
        using var image = SKImage.FromBitmap(shrunk);
        using var jpeg = image.Encode(SKEncodedImageFormat.Jpeg, 90);
        return new EmbeddableImage(jpeg.ToArray(), "image/jpeg", true, width, height);
    }
}
