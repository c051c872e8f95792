using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SharpMetal.Metal;
using Lucent.Audio;
using Lucent.Export;
using Lucent.Mac.Interop;
using Lucent.Mac.Visuals;
using Lucent.Visualizer;

namespace Lucent.Mac.Export;

/// <summary>
/// Renders the visuals to a movie on the Mac's own Metal pipeline, picture and sound in step.
///
/// No stopwatch is read while anything is being drawn. Frame N sits at the
/// time the <see cref="VideoTimeline"/> gives it, and the sound written with
/// it is the track's own samples for that frame. Up to three frames are
/// queued on the GPU ahead of the one being read back and written. All of
/// the work runs on a background thread of below-normal priority.
/// </summary>
public static class VideoRecorder
{
    /// <inheritdoc cref="RecordAsync(VideoRecordingOptions, IProgress{VideoRecordingProgress}?, CancellationToken, MetalShaderFiles?)"/>
    public static Task<VideoRecordingResult> RecordAsync(
        VideoRecordingOptions options,
        IProgress<VideoRecordingProgress>? progress,
        CancellationToken cancellation)
        => RecordAsync(options, progress, cancellation, files: null);

    /// <summary>
    /// Records a movie without drawing on the screen. The drawing, the waiting
    /// and the writing all happen on a thread of their own, under that
    /// thread's own autorelease pool. The caller hears about the work only
    /// through the progress reports.
    /// </summary>
    internal static Task<VideoRecordingResult> RecordAsync(
        VideoRecordingOptions options,
        IProgress<VideoRecordingProgress>? progress,
        CancellationToken cancellation,
        MetalShaderFiles? files)
    {
        // Continuations run asynchronously so that whoever awaits the task is never resumed on the
        // recorder thread itself, which would keep that thread busy after the work ends.
        var done = new TaskCompletionSource<VideoRecordingResult>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        new Thread(() =>
        {
            try
            {
                using var pool = AutoreleasePool.Begin();
                done.SetResult(Record(options, files ?? new MetalShaderFiles(), progress, cancellation));
            }
            catch (OperationCanceledException)
            {
                // A cancelled recording ends the task as cancelled rather than faulted, so callers
                // can tell the two apart.
                done.SetCanceled(cancellation);
            }
            catch (Exception e)
            {
                done.SetException(e);
            }
        })
        { IsBackground = true, Name = "Video recorder", Priority = ThreadPriority.BelowNormal }
            .Start();
        return done.Task;
    }

    /// <summary>
    /// Uses the hardware encoder first. If that encoder fails, it starts the
    /// work again with macOS's own encoder, rather than sending back neither a
    /// movie nor a reason why.
    /// </summary>
    private static VideoRecordingResult Record(
        VideoRecordingOptions options,
        MetalShaderFiles files,
        IProgress<VideoRecordingProgress>? progress,
        CancellationToken cancellation)
    {
        var clock = Stopwatch.StartNew();

        // When the presets cycle on their own and no beats were handed in,
        // the song's beats are found before anything else is started.
        var beats = options.Beats;
        // Beats handed in by the caller are used as they stand, and beats are only looked for when
        // the presets cycle on their own.
        if (options.Auto && beats is null)
        {
            progress?.Report(new VideoRecordingProgress("Finding the beat…", 0, 0));
            beats = BeatMap.Analyze(options.TrackPath, cancellation);
        }

        var encoder = new EncoderChoice();
        try
        {
            // The same stopwatch spans both attempts, so the elapsed time reported at the end
            // includes any first attempt that failed.
            return RecordOnce(options, files, beats, encoder, allowHardware: true, progress, clock, cancellation);
        }
        catch (VideoEncoderException e) when (encoder.Hardware)
        {
            ErrorLog.Write("Video recording (hardware encoder)", e);
            progress?.Report(new VideoRecordingProgress(
                "The Mac's video encoder stopped, so starting again with macOS's own…", 0, 0));
            return RecordOnce(options, files, beats, encoder, allowHardware: false, progress, clock, cancellation);
        }
    }

    private static VideoRecordingResult RecordOnce(
        VideoRecordingOptions options,
        MetalShaderFiles files,
        BeatMap? beats,
        EncoderChoice encoder,
        bool allowHardware,
        IProgress<VideoRecordingProgress>? progress,
        Stopwatch clock,
        CancellationToken cancellation)
    {
        var fps = options.FrameRate;
        var width = options.Width;
        var height = options.Height;

        // The movie is written to a temporary file. That file is renamed into
        // place only once it is finished.
        var partial = SafeFile.TemporaryPathFor(options.OutputPath);
        // This stays false until the rename has succeeded, so every earlier exit, including
        // cancellation, deletes the temporary file.
        var complete = false;
        try
        {
            var device = MetalSupport.TryCreateDevice()
                ?? throw new InvalidOperationException("This Mac can't run Metal, so the visuals can't be drawn.");
            using var audio = new RecordingAudio(options.TrackPath);
            var sampleRate = audio.SampleRate;
            var timeline = new VideoTimeline(options, sampleRate, audio.Duration);
            var samplesPerFrame = timeline.SamplesPerFrame;
            var frames = timeline.Frames;
            var skipped = timeline.WarmUpFrames;

            // The samples before the warm-up start are skipped without being drawn, so the warm-up
            // frames hear exactly the music that leads into the first frame kept.
            audio.Skip(timeline.SkippedSamples, cancellation);

            var analyzer = new AudioAnalyzer();
            using var engine = VisualEngine.CreateOffscreen(device, analyzer, files, options.Presets);

            // With an empty preset list the upper bound is zero rather than minus one, so the
            // clamp still returns zero.
            var preset = Math.Clamp(options.PresetIndex, 0, Math.Max(0, options.Presets.Count - 1));
            engine.PresetIndex = preset;
            engine.AutoCycle = options.Auto;
            engine.AutoCycleChoices = options.AutoChoices;
            engine.AutoCycleSeconds = options.AutoCycleSeconds;
            engine.TransitionSeconds = options.TransitionSeconds;
            engine.MorphTransitionsOnly = options.MorphTransitionsOnly;
            engine.Quality = options.Detail;
            engine.BloomStrength = options.BloomStrength;
            // The engine is never asked for fewer pixels than the movie's own frame size.
            engine.TargetPixels = Math.Max(options.TargetPixels, width * height);
            engine.SongBeats = beats;

            // Every preset the recording can reach is prepared up front, so
            // that none is built in the middle of the frames already queued.
            List<int> reachable;
            if (!options.Auto)
            {
                reachable = [preset];
            }
            else
            {
                var choices = options.AutoChoices
                    ?? Enumerable.Range(0, options.Presets.Count).ToList();
                // The starting preset is appended even when it is already among the choices, so it
                // is prepared even if it is not one of them.
                reachable = choices
                    .Append(preset)
                    .ToList();
            }
            progress?.Report(new VideoRecordingProgress("Getting the visuals ready…", 0, 0));
            engine.OpenOffscreen(
                width,
                height,
                reachable,
                (compiled, total) => progress?.Report(new VideoRecordingProgress(
                    "Getting the visuals ready…",
                    (double)compiled / total,
                    0)),
                cancellation);

            using var reader = new VideoFrameReader(engine.Device, width, height);

            // The hardware encoder is allowed only on the first attempt.
            // macOS's own encoder does the same job on any Mac.
            using var writer = Mp4Writer.Create(
                partial, width, height, fps, options.VideoBitrate,
                sampleRate, options.AudioBitrate, allowHardware, false);

            // The temporary file is hidden only after the writer has created it.
            SafeFile.Hide(partial);

            // This records whether the hardware was in use, so that a failure
            // is retried only when it was.
            encoder.Hardware = writer.HardwareAllowed;

            var silence = Array.Empty<byte>();
            var delta = timeline.DeltaTime;

            var written = 0L;

            // The frame counter advances only here, so the video timestamps stay contiguous from
            // zero in the order the frames were submitted.
            void WriteOldest()
            {
                writer.WriteVideo(reader.ReadOldest, written);
                written++;
            }

            var start = clock.Elapsed;
            var reported = TimeSpan.Zero;
            // Negative indices are the warm-up frames. For example, with 30 warm-up frames and 300
            // frames, the loop runs from -30 to 299 and keeps 300 of them.
            for (var index = -skipped; index < frames; index++)
            {
                cancellation.ThrowIfCancellationRequested();

                // Each frame gets its own pool, so the objects created for one frame are released
                // before the next frame rather than piling up over the whole recording.
                using var frame = AutoreleasePool.Begin();

                // The analyzer is also fed during the warm-up frames, so the
                // first frame kept is drawn from the music leading up to it.
                analyzer.Update(delta, audio.Latest, sampleRate);

                var buffer = engine.DrawOffscreen(
                    timeline.Clock(index), delta, timeline.SongPosition(index));

                // A warm-up frame is drawn and thrown away, and none of its
                // audio is written.
                var wave = audio.Read(samplesPerFrame, ref silence);
                if (index < 0)
                {
                    // A discarded frame's buffer is still committed so that the GPU work it holds
                    // is sent off, but it is never given to the reader.
                    buffer.Commit();
                    continue;
                }
                // The audio position is worked out from the frame index. At 800 samples per frame,
                // frame 10 starts at sample 8000.
                writer.WriteAudio(silence, wave, (long)index * samplesPerFrame);

                // The oldest frame is waited on only once three are in flight.
                if (reader.Pending == VideoFrameReader.Depth)
                {
                    // Writing the oldest frame first keeps at most three submitted, so the CPU
                    // never runs more than three frames ahead of the GPU.
                    WriteOldest();
                }
                reader.Submit(buffer, engine.OffscreenOutput);

                var now = clock.Elapsed;
                // Progress is reported at most about five times a second, however fast the frames
                // are drawn.
                if (progress is not null && now - reported > TimeSpan.FromMilliseconds(200))
                {
                    reported = now;
                    progress.Report(timeline.Progress(index, (now - start).TotalSeconds));
                }
            }

            // The frames still in flight are written, then the file is closed.
            using (AutoreleasePool.Begin())
            {
                while (reader.Pending > 0)
                {
                    WriteOldest();
                }
                progress?.Report(new VideoRecordingProgress("Finishing the file…", 1, 0));
                writer.Finish();
            }
            // This is read before the writer is disposed.
            var encoded = writer.HardwareEncoder
                ? "Encoded by the Mac's video encoder hardware."
                : "Encoded by macOS's own H.264 encoder.";
            // The writer is disposed before the file is committed, so the file is closed when it
            // is renamed into place.
            writer.Dispose();
            SafeFile.Commit(partial, options.OutputPath, true);
            complete = true;
            return new VideoRecordingResult(options.OutputPath, timeline.Length, clock.Elapsed, encoded);
        }
        finally
        {
            if (!complete)
            {
                SafeFile.Discard(partial);
            }
        }
    }

    // Shared with the attempt that follows a failed one.
    private sealed class EncoderChoice
    {
        /// <summary>
        /// The retry reads this flag after the first attempt has thrown, which is why it lives in a
        /// shared object instead of a local.
        /// </summary>
        public bool Hardware { get; set; }
    }
}
