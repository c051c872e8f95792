using TagLib;

namespace Lucent.Import;

/// <summary>
/// Ratings and play counts that other players wrote into the music files themselves: the ID3v2
/// popularimeter (POPM) and play counter, and the RATING and PLAYCOUNT fields of Xiph comments.
/// </summary>
public static class TagStatsReader
{
    public static ImportedLibrary ReadAll(IReadOnlyList<string> files, IProgress<int>? progress, CancellationToken cancel)
    {
        var library = new ImportedLibrary(ImportSource.FileTags);
        for (int i = 0; i < files.Count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            if (Read(files[i]) is { HasStats: true } track) library.Tracks.Add(track);
            progress?.Report(i + 1);
        }
        return library;
    }

    /// <summary>The stats one file holds, or null when it can't be read.</summary>
    public static ImportedTrack? Read(string path)
    {
        try
        {
            using var file = TagLib.File.Create(path);
            int plays = 0, rating = 0;
            if (file.GetTag(TagTypes.Id3v2) is TagLib.Id3v2.Tag id3)
            {
                foreach (var frame in id3.GetFrames<TagLib.Id3v2.PopularimeterFrame>())
                {
                    plays = Math.Max(plays, (int)Math.Min(frame.PlayCount, int.MaxValue));
                    // POPM keeps 1–255; 0 is no rating.
                    rating = Math.Max(rating, ImportedTrack.StarsFromPercent(frame.Rating / 2.55));
                }
                foreach (var frame in id3.GetFrames<TagLib.Id3v2.PlayCountFrame>())
                    plays = Math.Max(plays, (int)Math.Min(frame.PlayCount, int.MaxValue));
            }
            if (file.GetTag(TagTypes.Xiph) is TagLib.Ogg.XiphComment xiph)
            {
                // RATING is 0–100, or 0–5 stars from some players.
                if (double.TryParse(xiph.GetFirstField("RATING"), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var value) && value > 0)
                    rating = Math.Max(rating, value <= 5 ? (int)Math.Round(value) : ImportedTrack.StarsFromPercent(value));
                if (int.TryParse(xiph.GetFirstField("PLAYCOUNT"), out var count))
                    plays = Math.Max(plays, count);
            }
            return new ImportedTrack
            {
                Path = path,
                Title = file.Tag.Title ?? string.Empty,
                Artist = file.Tag.FirstPerformer ?? string.Empty,
                Album = file.Tag.Album ?? string.Empty,
                Duration = file.Properties?.Duration ?? TimeSpan.Zero,
                Plays = plays,
                Rating = rating,
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CorruptFileException or UnsupportedFormatException)
        {
            return null;
        }
    }
}
