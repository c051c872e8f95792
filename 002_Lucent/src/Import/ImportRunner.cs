using Lucent.Library;
using Lucent.Playlist;

namespace Lucent.Import;

/// <summary>
/// Runs an import end to end: reads the library file, matches its songs to this computer's library, brings over
/// what's new, and describes what came across in words.
/// </summary>
public static class ImportRunner
{
    /// <summary>Runs the whole thing in the background.</summary>
    public static Task<LibraryImportResult> RunAsync(Func<CancellationToken, Task<ImportedLibrary>> read, IReadOnlyList<string> libraryFiles,
        Func<string, Track?> tags, IProgress<string>? progress, CancellationToken cancel)
    {
        return Task.Run(async () =>
        {
            ImportedLibrary library = await read(cancel);
            // Reading may finish without ever looking at the token, so a cancel that came in
            // during the read is honoured here, before any matching starts.
            cancel.ThrowIfCancellationRequested();

            LibraryMatcher matcher = new LibraryMatcher(libraryFiles, tags) { Cancel = cancel };
            // Each tag-reading step becomes a progress line, for example "(1,200 of 5,000)".
            matcher.TagProgress = new Progress<(int Done, int Total)>(p =>
                progress?.Report($"Reading your library's tags to find songs by name ({p.Done:N0} of {p.Total:N0})…"));
            return LibraryImporter.Apply(library, matcher, TrackStats.Shared, tags, progress, cancel);
        }, cancel);
    }

    /// <summary>What changed, in a sentence.</summary>
    public static string Summary(LibraryImportResult result, int newFavorites)
    {
        // Only the source's label goes into every sentence below.
        string from = ImportSources.Label(result.Source);

        // An empty library is checked before Found, because with no songs "none of the 0 songs"
        // would read wrongly.
        if (result.Songs == 0)
            return "There were no songs to bring over from " + from + ".";
        // When nothing matched, the sentence stops here and no other counts are added.
        if (result.Found == 0)
            return $"None of the {Count(result.Songs, "song")} from {from} are on this computer. Add the folders they're in to the library, then import again.";

        List<string> what = [];
        if (result.Playlists.Count > 0)
            what.Add(Count(result.Playlists.Count, "playlist"));
        if (result.StatsUpdated > 0)
            what.Add("the plays and ratings of " + Count(result.StatsUpdated, "song"));

        // With 2 playlists and 10 songs' stats this gives "Brought over 2 playlists and the plays
        // and ratings of 10 songs from …".
        string sentence = what.Count > 0
            ? $"Brought over {string.Join(" and ", what)} from {from}."
            : $"Found {Count(result.Found, "song")} from {from}, with nothing new to bring over.";

        if (newFavorites > 0)
            sentence += $" {Count(newFavorites, "loved song")} {(newFavorites == 1 ? "is a favorite" : "are favorites")} now.";
        if (result.Missing.Count > 0)
            sentence += " " + Count(result.Missing.Count, "song") + " couldn't be found on this computer.";
        return sentence;
    }

    /// <summary>The offer to watch the folder the library says the songs are in, or null when there is nothing to offer.</summary>
    public static string? FolderOffer(LibraryImportResult result)
    {
        if (result.FolderToLink == null)
            return null;
        // With 1 song this reads "1 song is in …", and with 3 it reads "3 songs are in …".
        return $"{Count(result.FolderToLinkSongs, "song")} {(result.FolderToLinkSongs == 1 ? "is" : "are")} in {result.FolderToLink}, which isn't in your library.";
    }

    /// <summary>
    /// Count(1, "song") gives "1 song" and Count(1200, "song") gives "1,200 songs", with the
    /// separator taken from the current culture.
    /// </summary>
    private static string Count(int count, string noun) => $"{count:N0} {noun}{(count == 1 ? string.Empty : "s")}";
}
