using TagLib;

namespace Lucent.Playlist;

public sealed class Track
{
    /// <summary>
    /// The extra audio details default to 0, meaning unknown, for items that are not read from a
    /// file.
    /// </summary>
    private Track(string path, string title, string artist, TimeSpan duration,
        int bitrate = 0, int sampleRate = 0, int channels = 0, string album = "")
    {
        Path = path;
        Title = title;
        Artist = artist;
        Album = album;
        Duration = duration;
        Bitrate = bitrate;
        SampleRate = sampleRate;
        Channels = channels;
    }

    public string Path { get; }

    public string Title { get; }
    public string Artist { get; }
    public string Album { get; }
    public TimeSpan Duration { get; }

    /// <summary>Nominal bitrate in kbps, 0 when unknown.</summary>
    public int Bitrate { get; }

    /// <summary>Sample rate in Hz, 0 when unknown.</summary>
    public int SampleRate { get; }

    /// <summary>Channel count, 0 when unknown.</summary>
    public int Channels { get; }

    /// <summary>The rest of the stored tags, or none when the file was never read.</summary>
    public TrackTagValues Tags { get; private init; } = TrackTagValues.None;

    /// <summary>A copy with the rest of the stored tags.</summary>
    public Track WithTags(TrackTagValues tags)
        => new(Path, Title, Artist, Duration, Bitrate, SampleRate, Channels, Album)
        {
            Tags = tags,
            CoverUrl = CoverUrl,
        };

    public bool IsStreamed => IsStreamedPath(Path);

    private const string SpotifySong = "spotify:track:";

    /// <summary>
    /// Ordinal comparison, so the prefix matches exactly whatever the culture; a null path counts
    /// as a file.
    /// </summary>
    public static bool IsStreamedPath(string path)
        => path != null && path.StartsWith(SpotifySong, StringComparison.Ordinal);

    /// <summary>The stored place of each item, left out for any that has no file on this machine.</summary>
    public static List<string> FilesOnly(IEnumerable<string> paths)
        => paths.Where(path => !IsStreamedPath(path)).ToList();

    /// <summary>The cover art of a Spotify item, as its catalog gave it.</summary>
    public string CoverUrl { get; private init; }

    public static Track ForSpotify(string uri, string title, string artist, string album,
        TimeSpan duration, string coverUrl = null)
        => new(uri, title, artist, duration, album: album) { CoverUrl = coverUrl };

    /// <summary>
    /// What the file's audio is like ("320 kbps  ·  44.1 kHz  ·  Stereo"), or an empty string
    /// when none of it is known.
    /// </summary>
    public string AudioDetails
    {
        get
        {
            var parts = new List<string>();
            if (Bitrate > 0) parts.Add($"{Bitrate} kbps");
            // Hertz shown as kHz with at most one decimal: 44100 gives "44.1 kHz", 48000 gives "48
            // kHz".
            if (SampleRate > 0) parts.Add($"{SampleRate / 1000.0:0.#} kHz");
            if (Channels > 0)
                parts.Add(Channels switch { 1 => "Mono", 2 => "Stereo", _ => $"{Channels} channels" });
            return string.Join("  ·  ", parts);
        }
    }

    /// <summary>"m:ss" under an hour, "h:mm:ss" from then on. Empty when the length isn't known yet.</summary>
    public string DurationText
        => Duration > TimeSpan.Zero ? TimeFormat.Format(Duration) : string.Empty;

    /// <summary>
    /// A station, which is named by what is playing on it at the time, the station itself,
    /// and the rate the stream is sent out at. It has no length.
    /// </summary>
    public static Track ForStation(string address, string title, string artist, string station, int bitrate)
        => new(address, title, artist, TimeSpan.Zero, bitrate, sampleRate: 0, channels: 0, album: station);

    /// <summary>
    /// A fixed four-minute length.
    /// </summary>
    internal static Track Sample(string path, string title, string artist, string album, TrackTagValues tags)
        => new(path, title, artist, TimeSpan.FromMinutes(4), album: album) { Tags = tags };

    /// <summary>
    /// Reads what the file's own tags say, falling back to its name when they say nothing.
    /// A file that <see cref="TagLib.File"/> cannot read is still added, under its name.
    /// </summary>
    public static Track FromFile(string path)
    {
        var name = System.IO.Path.GetFileNameWithoutExtension(path);
        try
        {
            using var file = TagLib.File.Create(path);
            // A blank title tag falls back to the file name with no extension, so the list never
            // shows an empty title.
            var title = string.IsNullOrWhiteSpace(file.Tag.Title) ? name : file.Tag.Title;
            var artist = file.Tag.FirstPerformer ?? string.Empty;
            var audio = file.Properties;
            var tag = file.Tag;
            // Missing audio properties leave the length and details at zero, which the text
            // properties treat as unknown.
            return new Track(path, title, artist, audio?.Duration ?? TimeSpan.Zero,
                audio?.AudioBitrate ?? 0, audio?.AudioSampleRate ?? 0, audio?.AudioChannels ?? 0, tag.Album ?? string.Empty)
            {
                Tags = new TrackTagValues
                {
                    AlbumArtist = tag.FirstAlbumArtist ?? string.Empty,
                    Genre = tag.FirstGenre ?? string.Empty,
                    Year = tag.Year,
                    TrackNumber = tag.Track,
                    Disc = tag.Disc,
                    Composer = tag.FirstComposer ?? string.Empty,
                    Bpm = tag.BeatsPerMinute,
                    Key = tag.InitialKey ?? string.Empty,
                    Comment = FirstLine(tag.Comment),
                },
            };
        }
        catch (Exception)
        {
            return new Track(path, name, string.Empty, TimeSpan.Zero);
        }
    }

    /// <summary>
    /// Only the first line of a comment is kept, trimmed: "  Live\nTake 2" gives "Live".
    /// </summary>
    private static string FirstLine(string text)
        => string.IsNullOrWhiteSpace(text) ? string.Empty : text.Trim().Split('\n', 2)[0].Trim();
}

/// <summary>What a file's tags say about it, beyond the title and the artist the list shows first.</summary>
public sealed record TrackTagValues
{
    /// <summary>
    /// One shared empty value; records compare by value, so any empty instance equals it.
    /// </summary>
    public static TrackTagValues None { get; } = new();

    public string AlbumArtist { get; init; } = string.Empty;
    public string Genre { get; init; } = string.Empty;
    public uint Year { get; init; }
    public uint TrackNumber { get; init; }
    public uint Disc { get; init; }
    public string Composer { get; init; } = string.Empty;
    public uint Bpm { get; init; }
    public string Key { get; init; } = string.Empty;
    public string Comment { get; init; } = string.Empty;
}
