using System.Text.Json;
using System.Text.Json.Serialization;
using Lucent.Layout;
using Lucent.Library;
using Lucent.Radio;
using Lucent.Streaming;
using Lucent.Visualizer;

namespace Lucent.Settings;

/// <summary>
/// The app's saved settings, kept as one JSON file, settings.json, in the app's data folder.
/// Windows are handed the one loaded at start and save it when they change something.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Enums are written as names, so stored files keep their meaning if enum values are
    /// renumbered.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    private static readonly object Gate = new();

    static string FilePath => Path.Combine(AppDataFolder.Path, "settings.json");

    // Playback.
    public double Volume { get; set; } = 0.8;
    public double Balance { get; set; }
    public bool Shuffle { get; set; }
    public RepeatMode Repeat { get; set; }
    public bool Gapless { get; set; } = true;
    public bool Crossfade { get; set; }
    public int CrossfadeSeconds { get; set; } = 5;
    public bool ShowRemainingTime { get; set; }

    /// <summary>The output device's id, or null for the system's default output.</summary>
    public string? OutputDevice { get; set; }
    public bool ExclusiveOutput { get; set; }
    public bool ListenToOtherApps { get; set; }

    /// <summary>The input listened to for other apps' sound, or null for none chosen.</summary>
    public string? ListenInput { get; set; }
    public int ListenInputChannel { get; set; }
    public bool EqualizeStreamingApps { get; set; }
    public EqualizerSettings Equalizer { get; set; } = new();
    public MeterMode Meter { get; set; }
    public List<string> FavoriteTracks { get; set; } = new();
    public bool FillMissingTempoAndKey { get; set; }
    public bool FillTempoAndKeyInLibrary { get; set; }

    // Streaming apps.
    public RemoteApp RemoteApp { get; set; }
    public RemoteListOrder RemoteListOrder { get; set; }

    /// <summary>The Spotify account signed in with, or null before a sign-in.</summary>
    public string? SpotifyAccount { get; set; }

    // Library.
    public List<string> LibraryFolders { get; set; } = new();
    public List<string> HiddenLibraryFolders { get; set; } = new();

    /// <summary>Files added one by one, outside the library folders.</summary>
    public List<string> LibraryFiles { get; set; } = new();

    /// <summary>Folders whose subfolders are shown together as one.</summary>
    public List<string> LibraryFoldersTogether { get; set; } = new();
    public List<string> CollapsedLibraryFolders { get; set; } = new();
    public LibrarySubfolders LibrarySubfolders { get; set; }
    public bool GroupLibraryByFolder { get; set; } = true;
    public LibraryGrouping LibraryGrouping { get; set; }
    public LibrarySort LibrarySort { get; set; }

    /// <summary>The column the songs are sorted on, or null to sort by <see cref="LibrarySort"/>.</summary>
    public LibraryColumn? LibrarySortColumn { get; set; }
    public bool LibrarySortDescending { get; set; }
    public List<LibraryColumn> LibraryColumnsShown { get; set; } = new();

    /// <summary>Set until the library window has been widened once for its columns.</summary>
    public bool LibraryNeedsWidening { get; set; } = true;
    public bool LibraryFavoritesOnly { get; set; }
    public bool LibraryShowPlaylists { get; set; }

    /// <summary>Each column's width, under the column's name.</summary>
    public Dictionary<string, double> ColumnWidths { get; set; } = new();
    public LibraryColumn? SavedPlaylistSortColumn { get; set; }
    public bool SavedPlaylistSortDescending { get; set; }
    public RemotePlaylistSort RemotePlaylistSort { get; set; }
    public List<PlaylistColumn> PlaylistColumnsShown { get; set; } = new();
    public bool PlaylistColumnsFitted { get; set; }
    public PlaylistColumn PlaylistSortColumn { get; set; }
    public bool PlaylistSortDescending { get; set; }

    /// <summary>Starter songs are added on the first start only.</summary>
    public bool AddStarterMusic { get; set; } = true;
    public bool KeepFileDatesWhenEditing { get; set; }

    /// <summary>The id this app goes by with a Plex server, made on first use.</summary>
    public string? PlexClientId { get; set; }

    // Windows and layouts.
    public bool ShowLibrary { get; set; }
    public bool ShowQueue { get; set; }
    public bool ShowVisuals { get; set; }
    public bool ShowEqualizer { get; set; }
    public bool ShowAnalyzer { get; set; }
    public bool ShowArtwork { get; set; }

    /// <summary>Each window's place, under the window's name.</summary>
    public Dictionary<string, WindowBounds> Windows { get; set; } = new();
    public Dictionary<string, WindowBounds> WindowsBeforeFullScreen { get; set; } = new();
    public List<string> LockedWindows { get; set; } = new();
    public bool LinkWindows { get; set; } = true;
    public List<SavedLayout> Layouts { get; set; } = new();
    public bool LucentFullScreen { get; set; }
    public TileStyle FullScreenStyle { get; set; }
    public List<List<string>> FullScreenSwaps { get; set; } = new();
    public bool SingleWindow { get; set; }
    public WindowBounds? SingleWindowPlace { get; set; }
    public TileStyle SingleWindowStyle { get; set; }
    public List<List<string>> SingleWindowSwaps { get; set; } = new();
    public List<PanelDivider> SingleWindowDividers { get; set; } = new();
    public Dictionary<string, WindowBounds> SingleWindowSizes { get; set; } = new();
    public double PlayerScale { get; set; } = 1.0;
    public double PlayerHeight { get; set; }
    public double AnalyzerWindowWidth { get; set; } = 760;
    public double AnalyzerWindowHeight { get; set; } = 460;
    public double VideoWindowWidth { get; set; } = 640;
    public double VideoWindowHeight { get; set; } = 396;

    /// <summary>Where the artwork window was last, or null to place it beside the player.</summary>
    public double? ArtworkWindowLeft { get; set; }
    public double? ArtworkWindowTop { get; set; }
    public double ArtworkWindowWidth { get; set; } = 420;
    public double ArtworkWindowHeight { get; set; } = 456;
    public bool ArtworkWindowOnTop { get; set; }

    // Look.
    public string? Theme { get; set; }
    public string? Skin { get; set; }

    /// <summary>The classic skin's name, or null when the classic look is off.</summary>
    public string? ClassicSkin { get; set; }
    public bool ClassicDoubleSize { get; set; }

    // Analyzer.
    public AnalyzerModules AnalyzerModules { get; set; } = AnalyzerModules.All;
    public SpectrogramPalette AnalyzerPalette { get; set; }
    public AnalyzerSpeed AnalyzerSpeed { get; set; } = AnalyzerSpeed.Normal;

    /// <summary>In dB, from −12 to +24.</summary>
    public double AnalyzerSensitivity { get; set; }

    // Visuals.
    public bool LucentVisuals { get; set; } = true;
    public bool MilkDropVisuals { get; set; } = true;
    public bool AvsVisuals { get; set; } = true;
    public bool ModernMilkDrop { get; set; }
    public bool ModernAvs { get; set; }
    public bool AutoCycle { get; set; }
    public int AutoCycleSeconds { get; set; } = 25;
    public bool MorphTransitionsOnly { get; set; }
    public TransitionSpeed TransitionSpeed { get; set; } = TransitionSpeed.Smooth;
    public PreviousVisualMode PreviousVisual { get; set; }
    public RenderResolution Resolution { get; set; }
    public DetailLevel Detail { get; set; } = DetailLevel.Normal;
    public GlowLevel Glow { get; set; } = GlowLevel.Normal;
    public PowerMode Power { get; set; }
    public bool Hdr { get; set; }
    public bool BuildUpsAndDrops { get; set; } = true;
    public bool MouseMovesParticles { get; set; } = true;
    public bool ShowFrameRate { get; set; }
    public string? LastVisual { get; set; }
    public List<string> FavoriteVisuals { get; set; } = new();
    public List<string> RecentVisuals { get; set; } = new();

    /// <summary>The user's lists of visuals, under each list's name.</summary>
    public Dictionary<string, List<string>> VisualLists { get; set; } = new();

    /// <summary>The list the visuals are chosen from, or null for all of them.</summary>
    public string? ActiveVisualList { get; set; }
    public VisualSort VisualSort { get; set; }
    public bool GroupVisualsByFamily { get; set; } = true;
    public List<string> CollapsedVisualFamilies { get; set; } = new();
    public List<string> VisualTagFilter { get; set; } = new();

    // Radio.
    public string RadioSection { get; set; } = RadioGuide.Featured;
    public RadioSort RadioSort { get; set; }

    /// <summary>The lowest bitrate shown in kbps; 0 shows every station.</summary>
    public int RadioMinBitrate { get; set; }

    /// <summary>The country code stations are limited to, or null for anywhere.</summary>
    public string? RadioCountry { get; set; }
    public bool RadioVideoOnly { get; set; }
    public double RadioDetailsWidth { get; set; } = RadioGuide.DetailsWidth;
    public List<RadioStation> RadioFavorites { get; set; } = new();
    public List<RadioStation> RadioRecent { get; set; } = new();

    // Stores.
    public bool BandcampImport { get; set; }
    public bool BeatportImport { get; set; }
    public bool BandcampSync { get; set; }
    public string? BandcampUsername { get; set; }

    /// <summary>The format downloads come in, as the store names it ("flac", "mp3-320", ...).</summary>
    public string BandcampFormat { get; set; } = "flac";

    /// <summary>The folder watched for store downloads, or null for the Downloads folder.</summary>
    public string? DownloadsWatchFolder { get; set; }

    /// <summary>The folder store purchases are moved to, or null for the Music folder.</summary>
    public string? StoreMusicFolder { get; set; }

    // Converting.
    /// <summary>The converter's format choices and its list of steps, as they were last used.</summary>
    public Lucent.Export.ExportOptions ConvertOptions { get; set; } = new();
    public List<Lucent.Export.ProcessingStep> ConvertSteps { get; set; } = new();

    // Last.fm.
    public string? LastfmUser { get; set; }
    public bool LastfmScrobbleRadio { get; set; }
    public bool LastfmScrobbleApps { get; set; }

    // Updates and reports.
    public bool InstallUpdatesAutomatically { get; set; } = true;
    public bool EveryBuild { get; set; }
    public bool SendCrashReports { get; set; } = true;

    public static AppSettings Load()
    {
        // Shares the lock with saving so a load never reads a file part-way through being written.
        lock (Gate)
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    // A JSON null document deserializes to null and is replaced by defaults.
                    return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), JsonOptions) ?? new AppSettings();
                }
            }
            catch (Exception)
            {
            }

            return new AppSettings();
        }
    }

    public void Save()
    {
        lock (Gate)
        {
            try
            {
                SaveWhole(FilePath, JsonSerializer.Serialize(this, JsonOptions));
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Writes a file whole or not at all: the text goes to a file beside it, which then takes
    /// its place, so a crash part-way leaves the old file as it was.
    /// </summary>
    public static void SaveWhole(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temporary = path + ".saving";
        File.WriteAllText(temporary, text);
        File.Move(temporary, path, true);
    }
}
