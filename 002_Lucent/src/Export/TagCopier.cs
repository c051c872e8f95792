namespace Lucent.Export;

/// <summary>
/// Carries a track's embedded tags from the file it was imported as to a lossless
/// master made from it, so the master still identifies itself.
/// </summary>
public static class TagCopier
{
    /// <summary>
    /// The tag types worth carrying. Nothing else a source file could contain
    /// makes sense inside the new one.
    /// </summary>
    private static readonly TagLib.TagTypes[] Carried =
        { TagLib.TagTypes.Xiph, TagLib.TagTypes.Id3v2, TagLib.TagTypes.RiffInfo };

    /// <summary>
    /// Copies the source's tags onto the destination, dropping the ReplayGain
    /// values measured against the pre-edit audio once the edits have changed
    /// what the audio sounds like. False when the tags could not be copied — the
    /// master is still written, without tags, rather than not at all.
    /// </summary>
    public static bool Copy(string sourcePath, string destinationPath, bool audioChanged)
    {
        try
        {
            using var source = TagLib.File.Create(sourcePath);
            // Creating the destination tag types before copying gives CopyTo somewhere to write
            // them in this format.
            using var destination = TagLib.File.Create(destinationPath);
            // The tag types the destination's format should hold.
            var wanted = destination switch
            {
                TagLib.Flac.File => TagLib.TagTypes.Xiph,
                TagLib.Aiff.File => TagLib.TagTypes.Id3v2,
                TagLib.Riff.File => TagLib.TagTypes.Id3v2 | TagLib.TagTypes.RiffInfo,
                _ => TagLib.TagTypes.Id3v2
            };
            foreach (var type in Carried)
            {
                // Only tag types the destination format holds are created; for example, a FLAC
                // master gets no ID3v2 tag.
                if ((wanted & type) != 0)
                {
                    destination.GetTag(type, create: true);
                }
            }
            source.Tag.CopyTo(destination.Tag, overwrite: true);
            // CopyTo leaves album art out, whatever it is asked to overwrite.
            destination.Tag.Pictures = source.Tag.Pictures;
            // Gains measured before the edits no longer describe the audio.
            if (audioChanged)
            {
                // NaN clears a ReplayGain value in TagLib, so stale gains are removed rather than
                // overwritten.
                destination.Tag.ReplayGainTrackGain = double.NaN;
                destination.Tag.ReplayGainTrackPeak = double.NaN;
                destination.Tag.ReplayGainAlbumGain = double.NaN;
                destination.Tag.ReplayGainAlbumPeak = double.NaN;
            }
            // Any exception up to and including Save yields false, leaving the master untagged.
            destination.Save();
            return true;
        }
        // TagLib throws a variety of exceptions on input it cannot parse.
        catch (Exception)
        {
            return false;
        }
    }
}
