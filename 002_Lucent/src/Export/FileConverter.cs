using Lucent.Editor;
using Lucent.Editor.Effects;
using NAudio.Wave;

namespace Lucent.Export;

/// <summary>
/// Renders the file converter's queue. Files are converted without opening them
/// in the editor. Each source is decoded and, when steps are queued, run through
/// its effect chain. It is then written through <see cref="ExportPipeline"/> in
/// the requested format.
///
/// Files convert concurrently, each in its own job. The number of jobs is bounded
/// so a large batch doesn't decode every file at once. Progress is an overall
/// fraction across the whole queue.
/// </summary>
public static class FileConverter
{
    /// <summary>Concurrent conversions: all but one core, at most four.</summary>
    public static int Parallelism => Math.Clamp(Environment.ProcessorCount - 1, 1, 4);

    /// <summary>
    /// Where a job's output would go under the current options: the file keeps its
    /// name with the new extension.
    /// </summary>
    public static string DestinationFor(string source, ExportOptions options)
    {
        // Without an output folder, the output goes beside its source. A source path with no
        // directory part falls back to the current folder.
        string folder = options.OutputFolder ?? Path.GetDirectoryName(source) ?? ".";
        string name = Path.GetFileNameWithoutExtension(source);
        string destination = Path.Combine(folder, name + options.Extension);

        // Writing the result over a file that's still being decoded would corrupt the
        // source, so converting a .wav to .wav in place appends " (converted)".
        if (string.Equals(Path.GetFullPath(destination), Path.GetFullPath(source), StringComparison.OrdinalIgnoreCase))
            destination = Path.Combine(folder, name + " (converted)" + options.Extension);

        return destination;
    }

    /// <summary>Picks " (2)", " (3)"… until the name is free on disk and in the batch.</summary>
    public static string NumberedName(string path, ISet<string> taken)
    {
        string folder = Path.GetDirectoryName(path) ?? ".";
        string stem = Path.GetFileNameWithoutExtension(path);
        string extension = Path.GetExtension(path);

        // The search starts at 2 because the unnumbered name counts as the first. The loop only
        // ends when a free name is found.
        for (int index = 2; ; index++)
        {
            string candidate = Path.Combine(folder, $"{stem} ({index}){extension}");
            // The batch set catches names already given to earlier jobs that haven't been written
            // to disk yet.
            if (!File.Exists(candidate) && !taken.Contains(candidate))
                return candidate;
        }
    }

    /// <param name="progress">The overall fraction done across the queue, in [0,1].</param>
    /// <param name="steps">The edit operations queued for this batch.</param>
    /// <remarks>
    /// Each file is converted in its own parallel job. A failed file doesn't stop
    /// the batch. Its <see cref="ConvertResult"/> carries the reason, and the other
    /// files carry on.
    /// </remarks>
    public static async Task<IReadOnlyList<ConvertResult>> ConvertAsync(
        IReadOnlyList<ConvertJob> jobs, ExportOptions options,
        IProgress<double>? progress, CancellationToken cancellation,
        IReadOnlyList<ProcessingStep>? steps = null)
    {
        steps ??= [];
        var fractions = new double[jobs.Count];
        var results = new ConvertResult?[jobs.Count];
        object gate = new();

        void Report(int index, double fraction)
        {
            // The lock keeps the fraction update and its sum together, so two jobs never report a
            // total that mixes half-written values.
            lock (gate)
            {
                fractions[index] = fraction;
                // Dividing by the job count keeps the overall value in [0,1]. For example, with
                // four jobs at 1, 0.5, 0 and 0 the report is 1.5 / 4 = 0.375. Max(1, …) avoids
                // dividing by zero on an empty queue.
                progress?.Report(fractions.Sum() / Math.Max(1, jobs.Count));
            }
        }

        // Running an effect chain loads the whole file into memory, so at most two
        // files convert at once when steps are queued.
        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = steps.Count > 0 ? Math.Min(2, Parallelism) : Parallelism,
            CancellationToken = cancellation,
        };

        try
        {
            await Parallel.ForEachAsync(Enumerable.Range(0, jobs.Count), parallelOptions, (index, token) =>
            {
                results[index] = ConvertOne(jobs[index], options, steps,
                    fraction => Report(index, fraction), token);
                // This marks the file complete even when it failed, so the overall fraction still
                // reaches 1 for a batch that had errors.
                Report(index, 1);
                return ValueTask.CompletedTask;
            });
        }
        catch (OperationCanceledException) { }

        // Any slot still null when the loop stops never got a result, so that file is reported as
        // cancelled. The list keeps the order of the jobs.
        return jobs.Select((job, i) => results[i] ?? new ConvertResult(job, "Cancelled", null)).ToList();
    }

    private static ConvertResult ConvertOne(ConvertJob job, ExportOptions options,
        IReadOnlyList<ProcessingStep> steps, Action<double> progress, CancellationToken cancellation)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(job.Destination)!);

            // Without steps, the file streams straight through. With steps, it is
            // loaded and processed in memory first, then written from the buffer.
            if (steps.Count > 0)
            {
                var (buffer, notes) = Process(job.Source, steps,
                    fraction => progress(fraction * 0.600), cancellation);
                // The steps have changed the audio, so its old ReplayGain tags aren't carried over.
                // The export's note, if any, joins the step notes.
                string? exportNote = ExportPipeline.Write(new AudioBufferSampleProvider(buffer), buffer.Frames,
                    job.Destination, job.Source, audioChanged: true,
                    options, job.ReplaceExisting,
                    fraction => progress(0.600 + fraction * 0.400), cancellation);
                if (exportNote is not null) notes.Add(exportNote);
                // Duplicate notes from repeated steps are reported only once.
                return new ConvertResult(job, null,
                    notes.Count > 0 ? string.Join(" ", notes.Distinct()) : null);
            }

            using var reader = Lucent.Audio.AudioReaderFactory.Open(job.Source);
            // A zero BlockAlign would make the division throw, so the frame count falls back to 0
            // instead.
            long frames = reader.WaveFormat.BlockAlign > 0
                ? reader.Length / reader.WaveFormat.BlockAlign : 0;

            string? note = ExportPipeline.Write(reader.ToSampleProvider(), frames,
                job.Destination, job.Source, audioChanged: false,
                options, job.ReplaceExisting, progress, cancellation);
            return new ConvertResult(job, null, note);
        }
        catch (OperationCanceledException)
        {
            return new ConvertResult(job, "Cancelled", null);
        }
        catch (Exception ex)
        {
            // AudioFileException messages are already meant for the user, so they pass through as
            // they are. Everything else gets reworded.
            return new ConvertResult(job, ex is AudioFileException ? ex.Message : FriendlyError(ex), null);
        }
    }

    /// <summary>
    /// Loads the file and runs the chain over it. Each step gets its own
    /// <see cref="EffectContext"/>. The notes the steps leave are collected,
    /// except those from click removal.
    /// </summary>
    public static (AudioBuffer Buffer, List<string> Notes) Process(
        string path, IReadOnlyList<ProcessingStep> steps,
        Action<double>? progress, CancellationToken cancellation)
    {
        // The load is reported as the first slice of the job's progress, and the
        // chain fills the rest.
        var (buffer, _, _) = AudioFileLoader.Load(path, new Reporter(f => progress?.Invoke(f * 0.3)), cancellation);

        var notes = new List<string>();
        for (int i = 0; i < steps.Count; i++)
        {
            var (effect, range) = steps[i].ToEffect(buffer.Frames, buffer.SampleRate);
            // An empty range means the step applies to the whole file.
            if (range.IsEmpty) range = new FrameRange(0, buffer.Frames);

            int step = i;
            // Step i covers the span from 0.3 + 0.7·i/n to 0.3 + 0.7·(i+1)/n. With two steps, step
            // 1 at half done reports 0.3 + 0.7·1.5/2 = 0.825. Copying i into step keeps each
            // closure from sharing the loop variable.
            var context = new EffectContext(new Reporter(f => progress?.Invoke(0.3 + 0.7 * (step + f) / steps.Count)), cancellation);
            var result = effect.Process(buffer.Slice(range.Start, range.Length), context);
            // Splicing the result back in lets a step change the length of its range. Later steps
            // then see the new frame count.
            buffer = buffer.Splice(range.Start, range.Length, result);

            string? note = context.Note;
            if (note is not null && effect is not ClickRemovalEffect)
                notes.Add(note);
        }

        return (buffer, notes);
    }

    /// <summary>
    /// A short, human-facing reason a file failed, for the outcome column.
    /// Permissions, file locks and a full disk each get their own wording.
    /// Any other failure says the file couldn't be written, read or converted.
    /// Internal terminology stays out.
    /// </summary>
    public static string FriendlyError(Exception ex)
    {
        return ex switch
        {
            UnauthorizedAccessException => "Lucent isn't allowed to write to that folder.",
            IOException io when SafeFile.IsFileInUse(io) =>
                "The file is open in another program, or playing in Lucent.",
            IOException io when (io.HResult & 0xFFFF) == 0x70 => "The disk is full.",
            IOException => "The file couldn't be written (" + ex.Message + ").",
            _ => "The file couldn't be read or converted (" + ex.Message + ")."
        };
    }

    /// <summary>Forwards progress values to a callback.</summary>
    private sealed class Reporter(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
