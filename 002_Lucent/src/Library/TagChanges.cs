using System.IO;
using TagLib;

namespace Lucent.Library;

/// <summary>An edit to a file's artwork: either all of it replaced, or just its front cover set.</summary>
public sealed class ArtworkEdit
{
    private ArtworkEdit(IReadOnlyList<TagPicture>? replaceAll, TagPicture? frontCover)
    {
        ReplaceAll = replaceAll;
        FrontCover = frontCover;
    }

    /// <summary>When set, this is the file's entire artwork.</summary>
    public IReadOnlyList<TagPicture>? ReplaceAll { get; }

    /// <summary>When <see cref="ReplaceAll"/> is null: the one front cover, the others left as they are.</summary>
    public TagPicture? FrontCover { get; }

    public static ArtworkEdit Replace(IEnumerable<TagPicture> pictures) => new(pictures.ToList(), null);

    /// <summary>
    /// The picture is copied with its type forced to front cover, so whatever type it came with
    /// doesn't matter.
    /// </summary>
    public static ArtworkEdit SetFrontCover(TagPicture cover) => new(null, cover with { Type = PictureType.FrontCover });

    /// <summary>
    /// The file's pictures with the edit applied. Setting the front cover replaces the existing one, or puts it
    /// first when there is none, and keeps every other picture.
    /// </summary>
    public IReadOnlyList<TagPicture> ApplyTo(IReadOnlyList<TagPicture> current)
    {
        // A full replacement ignores the current pictures altogether.
        if (ReplaceAll is not null) return ReplaceAll;
        var pictures = current.ToList();
        int front = pictures.FindIndex(picture => picture.Type == PictureType.FrontCover);
        // Only the first front cover is replaced; any others after it stay.
        if (front >= 0) pictures[front] = FrontCover!;
        else pictures.Insert(0, FrontCover!);
        return pictures;
    }
}

/// <summary>An edit's parts, applied to any number of saved songs at once.</summary>
public sealed class TagChanges
{
    /// <summary>Only the fields to change.</summary>
    public Dictionary<TagField, string> Fields { get; } = [];

    /// <summary>What the artwork becomes, left as it is when null.</summary>
    public ArtworkEdit? Artwork { get; set; }

    /// <summary>
    /// Keeps the file's dates unless set otherwise.
    /// </summary>
    public bool KeepFileDates { get; set; } = true;

    /// <summary>Whether there is nothing to apply: no fields are changed and no artwork placed.</summary>
    public bool IsEmpty => Fields.Count == 0 && Artwork is null;
}

/// <summary>One file's edit, prepared but not yet written back.</summary>
public sealed class PreparedSave
{
    internal PreparedSave(string path, string tempPath, DateTime created, DateTime modified, bool keepDates, IReadOnlyList<TagField> notStored)
    {
        Path = path;
        TempPath = tempPath;
        Created = created;
        Modified = modified;
        KeepDates = keepDates;
        NotStored = notStored;
    }

    public string Path { get; }

    internal string TempPath { get; }

    internal DateTime Created { get; }

    internal DateTime Modified { get; }

    internal bool KeepDates { get; }

    public IReadOnlyList<TagField> NotStored { get; }
}

/// <summary>The files a save wrote.</summary>
public sealed class TagsSavedEventArgs(IReadOnlyList<string> paths) : EventArgs
{
    public IReadOnlyList<string> Paths { get; } = paths;

}

/// <summary>
/// A save that failed.
/// </summary>
public sealed class TagSaveException : Exception
{
    public TagSaveException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// A save that could not reach the original file.
/// </summary>
public sealed class FileInUseException : IOException
{
    /// <summary>
    /// The inner error's HResult is carried over, so callers that check it still see the original
    /// code.
    /// </summary>
    public FileInUseException(string message, IOException inner) : base(message, inner) { HResult = inner.HResult; }
}
