namespace Lucent.Import;

/// <summary>What an import changed, as counts and names a window can print and a log line is made of.</summary>
public sealed record LibraryImportResult
{
    /// <summary>Which program this came from, so the sentence about it says the name the person knows it by.</summary>
    public ImportSource Source { get; init; }

    /// <summary>Songs the library held, which is what the other numbers are out of.</summary>
    public int Songs { get; init; }

    /// <summary>How many of them were found in this library.</summary>
    public int Found { get; init; }

    /// <summary>How many of what was found had their plays or ratings brought across.</summary>
    public int StatsUpdated { get; init; }

    /// <summary>The names of the playlists that were brought over.</summary>
    public IReadOnlyList<string> Playlists { get; init; } = Array.Empty<string>();

    /// <summary>The loved songs that were brought over.</summary>
    public IReadOnlyList<string> Loved { get; init; } = Array.Empty<string>();

    /// <summary>The songs that were in the library but couldn't be found on this computer.</summary>
    public IReadOnlyList<string> Missing { get; init; } = Array.Empty<string>();

    /// <summary>The folder the missing songs are in, when pointing at it is worth offering.</summary>
    public string? FolderToLink { get; init; }

    /// <summary>How many of the missing songs that folder accounts for, for the sentence that offers it.</summary>
    public int FolderToLinkSongs { get; init; }
}
