/*
 * Builds each window of the app off screen with made-up songs, stations and settings, renders it
 * through Skia in a headless Avalonia session and saves it as a PNG. Run configures the app once,
 * then walks the catalogue of names and builder functions. For each entry it shows the window,
 * forces a render tick and captures it, counting any builder that throws as a failure. Several
 * builders draw other windows and compose the pictures at fixed places in one borderless window.
 * When a preview clip is configured, builders register their audio captures in a shared list, and
 * the full-screen builder plays the clip into those captures a frame at a time to save moving
 * frames.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Lucent.Audio;
using Lucent.Editor;
using Lucent.Editor.Stems;
using Lucent.Library;
using Lucent.Playlist;
using Lucent.Mac.Audio;
using Lucent.Mac.Library;
using Lucent.Mac.Stores;
using Lucent.Mac.Visualizer;
using Lucent.Mac.Visuals;
using Lucent.Mac.Windows;
using Lucent.Radio;
using Lucent.Settings;
using Lucent.Streaming;
using Lucent.Stores;
using Lucent.Video;
using Lucent.Visualizer;
using Lucent.ClassicSkins;
using Lucent.Layout;
using Lucent.Export;
using Lucent.Import;
using NAudio.Wave;
using SkiaSharp;

namespace Lucent.Mac;

/// <summary>
/// Draws each window of the app to a PNG, headlessly, with sample songs behind it.
/// </summary>
public static class Screenshots
{
    // An optional clip of real audio (LUCENT_PREVIEW_CLIP as "start:seconds", LUCENT_PREVIEW_AUDIO
    // as a WAV file) that the moving windows are fed from.
    private static readonly Clip? PreviewClip = ReadClip();

    /// <summary>
    /// Pairs each audio capture with the callback that moves its window's display on. FeedClip
    /// fills it while previews are built, and SaveClipFrames walks it. The callback gets the
    /// frame's length in seconds first and the absolute song time second, so a 60 fps clip at 30 s
    /// passes 1/60 and about 30.017.
    /// </summary>
    private static readonly List<(AudioCapture Capture, Action<double, double> Step)> ClipFeeds = new();

    // One file is written for each name.
    private static readonly (string Name, Func<Window> Build)[] Catalog =
    {
        ("Player", () => PreviewPlayer("Lucent")),
        ("Player-Lucent", () => PreviewPlayer("Lucent")),
        ("Player-Verdes", () => PreviewPlayer("Verdes")),
        ("Player-Glass", () => PreviewPlayer("Glass")),
        ("Player-Neon", () => PreviewPlayer("Neon")),
        ("Player-Studio", () => PreviewPlayer("Studio")),
        ("Player-Linework", () => PreviewPlayer("Linework")),
        ("Player-ClassicSkin", () => PreviewClassicPlayer(shaded: false)),
        ("Player-ClassicSkin-Shade", () => PreviewClassicPlayer(shaded: true)),
        ("Player-Options", () => PreviewOptions("Graphics")),
        ("Player-Options-Visuals", () => PreviewOptions("Visuals")),
        ("Player-Options-Sound", () => PreviewOptions("Sound")),
        ("Player-Options-Look", () => PreviewOptions("Theme")),
        ("Player-Options-Updates", () => PreviewOptions("Updates")),
        ("Player-Options-Lastfm", () => PreviewOptions("Lastfm")),
        ("Player-Options-Library", () => PreviewOptions("Library")),
        ("Player-Sources", PreviewSources),
        ("Player-Pandora", PreviewPandoraPlayer),
        ("Prompt", PreviewPrompt),
        ("Message", PreviewMessage),
        ("Library", () => PreviewLibrary()),
        ("LibraryColumns", () => PreviewLibrary(columns: true)),
        ("LibraryArtists", () => PreviewLibrary(grouping: LibraryGrouping.Artists)),
        ("LibraryAlbums", () => PreviewLibrary(grouping: LibraryGrouping.Albums)),
        ("Duplicates", PreviewDuplicates),
        ("Queue", PreviewQueue),
        ("Queue-Spotify", PreviewSpotifyQueue),
        ("LibrarySpotifyPlaylist", PreviewSpotifyPlaylist),
        ("Queue-ClassicSkin", PreviewClassicQueue),
        ("TrackInfo", TrackInfoPreviews.TrackInfo),
        ("TrackInfoLyrics", TrackInfoPreviews.TrackInfoLyrics),
        ("TrackInfoFile", TrackInfoPreviews.TrackInfoFile),
        ("TrackInfoSeveral", TrackInfoPreviews.TrackInfoSeveral),
        ("Artwork", TrackInfoPreviews.Artwork),
        ("ArtworkEmpty", TrackInfoPreviews.ArtworkEmpty),
        ("Equalizer", () => PreviewEqualizer()),
        ("Equalizer-ClassicSkin", PreviewClassicEqualizer),
        ("Analyzer", PreviewAnalyzer),
        ("Radio", () => PreviewRadio(genre: false)),
        ("RadioGenre", () => PreviewRadio(genre: true)),
        ("Stores", () => PreviewStores(signedIn: false)),
        ("StoresSyncing", () => PreviewStores(signedIn: true, syncing: true)),
        ("StoresFirstSync", () => PreviewStores(signedIn: true, firstSync: true)),
        ("BandcampSignIn", () => new BandcampSignInWindow()),
        ("Import", () => PreviewImport(done: false)),
        ("ImportDone", () => PreviewImport(done: true)),
        ("Visuals", () => PreviewVisuals()),
        ("VisualsPicker", PreviewVisualsPicker),
        ("Video", () => PreviewVideo(playing: true)),
        ("VideoEmpty", () => PreviewVideo(playing: false)),
        ("Editor", () => PreviewEditor(EditorView.Waveform)),
        ("EditorSpectrogram", () => PreviewEditor(EditorView.Spectrogram)),
        ("EditorVideo", PreviewEditorVideo),
        ("EditorEffects", PreviewEditorEffects),
        ("EditorBeats", PreviewEditorBeats),
        ("EditorLoopMaker", PreviewLoopMaker),
        ("SaveAs", () => ExportWindow.PrepareSaveDialog(Path.Combine(SampleFolder(), "Night Drive.flac"), new ExportOptions { Format = ExportFormat.Mp3 }, null)),
        ("Convert", () => ExportWindow.PrepareConverter(new[] { "Night Drive.flac", "Harbour Lights.wav", "Glass Garden.mp3", "Slow Orbit.m4a" }.Select(name => Path.Combine(SampleFolder(), name)).ToList(), new AppSettings())),
        ("RecordVideo", PreviewRecordVideo),
        ("Record", RecordWindow.PreparePreview),
        ("Stems", PreviewStems),
        ("ArtworkCover", PreviewArtworkCover),
        ("VisualsLive", PreviewVisualsLive),
        ("PlayerRadio", PreviewPlayerRadio),
        ("RadioPlaying", PreviewRadioPlaying),
        ("VideoStation", () => PreviewVideo(playing: true, "The Lot Radio")),
        ("RadioVideo", PreviewRadioVideo),
        ("RadioDesk", PreviewRadioDesk),
        ("FullScreen", PreviewFullScreen),
        ("SingleWindow", () => PreviewSingleWindow(TileStyle.Classic)),
        ("SingleWindow-Centred", () => PreviewSingleWindow(TileStyle.Centred, artwork: true)),
        ("SingleWindow-Rearranged", () => PreviewSingleWindow(TileStyle.Classic, rearrange: true)),
    };

    // The songs the screens are drawn with: folder, title, artist, album, length in seconds and
    // how many days ago each was added.
    private static readonly (string Folder, string Title, string Artist, string Album, int Seconds, int Days)[] SampleSongs =
    {
        ("Music / Bicep / Isles", "Atlas", "Bicep", "Isles", 352, 2),
        ("Music / Bicep / Isles", "Apricots", "Bicep", "Isles", 246, 2),
        ("Music / Bicep / Isles", "Saku", "Bicep", "Isles", 297, 2),
        ("Music / Boards of Canada / Inferno", "Introit", "Boards of Canada", "Inferno", 102, 4),
        ("Music / Boards of Canada / Inferno", "Prophecy at 1420 MHz", "Boards of Canada", "Inferno", 296, 4),
        ("Music / Massive Attack / Mezzanine", "Angel", "Massive Attack", "Mezzanine", 378, 5),
        ("Music / Massive Attack / Mezzanine", "Teardrop", "Massive Attack", "Mezzanine", 329, 5),
        ("Music / Zero 7 / When It Falls", "Home", "Zero 7", "When It Falls", 277, 6),
        ("Music / Zero 7 / When It Falls", "Somersault", "Zero 7", "When It Falls", 417, 6),
        // A set and a mix without an album of their own.
        ("Music / Mixes", "Late night set (live)", "", "", 3725, 9),
        ("Music / Mixes", "Sunday morning", "Four Tet", "", 2411, 12),
        ("Downloads", "Warm Sound", "Zero 7", "When It Falls", 330, 20),
        ("Downloads", "Risingson", "Massive Attack", "Mezzanine", 327, 21),
    };

    /// <summary>
    /// Preset name used both to pick the visual and as the text put on its label once the window
    /// opens.
    /// </summary>
    private const string VisualName = "Cosmic Jellyfish";

    /// <summary>
    /// Song line shown on the player while it plays a station.
    /// </summary>
    private const string StationSong = "Thievery Corporation - Lebanese Blonde";

    // The pixels drawn per point, from LUCENT_PREVIEW_SCALE.
    private static readonly double Scale =
        double.TryParse(Environment.GetEnvironmentVariable("LUCENT_PREVIEW_SCALE"), CultureInfo.InvariantCulture, out var scale) && scale > 0 ? scale : 1;

    /// <summary>
    /// Title, artist, album and length used for the clip's song wherever a clip replaces the sample
    /// songs; the length is 368 seconds.
    /// </summary>
    private static (string Title, string Artist, string Album, int Seconds) ClipSong => ("Self Actualize", "Kepler North", "Pseudo Profound", 368);

    /// <summary>True once the maker has started.</summary>
    public static bool IsTaking { get; private set; }

    /// <summary>
    /// Returns null unless LUCENT_PREVIEW_CLIP is non-empty and LUCENT_PREVIEW_AUDIO names an
    /// existing file. Otherwise it reads the whole WAV into memory, splits it into left and right
    /// arrays and records the range and frame rate. It runs once, from PreviewClip's static
    /// initializer, so an exception here surfaces as a type initialization error the first time the
    /// class is used.
    /// </summary>
    private static Clip? ReadClip()
    {
        var range = Environment.GetEnvironmentVariable("LUCENT_PREVIEW_CLIP");
        if (string.IsNullOrEmpty(range))
        {
            return null;
        }

        var audio = Environment.GetEnvironmentVariable("LUCENT_PREVIEW_AUDIO");
        if (string.IsNullOrEmpty(audio) || !File.Exists(audio))
        {
            return null;
        }

        // The range is "start:seconds" in invariant culture, so "30:8" starts the clip 30 s into
        // the song and runs it for 8 s.
        var parts = range.Split(':');
        // LUCENT_PREVIEW_FPS sets frames per second; a missing, unparsable, zero or negative value
        // falls back to 60.
        var fps = int.TryParse(Environment.GetEnvironmentVariable("LUCENT_PREVIEW_FPS"), out var rate) && rate > 0 ? rate : 60;

        using var reader = new WaveFileReader(audio);
        // Converting to a sample provider yields interleaved floats whatever the file's own sample
        // format, so the copy below works on one representation.
        var provider = reader.ToSampleProvider();
        var channels = reader.WaveFormat.Channels;

        var samples = new List<float>();
        var buffer = new float[16384];
        int read;
        // Reads in 16384-float chunks until Read returns zero; each chunk is copied out because
        // the buffer is reused on the next read.
        while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
        {
            samples.AddRange(buffer.AsSpan(0, read).ToArray());
        }

        // Integer division drops a trailing partial frame: 9 floats from a stereo file make 4
        // frames.
        var frames = samples.Count / channels;
        var left = new float[frames];
        var right = new float[frames];
        for (var i = 0; i < frames; i++)
        {
            left[i] = samples[i * channels];
            // For mono files the right sample comes from the same slot as the left, so both
            // channels are equal; files with more than two channels keep only their first two.
            right[i] = samples[i * channels + (channels > 1 ? 1 : 0)];
        }

        // The sample rate is the file's own and is used later to turn seconds into sample
        // positions.
        return new Clip(left, right, reader.WaveFormat.SampleRate,
            double.Parse(parts[0], CultureInfo.InvariantCulture),
            double.Parse(parts[1], CultureInfo.InvariantCulture),
            fps);
    }

    /// <summary>
    /// Only records the pair; nothing is fed until SaveClipFrames runs, and only the full-screen
    /// preview calls it.
    /// </summary>
    private static void FeedClip(AudioCapture capture, Action<double, double> step)
    {
        ClipFeeds.Add((capture, step));
    }

    /// <summary>
    /// Plays the clip into every fed capture a frame at a time, starting up to eleven seconds
    /// early so the displays have history, and saves each window once the clip itself is reached.
    /// </summary>
    private static void SaveClipFrames(Clip clip, string folder, IReadOnlyList<(string Name, Window Window)> windows)
    {
        // The frames folder is created before anything is written; an existing one is reused.
        Directory.CreateDirectory(folder);

        // Each registered capture is reset with the clip's sample rate before any samples are
        // written to it.
        foreach (var (capture, _) in ClipFeeds)
        {
            capture.Reset(clip.SampleRate);
        }

        // Worked example with Start 30, Seconds 8, Fps 60 and a 48000 Hz file: step is 1/60 s and
        // from is 19. frames is 480, written starts at sample 912000, and total is 660 warm-up
        // ticks plus 480, so 1140. A clip starting at 5 s clamps from to 0 and gets only 300
        // warm-up ticks.
        var step = 1d / clip.Fps;
        var from = Math.Max(0, clip.Start - 11);
        var frames = (int)Math.Round(clip.Seconds * clip.Fps);
        // written is the first sample not yet sent to the captures; it begins at the warm-up's
        // start rather than at zero.
        var written = (long)(from * clip.SampleRate);
        var total = (int)Math.Round((clip.Start - from) * clip.Fps) + frames;

        for (var tick = 0; tick < total; tick++)
        {
            // Time is the end of this tick, so the first tick covers from up to from + step.
            var time = from + (tick + 1) * step;

            foreach (var (capture, advance) in ClipFeeds)
            {
                // Each capture is given samples up to the tick's time plus its own delay, clamped
                // to the end of the audio. count is zero, never negative, when nothing new is due.
                var end = Math.Min(clip.Left.Length, (long)(time * clip.SampleRate) + capture.DelaySamples);
                var count = (int)Math.Max(0, end - written);
                var left = clip.Left.AsSpan((int)written, count);
                var right = clip.Right.AsSpan((int)written, count);
                // The mono channel is the average of left and right, so 0.5 and −0.1 give 0.2.
                var mono = new float[count];
                for (var i = 0; i < count; i++)
                {
                    mono[i] = (left[i] + right[i]) / 2f;
                }

                capture.Write(mono, left, right);
                // The window's display is advanced right after its samples arrive, with the frame
                // length and the tick's song time.
                advance(step, time);
            }

            // All captures share one read position, moved on with the first registered capture's
            // delay.
            written = Math.Min(clip.Left.Length, (long)(time * clip.SampleRate) + ClipFeeds[0].Capture.DelaySamples);

            // Ticks before total − frames are warm-up: audio flows but nothing is saved. With 660
            // warm-up ticks, tick 660 becomes frame 0.
            var frame = tick - (total - frames);
            if (frame < 0)
            {
                continue;
            }

            // Queued UI work runs before drawing, so each window reflects the samples just fed.
            Dispatcher.UIThread.RunJobs();
            foreach (var (name, window) in windows)
            {
                // Analyzer windows are always drawn at one pixel per point, as in Capture.
                var windowScale = window is AnalyzerWindow ? 1 : Scale;
                var size = window.Bounds.Size;
                // The pixel size is the window's size times the scale, rounded up, at 96 × scale
                // DPI. A 352 × 200 window at scale 2 becomes 704 × 400 at 192 DPI.
                using var bitmap = new RenderTargetBitmap(
                    new PixelSize((int)Math.Ceiling(size.Width * windowScale), (int)Math.Ceiling(size.Height * windowScale)),
                    new Vector(96 * windowScale, 96 * windowScale));
                bitmap.Render(window);
                // Files are named by window and five-digit frame, so frame 7 of the player is
                // Player-00007.png.
                bitmap.Save(Path.Combine(folder, $"{name}-{frame:00000}.png"));
            }

            // Progress is printed once per clip second, at frames 0, Fps, 2 × Fps and so on.
            if (frame % clip.Fps == 0)
            {
                Console.WriteLine($"FullScreen: frame {frame} of {frames}");
            }
        }
    }

    /// <summary>Runs the maker. Returns a failure code, or 0 when every window was drawn.</summary>
    public static int Run(string[] args)
    {
        // Set first, before the usage check, so it reads true for the rest of the process once Run
        // is entered.
        IsTaking = true;

        // Without a folder the usage text is printed and 2 is returned. 1 means at least one
        // window threw, and 0 means none did.
        if (args.Length == 0)
        {
            Console.WriteLine("Usage: Lucent --screenshots <folder> [window names...]");
            return 2;
        }

        var folder = args[0];

        // Named arguments after the folder draw only those.
        var only = args.Skip(1).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The output folder is created before the app is set up; CreateDirectory does nothing if
        // it already exists.
        Directory.CreateDirectory(folder);

        // In a new data folder of their own, so nothing the maker does lands in the real one and
        // every run starts from the same state.
        Environment.SetEnvironmentVariable("LUCENT_DATA_FOLDER", Directory.CreateTempSubdirectory("lucent-screenshots").FullName);

        // Headless, but drawn with Skia so the pictures are real.
        AppBuilder.Configure<App>()
                  .UseSkia()
                  .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
                  .SetupWithoutStarting();

        // Only exceptions count as failures; a window that draws nothing is reported but doesn't
        // change the exit code.
        var failures = 0;
        // With no names given, every catalogue entry is drawn in catalogue order. Names that match
        // no entry are ignored, and repeated names collapse in the set.
        foreach (var (name, build) in Catalog.Where(entry => only.Count == 0 || only.Contains(entry.Name)))
        {
            try
            {
                // A builder may itself show, draw or close other windows; only the window it
                // returns is captured here.
                var window = build();
                window.Show();
                // Runs the layout and other jobs queued by Show, then forces a render tick so the
                // headless renderer has a frame to capture.
                Dispatcher.UIThread.RunJobs();

                AvaloniaHeadlessPlatform.ForceRenderTimerTick();

                // Capture can return null when the headless platform has no frame for the window.
                var bitmap = Capture(window);
                var path = Path.Combine(folder, name + ".png");

                if (bitmap is null)
                {
                    Console.WriteLine(name + ": nothing drawn");
                }
                else
                {
                    bitmap.Save(path);
                    Console.WriteLine(name + ": " + path);
                }

                window.Close();
            }
            catch (Exception ex)
            {
                failures++;
                // The ::error:: prefix marks the line as an error for build logs that recognise
                // it; the full exception, stack trace included, follows.
                Console.WriteLine($"::error::{name} couldn't be drawn: {ex}");
            }
        }

        return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// A player in a named skin, partway into a song with two more queued — the clip's song
    /// when there is a clip, fed from it.
    /// </summary>
    private static Window PreviewPlayer(string skin)
    {
        var player = new MainWindow();
        player.PreviewSkin(skin);

        // With a clip, the clip's song comes first and the player starts at the clip's start, at
        // the clip file's sample rate. Its capture is registered so SaveClipFrames can drive it.
        if (PreviewClip is { } clip)
        {
            var song = ClipSong;
            player.ShowPreview(new[]
            {
                SampleTrack(song.Artist, song.Title, TimeSpan.FromSeconds(song.Seconds), 320, clip.SampleRate, 2),
                SampleTrack("Bicep", "Atlas", TimeSpan.FromSeconds(352), 1411, 44100, 2),
                SampleTrack("Massive Attack", "Teardrop", TimeSpan.FromSeconds(329), 1411, 44100, 2),
            }, TimeSpan.FromSeconds(clip.Start));
            // The lambda swaps the order of the SaveClipFrames arguments: the song time becomes
            // the position and the frame length the step.
            FeedClip(player.PreviewCapture, (seconds, time) => player.PreviewStep(TimeSpan.FromSeconds(time), (float)seconds));
            return player;
        }

        // Without a clip the player sits 83 s into a 352 s first track, with two more after it.
        player.ShowPreview(new[]
        {
            SampleTrack("Bicep", "Atlas", TimeSpan.FromSeconds(352), 1411, 44100, 2),
            SampleTrack("Massive Attack", "Teardrop", TimeSpan.FromSeconds(329), 1411, 44100, 2),
            SampleTrack("Boards of Canada", "Introit", TimeSpan.FromSeconds(102), 320, 44100, 2),
        }, TimeSpan.FromSeconds(83));
        return player;
    }

    private static Window PreviewPandoraPlayer()
    {
        var player = new MainWindow();
        player.PreviewSkin("Lucent");
        // One lossless track 97 s in, with a thumbs-up rating and a source label applied on top.
        player.ShowPreview(new[] { SampleTrack("Bicep", "Glue", TimeSpan.FromSeconds(269), 1411, 44100, 2) }, TimeSpan.FromSeconds(97));
        player.PreviewThumbs(SongRating.Up, "Pandora · Bicep Radio");
        return player;
    }

    private static Window PreviewClassicPlayer(bool shaded)
    {
        // Starts from the plain player preview, so with a clip this window is registered as a clip
        // feed too. It then switches to the classic skin at 83 s, shaded or full.
        var player = (MainWindow)PreviewPlayer("Lucent");
        player.PreviewClassicSkin(TimeSpan.FromSeconds(83), shaded);
        return player;
    }

    private static Window PreviewSources()
    {
        // The player is never shown. Its sources panel is taken out and hosted in a transparent
        // window 352 wide whose height follows the content.
        var player = new MainWindow();
        player.PreviewSkin("Lucent");
        return new Window
        {
            Width = 352,
            SizeToContent = SizeToContent.Height,
            Background = Brushes.Transparent,
            Content = player.TakeSourcesPanel(),
        };
    }

    private static Window PreviewOptions(string tab)
    {
        var player = new MainWindow();
        player.PreviewSkin("Lucent");
        // The tab name picks the page; the catalogue's Look entry passes Theme.
        var options = player.TakeOptionsPanel(tab);
        return new Window
        {
            Width = 512,
            SizeToContent = SizeToContent.Height,
            Background = Brushes.Transparent,
            Content = options,
        };
    }

    private static Track SampleTrack(string artist, string title, TimeSpan duration, int bitrate, int sampleRate, int channels)
    {
        // Track's constructor isn't public, so the first non-public instance constructor is
        // invoked by reflection. Its arguments are path, title, artist, duration, bitrate, sample
        // rate, channels and album. The path is built from artist and title, and the album is
        // empty.
        return (Track)typeof(Track).GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic)[0]
            .Invoke(new object[] { $"/Users/you/Music/{artist}/{title}.flac", title, artist, duration, bitrate, sampleRate, channels, string.Empty });
    }

    private static Window PreviewPrompt()
    {
        var prompt = new PromptWindow();
        prompt.Heading.Text = "New playlist";
        prompt.Hint.Text = "Give the playlist a name.";
        prompt.OkButton.Content = "Create";
        prompt.Answer.Text = "Late night";
        return prompt;
    }

    /// <summary>
    /// Favourites, a saved list and the frame-rate display are set so those parts of the window
    /// have content; the host starts on lastVisual.
    /// </summary>
    private static VisualizerWindow PreviewVisuals(string lastVisual = "Lava Lamp")
    {
        var settings = new AppSettings
        {
            LastVisual = lastVisual,
            FavoriteVisuals = { "Lava Lamp", "Aurora", "Neural Bloom" },
            VisualLists = { ["Late night"] = new List<string> { "Lava Lamp", "Neural Bloom" } },
            ShowFrameRate = true,
        };
        // The host's capture is new and isn't registered with FeedClip.
        var host = new VisualizerHost(new AudioCapture()) { StartPresetName = settings.LastVisual };

        var window = new VisualizerWindow();
        window.Attach(host, settings);
        window.ShowFrameRate(settings.ShowFrameRate);
        // The frame-rate text is set after the queued jobs have run, so it is the value shown even
        // if those jobs write to the same text.
        Dispatcher.UIThread.RunJobs();
        window.FrameRateText.Text = "60 fps · 1638 × 1012";
        return window;
    }

    private static Window PreviewVideo(bool playing, string? title = null)
    {
        var window = VideoWindow.Create(new AppSettings());
        if (!playing)
        {
            // Showing no video gives the empty state. VideoWindow holds the video statically, so
            // it is cleared here and again when a playing preview closes.
            VideoWindow.ShowVideo(null, null);
            return window;
        }

        // LUCENT_PREVIEW_VIDEO overrides the test video, which is otherwise looked for five
        // folders above the app's base directory.
        var path = Environment.GetEnvironmentVariable("LUCENT_PREVIEW_VIDEO")
                   ?? Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "tools", "test-media", "sync-test.mp4");

        var video = new VideoStream(path);
        // Seeks 1.5 s in and lets it play so frames get decoded.
        video.CurrentTime = TimeSpan.FromSeconds(1.5);
        video.Playing();

        // Wait for a few frames to be decoded, but not for ever.
        var waited = Stopwatch.StartNew();
        // Polls every 20 ms until three frames exist or ten seconds pass; after a timeout the
        // video is still shown with whatever it has.
        while (video.Frames.Count < 3 && waited.Elapsed < TimeSpan.FromSeconds(10))
        {
            Thread.Sleep(20);
        }

        video.Paused();
        VideoWindow.ShowVideo(video, title);
        // Closing the window clears the shared video and disposes the stream, so the decoder
        // doesn't outlive the preview.
        window.Closed += (_, _) =>
        {
            VideoWindow.ShowVideo(null, null);
            video.Dispose();
        };
        return window;
    }

    private static Window PreviewVisualsPicker()
    {
        var visuals = PreviewVisuals("Crystal Cavern");
        // The visuals window is shown and its jobs run before the popup's child is read.
        visuals.Show();
        Dispatcher.UIThread.RunJobs();

        var picker = visuals.PresetPopup.Child;
        // An Avalonia control can have only one parent, so the picker is detached from the popup
        // before it becomes another window's content.
        visuals.PresetPopup.Child = null;
        visuals.Close();

        return new Window
        {
            Width = 532,
            SizeToContent = SizeToContent.Height,
            Background = Brushes.Transparent,
            Content = picker,
        };
    }

    private static Window PreviewMessage()
    {
        var message = new MessageWindow();
        message.Heading.Text = "Lucent";
        message.Body.Text = "Lucent couldn't play this file. It may be damaged, or in a format Lucent can't read.";
        // The button uses the PickerButton theme looked up from the message window's resources.
        message.Buttons.Children.Add(new Button
        {
            Content = "OK",
            Theme = (ControlTheme)message.FindResource("PickerButton")!,
        });
        return message;
    }

    private static Track SampleTrack(string path, string title, string artist, string album, int seconds)
    {
        // Like the other overload, but Single requires exactly one non-public instance constructor
        // and throws otherwise. Bitrate, sample rate and channels are fixed at 320, 44100 and 2.
        return (Track)typeof(Track).GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic).Single()
            .Invoke(new object[] { path, title, artist, TimeSpan.FromSeconds(seconds), 320, 44100, 2, album });
    }

    /// <summary>
    /// Keyed by album, or by title when the album is empty. The mix without an album is matched by
    /// its title, while the live set matches nothing and gets None.
    /// </summary>
    private static TrackTagValues SampleTags(string album, string title) => (album.Length > 0 ? album : title) switch
    {
        "Isles" => new TrackTagValues { Genre = "Electronic", Year = 2021, Bpm = 124, Key = "8A" },
        "Inferno" => new TrackTagValues { Genre = "IDM", Year = 2026, Bpm = 92, Key = "11B" },
        "Mezzanine" => new TrackTagValues { Genre = "Trip hop", Year = 1998, Bpm = 77, Key = "4A" },
        "When It Falls" => new TrackTagValues { Genre = "Downtempo", Year = 2004, Bpm = 96, Key = "7B" },
        "Sunday morning" => new TrackTagValues { Genre = "Electronic", Year = 2024 },
        _ => TrackTagValues.None,
    };

    /// <summary>
    /// Numbers within an album; titles not listed, such as the set and the mix, get 1.
    /// </summary>
    private static uint SampleTrackNumber(string title) => title switch
    {
        "Atlas" => 1,
        "Apricots" => 3,
        "Saku" => 4,
        "Introit" => 1,
        "Prophecy at 1420 MHz" => 2,
        "Angel" => 1,
        "Risingson" => 2,
        "Teardrop" => 3,
        "Warm Sound" => 1,
        "Home" => 2,
        "Somersault" => 3,
        _ => 1,
    };

    private static Window PreviewLibrary(bool columns = false, LibraryGrouping? grouping = null)
    {
        // Songs live under a Music folder in the system temp folder; only their paths are made
        // here, and no audio files are created.
        var root = Path.Combine(Path.GetTempPath(), "lucent-screenshots", "Music");

        var items = SampleSongs.Select(song =>
        {
            // Folder names use " / " as a separator and it becomes a path separator, so "Music /
            // Mixes" becomes root/Music/Mixes.
            var folder = Path.Combine(root, song.Folder.Replace(" / ", "/"));
            var path = Path.Combine(folder, song.Title + ".flac");
            // The added time is Days days ago plus Seconds mod 13 hours, which spreads the times
            // through the day. 352 s gives 352 mod 13 = 1, so one hour after midnight.
            var item = new LibraryItem(path, song.Folder, folder, DateTime.Today.AddDays(-song.Days).AddHours(song.Seconds % 13), null, null);
            // The with-expression yields a copy carrying the track number, so the value SampleTags
            // returned is left as it was.
            var tags = SampleTags(song.Album, song.Title) with { TrackNumber = SampleTrackNumber(song.Title) };
            item.ApplyTags(SampleTrack(path, song.Title, song.Artist, song.Album, song.Seconds).WithTags(tags));
            return item;
        }).ToList();

        // Downloads starts collapsed; a null grouping becomes the enum's default value.
        var settings = new AppSettings
        {
            LibraryFolders = { root },
            CollapsedLibraryFolders = { "Downloads" },
            LibraryGrouping = grouping.GetValueOrDefault(),
        };
        // The columns view shows four extra columns, sorts by date added and drops folder
        // grouping.
        if (columns)
        {
            settings.LibraryColumnsShown = new List<LibraryColumn> { LibraryColumn.Genre, LibraryColumn.Year, LibraryColumn.Added, LibraryColumn.Bpm };
            settings.LibrarySortColumn = LibraryColumn.Added;
            settings.GroupLibraryByFolder = false;
        }

        var library = new MusicLibrary();
        var window = new LibraryWindow();
        window.Attach(library, settings);
        // Covers are registered before the library gets its items, keyed by each item's path.
        PreviewCovers(SampleSongs.Zip(items, (song, item) => (item.Path, song)));
        library.ShowPreview(settings.LibraryFolders, items);
        // The second row is selected so the selection look appears in the picture.
        window.LibraryView.SelectedItem = items[1];

        if (columns)
        {
            // The window is widened to 380 plus the width the shown columns need.
            window.Width = 380 + LibraryColumns.ShownWidth;
        }

        return window;
    }

    private static Window PreviewDuplicates()
    {
        var root = Path.Combine(Path.GetTempPath(), "lucent-screenshots", "Music");

        // Seven copies of three songs, differing in folder, format, length, bitrate and age, so
        // the duplicates window has groups to show.
        var copies = new (string Folder, string Title, string Extension, int Seconds, int Kbps, int Days)[]
        {
            ("Bicep/Isles", "Atlas", ".flac", 352, 1011, 30),
            ("Downloads", "Atlas", ".mp3", 353, 320, 2),
            ("Massive Attack/Mezzanine", "Teardrop", ".mp3", 329, 256, 90),
            ("Old iTunes/Massive Attack", "Teardrop", ".m4a", 328, 256, 400),
            ("Old iTunes/Massive Attack", "Teardrop (1)", ".m4a", 328, 128, 400),
            ("Zero 7/When It Falls", "Home", ".flac", 277, 948, 10),
            ("Downloads", "Home", ".wav", 277, 1411, 1),
        };

        var items = copies.Select(copy =>
        {
            // Prefix matching lets a copy whose title has a suffix borrow its song's title, artist
            // and album. The first song in list order whose title starts the copy's title is
            // taken.
            var sample = SampleSongs.First(song => copy.Title.StartsWith(song.Title, StringComparison.Ordinal));
            var folder = Path.Combine(root, copy.Folder);
            var path = Path.Combine(folder, copy.Title + copy.Extension);
            var item = new LibraryItem(path, copy.Folder, folder, DateTime.Today.AddDays(-copy.Days), null, null);
            // The track carries the song's title rather than the copy's file name, so the copies
            // read as one song; no track numbers are added here.
            var track = (Track)typeof(Track).GetConstructors(BindingFlags.Instance | BindingFlags.NonPublic).Single()
                .Invoke(new object[] { path, sample.Title, sample.Artist, TimeSpan.FromSeconds(copy.Seconds), copy.Kbps, 44100, 2, sample.Album });
            item.ApplyTags(track.WithTags(SampleTags(sample.Album, sample.Title)));
            return item;
        }).ToList();

        var settings = new AppSettings { LibraryFolders = { root } };
        var library = new MusicLibrary();
        library.ShowPreview(settings.LibraryFolders, items);

        var window = new DuplicatesWindow();
        window.Prepare(library, settings, null);
        return window;
    }

    /// <summary>
    /// Gives each row with an album a cover: the one in LUCENT_PREVIEW_COVERS if there is one,
    /// otherwise a drawn one in the album's colours.
    /// </summary>
    private static void PreviewCovers(IEnumerable<(string Key, (string Folder, string Title, string Artist, string Album, int Seconds, int Days) Song)> rows)
    {
        // Five background and foreground pairs handed out by album position: the first album met
        // takes the first pair, and a sixth album would wrap back to it.
        var palettes = new (SKColor Back, SKColor Fore)[]
        {
            (new SKColor(30, 42, 94), new SKColor(242, 92, 75)),
            (new SKColor(15, 61, 62), new SKColor(232, 197, 71)),
            (new SKColor(59, 31, 79), new SKColor(79, 195, 247)),
            (new SKColor(43, 43, 43), new SKColor(217, 79, 140)),
            (new SKColor(18, 48, 34), new SKColor(156, 224, 107)),
        };

        // Albums are listed once each in first-seen order; rows without an album are skipped below
        // and get no cover.
        var albums = rows.Select(row => row.Song.Album).Where(album => album.Length > 0).Distinct().ToList();

        foreach (var (key, song) in rows.Where(row => row.Song.Album.Length > 0))
        {
            var (back, fore) = palettes[albums.IndexOf(song.Album) % palettes.Length];
            // A file from LUCENT_PREVIEW_COVERS wins; otherwise a 240-pixel cover is drawn with
            // the artist in capitals. Both are decoded at 96, and a failed decode leaves the row
            // without a cover.
            var image = CoverArt.Decode(PreviewCover(song.Album) ?? TrackInfoPreviews.Cover(240, back, fore, song.Artist.ToUpperInvariant()), 96, null, null)?.Image;
            if (image is not null)
            {
                // Thumbnails are keyed by the row's key: a file path for library and queue rows, a
                // thumbnail address for remote tracks.
                Thumbnails.Preview(key, image);
            }
        }
    }

    private static byte[]? PreviewCover(string name)
    {
        var folder = Environment.GetEnvironmentVariable("LUCENT_PREVIEW_COVERS");
        if (string.IsNullOrEmpty(folder))
        {
            return null;
        }

        // Reads the first existing file among .png, .jpg and .jpeg named after the album; null
        // when the variable is unset or no such file exists.
        return new[] { ".png", ".jpg", ".jpeg" }
            .Select(extension => Path.Combine(folder, name + extension))
            .Where(File.Exists)
            .Select(File.ReadAllBytes)
            .FirstOrDefault();
    }

    private static Window PreviewQueue()
    {
        // Six songs in this order; First throws if a title is missing from SampleSongs.
        var songs = new[] { "Atlas", "Teardrop", "Introit", "Home", "Apricots", "Angel" }
            .Select(title => SampleSongs.First(song => song.Title == title))
            .ToList();

        // With a clip, its song is put on top and the last one dropped, so the queue still holds
        // six.
        if (PreviewClip is not null)
        {
            var clipSong = ClipSong;
            songs.Insert(0, ("Music / Kepler North / Pseudo Profound", clipSong.Title, clipSong.Artist, clipSong.Album, clipSong.Seconds, 1));
            songs.RemoveAt(songs.Count - 1);
        }

        // Track paths are only the title plus .flac, and that path is also the cover key.
        var tracks = songs.Select(song => SampleTrack(song.Title + ".flac", song.Title, song.Artist, song.Album, song.Seconds)).ToList();
        PreviewCovers(songs.Zip(tracks, (song, track) => (track.Path, song)));

        var entries = new ObservableCollection<PlaylistEntry>(tracks.Select(track => new PlaylistEntry(track)));
        // The first entry is marked as the current one.
        entries[0].IsCurrent = true;

        var queue = new QueueWindow();
        queue.PlaylistView.ItemsSource = entries;
        queue.EmptyPlaylistHint.IsVisible = false;
        queue.QueueCount.Text = $"{entries.Count} tracks";
        return queue;
    }

    private static Window PreviewSpotifyQueue()
    {
        // Only songs with an album are listed, eleven of the thirteen. Each gets a numbered id and
        // a thumbnail address ending in its album, which also serves as its cover key.
        var songs = SampleSongs.Where(song => song.Album.Length > 0).ToList();
        var tracks = songs.Select((song, i) => new RemoteTrack($"preview{i}", song.Title, song.Artist, song.Album, TimeSpan.FromSeconds(song.Seconds), null, null, "https://i.scdn.co/image/preview-" + song.Album, null)).ToList();
        PreviewCovers(songs.Zip(tracks, (song, track) => (track.ThumbnailUrl, song)));

        var queue = new QueueWindow();
        // The list goes in under the service's name, with the second track passed alongside it.
        queue.ShowRemoteList("Spotify", new RemoteList("spotify:playlist:preview", "Late night", tracks, null, false, null, null), tracks[1]);
        return queue;
    }

    private static Window PreviewSpotifyPlaylist()
    {
        var songs = SampleSongs.Where(song => song.Album.Length > 0).ToList();
        // The added date goes back Days × 9 + i days, in UTC: the first song at 2 days gives 18
        // days ago and the second 19. Sorting by date added descending therefore keeps list order.
        var tracks = songs.Select((song, i) => new RemoteTrack(
            $"preview{i}",
            song.Title,
            song.Artist,
            song.Album,
            TimeSpan.FromSeconds(song.Seconds),
            null,
            null,
            "https://i.scdn.co/image/preview-" + song.Album,
            DateTime.Today.AddDays(-song.Days * 9 - i).ToUniversalTime())
        {
            Year = SampleTags(song.Album, song.Title).Year,
        }).ToList();
        PreviewCovers(songs.Zip(tracks, (song, track) => (track.ThumbnailUrl, song)));

        // Four columns shown, newest additions first.
        var settings = new AppSettings
        {
            PlaylistColumnsShown = new List<PlaylistColumn> { PlaylistColumn.Title, PlaylistColumn.Album, PlaylistColumn.Year, PlaylistColumn.Added },
            PlaylistSortColumn = PlaylistColumn.Added,
            PlaylistSortDescending = true,
        };

        var window = new LibraryWindow();
        window.Attach(new MusicLibrary(), settings);
        window.ShowPlaylistPreview(
            RemoteApp.Spotify,
            new RemotePlaylist("spotify:playlist:preview", "Currently Jamming", tracks.Count, null, false),
            new RemoteList("spotify:playlist:preview", "Currently Jamming", tracks, null, false, null, null));
        // The width is fixed at 760 after the playlist is shown.
        window.Width = 760;
        return window;
    }

    private static Window PreviewClassicQueue()
    {
        // Builds the normal queue preview, so the clip's song leads it when a clip is set, then
        // fixes its size and applies the default classic skin.
        var queue = (QueueWindow)PreviewQueue();
        queue.Width = 550;
        queue.Height = 348;
        queue.SetClassicSkin(ClassicSkinLibrary.Default, 2);
        // Selection and play state are posted after the window opens, when its list holds the
        // entries. The fourth and fifth entries are selected, and the second entry's length is
        // passed with the state.
        queue.Opened += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            var entries = queue.PlaylistView.Items.OfType<PlaylistEntry>().ToList();
            queue.PlaylistView.SelectedItems?.Add(entries[3]);
            queue.PlaylistView.SelectedItems?.Add(entries[4]);
            queue.ShowClassicState(ClassicPlayState.Playing, TimeSpan.FromSeconds(83), entries[1].Track.Duration, false);
        });
        return queue;
    }

    private static Window PreviewClassicEqualizer()
    {
        var player = new AudioPlayer();
        var settings = new AppSettings();
        // The band count follows the classic band set and the gains are sampled from the preset's
        // curve at those bands; unlike the plain preview, they aren't applied to the player.
        settings.Equalizer.BandCount = EqualizerBands.Classic.Count;
        settings.Equalizer.PresetName = "Rock";
        settings.Equalizer.Gains = EqualizerPresets.Find("Rock").Curve.Sample(EqualizerBands.Classic).ToList();
        settings.Equalizer.PreampDb = -2;

        // The classic skin is a static setting read during Create. It is cleared in finally so
        // equalizers made later aren't skinned, even if Create throws.
        EqualizerWindow.ClassicSkin = (ClassicSkinLibrary.Default, 2);
        try
        {
            return EqualizerWindow.Create(player, settings, null);
        }
        finally
        {
            EqualizerWindow.ClassicSkin = null;
        }
    }

    private static Window PreviewEqualizer(double? fitWidth = null)
    {
        var player = new AudioPlayer();
        var settings = new AppSettings();
        // Sixteen bands with the same preset and preamp, applied to the player's equalizer as well
        // as kept in settings.
        settings.Equalizer.BandCount = 16;
        settings.Equalizer.PresetName = "Rock";
        settings.Equalizer.Gains = EqualizerPresets.Find("Rock").Curve.Sample(EqualizerBands.ForCount(16)).ToList();
        settings.Equalizer.PreampDb = -2;
        player.Equalizer.Apply(settings.Equalizer);

        // fitWidth lets the full-screen preview match the player's width; null leaves the window
        // at its own width.
        var window = EqualizerWindow.Create(player, settings, fitWidth);

        if (PreviewClip is not null)
        {
            // With a clip the spectrum stops advancing itself and moves only when SaveClipFrames
            // calls the registered step.
            window.Spectrum.AdvancedByHand = true;
            FeedClip(player.Capture, (seconds, _) => window.Spectrum.Advance((float)seconds));
            return window;
        }

        // Without a clip, once the window opens and is laid out, 1.5 s of sample music is played
        // into the capture so the spectrum has something to show.
        window.Opened += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            window.UpdateLayout();
            AnalyzerSampleMusic.Play(player.Capture, 1.5, seconds => window.Spectrum.Advance((float)seconds));
        });
        return window;
    }

    private static Window PreviewAnalyzer()
    {
        var player = new AudioPlayer();
        var window = AnalyzerWindow.Create(player, new AppSettings());

        if (PreviewClip is not null)
        {
            // Same hand-driven mode as the equalizer's spectrum, advanced by the clip's frame
            // length.
            window.Picture.AdvancedByHand = true;
            FeedClip(player.Capture, (seconds, _) => window.Picture.Advance(seconds));
            return window;
        }

        // The analyzer gets eleven seconds of sample music rather than the equalizer's 1.5.
        window.Opened += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            window.UpdateLayout();
            AnalyzerSampleMusic.Play(player.Capture, 11, seconds => window.Picture.Advance(seconds));
        });
        return window;
    }

    private static Window PreviewStems()
    {
        // 882000 frames at 44100 Hz is 20 seconds; each stem is two identical channels computed
        // from a function of time.
        var frames = 882000;

        AudioBuffer Stem(Func<double, double> wave) =>
            new AudioBuffer(
                Enumerable.Range(0, 2)
                    .Select(_ => Enumerable.Range(0, frames).Select(i => (float)wave(i / 44100d)).ToArray())
                    .ToArray(),
                44100);

        // Drums are a 60 Hz tone that restarts every half second and decays fast, and bass is 55
        // Hz swelling over a four-second cycle. Other is 330 Hz with a ten-second swell. Vocals
        // are 440 Hz for the first three of every four seconds under a half-sine envelope, then
        // silent. Both callbacks return completed tasks and do nothing.
        var window = new StemsWindow(
            new StemSet(
                new[] { "drums", "bass", "other", "vocals" },
                new[]
                {
                    Stem(t => 0.9 * Math.Exp(-12 * (t % 0.5)) * Math.Sin(2 * Math.PI * 60 * t)),
                    Stem(t => 0.4 * Math.Sin(2 * Math.PI * 55 * t) * (0.6 + 0.4 * Math.Sin(Math.PI / 2 * t))),
                    Stem(t => 0.3 * Math.Sin(2 * Math.PI * 330 * t) * (0.5 + 0.5 * Math.Sin(2 * Math.PI * 0.1 * t))),
                    Stem(t => t % 4 < 3 ? 0.6 * Math.Sin(2 * Math.PI * 440 * t) * Math.Sin(Math.PI * (t % 4) / 3) : 0),
                }),
            "Night Drive",
            "Split on the graphics card.",
            _ => Task.CompletedTask,
            () => Task.CompletedTask);

        window.PreviewMuted(0);
        // ShowSaved is given a relative path inside a stems folder.
        window.ShowSaved("Night Drive stems/Night Drive (Vocals).flac");
        return window;
    }

    private static Window PreviewRadio(bool genre)
    {
        var settings = new AppSettings { RadioSection = "Featured" };
        var stations = FeaturedStations.Stations;
        // The first and third featured stations are favourites and the first is remembered, so
        // FeaturedStations must hold at least three.
        RadioGuide.SetFavorite(settings, stations[0], true);
        RadioGuide.SetFavorite(settings, stations[2], true);
        RadioGuide.Remember(settings, stations[0]);

        // A new, unshown MainWindow serves as the radio's player.
        var window = new RadioWindow(new MainWindow(), settings);

        if (genre)
        {
            // Six made-up stations; their votes fall by 120 from 900 down to 300, and their tags
            // are split on commas.
            var house = new (string Name, string Tags, string Country, int Bitrate)[]
            {
                ("Deep House Lounge", "deep house,house,lounge", "Netherlands", 192),
                ("Ibiza Global Radio", "house,electronic,balearic", "Spain", 128),
                ("Frisky Radio", "progressive house,trance,electronic", "United States", 128),
                ("Chicago House Radio", "house,chicago house", "United States", 320),
                ("Soulful House FM", "house,soulful,soul", "United Kingdom", 256),
                ("Tech House Radio", "tech house,house,techno", "Germany", 128),
            }.Select((station, i) => new RadioStation
            {
                Id = $"preview-{i}",
                Name = station.Name,
                StreamUrl = "https://example.com/stream",
                Tags = station.Tags.Split(',').ToList(),
                Country = station.Country,
                Bitrate = station.Bitrate,
                Codec = "MP3",
                Votes = 900 - i * 120,
            }).ToList();

            window.PreviewDirectory("House", house);
        }

        return window;
    }

    private static Window PreviewStores(bool signedIn, bool syncing = false, bool firstSync = false)
    {
        // Signed-in previews set a username and turn off the second store's import; syncing turns
        // sync on.
        var settings = new AppSettings
        {
            BandcampImport = true,
            BeatportImport = !signedIn,
            DownloadsWatchFolder = "/Users/you/Downloads",
            StoreMusicFolder = "/Users/you/Music",
            BandcampUsername = signedIn ? "nightdrive" : null,
            BandcampSync = syncing,
            BandcampFormat = "flac",
        };
        // The preview sign-in identity is set or cleared to match signedIn before the service is
        // built.
        BandcampSignIn.UseForPreview(signedIn ? "identity=preview" : null);

        var stores = new StoreService(settings, _ => { });
        var window = new StoreWindow(stores, settings);

        // Syncing takes precedence over firstSync; the progress passed is 3 of 12, a release name
        // and 0.4.
        if (syncing)
        {
            stores.PreviewSync(new BandcampSyncProgress(3, 12, "Kiasmos - Blurred EP", 0.4));
        }
        else if (firstSync)
        {
            stores.PreviewStatus("12 purchases aren't in your library yet.");
            // Twelve placeholder purchases with ids 1 to 12 back the first-sync view, matching the
            // count in the status text.
            window.PreviewFirstSync(Enumerable.Range(1, 12)
                .Select(i => new BandcampPurchase($"{i}", "Artist", $"Release {i}", "https://bandcamp.com/download", false))
                .ToList());
        }
        else
        {
            stores.PreviewStatus("Added Burial - Antidawn to your library.");
        }

        return window;
    }

    private static Window PreviewImport(bool done)
    {
        var window = new ImportWindow(new MainWindow(), new AppSettings { PlexClientId = "preview" });
        if (done)
        {
            // The counts agree: 2140 songs less 2093 found leaves the 47 names in Missing.
            window.PreviewResult(new LibraryImportResult
            {
                Source = ImportSource.AppleMusic,
                Songs = 2140,
                Found = 2093,
                StatsUpdated = 1876,
                Playlists = new[] { "Road trip", "Late nights", "Gym" },
                Missing = Enumerable.Range(1, 47).Select(i => $"Artist – Song {i}").ToList(),
                FolderToLink = "/Users/you/Music/iTunes/iTunes Media/Music",
                FolderToLinkSongs = 312,
            }, 58);
        }

        return window;
    }

    private static Window PreviewRecordVideo()
    {
        var presets = new MetalShaderFiles(null, null, null).LoadPresets();
        // If the named preset isn't among those loaded, FindIndex gives −1 and Math.Max below
        // falls back to the first preset.
        var index = presets.ToList().FindIndex(preset => preset.Name == "Crystal Cavern");

        return VideoExportWindow.Prepare(
            new VideoRecordingOptions
            {
                TrackPath = Path.Combine(SampleFolder(), "Night Drive.flac"),
                OutputPath = string.Empty,
                Presets = presets,
                PresetIndex = Math.Max(0, index),
            },
            "Aurora Fields · Night Drive",
            TimeSpan.FromSeconds(245),
            TimeSpan.FromSeconds(72));
    }

    private static string SampleFolder()
    {
        // Created on every call so callers can write into it; it is the same temp path the library
        // previews use as their root.
        var folder = Path.Combine(Path.GetTempPath(), "lucent-screenshots", "Music");
        Directory.CreateDirectory(folder);
        return folder;
    }

    private static Window PreviewEditor(EditorView view)
    {
        var editor = OpenPreviewEditor();
        // The preview edits are shown in the chosen view, and queued jobs run so they are laid out
        // before capture.
        editor.ShowPreviewEdits(view);
        Dispatcher.UIThread.RunJobs();
        return editor;
    }

    private static Window PreviewEditorBeats()
    {
        var editor = OpenPreviewEditor();
        // Shows the preview loop in the editor, with jobs run before capture as in PreviewEditor.
        editor.ShowPreviewLoop();
        Dispatcher.UIThread.RunJobs();
        return editor;
    }

    private static Window PreviewLoopMaker()
    {
        var editor = OpenPreviewEditor();
        editor.ShowPreviewLoop();
        // The loop-maker card is taken out and the editor closed; the card then becomes the
        // content of a transparent window 440 wide.
        var card = editor.TakeLoopMakerCard();
        editor.Close();

        return new Window
        {
            Width = 440,
            SizeToContent = SizeToContent.Height,
            Background = Brushes.Transparent,
            Content = card,
        };
    }

    private static Window PreviewEditorVideo()
    {
        // Same lookup as the video preview: LUCENT_PREVIEW_VIDEO, or the test video five folders
        // up.
        var path = Environment.GetEnvironmentVariable("LUCENT_PREVIEW_VIDEO")
                   ?? Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "tools", "test-media", "sync-test.mp4");

        var editor = OpenPreviewEditor(path);
        editor.ShowPreviewVideoEdits();

        var waited = Stopwatch.StartNew();
        // Pumps UI jobs every 30 ms until the editor reports a video picture or ten seconds pass;
        // one more pass of jobs follows either way.
        while (!editor.HasVideoPicture && waited.Elapsed < TimeSpan.FromSeconds(10))
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(30);
        }

        Dispatcher.UIThread.RunJobs();
        return editor;
    }

    /// <summary>
    /// An editor on the given file, or on a generated song, once it has loaded. WAV files are
    /// read directly while it loads, rather than through the system's decoder.
    /// </summary>
    private static EditorWindow OpenPreviewEditor(string? path = null)
    {
        // With no path, a generated WAV in the sample folder is used; it is written on first use
        // and reused after that.
        path ??= Path.Combine(SampleFolder(), "Night Drive.wav");
        if (!File.Exists(path))
        {
            WriteSampleSong(path);
        }

        // The system-decoder hook is static, so it is swapped for this load and restored
        // afterwards. WAV files, matched by extension regardless of case, open with NAudio's
        // reader, and everything else goes to the saved decoder.
        var decoder = AudioReaderFactory.OpenWithSystemDecoder;
        AudioReaderFactory.OpenWithSystemDecoder = file =>
        {
            if (!file.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
            {
                return decoder(file);
            }

            return new WaveFileReader(file);
        };

        var editor = new EditorWindow(path, new AudioPlayer());
        editor.Show();

        // The loop pumps jobs at least once, then every 10 ms until loading is complete and the
        // editor isn't busy, or 30 seconds pass; after a timeout the editor is returned still
        // loading.
        var waited = Stopwatch.StartNew();
        do
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
            if (editor.Loading.IsCompleted && !editor.IsBusy)
            {
                break;
            }
        }
        while (waited.Elapsed < TimeSpan.FromSeconds(30));

        AudioReaderFactory.OpenWithSystemDecoder = decoder;
        return editor;
    }

    private static Window PreviewEditorEffects()
    {
        // Builds the waveform editor, takes its effects panel and closes it, then hosts the panel
        // in a transparent window 632 wide.
        var editor = (EditorWindow)PreviewEditor(EditorView.Waveform);
        var effects = editor.PreviewEffects(string.Empty);
        editor.Close();

        return new Window
        {
            Width = 632,
            SizeToContent = SizeToContent.Height,
            Background = Brushes.Transparent,
            Content = effects,
        };
    }

    /// <summary>
    /// Writes forty seconds of made-up music as a stereo float WAV: chords, a melody, a kick and
    /// a hi-hat coming in one after another, then a fade at the end.
    /// </summary>
    private static void WriteSampleSong(string path)
    {
        // 1764000 frames at 44100 Hz is the forty seconds; samples are interleaved left then
        // right.
        var frames = 1764000;
        // A fixed seed makes the hi-hat noise, and with it the whole file, the same on every run.
        var random = new Random(7);
        var chords = new[]
        {
            new[] { 220, 261.6, 329.6 },
            new[] { 174.6, 220, 261.6 },
            new[] { 196, 246.9, 293.7 },
            new[] { 164.8, 207.7, 246.9 },
        };
        var melody = new[] { 659.3, 587.3, 523.3, 587.3, 659.3, 784, 659.3, 523.3 };
        var samples = new float[frames * 2];

        for (var n = 0; n < frames; n++)
        {
            var t = n / 44100d;
            // The level builds in steps: a ramp to 0.4 over the first three seconds, 0.55 until 18
            // s, 0.7 until 25 s, then full. At 1.5 s it is 0.2.
            var build = t < 3 ? t / 3 * 0.4 : t < 18 ? 0.55 : t < 25 ? 0.7 : 1;
            // The fade runs linearly from 1 at 37 s to 0 at 40 s, so 38.5 s gives 0.5.
            var fade = t > 37 ? (40 - t) / 3 : 1;

            var pad = 0d;
            // The chord changes every two seconds and cycles through the four, one round every
            // eight seconds; each tone adds its second harmonic at 0.3.
            foreach (var frequency in chords[(int)(t / 2) % chords.Length])
            {
                pad += Math.Sin(2 * Math.PI * frequency * t) + 0.3 * Math.Sin(4 * Math.PI * frequency * t);
            }

            var beat = t % 0.5;
            // A new melody note every half second, eight notes to a round; the lead enters after 8
            // s and decays from the start of each half second.
            var note = melody[(int)(t / 0.5) % melody.Length];
            var lead = t > 8 ? Math.Sin(2 * Math.PI * note * t) * Math.Exp(-beat * 5) : 0;

            var bar = t % 1;
            // A kick each second from 3 s on, its pitch sweeping down from 140 Hz towards 50 Hz as
            // exp(−30 × bar) falls.
            var kick = t > 3 ? Math.Sin(2 * Math.PI * (50 + 90 * Math.Exp(-bar * 30)) * bar) * Math.Exp(-bar * 9) : 0;

            // offbeat is zero a quarter second into each half second, so the noise bursts at 0.25,
            // 0.75, 1.25 s and so on, from 12 s on.
            var offbeat = (t + 0.25) % 0.5;
            var hat = t > 12 ? (random.NextDouble() * 2 - 1) * Math.Exp(-offbeat * 60) * 0.5 : 0;

            // The weights set the balance, and build and fade then scale the whole mix.
            var mix = (pad * 0.07 + lead * 0.22 + kick * 0.55 + hat * 0.25) * build * fade;
            // The lead is added on the left and subtracted on the right to widen it; the right
            // also gets a little extra hat.
            samples[n * 2] = (float)(mix + lead * 0.05 * build);
            samples[n * 2 + 1] = (float)(mix - lead * 0.05 * build + hat * 0.04);
        }

        // Written as 32-bit IEEE float at 44100 Hz stereo, the format the samples are already in.
        using var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(44100, 2));
        writer.WriteSamples(samples, 0, samples.Length);
    }

    /// <summary>
    /// The artwork previews show the clip's song when a clip is set and the first sample song
    /// otherwise; the remaining fields are null.
    /// </summary>
    private static RemoteTrack NowPlaying => PreviewClip is not null
        ? new RemoteTrack("preview", ClipSong.Title, ClipSong.Artist, ClipSong.Album, TimeSpan.FromSeconds(ClipSong.Seconds), null, null, null, null)
        : new RemoteTrack("preview", "Atlas", "Bicep", "Isles", TimeSpan.FromSeconds(352), null, null, null, null);

    /// <summary>
    /// First throws if the featured list has no station by that name.
    /// </summary>
    private static RadioStation GrooveSalad => FeaturedStations.Stations.First(station => station.Name == "Groove Salad");

    /// <summary>
    /// Same lookup as PreviewCover, but it never returns null: without a file it draws an 800-pixel
    /// cover in the first palette's colours with the name in capitals.
    /// </summary>
    private static byte[] CoverFor(string name)
    {
        var folder = Environment.GetEnvironmentVariable("LUCENT_PREVIEW_COVERS");
        if (!string.IsNullOrEmpty(folder))
        {
            foreach (var extension in new[] { ".png", ".jpg", ".jpeg" })
            {
                var path = Path.Combine(folder, name + extension);
                if (File.Exists(path))
                {
                    return File.ReadAllBytes(path);
                }
            }
        }

        return TrackInfoPreviews.Cover(800, new SKColor(30, 42, 94), new SKColor(242, 92, 75), name.ToUpperInvariant());
    }

    private static Window PreviewArtworkCover()
    {
        // The cover is looked up by the artist's name.
        return ArtworkWindow.CreatePreview(new AudioPlayer(), new AppSettings(), NowPlaying, CoverFor(NowPlaying.Artist));
    }

    private static Window PreviewVisualsLive()
    {
        var window = PreviewVisuals(VisualName);

        // A picture of the visual stands in for it when one is given.
        var picture = Environment.GetEnvironmentVariable("LUCENT_PREVIEW_VISUAL");
        // Only a named file that exists replaces the visual's frame content; it fills the frame
        // and keeps its aspect, cropping the overflow.
        if (!string.IsNullOrEmpty(picture) && File.Exists(picture))
        {
            window.VisualizerFrame.Child = new Image
            {
                Source = new Bitmap(picture),
                Stretch = Stretch.UniformToFill,
            };
        }

        // The label is set in a job posted once the window opens, so it runs after the work
        // already queued at that point.
        window.Opened += (_, _) => Dispatcher.UIThread.Post(() => window.PresetName.Text = VisualName);
        return window;
    }

    private static MainWindow PlayerOnStation()
    {
        var player = new MainWindow();
        player.PreviewSkin("Lucent");
        var station = GrooveSalad;
        // The status line combines the station's name, bitrate and codec; 47.4 minutes is passed
        // as the elapsed time.
        player.PreviewStation(station, StationSong, $"{station.Name} · {station.Bitrate} kbps {station.Codec} · live", TimeSpan.FromMinutes(47.4));
        return player;
    }

    private static Window PreviewPlayerRadio()
    {
        return PlayerOnStation();
    }

    private static Window RadioWindowFor(MainWindow player)
    {
        // Same favourites as PreviewRadio, but the radio is tied to the given player.
        var settings = new AppSettings { RadioSection = "Featured" };
        var stations = FeaturedStations.Stations;
        RadioGuide.SetFavorite(settings, stations[0], true);
        RadioGuide.SetFavorite(settings, stations[2], true);
        RadioGuide.Remember(settings, stations[0]);
        return new RadioWindow(player, settings);
    }

    private static Window PreviewRadioPlaying()
    {
        return RadioWindowFor(PlayerOnStation());
    }

    /// <summary>The player on a station with its artwork below it and the radio beside them.</summary>
    private static Window PreviewRadioDesk()
    {
        var player = PlayerOnStation();
        // Each window is drawn and closed, and only the pictures are combined.
        var playerPicture = Draw(player, null, true);
        var radio = Draw(RadioWindowFor(player), null, true);
        // The artwork fills the space below the player so the left column is as tall as the radio:
        // a 700-high radio and a 200-high player leave 500.
        var artworkHeight = radio.Size.Height - playerPicture.Size.Height;
        var artwork = Draw(
            ArtworkWindow.CreatePreview(
                new AudioPlayer(),
                new AppSettings(),
                new RemoteTrack(GrooveSalad.Id, "Lebanese Blonde", "Thievery Corporation", GrooveSalad.Name, TimeSpan.Zero, null, null, null, null),
                CoverFor(GrooveSalad.Name)),
            new Size(playerPicture.Size.Width, artworkHeight),
            true);

        // The composite is as wide as the player and the radio together and as tall as the radio,
        // with the radio to the right of the player column.
        return Compose(
            new Size(playerPicture.Size.Width + radio.Size.Width, radio.Size.Height),
            new[]
            {
                (playerPicture, new Point(0, 0)),
                (artwork, new Point(0, playerPicture.Size.Height)),
                (radio, new Point(playerPicture.Size.Width, 0)),
            });
    }

    private static RadioStation TheLot => FeaturedStations.Stations.First(station => station.Name == "The Lot Radio");

    /// <summary>A video station beside the player, with the radio under it.</summary>
    private static Window PreviewRadioVideo()
    {
        var player = new MainWindow();
        player.PreviewSkin("Lucent");
        var station = TheLot;
        // The video station plays on the player with 83.2 minutes elapsed.
        player.PreviewStation(station, "Four Tet", station.Name + " · live", TimeSpan.FromMinutes(83.2));
        var playerPicture = Draw(player, null, true);

        var settings = new AppSettings { RadioSection = "Featured", RadioVideoOnly = true };
        RadioGuide.SetFavorite(settings, station, true);
        RadioGuide.Remember(settings, station);
        // The right column is 640 wide and 666 high. The radio takes what is left under the
        // player, so a 200-high player leaves 466.
        var radio = Draw(new RadioWindow(player, settings), new Size(640, 666 - playerPicture.Size.Height), true);

        // The video is drawn at 1120 × 666, which with the column makes a 1760 × 666 picture.
        var video = Draw(PreviewVideo(true, station.Name), new Size(1120, 666), true);

        // The player is centred in the column, so a 352-wide player sits at 1120 + 144 = 1264, and
        // the radio starts under it.
        return Compose(
            new Size(video.Size.Width + 640, 666),
            new[]
            {
                (video, new Point(0, 0)),
                (playerPicture, new Point(video.Size.Width + (640 - playerPicture.Size.Width) / 2, 0)),
                (radio, new Point(video.Size.Width, playerPicture.Size.Height)),
            });
    }

    /// <summary>
    /// Every window tiled on a 2560 × 1440 screen. With LUCENT_PREVIEW_LAYERS set, each tile is
    /// also saved on its own with its place, and with a clip the moving tiles are saved as frames.
    /// </summary>
    private static Window PreviewFullScreen()
    {
        // The player is drawn without closing to learn its size; it stays open for the tile pass
        // and any clip frames.
        var player = PreviewPlayer("Lucent");
        var playerSize = Draw(player, null, false).Size;

        // Eight windows, with the equalizer fitted to the player's width. With a clip, the player,
        // equalizer and analyzer register themselves as clip feeds.
        var windows = new (Window Window, TileKind Kind)[]
        {
            (player, TileKind.Player),
            (PreviewEqualizer(playerSize.Width), TileKind.Equalizer),
            (PreviewQueue(), TileKind.Queue),
            (PreviewLibrary(), TileKind.Library),
            (PreviewArtworkCover(), TileKind.Artwork),
            (PreviewVisualsLive(), TileKind.Visuals),
            (PreviewAnalyzer(), TileKind.Analyzer),
            (RadioWindowFor(new MainWindow()), TileKind.Radio),
        };

        // The player and the equalizer keep the size they draw at; the rest fill their tiles.
        var tiles = windows.Select(entry =>
        {
            // Fixed tiles use their drawn size as both minimum and preferred size; the others take
            // the window's minimum and current sizes, and the layout may grow them.
            var fixedSize = entry.Kind is TileKind.Player or TileKind.Equalizer;
            var size = fixedSize ? Draw(entry.Window, null, false).Size : new Size(entry.Window.Width, entry.Window.Height);
            return new TileWindow(
                entry.Kind.ToString(),
                entry.Kind,
                fixedSize ? size.Width : entry.Window.MinWidth,
                fixedSize ? size.Height : entry.Window.MinHeight,
                size.Width,
                size.Height,
                fixedSize,
                null);
        }).ToList();

        var screen = new TileRect(0, 0, 2560, 1440);
        // Arranges the tiles on a 2560 × 1440 screen in the classic style; tiles that don't fit
        // are listed in LeftOut and printed.
        var layout = FullScreenLayout.Arrange(screen, tiles, TileStyle.Classic);
        if (layout.LeftOut.Count > 0)
        {
            Console.WriteLine("FullScreen: left out " + string.Join(", ", layout.LeftOut));
        }

        // These windows change with audio, so with a clip they stay open after drawing for the
        // frame pass.
        TileKind[] moving = { TileKind.Player, TileKind.Equalizer, TileKind.Analyzer };

        // Only placed tiles are drawn: fixed tiles at their own size, the rest at their place's
        // size.
        var shots = windows
            .Where(entry => layout.Places.ContainsKey(entry.Kind.ToString()))
            .Select(entry =>
            {
                var place = layout.Places[entry.Kind.ToString()];
                var fixedSize = entry.Kind is TileKind.Player or TileKind.Equalizer;
                // The close flag is false only for a moving window when a clip is set.
                return (
                    Kind: entry.Kind,
                    Picture: Draw(entry.Window, fixedSize ? default(Size?) : new Size(place.Width, place.Height), PreviewClip is null || !moving.Contains(entry.Kind)),
                    Place: new Point(place.Left, place.Top));
            })
            .ToList();

        var visuals = (VisualizerWindow)windows.First(entry => entry.Kind == TileKind.Visuals).Window;
        // Position of the visual's frame inside its window, or the origin if it can't be
        // translated.
        var frameAt = visuals.VisualizerFrame.TranslatePoint(new Point(0, 0), visuals) ?? new Point(0, 0);
        // Gives places.json the frame's rectangle in screen coordinates as VisualsPicture, as
        // left, top, width and height; empty when the visuals tile wasn't placed.
        var visualsPicture = layout.Places.TryGetValue("Visuals", out var visualsPlace)
            ? $",\"VisualsPicture\":[{visualsPlace.Left + frameAt.X},{visualsPlace.Top + frameAt.Y},{visuals.VisualizerFrame.Bounds.Width},{visuals.VisualizerFrame.Bounds.Height}]"
            : "";

        var layers = Environment.GetEnvironmentVariable("LUCENT_PREVIEW_LAYERS");
        // Frames are saved only when there is both a clip and a layers folder, before the windows
        // close, into a frames subfolder, and only for moving windows that were placed.
        if (PreviewClip is { } clip && !string.IsNullOrEmpty(layers))
        {
            SaveClipFrames(clip, Path.Combine(layers, "frames"), windows
                .Where(entry => moving.Contains(entry.Kind) && layout.Places.ContainsKey(entry.Kind.ToString()))
                .Select(entry => (entry.Kind.ToString(), entry.Window))
                .ToList());
        }

        // All eight windows are closed here, including those Draw left open.
        foreach (var (window, _) in windows)
        {
            window.Close();
        }

        if (!string.IsNullOrEmpty(layers))
        {
            Directory.CreateDirectory(layers);
            foreach (var shot in shots)
            {
                shot.Picture.Save(Path.Combine(layers, $"{shot.Kind}.png"));
            }

            // places.json maps each shot to its place and size, as in "Player":[0,0,352,200],
            // followed by the visual's frame when it was placed.
            File.WriteAllText(
                Path.Combine(layers, "places.json"),
                "{" + string.Join(",", shots.Select(shot => $"\"{shot.Kind}\":[{shot.Place.X},{shot.Place.Y},{shot.Picture.Size.Width},{shot.Picture.Size.Height}]")) + visualsPicture + "}");
        }

        // The returned window shows every shot on a screen-sized dark canvas.
        return Compose(new Size(screen.Width, screen.Height), shots.Select(shot => (shot.Picture, shot.Place)));
    }

    private static Window PreviewSingleWindow(TileStyle style, bool artwork = false, bool rearrange = false)
    {
        var player = (MainWindow)PreviewPlayer("Lucent");
        // Shown and its jobs run first; the switch to a 1600 × 900 single window follows, with
        // jobs run again so it settles before capture.
        player.Show();
        Dispatcher.UIThread.RunJobs();
        player.PreviewSingleWindow(1600, 900, style, artwork);
        Dispatcher.UIThread.RunJobs();

        if (rearrange)
        {
            // The rearrangement's result is printed to the console.
            Console.WriteLine(player.PreviewRearrangeSingleWindow());
            Dispatcher.UIThread.RunJobs();
        }

        return player;
    }

    /// <summary>Shows a window, at the given size if there is one, and draws it.</summary>
    private static Bitmap Draw(Window window, Size? size, bool close = true)
    {
        // A given size is set before Show so the window opens at that size.
        if (size is { } shownSize)
        {
            window.Width = shownSize.Width;
            window.Height = shownSize.Height;
        }

        window.Show();
        Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();

        // Unlike Run, an empty capture throws here, since callers go on to compose the picture.
        var picture = Capture(window) ?? throw new InvalidOperationException(window.GetType().Name + " drew nothing.");

        // Callers pass false to keep a window alive for later drawing.
        if (close)
        {
            window.Close();
        }

        return picture;
    }

    private static Bitmap? Capture(Window window)
    {
        // At scale 1, and for analyzer windows at any scale, the headless platform's last rendered
        // frame is used.
        if (Scale == 1 || window is AnalyzerWindow)
        {
            return window.CaptureRenderedFrame();
        }

        // Otherwise the window is rendered again into an offscreen bitmap at Scale: a 352 × 200
        // window at 1.5 becomes 528 × 300 pixels at 144 DPI.
        var size = window.Bounds.Size;
        var bitmap = new RenderTargetBitmap(
            new PixelSize((int)Math.Ceiling(size.Width * Scale), (int)Math.Ceiling(size.Height * Scale)),
            new Vector(96 * Scale, 96 * Scale));
        bitmap.Render(window);
        return bitmap;
    }

    /// <summary>A borderless window showing the pictures at their places on a dark background.</summary>
    private static Window Compose(Size size, IEnumerable<(Bitmap Picture, Point At)> pictures)
    {
        // The canvas is the composite's size, on a near-black background.
        var canvas = new Canvas
        {
            Width = size.Width,
            Height = size.Height,
            Background = new SolidColorBrush(Color.FromRgb(11, 11, 16)),
        };

        foreach (var (picture, at) in pictures)
        {
            // Each picture is saved as PNG and read back, so the image holds a new Bitmap of its
            // own rather than the source bitmap.
            using var stream = new MemoryStream();
            picture.Save(stream);
            stream.Position = 0;

            // Each image is sized to its picture's Size and filled to it, then placed at its point
            // on the canvas.
            var image = new Image
            {
                Source = new Bitmap(stream),
                Width = picture.Size.Width,
                Height = picture.Size.Height,
                Stretch = Stretch.Fill,
            };
            Canvas.SetLeft(image, at.X);
            Canvas.SetTop(image, at.Y);
            canvas.Children.Add(image);
        }

        // Borderless, so the capture holds only the canvas.
        return new Window
        {
            Width = size.Width,
            Height = size.Height,
            SystemDecorations = SystemDecorations.None,
            Content = canvas,
        };
    }

    /// <summary>The clip's samples per channel, where in the song it starts, how long it runs, and the frame rate.</summary>
    private sealed record Clip(float[] Left, float[] Right, int SampleRate, double Start, double Seconds, int Fps);
}
