using TagLib;
using File = System.IO.File;
using Tag = TagLib.Tag;

namespace Lucent.Library;

/// <summary>
/// Writes a track's own info into its file.
///
/// The writing itself has to be indestructible. A tag write that dies
/// halfway is how a music library loses a song.
/// </summary>
public static class TagWriter
{
    /// <summary>
    /// A saved copy is built in a file of its own and moved into place once it
    /// has checked out.
    /// </summary>
    internal const string TempSuffix = ".lucent-saving";

    /// <summary>
    /// The original file while a saved copy is being put in its place. It lives
    /// only in the instant of the swap - and if one is around the next time
    /// Lucent looks at the folder, the last swap was cut short.
    /// </summary>
    internal const string BackupSuffix = ".lucent-backup";

    /// <summary>
    /// How long the swap waits for whatever is using the file. A scan reads a
    /// file through in a moment, so a clash clears itself almost at once; a
    /// player keeps its file all the time the song is playing, and never does.
    /// </summary>
    private static readonly int[] InUseWaits = [100, 200, 300, 400, 500, 500];

    static TagWriter()
    {
        // ID3v2.3 is the version every player reads; TagLib writes 2.4 unless
        // told otherwise. A tag that already says 2.4 keeps its version.
        TagLib.Id3v2.Tag.DefaultVersion = 3;
        // With this off, TagLib keeps the version a tag already has when saving it.
        TagLib.Id3v2.Tag.ForceDefaultVersion = false;
    }

    /// <summary>
    /// Names the program holding one of the given files, or null when that
    /// can't be told.
    /// </summary>
    public static Func<IReadOnlyList<string>, string?>? WhoIsUsing { get; set; }

    /// <summary>
    /// True when Lucent can put info into this kind of file.
    /// </summary>
    public static bool CanWrite(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".mp3" or ".ogg" or ".oga" or ".m4a" or ".wma"
            or ".mp4" or ".aac" or ".wav" or ".aif" or ".ape" or ".flac"
            or ".opus" or ".aiff" or ".aifc" or ".wv";
    }

    /// <summary>
    /// The mime TagLib reads a file's format from. An AIFC is read as "aif",
    /// the rest by their own extension.
    /// </summary>
    public static string TagLibMimeType(string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // ".MP3" becomes "taglib/mp3".
        return extension == ".aifc" ? "taglib/aif" : "taglib/" + extension.TrimStart('.');
    }

    /// <summary>
    /// Builds the saved copy of a file. The file itself isn't touched.
    /// Anything it doesn't take comes back to the caller to say so.
    /// </summary>
    public static PreparedSave Prepare(string path, TagChanges changes)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
        {
            throw new FileNotFoundException("The file is missing.", path);
        }
        if (!CanWrite(path))
        {
            throw new TagSaveException("Lucent can't write info into this kind of file.");
        }
        // Read-only is something a person sets deliberately, so saying how to
        // undo it is better than a failed save.
        if (info.IsReadOnly)
        {
            throw new TagSaveException(
                "The file is marked read-only. Untick \"Read-only\" in its Properties in File Explorer, then try again.");
        }

        var created = info.CreationTime;
        var modified = info.LastWriteTime;
        var temp = path + TempSuffix;
        var mimeType = TagLibMimeType(path);

        // A copy left over from a save that was cut short is cleared first, so it can never be
        // mistaken for this one.
        DeleteQuietly(temp);
        try
        {
            // The saved copy is the original, copied whole — so the part of
            // the file Lucent doesn't tag comes along on its own.
            File.Copy(path, temp, overwrite: true);

            // The length is read before any change, to be checked against the saved copy.
            TimeSpan lengthBefore;
            using (var file = TagLib.File.Create(temp, mimeType, ReadStyle.Average))
            {
                // A file TagLib can't time reads as zero, and Verify then doesn't compare lengths
                // for it.
                lengthBefore = file.Properties?.Duration ?? TimeSpan.Zero;

                EnsureTags(file, path);
                Apply(file, changes);
                // The handle is closed before the AIFF repair, which needs the file to itself.
                file.Save();
            }
            var extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension is ".aif" or ".aiff" or ".aifc")
            {
                RepairAiffSize(temp);
            }

            // A length that changed, or a copy that won't read back, throws here, and the catch
            // below removes the copy.
            var remaining = Verify(temp, mimeType, lengthBefore, changes);
            // The dates are taken before the copy is made, so they are the original's and not the
            // copy's.
            return new PreparedSave(path, temp, created, modified, changes.KeepFileDates, remaining);
        }
        catch
        {
            // Nothing is left behind on failure; the original was never opened for writing.
            DeleteQuietly(temp);
            throw;
        }
    }

    /// <summary>
    /// Puts a prepared saved copy in place of its file, and takes the old one
    /// away.
    /// </summary>
    public static void Commit(PreparedSave save)
    {
        // The check is made here because Prepare and Commit can be a while apart.
        if (!File.Exists(save.TempPath))
        {
            throw new TagSaveException(
                "The saved copy went missing before it could be used, so the original file was left as it was.");
        }

        // Replace() needs someone to keep the old file for - so there is, for
        // the instant the swap happens, and no longer. One of these left in a
        // folder is the tell-tale that a swap was cut short.
        var backup = save.Path + BackupSuffix;
        // A backup left by a swap that was cut short would be in Replace's way.
        DeleteQuietly(backup);

        // A scan or an indexer holds a file only for a moment, so a short
        // wait covers it before the save is given up on.
        var attempt = 0;
        while (true)
        {
            try
            {
                Swap(save, backup);
                break;
            }
            catch (IOException ex) when (TagWriter.IsInUse(ex)
                && attempt < InUseWaits.Length && File.Exists(save.Path) && File.Exists(save.TempPath))
            {
                Thread.Sleep(InUseWaits[attempt]);
            }
            catch (Exception ex)
            {
                // Put the original back if the swap fell over part way.
                if (!File.Exists(save.Path) && File.Exists(backup))
                {
                    File.Move(backup, save.Path);
                }
                // "Can't save" names no cause, so saying which program holds
                // the file is the difference between a dead end and doing
                // something. Asking only when the file is what's refusing.
                var holder = ex is IOException io && IsInUse(io)
                    ? WhoIsUsing?.Invoke([save.Path, save.TempPath])
                    : null;
                DeleteQuietly(save.TempPath);
                if (!string.IsNullOrEmpty(holder))
                {
                    // The original is already back in place by now, and the saved copy is gone, so
                    // the error tells the whole story.
                    throw new FileInUseException($"{holder} is using the file. Close it there and try again.", ex as IOException);
                }
                // Any other failure goes out as it came, for Explain to put into words.
                throw;
            }

            attempt++;
        }

        // The old file is only a backup while the swap was happening.
        DeleteQuietly(backup);

        // The new file was built just now, so its clock says now - which is
        // not when anyone added the song, or last listened to it. Put them
        // back, so a sort by date means what it was told to mean.
        try
        {
            // Only Windows lets a file's creation time be set.
            if (OperatingSystem.IsWindows())
            {
                File.SetCreationTime(save.Path, save.Created);
            }
            // The modified time is put back only when the person asked for it; otherwise it shows
            // the save.
            if (save.KeepDates)
            {
                File.SetLastWriteTime(save.Path, save.Modified);
            }
        }
        // Best effort - losing a sort order is not worth calling a save failed
        // over, but it is worth not throwing after it has worked.
        catch
        {
        }
    }

    /// <summary>
    /// The replace that keeps the old file as a backup. Where Replace fails for
    /// any reason other than the file being in use, the same swap is done with
    /// two moves.
    /// </summary>
    private static void Swap(PreparedSave save, string backup)
    {
        try
        {
            File.Replace(save.TempPath, save.Path, backup, ignoreMetadataErrors: true);
        }
        catch (IOException ex) when (!TagWriter.IsInUse(ex) && File.Exists(save.Path) && File.Exists(save.TempPath))
        {
            // The original is moved aside before the copy takes its name, so at every moment one
            // of the two holds the song under a name Lucent knows.
            File.Move(save.Path, backup);
            try
            {
                File.Move(save.TempPath, save.Path);
            }
            catch
            {
                // The copy couldn't take the name, so the original goes back; the caller still
                // sees the failure.
                File.Move(backup, save.Path);
                throw;
            }
        }
    }

    /// <summary>
    /// Throws away a prepared saved copy.
    /// </summary>
    public static void Discard(PreparedSave save)
    {
        DeleteQuietly(save.TempPath);
    }

    /// <summary>
    /// The person's words for why a save didn't happen: a disk that ran out, a
    /// file another program is holding, a file kept read-only.
    /// </summary>
    public static string Explain(Exception ex) => ex switch
    {
        TagSaveException or FileInUseException => ex.Message,
        FileNotFoundException => "The file has been moved or deleted.",
        DirectoryNotFoundException => "The file has been moved or deleted.",
        UnauthorizedAccessException =>
            "Windows didn't let Lucent change it. The file may be read-only, or in a folder that needs administrator permission.",
        IOException io when IsInUse(io) => "Another program is using the file. Close it there and try again.",
        IOException io when IsDiskFull(io) => "The drive is full. Free up some space and try again.",
        PathTooLongException => "The file's location is too long for Windows to handle.",
        TagLib.UnsupportedFormatException => "Lucent can't write info into this kind of file.",
        CorruptFileException => "The file looks damaged, so Lucent didn't change it.",
        _ => "Something unexpected went wrong (" + ex.Message + ").",
    };

    /// <summary>
    /// Makes sure the file has the tag its format is read from, so every
    /// change has somewhere to go.
    /// </summary>
    private static void EnsureTags(TagLib.File file, string originalPath)
    {
        switch (Path.GetExtension(originalPath).ToLowerInvariant())
        {
            case ".mp3":
            case ".aac":
            case ".aif":
            case ".aiff":
            case ".aifc":
                EnsureId3v2(file);
                break;
            case ".wav":
                // A WAV's info goes in both an ID3v2 tag and a RIFF INFO list, so whichever one a
                // player reads has it.
                EnsureId3v2(file);
                file.GetTag(TagTypes.RiffInfo, create: true);
                break;
            case ".ogg":
            case ".oga":
            case ".flac":
            case ".opus":
                file.GetTag(TagTypes.Xiph, create: true);
                break;
            case ".m4a":
            case ".mp4":
                file.GetTag(TagTypes.Apple, create: true);
                break;
            case ".wma":
                file.GetTag(TagTypes.Asf, create: true);
                break;
            case ".ape":
            case ".wv":
                file.GetTag(TagTypes.Ape, create: true);
                break;
        }
    }

    /// <summary>
    /// Turns up an ID3v2 tag older than 2.3 to ID3v2.3. A fresh tag already
    /// says 2.3, and a newer one keeps its version.
    /// </summary>
    private static void EnsureId3v2(TagLib.File file)
    {
        // A tag already at 2.4 is left as it is, per the rule set in the static constructor.
        if (file.GetTag(TagTypes.Id3v2, create: true) is TagLib.Id3v2.Tag tag && tag.Version < 3)
        {
            tag.Version = 3;
        }
    }

    private static void Apply(TagLib.File file, TagChanges changes)
    {
        // A Windows Media file keeps a title and an artist in its own
        // descriptors as well as in its fields - and those descriptors are
        // what open the file next. Changing a field while leaving them
        // would undo the change the next time the file was opened, so a
        // descriptor of its own is taken out when the field it copies is
        // changed.
        if (file.GetTag(TagTypes.Asf) is TagLib.Asf.Tag asf)
        {
            // Both spellings are taken out, since a file may hold either.
            if (changes.Fields.ContainsKey(TagField.Title))
            {
                asf.RemoveDescriptors("Title");
                asf.RemoveDescriptors("title");
            }
            if (changes.Fields.ContainsKey(TagField.Artist))
            {
                asf.RemoveDescriptors("Author");
                asf.RemoveDescriptors("author");
            }
        }

        var tag = file.Tag;

        foreach (var (field, text) in changes.Fields)
        {
            // Cleared text becomes null or zero, which removes the field instead of leaving an
            // empty one.
            var value = text.Trim();
            string? single = value.Length == 0 ? null : value;
            // Text that isn't a number is written as zero, which clears the field.
            uint number = TagFields.TryParseNumber(value, out var parsed) ? parsed : 0;
            var list = TagFields.SplitList(value);

            switch (field)
            {
                case TagField.Title: tag.Title = single; break;
                case TagField.Artist: tag.Performers = list; break;
                case TagField.Album: tag.Album = single; break;
                case TagField.AlbumArtist: tag.AlbumArtists = list; break;
                case TagField.Year: tag.Year = number; break;
                case TagField.Track: tag.Track = number; break;
                case TagField.TrackCount: tag.TrackCount = number; break;
                case TagField.Disc: tag.Disc = number; break;
                case TagField.DiscCount: tag.DiscCount = number; break;
                case TagField.Genre: tag.Genres = list; break;
                case TagField.Composer: tag.Composers = list; break;
                case TagField.Bpm: tag.BeatsPerMinute = number; break;
                case TagField.Key: tag.InitialKey = single; break;
                case TagField.Comment: tag.Comment = single; break;
                case TagField.Lyrics: tag.Lyrics = single; break;
            }
        }

        // The artwork goes in with the text, not as a step of its own: it is
        // the same file, and a file that can refuse doesn't get to refuse the
        // two of them separately. The pictures go in as the tag's own
        // pictures, so the other tools read the same cover back.
        if (changes.Artwork is { } artwork)
        {
            // Pictures with no data are dropped, so an empty one isn't written back.
            var pictures = (tag.Pictures ?? []).Where(picture => picture.Data is not null && picture.Data.Count > 0)
                .Select(TagPicture.From).ToList();
            var updated = artwork.ApplyTo(pictures).Select(picture => picture.ToTagLib()).ToArray();
            SetPictures(file, updated);
        }
    }

    /// <summary>
    /// Puts the pictures where the player reads them from.
    ///
    /// A FLAC's own pictures are its PICTURE blocks, which the Vorbis comments
    /// next to them are not, so the pictures go there and any in the comments
    /// are taken out.
    /// </summary>
    private static void SetPictures(TagLib.File file, IPicture[] pictures)
    {
        if (file is TagLib.Flac.File flac)
        {
            flac.GetTag(TagTypes.FlacMetadata, create: true).Pictures = pictures;
            // The Vorbis comments are emptied only when they already exist; none is created just
            // to be emptied.
            flac.GetTag(TagTypes.Xiph)?.Pictures = [];
        }
        else
        {
            file.Tag.Pictures = pictures;
        }
    }

    /// <summary>
    /// What was asked for that the file doesn't have: the fields that don't
    /// read back from the saved copy the way they were asked for.
    /// </summary>
    private static IReadOnlyList<TagField> Verify(string temp, string mimeType, TimeSpan lengthBefore, TagChanges changes)
    {
        try
        {
            using var file = TagLib.File.Create(temp, mimeType, ReadStyle.Average);

            // Writing tags must never change the audio. A copy whose length
            // moved by more than half a second isn't saved.
            var lengthAfter = file.Properties?.Duration ?? TimeSpan.Zero;
            // A zero length before means it couldn't be measured, so there is nothing to compare
            // with.
            if (lengthBefore > TimeSpan.Zero && Math.Abs((lengthAfter - lengthBefore).TotalSeconds) > 0.5)
            {
                throw new TagSaveException("The saved copy didn't check out, so the original file was left as it was.");
            }

            var tag = file.Tag;
            var notSaved = new List<TagField>();
            foreach (var (field, wanted) in changes.Fields)
            {
                // Both sides go through Normalize, so a difference in form alone doesn't count as
                // a field not saved.
                if (TagFields.Normalize(field, wanted) != TagFields.Normalize(field, ReadBack(tag, field)))
                {
                    notSaved.Add(field);
                }
            }
            return notSaved;
        }
        catch (TagSaveException)
        {
            // Rethrown as is, so the wrapper below doesn't hide the audio-length message in a
            // second exception.
            throw;
        }
        catch (Exception ex)
        {
            // Any failure to read the copy back counts as a bad save, never as a partly done one.
            throw new TagSaveException("The saved copy didn't check out, so the original file was left as it was.", ex);
        }
    }

    private static string ReadBack(Tag tag, TagField field) => field switch
    {
        TagField.Title => tag.Title ?? string.Empty,
        TagField.Artist => TagFields.JoinList(tag.Performers),
        TagField.Album => tag.Album ?? string.Empty,
        TagField.AlbumArtist => TagFields.JoinList(tag.AlbumArtists),
        TagField.Year => TagFields.NumberText(tag.Year),
        TagField.Track => TagFields.NumberText(tag.Track),
        TagField.TrackCount => TagFields.NumberText(tag.TrackCount),
        TagField.Disc => TagFields.NumberText(tag.Disc),
        TagField.DiscCount => TagFields.NumberText(tag.DiscCount),
        TagField.Genre => TagFields.JoinList(tag.Genres),
        TagField.Composer => TagFields.JoinList(tag.Composers),
        TagField.Bpm => TagFields.NumberText(tag.BeatsPerMinute),
        TagField.Key => tag.InitialKey ?? string.Empty,
        TagField.Comment => tag.Comment ?? string.Empty,
        _ => tag.Lyrics ?? string.Empty,
    };

    /// <summary>
    /// Makes an AIFF's own size the file's real size.
    ///
    /// An AIFF says up front how many bytes its FORM chunk is. Growing a
    /// song's tags grows the file and can leave that word as it was, so a
    /// player that believes it stops short of the tag and never sees the
    /// cover.
    /// </summary>
    private static void RepairAiffSize(string path)
    {
        // Opened without sharing, so nothing else can read the size word while it is being
        // rewritten.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

        var head = new byte[12];
        if (stream.Read(head, 0, 12) != 12
            || head[0] != 'F' || head[1] != 'O' || head[2] != 'R' || head[3] != 'M')
        {
            return;
        }

        // Walk the file's own chunks; only a file whose chunks run to its
        // end is trusted to be fixed.
        var end = stream.Length;
        var position = 12L;
        var chunk = new byte[8];
        while (position + 8 <= end)
        {
            stream.Position = position;
            if (stream.Read(chunk, 0, 8) != 8)
            {
                return;
            }
            // The size is read as unsigned, so a top bit set gives a large length that ends the
            // walk rather than a negative one that would walk backwards.
            long size = (uint)((chunk[4] << 24) | (chunk[5] << 16) | (chunk[6] << 8) | chunk[7]);
            // Each chunk is an 8-byte header plus its data, padded to an even length: a 9-byte
            // chunk at 12 moves on to 12 + 8 + 9 + 1 = 30.
            position += 8 + size + (size & 1);
        }
        // The file's own padding at the end is fine either way.
        if (position != end && position != end + 1)
        {
            return;
        }

        // The FORM size counts everything after its own 8-byte header, so a 1,000-byte file should
        // say 992.
        var declared = (uint)((head[4] << 24) | (head[5] << 16) | (head[6] << 8) | head[7]);
        var actual = end - 8;
        // A file over 4 GiB can't state its size in the 32-bit word at all, so nothing is written
        // for it.
        if (declared == (uint)actual || actual > uint.MaxValue)
        {
            return;
        }

        // The word sits right after "FORM" and is big-endian, most significant byte first.
        stream.Position = 4;
        stream.Write(new byte[]
        {
            (byte)(actual >> 24), (byte)(actual >> 16), (byte)(actual >> 8), (byte)actual,
        }, 0, 4);
    }

    /// <summary>
    /// HResult of a file someone else has open. The low word is the Windows
    /// error: 32 "cannot access the file because it is being used by another
    /// process", 33 "the process cannot access the file because another
    /// process has locked a portion".
    /// </summary>
    internal static bool IsInUse(IOException ex) => (ex.HResult & 0xFFFF) is 32 or 33;

    /// <summary>
    /// 39 and 112 are the Windows errors for a full disk.
    /// </summary>
    private static bool IsDiskFull(IOException ex) => (ex.HResult & 0xFFFF) is 39 or 112;

    private static void DeleteQuietly(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Nothing useful to do about a stray saved copy.
        }
    }
}
