using System.IO.Compression;
using System.Text.Json;
using Lucent.Audio;
using Lucent.Library;
using TagLib;
using TagLib.Ogg;

namespace Lucent.Stores;

public sealed record StoreImportResult(StoreImportOutcome Outcome, MusicStore? Store = null, string? Folder = null, string? Artist = null, string? Title = null, int Tracks = 0)
{
    public static StoreImportResult NotFromStore { get; } = new(StoreImportOutcome.NotFromStore);

    public static StoreImportResult NotReady { get; } = new(StoreImportOutcome.NotReady);
}

public sealed class StoreImporter
{
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".gif", ".webp" };
    private static readonly HashSet<string> ExtraExtensions = new(StringComparer.OrdinalIgnoreCase) { ".pdf", ".txt", ".nfo", ".cue", ".log", ".m3u" };

    private readonly string _recordPath;
    private readonly HashSet<string> _done;
    private readonly IReadOnlySet<MusicStore> _stores;
    private readonly object _gate = new();

    public StoreImporter(string musicFolder, string recordPath, IEnumerable<MusicStore> stores)
    {
        MusicFolder = musicFolder;
        _recordPath = recordPath;
        _stores = stores.ToHashSet();
        _done = LoadRecord(recordPath);
    }

    /// <summary>The music folder the importer is watching; stores land in subfolders of it.</summary>
    public string MusicFolder { get; }

    /// <summary>Where a store's music is gathered, inside the music folder.</summary>
    public string FolderFor(MusicStore store) => FolderFor(MusicFolder, store);

    /// <summary>Every place a store's music is gathered, for the folder watcher to watch as well.</summary>
    public static IReadOnlyList<string> StoreFolders(string musicFolder) =>
        Enum.GetValues<MusicStore>().Select(store => FolderFor(musicFolder, store)).ToList();

    private static string FolderFor(string musicFolder, MusicStore store) => Path.Combine(musicFolder, store.ToString());

    public bool WasSeen(string path)
    {
        string? key = RecordKey(path);
        // A path that can't be read gives no key and always counts as unseen.
        lock (_gate) return key is not null && _done.Contains(key);
    }

    /// <summary>
    /// Brings one downloaded file or purchase zip into the library: the music lands in the folder,
    /// named from its own tags, where the library scanner finds it like anything else.
    /// </summary>
    /// <remarks>
    /// The job may know its store. When it doesn't, a file is only accepted if its own tags name
    /// one of the importer's stores. A zip is only accepted if it holds nothing but audio,
    /// pictures and sheets.
    /// </remarks>
    public StoreImportResult ImportPurchase(string path, MusicStore? knownStore = null)
    {
        string ext = Path.GetExtension(path);
        StoreImportResult result = !ext.Equals(".zip", StringComparison.OrdinalIgnoreCase)
            ? AudioReaderFactory.IsSupported(path) ? ImportTrack(path, knownStore) : StoreImportResult.NotFromStore
            : ImportZip(path, knownStore);
        // Recorded, so WasSeen leaves the download alone from now on.
        if (result.Outcome != StoreImportOutcome.NotReady && RecordKey(path) is { } key) Remember(key);
        return result;
    }

    private StoreImportResult ImportZip(string zipPath, MusicStore? knownStore)
    {
        using ZipArchive archive = ZipFile.OpenRead(zipPath);
        // Folder entries and empty files are left out of both the counting and the extraction.
        List<ZipArchiveEntry> all = archive.Entries.Where(entry => entry.Length > 0 && !string.IsNullOrEmpty(entry.Name)).ToList();
        List<ZipArchiveEntry> tracks = all.Where(entry => AudioReaderFactory.IsSupported(entry.Name)).ToList();
        // One entry of any other kind turns the whole zip away.
        bool ofTheirKind = all.All(entry => AudioReaderFactory.IsSupported(entry.Name) || ImageExtensions.Contains(Path.GetExtension(entry.Name)) || ExtraExtensions.Contains(Path.GetExtension(entry.Name)));
        if (tracks.Count == 0 || !ofTheirKind)
            return StoreImportResult.NotFromStore;
        Directory.CreateDirectory(MusicFolder);
        // Everything is gathered in a hidden folder first, so the library scanner never sees an
        // album half unpacked. The finally block removes it on every path, including an album
        // already in place.
        string folder = StagingFolder();
        try
        {
            // The first track is the sniff: a file's own tags say which store sold it, unless the
            // job knew already.
            ZipArchiveEntry first = tracks.OrderBy(entry => entry.Name, StringComparer.OrdinalIgnoreCase).First();
            // Entries are flattened into one folder by their base name, so two entries that share
            // a name in different folders keep only the first.
            string sniffed = Path.Combine(folder, SafeName(first.Name));
            first.ExtractToFile(sniffed);
            FileTags tags = ReadTags(sniffed);
            // When the job names the store, that store is taken even if the importer doesn't list
            // it. Only a store read from the tags must be one of the importer's stores.
            if ((knownStore ?? tags.Store) is not { } store || (knownStore is null && !_stores.Contains(store))) return StoreImportResult.NotFromStore;
            (string? titleArtist, string? titleAlbum) = NameParts(Path.GetFileNameWithoutExtension(zipPath));
            string artist = tags.Artist ?? titleArtist ?? "Unknown artist";
            string album = tags.Album ?? titleAlbum ?? Path.GetFileNameWithoutExtension(zipPath);
            foreach (ZipArchiveEntry entry in all.Where(entry => entry != first))
            {
                string target = Path.Combine(folder, SafeName(entry.Name));
                // The sniffed track is already out, and a later entry whose name is taken is
                // skipped, not overwritten.
                if (!System.IO.File.Exists(target)) entry.ExtractToFile(target);
            }
            StoreImportOutcome outcome = MoveIntoLibrary(folder, FolderFor(store), artist, album, out string landed);
            return new StoreImportResult(outcome, store, landed, artist, album, tracks.Count);
        }
        finally { DeleteQuietly(folder); }
    }

    private StoreImportResult ImportTrack(string path, MusicStore? knownStore)
    {
        FileTags tags = ReadTags(path);
        if ((knownStore ?? tags.Store) is not { } store || (knownStore is null && !_stores.Contains(store))) return StoreImportResult.NotFromStore;
        string titleArtist = NameParts(Path.GetFileNameWithoutExtension(path)).Artist ?? "Unknown artist";
        string artist = tags.Artist ?? titleArtist;
        // A track with no album tag goes under "Singles" in the artist's folder.
        string folder = Path.Combine(FolderFor(store), SafeName(artist), SafeName(tags.Album ?? "Singles"));
        string landed = Path.Combine(folder, SafeName(Path.GetFileName(path)));
        // A file of the same name and size already in place is the same download arriving twice,
        // not a new track.
        if (System.IO.File.Exists(landed) && new FileInfo(landed).Length == new FileInfo(path).Length)
            return new StoreImportResult(StoreImportOutcome.AlreadyImported, store, folder, artist, tags.Title, 1);
        Directory.CreateDirectory(folder);
        landed = Unused(landed);
        // Copying under a hidden temporary name and then renaming means the scanner only ever sees
        // a whole file. The finally block clears the temporary name if the copy fails.
        string temp = Path.Combine(folder, "." + Guid.NewGuid().ToString("N") + Path.GetExtension(path));
        try
        {
            System.IO.File.Copy(path, temp);
            System.IO.File.Move(temp, landed);
        }
        finally
        {
            if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp);
        }
        return new StoreImportResult(StoreImportOutcome.Imported, store, folder, artist, tags.Title, 1);
    }

    /// <summary>
    /// Moves a folder gathered elsewhere to its place in the library, named from the album artist
    /// and the album. A folder already there is the same album arriving twice — the same name and
    /// the same files is a retry; anything else gets a name of its own.
    /// </summary>
    private static StoreImportOutcome MoveIntoLibrary(string staging, string storeFolder, string artist, string title, out string folder)
    {
        string artistFolder = Path.Combine(storeFolder, SafeName(artist));
        string name = SafeName(title);
        folder = Path.Combine(artistFolder, name);
        // Numbering starts at 2, so the second copy of an album becomes "Title (2)". Each taken
        // name is checked against the staged files before moving on to the next number.
        for (int number = 2; Directory.Exists(folder); number++)
        {
            // Matching is by name and size only, and files the library holds beyond the staged
            // ones don't count against a match.
            if (SameFiles(staging, folder)) return StoreImportOutcome.AlreadyImported;
            folder = Path.Combine(artistFolder, $"{name} ({number})");
        }
        Directory.CreateDirectory(artistFolder);
        // The move is one rename, so the album appears whole. It relies on the staging folder
        // sitting on the same volume, inside the music folder.
        Directory.Move(staging, folder);
        // The staging folder was hidden; the album in its place is not.
        try { System.IO.File.SetAttributes(folder, System.IO.File.GetAttributes(folder) & ~FileAttributes.Hidden); }
        catch (Exception) { }
        return StoreImportOutcome.Imported;
    }

    /// <summary>Whether a folder holds exactly the files that are being landed: say, a retried download.</summary>
    private static bool SameFiles(string staging, string folder) =>
        Directory.EnumerateFiles(staging).All(file =>
            Path.Combine(folder, Path.GetFileName(file)) is { } other && System.IO.File.Exists(other) && new FileInfo(other).Length == new FileInfo(file).Length);

    /// <summary>A hidden staging folder in the music folder.</summary>
    private string StagingFolder()
    {
        // Eight hex characters of a fresh GUID keep two imports at the same time from sharing a
        // staging folder.
        string folder = Path.Combine(MusicFolder, ".lucent-importing-" + Guid.NewGuid().ToString("N")[..8]);
        DirectoryInfo info = Directory.CreateDirectory(folder);
        try { info.Attributes |= FileAttributes.Hidden; }
        catch (Exception) { }
        return folder;
    }

    private static string Unused(string path)
    {
        string? directory = Path.GetDirectoryName(path);
        string name = Path.GetFileNameWithoutExtension(path);
        string extension = Path.GetExtension(path);
        for (int number = 2; System.IO.File.Exists(path); number++)
            path = Path.Combine(directory!, $"{name} ({number}){extension}");
        return path;
    }

    private static void DeleteQuietly(string folder)
    {
        try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
        catch (Exception) { }
    }

    // The artist is the album's artists, else the performers. Bandcamp names itself in the
    // comment; Beatport leaves its name in the comment or in a tag's frames.
    private static FileTags ReadTags(string path)
    {
        using TagLib.File file = TagLib.File.Create(path, Library.TagWriter.TagLibMimeType(path), ReadStyle.None);
        Tag tag = file.Tag;
        string? artist = FirstText(tag.AlbumArtists) ?? FirstText(tag.Performers);
        // Bandcamp is checked first, so a file carrying both marks counts as Bandcamp.
        MusicStore? store = IsBandcampComment(tag.Comment) ? MusicStore.Bandcamp
            : HasBeatportMark(file) ? MusicStore.Beatport
            : null;
        return new FileTags(artist, Text(tag.Album), Text(tag.Title), store);
    }

    public static bool IsBandcampComment(string? comment) =>
        comment is not null && (comment.Contains("bandcamp.com", StringComparison.OrdinalIgnoreCase) ||
            comment.TrimStart().StartsWith("Visit http", StringComparison.OrdinalIgnoreCase));

    private static bool HasBeatportMark(TagLib.File file)
    {
        if (MentionsBeatport(file.Tag.Comment)) return true;
        // In MP3s any URL, identifier or user text frame that names Beatport will do.
        if (file.GetTag(TagTypes.Id3v2) is TagLib.Id3v2.Tag mp3)
            foreach (TagLib.Id3v2.Frame frame in mp3.GetFrames())
            {
                bool mark = frame switch
                {
                    TagLib.Id3v2.UrlLinkFrame link => link.Text.Any(MentionsBeatport),
                    TagLib.Id3v2.UniqueFileIdentifierFrame identifier => MentionsBeatport(identifier.Owner),
                    TagLib.Id3v2.UserTextInformationFrame text => MentionsBeatport(text.Description) || text.Text.Any(MentionsBeatport),
                    _ => false
                };
                if (mark) return true;
            }
        if (file.GetTag(TagTypes.Xiph) is XiphComment xiph)
            return xiph.Cast<string>().Any(field => MentionsBeatport(field) || xiph.GetField(field).Any(MentionsBeatport));
        return false;
    }

    private static string? FirstText(string[]? values) => values?.Select(Text).FirstOrDefault(value => value is not null);

    private static string? Text(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    // A download's name reads "Artist - Title"; its parts stand in for tags that are missing.
    public static (string? Artist, string? Title) NameParts(string name)
    {
        int separator = name.IndexOf(" - ", StringComparison.Ordinal);
        // A separator at the very start gives no parts. Only the first " - " splits, so "A - B -
        // C" gives "A" and "B - C".
        return separator <= 0 ? (null, null) : (Text(name[..separator]), Text(name[(separator + 3)..]));
    }

    /// <summary>A file- or folder-name version of a piece of text, safe to nest in the library.</summary>
    public static string SafeName(string name)
    {
        // Control characters and the characters Windows forbids in names each become an
        // underscore, so "AC/DC: Live" gives "AC_DC_ Live".
        string safe = new(name.Select(c => c < ' ' || "<>:\"/\\|?*".Contains(c) ? '_' : c).ToArray());
        // Trailing dots and spaces are dropped because Windows strips them from names; left in
        // place, two names could point at one folder.
        safe = safe.Trim().TrimEnd('.', ' ');
        // Names are cut to 100 characters and trimmed again, since the cut can leave a fresh
        // trailing dot or space.
        if (safe.Length > 100) safe = safe[..100].TrimEnd('.', ' ');
        // An empty name, or one made only of dots, would mean this folder or its parent, so it
        // becomes "_".
        if (safe.Length == 0 || safe.All(c => c == '.')) return "_";
        // Device names are reserved whatever extension follows, so "con.mp3" is checked as "CON"
        // and lands as "_con.mp3".
        string basename = safe.Split('.')[0].ToUpperInvariant();
        bool reserved = basename is "CON" or "PRN" or "AUX" or "NUL" ||
            (basename.Length == 4 && (basename.StartsWith("COM") || basename.StartsWith("LPT")) && char.IsDigit(basename[3]));
        return reserved ? "_" + safe : safe;
    }

    internal static bool MentionsBeatport(string? text) => text?.Contains("beatport", StringComparison.OrdinalIgnoreCase) ?? false;

    private sealed record FileTags(string? Artist, string? Album, string? Title, MusicStore? Store);

    private static string? RecordKey(string path)
    {
        try
        {
            FileInfo info = new(path);
            // The key is the full path in upper case, the length and the write time, so the same
            // file rewritten in place counts as new. A missing or empty file gives no key and is
            // never counted as seen.
            return info.Exists && info.Length > 0 ? $"{Path.GetFullPath(path).ToUpperInvariant()}|{info.Length}|{info.LastWriteTimeUtc.Ticks}" : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    private void Remember(string key)
    {
        lock (_gate)
        {
            // A key already held changes nothing, so the file is not written again.
            if (!_done.Add(key)) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_recordPath)!);
                // The whole set is written sorted on every new key, so the file stays stable from
                // one write to the next.
                System.IO.File.WriteAllText(_recordPath, JsonSerializer.Serialize(_done.Order().ToList()));
            }
            catch (Exception) { }
        }
    }

    private static HashSet<string> LoadRecord(string path)
    {
        try
        {
            // A record that is missing, unreadable or not a list of strings starts an empty set,
            // and the import goes on without it.
            if (System.IO.File.Exists(path)) return new HashSet<string>(JsonSerializer.Deserialize<List<string>>(System.IO.File.ReadAllText(path)) ?? []);
        }
        catch (Exception) { }
        return [];
    }
}
