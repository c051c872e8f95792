/*
 * Edits the tags written into one or more audio files. Open removes empty and duplicate paths,
 * then either reuses the single open window or creates one, and starts LoadAsync. LoadAsync reads
 * the files on a background thread through ReadAll and hands the result to FinishLoad, but only if
 * no newer load has started. FinishLoad fills each box with the value all tracks share or leaves
 * it empty under a "several values" watermark, and records the starting text so HasChanges can
 * compare against it. CreatePreview runs the same BeginLoad and FinishLoad steps synchronously.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Lucent.Library;
using Lucent.Mac.Audio;
using Lucent.Mac.Windows;
using Lucent.Playlist;
using Lucent.Settings;

namespace Lucent.Mac;

/// <summary>
/// <para>
/// The window that shows and edits what's written into an audio file.
/// </para>
/// <para>One window serves one track or any number of them.</para>
/// </summary>
public partial class TrackInfoWindow : Window
{
    /// <summary>Stands in where the tracks being edited disagree about a value.</summary>
    private const string SeveralValues = "(several values)";

    private const int PreviewPixels = 640;

    private const int ThumbnailPixels = 112;

    /// <summary>
    /// The one editor window. While it is set, Open sends every new request to it instead of
    /// creating a second window.
    /// </summary>
    static TrackInfoWindow? _open;

    readonly AudioPlayer _player;
    readonly AppSettings _settings;
    /// <summary>
    /// Maps each tag field to its box. Its keys are the fields that FillFields fills and that
    /// HasChanges checks.
    /// </summary>
    readonly Dictionary<TagField, TextBox> _boxes;

    // TextBox.Text is null for a box nobody has touched, so "changed" is judged on
    // the normalised value in both places and never on the raw text.
    readonly Dictionary<TagField, string> _initial = new();

    /// <summary>
    /// Bound as PictureList's items source in the constructor, so any change to this collection
    /// shows in the list.
    /// </summary>
    readonly ObservableCollection<PictureItem> _pictures = new();

    /// <summary>
    /// Only the tracks that were read successfully. BeginLoad empties it, so HasChanges is false
    /// while a read is under way.
    /// </summary>
    IReadOnlyList<TrackTags> _tracks = Array.Empty<TrackTags>();

    bool _picturesDiffer;
    bool _picturesChanged;
    bool _isLoading;
    bool _isSaving;
    bool _closeConfirmed;
    bool _askingToClose;
    /// <summary>
    /// BeginLoad raises this for every load. If load A gets 1 and load B gets 2 before A's read
    /// ends, LoadAsync drops A's result.
    /// </summary>
    int _loadVersion;

    DateTime _genrePopupClosedAt;
    CancellationTokenSource? _detecting;

    /// <summary>
    /// Builds the window with its own new AudioPlayer and AppSettings rather than shared ones.
    /// </summary>
    public TrackInfoWindow() : this(new AudioPlayer(), new AppSettings()) { }

    /// <summary>
    /// The window as it stands with these paths read, for rendering off screen.
    /// </summary>
    internal static TrackInfoWindow CreatePreview(
        AudioPlayer player,
        AppSettings settings,
        IReadOnlyList<string> paths,
        string tab = "Song")
    {
        // Uses the private constructor directly, so _open is not set and Open never reuses a
        // preview window.
        var window = new TrackInfoWindow(player, settings);

        window.BeginLoad(paths);
        // ReadAll runs here on the calling thread, and no version check is made because nothing
        // else can start a load in between.
        window.FinishLoad(ReadAll(paths), paths);

        (tab == "File" ? window.FileTabButton
            : tab == "Lyrics" ? window.LyricsTabButton
            : window.SongTabButton).IsChecked = true;

        // Any tab name other than File or Lyrics checks the Song button, but the name is still
        // passed to ShowTab as given.
        window.ShowTab(tab);

        return window;
    }

    TrackInfoWindow(AudioPlayer player, AppSettings settings)
    {
        InitializeComponent();

        Chrome.UseLucentFrame(this);

        _player = player;
        _settings = settings;
        // Set on this window's own resources, so lookups of WarningBrush inside the window find
        // this brush.
        Resources["WarningBrush"] = CreateWarningBrush();

        _boxes = new Dictionary<TagField, TextBox>
        {
            [TagField.Title] = TitleBox,
            [TagField.Artist] = ArtistBox,
            [TagField.Album] = AlbumBox,
            [TagField.AlbumArtist] = AlbumArtistBox,
            [TagField.Year] = YearBox,
            [TagField.Track] = TrackBox,
            [TagField.TrackCount] = TrackCountBox,
            [TagField.Disc] = DiscBox,
            [TagField.DiscCount] = DiscCountBox,
            [TagField.Genre] = GenreBox,
            [TagField.Composer] = ComposerBox,
            [TagField.Bpm] = BpmBox,
            [TagField.Key] = KeyBox,
            [TagField.Comment] = CommentBox,
            [TagField.Lyrics] = LyricsBox,
        };

        PictureList.ItemsSource = _pictures;

        // The switch starts from the saved setting. The hint is set once now and again on every
        // toggle.
        KeepDatesSwitch.IsChecked = settings.KeepFileDatesWhenEditing;
        KeepDatesSwitch.IsCheckedChanged += (_, _) => UpdateKeepDatesHint();
        UpdateKeepDatesHint();

        BuildGenreChips();

        // DragEnter and DragOver share one handler, so the frame reacts from the moment a drag
        // enters. Bubble also catches drags that are over the frame's children.
        ArtworkFrame.AddHandler(
            DragDrop.DragEnterEvent, OnArtworkDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        ArtworkFrame.AddHandler(
            DragDrop.DragOverEvent, OnArtworkDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        ArtworkFrame.AddHandler(
            DragDrop.DragLeaveEvent, OnArtworkDragLeave, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        ArtworkFrame.AddHandler(DragDrop.DropEvent, OnArtworkDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Tunnelling, so the window sees keys before the text boxes do.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
    }

    // --- opening ------------------------------------------------------------

    public static event EventHandler<TagsSavedEventArgs>? TagsSaved;

    /// <summary>Opens the editor for these paths, or brings up the window already open.</summary>
    public static void Open(
        Window? owner, AudioPlayer player, AppSettings settings, IEnumerable<string> paths)
    {
        // Drops null or empty paths and removes duplicates ignoring case, keeping the first
        // spelling. For example, "a.mp3", "A.MP3" and "" become the single path "a.mp3".
        var list = paths
            .Where(path => !string.IsNullOrEmpty(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // With nothing left to edit, no window is opened and none is brought forward.
        if (list.Count == 0)
        {
            return;
        }

        if (_open is { } existing)
        {
            // A window with unsaved edits is left as it is; otherwise it loads the
            // new paths.
            if (!existing._isSaving && !existing.HasChanges)
            {
                // The load task is not awaited. The window is restored and activated below whether
                // or not it reloaded.
                existing.LoadAsync(list);
            }

            if (existing.WindowState == WindowState.Minimized)
            {
                existing.WindowState = WindowState.Normal;
            }

            existing.Activate();

            return;
        }

        var window = new TrackInfoWindow(player, settings);
        // Set before Show, so an Open call made while the window is appearing goes to this window.
        _open = window;

        // New windows appear over the one that opened them, but they are not made
        // modal: playback keeps going while you retag a track. Without an owner it is shown on its own.
        if (owner != null) window.Show(owner);
        else window.Show();

        // Starts after Show, so the window is visible in its "Reading…" state while the files are
        // read.
        _ = window.LoadAsync(list);
    }

    /// <summary>
    /// What reading produced: the tracks that were read, the files that failed and
    /// why, and the pictures to show.
    /// </summary>
    internal sealed record LoadResult(
        IReadOnlyList<TrackTags> Tracks,
        IReadOnlyList<(string Path, string Problem)> Failed,
        IReadOnlyList<PictureItem> Pictures,
        bool PicturesDiffer);

    // --- the open tracks ----------------------------------------------------

    bool HasChanges =>
        _tracks.Count > 0
        && (_picturesChanged || _boxes.Keys.Any(IsChanged));

    /// <summary>
    /// An untouched box has null Text. Mapping null to "" makes it compare equal to an empty
    /// starting value.
    /// </summary>
    static string TextOf(TextBox box) => box.Text ?? string.Empty;

    async Task LoadAsync(IReadOnlyList<string> paths)
    {
        // The version is taken before the await and compared after it, so a later load that
        // started in the meantime wins.
        var version = BeginLoad(paths);

        // File reads run on the thread pool, so the window stays responsive. The continuation
        // resumes on the UI context to touch controls.
        var result = await Task.Run(() => ReadAll(paths));

        if (version == _loadVersion)
        {
            FinishLoad(result, paths);
        }
    }

    /// <summary>Puts the window into its reading state and says so.</summary>
    int BeginLoad(IReadOnlyList<string> paths)
    {
        // Pre-increment, so this load's number is the new value and every earlier number becomes
        // stale.
        var version = ++_loadVersion;

        _isLoading = true;
        _tracks = Array.Empty<TrackTags>();

        // Editing and saving stay off until FinishLoad turns them back on, and only when at least
        // one track was read.
        ContentGrid.IsEnabled = false;
        SaveButton.IsEnabled = false;

        // Counts the requested paths. FinishLoad replaces this with the count of tracks actually
        // read.
        SubtitleText.Text = paths.Count == 1
            ? Path.GetFileName(paths[0])
            : $"{paths.Count} tracks";

        HideProblems();
        ShowStatus("Reading…", warning: false);

        return version;
    }

    /// <summary>Puts what the read produced onto the pages; called once it finishes.</summary>
    void FinishLoad(LoadResult result, IReadOnlyList<string> paths)
    {
        _isLoading = false;
        _tracks = result.Tracks;

        // The heading depends on how much was read. With no tracks, it is singular or plural by
        // path count. Otherwise it names the left-out files; for example, 5 paths with 2 failures
        // gives "Lucent can't edit 2 of these files, so they've been left out:".
        if (result.Failed.Count > 0)
        {
            ShowProblems(
                result.Tracks.Count == 0
                    ? paths.Count == 1
                        ? "Lucent can't edit this file:"
                        : "Lucent can't edit these files:"
                    : result.Failed.Count == 1
                        ? "Lucent can't edit one of these files, so it's been left out:"
                        : $"Lucent can't edit {result.Failed.Count} of these files, so they've been left out:",
                result.Failed);
        }

        // Nothing was readable. The pages are emptied, and ContentGrid and SaveButton stay
        // disabled from BeginLoad.
        if (_tracks.Count == 0)
        {
            foreach (var box in _boxes.Values)
            {
                box.Text = string.Empty;
                box.Watermark = null;
            }

            FillPictures(Array.Empty<PictureItem>(), differ: false);

            DetailsGrid.Children.Clear();
            DetailsGrid.RowDefinitions.Clear();

            ShowStatus(string.Empty, warning: false);

            return;
        }

        SubtitleText.Text = _tracks.Count == 1
            ? Path.GetFileName(_tracks[0].Path)
            : $"{_tracks.Count} tracks";

        Title = _tracks.Count == 1
            ? Path.GetFileNameWithoutExtension(_tracks[0].Path) + " - Edit info - Lucent"
            : "Edit info - Lucent";

        FillFields();
        FillPictures(result.Pictures, result.PicturesDiffer);
        FillDetails();

        ContentGrid.IsEnabled = true;
        SaveButton.IsEnabled = true;

        // Detection is offered only when a single track is open.
        DetectButton.IsEnabled = _tracks.Count == 1;

        ShowStatus(
            _tracks.Count > 1 ? "Anything you type here is saved into every one of these tracks." : string.Empty,
            warning: false);

        (_tracks.Count == 1 ? TitleBox : ArtistBox).Focus();
    }

    /// <summary>Reads the tracks off the page thread, noting each file that can't be edited.</summary>
    static LoadResult ReadAll(IReadOnlyList<string> paths)
    {
        var tracks = new List<TrackTags>();
        var failed = new List<(string Path, string Problem)>();

        foreach (var path in paths)
        {
            // Unsupported file types are listed as failures without attempting a read.
            if (!TagWriter.CanWrite(path))
            {
                failed.Add((path, "Lucent can't write info into this kind of file."));

                continue;
            }

            // Each file's errors are caught on their own, so one bad file does not stop the rest.
            // TagWriter.Explain turns the error into the message shown.
            try
            {
                tracks.Add(TrackTags.Read(path));
            }
            catch (Exception error)
            {
                failed.Add((path, TagWriter.Explain(error)));
            }
        }

        // True when any track's picture list differs from the first track's by
        // TagPicture.SameList. A single track can never differ.
        var differ = tracks.Count > 1
            && tracks.Skip(1).Any(track => !TagPicture.SameList(track.Pictures, tracks[0].Pictures));

        // Pictures are shown only when every track has the same list. When they differ, the list
        // starts empty.
        var pictures = tracks.Count == 0 || differ
            ? new List<PictureItem>()
            : tracks[0].Pictures.Select(PictureItem.Create).ToList();

        return new LoadResult(tracks, failed, pictures, differ);
    }

    // --- filling ------------------------------------------------------------

    void FillFields()
    {
        _initial.Clear();

        foreach (var (field, box) in _boxes)
        {
            // Compared with an ordinal comparer, so "Rock" and "rock" count as several values.
            // Indexing values[0] relies on FillFields running only when at least one track was
            // read.
            var values = _tracks
                .Select(track => track.Values[field])
                .Distinct(StringComparer.Ordinal)
                .ToList();

            var several = values.Count > 1;

            box.Text = several ? string.Empty : values[0];
            box.Watermark = several ? SeveralValues : null;

            // An earlier load may have disabled it.
            box.IsEnabled = true;
            box.Classes.Remove("warning");

            // Records the text after filling. A field with several values therefore starts as "",
            // and it counts as changed only once something is typed.
            _initial[field] = TextOf(box);
        }

        // With several tracks, Title is disabled. IsChanged treats disabled boxes as unchanged, so
        // titles are never saved across tracks.
        if (_tracks.Count > 1)
        {
            TitleBox.Text = string.Empty;
            TitleBox.Watermark = "Each track keeps its own title";
            TitleBox.IsEnabled = false;

            _initial[TagField.Title] = string.Empty;
        }
    }

    /// <summary>Whether one field's box now says something other than what was there when it was filled.</summary>
    bool IsChanged(TagField field)
    {
        var box = _boxes[field];

        // Both sides go through TagFields.Normalize, so edits that normalise to the same value do
        // not count as changes.
        return box.IsEnabled
            && TagFields.Normalize(field, TextOf(box))
             != TagFields.Normalize(field, _initial.GetValueOrDefault(field, string.Empty));
    }

    void FillDetails()
    {
        // Clearing rows as well as children makes AddDetail number rows from zero again.
        DetailsGrid.Children.Clear();
        DetailsGrid.RowDefinitions.Clear();

        var details = _tracks.Select(track => track.Details).ToList();

        // The same answer if every track has it, "several values" when they
        // disagree. Length and size are added up instead.
        string Same(Func<FileDetails, string> describe)
        {
            // With one track this returns its own answer. With any disagreement it returns the
            // "several values" text.
            var answers = details.Select(describe).Distinct().ToList();

            return answers.Count == 1 ? answers[0] : SeveralValues;
        }

        var one = details.Count == 1;

        AddDetail("Format", Same(detail => detail.Format));

        AddDetail(
            "Codec",
            Same(detail => string.IsNullOrEmpty(detail.Codec) ? "—" : detail.Codec));

        AddDetail("Tags", Same(detail => detail.TagFormat));

        AddDetail("Bit rate", Same(BitrateText));

        // 44100 is shown as "44.1 kHz" and 48000 as "48 kHz". A rate of zero is shown as a dash.
        AddDetail(
            "Sample rate",
            Same(detail => detail.SampleRate > 0 ? $"{detail.SampleRate / 1000.0:0.###} kHz" : "—"));

        AddDetail(
            "Bit depth",
            Same(detail => detail.BitsPerSample > 0 ? $"{detail.BitsPerSample}-bit" : "—"));

        AddDetail(
            "Channels",
            Same(detail => detail.Channels switch
            {
                0 => "—",
                1 => "Mono",
                2 => "Stereo",
                var channels => $"{channels} channels",
            }));

        // Durations are summed as ticks. A single track's length is shown without "in total".
        var length = TimeSpan.FromTicks(details.Sum(detail => detail.Duration.Ticks));
        AddDetail("Length", one ? TimeFormat.Format(length) : TimeFormat.Format(length) + " in total");

        var size = details.Sum(detail => detail.SizeBytes);
        AddDetail("File size", one ? SizeText(size) : SizeText(size) + " in total");

        // Uses the culture's short "g" format, so tracks modified within the same minute show one
        // shared value.
        AddDetail("Modified", Same(detail => detail.Modified.ToString("g", CultureInfo.CurrentCulture)));

        // Folders are compared ignoring case, and a path with no directory counts as "".
        var folders = _tracks
            .Select(track => Path.GetDirectoryName(track.Path) ?? string.Empty)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        AddDetail(one ? "Location" : "Folder",
            one ? _tracks[0].Path : folders.Count == 1 ? folders[0] : "(several folders)");
    }

    void AddDetail(string label, string value)
    {
        // The new row's index is the current row count, so each call appends one row below the
        // last.
        var row = DetailsGrid.RowDefinitions.Count;
        DetailsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        var caption = new TextBlock
        {
            Text = label,
            FontSize = 12,
            Margin = new Avalonia.Thickness(0, 0, 12, 10),
        };

        // A resource reference, not a fixed brush, so the caption follows theme changes.
        caption.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        Grid.SetRow(caption, row);

        var text = new SelectableTextBlock
        {
            Text = value,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 0, 0, 10),
        };

        // Selectable, so a path or an error can be copied.
        text.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        text.SetResourceReference(SelectableTextBlock.SelectionBrushProperty, "AccentBrush");
        Grid.SetRow(text, row);
        // The value goes in column 1 and the caption stays in the default column 0.
        Grid.SetColumn(text, 1);

        DetailsGrid.Children.Add(caption);
        DetailsGrid.Children.Add(text);
    }
}
