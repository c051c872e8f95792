using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Lucent.Playlist;

namespace Lucent.Import;

/// <summary>
/// Works out which file in the library a song from another player is.
///
/// Path first, then the folders above a file of the same name, then title, artist,
/// album and duration.
/// </summary>
public sealed partial class LibraryMatcher
{
    readonly IReadOnlyList<string> _files;
    readonly Func<string, Track?> _tags;
    readonly HashSet<string> _known;

    // Built on the first name-based attempt, and only once.
    Dictionary<string, List<Track>>? _byArtistTitle;
    Dictionary<string, List<Track>>? _byTitle;

    // The library's files by file name.
    readonly Dictionary<string, List<string>> _byName = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="libraryFiles">The library's files, as Lucent records them.</param>
    /// <param name="tags">Reads a song's tags.</param>
    public LibraryMatcher(IReadOnlyList<string> libraryFiles, Func<string, Track?> tags)
    {
        _files = libraryFiles;
        _tags = tags;
        // Compared case-insensitively, so a path from the export that differs only in case still
        // counts as the library's own.
        _known = new HashSet<string>(libraryFiles, StringComparer.OrdinalIgnoreCase);

        foreach (var file in libraryFiles)
        {
            var name = FileName(file);
            if (!_byName.TryGetValue(name, out var sameName)) _byName[name] = sameName = new List<string>();
            sameName.Add(file);
        }
    }

    /// How far reading the library's tags has got, as files done out of the total.
    public IProgress<(int Done, int Total)>? TagProgress { get; set; }

    /// As long as the import is in progress - reading the library's tags is what makes
    /// an import slow enough to be worth cancelling at all.
    public CancellationToken Cancel { get; set; }

    /// Whether this file is one of the library's own.
    public bool InLibrary(string path) => _known.Contains(path);

    /// The file a song is, by whichever attempt works first - or null.
    public string? Find(ImportedTrack track)
    {
        if (TryPath(track.Path, track, out var byPath)) return byPath;
        return ByName(track);
    }

    // A song's path is where it was when the export was written. A library file at that
    // path is the answer; failing that, a library file of the same name in the same
    // folders; failing that, the file itself if it still exists.
    bool TryPath(string? path, ImportedTrack track, out string? file)
    {
        file = null;
        // An empty path would otherwise reach the name-based steps with an empty file name.
        if (path == null || path.Length == 0) return false;

        if (_known.TryGetValue(path, out var stored)) { file = stored; return true; }
        if (ByFolders(path, track) is { } matched) { file = matched; return true; }
        // The file may exist outside the library. It is still returned, and the caller then offers
        // its folder.
        if (Exists(path)) { file = path; return true; }
        return false;
    }

    static bool Exists(string path)
    {
        // Paths from another player can be relative or malformed. Those count as not found rather
        // than being resolved against the current directory.
        try { return Path.IsPathFullyQualified(path) && File.Exists(path); }
        catch (Exception x) when (x is ArgumentException or IOException) { return false; }
    }

    /// A library file with the song's own file name, ranked by how many of the folders
    /// above it match as well. Only a single best candidate counts.
    string? ByFolders(string path, ImportedTrack track)
    {
        if (!_byName.TryGetValue(FileName(path), out var sameName)) return null;

        var theirs = Parts(path);
        var ranked = sameName.Select(candidate => (Path: candidate, Tail: SharedTail(theirs, Parts(candidate)))).OrderByDescending(c => c.Tail).ToList();
        // This is never empty, because the name lookup only yields lists that have at least one
        // file.
        var best = ranked[0];
        // If two files share the same best tail, it is unclear which one is meant, so neither is
        // chosen.
        var unique = ranked.Count == 1 || ranked[1].Tail < best.Tail;

        // The file name and the folder it's in are enough.
        if (unique && best.Tail >= 2) return best.Path;

        // With only the file name in common, the tags have to agree as well.
        if (unique && track.Title is { } title)
        {
            var read = _tags(best.Path);
            if (read != null && Normalize(read.Title) == Normalize(title)
                && (track.Artist == null || ArtistsMatch(read.Artist, track.Artist))) return best.Path;
        }
        return null;
    }

    // By artist and title, or by title alone among artists that match. The album breaks
    // ties first, then the closest duration.
    string? ByName(ImportedTrack track)
    {
        if (string.IsNullOrWhiteSpace(track.Title)) return null;
        BuildTagIndex();

        var title = Normalize(track.Title!);
        if (title.Length == 0) return null;

        List<Track>? candidates = null;
        // The raw title is passed, because Key normalizes both parts itself.
        if (track.Artist is { } wanted && _byArtistTitle!.TryGetValue(Key(wanted, track.Title!), out var sameArtist))
            candidates = sameArtist;
        else if (_byTitle!.TryGetValue(title, out var sameTitle))
            candidates = track.Artist == null ? sameTitle : sameTitle.Where(t => ArtistsMatch(t.Artist, track.Artist)).ToList();

        if (candidates == null || candidates.Count == 0) return null;

        // A matching album sorts first. Within that, the closest duration wins. A missing or zero
        // duration on either side counts as 0 seconds apart, so it never loses to a song whose
        // length is known.
        var winner = candidates.OrderByDescending(t => track.Album != null && Normalize(t.Album) == Normalize(track.Album))
            .ThenBy(t => track.Duration is { } them && track.Duration > TimeSpan.Zero && t.Duration is { } have && have > TimeSpan.Zero
                ? Math.Abs((have - them).TotalSeconds) : 0).First();

        // More than 15 seconds apart isn't the same recording, unless it's the only
        // candidate there is.
        if (winner.Duration is { } dur && dur > TimeSpan.Zero && track.Duration is { } theirs && theirs > TimeSpan.Zero
            && Math.Abs((dur - theirs).TotalSeconds) > 15 && candidates.Count > 1) return null;

        return winner.Path;
    }

    void BuildTagIndex()
    {
        if (_byArtistTitle != null) return;

        // Ordinal rather than the library's locale: these are only ever compared with
        // each other.
        var byArtistTitle = new Dictionary<string, List<Track>>(StringComparer.Ordinal);
        var byTitle = new Dictionary<string, List<Track>>(StringComparer.Ordinal);

        for (var i = 0; i < _files.Count; i++)
        {
            Cancel.ThrowIfCancellationRequested();
            // Progress is reported every 50 files to keep the reports cheap. It is reported once
            // more at the end, so the total always shows.
            if (i % 50 == 0) TagProgress?.Report((i, _files.Count));
            var read = _tags(_files[i]);
            if (read == null) continue;
            Add(byArtistTitle, Key(read.Artist, read.Title), read);
            Add(byTitle, Normalize(read.Title), read);
        }
        TagProgress?.Report((_files.Count, _files.Count));

        // The indexes are assigned only once they are complete. If a cancellation is thrown
        // partway through, nothing is built, and the next call starts again from the first file.
        _byArtistTitle = byArtistTitle;
        _byTitle = byTitle;
    }

    static string Key(string? artist, string? title) => NormalizeArtist(artist) + '\x1' + Normalize(title);

    // Same artist, possibly with the other's billing - "Daft Punk" inside
    // "Daft Punk, Pharrell Williams". An empty artist never matches.
    static bool ArtistsMatch(string? a, string? b)
    {
        var first = NormalizeArtist(a);
        var second = NormalizeArtist(b);
        // The trailing space means "Daft" doesn't match "Daft Punk", but "Daft Punk" does match
        // "Daft Punk Pharrell Williams", since the comma has already become a space.
        return first.Length > 0 && second.Length > 0 && (first == second || first.StartsWith(second + ' ', StringComparison.Ordinal) || second.StartsWith(first + ' ', StringComparison.Ordinal));
    }

    /// Accents, case, bracketed parts and a trailing featured artist don't survive the
    /// trip between players, so they're left out. "&amp;" turns to "and" so both ways
    /// of writing it match.
    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        var unbracketed = Brackets().Replace(text, " ");
        unbracketed = Featuring().Replace(unbracketed, " ");
        // A title that's nothing but brackets keeps them, rather than matching every
        // other such title.
        if (unbracketed.Trim().Length == 0) unbracketed = text;

        // FormD splits accented letters into a base letter and a mark, and the marks are dropped
        // below. For example, "Beyoncé" becomes "beyonce".
        var stripped = unbracketed.Replace("&", " and ").Normalize(NormalizationForm.FormD);
        var result = new StringBuilder(stripped.Length);
        var lastWasBreak = true;

        foreach (var ch in stripped)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;

            if (char.IsLetterOrDigit(ch))
            {
                result.Append(char.ToLowerInvariant(ch));
                lastWasBreak = false;
                continue;
            }
            // Apostrophes and dots are dropped without leaving a gap, so "Don't" matches "Dont"
            // and "A.B." matches "AB". Runs of other characters become a single space.
            if (lastWasBreak || ch is '\'' or '.' or '’') continue;
            result.Append(' ');
            lastWasBreak = true;
        }

        return result.ToString().Trim();
    }

    /// <summary>
    /// An artist's name as <see cref="Normalize"/> gives it, without a leading "The".
    /// </summary>
    public static string NormalizeArtist(string? artist)
    {
        var name = Normalize(artist);
        // For example, "The Beatles" becomes "beatles". An artist named just "The" stays "the",
        // because there is no space after it.
        return name.StartsWith("the ", StringComparison.Ordinal) ? name[4..] : name;
    }

    /// <summary>
    /// Both kinds of slash are split on, whatever the platform, because exported paths can come
    /// from another system.
    /// </summary>
    static string FileName(string path) => Parts(path) is { Length: > 0 } parts ? parts[^1] : path;
    static string[] Parts(string path) => path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);

    static int SharedTail(string[] a, string[] b)
    {
        var n = 0;
        while (n < a.Length && n < b.Length && string.Equals(a[^(1 + n)], b[^(1 + n)], StringComparison.OrdinalIgnoreCase)) n++;
        return n;
    }

    [GeneratedRegex(@"\([^)]*\)|\[[^\]]*\]")]
    private static partial Regex Brackets();

    [GeneratedRegex(@"\s(feat|ft|featuring)\.?\s.*$", RegexOptions.IgnoreCase)]
    private static partial Regex Featuring();

    static void Add(Dictionary<string, List<Track>> index, string key, Track track)
    {
        if (!index.TryGetValue(key, out var list)) index[key] = list = new List<Track>();
        list.Add(track);
    }
}
