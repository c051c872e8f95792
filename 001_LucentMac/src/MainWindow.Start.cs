using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Lucent.Audio;
using Lucent.Layout;
using Lucent.Mac.Audio;
using Lucent.Mac.Editor;
using Lucent.Mac.Library;
using Lucent.Mac.Stores;
using Lucent.Mac.Updates;
using Lucent.Mac.Visualizer;
using Lucent.Mac.Windows;
using Lucent.Playlist;
using Lucent.Radio;
using Lucent.Settings;
using Lucent.Streaming;

namespace Lucent.Mac;

/// <summary>
/// The player window's making: the view, the player and the windows around it, and the
/// handlers that join them.
/// </summary>
public partial class MainWindow
{
    private PlayerMeter _meter;
    private ClassicPlayerView? _classicView;

    public MainWindow()
    {
        _settings = AppSettings.Load();
        WindowLocks.Settings = _settings;
        _random = new Random();
        _shuffleHistory = new List<PlaylistEntry>();
        _marqueeClock = Stopwatch.StartNew();
        _awayWithPlayer = new List<Window>();
        _loadingPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _beatMaps = new Dictionary<string, BeatMap>();
        _beatMapOrder = new Queue<string>();
        _classicPreviews = new Dictionary<string, Bitmap>();
        _tileFollowed = new HashSet<Window>();
        _panes = new Dictionary<Window, Pane>();
        _takenOut = new HashSet<Window>();
        _grips = new List<Border>();
        _listeningWatchdog = new ListeningWatchdog();
        _display = DisplayInfo.Standard;

        InitializeComponent();
        _meter = new PlayerMeter();
        MeterHome.Child = _meter;

        _player = new AudioPlayer();
        _player.Volume = (float)Math.Clamp(_settings.Volume, 0, 1);
        _player.TrackEnded += OnPlayerTrackEnded;
        _player.TrackAdvanced += OnPlayerTrackAdvanced;
        _player.VideoChanged += OnPlayerVideoChanged;
        _player.PlaybackFailed += OnPlaybackError;
        _meter.Capture = _player.Capture;
        _meter.Mode = _settings.Meter;

        _playlist = new ObservableCollection<PlaylistEntry>();
        _playlist.CollectionChanged += OnPlaylistChanged;

        // The clock runs four times a second: often enough for the time shown
        // and the next track lined up, rarely enough to cost nothing.
        _positionTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _positionTimer.Tick += OnClockTick;

        _visualizer = new VisualizerHost(_player.Capture);
        _visualizer.DisplayChanged += OnDisplayChanged;
        _library = new MusicLibrary();
        _stores = new StoreService(_settings, LinkLibraryFolder);
        _updater = new AppUpdater();

        _queue = new QueueWindow { Player = this };
        _queue.PlaylistView.ItemsSource = _playlist;
        _libraryWindow = new LibraryWindow { Player = this };
        _libraryWindow.Attach(_library, _settings);
        _library.SetFolders(_settings.LibraryFolders, _settings.HiddenLibraryFolders, _settings.LibraryFiles, _settings.LibraryFoldersTogether);
        _visuals = new VisualizerWindow { Player = this };
        _visuals.Attach(_visualizer, _settings);
        _visuals.PlayHereRequested += OnPlayHereRequested;

        _snapper = new WindowSnapper(this);
        _snapper.MoveFinished += OnPlayerResizeEnded;

        VolumeSlider.Value = Math.Clamp(_settings.Volume, 0, 1);
        VersionText.Text = $"Lucent {AppInfo.Version}";

        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DropEvent, OnDrop);
        AddHandler(PointerWheelChangedEvent, OnPreviewMouseWheel, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        PropertyChanged += OnPlayerPropertyChanged;
        SizeChanged += OnPlayerSizeChanged;
        SizeChanged += OnPlayerWidthChanged;
        LayoutUpdated += OnPlayerLayoutChanged;
        Opened += OnLoaded;
        Closing += OnClosing;
        Closed += OnClosed;

        TrackInfoWindow.TagsSaved += OnTagsSaved;
        ArtworkWindow.OpenChanged += OnArtworkOpenChanged;
        AnalyzerWindow.OpenChanged += OnAnalyzerOpenChanged;
        VideoWindow.OpenChanged += OnVideoOpenChanged;
        AudioTools.MainPlayerChanged += OnMainPlayerChanged;
        AudioTools.FilesReplaced += OnTagsSaved;
        EqualizerWindow.StreamingActionClicked += OnStreamingEqualizerAction;

        BuildMenuBar();
        BuildIconControls();
        SetUpSavedLayouts();
        SetUpLucentFullScreen();
        SetUpWindowPlaces();
        SnapEveryWindow();
        SetUpTempoKey();
        SetUpSingleWindow();
        BuildThemeSwatches();
        ApplyLook();
        ApplyVisualizerSettings();
        ApplySoundSettings();
        ApplyClassicSkin();
        ApplyPlayerSize();
        UpdateShuffleRepeatButtons();
        UpdatePlayPauseButton();
        ShowNowPlaying(null);
        _stores.Start();
        StartScrobbling();
        _positionTimer.Start();
    }

    /// <summary>The file types the player plays: sound, and video for its sound.</summary>
    private static IEnumerable<string> PlayableTypes => AudioReaderFactory.SupportedExtensions.Concat(Lucent.Video.VideoFiles.Extensions);

    /// <summary>Where a window stands, as the tiling reckons it.</summary>
    private static TileRect Where(Window window) => ToTileRect(Placement.BoundsOf(window));

    /// <summary>The player's loudness as the volume bar shows it.</summary>
    private static string FormatLoudness(double volume) => $"{volume * 100:0}%";

    /// <summary>Moves the volume by a step, through the volume bar, which does the rest.</summary>
    private void AdjustVolume(double step) => VolumeSlider.Value = Math.Clamp(VolumeSlider.Value + step, 0, 1);

    /// <summary>Tunes in to the station, with the list it was chosen from to step through.</summary>
    public void PlayStation(RadioStation station, IReadOnlyList<RadioStation> list) => BeginTuning(station, list);

    /// <summary>The station names a new song: the track made for it is made again and the player shows it.</summary>
    private void ShowTitle(string title)
    {
        if (_station is null)
            return;
        _stationTrack = null;
        ShowStation();
        UpdateMediaControls();
    }

    /// <summary>
    /// The station's stream stopped and can't go on: its backup host is tried when it has one,
    /// and otherwise the station stops with the reason posted.
    /// </summary>
    private void FallBackTo(RadioStation station, Exception error)
    {
        if (_station != station)
            return;
        if (station.Backup is { } backup)
        {
            BeginTuning(backup, _radioList);
            return;
        }
        _radioProblem ??= "Lucent lost the station. " + error?.Message;
        OnStationEnded();
    }

    /// <summary>Tunes in to the station, or to its backup host when the station itself doesn't answer; says which answered.</summary>
    private async Task<(ILiveStream Stream, RadioStation Shown)> TuneInWithBackupAsync(RadioStation station, CancellationToken cancel)
    {
        try
        {
            return (await TuneInAsync(station, cancel), station);
        }
        catch (Exception) when (station.Backup is { } backup && !cancel.IsCancellationRequested)
        {
            return (await TuneInAsync(backup, cancel), backup);
        }
    }

    /// <summary>A window changed size: Lucent's full screen lays the windows out again.</summary>
    private void OnAnyWindowSizeChanged(object? sender, SizeChangedEventArgs e) => TileSoon();

    /// <summary>A window closed: Lucent's full screen lays the rest out again.</summary>
    private void OnAnyWindowClosed(object? sender, EventArgs e) => TileSoon();

    /// <summary>
    /// Connects the app whose playlists couldn't be read — the one controlled when none is named —
    /// and fills the menu again once it has had the time to.
    /// </summary>
    private async void ConnectForPlaylists(MenuItem menu, RemoteTrack track, Action<string> notice, RemoteApp? app)
    {
        ConnectRemote(app ?? _settings.RemoteApp, signIn: true);
        await Task.Delay(TimeSpan.FromSeconds(1));
        menu.Items.Clear();
        FillAddToPlaylistMenu(menu, track, notice, app);
    }
}
