/*
 * Loads one audio file through TagLib# and turns its tags into a field-keyed dictionary of
 * strings, in the forms TagFields produces. It also collects the non-empty embedded pictures as
 * TagPicture records and sums up the format, codec, tag types and audio properties in FileDetails.
 * TrackTags.Read is the only way to build a TrackTags, and the TagLib file is disposed before Read
 * returns. TagPicture converts pictures in both directions and compares picture lists.
 */
using TagLib;

namespace Lucent.Library;

/// An embedded picture: its type and raw bytes.
public sealed record TagPicture(PictureType Type, string MimeType, string Description, byte[] Data)
{
    /// <summary>
    /// A picture without a MIME type gets one sniffed from its bytes, which falls back to JPEG. A
    /// null description becomes empty text.
    /// </summary>
    public static TagPicture From(IPicture picture) => new(
        picture.Type,
        string.IsNullOrEmpty(picture.MimeType) ? ImageFormats.MimeTypeOf(picture.Data.Data) : picture.MimeType,
        picture.Description ?? string.Empty,
        picture.Data.Data);

    /// <summary>
    /// Wraps Data in a ByteVector and restores the type, MIME type and description.
    /// </summary>
    public IPicture ToTagLib() => new Picture(new ByteVector(Data))
    {
        Type = Type,
        MimeType = MimeType,
        Description = Description,
    };

    /// <summary>
    /// Types without a label of their own show as "Picture", and both artist types share the label
    /// "Artist".
    /// </summary>
    public string TypeLabel => Type switch
    {
        PictureType.FrontCover => "Front cover",
        PictureType.BackCover => "Back cover",
        PictureType.Media => "Disc",
        PictureType.LeafletPage => "Booklet page",
        PictureType.LeadArtist or PictureType.Artist => "Artist",
        PictureType.Band => "Band",
        PictureType.Illustration => "Illustration",
        PictureType.BandLogo => "Logo",
        PictureType.FileIcon or PictureType.OtherFileIcon => "Icon",
        _ => "Picture",
    };

    /// <summary>
    /// Order matters here: the lists are equal only when they have the same length and each pair
    /// has the same type and identical bytes. MIME type and description are ignored.
    /// </summary>
    public static bool SameList(IReadOnlyList<TagPicture> a, IReadOnlyList<TagPicture> b) =>
        a.Count == b.Count && a.Zip(b).All(pair =>
            pair.First.Type == pair.Second.Type && pair.First.Data.AsSpan().SequenceEqual(pair.Second.Data));
}

/// Read-only description of the audio itself.
public sealed record FileDetails(
    string Format, string Codec, string TagFormat, int BitrateKbps, int SampleRate,
    int BitsPerSample, int Channels, TimeSpan Duration, long SizeBytes, DateTime Modified);

/// Everything Lucent knows about one track: its tags, how they are stored,
/// its art and facts about the audio. Read via TagLib#.
public sealed class TrackTags
{
    /// <summary>
    /// The constructor is private, so instances come only from Read.
    /// </summary>
    private TrackTags(
        string path,
        IReadOnlyDictionary<TagField, string> values,
        IReadOnlyList<TagPicture> pictures,
        FileDetails details)
    {
        Path = path;
        Values = values;
        Pictures = pictures;
        Details = details;
    }

    public string Path { get; }
    public IReadOnlyDictionary<TagField, string> Values { get; }
    public IReadOnlyList<TagPicture> Pictures { get; }
    public FileDetails Details { get; }

    public static TrackTags Read(string path)
    {
        // The MIME type hint comes from TagWriter.TagLibMimeType. ReadStyle.Average makes TagLib
        // read the audio properties as well as the tags.
        using var file = TagLib.File.Create(path, TagWriter.TagLibMimeType(path), TagLib.ReadStyle.Average);
        var tag = file.Tag;
        // Each field listed here gets an entry, which is empty when the tag lacks it. The entries
        // use the same join and number forms as TagFields.Normalize, so unedited values compare
        // equal. Comment and lyrics line endings are turned into "\n" for the same reason.
        var values = new Dictionary<TagField, string>
        {
            [TagField.Title] = tag.Title ?? string.Empty,
            [TagField.Artist] = TagFields.JoinList(tag.Performers),
            [TagField.Album] = tag.Album ?? string.Empty,
            [TagField.AlbumArtist] = TagFields.JoinList(tag.AlbumArtists),
            [TagField.Year] = TagFields.NumberText(tag.Year),
            [TagField.Track] = TagFields.NumberText(tag.Track),
            [TagField.TrackCount] = TagFields.NumberText(tag.TrackCount),
            [TagField.Disc] = TagFields.NumberText(tag.Disc),
            [TagField.DiscCount] = TagFields.NumberText(tag.DiscCount),
            [TagField.Genre] = TagFields.JoinList(tag.Genres),
            [TagField.Composer] = TagFields.JoinList(tag.Composers),
            [TagField.Bpm] = TagFields.NumberText(tag.BeatsPerMinute),
            [TagField.Key] = tag.InitialKey ?? string.Empty,
            [TagField.Comment] = (tag.Comment ?? string.Empty).ReplaceLineEndings("\n"),
            [TagField.Lyrics] = (tag.Lyrics ?? string.Empty).ReplaceLineEndings("\n"),
        };
        // Pictures with no data are dropped, so Pictures can hold fewer items than the tag does.
        var pictures = (tag.Pictures ?? Array.Empty<IPicture>())
            .Where(picture => picture.Data is { Count: > 0 })
            .Select(TagPicture.From)
            .ToList();

        // The size and the modified time come from the file system, and LastWriteTime is in local
        // time.
        var info = new FileInfo(path);
        var properties = file.Properties;
        // Blank codec descriptions are dropped. Missing properties give an empty list here and
        // zeros in FileDetails below.
        var codecs = (properties?.Codecs ?? [])
            .OfType<ICodec>()
            .Select(codec => codec.Description)
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .ToList();
        var details = new FileDetails(
            FormatName(path, codecs),
            string.Join(", ", codecs),
            TagFormatName(file),
            properties?.AudioBitrate ?? 0,
            properties?.AudioSampleRate ?? 0,
            properties?.BitsPerSample ?? 0,
            properties?.AudioChannels ?? 0,
            properties?.Duration ?? TimeSpan.Zero,
            info.Length,
            info.LastWriteTime);

        return new TrackTags(path, values, pictures, details);
    }

    /// <summary>
    /// The name comes from the extension, compared case-insensitively, and codec text only settles
    /// the ambiguous containers. For example, ".ogg" with an Opus codec gives "Opus (Ogg)" and
    /// ".m4a" with alac gives "Apple Lossless (M4A)". Unlisted extensions are upper-cased, so
    /// ".xyz" gives "XYZ", and a path with no extension gives empty text.
    /// </summary>
    static string FormatName(string path, IReadOnlyList<string> codecs)
    {
        var codec = string.Join(" ", codecs);
        return System.IO.Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".mp3" => "MP3",
            ".flac" => "FLAC",
            ".ogg" or ".oga" => codec.Contains("Opus", StringComparison.OrdinalIgnoreCase) ? "Opus (Ogg)"
                : codec.Contains("FLAC", StringComparison.OrdinalIgnoreCase) ? "FLAC (Ogg)" : "Ogg Vorbis",
            ".opus" => "Opus",
            ".m4a" or ".mp4" when codec.Contains("alac", StringComparison.OrdinalIgnoreCase) => "Apple Lossless (M4A)",
            ".m4a" or ".mp4" => "AAC (M4A)",
            ".aac" => "AAC",
            ".wma" => "Windows Media Audio",
            ".wav" or ".bwf" or ".wave" => "WAV",
            ".rf64" => "WAV (RF64)",
            ".w64" => "Wave64",
            ".aif" or ".aiff" or ".aifc" => "AIFF",
            ".caf" => "Core Audio (CAF)",
            ".m4b" => "Audiobook (M4B)",
            ".mp2" => "MPEG Layer II",
            ".ac3" => "Dolby Digital (AC-3)",
            ".ec3" or ".eac3" => "Dolby Digital Plus (E-AC-3)",
            ".dts" => "DTS",
            ".mka" => "Matroska audio",
            ".weba" => "WebM audio",
            ".tta" => "True Audio (TTA)",
            ".wv" => "WavPack",
            ".ape" => "Monkey's Audio",
            ".spx" => "Speex",
            var extension => extension.TrimStart('.').ToUpperInvariant(),
        };
    }

    /// <summary>
    /// Lists the tag types found, in a fixed order, joined by " + ". For example, an ID3v2 tag of
    /// version 3 plus an ID3v1 tag reads "ID3v2.3 + ID3v1". Types not checked here are left out,
    /// and if none of the checked types is present the result is "None yet".
    /// </summary>
    static string TagFormatName(TagLib.File file)
    {
        var formats = new List<string>();
        var types = file.TagTypes;
        if (types.HasFlag(TagTypes.Id3v2))
        {
            formats.Add(file.GetTag(TagTypes.Id3v2) is TagLib.Id3v2.Tag id3
                ? $"ID3v2.{id3.Version}" : "ID3v2");
        }
        if (types.HasFlag(TagTypes.Xiph))
        {
            formats.Add("Vorbis comments");
        }
        if (types.HasFlag(TagTypes.Apple))
        {
            formats.Add("iTunes-style");
        }
        if (types.HasFlag(TagTypes.Asf))
        {
            formats.Add("Windows Media");
        }
        if (types.HasFlag(TagTypes.RiffInfo))
        {
            formats.Add("RIFF INFO");
        }
        if (types.HasFlag(TagTypes.Ape))
        {
            formats.Add("APE");
        }
        if (types.HasFlag(TagTypes.Id3v1))
        {
            formats.Add("ID3v1");
        }
        return formats.Count == 0 ? "None yet" : string.Join(" + ", formats);
    }
}
