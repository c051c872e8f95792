using System.Net.Http;
using System.Text.RegularExpressions;
using Lucent.Library;
using Lucent.Radio;

namespace Lucent.Streaming;

/// <summary>
/// Looks for a larger copy of the cover a remote app showed. Each service serves its covers at a
/// few sizes named in the link, so the link is rewritten to the larger sizes, largest first, and
/// the first picture that comes back wider than the one shown is taken.
/// </summary>
public sealed class SharperCover(HttpClient http)
{
    /// <summary>A cover at least this wide fills the artwork at the size the screen shows it.</summary>
    private const int SharpWidth = 1000;

    /// <summary>Larger than this is not a cover.</summary>
    private const int MaxBytes = 8000000;

    /// <summary>Spotify's size codes, smallest first, after the kind of picture they belong to.</summary>
    private static readonly Dictionary<string, string[]> SpotifySizes = new()
    {
        ["ab67616d"] = ["00004851", "00001e02", "0000b273", "000082c1"],
        ["ab676563"] = ["00005f1f", "0000f68d", "0000ba8a"],
        ["ab676161"] = ["00005174", "0000f178", "0000e5eb"],
    };

    private static readonly int[] TidalSizes = [80, 160, 320, 640, 1280];
    private static readonly int[] PandoraSizes = [90, 130, 500, 1080];
    private static readonly string[] YouTubeSizes = ["default", "mqdefault", "hqdefault", "sddefault", "maxresdefault"];
    private static readonly string[] SoundCloudSizes = ["mini", "tiny", "small", "badge", "t67x67", "large", "t500x500"];

    /// <summary>Whether the picture is already wide enough that no sharper one is worth looking for.</summary>
    public static bool IsSharp(byte[] picture) => ImageFormats.WidthOf(picture) >= SharpWidth;

    /// <summary>
    /// The links to larger copies of the cover at <paramref name="url"/>, largest first, without
    /// the query string; nothing for a link already at its largest or from a service not known here.
    /// </summary>
    public static IEnumerable<string> LargerCopies(string url)
    {
        int query = url.IndexOf('?');
        if (query >= 0) url = url[..query];

        Match match;
        if ((match = Regex.Match(url, @"^(https://i\.scdn\.co/image/)([0-9a-f]{8})([0-9a-f]{8})([0-9a-f]+)$")).Success)
        {
            if (!SpotifySizes.TryGetValue(match.Groups[2].Value, out var sizes)) return [];
            int at = Array.IndexOf(sizes, match.Groups[3].Value);
            if (at < 0) return [];
            return sizes[(at + 1)..].Reverse().Select(size => match.Groups[1].Value + match.Groups[2].Value + size + match.Groups[4].Value).ToList();
        }
        if ((match = Regex.Match(url, @"^(https://[^/]*mzstatic\.com/.*/)(\d+)x(\d+)(\w*)\.(jpg|png|webp)$")).Success)
        {
            return int.Parse(match.Groups[2].Value) < 1200
                ? [$"{match.Groups[1].Value}1200x1200{match.Groups[4].Value}.{match.Groups[5].Value}"]
                : [];
        }
        if ((match = Regex.Match(url, @"^(https://resources\.tidal\.com/images/.*/)(\d+)x(\d+)\.jpg$")).Success)
        {
            int width = int.Parse(match.Groups[2].Value);
            return TidalSizes.Where(size => size > width).Reverse().Select(size => $"{match.Groups[1].Value}{size}x{size}.jpg").ToList();
        }
        if ((match = Regex.Match(url, @"^(https://[^/]*p-cdn\.com/.*_)(\d+)W_(\d+)H\.jpg$")).Success)
        {
            int width = int.Parse(match.Groups[2].Value);
            return PandoraSizes.Where(size => size > width).Reverse().Select(size => $"{match.Groups[1].Value}{size}W_{size}H.jpg").ToList();
        }
        if ((match = Regex.Match(url, @"^(https://[^/]*googleusercontent\.com/.*=)w(\d+)-h(\d+)(.*)$")).Success)
        {
            return int.Parse(match.Groups[2].Value) < 1200
                ? [$"{match.Groups[1].Value}w1200-h1200{match.Groups[4].Value}"]
                : [];
        }
        if ((match = Regex.Match(url, @"^(https://i\d*\.ytimg\.com/vi/[^/]+/)(\w+)\.jpg$")).Success)
        {
            int at = Array.IndexOf(YouTubeSizes, match.Groups[2].Value);
            return at < 0 ? [] : YouTubeSizes[(at + 1)..].Reverse().Select(size => $"{match.Groups[1].Value}{size}.jpg").ToList();
        }
        if ((match = Regex.Match(url, @"^(https://i\d*\.sndcdn\.com/.*-)(\w+)\.(jpg|png)$")).Success)
        {
            int at = Array.IndexOf(SoundCloudSizes, match.Groups[2].Value);
            return at < 0 ? [] : SoundCloudSizes[(at + 1)..].Reverse().Select(size => $"{match.Groups[1].Value}{size}.{match.Groups[3].Value}").ToList();
        }
        return [];
    }

    /// <summary>
    /// A cover of the track wider than <paramref name="shown"/>, or null when none is found or the
    /// one shown is already sharp.
    /// </summary>
    public async Task<byte[]?> FindAsync(RemoteTrack track, byte[]? shown, CancellationToken cancel)
    {
        if (shown is not null && IsSharp(shown)) return null;
        int width = shown is null ? 0 : ImageFormats.WidthOf(shown);
        if (track.ArtworkUrl is not { } url) return null;
        foreach (var larger in LargerCopies(url))
        {
            var picture = await DownloadAsync(larger, cancel);
            if (picture is not null && ImageFormats.WidthOf(picture) > width) return picture;
        }
        return null;
    }

    /// <summary>The picture at the address, or null when it isn't there.</summary>
    private async Task<byte[]?> DownloadAsync(string url, CancellationToken cancel)
    {
        try { return await StationArt.DownloadAsync(http, url, MaxBytes, cancel); }
        catch (Exception) when (!cancel.IsCancellationRequested) { return null; }
    }
}
