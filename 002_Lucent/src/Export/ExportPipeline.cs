using System.Threading;
using Lucent.Audio;
using Lucent.Editor;
using NAudio.Wave;

namespace Lucent.Export;

/// <summary>
/// Turns a sample chain into a finished file and puts it in place without ever handing callers a
/// file that exists but might not be whole.
/// </summary>
public static class ExportPipeline
{
    /// <param name="expectedFrames">how much the source holds, in frames, for the progress bar and the check</param>
    /// <param name="finalPath">where the file ends up</param>
    /// <param name="tagSource">what to copy tags from, or null</param>
    /// <returns>a note describing anything worth telling someone about</returns>
    /// <exception cref="OperationCanceledException">the request was cancelled</exception>
    /// <exception cref="AudioFileException">the encoder itself failed, or the result wouldn't play back</exception>
    public static string? Write(ISampleProvider source, long expectedFrames, string finalPath,
                               string? tagSource, bool audioChanged, ExportOptions options, bool replaceExisting,
                               Action<double>? progress, CancellationToken cancellation)
    {
        // Encoding and checking finish fully before anything is placed at finalPath.
        PreparedFile prepared = Prepare(source, expectedFrames, finalPath, tagSource, audioChanged,
                                        options, progress, cancellation);
        prepared.Commit(replaceExisting);
        return prepared.Note;
    }

    /// <summary>
    /// Encodes and verifies a file without touching <paramref name="finalPath"/>, leaving the
    /// caller to put it in place once it has decided what to do about any file already there.
    /// </summary>
    /// <exception cref="OperationCanceledException">the request was cancelled</exception>
    /// <exception cref="AudioFileException">the encoder itself failed, or the result wouldn't play back</exception>
    public static PreparedFile Prepare(ISampleProvider source, long expectedFrames, string finalPath,
                                       string? tagSource, bool audioChanged, ExportOptions options,
                                       Action<double>? progress, CancellationToken cancellation)
    {
        string temporary = SafeFile.TemporaryPathFor(finalPath);
        try
        {
            // Captured before mixdown and resampling, because expectedFrames is counted in source
            // frames at this rate.
            int originalRate = source.WaveFormat.SampleRate;
            if (options.Mono && source.WaveFormat.Channels > 1)
            {
                source = new MonoMixdown(source);
            }

            string? note = AudioEncoder.Encode(source, temporary, options, expectedFrames,
                                               fraction => progress?.Invoke(fraction * 0.95), cancellation);
            SafeFile.Hide(temporary);
            cancellation.ThrowIfCancellationRequested();

            // Tags go onto the temporary file before Verify, so the file that gets checked is the
            // file that gets committed.
            if (tagSource is not null && !TagCopier.Copy(tagSource, temporary, audioChanged))
            {
                note = Join(note, "The tags couldn't be copied, so the new file has none.");
            }

            // No length check when the expected size is unknown; e.g. 441000 frames at 44100 Hz
            // expect 10 seconds.
            TimeSpan? expected = expectedFrames > 0
                ? TimeSpan.FromSeconds(expectedFrames / (double)originalRate)
                : null;
            Verify(temporary, expected);
            cancellation.ThrowIfCancellationRequested();
            progress?.Invoke(1);
            return new PreparedFile(temporary, finalPath, note);
        }
        catch
        {
            // On any failure or cancellation the temporary file is removed and the exception
            // passed on unchanged.
            SafeFile.Discard(temporary);
            throw;
        }
    }

    /// <summary>
    /// Proves the new file decodes and runs for about its expected length before it takes the
    /// place of the old one.
    /// </summary>
    /// <exception cref="AudioFileException">the file would not decode whole</exception>
    private static void Verify(string path, TimeSpan? expected)
    {
        try
        {
            using WaveStream reader = AudioReaderFactory.Open(path);
            ISampleProvider provider = reader.ToSampleProvider();
            // The buffer holds one second of audio; a single read proves the file starts decoding.
            var buffer = new float[provider.WaveFormat.SampleRate * provider.WaveFormat.Channels];

            int first = provider.Read(buffer, 0, buffer.Length);
            // Clips of 0.1 s or less skip the check. Otherwise it allows the larger of one second
            // or 2% of the length, e.g. 3.6 s for a 3-minute clip.
            if (expected is { } contents && contents > TimeSpan.FromSeconds(0.1) &&
                (first == 0 || Math.Abs((reader.TotalTime - contents).TotalSeconds) >
                               Math.Max(1, contents.TotalSeconds * 0.02)))
            {
                throw new InvalidDataException($"The new file is {reader.TotalTime} long instead of {contents}.");
            }
        }
        catch (Exception ex)
        {
            // Every failure, including a failure to open the file, is reported as the same
            // AudioFileException.
            throw new AudioFileException(
                "The new file didn't play back correctly, so it wasn't kept. Your original file is untouched.", ex);
        }
    }

    /// <summary>
    /// Assumes second is not null whenever first isn't; a null second would leave a trailing space.
    /// </summary>
    private static string? Join(string? first, string? second) =>
        first is null ? second : first + " " + second;
}

/// <summary>
/// A finished encode that has not been placed anywhere yet.
/// </summary>
public sealed class PreparedFile
{
    internal PreparedFile(string temporaryPath, string finalPath, string? note)
    {
        TemporaryPath = temporaryPath;
        FinalPath = finalPath;
        Note = note;
    }

    public string TemporaryPath { get; }
    public string FinalPath { get; }

    /// <summary>Anything worth reporting that the commit doesn't itself fail on, such as a lost tag.</summary>
    public string? Note { get; }

    /// <summary>Puts the file in place, or discards it if that fails.</summary>
    public void Commit(bool replaceExisting)
    {
        try
        {
            SafeFile.Commit(TemporaryPath, FinalPath, replaceExisting);
        }
        catch
        {
            // A failed commit removes the temporary file, so a failed placement never leaves it
            // behind.
            Discard();
            throw;
        }
    }

    /// <summary>Removes the file without ever having touched what it was for.</summary>
    public void Discard() => SafeFile.Discard(TemporaryPath);
}
