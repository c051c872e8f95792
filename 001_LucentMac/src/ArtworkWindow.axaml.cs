/*
 * Shows the cover art of the playing local track or remote stream in one shared window that the
 * static members open, close and feed. Toggle creates the window and stores it in _instance,
 * ShowTrack and ShowRemote forward to it only while it exists, and OnClosed clears it and raises
 * OpenChanged. Local tracks go Display → ShowTrackText → LoadCover → ShowCover, and remote tracks
 * go DisplayRemote → ShowCover with the bytes they were given. _loading lets a newer request stop
 * an older load from showing its result. The window's normal-state bounds are tracked while it is
 * open and written to AppSettings when it closes.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Metadata;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Lucent.Library;
using Lucent.Mac.Audio;
using Lucent.Mac.Library;
using Lucent.Mac.Windows;
using Lucent.Playlist;
using Lucent.Radio;
using Lucent.Settings;
using Lucent.Streaming;
using System.ComponentModel;
using System.Linq;

namespace Lucent.Mac
{
public partial class ArtworkWindow : Window
{
    /// <summary>
    /// Size limit passed to every CoverArt load and decode used for display.
    /// </summary>
    const int MaxDisplayPixels = 2048;
    /// <summary>
    /// Height of the title-bar strip that IsOnScreen tests, in unscaled units.
    /// </summary>
    const double TitleBarHeight = 36;
    
    /// <summary>
    /// The window opened by Toggle. CreatePreview never sets it, so previews do not follow
    /// ShowTrack or ShowRemote.
    /// </summary>
    private static ArtworkWindow? _instance;

    private readonly AudioPlayer _player;
    private readonly AppSettings _settings;
    private Track? _track;
    private RemoteTrack? _remote;
    private CoverImage? _cover;
    /// <summary>
    /// Source for the latest cover load. Cancelling it makes an older LoadCover discard its result;
    /// DisplayRemote and OnClosed cancel it as well.
    /// </summary>
    private CancellationTokenSource? _loading;
    /// <summary>
    /// Last position and client size seen in the Normal state. Only these are saved on close, so
    /// maximized or full-screen bounds are not stored.
    /// </summary>
    private PixelPoint _normalPosition;
    private Size _normalSize;

    /// <summary>
    /// Builds its own fresh player and settings instead of shared ones.
    /// </summary>
    public ArtworkWindow() : this(new AudioPlayer(), new AppSettings()) { }

    private ArtworkWindow(AudioPlayer player, AppSettings settings)
    {
        InitializeComponent();
        Chrome.UseLucentFrame(this);
        _player = player;
        _settings = settings;
        LucentFullScreen.AddTo(ArtMenu, this);
        
        // The saved size is used but never goes below MinWidth or MinHeight.
        Width = Math.Max(MinWidth, settings.ArtworkWindowWidth);
        Height = Math.Max(MinHeight, settings.ArtworkWindowHeight);

        // The saved position is used only when both coordinates exist and enough of the title bar
        // would land on some screen; otherwise the window centers on its owner.
        if (settings.ArtworkWindowLeft is double left && settings.ArtworkWindowTop is double top &&
            IsOnScreen(left, top, Width))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = new PixelPoint((int)Math.Round(left), (int)Math.Round(top));
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        // Seeds the remembered size so it holds a value before any Resized event.
        _normalSize = new Size(Width, Height);
        Topmost = settings.ArtworkWindowOnTop;
        OnTopToggle.IsChecked = Topmost;

        // Tunnel routing lets the window see keys before the focused child does.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        
        // Two PositionChanged handlers are attached; both run on every move.
        PositionChanged += (_, _) => RememberNormalBounds();
        Resized += (_, _) => RememberNormalBounds();
        
        // The art margins are recomputed when the window opens, when the art area resizes and when
        // the window moves.
        Opened += (_, _) => CenterOnVisiblePart();
        ArtArea.SizeChanged += (_, _) => CenterOnVisiblePart();
        PositionChanged += (_, _) => CenterOnVisiblePart();
    }

    public static event EventHandler? OpenChanged;
    
    public static bool IsOpen => _instance is not null;
    public static Window? Current => _instance;

    /// <summary>
    /// Returns false after closing the open window, or true after opening a new one. force makes
    /// the first Display load a cover even if the track is the same as before.
    /// </summary>
    public static bool Toggle(Window owner, AudioPlayer player, AppSettings settings, Track? track)
    {
        if (_instance is not null)
        {
            _instance.Close();
            return false;
        }

        // Docking happens only when the owner is a MainWindow.
        var window = new ArtworkWindow(player, settings);
        (owner as MainWindow)?.DockNewWindow(window);
        _instance = window;
        window.Show(owner);
        window.Display(track, force: true);
        OpenChanged?.Invoke(null, EventArgs.Empty);
        return true;
    }

    /*
    The track changed: follow if open.
    */
    public static void ShowTrack(Track? track) => _instance?.Display(track, force: false);

    /// <summary>
    /// The cover is loaded synchronously and shown without a fade.
    /// </summary>
    internal static ArtworkWindow CreatePreview(AudioPlayer player, AppSettings settings, Track? track)
    {
        var window = new ArtworkWindow(player, settings);
        window.ShowTrackText(track);
        window.ShowCover(track is null ? null : CoverArt.LoadForTrack(track.Path, MaxDisplayPixels), animate: false);
        return window;
    }

    internal static ArtworkWindow CreatePreview(AudioPlayer player, AppSettings settings, RemoteTrack? track,
        byte[]? cover)
    {
        var window = new ArtworkWindow(player, settings);
        // Passing null artwork first shows the placeholder; the next line replaces it with the
        // decoded cover.
        window.DisplayRemote(track, null);
        window.ShowCover(CoverArt.Decode(cover, MaxDisplayPixels), animate: false);
        return window;
    }
    
    public static void ShowRemote(RemoteTrack? track, byte[]? artwork) => _instance?.DisplayRemote(track, artwork);
    
    /// <summary>
    /// Clears _track, so Edit info is disabled and the placeholder uses the remote wording. The
    /// pending local load is cancelled so it cannot overwrite this cover.
    /// </summary>
    private void DisplayRemote(RemoteTrack? track, byte[]? artwork)
    {
        _loading?.Cancel();
        _track = null;
        _remote = track;
        // For example, title "Song" and artist "Band" give "Song  ·  Band", and an empty artist
        // gives just "Song".
        TrackText.Text = track is null ? string.Empty :
            string.IsNullOrEmpty(track.Artist) ? track.Title : $"{track.Title}  ·  {track.Artist}";
        Title = track is null ? "Artwork - Lucent" : $"{track.Title} - Artwork - Lucent";
        ShowCover(artwork is null ? null : CoverArt.Decode(artwork, MaxDisplayPixels));
    }
    
    private void Display(Track? track, bool force)
    {
        // Skips only an unforced call for the same track while no remote track is shown. After a
        // remote track, the same local track reloads its cover.
        if (!force && _remote is null && track == _track)
        {
            return;
        }

        _remote = null;
        ShowTrackText(track);
        LoadCover();
    }
    
    private void ShowTrackText(Track? track)
    {
        _track = track;
        TrackText.Text = track is null ? string.Empty
            : string.IsNullOrEmpty(track.Artist) ? track.Title : $"{track.Title}  ·  {track.Artist}";
        Title = track is null ? "Artwork - Lucent" : $"{track.Title} - Artwork - Lucent";
    }

    /// <summary>
    /// async void: each call replaces _loading with a new source, and the previous call's source is
    /// cancelled.
    /// </summary>
    private async void LoadCover()
    {
        _loading?.Cancel();
        var cancel = new CancellationTokenSource();
        _loading = cancel;
        // With no track the cover stays null, so ShowCover shows the placeholder.
        CoverImage? cover = null;
        var track = _track;
        if (track is not null)
        {
            try
            {
                cover = await CoverArt.LoadForTrackAsync(track.Path, MaxDisplayPixels, cancel.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }

        // A newer call may cancel this one after the load finished without throwing; this check
        // drops that stale cover.
        if (cancel.IsCancellationRequested)
        {
            return;
        }

        ShowCover(cover);
    }

    private void ShowCover(CoverImage? cover, bool animate = true)
    {
        // The cover counts as changed when either cover is null or the bytes differ. Switching to
        // a track with byte-identical art therefore skips the fade.
        var changed = cover is null || _cover is null || !cover.Data.AsSpan().SequenceEqual(_cover.Data);
        _cover = cover;
        if (cover is null)
        {
            ArtImage.Source = null;
            ToolTip.SetTip(ArtImage, null);
            ArtImage.IsVisible = false;
            Placeholder.IsVisible = true;
            // The title and hint depend on whether nothing, a local track or a remote track is
            // shown.
            PlaceholderTitle.Text = _track is null && _remote is null ? "Nothing playing" : "No artwork";
            PlaceholderText.Text = _remote is not null
                ? "No cover came with this song, from the app or station playing it."
                : _track is null
                    ? "Artwork appears here when music plays."
                    : "Add a cover with Edit info (right-click here), or put a cover.jpg in the sound's folder.";
            return;
        }

        ArtImage.Source = cover.Image;
        // The tooltip names the cover's size and format, then where it came from: the remote
        // source, the music file itself when FilePath is null, or a named file in the folder.
        ToolTip.SetTip(ArtImage, $"{cover.SizeText} · {ImageFormats.Name(cover.MimeType)}" +
            (_remote is not null ? " · from the app or station playing it"
                : cover.FilePath is null ? " · stored in the music file"
                : $" · {Path.GetFileName(cover.FilePath)} in the sound's folder"));
        ArtImage.IsVisible = true;
        Placeholder.IsVisible = false;
        if (changed && animate)
        {
            FadeIn(ArtImage, TimeSpan.FromMilliseconds(220));
        }
    }

    /// <summary>
    /// Animates opacity from 0 to 1. FillMode.Forward keeps the final opacity of 1 after the run
    /// ends. ShowCover does not await the returned task.
    /// </summary>
    internal static Task FadeIn(Animatable target, TimeSpan duration)
    {
        var animation = new Animation
        {
            Duration = duration,
            FillMode = FillMode.Forward
        };
        animation.Children.Add(new KeyFrame { Cue = new Cue(0), Setters = { new Setter(OpacityProperty, 0.0) } });
        animation.Children.Add(new KeyFrame { Cue = new Cue(1), Setters = { new Setter(OpacityProperty, 1.0) } });
        return animation.RunAsync(target);
    }

    /// <summary>
    /// Menu state is rebuilt on each opening. Station items tagged with StationItemMark are removed
    /// first, so repeated openings do not stack duplicates. New ones are inserted just after Save.
    /// </summary>
    private void OnArtContextMenuOpening(object? sender, CancelEventArgs e)
    {
        CopyMenuItem.IsEnabled = _cover is not null;
        SaveMenuItem.IsEnabled = _cover is not null;
        EditMenuItem.IsEnabled = _track is not null;
        OnTopMenuItem.IsChecked = Topmost;
        foreach (var item in ArtMenu.Items.OfType<Control>().Where(item => item.Tag == MainWindow.StationItemMark)
                     .ToList())
        {
            ArtMenu.Items.Remove(item);
        }

        if (PlayingStation is not null && Owner is MainWindow owner)
        {
            owner.AddStationItems(ArtMenu, ArtMenu.Items.IndexOf(SaveMenuItem) + 1);
        }
    }

    /// <summary>
    /// Non-null only when the remote track's Id matches the owner MainWindow's current station Id.
    /// </summary>
    private RadioStation? PlayingStation =>
        _remote is { } remote && Owner is MainWindow owner && owner.CurrentStation is { } station &&
        station.Id == remote.Id
            ? station
            : null;
    
    /// <summary>
    /// The returned tasks are discarded; both methods catch their own failures and report them.
    /// </summary>
    private void OnCopyImage(object? sender, RoutedEventArgs e) => CopyImageAsync();
    private void OnSaveImage(object? sender, RoutedEventArgs e) => SaveImageAsync();
    private void OnEditInfo(object? sender, RoutedEventArgs e) => EditInfo();

    /// <summary>
    /// Flips the stored setting rather than Topmost, then saves immediately.
    /// </summary>
    private void OnToggleOnTop(object? sender, RoutedEventArgs e)
    {
        Topmost = !_settings.ArtworkWindowOnTop;
        _settings.ArtworkWindowOnTop = Topmost;
        OnTopToggle.IsChecked = Topmost;
        _settings.Save();
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // True only for Meta alone; Meta with Shift, for example, does not count.
        var commandKey = e.KeyModifiers == KeyModifiers.Meta;
        switch (e.Key)
        {
            
            // Plain C and Escape close the window. Keys not listed return before Handled is set,
            // so they keep routing.
            case Key.C when e.KeyModifiers == KeyModifiers.None:
            case Key.Escape:
                Close();
                break;
            case Key.C when commandKey:
                CopyImageAsync();
                break;
            case Key.S when commandKey:
                SaveImageAsync();
                break;
            case Key.I when commandKey:
                EditInfo();
                break;
            default:
                return;
        }
        e.Handled = true;
    }
    
    private async Task CopyImageAsync()
    {
        if (_cover is not null)
        {
            try
            {
                // A local copy keeps the cover fixed even if _cover changes during the await.
                var cover = _cover;
                // Decodes the stored bytes on the thread pool with a limit of 0 instead of
                // MaxDisplayPixels. It falls back to the displayed bitmap when decoding yields
                // null.
                var fullSize = await Task.Run(() =>
                    CoverArt.Decode(cover.Data, 0)?.Image ?? cover.Image);
                var clipboard = GetTopLevel(this)?.Clipboard;
                if (clipboard != null)
                {
                    await clipboard.SetBitmapAsync(fullSize);
                }
            }
            catch (Exception ex)
            {
                await ShowProblemAsync("Couldn't copy the picture. Another app may be using the clipboard; try again in a moment.", ex);
            }
        }
    }
    
    /*
    Original bytes with the matching file extension.
    */
    private async Task SaveImageAsync()
    {
        if (_cover is null)
        {
            return;
        }
        
        var cover = _cover;
        // The suggested name comes from the local title, then the remote title, then "cover".
        var extension = ImageFormats.ExtensionFor(cover.MimeType);
        IStorageFile? file;
        try
        {
            file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save the artwork",
                SuggestedFileName = SafeFileName((_track?.Title ?? _remote?.Title) ?? "cover") + extension,
                DefaultExtension = extension,
                ShowOverwritePrompt = true,
                FileTypeChoices =
                [
                    new FilePickerFileType(ImageFormats.Name(cover.MimeType) + " image") { Patterns = ["*" + extension] },
                    FilePickerFileTypes.All
                ]
            });
        }
        catch (Exception ex)
        {
            // Picker failures and write failures get separate messages; a null file means the user
            // cancelled.
            await ShowProblemAsync("Couldn't open the save panel.", ex);
            return;
        }

        if (file is null)
        {
            return;
        }

        try
        {
            await using var stream = await file.OpenWriteAsync();
            // Truncates, so replacing a longer file leaves none of its old bytes at the end.
            stream.SetLength(0);
            await stream.WriteAsync(cover.Data);
        }
        catch (Exception ex)
        {
            await ShowProblemAsync("Couldn't save the picture there. Try another folder.", ex);
        }
    }

    private void EditInfo()
    {
        if (_track is not null)
        {
            // Opens for this one track, parented to the owner when there is one.
            TrackInfoWindow.Open((Owner as Window) ?? this, _player, _settings, [_track.Path]);
        }
    }

    /// <summary>
    /// Replaces invalid file-name characters, plus ':' and '/', with '_' and trims. For example,
    /// "AC/DC: Live" becomes "AC_DC_ Live", and blank or all-space input gives "cover".
    /// </summary>
    internal static string SafeFileName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "cover";
        }

        var invalid = Path.GetInvalidFileNameChars().Append(':').Append('/').ToHashSet();
        var cleaned = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return cleaned.Length == 0 ? "cover" : cleaned;
    }

    private Task ShowProblemAsync(string message, Exception ex) =>
        MessageWindow.ShowAsync(this, message + "\n\nDetails: " + ex.Message, "Lucent", MessageButtons.Ok, MessageResult.None);
    
    /// <summary>
    /// Left button only. A double click toggles maximized unless SingleWindow.Holds(this); a single
    /// press outside the Normal state does nothing.
    /// </summary>
    private void OnArtPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        if (e.ClickCount == 2)
        {
            if (!SingleWindow.Holds(this))
            {
                WindowState = WindowState == WindowState.Maximized
                    ? WindowState.Normal
                    : WindowState.Maximized;
            }

            e.Handled = true;
            return;
        }

        if (WindowState != WindowState.Normal)
        {
            return;
        }

        // When DragPanel does not take the press, the window frame is moved instead.
        if (sender is not Visual source || !SingleWindow.DragPanel(source, e))
        {
            SingleWindow.FrameOf(this).BeginMoveDrag(e);
        }

        e.Handled = true;
    }
    
    private void OnCloseWindow(object? sender, RoutedEventArgs e) => Close();
    
    /// <summary>
    /// Insets the image and placeholder so they center on the part of the art area inside the work
    /// area. Example: an art area from x -100 to 300 against a work area starting at 0 gets a left
    /// margin of 100. The inset applies only when at least MinWidth/2 is visible in both
    /// directions; otherwise the margin is zero.
    /// </summary>
    private void CenterOnVisiblePart()
    {
        var margin = new Thickness(0);
        if (IsVisible && WindowState == WindowState.Normal)
        {
            var bounds = ArtArea.Bounds;
            if (bounds.Width > 0 && bounds.Height > 0 &&
                ArtArea.TranslatePoint(new Point(0, 0), this) is { } origin)
            {
                var artRect = new Rect(this.Left() + origin.X, this.Top() + origin.Y, bounds.Width, bounds.Height);
                var visible = artRect.Intersect(Placement.WorkArea(this));
                if (visible.Width >= MinWidth / 2 && visible.Height >= MinWidth / 2)
                {
                    margin = new Thickness(
                        visible.Left - artRect.Left, visible.Top - artRect.Top,
                        artRect.Right - visible.Right, artRect.Bottom - visible.Bottom);
                }
            }
        }

        ArtImage.Margin = margin;
        Placeholder.Margin = margin;
    }

    /// <summary>
    /// Updates only in the Normal state while visible, so maximizing does not overwrite the saved
    /// bounds.
    /// </summary>
    private void RememberNormalBounds()
    {
        if (WindowState == WindowState.Normal && IsVisible)
        {
            _normalPosition = Position;
            _normalSize = ClientSize;
        }
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // Another handler may have cancelled the close; settings are saved only for a real close.
        if (e.Cancel)
        {
            return;
        }

        RememberNormalBounds();
        // Bounds are written only when a positive size was recorded.
        if (_normalSize.Width > 0 && _normalSize.Height > 0)
        {
            _settings.ArtworkWindowLeft = _normalPosition.X;
            _settings.ArtworkWindowTop = _normalPosition.Y;
            _settings.ArtworkWindowWidth = _normalSize.Width;
            _settings.ArtworkWindowHeight = _normalSize.Height;
            _settings.Save();
        }
    }
    
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        RememberNormalBounds();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Cancels any pending load so it does not touch a closed window.
        _loading?.Cancel();
        // Only the registered window clears the instance, so closing a preview leaves the open
        // window in place.
        if (_instance == this)
        {
            _instance = null;
            OpenChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    private bool IsOnScreen(double left, double top, double width)
    {
        foreach (var screen in Screens.All)
        {
            var scale = screen.Scaling;
            // The strip starts at the saved point and is scaled to device pixels. At scale 2 and
            // width 400, it is 800×72 pixels and needs 160×40 of it on one screen.
            var titleBar = new PixelRect((int)left, (int)top, (int)(width * scale), (int)(TitleBarHeight * scale));
            var visible = screen.Bounds.Intersect(titleBar);
            if (visible.Width >= 80 * scale && visible.Height >= 20 * scale)
            {
                return true;
            }
        }

        return false;
    }
}
}
