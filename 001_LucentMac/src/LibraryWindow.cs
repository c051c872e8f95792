/*
 * Shows a music library as a list of rows. The rows come from the local library or from saved
 * playlist items. They are narrowed by the favorites filter and the search words, then sorted.
 * When grouping is on, each song sits under a heading, and under a subheading if it has one.
 * Attach has to run before anything reads the library or settings. After that, library, tag, scan
 * and stats events lead to a full rebuild, a refresh that keeps the selection, or a status update.
 * The status line and the empty-list hint are worked out from the same counts the last build left
 * behind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lucent.Library;
using Lucent.Mac.Library;
using Lucent.Mac.Windows;
using Lucent.Streaming;
using Lucent.Settings;

namespace Lucent.Mac
{
    public partial class LibraryWindow : ToolWindow
    {
        /// <summary>
        /// Assigned only in Attach. BuildView, LibraryOrder and UpdateLibraryStatus all read it, so
        /// Attach must come first.
        /// </summary>
        MusicLibrary _library;
        AppSettings _settings;
        /// <summary>
        /// Folder keys are compared ignoring case. Attach replaces this set with one seeded from
        /// the settings.
        /// </summary>
        HashSet<string> _collapsedFolders;
        /// <summary>
        /// An empty array means no search is on, which is what IsSearching tests.
        /// </summary>
        string[] _searchWords;
        readonly AvaloniaList<object> _rows;
        /// <summary>
        /// The filtered and sorted songs from the last BuildView, kept flat even when a collapsed
        /// heading hides some of them. The status counts read its Count.
        /// </summary>
        List<LibraryItem> _viewItems;
        /// <summary>
        /// Headings from the last build, each top-level heading followed by its own subheadings.
        /// BuildView unhooks OnHeadingChanged from these before replacing the list.
        /// </summary>
        List<FolderHeading> _groups;
        /// <summary>
        /// False until the first BuildView. Until then RefreshView does nothing and the status line
        /// counts the view as empty.
        /// </summary>
        bool _hasView;
        readonly DispatcherTimer _searchTimer;
        List<LibraryItem> _playlistItems;
        List<LibraryItem> _savedPlaylistItems;
        int _playlistLoad;
        readonly PlayingRowScroll _libraryScroll;
        readonly PlayingRowScroll _remoteScroll;
        string? _playingPath;
        readonly Dictionary<RemoteApp, IReadOnlyList<RemotePlaylist>> _remotePlaylists;
        readonly Dictionary<RemoteApp, string> _remoteNotes;
        List<LibraryItem> _remoteItems;
        DateTime _remoteReadAt;
        int _remoteLoad;
        LibraryItem? _openRemote;
        RemoteList? _openRemoteList;
        List<RemoteListEntry> _openRemoteEntries;
        CancellationTokenSource? _openRemoteStop;
        DateTime _openedRemoteAt;
        bool _remoteMarked;
        string? _remotePlayingTitle;
        /// <summary>
        /// Two clicks on a remote entry count as one open only when they fall within 700 ms of each
        /// other.
        /// </summary>
        static readonly TimeSpan OpenClickGap = TimeSpan.FromMilliseconds(700);
        int _remoteSongNotice;
        /// <summary>
        /// Folder or heading keys the user has highlighted, compared ignoring case. Outside
        /// playlist mode, their count takes over the status line whenever it is above zero.
        /// </summary>
        readonly HashSet<string> _highlightedFolders;
        string? _folderAnchor;
        LibraryItem? _selectionAnchor;
        LibraryItem? _focusedRow;
        const double TitleRoom = 330d;
        const double HeadingDragDistance = 4d;
        Border? _pressedHeading;
        Point _headingPressPoint;
        bool _draggingHeading;
        ColumnGrips? _columnGrips;
        const string MoveOrResize = "Drag to move it, or drag the line beside it to resize it.";
        List<PlaylistColumn> _playlistShown;
        ColumnGrips? _playlistColumnGrips;
        readonly List<Control> _songMenuItems;

        /// <summary>
        /// Registers KeyDown for every LibraryWindow with tunnel routing, so the window's key
        /// handler runs before the focused child control sees the key.
        /// </summary>
        static LibraryWindow()
        {
            KeyDownEvent.AddClassHandler<LibraryWindow>(
                (window, e) => window.OnWindowKeyDown(window, e),
                RoutingStrategies.Tunnel);
        }

        public LibraryWindow()
        {
            // A placeholder set so the field is never null; Attach swaps in the saved collapsed
            // folders.
            _collapsedFolders =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _searchWords = Array.Empty<string>();

            // The rows the list box shows. The same object for the window's
            // whole life: a rebuild only changes which rows are in it, and
            // never hands the list box a new object in its place.

            _rows = new AvaloniaList<object>();
            _viewItems = new List<LibraryItem>();
            _groups = new List<FolderHeading>();

            // The search is applied 150 ms after the timer starts, through the Tick handler hooked
            // up below, not on every keystroke.
            _searchTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(150)
            };

            _playlistItems = new List<LibraryItem>();
            _savedPlaylistItems = new List<LibraryItem>();
            _remotePlaylists =
                new Dictionary<RemoteApp, IReadOnlyList<RemotePlaylist>>();
            _remoteNotes = new Dictionary<RemoteApp, string>();
            _remoteItems = new List<LibraryItem>();

            // Nothing read yet, so the first read happens on its own.

            _remoteReadAt = DateTime.MinValue;
            _openRemoteEntries = new List<RemoteListEntry>();
            _songMenuItems = new List<Control>();
            _highlightedFolders =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _playlistShown = new List<PlaylistColumn>();

            // The named controls used below (LibraryView, SearchBox, LibraryMenu,
            // RemotePlaylistView) are only available after this call, so it has to come first.
            InitializeComponent();
            Chrome.UseLucentFrame(this);

            PlacementName = "Library";
            LucentFullScreen.AddTo(LibraryMenu, this);

            _searchTimer.Tick += (_, _) => ApplySearch();
            // Assigned once; later rebuilds change what _rows contains, never the ItemsSource.
            LibraryView.ItemsSource = _rows;
            LibraryView.ContainerPrepared += OnRowPrepared;

            // Tunnel routing lets the window see keys in the search box and the list before those
            // controls handle them.
            SearchBox.AddHandler(KeyDownEvent, OnSearchKeyDown,
                RoutingStrategies.Tunnel);
            LibraryView.AddHandler(PointerPressedEvent,
                OnFolderHeadingMouseDown, RoutingStrategies.Tunnel);
            LibraryView.AddHandler(KeyDownEvent,
                OnLibraryNavigationKey, RoutingStrategies.Tunnel);
            LibraryView.AddHandler(ContextRequestedEvent,
                OnLibraryMenuOpening, RoutingStrategies.Tunnel);
            // The final true means Tapped still arrives after a list item has already marked it
            // handled.
            LibraryView.AddHandler(TappedEvent,
                OnLibraryTapped, RoutingStrategies.Bubble, true);
            RemotePlaylistView.AddHandler(ContextRequestedEvent,
                OnRemoteSongMenuOpening, RoutingStrategies.Tunnel);

            // These need the list controls, so they are built after InitializeComponent.
            _libraryScroll = new PlayingRowScroll(LibraryView);
            _remoteScroll = new PlayingRowScroll(RemotePlaylistView);
        }

        #region Selecting folders

        bool IsSearching => _searchWords.Length != 0;

        public IEnumerable<string> CollapsedFolders => _collapsedFolders;

        /// <summary>
        /// Stores the library and settings, loads the collapsed folders from the settings, then
        /// subscribes to library and stats events. It also sets up the sort label, the columns, the
        /// buttons and the status line, and loads the playlists.
        /// </summary>
        public void Attach(MusicLibrary library, AppSettings settings)
        {
            _library = library;
            _settings = settings;
            _collapsedFolders = new HashSet<string>(
                settings.CollapsedLibraryFolders, StringComparer.OrdinalIgnoreCase);

            library.ItemsChanged += (_, _) => RebuildLibraryView();
            // While a search is on, the refilter and status update are posted at Background
            // priority. Otherwise the list is refreshed directly, and only when the current sort
            // depends on tags.
            library.TagsLoaded += (_, _) =>
            {
                // Tags filling in while a search is on refilter the list, so
                // the search always matches the listed tags and never a
                // placeholder's file name.
                if (IsSearching)
                    Avalonia.Threading.Dispatcher.UIThread.Post(
                        () => { RefreshView(); UpdateLibraryStatus(); },
                        Avalonia.Threading.DispatcherPriority.Background);
                else if (LibraryItemComparer.NeedsTags(_settings))
                    RefreshView();
            };
            library.ScanningChanged += (_, _) => UpdateLibraryStatus();
            // Posting to the UI thread means StatsChanged always runs there, whichever thread
            // raised Changed.
            TrackStats.Shared.Changed += (_, _) =>
                Avalonia.Threading.Dispatcher.UIThread.Post(StatsChanged);

            SortLabel.Text = LibraryItemComparer.LabelFor(settings);
            ApplyColumns();
            WidenForNewColumnsWhenShown();
            UpdateGroupFoldersButton();
            UpdateLibraryStatus();
            LoadPlaylists();
        }

        bool ShowingPlaylists => _settings.LibraryShowPlaylists;

        void StatsChanged()
        {
            // Songs are told fresh either way, and the order and any filter
            // only need redoing when the list is sorted by the stats.

            foreach (var item in _library.Items.Concat(_playlistItems))
                item.StatsChanged();

            // Playlist mode asks whether its saved sort column uses stats. The library asks
            // whether its sort settings do.
            if (ShowingPlaylists
                ? SavedPlaylistOrder.NeedsStats(_settings.SavedPlaylistSortColumn)
                : LibraryItemComparer.NeedsStats(_settings))
            {
                RefreshView();
            }
        }

        /// <summary>A 0-5 rating menu for the given songs.</summary>

        static MenuItem RatingMenu(
            IReadOnlyList<LibraryItem> items)
        {
            // The paths are taken once, so each click rates exactly the songs the menu was opened
            // for.
            var paths = items.Select(item => item.Path).ToList();
            // An entry is checked only when all the songs share one rating. For example, ratings 3
            // and 3 give {3}, so the three-star entry is checked. Ratings 3 and 4 give two values,
            // so nothing is checked.
            var shown = items.Select(item => item.Rating).Distinct().ToList();
            var rating = new MenuItem { Header = "Rating" };

            // Counts down, so five stars is listed first and "No rating" (zero) last.
            for (var stars = 5; stars >= 0; stars--)
            {
                // Copied into a fresh variable so each click handler keeps its own number instead
                // of sharing the loop variable.
                var value = stars;
                var item = new MenuItem
                {
                    Header = stars == 0 ? "No rating" : TrackStats.Stars(stars),
                    ToggleType = MenuItemToggleType.CheckBox,
                    IsChecked = shown.Count == 1 && shown[0] == stars
                };

                // SetRating runs on a thread-pool task rather than the UI thread.
                item.Click += (_, _) => Task.Run(() =>
                    TrackStats.Shared.SetRating(paths, value));

                rating.Items.Add(item);
            }

            return rating;
        }

        /// <summary>
        /// Runs on every library change. It builds even if no view exists yet and drops the
        /// selection. In playlist mode it first reloads the remote playlists, passing false.
        /// </summary>
        void RebuildLibraryView()
        {
            if (ShowingPlaylists)
                LoadRemotePlaylists(false);

            BuildView(keepSelection: false);
            UpdateLibraryStatus();
        }

        /// <summary>
        /// Does nothing before the first build. Afterwards it rebuilds but keeps the selection and
        /// the scroll position.
        /// </summary>
        void RefreshView()
        {
            if (_hasView)
                BuildView(keepSelection: true);
        }

        void BuildView(bool keepSelection)
        {
            // Captured before the rows are replaced, since replacing them clears the selection.
            var kept = keepSelection
                ? SelectedLibraryItems()
                : new List<LibraryItem>();

            // The list box keeps its scroll position across the rebuild, so
            // the list comes back where it was rather than at the top.

            var scroller = LibraryView.FindDescendantOfType<ScrollViewer>();
            // Read before the rows change. It is restored only when keepSelection is true.
            var scrollOffset = scroller?.Offset;

            // Copied with ToList, so filtering and sorting never reorder the library's own list or
            // _playlistItems.
            var items = (ShowingPlaylists
                    ? (IEnumerable<LibraryItem>)_playlistItems
                    : _library.Items)
                .ToList();

            var filter = LibraryFilter();
            if (filter is not null)
                items = items.Where(filter).ToList();

            if (ShowingPlaylists)
            {
                // Without a saved sort column, playlist items keep the order they have in
                // _playlistItems.
                if (_settings.SavedPlaylistSortColumn is { } column)
                {
                    var playlists = SavedPlaylistOrder.Comparer(
                        _playlistItems, column,
                        _settings.SavedPlaylistSortDescending);

                    items.Sort(playlists.Compare);
                }
            }
            else
            {
                var order = LibraryOrder();
                items.Sort(order.Compare);
            }

            _viewItems = items;
            _hasView = true;

            // Unhooked so headings from the previous build stop calling OnHeadingChanged.
            foreach (var heading in _groups)
                heading.PropertyChanged -= OnHeadingChanged;

            _groups = new List<FolderHeading>();

            // Playlist mode always groups. The library groups only when the setting is on.
            if (ShowingPlaylists || _settings.GroupLibraryByFolder)
            {
                var groups = new List<FolderHeading>();
                var headings =
                    new Dictionary<string, FolderHeading>(StringComparer.Ordinal);

                foreach (var item in items)
                {
                    // A heading is created the first time its text appears, and groups keeps that
                    // first-appearance order. Headings therefore follow the order of the sorted
                    // songs.
                    if (!headings.TryGetValue(item.Heading, out var group))
                    {
                        group = NewHeading(item.Heading);
                        headings[item.Heading] = group;
                        groups.Add(group);
                    }

                    group.Items.Add(item);

                    if (!item.HasSubheading)
                        continue;

                    // The "\0" prefix keeps subheading keys apart from heading keys, so a
                    // subheading with the same text as a heading gets its own entry.
                    var subKey = "\0" + item.Subheading;

                    if (!headings.TryGetValue(subKey, out var sub))
                    {
                        sub = NewHeading(item.Subheading, item.SubheadingLabel);
                        headings[subKey] = sub;
                        group.Subheadings.Add(sub);
                    }

                    sub.Items.Add(item);
                }

                // Flattens into each heading followed directly by its subheadings.
                foreach (var group in groups)
                {
                    _groups.Add(group);
                    _groups.AddRange(group.Subheadings);
                }
            }

            // One row per heading and, under an open heading, its songs. A
            // collapsed heading's songs simply aren't listed.

            var rows = new List<object>(items.Count + _groups.Count);

            if (_groups.Count > 0)
            {
                // Only top-level headings are added here. Subheadings and songs get into the rows
                // only through OpenRows of an expanded heading.
                foreach (var group in _groups.Where(
                             heading => !heading.IsSubheading))
                {
                    rows.Add(group);

                    if (group.IsExpanded)
                        rows.AddRange(group.OpenRows());
                }
            }
            else
            {
                // With no grouping, the rows are just the filtered and sorted songs.
                rows.AddRange(items);
            }

            // Cleared before the rows change, so the list box keeps no selection of rows that are
            // about to go.
            LibraryView.SelectedItems?.Clear();

            // Cleared and refilled in place, which keeps the one collection the list box is bound
            // to.
            _rows.Clear();
            _rows.AddRange(rows);
            MarkLocalPlaying();

            if (kept.Count > 0)
            {
                // Only kept songs that are still listed get reselected. Songs now filtered out, or
                // hidden under a collapsed heading, stay unselected.
                var listed = new HashSet<object>(rows);

                foreach (var item in kept.Where(listed.Contains))
                    LibraryView.SelectedItems?.Add(item);
            }

            // Posted at Loaded priority, so the offset is set after the list box has taken in the
            // new rows.
            if (keepSelection && scroller is not null && scrollOffset is { } offset)
            {
                Dispatcher.UIThread.Post(() => scroller.Offset = offset,
                    DispatcherPriority.Loaded);
            }

            UpdateFoldAllButton();
        }

        /// <summary>
        /// How the library list is ordered: the folder view's own order
        /// inside its headings, otherwise the sort the settings hold.
        /// </summary>

        IComparer LibraryOrder()
        {
            // Without grouping, the sort comes straight from the settings.
            if (!_settings.GroupLibraryByFolder)
                return LibraryItemComparer.For(_settings);

            // The grouping headings are found once up front rather than
            // for every comparison the sort makes.

            var songs = _library.Items.ToList();
            // Headings are assigned across the whole library, not just the filtered songs, before
            // the comparer is built from them.
            LibraryGroups.Assign(songs, _settings.LibraryGrouping);
            return LibraryGroups.Comparer(songs, _settings);
        }

        /// <summary>
        /// Whether the headings are named tags, rather than folders the
        /// files are actually in.
        /// </summary>

        bool HeadingsAreTags =>
               !ShowingPlaylists
            && _settings.GroupLibraryByFolder
            && _settings.LibraryGrouping != LibraryGrouping.Folders;

        /// <summary>
        /// What the favorites filter and the search say together as one rule,
        /// or null when they don't narrow the list. Placeholders are never
        /// listed while either is on.
        ///
        /// FAVORITES takes AND with the search, so only favorite songs that
        /// match the words are listed.
        /// </summary>

        Func<LibraryItem, bool>? LibraryFilter()
        {
            // Built fresh on each call from the settings' favorite paths, compared ignoring case.
            // It is null when FAVORITES is off.
            var favorites = _settings.LibraryFavoritesOnly
                ? new HashSet<string>(_settings.FavoriteTracks,
                    StringComparer.OrdinalIgnoreCase)
                : null;
            var words = _searchWords;

            if (favorites is null && words.Length == 0)
                return null;

            // Remote playlist rows are kept only when FAVORITES is off and the words match, so
            // turning FAVORITES on hides every remote row. Local songs must not be placeholders,
            // must be favorites when FAVORITES is on, and must match the words.
            return song => song.RemotePlaylist is not null
                ? favorites is null &&
                  SearchText.Matches(song.SearchKey, words)
                : !song.IsPlaceholder
                    && (favorites is null || favorites.Contains(song.Path))
                    && SearchText.Matches(song.SearchKey, words);
        }

        void UpdateLibraryStatus()
        {
            // Highlighted folders count only outside playlist mode and with at least one folder
            // linked; otherwise the count is zero.
            var folders = ShowingPlaylists || _library.Folders.Count == 0
                ? 0
                : _highlightedFolders.Count;

            // The count shows in the accent color while any folders are highlighted, and in the
            // faint color otherwise.
            LibraryCount.SetResourceReference(
                TemplatedControl.ForegroundProperty,
                folders > 0 ? "AccentBrush" : "FaintTextBrush");

            if (ShowingPlaylists)
            {
                UpdatePlaylistsStatus();
                return;
            }

            var total = _library.Items.Count;
            var hasFolders = _library.Folders.Count > 0;
            var filtering = _settings.LibraryFavoritesOnly && hasFolders && total > 0;
            var searching = IsSearching && hasFolders && total > 0;
            // Without a filter or search, the whole library counts as in view. For example, 1,200
            // songs and no search give inView = 1200.
            var inView = filtering || searching
                ? (_hasView ? _viewItems.Count : 0)
                : total;

            var updating = _library.IsScanning ? "  ·  updating" : string.Empty;

            string text;
            if (searching)
            {
                // When both the search and FAVORITES are on, the total is the number of favorites
                // in the library. For example, 3 matches among 40 favorites read "3 of 40
                // favorites".
                var favorites = new HashSet<string>(
                    _settings.FavoriteTracks, StringComparer.OrdinalIgnoreCase);
                var inFolders = filtering
                    ? _library.Items.Count(item => favorites.Contains(item.Path))
                    : total;

                var noun = filtering
                    ? (inFolders == 1 ? "favorite" : "favorites")
                    : (inFolders == 1 ? "track" : "tracks");

                text = $"{inView:N0} of {inFolders:N0} {noun}{updating}";
            }
            else
            {
                text = !filtering
                    ? $"{total:N0} {(total == 1 ? "track" : "tracks")}{updating}"
                    : $"{inView:N0} {(inView == 1 ? "favorite" : "favorites")}{updating}";
            }

            var grouping = LibraryGroups.Noun(_settings.LibraryGrouping);

            // Checked in this order: no folder linked, then any highlighted folders, then the
            // scan-in-progress message for an empty library, then the counts. While folders are
            // highlighted, the line names folders or the grouping noun, and offers Delete only
            // when the headings are real folders.
            LibraryCount.Text = !hasFolders
                ? "No folder linked"
                : folders <= 0
                    ? _library.IsScanning && total == 0
                        ? "Looking for music…"
                        : text
                    : !HeadingsAreTags
                        ? $"{folders} {(folders == 1 ? "folder" : "folders")} selected  ·  Delete to remove"
                        : $"{folders} {(folders == 1 ? grouping : grouping + "s")} selected";

            var empty = searching && inView == 0;
            // Shown when nothing is in view, no scan is running, and no remote playlist is open.
            EmptyLibraryHint.IsVisible =
                inView == 0 && !_library.IsScanning && !ShowingRemotePlaylist;
            // A search with no matches takes priority, then an empty favorites list, then a linked
            // folder with no music, then no folder at all.
            EmptyLibraryTitle.Text = empty
                ? "No sounds match your search"
                : filtering
                    ? "No favorites here yet"
                    : hasFolders
                        ? "No music found"
                        : "Link a music folder";
            EmptyLibraryText.Text = empty
                ? filtering
                    ? "Only your favorites are searched while FAVORITES is on. Try other words, or press Esc to clear the search."
                    : "Search looks in titles, artists, albums, and file names. Try other words, or press Esc to clear the search."
                : filtering
                    ? "Click the heart in the player, or right-click sounds here or in the queue, to make them favorites."
                    : hasFolders
                        ? "None of your library folders have music Lucent can play yet. New files appear here on their own."
                        : "Every sound inside it shows up here, newest first, and new files appear on their own.";
            // The link button is hidden for an empty favorites list and for a search with no
            // matches.
            LinkFolderButton.IsVisible = !(filtering || empty);

            EmptyLibraryHint.IsHitTestVisible = true;
        }

        #endregion

        #region Playlists

        /// <summary>
        /// Reloads the playlists each time they change.
        /// </summary>
        public void PlaylistsChanged()
        {
            LoadPlaylists();
        }

        #endregion

        #region Remote playlists

        /// <summary>How long to leave a read playlist alone.</summary>

        static readonly TimeSpan RemoteReadEvery = TimeSpan.FromMinutes(10);

        #endregion
    }
}
