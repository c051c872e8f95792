/*
 * Runs the app's checks one after another and turns their results into a process exit code. Run
 * reads the command line, adds up the problem count each check returns, and exits with 0 only when
 * the sum is 0. The checks in this file print plain lines or ::error::, ::warning:: and ::notice::
 * workflow annotations, and only reported errors raise their count. The visuals check hands its
 * Metal device, visual engine, audio capture, made-up music and frame clock on to TimeVisuals, so
 * the timing pass carries on the same clock and music instead of starting fresh. The recording,
 * translation and gapless checks each work in a temporary folder that a finally block removes.
 */
using Lucent.Audio;
using Lucent.Export;
using Lucent.Library;
using Lucent.Playlist;
using NAudio.Wave;
using SkiaSharp;
using System.Collections.Generic;
using Lucent.Mac.Audio;
using Lucent.Mac.Export;
using Lucent.Mac.Interop;
using Lucent.Mac.Streaming;
using Lucent.Mac.Visuals;
using SharpMetal.Foundation;
using SharpMetal.Metal;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Lucent.Visualizer;

namespace Lucent.Mac;

/// <summary>
/// Checks the app's sound, video, visuals and system hookups on this Mac, printing annotations
/// for the build workflow to report on.
/// </summary>
public static partial class SelfTest
{
    /// <summary>
    /// Size of the off-screen texture each visual is drawn into, and of each cell of the contact
    /// sheet; Brightness and CopyToSheet also read frames of exactly this size, so all three depend
    /// on these two values together.
    /// </summary>
    const int Width = 320;
    const int Height = 180;
    /// <summary>
    /// A visual is first judged once 45 of its own frames have been drawn, three quarters of a
    /// second at the 60 frames a second that FrameSeconds sets.
    /// </summary>
    const int FramesPerVisual = 45;
    /// <summary>
    /// Extra frames a still-black visual may draw: 720 frames at 60 a second is the 12 seconds the
    /// summary prints as SlowStarterFrames / 60.
    /// </summary>
    const int SlowStarterFrames = 720;
    /// <summary>
    /// After the first check, brightness is read again only every 30 frames, so checks fall on
    /// drawn frames 45, 75, 105 and so on.
    /// </summary>
    const int CheckEvery = 30;
    /// <summary>
    /// Mean brightness, on the 0 to 1 scale that Brightness returns, below which a frame counts as
    /// black; 0.004 × 255 is about one level of an 8-bit channel.
    /// </summary>
    const double DarkBrightness = 0.004;
    /// <summary>
    /// Flash readings are taken on drawn frames 16 through 45, thirty readings, all before the
    /// first brightness check.
    /// </summary>
    const int FlashWatchFrom = 16;
    const double FrameSeconds = 1.0 / 60;

    /// <summary>
    /// Rate of the made-up music fed to the capture each frame and of the WAV written for the
    /// recording check; one frame's worth is 44100 / 60 = 735 samples.
    /// </summary>
    const int SampleRate = 44100;
    const int RecordingWidth = 320;
    const int RecordingHeight = 180;
    const int RecordingFrameRate = 30;
    /// <summary>
    /// The recording covers 0.5 s to 2.5 s of a 3-second song, so CheckVideo expects a 2.00-second
    /// video.
    /// </summary>
    static readonly TimeSpan RecordingFrom = TimeSpan.FromSeconds(0.5);
    static readonly TimeSpan RecordingTo = TimeSpan.FromSeconds(2.5);
    /// <summary>
    /// Cancels the recording after three minutes; the wait in TestRecording allows 30 seconds
    /// beyond this before giving up.
    /// </summary>
    static readonly TimeSpan RecordingTimeLimit = TimeSpan.FromMinutes(3);

    const int GaplessRate = 44100;
    const int GaplessChannels = 2;
    /// <summary>
    /// Frame counts of the two gapless test tracks. The first, 22087 stereo frames, is 44174
    /// samples, not a multiple of the 1002-sample reads in CheckChain and CheckCrossfade, so the
    /// switch to the second track happens partway through a read.
    /// </summary>
    const int FirstTrackFrames = 22087;
    const int SecondTrackFrames = 14711;

    /// <summary>
    /// Size for TimeVisuals, drawn into a private texture that is never read back; only the GPU's
    /// own start and end times are used there.
    /// </summary>
    const int TimingWidth = 2000;
    const int TimingHeight = 1280;
    /// <summary>
    /// TimeVisuals takes up to 5 timed frames per visual, stops timing one visual after 8 s once it
    /// has a reading, and stops starting new visuals once 10 minutes have gone.
    /// </summary>
    const int TimingFrames = 5;
    static readonly TimeSpan TimingPerVisual = TimeSpan.FromSeconds(8);
    static readonly TimeSpan TimingBudget = TimeSpan.FromMinutes(10);
    /// <summary>
    /// The timing summary lists the 15 slowest visuals and warns about any that took more than 10
    /// times the typical, median, time.
    /// </summary>
    const int SlowestListed = 15;
    const double HeavyTimesTypical = 10;

    /// <summary>
    /// Runs every check in a fixed order and sums their problem counts; nothing short-circuits, so
    /// later checks still run and report after earlier ones fail.
    /// </summary>
    public static int Run(string[] args)
    {
        string? sheetPath = null;
        var files = new List<string>();
        var videos = new List<string>();
        string? formatsSheetPath = null;
        // Each flag that takes a value consumes the next argument. A flag at the very end, with
        // nothing after it, falls to the else branch and is treated as a file to decode. For
        // example, "a.flac --sheet out.png b.mp3" decodes a.flac and b.mp3 and writes the contact
        // sheet to out.png; --video may be given more than once.
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--sheet" && i + 1 < args.Length)
                sheetPath = args[++i];
            else if (args[i] == "--video" && i + 1 < args.Length)
                videos.Add(args[++i]);
            else if (args[i] == "--formats" && i + 1 < args.Length)
                formatsSheetPath = args[++i];
            else
                files.Add(args[i]);
        }

        // Each file that fails adds exactly one problem, whether it threw, decoded to silence or
        // couldn't be read after seeking back.
        var problems = 0;
        foreach (var file in files)
            if (!TestDecoding(file))
                problems++;

        problems += FormatSelfTest.Run(Console.WriteLine, formatsSheetPath);

        // The radio check gets the folder named hls-fmp4 beside the formats sheet, or null when no
        // --formats path was given.
        problems += Lucent.Radio.RadioSelfTest.Run(Console.WriteLine,
            formatsSheetPath == null ? null
                : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(formatsSheetPath))!, "hls-fmp4"));

        // The video check is told whether this is a virtual Mac, read through sysctl below.
        problems += Lucent.Video.VideoSelfTest.Run(Console.WriteLine, videos, IsVirtualMachine());
        problems += TestOutputDevices();
        problems += TestGapless();
        problems += TestOtherApps();
        problems += Lucent.Audio.EditorFeedSelfTest.Run(Console.WriteLine);
        problems += Lucent.Audio.LoudnessSelfTest.Run(Console.WriteLine);
        problems += Lucent.Audio.EqualizerSelfTest.Run(Console.WriteLine);
        problems += Lucent.Audio.ListeningWatchdogSelfTest.Run(Console.WriteLine);
        problems += TestRecording();
        // The recording check receives TestDecoding as a delegate that takes a path and reports
        // whether it decoded.
        problems += Lucent.Recording.RecordingSelfTest.Run(Console.WriteLine, TestDecoding);
        problems += TestLiveInputs();
        problems += TestVisuals(sheetPath);
        problems += TestRuntimeTranslation();
        problems += TestMediaControls();
        problems += Lucent.Editor.Stems.StemSelfTest.Run(Console.WriteLine);
        problems += Lucent.Editor.Dsp.MusicSelfTest.Run(Console.WriteLine);
        problems += Lucent.Audio.SongMapSelfTest.Run(Console.WriteLine);
        problems += Lucent.Lastfm.ScrobbleSelfTest.Run(Console.WriteLine);
        problems += Lucent.Library.TempoKeySelfTest.Run(Console.WriteLine);
        problems += Lucent.Library.LibraryGroupsSelfTest.Run(Console.WriteLine);
        problems += Lucent.Library.ColumnWidthsSelfTest.Run(Console.WriteLine);
        problems += Lucent.Streaming.CoverSelfTest.Run(Console.WriteLine);
        problems += Lucent.Streaming.SpotifyLimitSelfTest.Run(Console.WriteLine);
        problems += Lucent.Streaming.SpotifyVolume.SelfTest(Console.WriteLine);
        problems += PlaylistColumnsSelfTest.Run(Console.WriteLine);
        problems += Lucent.Streaming.StreamedSongSelfTest.Run(Console.WriteLine);

        // Exit code 1 for any problem at all, 0 only for a run with none.
        Console.WriteLine(problems == 0 ? "Self-test passed." : $"Self-test failed: {problems} problem(s).");
        return problems == 0 ? 0 : 1;
    }

    /// <summary>
    /// Listening to what other apps play: the capture's feed from outside the player, the Music
    /// app's AppleScript answers read back, and, where macOS has taps, a tap started and let go.
    /// </summary>
    static int TestOtherApps()
    {
        var problems = 0;
        // The rate calls test precedence: the player asks for 44100, listening to other apps
        // switches to 48000, and a later request for 96000 while still listening must leave the
        // rate at 48000 yet be remembered for when listening ends.
        var capture = new AudioCapture();
        capture.Reset(44100);
        capture.BeginExternal(48000);
        capture.Reset(96_000);
        // Player samples of 1 and external samples of 0.5 can be told apart when read back: a 1
        // among the heard samples means the player's sound got into the external feed.
        capture.Write(new float[] { 1, 1, 1, 1 });
        capture.WriteExternal(new float[] { 0.5f, 0.5f, 0.5f, 0.5f }, new float[] { 0.5f, 0.5f, 0.5f, 0.5f },
            new float[] { 0.5f, 0.5f, 0.5f, 0.5f });

        Thread.Sleep(50);
        var heard = new float[4];
        capture.ReadLatest(heard, capture.DelaySamples);
        // Passes only if the rate is still 48000, no delay is applied, and every heard sample is
        // 0.5 or silence with at least one 0.5; an all-zero read fails too, since none of the
        // external sound came through.
        if (capture.SampleRate != 48000 || capture.DelaySamples != 0
            || heard.Any(sample => sample != 0.5f && sample != 0f)
            || !heard.Contains(0.5f))
        {
            problems++;
            Console.WriteLine($"::error::Listening to other apps mixed in the player's sound " +
                $"({string.Join(", ", heard)} at {capture.SampleRate} Hz).");
        }

        // Ending external listening must restore 96000, the last rate the player asked for rather
        // than the 44100 it began with, and clear IsExternal.
        capture.EndExternal();
        if (capture.SampleRate != 96_000 || capture.IsExternal)
        {
            problems++;
            Console.WriteLine("::error::After listening to other apps, the capture went back to " +
                $"{capture.SampleRate} Hz instead of the player's 96000 Hz.");
        }

        // Reading back what the Music app's AppleScript answered: artwork comes back as hex in a
        // string, and a playlist comes back as fields around their separators.
        var cover = AppleMusicRemote.ParseData("«data JPEGFFD8FFE0»");
        // The hex after the type word must read back as four bytes; only the count and the first
        // two bytes are checked.
        if (cover == null || cover.Length != 4 || cover[0] != 0xFF || cover[1] != 0xD8)
        {
            problems++;
            Console.WriteLine("::error::The Music app's artwork, as AppleScript gives it, didn't read back as its bytes.");
        }

        // Fields are split by U+001F and, inside a field, one value per track by U+001E: ids B2
        // and C3, titles One and Two, albums Album and empty, durations 245.5 and 61,25. The
        // second track must keep an empty album as "" and read 61,25 as 61.25 seconds, so a comma
        // decimal separator has to be accepted.
        var playlist = AppleMusicRemote.ParseList("A1",
            $"Road trip\u001fB2\u001eC3\u001fOne\u001eTwo\u001fArtist\u001eArtist\u001fAlbum\u001e\u001f245.5\u001e61,25");
        if (playlist == null || playlist.Name != "Road trip" || playlist.Tracks == null
            || playlist.Tracks.Count != 2 || playlist.Tracks[1] is not { } two
            || two.Id != "C3" || two.Title != "Two" || two.Album != ""
            || playlist.Tracks[1].Duration != TimeSpan.FromSeconds(61.25))
        {
            problems++;
            Console.WriteLine("::error::The Music app's playlist, as AppleScript gives it, didn't read back as its songs.");
        }

        // The catalogue's extra fields: album artist, genre, year, track, disc, and how many
        // minutes ago the song was added.
        var catalogue = AppleMusicRemote.ParseList("A1",
            $"Road trip\u001fB2\u001fOne\u001fArtist\u001fAlbum\u001f245.5\u001f" +
            $"Various\u001fAmbient\u001f1998\u001f7\u001f2\u001f1440");
        // With U+001F alone the catalogue holds one track; its last value, 1440 minutes, is one
        // day, so AddedAt must land within a minute of now less a day. The list pattern requires
        // exactly one non-null track.
        if (!(catalogue?.Tracks is [{ } track]
            && track.AlbumArtist == "Various" && track.Genre == "Ambient"
            && track.Year == 1998 && track.TrackNumber == 7 && track.Disc == 2
            && track.AddedAt is { } added
            && !(Math.Abs((DateTime.UtcNow - added - TimeSpan.FromDays(1)).TotalMinutes) > 1)))
        {
            problems++;
            Console.WriteLine("::error::The Music app's playlist details, as AppleScript gives " +
                "them, didn't read back as its songs' columns.");
        }

        if (!SystemAudio.IsSupported)
        {
            Console.WriteLine("::notice::This macOS is older than 14.2, so listening to other " +
                "apps wasn't tried.");
            return problems;
        }

        try
        {
            // The tap lives only for the using block and is disposed after 300 ms; the IsExternal
            // check below then requires that disposing it ended external listening on the capture.
            using (SystemAudio.Start(capture))
                Thread.Sleep(300);
            Console.WriteLine($"Listened to other apps' sound on " +
                $"{SystemAudio.DefaultOutputName() ?? "the default output"}.");
        }
        catch (Exception error)
        {
            // A tap needs an output device; not having one is no problem with the code.
            Console.WriteLine("::warning::Couldn't listen to other apps here: " + error.Message);
        }
        // Runs whether or not Start threw, so a failed start that still left the capture listening
        // counts as a problem.
        if (capture.IsExternal)
        {
            problems++;
            Console.WriteLine("::error::The capture was still listening to other apps after they were let go.");
        }

        return problems;
    }

    /// <summary>
    /// Decodes the whole file through the app's reader; returns false after printing one error on
    /// an exception, on no samples, on a peak under 0.01, or when a read after seeking to the start
    /// gives nothing.
    /// </summary>
    static bool TestDecoding(string path)
    {
        try
        {
            using var reader = AudioReaderFactory.Open(path);
            var provider = reader.ToSampleProvider();
            var format = provider.WaveFormat;
            // One second of interleaved samples per read: a 44100 Hz stereo file reads 88200
            // samples at a time.
            var buffer = new float[format.SampleRate * format.Channels];
            long samples = 0;
            float peak = 0;
            int read;
            while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
            {
                samples += read;
                for (var i = 0; i < read; i++)
                    peak = Math.Max(peak, Math.Abs(buffer[i]));
            }

            // samples counts interleaved values, so it's divided by channels and by rate: 529200
            // stereo samples at 44100 Hz give 6.00 s.
            var seconds = (double)samples / format.Channels / format.SampleRate;
            Console.WriteLine($"Decoded {Path.GetFileName(path)}: {format.SampleRate} Hz, " +
                $"{format.Channels} channel(s), {seconds:0.00} s, peak {peak:0.00}.");
            if (samples == 0 || peak < 0.01f)
            {
                Console.WriteLine($"::error::{Path.GetFileName(path)} decoded to silence.");
                return false;
            }

            // Playback's seek gesture: back to the start and on again.
            reader.Position = 0;
            // The provider was built from the reader, so after the reader is moved back to 0 the
            // next provider read must give samples again.
            if (provider.Read(buffer, 0, buffer.Length) <= 0)
            {
                Console.WriteLine($"::error::{Path.GetFileName(path)} couldn't be read again after seeking back to the start.");
                return false;
            }

            return true;
        }
        catch (Exception error)
        {
            Console.WriteLine($"::error::Couldn't decode {Path.GetFileName(path)}: {error.Message}");
            return false;
        }
    }

    /// <summary>
    /// Draws every visual into a small off-screen texture and sorts each as failed, GPU error,
    /// never shown, too slow, still black, slow starter or strobing. Only failures, GPU errors and
    /// never-shown visuals count as problems; the rest are printed as notes or warnings.
    /// </summary>
    static int TestVisuals(string? sheetPath)
    {
        var device = MTLDevice.CreateSystemDefaultDevice();
        // A null native handle means no Metal device; that's a warning and returns 0, not a
        // problem.
        if (device.NativePtr == IntPtr.Zero)
        {
            Console.WriteLine("::warning::This machine has no Metal device, so the visuals weren't drawn.");
            return 0;
        }

        Console.WriteLine("Metal device: " + StringHelper.Read(device.Name));

        // The capture is written once per frame and read by the engine's AudioAnalyzer, so the
        // visuals get sound to respond to.
        var capture = new AudioCapture();
        capture.Reset(SampleRate);

        // The cache folder path is the same one TestRecording uses.
        var files = new MetalShaderFiles(null, null, new ShaderCache(
            Path.Combine(Path.GetTempPath(), "lucent-self-test-cache")));
        // AutoCycle off keeps the engine on the visual PresetIndex names. Frames drawn while
        // ActivePreset is not yet that index, such as during the 0.25 s transition, aren't counted
        // as its frames.
        using var engine = new VisualEngine(device, new AudioAnalyzer(capture), files,
            MTLPixelFormat.BGRA8Unorm, null) { AutoCycle = false, TransitionSeconds = 0.25f };

        var failed = new List<string>();
        // Failures are gathered under a lock on the list; each is printed as an error at the end,
        // and their count is subtracted from the presets to give the number drawn.
        engine.PresetFailed += message => { lock (failed) failed.Add(message); };

        if (engine.Presets.Count == 0)
        {
            Console.WriteLine("::error::No visuals were found next to the app.");
            return 1;
        }

        var descriptor = MTLTextureDescriptor.Texture2DDescriptor(MTLPixelFormat.BGRA8Unorm, Width, Height, false);
        descriptor.Usage = MTLTextureUsage.ShaderRead | MTLTextureUsage.RenderTarget;
        // Readback only works where the GPU writes the same memory the CPU reads.
        var gpuReadback = device.HasUnifiedMemory;
        // Without unified memory the texture is private: no brightness, flash or contact-sheet
        // checks are made, and a visual passes once it reaches its first check without a GPU
        // error.
        descriptor.StorageMode = gpuReadback ? MTLStorageMode.Shared : MTLStorageMode.Private;
        var target = device.NewTexture(descriptor);

        // One image holding a small still of every visual.
        var columns = (int)Math.Ceiling(Math.Sqrt(engine.Presets.Count * 16.0 / 9.0));
        // Columns to rows come out close to 16 to 9: for 40 visuals, 40 × 16 / 9 = 71.1, whose
        // square root 8.43 rounds up to 9 columns, and (40 + 8) / 9 = 5 rows, so the sheet is 2880
        // × 900 pixels.
        var rows = (engine.Presets.Count + columns - 1) / columns;
        using var sheet = gpuReadback && sheetPath != null
            ? new SKBitmap(columns * Width, rows * Height, false) : null;

        // One readback buffer serves every frame: Brightness fills it, and CopyToSheet copies
        // whatever the last Brightness call left in it.
        var frame = new byte[Width * Height * 4];
        var blackForever = new List<string>();
        var slowStarters = new List<string>();
        var tooSlow = new List<string>();
        var stuckStrobing = new List<string>();
        var problems = 0;
        // A single clock for all visuals, passed on by ref to TimeVisuals, so time never goes
        // backwards between visuals.
        double now = 0;
        var music = new MadeUpMusic();
        var stopwatch = Stopwatch.StartNew();

        // The loop below keeps encoding frames while the chosen visual is still compiling, and
        // leaves as soon as HasFailed reports it failed.
        engine.StartCompiling();
        for (var index = 0; index < engine.Presets.Count; index++)
        {
            var name = engine.Presets[index].Name;
            engine.PresetIndex = index;
            Console.WriteLine("Drawing " + name);

            var drawn = 0;
            var watch = Stopwatch.StartNew();
            MTLCommandBuffer? finished = null;
            MTLCommandBuffer? latest = null;
            var meanBrightness = 0d;
            var flashes = new FlashCheck();
            // Each visual gets 120 s of wall time; the breaks below usually end the loop sooner.
            while (!engine.HasFailed(index) && watch.Elapsed < TimeSpan.FromSeconds(120))
            {
                using var pool = AutoreleasePool.Begin();
                // 735 new samples per frame keep the music in step with the clock's 60 frames a
                // second.
                capture.Write(music.Next(SampleRate / 60));

                now += FrameSeconds;
                var commands = engine.EncodeFrame(target, now, (float)FrameSeconds);
                commands.Commit();

                if (engine.ActivePreset == index)
                {
                    drawn++;
                    latest = commands;
                    // A flash reading needs its frame finished before reading back, so frames 16
                    // to 45 are waited on one by one; other frames are committed without waiting.
                    if (gpuReadback && drawn >= FlashWatchFrom && drawn <= FramesPerVisual)
                    {
                        commands.WaitUntilCompleted();
                        flashes.Add(Brightness(target, frame));
                    }

                    // Skips to frame 45, then lets only every 30th frame through: 45, 75, 105 and
                    // so on.
                    if (drawn < FramesPerVisual || (drawn - FramesPerVisual) % CheckEvery != 0)
                        continue;
                    commands.WaitUntilCompleted();
                    finished = commands;
                    if (commands.Status == MTLCommandBufferStatus.Error)
                    {
                        problems++;
                        Console.WriteLine($"::error::{name}: the GPU reported an error drawing it: {StringHelper.Read(commands.Error.LocalizedDescription)}");
                        break;
                    }

                    // Without readback the first check ends the visual, since brightness can't be
                    // read.
                    if (!gpuReadback)
                        break;
                    // A black reading gets more checks while drawn is under 765 (720 + 45): the
                    // check at 735 goes on and the one at 765 ends, so a black visual draws at
                    // most 765 counted frames. A lit reading ends the visual at once.
                    meanBrightness = Brightness(target, frame);

                    // Still black: given more frames, up to the slow starters' limit.
                    if (meanBrightness < DarkBrightness && drawn < SlowStarterFrames + FramesPerVisual)
                        continue;
                    break;
                }
                else if (!engine.IsReady(index))
                {
                    // While the chosen visual isn't ready, each frame is waited on and followed by
                    // a 5 ms pause instead of being queued straight away.
                    commands.WaitUntilCompleted();
                    Thread.Sleep(5);
                }
            }

            // A visual that failed is reported through its failure notice.
            if (engine.HasFailed(index))
                continue;

            // Never reached the frames checked above in its time: the last frame drawn is used.
            if (finished == null && latest is { } waiting)
            {
                // Reached only when the 120 s ran out before frame 45: the last frame drawn is
                // waited on and judged instead, and the visual is listed as too slow. If nothing
                // was ever drawn, latest is null and the visual counts as never shown below.
                waiting.WaitUntilCompleted();
                if (waiting.Status == MTLCommandBufferStatus.Error)
                {
                    problems++;
                    Console.WriteLine($"::error::{name}: the GPU reported an error drawing it: {StringHelper.Read(waiting.Error.LocalizedDescription)}");
                    continue;
                }

                finished = waiting;
                tooSlow.Add($"{name} ({drawn} frames in {watch.Elapsed.TotalSeconds:0} s)");
                if (gpuReadback)
                    meanBrightness = Brightness(target, frame);
            }

            // No counted frame finished and none was drawn, so the visual never became the active
            // one.
            if (finished == null)
            {
                problems++;
                Console.WriteLine($"::error::{name} never came on screen.");
                continue;
            }

            if (gpuReadback)
            {
                // Strobing, darkness and the sheet all depend on readback.
                if (flashes.IsStrobing(FrameSeconds))
                    stuckStrobing.Add($"{name} ({flashes.FlashesPerSecond(FrameSeconds):0.#} a second)");

                // meanBrightness is from the last check. A lit visual that needed more than 45
                // frames is a slow starter, printed at 60 frames a second: 105 frames shows as 1.8
                // s.
                if (meanBrightness < DarkBrightness)
                    blackForever.Add(name);
                else if (drawn > FramesPerVisual)
                    slowStarters.Add($"{name} ({drawn / 60.0:0.0} s)");
                // Cell position from the index: with 9 columns, visual 10 goes in column 1, row 1,
                // at (320, 180).
                if (sheet != null)
                    CopyToSheet(sheet, frame, (index % columns) * Width, (index / columns) * Height);
            }
        }

        // The small texture is done with; timing uses its own large one.
        target.Dispose();
        TimeVisuals(device, engine, capture, music, ref now);

        // Visuals with a GPU error or that never came on screen are still in this number; only
        // failures are subtracted.
        var drawnVisuals = engine.Presets.Count - failed.Count;
        Console.WriteLine($"Drew {drawnVisuals} of {engine.Presets.Count} visuals in {stopwatch.Elapsed.TotalSeconds:0} s.");

        foreach (var message in failed)
            Console.WriteLine($"::error::{message}");
        if (slowStarters.Count > 0)
            Console.WriteLine($"Slow starters, black after {FramesPerVisual} frames but drawing later: {string.Join(", ", slowStarters)}");
        if (tooSlow.Count > 0)
            Console.WriteLine($"::warning::Drew too slowly on this GPU to reach {FramesPerVisual} frames: {string.Join(", ", tooSlow)}");
        if (blackForever.Count > 0)
            Console.WriteLine($"::warning::Still black after {SlowStarterFrames / 60} seconds: {string.Join(", ", blackForever)}");
        if (stuckStrobing.Count > 0)
            Console.WriteLine($"::warning::Flashed more than {3.0} times a second, so check they aren't strobes: {string.Join(", ", stuckStrobing)}");

        if (sheet != null)
        {
            // sheetPath is non-null here, because the sheet is only made when a path was given.
            using var stream = File.Create(sheetPath!);
            sheet.Encode(stream, SKEncodedImageFormat.Png, 100);
            Console.WriteLine($"Saved a contact sheet of every visual to {sheetPath}.");
        }

        // Warnings for slow, black or strobing visuals don't add to the result.
        return failed.Count + problems;
    }

    /// <summary>
    /// Records a few seconds of a bundled visual to a video and checks that what came out is a
    /// video of the right size, length, and frame rate, with a picture that isn't black, and that
    /// nothing was left behind in the folder it was written to.
    /// </summary>
    static int TestRecording()
    {
        // No device is a warning and returns 0, not a problem.
        if (!MetalSupport.TryCreateDevice().HasValue)
        {
            Console.WriteLine("::warning::This machine has no Metal device, so recording a video wasn't tried.");
            return 0;
        }

        // Everything this check writes goes into this folder; the finally block deletes it,
        // ignoring an IOException, and early returns inside the try still reach it.
        var folder = Directory.CreateTempSubdirectory("lucent-recording");
        var problems = 0;
        try
        {
            var track = Path.Combine(folder.FullName, "Made-up music.wav");
            WriteMadeUpSong(track, seconds: 3);

            var files = new MetalShaderFiles(null, null, new ShaderCache(
                Path.Combine(Path.GetTempPath(), "lucent-self-test-cache")));
            var presets = files.LoadPresets().ToList();
            if (presets.Count == 0)
            {
                Console.WriteLine("::error::No visuals were found to record a video with.");
                return 1;
            }

            // Bauhaus draws a bright picture, so a dark one from it is a failure; any other
            // visual may just be dark.
            var index = presets.FindIndex(preset => preset.Name == "Bauhaus");
            // FindIndex returns -1 when nothing matches; Math.Max turns that into 0, the first
            // preset, when every preset is a particle one.
            var bright = index >= 0;
            if (!bright)
                index = Math.Max(0, presets.FindIndex(preset => !preset.IsParticles));

            var movie = Path.Combine(folder.FullName, "Self-test video.mp4");
            var options = new VideoRecordingOptions
            {
                TrackPath = track,
                OutputPath = movie,
                Width = RecordingWidth, Height = RecordingHeight, FrameRate = RecordingFrameRate,
                Quality = VideoQuality.Good,
                From = RecordingFrom, To = RecordingTo,
                Presets = presets,
                PresetIndex = index,
            };
            var stages = new StageLog();
            var timer = Stopwatch.StartNew();
            // The token cancels the recording at three minutes; the Wait below allows 30 s more,
            // so a recorder that stops on cancellation can still finish within the wait.
            using (var cancellation = new CancellationTokenSource(RecordingTimeLimit))
            {
                // Task.Run keeps the recording off this thread so the wait can time out; the
                // recording reports its stages into StageLog while it runs.
                var running = Task.Run(() => VideoRecorder.RecordAsync(options, stages, cancellation.Token, files));

                if (!running.Wait(RecordingTimeLimit + TimeSpan.FromSeconds(30)))
                {
                    // The last distinct stage the recorder reported shows where it stopped; on a
                    // virtual Mac a timeout is a warning and returns 0.
                    var last = stages.Seen.LastOrDefault() ?? "before it reported anything";
                    var headroom = $"Recording a video didn't finish in {RecordingTimeLimit.TotalMinutes:0} minutes. "
                        + $"The last stage it reached was: {last}";
                    if (IsVirtualMachine())
                    {
                        Console.WriteLine("::warning::" + headroom + " This is a virtual Mac, so it wasn't counted as a failure.");
                        return 0;
                    }

                    Console.WriteLine("::error::" + headroom);
                    return 1;
                }

                // A faulted recording makes Wait throw an AggregateException, so recorder errors
                // reach the catches wrapped; GetBaseException in the first catch gets through that
                // wrapping to the recorder's own exception.
                var result = running.GetAwaiter().GetResult();
                Console.WriteLine($"Recorded {presets[index].Name} at {RecordingWidth} x {RecordingHeight}, {RecordingFrameRate} fps: {result.Length.TotalSeconds:0.00} s of video in {timer.Elapsed.TotalSeconds:0.0} s. {result.Note}");
                // Any stage that mentions starting again is repeated as a warning; it doesn't
                // count as a problem.
                foreach (var stage in stages.Seen.Where(stage => stage.Contains("starting again", StringComparison.Ordinal)))
                    Console.WriteLine("::warning::" + stage);
                // Expected length is 2.5 − 0.5 = 2.0 s.
                problems += CheckVideo(movie, (RecordingTo - RecordingFrom).TotalSeconds, bright);

                // Nothing else was written into the folder: no temporary file left behind.
                var leftovers = Directory.GetFiles(folder.FullName, ".*")
                    .Select(Path.GetFileName).ToList();
                // Only dot-prefixed names match .*, and the WAV and MP4 written here on purpose
                // don't, so any match is a leftover.
                if (leftovers.Count > 0)
                {
                    problems++;
                    Console.WriteLine("::error::Recording left a temporary file behind: " + string.Join(", ", leftovers));
                }
            }
        }
        catch (Exception error) when (error.GetBaseException() is VideoEncoderException && IsVirtualMachine())
        {
            // Encoder errors on a virtual Mac are warnings only; any other exception, and encoder
            // errors elsewhere, count as one problem.
            Console.WriteLine($"::warning::Recording a video stalled: {error.GetBaseException().Message} "
                + "This is a virtual Mac, so it wasn't counted as a failure.");
        }
        catch (Exception error)
        {
            problems++;
            Console.WriteLine("::error::Recording a video failed: " + error.Message);
        }
        finally
        {
            try { folder.Delete(true); }
            catch (IOException) { }
        }

        if (problems == 0)
            Console.WriteLine("Recording a video works.");
        return problems;
    }

    /// <summary>
    /// Checks the finished video: its tracks, length, size, frame rate, and the brightness of a
    /// picture from its middle, which must be bright where <paramref name="bright"/> is set.
    /// </summary>
    static int CheckVideo(string path, double seconds, bool bright)
    {
        using var pool = AutoreleasePool.Begin();
        // Anything under 1 KB is taken as no real video and stops the checks with a single
        // problem.
        var size = File.Exists(path) ? new FileInfo(path).Length : 0L;
        if (size < 1024)
        {
            Console.WriteLine("::error::The recorded video is " + (size == 0 ? "missing or empty" : $"only {size} bytes") + ".");
            return 1;
        }

        var problems = 0;
        var asset = AVFoundation.OpenAsset(path);
        // Tracks gives a count and a track handle that is zero when there's no track of that kind;
        // the checks that need a handle are skipped on zero.
        var (videoCount, video) = AVFoundation.Tracks(asset, "AVMediaTypeVideo");
        var (audioCount, audio) = AVFoundation.Tracks(asset, "AVMediaTypeAudio");
        var wholeSeconds = AVFoundation.AssetDuration(asset);
        Console.WriteLine($"The video file: {size / 1024} KB, {wholeSeconds:0.00} s long, with {videoCount} video track(s) and {audioCount} sound track(s).");

        if (videoCount != 1 || audioCount != 1)
        {
            problems++;
            Console.WriteLine("::error::The recorded video should have one video track and one sound track.");
        }
        // Written as not-less-than, so a NaN duration also counts as a problem; the sound below
        // gets a little more leeway, 0.15 s.
        if (!(Math.Abs(wholeSeconds - seconds) < 0.1))
        {
            problems++;
            Console.WriteLine($"::error::The recorded video is {wholeSeconds:0.00} s long, not {seconds:0.00} s.");
        }

        // The song is 3 s long; only the recorded stretch of it belongs in the video.
        if (audio != IntPtr.Zero && !(Math.Abs(AVFoundation.TrackDuration(audio) - seconds) < 0.15))
        {
            problems++;
            Console.WriteLine($"::error::The recorded video's sound is {AVFoundation.TrackDuration(audio):0.00} s long, not {seconds:0.00} s.");
        }

        if (video == IntPtr.Zero)
            return problems;

        // naturalSize is read as a CGSize, with half a pixel of leeway either way.
        var natural = ObjC.ReadValue<ObjC.CGSize>(video, "naturalSize");
        var frameRate = AVFoundation.Number(video, "nominalFrameRate");
        Console.WriteLine($"Its pictures: {natural.Width:0} x {natural.Height:0} at {frameRate:0.##} fps, {AVFoundation.TrackDuration(video):0.00} s.");
        if (Math.Abs(natural.Width - RecordingWidth) > 0.5 || Math.Abs(natural.Height - RecordingHeight) > 0.5)
        {
            problems++;
            Console.WriteLine($"::error::The recorded video is {natural.Width:0} x {natural.Height:0}, not {RecordingWidth} x {RecordingHeight}.");
        }
        // Within one frame a second of 30.
        if (!(Math.Abs(frameRate - RecordingFrameRate) < 1))
        {
            problems++;
            Console.WriteLine($"::error::The recorded video plays at {frameRate:0.##} fps, not {RecordingFrameRate}.");
        }

        // The middle of the video, at a timescale of 600.
        var brightness = PictureBrightness(asset, CoreMedia.CMTime.Make((long)(seconds * 300), 600));
        // PictureBrightness has already printed why when it returns null.
        if (brightness == null)
        {
            problems++;
        }
        else if (brightness < (bright ? 0.1 : DarkBrightness))
        {
            // Bright visuals must reach 0.1; any other visual only earns a warning below the black
            // threshold, never a problem.
            if (bright)
            {
                problems++;
                Console.WriteLine($"::error::The recorded video's picture is dark (brightness {brightness:0.000}), so the visual didn't reach it.");
            }
            else
            {
                Console.WriteLine($"::warning::The recorded video's picture is black (brightness {brightness:0.000}).");
            }
        }
        else
        {
            Console.WriteLine($"A picture from the middle of it has brightness {brightness:0.000}.");
        }

        return problems;
    }

    /// <summary>The mean brightness, from 0 to 1, of the movie's picture at <paramref name="time"/>,
    /// or null where it couldn't be read.</summary>
    static unsafe double? PictureBrightness(nint asset, CoreMedia.CMTime time)
    {
        // The copied image is released in finally on every path from here, including the null
        // returns.
        var image = AVFoundation.CopyPicture(asset, time, out var reason);
        if (image == IntPtr.Zero)
        {
            Console.WriteLine("::error::A picture couldn't be read from the recorded video: " + reason);
            return null;
        }

        try
        {
            var width = (int)CoreGraphics.CGImageGetWidth(image);
            var height = (int)CoreGraphics.CGImageGetHeight(image);
            // Four bytes a pixel with rows packed and no padding, matching the bytes-per-row given
            // to the bitmap context.
            var pixels = new byte[width * height * 4];
            fixed (byte* bytes = pixels)
            {
                // 5: kCGImageAlphaNoneSkipLast, RGBX.
                var context = CoreGraphics.CGBitmapContextCreate((nint)bytes, (nuint)width, (nuint)height,
                    8, (nuint)(width * 4), CoreGraphics.Srgb, 5u);
                // Drawing converts the picture into RGBX in pixels; the context is released right
                // after, so pixels holds the result once the fixed block ends.
                if (context == IntPtr.Zero)
                {
                    Console.WriteLine("::error::The recorded video's picture couldn't be looked at.");
                    return null;
                }

                CoreGraphics.CGContextDrawImage(context, new ObjC.CGRect { Width = width, Height = height }, image);
                CoreGraphics.CGContextRelease(context);
            }

            var content = 0L;
            for (var i = 0; i < pixels.Length; i += 4)
                content += pixels[i] + pixels[i + 1] + pixels[i + 2];

            // Sums red, green and blue, skipping the unused fourth byte: a frame of mid-grey 128
            // gives 128 / 255 ≈ 0.502.
            return content / (width * height * 3.0 * 255.0);
        }
        finally
        {
            CoreGraphics.CGImageRelease(image);
        }
    }

    /// <summary>Writes a few seconds of made-up music as a 16-bit stereo WAV file.</summary>
    static void WriteMadeUpSong(string path, int seconds)
    {
        // The mono music is written twice per frame, once per channel, and WriteSample stores each
        // float as 16 bits; 3 s is 132300 frames.
        using var writer = new WaveFileWriter(path, new WaveFormat(SampleRate, 16, 2));
        foreach (var sample in new MadeUpMusic().Next(SampleRate * seconds))
        {
            writer.WriteSample(sample);
            writer.WriteSample(sample);
        }
    }

    /// <summary>
    /// Binds sysctlbyname from the system library with the name passed as UTF-8; a return of 0
    /// means success.
    /// </summary>
    [System.Runtime.InteropServices.LibraryImport("/usr/lib/libSystem.B.dylib", EntryPoint = "sysctlbyname",
        StringMarshalling = System.Runtime.InteropServices.StringMarshalling.Utf8)]
    private static unsafe partial int SysctlByName(string name, int* value, nuint* size, void* newValue, nuint newSize);

    /// <summary>Whether this is running on a virtual Mac.</summary>
    static unsafe bool IsVirtualMachine()
    {
        var present = 0;
        nuint size = sizeof(int);
        // kern.hv_vmm_present is a 4-byte flag; if the call fails, the Mac is treated as not
        // virtual.
        return SysctlByName("kern.hv_vmm_present", &present, &size, null, 0) == 0 && present != 0;
    }

    /// <summary>The mean brightness, from 0 to 1, of the small output texture, read into <paramref name="pixels"/>.</summary>
    static double Brightness(MTLTexture output, byte[] pixels)
    {
        // GetBytes writes through a pointer, so the managed array is pinned for the copy and
        // unpinned afterwards even if it throws.
        var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            var region = new MTLRegion
            {
                origin = default,
                size = new MTLSize { width = Width, height = Height, depth = 1 },
            };
            // Rows of 320 × 4 bytes from mipmap level 0; reading needs Shared storage, and callers
            // only call this when gpuReadback is true.
            output.GetBytes(handle.AddrOfPinnedObject(), Width * 4, region, 0);
        }
        finally
        {
            handle.Free();
        }

        // Same mean as PictureBrightness; in BGRA the first three bytes are blue, green and red,
        // and their order doesn't change the sum.
        var content = 0L;
        for (var i = 0; i < pixels.Length; i += 4)
            content += pixels[i] + pixels[i + 1] + pixels[i + 2];
        return content / (Width * Height * 3 * 255.0);
    }

    /// <summary>
    /// Translates a visual from the user's own folder the way the app does while running, checks
    /// that it compiles for Metal, and that a few bundled visuals translated the same way match
    /// the translations the build shipped.
    /// </summary>
    static int TestRuntimeTranslation()
    {
        // Without the compiler library this is a warning returning 0.
        if (!DxcCompiler.IsAvailable)
        {
            Console.WriteLine("::warning::" + DxcCompiler.LibraryName + " isn't beside the app, so the user's own visuals can't be translated.");
            return 0;
        }

        var problems = 0;
        // Two fresh temporary folders, one for the user's own visuals and an empty translation
        // cache, so nothing comes from an earlier run's cache.
        var ownFolder = Directory.CreateTempSubdirectory("lucent-own-visuals");
        var cacheFolder = Directory.CreateTempSubdirectory("lucent-translations");
        try
        {
            File.WriteAllText(Path.Combine(ownFolder.FullName, "SelfTestOwn.hlsl"),
                "// Name: Self-test own visual\n" +
                "// Family: Fractal\n" +
                "float3 Render(float2 uv, float2 p)\n" +
                "{\n" +
                "    return float3(pow(p.x, 2.0), uv.y, 0.5 + 0.5 * sin(Time + Bass));\n" +
                "}\n");
            var files = new MetalShaderFiles(null, ownFolder.FullName, new ShaderCache(cacheFolder.FullName));
            var presets = files.LoadPresets();
            // The only visual not built in is the one written above; if it isn't found that is one
            // problem, and the check ends after the finally block deletes both folders.
            var own = presets.FirstOrDefault(preset => !files.IsBuiltIn(preset));
            if (own == null)
            {
                Console.WriteLine("::error::A visual in the user's own folder wasn't found.");
                return 1;
            }

            var device = MTLDevice.CreateSystemDefaultDevice();
            var watch = Stopwatch.StartNew();
            // The translation is timed here against the empty cache.
            var translated = files.Preset(own, "PSMain");
            Console.WriteLine($"Translated {own.Name} from HLSL in {watch.Elapsed.TotalMilliseconds:0} ms.");
            // Compiling needs a device; without one the translation is only timed, not compiled.
            if (device.NativePtr != IntPtr.Zero)
            {
                var options = new MTLCompileOptions { LanguageVersion = MTLLanguageVersion.Version21, FastMathEnabled = false };
                var compileError = new NSError(IntPtr.Zero);
                var library = device.NewLibrary(StringHelper.Create(translated), options, ref compileError);
                // A null library is the failure signal; compileError explains it when Metal filled
                // it in.
                if (library.NativePtr == IntPtr.Zero)
                {
                    problems++;
                    Console.WriteLine("::error::" + own.Name + ", translated as the app runs, didn't compile for Metal: "
                        + (compileError.NativePtr != IntPtr.Zero ? StringHelper.Read(compileError.LocalizedDescription) : "no reason given"));
                }
                else
                {
                    library.Dispose();
                }
            }

            // One bundled particle visual and two ordinary ones, translated here and compared with
            // what the build wrote.
            var bundled = presets.Where(files.IsBuiltIn).Where(preset => preset.IsParticles).Take(1)
                .Concat(presets.Where(files.IsBuiltIn).Where(preset => !preset.IsParticles && !preset.IsCommunityPreset).Take(2));
            // Take(1) and Take(2) keep the comparison to at most three visuals; without a bundled
            // particle visual only the two ordinary ones are compared.
            var common = File.ReadAllText(Path.Combine(files.ShadersFolder, "Common.hlsli"));
            var particles = File.ReadAllText(Path.Combine(files.ShadersFolder, "Particles.hlsli"));
            var presetMain = File.ReadAllText(Path.Combine(files.ShadersFolder, "PresetMain.hlsli"));
            var particleMain = File.ReadAllText(Path.Combine(files.ShadersFolder, "ParticleMain.hlsli"));
            foreach (var preset in bundled)
            {
                // Particle visuals have three entry points, each translated and shipped as its own
                // file.
                foreach (var entry in preset.IsParticles ? new[] { "PSMain", "CSMain", "VSParticle" } : new[] { "PSMain" })
                {
                    // Shipped translations are named after the preset's file, then the entry
                    // point, then .metal, under Presets in the Metal folder.
                    var shipped = Path.Combine(files.MetalFolder, "Presets", Path.GetFileName(preset.FilePath) + "." + entry + ".metal");
                    var source = MetalTranslation.PresetSource(common, particles, presetMain, particleMain, preset.Code, preset.IsParticles, entry);
                    // A fresh ShaderCache on the same folder for each entry. Line endings are
                    // normalized to \n before comparing, so only content differences count, and a
                    // missing shipped file is a mismatch too.
                    var live = new ShaderCache(cacheFolder.FullName).GetOrTranslate(source, entry, Path.GetFileName(preset.FilePath));
                    if (!File.Exists(shipped) || File.ReadAllText(shipped).ReplaceLineEndings("\n") != live.ReplaceLineEndings("\n"))
                    {
                        problems++;
                        Console.WriteLine($"::error::{preset.Name} ({entry}) translated as the app runs doesn't match the build's translation.");
                    }
                }
            }

            if (problems == 0)
                Console.WriteLine("Translating visuals as the app runs works, and matches the build.");
        }
        catch (Exception error)
        {
            problems++;
            Console.WriteLine("::error::Translating a visual as the app runs failed: " + error.Message);
        }
        finally
        {
            // Both folders are deleted even after the early return above.
            ownFolder.Delete(true);
            cacheFolder.Delete(true);
        }

        return problems;
    }

    /// <summary>Shows a track in macOS's Now Playing controls and reads back what they hold.</summary>
    static int TestMediaControls()
    {
        // The expected title is the temp file's name below without .mp3.
        const string expectedTitle = "Lucent self-test track";
        var problems = 0;
        try
        {
            // The pool and the controls both end with this block; IsAvailable false is one problem
            // and stops the check.
            using var pool = AutoreleasePool.Begin();
            using var controls = new MediaControls();
            if (!controls.IsAvailable)
            {
                Console.WriteLine("::error::Lucent couldn't join macOS's Now Playing controls (MediaPlayer.framework).");
                return 1;
            }

            var track = Track.FromFile(Path.Combine(Path.GetTempPath(), "Lucent self-test track.mp3"));
            controls.ShowTrack(track);
            controls.ShowState(MediaState.Playing, true);
            controls.ShowPosition(TimeSpan.FromSeconds(42), TimeSpan.FromMinutes(3));
            using (var cover = new SKBitmap(16, 16, false))
            {
                // A 16 × 16 teal picture encoded as JPEG at quality 90 is the cover handed over.
                cover.Erase(SKColors.Teal);
                using var data = cover.Encode(SKEncodedImageFormat.Jpeg, 90);
                controls.ShowCover(data.ToArray());
            }

            // ReadBack's third value is null for no cover and false for a cover whose artwork gave
            // no picture; anything but true is a problem.
            var (title, handled, hasCover) = controls.ReadBack();
            if (title != expectedTitle)
            {
                problems++;
                Console.WriteLine($"::error::macOS's Now Playing info has the title \"{title}\" instead of \"{expectedTitle}\".");
            }
            if (!handled)
            {
                problems++;
                Console.WriteLine("::error::Not every Now Playing command (play, pause, next, seek...) has Lucent's handler on it.");
            }
            if (hasCover != true)
            {
                problems++;
                Console.WriteLine(hasCover == null
                    ? "::error::macOS's Now Playing info has no cover."
                    : "::error::The Now Playing cover's artwork block gave back no picture.");
            }

            if (problems == 0)
                Console.WriteLine("Now Playing controls work: the track, its cover, and the remote commands.");
        }
        catch (Exception error)
        {
            problems++;
            Console.WriteLine("::error::Setting up macOS's Now Playing controls failed: " + error.Message);
        }

        return problems;
    }

    /// <summary>
    /// Copies one 320 × 180 BGRA frame into the sheet at (left, top), reordering to RGB: byte 2 is
    /// red, byte 1 green, byte 0 blue, and alpha is set opaque.
    /// </summary>
    static void CopyToSheet(SKBitmap sheet, byte[] bgra, int left, int top)
    {
        for (var y = 0; y < Height; y++)
        {
            for (var x = 0; x < Width; x++)
            {
                var offset = (y * Width + x) * 4;
                sheet.SetPixel(left + x, top + y, new SKColor(bgra[offset + 2], bgra[offset + 1], bgra[offset], 255));
            }
        }
    }

    /// <summary>
    /// Only lists inputs and returns 0 in every case; a failure to list is printed as a warning.
    /// </summary>
    static int TestLiveInputs()
    {
        try
        {
            var inputs = LiveInputs.List();
            Console.WriteLine(inputs.Count != 0
                ? $"Record: found {inputs.Count} input(s): {string.Join(", ", inputs.Select(input => input.Name))}."
                : "Record: no audio inputs on this machine.");
        }
        catch (Exception error)
        {
            Console.WriteLine("::warning::Record: couldn't list the audio inputs: " + error.Message);
        }

        return 0;
    }

    /// <summary>
    /// An IOException while listing is a warning returning 0; any other exception is one problem,
    /// printed with its full text.
    /// </summary>
    static int TestOutputDevices()
    {
        try
        {
            var devices = OutputDevices.Enumerate();
            Console.WriteLine($"Sound outputs: {devices.Count}.");
            foreach (var device in devices)
            {
                // Each range prints as one rate or as minimum-maximum, such as 44100 or
                // 44100-96000.
                var rates = ExclusiveDevice.AvailableRates(device.ObjectId).Select(range =>
                    range.Minimum == range.Maximum ? $"{range.Minimum:0}" : $"{range.Minimum:0}-{range.Maximum:0}");
                // An owner of -1 prints nothing; any other value is shown as the process holding
                // the device.
                var owner = ExclusiveDevice.ReadOwner(device.ObjectId);
                Console.WriteLine($"  {device.Name} ({device.Id}): {ExclusiveDevice.ReadRate(device.ObjectId):0} Hz now, takes {string.Join(", ", rates)} Hz"
                    + (owner == -1 ? "" : $", held by process {owner}"));
            }

            var standard = OutputDevices.Open(null);
            Console.WriteLine(standard == null ? "No default output." : "Default output: " + standard.Name + ".");
            // An unknown id must give null or something equal to the default output, never another
            // device.
            var missing = OutputDevices.Open("no-such-output");
            if (missing != null && missing != standard)
            {
                Console.WriteLine("::error::An output that isn't there didn't fall back to the default one.");
                return 1;
            }

            return 0;
        }
        catch (IOException error)
        {
            Console.WriteLine("::warning::Couldn't list the sound outputs: " + error.Message);
            return 0;
        }
        catch (Exception error)
        {
            Console.WriteLine($"::error::Listing the sound outputs failed: {error}");
            return 1;
        }
    }

    /// <summary>
    /// Gapless playback: two tracks chained sample for sample, from memory and decoded from
    /// files, the player's queue, and a crossfade.
    /// </summary>
    static int TestGapless()
    {
        var problems = 0;
        var folder = Directory.CreateTempSubdirectory("lucent-gapless");
        try
        {
            // The second ramp starts where the first ends, so their concatenation is one unbroken
            // sawtooth; a gap, a repeat or a dropped frame at the join shows up as a mismatch.
            var first = Ramp(0, FirstTrackFrames);
            var second = Ramp(FirstTrackFrames, SecondTrackFrames);
            var both = first.Concat(second).ToArray();
            problems += CheckChain("from memory", both, ("first", MemoryTrack(first)), ("second", MemoryTrack(second)));

            var firstPath = Path.Combine(folder.FullName, "first.wav");
            var secondPath = Path.Combine(folder.FullName, "second.wav");
            var monoPath = Path.Combine(folder.FullName, "mono.wav");
            WriteWav(firstPath, first, 2);
            WriteWav(secondPath, second, 2);
            // 4410 frames, 0.1 s, of mono silence, used only to see the player refuse a mono track
            // queued behind a stereo one.
            WriteWav(monoPath, new float[4410], 1);
            // The streams opened here are handed to CheckChain, which disposes them.
            problems += CheckChain("decoded by Core Audio", both,
                (firstPath, AudioReaderFactory.Open(firstPath)), (secondPath, AudioReaderFactory.Open(secondPath)));
            problems += CheckPlayerQueue(firstPath, secondPath, monoPath);
            problems += CheckCrossfade();
        }
        catch (Exception error)
        {
            Console.WriteLine($"::error::The gapless playback check failed: {error}");
            problems++;
        }
        finally
        {
            try { folder.Delete(true); }
            catch (IOException) { }
        }

        return problems;
    }

    /// <summary>
    /// Chains two tracks in one float stereo format, reads the chain to its end in 1002-sample
    /// reads, and compares with expected to within 1e-6. Passing needs the same length, no
    /// differing sample and exactly one move on to the next track.
    /// </summary>
    static int CheckChain(string how, float[] expected, (string Name, WaveStream Stream) first, (string Name, WaveStream Stream) second)
    {
        var format = WaveFormat.CreateIeeeFloatWaveFormat(GaplessRate, GaplessChannels);
        var firstTrack = ChainedTrack.Create(first.Name, first.Stream, format, false);
        var secondTrack = ChainedTrack.Create(second.Name, second.Stream, format, false);
        if (firstTrack == null || secondTrack == null)
        {
            Console.WriteLine("::error::Gapless (" + how + "): two tracks in the same format couldn't be chained.");
            first.Stream.Dispose();
            second.Stream.Dispose();
            return 1;
        }

        var chain = new TrackChain(firstTrack, format);
        var advances = 0;
        chain.Advanced += () => advances++;
        // Each finished track is disposed as the chain lets go of it; the one still current at the
        // end is disposed after reading.
        chain.Finished += finished => finished.Dispose();
        chain.SetNext(secondTrack);

        var output = new List<float>(expected.Length);
        var buffer = new float[1002];
        int read;
        while ((read = chain.Read(buffer, 0, buffer.Length)) > 0)
            output.AddRange(buffer.Take(read));
        chain.Current.Dispose();

        // FirstOrDefault with -1 as its default: the index of the first sample off by more than
        // 1e-6, or -1 when every shared sample agrees.
        var mismatch = Enumerable.Range(0, Math.Min(output.Count, expected.Length))
            .FirstOrDefault(i => Math.Abs(output[i] - expected[i]) > 1e-6f, -1);
        Console.WriteLine($"Gapless ({how}): {output.Count / 2} frames from {expected.Length / 2}, moved on {advances} time(s).");
        if (output.Count != expected.Length || mismatch >= 0 || advances != 1)
        {
            // With no differing sample the failure is the length, so the report points at the end
            // of the shorter output; sample indices are halved to frames.
            var at = mismatch >= 0 ? mismatch : Math.Min(output.Count, expected.Length);
            Console.WriteLine($"::error::Gapless ({how}): the second track didn't follow the first sample for sample (first difference at frame {at / 2}).");
            return 1;
        }

        return 0;
    }

    /// <summary>
    /// A track at a steady 0.5 then one at a steady −0.25, crossfaded over 0.1 s; how much shorter
    /// the output is than the two together shows the overlap.
    /// </summary>
    static int CheckCrossfade()
    {
        var format = WaveFormat.CreateIeeeFloatWaveFormat(GaplessRate, GaplessChannels);
        var first = ChainedTrack.Create("first",
            MemoryTrack(Enumerable.Repeat(0.5f, FirstTrackFrames * 2).ToArray()), format, false);
        var second = ChainedTrack.Create("second",
            MemoryTrack(Enumerable.Repeat(-0.25f, SecondTrackFrames * 2).ToArray()), format, false);
        var chain = new TrackChain(first, format) { CrossfadeSeconds = 0.1 };
        var advances = 0;
        var finished = new List<ChainedTrack>();
        chain.Advanced += () => advances++;
        chain.Finished += track =>
        {
            finished.Add(track);
            track.Dispose();
        };
        chain.SetNext(second);

        var output = new List<float>();
        var buffer = new float[1002];
        int read;
        while ((read = chain.Read(buffer, 0, buffer.Length)) > 0)
            output.AddRange(buffer.Take(read));
        chain.Current.Dispose();

        var frames = output.Count / 2;
        // 22087 + 14711 = 36798 frames go in; an output of 32388 frames means an overlap of 4410.
        var overlap = FirstTrackFrames + SecondTrackFrames - frames;
        var loudest = output.Max(sample => Math.Abs(sample));
        Console.WriteLine($"Crossfade: {frames} frames, overlapping by {overlap}, loudest {loudest:0.000}, moved on {advances} time(s).");

        // Overlap is accepted from 3088 to 4411 frames.
        var problems = 0;
        // A 0.1 s crossfade overlaps by about 4410 frames.
        if (overlap <= 3087 || overlap > 4411)
        {
            Console.WriteLine($"::error::Crossfade: the tracks overlapped by {overlap} frames, not about 4410.");
            problems++;
        }
        // Exactly one advance, only the first track finished, and no fade still running at the
        // end.
        if (advances != 1 || finished.Count != 1 || !ReferenceEquals(finished[0], first) || chain.Fading != null)
        {
            Console.WriteLine($"::error::Crossfade: moved on {advances} time(s) and let go of {finished.Count} track(s).");
            problems++;
        }
        // The output must start at the old track's 0.5, end at the new one's −0.25, and never be
        // louder than 0.5, with a small margin, anywhere between.
        if (Math.Abs(output[0] - 0.5f) > 1e-6f || Math.Abs(output[^1] + 0.25f) > 1e-6f || loudest > 0.5001f)
        {
            Console.WriteLine("::error::Crossfade: the fade didn't run from the old track at full level to the new one at full level.");
            problems++;
        }

        return problems;
    }

    static int CheckPlayerQueue(string firstPath, string secondPath, string monoPath)
    {
        // The player loads the stereo first file; the using disposes it.
        using var player = new AudioPlayer { Gapless = true };
        player.Load(firstPath);
        var problems = 0;
        if (!player.QueueNext(secondPath) || player.QueuedPath != secondPath)
        {
            Console.WriteLine("::error::Gapless: the player wouldn't line up a track in the same format.");
            problems++;
        }
        // A refused track must also leave nothing queued: QueuedPath must be null afterwards,
        // although second had been queued just before.
        if (player.QueueNext(monoPath) || player.QueuedPath != null)
        {
            Console.WriteLine("::error::Gapless: the player lined up a mono track behind a stereo one.");
            problems++;
        }

        player.Gapless = false;
        // With Gapless off, even the same-format track must be refused.
        if (player.QueueNext(secondPath))
        {
            Console.WriteLine("::error::Gapless: the player lined up a track with gapless playback off.");
            problems++;
        }

        var output = player.Output;
        // The output must be non-exclusive and at 44100 Hz, the rate of the loaded file.
        if (output == null || output.Exclusive || output.SampleRate != GaplessRate)
        {
            Console.WriteLine($"::error::Gapless: the player reported the wrong output ({player.Output}).");
            problems++;
        }

        if (problems == 0)
            Console.WriteLine("Gapless: the player lines up the next track, and leaves one it can't follow seamlessly.");
        return problems;
    }

    /// <summary>Stereo samples of a sawtooth that carries on from <paramref name="startFrame"/>,
    /// the right channel the left one inverted.</summary>
    static float[] Ramp(int startFrame, int frames)
    {
        // Period of 2000 frames with values from −0.5 to 0.4995: frame 22087 gives 87 / 2000 − 0.5
        // = −0.4565 on the left and 0.4565 on the right.
        var samples = new float[frames * 2];
        for (var i = 0; i < frames; i++)
        {
            var value = (startFrame + i) % 2000 / 2000f - 0.5f;
            samples[i * 2] = value;
            samples[i * 2 + 1] = -value;
        }

        return samples;
    }

    static WaveStream MemoryTrack(float[] samples)
    {
        // Four bytes per float; BlockCopy counts bytes, so the length is samples × 4, and the
        // stream reads them as 32-bit float stereo at 44100 Hz.
        var bytes = new byte[samples.Length * 4];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        return new RawSourceWaveStream(new MemoryStream(bytes), WaveFormat.CreateIeeeFloatWaveFormat(GaplessRate, GaplessChannels));
    }

    static void WriteWav(string path, float[] samples, int channels)
    {
        // The WAV holds 32-bit IEEE float at 44100 Hz with the given channel count; samples must
        // already be interleaved for that count.
        using var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(GaplessRate, channels));
        writer.WriteSamples(samples, 0, samples.Length);
    }

    /// <summary>
    /// Draws every visual at a large size and records how long the GPU spent on a frame, so a
    /// visual that would stutter on a Retina screen is found here rather than by whoever notices
    /// it first.</summary>
    static void TimeVisuals(
        MTLDevice device, VisualEngine engine, AudioCapture capture, MadeUpMusic music, ref double now)
    {
        var descriptor = MTLTextureDescriptor.Texture2DDescriptor(
            MTLPixelFormat.BGRA8Unorm, TimingWidth, TimingHeight, false);
        descriptor.Usage = MTLTextureUsage.ShaderRead | MTLTextureUsage.RenderTarget;
        // Private storage: nothing is read back, as the GPU reports its own start and end times.
        descriptor.StorageMode = MTLStorageMode.Private;
        var output = device.NewTexture(descriptor);

        var times = new List<(string Name, double Milliseconds)>();
        var stopwatch = Stopwatch.StartNew();
        for (var index = 0; index < engine.Presets.Count; index++)
        {
            // Visuals that failed or never finished compiling are left out of the timing.
            if (!engine.IsReady(index))
                continue;

            // Checked only before each visual, so the budget can be overrun by up to one visual's
            // timing.
            if (stopwatch.Elapsed > TimingBudget)
            {
                Console.WriteLine($"::warning::Timed {times.Count} of the visuals; the rest ran out of time on this GPU.");
                break;
            }

            engine.PresetIndex = index;
            // One frame after switching, the clock jumps a further second, and three more frames
            // are drawn before any is timed; none of these four is measured.
            Draw(engine, output, capture, music, ref now).WaitUntilCompleted();
            now += 1;
            for (var warm = 0; warm < 3; warm++)
                Draw(engine, output, capture, music, ref now).WaitUntilCompleted();

            var samples = new List<double>();
            var watch = Stopwatch.StartNew();
            // Up to 5 frames, stopping after 8 s once at least one frame has been timed, so a slow
            // visual still gives one reading, or after 8 s of frames that report no time.
            while (samples.Count < TimingFrames && (samples.Count == 0 || watch.Elapsed < TimingPerVisual))
            {
                // A frame with a GPU error ends this visual's timing; times of zero or less are
                // not recorded.
                var commands = Draw(engine, output, capture, music, ref now);
                commands.WaitUntilCompleted();
                if (commands.Status == MTLCommandBufferStatus.Error)
                    break;

                // GPUStartTime and GPUEndTime are in seconds; their difference is turned into
                // milliseconds.
                var seconds = ObjC.SendDouble(commands.NativePtr, "GPUEndTime") - ObjC.SendDouble(commands.NativePtr, "GPUStartTime");
                if (seconds > 0)
                    samples.Add(seconds * 1000);
                else if (watch.Elapsed >= TimingPerVisual)
                    break;
            }

            // The median frame.
            if (samples.Count > 0)
            {
                // For five readings the median is the third; for an even count it's the upper of
                // the two middle ones.
                samples.Sort();
                times.Add((engine.Presets[index].Name, samples[samples.Count / 2]));
            }
        }

        output.Dispose();

        if (times.Count == 0)
        {
            Console.WriteLine("::warning::This GPU didn't report how long the visuals took to draw.");
            return;
        }

        var sorted = times.Select(time => time.Milliseconds).OrderBy(milliseconds => milliseconds).ToList();
        // The typical visual is the median of those medians, taken the same way.
        var typical = sorted[sorted.Count / 2];
        Console.WriteLine($"GPU time per frame at {TimingWidth} x {TimingHeight}: typical visual {typical:0.0} ms. Slowest:");
        foreach (var (name, milliseconds) in times.OrderByDescending(time => time.Milliseconds).Take(SlowestListed))
            Console.WriteLine($"  {milliseconds,8:0.0} ms  {milliseconds / typical,5:0.0}x  {name}");

        // With a typical 2.0 ms, any visual over 20 ms is heavy; the ratio printed is to the
        // typical time.
        var heavy = times.Where(time => time.Milliseconds > typical * HeavyTimesTypical).OrderByDescending(time => time.Milliseconds).ToList();
        if (heavy.Count > 0)
            Console.WriteLine($"::warning::More than {HeavyTimesTypical:0} times slower to draw than the typical visual, so likely to stutter on a Retina screen: " +
                string.Join(", ", heavy.Select(time => $"{time.Name} ({time.Milliseconds / typical:0}x)")));
    }

    /// <summary>
    /// One frame as TestVisuals draws it: 735 new samples, the clock moved by 1/60 s, the frame
    /// encoded and committed. The buffer comes back unfinished, and callers wait on it.
    /// </summary>
    static MTLCommandBuffer Draw(VisualEngine engine, MTLTexture output, AudioCapture capture, MadeUpMusic music, ref double now)
    {
        using var pool = AutoreleasePool.Begin();
        capture.Write(music.Next(SampleRate / 60));
        now += FrameSeconds;
        var commands = engine.EncodeFrame(output, now, (float)FrameSeconds);
        commands.Commit();
        return commands;
    }

    /// <summary>
    /// Keeps each distinct stage name once, in the order first reported. The recording task reports
    /// while TestRecording may read Seen after a timeout with the task still running, so both sides
    /// lock the list, and Seen hands out a copy.
    /// </summary>
    sealed class StageLog : IProgress<VideoRecordingProgress>
    {
        readonly List<string> _seen = new();

        public IReadOnlyList<string> Seen
        {
            get { lock (_seen) return _seen.ToList(); }
        }

        public void Report(VideoRecordingProgress value)
        {
            lock (_seen)
                if (!_seen.Contains(value.Stage))
                    _seen.Add(value.Stage);
        }
    }

    /// <summary>
    /// Made-up music to feed the visuals: a kick every half second over a low bass alternating
    /// between two notes each second, and a quiet high tone pulsing four times a second.
    /// </summary>
    sealed class MadeUpMusic
    {
        /// <summary>
        /// Running sample count kept across calls, so consecutive Next calls continue one another
        /// with no jump in time.
        /// </summary>
        long _sample;

        public float[] Next(int count)
        {
            var samples = new float[count];
            for (var i = 0; i < count; i++, _sample++)
            {
                var time = _sample / (double)SampleRate;
                var beat = time % 0.5;
                // The kick's pitch falls from 130 Hz toward 50 Hz and its level decays over each
                // half-second beat.
                var kick = Math.Sin(2 * Math.PI * (50 + 80 * Math.Exp(-beat * 30)) * beat) * Math.Exp(-beat * 8);
                var bass = 0.3 * Math.Sin(2 * Math.PI * (time % 2 < 1 ? 55 : 73.4) * time);
                var high = 0.08 * Math.Sin(2 * Math.PI * 5000 * time) * (0.5 + 0.5 * Math.Sin(2 * Math.PI * 4 * time));
                // Peak magnitudes 0.6 + 0.3 + 0.08 = 0.98, so the sum stays within ±1.
                samples[i] = (float)(0.6 * kick + bass + high);
            }

            return samples;
        }
    }
}
