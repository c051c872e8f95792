using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Lucent.Mac.Windows;

/// <summary>
/// The small covers shown in the lists, decoded once per file or address and kept. While a long glide
/// runs through a list the covers are held: rows ask, and are answered once the glide lets go.
/// </summary>
public static class Thumbnails
{
    /// <summary>The width covers are decoded to.</summary>
    public const int Pixels = 96;

    private static readonly Dictionary<string, Bitmap?> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<(string Key, Func<Bitmap?> Load, Action<Bitmap?> Done)> Waiting = [];
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static int s_holds;

    /// <summary>Sets the cover shown for a key, as the screenshots do with made-up covers.</summary>
    public static void Preview(string key, Bitmap image) => Cache[key] = image;

    /// <summary>Drops the covers of files whose tags changed, so they are read again.</summary>
    public static void Forget(IEnumerable<string> paths)
    {
        foreach (string path in paths) Cache.Remove(path);
    }

    public static void Hold() => s_holds++;

    public static void Release()
    {
        if (s_holds > 0 && --s_holds == 0)
        {
            var waiting = Waiting.ToList();
            Waiting.Clear();
            foreach (var (key, load, done) in waiting) Get(key, load, done);
        }
    }

    /// <summary>The cover of a file, from its tags.</summary>
    public static void ForFile(string path, Action<Bitmap?> done) => Get(path, () =>
    {
        using var file = TagLib.File.Create(path);
        return file.Tag.Pictures.FirstOrDefault() is { } picture ? Decode(picture.Data.Data) : null;
    }, done);

    /// <summary>The cover at a web address, as streaming services give them.</summary>
    public static void ForUrl(string url, Action<Bitmap?> done) => Get(url,
        () => Decode(Http.GetByteArrayAsync(url).GetAwaiter().GetResult()), done);

    private static Bitmap Decode(byte[] data)
    {
        using var stream = new MemoryStream(data);
        return Bitmap.DecodeToWidth(stream, Pixels);
    }

    private static void Get(string key, Func<Bitmap?> load, Action<Bitmap?> done)
    {
        if (Cache.TryGetValue(key, out var known)) { done(known); return; }
        if (s_holds > 0) { Waiting.Add((key, load, done)); return; }
        Task.Run(() =>
        {
            Bitmap? image;
            try { image = load(); }
            catch (Exception) { image = null; }
            Dispatcher.UIThread.Post(() =>
            {
                Cache[key] = image;
                done(image);
            });
        });
    }
}
