/*
 * The part of the main player window shown here hands audio tool actions (the tools menu, the
 * editor, file conversion) to the shared AudioTools helper, passing along this window's player and
 * settings. It also adds windows to the shared snapper and reads and writes the window's position
 * and size through Placement helpers. A per-frame callback drives the level meter, the scrolling
 * title and the classic-skin player, and keeps running until the window is marked closed. The many
 * fields below hold the state that the other partial parts of the window share.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.Win32;
using Lucent.Audio;
using Lucent.ClassicSkins;
using Lucent.Lastfm;
using Lucent.Layout;
using Lucent.Library;
using Lucent.Mac.Audio;
using Lucent.Mac.Editor;
using Lucent.Radio;
using Lucent.Recording;
using Lucent.Settings;
using Lucent.Streaming;
using TagLib;
using Lucent.Mac.Library;
using Lucent.Mac.Stores;
using Lucent.Mac.Updates;
using Lucent.Mac.Visualizer;
using Lucent.Mac.Windows;
using Lucent.Playlist;
using System.Diagnostics;

namespace Lucent.Mac;

public partial class MainWindow : Window
{
    public bool IsShuttingDown { get; private set; }

    private const double MarqueeGap = 48.0;
    private const double MarqueeSpeed = 36.0;
    /// <summary>
    /// Message telling the user that High Dynamic Range isn't active on the screen and what to
    /// switch on in System Settings so the feature can work.
    /// </summary>
    private const string HdrOffHint = "Your screen isn't showing HDR. Use an HDR or XDR display, with High Dynamic Range on in System Settings > Displays, to use this.";

    private readonly AudioPlayer _player;
    private readonly ObservableCollection<PlaylistEntry> _playlist;
    private readonly DispatcherTimer _positionTimer;
    private readonly VisualizerHost _visualizer;
    private readonly AppSettings _settings;
    private readonly MusicLibrary _library;
    private readonly StoreService _stores;
    private readonly AppUpdater _updater;
    private readonly VisualizerWindow _visuals;
    private readonly QueueWindow _queue;
    private readonly LibraryWindow _libraryWindow;
    private readonly WindowSnapper _snapper;
    private readonly Random _random;
    private readonly List<PlaylistEntry> _shuffleHistory;
    private readonly Stopwatch _marqueeClock;
    private DateTime _optionsClosedAt;
    private DisplayInfo _display;
    private PlaylistEntry _current;
    private bool _isDraggingSeek;
    private bool _updatingSeekBar;
    private double _marqueeDistance;
    private double _wheel;
    /// <summary>
    /// Once set, OnFrame returns without asking for another frame, so the animation loop stops for
    /// good.
    /// </summary>
    private bool _closed;
    private bool _restartIntoUpdate;
    private bool _openingWindows;
    private readonly List<Window> _awayWithPlayer;
    private readonly HashSet<string> _loadingPaths;
    private readonly Dictionary<string, BeatMap> _beatMaps;
    private readonly Queue<string> _beatMapOrder;
    private CancellationTokenSource _beatSearch;
    private StackPanel _classicPanel;
    private Border _classicToolbar;
    private ClassicSkin _framedSkin;
    private bool _framesWindowsAsTheyOpen;
    private readonly Dictionary<string, Bitmap> _classicPreviews;
    private bool _barShowsComputerVolume;
    private RemoteControl _appVolumeHanded;
    private bool _readyToOpenFiles;
    private IReadOnlyList<string> _filesToOpen;
    /// <summary>
    /// Message that walks the user through making Lucent the default player by hand in the Finder.
    /// </summary>
    private const string CouldNotMakeDefault = "Couldn't make Lucent the default. In the Finder, choose a song or video, press ⌘I, pick Lucent under Open with, and click Change All.";
    private HashSet<string> _favoriteTracks;
    private IDisposable _heartFill;
    private IDisposable _heartStroke;
    private bool _tilingSoon;
    private readonly HashSet<Window> _tileFollowed;
    private const string TitleSuffix = " - Lucent";
    private NativeMenuItem[] _iconSongItems;
    private NativeMenuItem _iconSong;
    private NativeMenuItem _iconPlayPause;
    private Scrobbler _scrobbler;
    private RemoteTrack _heartSong;
    private bool _heartLoved;
    private CancellationTokenSource _heartLookup;
    private CancellationTokenSource _lastfmSigningIn;
    private string _lastfmProblem;
    private LiveInput _inputListening;
    private InputFeed _inputFeed;
    private string _listeningToInput;
    private string _inputFailed;
    private MediaControls _mediaControls;
    private DispatcherTimer _mediaPositionTimer;
    private MediaCommand? _lastMediaCommand;
    private bool _lastMediaCommandWasKey;
    private DateTime _lastMediaCommandAt;
    private TimeSpan _shownMediaPosition;
    private const double PlayerWidth = 520.0;
    private const double LargestPlayerScale = 2.5;
    private bool _everyWindowSnaps;
    private double _scaleAtResizeEnd;
    private bool _applyingPlayerSize;
    internal const string NormalSizeGesture = "⌘0";
    private DispatcherTimer _powerCheck;
    private bool _previewing;
    private RadioDirectory _radioDirectory;
    private RadioStation _station;
    private ILiveStream _radioStream;
    private CancellationTokenSource _tuning;
    private IReadOnlyList<RadioStation> _radioList;
    private string _radioProblem;
    private byte[] _radioLogo;
    private StationArt _stationArt;
    private string _songCoverFor;
    private byte[] _songCover;
    private CancellationTokenSource _songCoverLookup;
    private LiveShows _liveShows;
    private LiveShow _liveShow;
    private byte[] _liveShowPicture;
    private DateTime _liveShowCheckedAt;
    private bool _liveShowChecking;
    private string _shownStationArtwork;
    private Track _stationTrack;
    private DispatcherTimer _queueSaveTimer;
    private bool _queueRestored;
    private string _songNotice;
    private DateTime _songNoticeUntil;
    private int _songNotices;
    private RemoteTrack _menuTrack;
    private readonly Dictionary<Window, Pane> _panes;
    private readonly HashSet<Window> _takenOut;
    private Grid _singleFrame;
    private Border _header;
    private Canvas _paneArea;
    private bool _retilingSoon;
    private bool _growSoon;
    private Rect? _singleBeforeFill;
    private bool _sizeFromSingleWindow;
    private const double PanelDragStart = 6.0;
    private readonly List<Border> _grips;
    private PanelDrag _panelDrag;
    private DividerDrag _dividerDrag;
    private Border _swapOutline;
    private List<TileWindow> _laidOutTiles;
    private TileResult _laidOutBase;
    private TileResult _laidOut;
    private UpNext _upNext;
    private bool _upNextChosen;
    private bool _upNextRejected;
    private DateTime _sourcesClosedAt;
    private StreamedSong _streamed;
    private SystemAudio _systemAudio;
    private RemoteControl _remote;
    private CancellationTokenSource _signingIn;
    private SharperCover _sharperCover;
    private string _shownRemoteTrack;
    private byte[] _shownRemoteArtwork;
    private (RemoteApp, Func<RemoteControl, Task>)? _playWhenConnected;
    private IReadOnlyList<RemotePlaylist> _spotifyPlaylists;
    private DateTime _spotifyPlaylistsReadAt;
    private bool _showingVolume;
    private const string EveryApp = "*";
    private string _listeningTo;
    private bool _oneAppFailed;
    private bool _equalizeFailed;
    private bool _inputFeedsVisuals;
    private readonly ListeningWatchdog _listeningWatchdog;
    private int _listeningWatchTicks;
    private TempoKeyFiller _tempoKey;
    private string _marksPath;
    private IReadOnlyList<TrackMark> _marks;
    private bool _checkingForUpdates;
    private bool _videoWindowOpenedItself;
    private DispatcherTimer _closeVideoTimer;

    /// <summary>
    /// Opens the audio tools menu anchored to AudioToolsButton, with this window as owner and the
    /// window's own player and settings.
    /// </summary>
    private void OnAudioTools(object sender, RoutedEventArgs e)
    {
        AudioTools.ShowMenu(AudioToolsButton, this, _player, _settings);
    }

    private void ReopenEditor()
    {
        AudioTools.ReopenEditor(this, _player);
    }

    /// <summary>
    /// Any window can be passed as owner, so the editor can be opened from tool windows as well as
    /// the player. Streamed paths are skipped without a message, because only local files go to the
    /// editor.
    /// </summary>
    public void OpenInEditor(Window owner, string path)
    {
        if (!Track.IsStreamedPath(path))
        {
            AudioTools.OpenEditor(owner, _player, path);
        }
    }

    /// <summary>
    /// Windows added here move and stick together with the other windows the snapper tracks.
    /// </summary>
    public void AddToSnapping(Window window)
    {
        _snapper.Add(window);
    }

    /// <summary>
    /// Works on any list of paths; Track.FilesOnly keeps just the paths that are files.
    /// </summary>
    public void ConvertFiles(Window owner, IReadOnlyList<string> paths)
    {
        var files = Track.FilesOnly(paths);
        // When FilesOnly returns null or an empty list, nothing is converted and no dialog
        // appears.
        if (files != null && files.Count > 0)
        {
            AudioTools.Convert(owner, _settings, files);
        }
    }

    /// <summary>
    /// Unlike ConvertFiles, this leaves it to AudioTools to ask the user which files to convert.
    /// </summary>
    public void ChooseFilesToConvert(Window owner)
    {
        AudioTools.ChooseFilesToConvert(owner, _settings);
    }

    /// <summary>
    /// Builds a new array on each read, always in the order visualizer, queue, library, so callers
    /// can loop over the three tool windows together.
    /// </summary>
    private IEnumerable<Lucent.Mac.Windows.ToolWindow> ToolWindows
    {
        get { return new Lucent.Mac.Windows.ToolWindow[] { _visuals, _queue, _libraryWindow }; }
    }

    /// <summary>
    /// Left and Top read and set the window position through Placement rather than directly, so the
    /// rest of this class works in one coordinate helper.
    /// </summary>
    private double Left { get { return Placement.Left(this); } set { Placement.SetLeft(this, value); } }
    private double Top { get { return Placement.Top(this); } set { Placement.SetTop(this, value); } }
    /// <summary>
    /// ActualWidth and ActualHeight are read-only and also go through Placement.
    /// </summary>
    private double ActualWidth { get { return Placement.ActualWidth(this); } }
    private double ActualHeight { get { return Placement.ActualHeight(this); } }

    /// <summary>
    /// Runs once for each frame the window asks for. Each call asks for exactly one next frame,
    /// which is what keeps the loop going.
    /// </summary>
    private void OnFrame(TimeSpan time)
    {
        // After close, returning here also skips the RequestAnimationFrame call below, so no
        // further frames are asked for.
        if (_closed)
        {
            return;
        }
        // While minimized, the meter and the marquee are not advanced, but the classic player
        // still ticks and the loop keeps running.
        if (WindowState != WindowState.Minimized)
        {
            // While previewing, the meter is left as it is and only the marquee moves.
            if (!_previewing)
            {
                _meter.Tick();
            }
            StepMarquee();
        }
        TickClassicPlayer();
        // Without asking again here, OnFrame would run only one time.
        RequestAnimationFrame(OnFrame);
    }

    /// <summary>
    /// Brings the play/pause button back in line with the player after it reports a change.
    /// </summary>
    private void OnMainPlayerChanged(object sender, EventArgs e)
    {
        UpdatePlayPauseButton();
    }

}
