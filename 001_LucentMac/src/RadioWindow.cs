/*
 * Shows a window of radio stations, drawn either from lists kept locally (featured networks,
 * favorites, recently played, live DJs) or from a search of the player's radio directory. Section
 * buttons, filter menus and the search box all lead to ShowStations. ShowStations either filters a
 * local list at once or starts a cancellable directory search, then hands the result to ShowList,
 * which rebuilds every row from scratch. Shared state ties the steps together: _shown holds the
 * list on screen, _searching identifies the newest search so stale results are dropped, and
 * _details holds the rows' detail texts that the draggable divider resizes. Only one window exists
 * at a time, tracked in _instance and cleared when it closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lucent.Mac.Windows;
using Lucent.Radio;
using Lucent.Settings;

namespace Lucent.Mac;

/// <summary>
/// Online radio: stations from the radio-browser.info directory, listed by section and genre,
/// with filters for the sort order, the lowest bitrate, the country and video.
/// </summary>
public partial class RadioWindow : Window
{
    /// <summary>
    /// The one open window. Open reuses it while it is set, and the Closed handler sets it back to
    /// null so a later Open builds a fresh one.
    /// </summary>
    private static RadioWindow? _instance;

    /// <summary>
    /// The main window. It supplies the directory, the station now playing and every action on a
    /// station (play, favorite, rename, open pages).
    /// </summary>
    private readonly MainWindow _player;
    private readonly AppSettings _settings;
    private readonly DispatcherTimer _searchDelay;
    /// <summary>
    /// The details text of each row now shown, in row order. ShowList clears it and StationRow adds
    /// to it, so resizing touches only current rows. The first entry is the one the divider is
    /// measured against.
    /// </summary>
    private readonly List<TextBlock> _details = [];
    /// <summary>
    /// Starts as the built-in list. LoadDirectoryExtras swaps each looked-up network's entries for
    /// the ones the directory returns.
    /// </summary>
    private List<RadioStation> _featured = [.. FeaturedStations.Stations];
    /// <summary>
    /// Station counts keyed by genre tag. While this is empty, the genre buttons show no number.
    /// </summary>
    private IReadOnlyDictionary<string, int> _genreCounts = new Dictionary<string, int>();
    /// <summary>
    /// Empty until the country menu is first opened. ShowFilters shows the raw country code until
    /// the names are loaded.
    /// </summary>
    private IReadOnlyList<RadioCountry> _countries = [];
    /// <summary>
    /// The list last given to ShowList. A redraw with again: false reuses it, and it is passed
    /// along with every station played from this window.
    /// </summary>
    private IReadOnlyList<RadioStation> _shown = [];
    /// <summary>
    /// True from a single left press on the divider until pointer capture is lost, when the new
    /// width is saved.
    /// </summary>
    private bool _draggingDivider;
    /// <summary>
    /// Belongs to the newest directory search. A finished search compares its own source with this
    /// one, and shows or reports anything only when they are the same object.
    /// </summary>
    private CancellationTokenSource? _searching;
    /// <summary>
    /// The message of the last failed search. It is shown in place of the empty-list text and is
    /// cleared when a list shows successfully.
    /// </summary>
    private string? _problem;

    /// <summary>For the XAML designer.</summary>
    public RadioWindow()
    {
        // The designer path stops here, leaving _player, _settings and _searchDelay unset;
        // OnSearchChanged tests _settings for null and returns in that case.
        InitializeComponent();
        Chrome.UseLucentFrame(this);
    }

    internal RadioWindow(MainWindow player, AppSettings settings) : this()
    {
        _player = player;
        _settings = settings;
        // A search waits for a pause in the typing before asking the directory.
        _searchDelay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        // The timer stops itself on its first tick, so each Start in OnSearchChanged gives one
        // search, 450 ms after the last keystroke, shown from the top of the list.
        _searchDelay.Tick += (_, _) =>
        {
            _searchDelay.Stop();
            ShowStations(keepPlace: false);
        };
        // Tunnel routing lets the window see Enter, Escape and Down before the text box acts on
        // them.
        SearchBox.AddHandler(KeyDownEvent, OnSearchKeyDown, RoutingStrategies.Tunnel);
        KeyDown += OnWindowKeyDown;
        // Unsubscribed in the Closed handler, so a closed window stops redrawing when the player's
        // station changes.
        player.StationChanged += OnStationChanged;
        // Closing cancels any running search and a pending timer tick, so neither touches the
        // closed window, and frees the single-window slot.
        Closed += (_, _) =>
        {
            _searching?.Cancel();
            _searchDelay.Stop();
            player.StationChanged -= OnStationChanged;
            _instance = null;
        };
        // Filters and sections are drawn first, then the saved section's stations. Directory
        // extras load last in the background and redraw the sections as they arrive.
        ShowFilters();
        ShowSections();
        ShowStations();
        LoadDirectoryExtras();
    }

    public static Window? Current => _instance;

    /// <summary>
    /// Opens the window, or brings the one that's already open to the front.
    /// </summary>
    public static void Open(MainWindow owner, AppSettings settings)
    {
        if (_instance is not null)
        {
            // While SingleWindow.Holds reports the window, it isn't activated; either way a second
            // window is never made.
            if (!SingleWindow.Holds(_instance))
            {
                _instance.Activate();
            }

            return;
        }

        // Shown with the main window as its owner.
        _instance = new RadioWindow(owner, settings);
        _instance.Show(owner);
    }

    /// <summary>
    /// Shows a given list under a section without searching. Cancelling and nulling _searching
    /// makes any search still running fail its ReferenceEquals check, so its results can't replace
    /// this list. The section is stored in settings but not saved here.
    /// </summary>
    internal void PreviewDirectory(string section, IReadOnlyList<RadioStation> stations)
    {
        _settings.RadioSection = section;
        _searching?.Cancel();
        _searching = null;
        ShowSections();
        ShowList(stations, 0);
    }

    private string Section => _settings.RadioSection;

    private string SearchText => (SearchBox.Text ?? string.Empty).Trim();

    /// <summary>
    /// How many stations the directory has of each genre, and the featured networks' stations
    /// as the directory has them. A directory that is slow or unreachable only leaves those out.
    /// </summary>
    private async void LoadDirectoryExtras()
    {
        // One 30-second token covers the genre counts and every network lookup together, so a slow
        // start leaves less time for the later lookups.
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        // A failed genre-count request is ignored: genre buttons stay without numbers, and the
        // network lookups still run.
        try
        {
            _genreCounts = await _player.RadioDirectory.GenreCountsAsync(cancel.Token);
            ShowSections();
        }
        catch (Exception)
        {
        }

        // Each featured network's stations, looked up in the directory by name.
        foreach (var (network, name) in FeaturedStations.LookedUp)
        {
            try
            {
                // The network's name is the search text, with no genre, country or lowest bitrate,
                // sorted by votes, at most 40 results and video not required. BestStations then
                // chooses among those results.
                var found = FeaturedStations.BestStations(
                    await _player.RadioDirectory.SearchAsync(
                        new RadioQuery(name, null, null, 0, RadioSort.Votes, 40, false),
                        cancel.Token),
                    name,
                    network);

                // Drops the network's existing entries and appends the found ones, so the
                // network's stations move to the end; an empty result removes the network from the
                // list.
                _featured = [.. _featured.Where(station => station.Network != network), .. found];
                ShowSections();

                // The list is redrawn only while Featured is shown, keeping the scroll position.
                if (Section == "Featured")
                {
                    ShowStations(keepPlace: true);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Favorites and recent counts may have changed, so sections are redrawn. Rows are rebuilt from
    /// _shown (again: false), so moving the playing mark never repeats a directory search.
    /// </summary>
    private void OnStationChanged(object? sender, EventArgs e)
    {
        ShowSections();
        ShowStations(keepPlace: true, again: false);
    }

    private void ShowSections()
    {
        // Rebuilds the whole column on each call. Counts come from the local lists; All stations
        // shows no number.
        Sections.Children.Clear();
        Sections.Children.Add(SectionButton("Featured", _featured.Count));
        // The Live DJs count runs the same local filter that ShowStations uses, with an empty
        // search.
        Sections.Children.Add(SectionButton("Live DJs and video",
            RadioGuide.Local("Live DJs and video", _settings, _featured, string.Empty, _settings.RadioSort).Count));
        Sections.Children.Add(SectionButton("Favorites", _settings.RadioFavorites.Count));
        Sections.Children.Add(SectionButton("Recently played", _settings.RadioRecent.Count));
        Sections.Children.Add(SectionButton("All stations", null));
        Sections.Children.Add(new TextBlock
        {
            Text = "GENRES",
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(8, 12, 0, 4),
            Foreground = ThemeBrush("MutedTextBrush")
        });

        // A genre with no entry in _genreCounts, including every genre before the counts load,
        // gets a null count and so no number.
        foreach (Genre genre in Genres.All)
        {
            Sections.Children.Add(SectionButton(genre.Name,
                _genreCounts.TryGetValue(genre.Tag, out int count) ? count : null));
        }
    }

    /// <summary>
    /// A null count leaves the number out entirely, while zero still shows as "0".
    /// </summary>
    private Button SectionButton(string section, int? count)
    {
        var content = new DockPanel();

        if (count is int shown)
        {
            var number = new TextBlock
            {
                Text = Compact(shown),
                FontSize = 11,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = ThemeBrush("FaintTextBrush")
            };
            DockPanel.SetDock(number, Dock.Right);
            content.Children.Add(number);
        }

        content.Children.Add(new TextBlock
        {
            Text = section,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ThemeBrush("TextBrush")
        });

        var button = new Button
        {
            Theme = FindTheme("StationRow"),
            Content = content,
            Focusable = false
        };

        // Marks the current section; ShowSections rebuilds the buttons, so the highlight moves on
        // every redraw.
        if (section == Section)
        {
            button.Background = ThemeBrush("AccentSoftBrush");
        }

        // A click saves the section, redraws the sections to move the highlight, and shows the new
        // list from the top.
        button.Click += (_, _) =>
        {
            _settings.RadioSection = section;
            _settings.Save();
            ShowSections();
            ShowStations(keepPlace: false);
        };

        return button;
    }

    /// <summary>
    /// keepPlace restores the scroll offset read before redrawing. again: false redraws _shown
    /// without a new request, but local sections are always refiltered whatever again says.
    /// </summary>
    private async void ShowStations(bool keepPlace = false, bool again = true)
    {
        // Where the list was scrolled to, for keeping the place when asked.
        double scrolledTo = StationScroller.Offset.Y;
        string needle = SearchText;
        ClearSearchButton.IsVisible = needle.Length > 0;

        if (RadioGuide.IsLocal(Section))
        {
            // Cancelling here stops a directory search that is still running from replacing the
            // local list when it returns.
            _searching?.Cancel();
            _problem = null;
            ShowList(RadioGuide.Local(Section, _settings, _featured, needle, _settings.RadioSort),
                keepPlace ? scrolledTo : 0);
            return;
        }

        // Redrawing what is shown, without asking the directory again.
        if (!again)
        {
            ShowList(_shown, scrolledTo);
            return;
        }

        _searching?.Cancel();
        // Replacing _searching makes this the newest search. A cancelled older search ends in
        // OperationCanceledException, which is caught and ignored.
        var cancel = _searching = new CancellationTokenSource();
        // A null genre leaves the tag out of the query.
        Genre? genre = RadioGuide.GenreOf(Section);

        // The limit of 150 is the same number ShowList checks to label a full list as the top
        // stations.
        var query = new RadioQuery(
            needle,
            genre?.Tag,
            _settings.RadioCountry,
            _settings.RadioMinBitrate,
            _settings.RadioSort,
            150,
            _settings.RadioVideoOnly);
        // Stays until ShowList writes the count, or until the search is superseded and the newer
        // one writes it.
        StationCount.Text = "Looking…";

        try
        {
            var found = await _player.RadioDirectory.SearchAsync(query, cancel.Token);

            // A newer search has started since this one; its results are the ones to show.
            if (!ReferenceEquals(_searching, cancel))
            {
                return;
            }

            _problem = null;
            ShowList(found, keepPlace ? scrolledTo : 0);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exc)
        {
            // Only the newest search reports. A RadioProblem's message is shown as it is; any
            // other exception gets a general lead-in. The empty list then displays _problem.
            if (ReferenceEquals(_searching, cancel))
            {
                _problem = exc is RadioProblem
                    ? exc.Message
                    : $"The radio directory couldn't be searched. {exc.Message}";
                ShowList([], 0);
            }
        }
    }

    private void ShowList(IReadOnlyList<RadioStation> stations, double offset)
    {
        _shown = stations;
        // Worked example: 150 stations from a directory search read "The top 150 stations", while
        // 150 from a local list read "150 stations"; no stations leave the count blank.
        StationCount.Text = stations.Count switch
        {
            0 => string.Empty,
            1 => "1 station",
            // A directory search asks for 150 stations at most, so a full list is only the top.
            _ when !RadioGuide.IsLocal(Section) && stations.Count >= 150 =>
                $"The top {stations.Count} stations",
            _ => $"{stations.Count} stations"
        };

        StationRows.Children.Clear();
        _details.Clear();
        // Without rows there is no details column, so the divider is hidden.
        DetailsDivider.IsVisible = stations.Count > 0;

        if (stations.Count == 0)
        {
            StationRows.Children.Add(new TextBlock
            {
                Theme = FindTheme("OptionHint"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(8, 6, 8, 0),
                Text = _problem ?? EmptyText()
            });
            // Returning here also leaves _details empty, so later divider placement does nothing.
            return;
        }

        // Each group gets a heading with its row count; the first heading gets a smaller top
        // margin because nothing sits above it.
        foreach (var (heading, group) in RadioGuide.Group(stations, Section))
        {
            StationRows.Children.Add(Heading(heading, group.Count, StationRows.Children.Count == 0));

            foreach (var station in group)
            {
                StationRows.Children.Add(StationRow(station));
            }
        }

        // Layout runs first, so the scroller measures the new rows before the saved offset is
        // applied.
        StationScroller.UpdateLayout();
        StationScroller.Offset = new Vector(0, offset);

        // Placed after layout, since it reads where the first details text ended up.
        PlaceDetailsDivider();
    }

    /// <summary>
    /// The saved width, passed through DetailsWidthFor together with the visible width of the list.
    /// </summary>
    private double DetailsWidth => RadioGuide.DetailsWidthFor(
        _settings.RadioDetailsWidth, StationScroller.Viewport.Width);

    private void SizeDetails()
    {
        double width = DetailsWidth;

        foreach (TextBlock details in _details)
        {
            details.Width = width;
        }
    }

    /// <summary>
    /// The line between a row's name and details runs the length of the list, so dragging it
    /// gives the names more room or the details more. Double-clicking puts it back.
    /// </summary>
    private void PlaceDetailsDivider()
    {
        // Nothing is done when there are no rows, or when TranslatePoint gives null because the
        // first details text can't be mapped into StationArea.
        if (_details.Count == 0 ||
            _details[0].TranslatePoint(new Point(0, 0), StationArea) is not { } start)
        {
            return;
        }

        // Centres the divider 5 units left of the details' left edge, inside the details' 10-unit
        // left margin. Example: details starting at x = 300 with a 10-wide divider give a left
        // margin of 300 − 5 − 5 = 290, clamped at 0.
        DetailsDivider.Margin = new Thickness(
            Math.Max(0, start.X - DetailsDivider.Width / 2 - 5), 0, 0, 0);
    }

    private void OnStationScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // Only a change in the list's width resizes the details, since DetailsWidthFor depends on
        // the viewport width.
        if (e.ViewportDelta.X != 0)
        {
            SizeDetails();
            // Posted at Loaded priority, so the divider is placed after the new widths have been
            // laid out.
            Dispatcher.UIThread.Post(PlaceDetailsDivider, DispatcherPriority.Loaded);
        }
    }

    private void OnDetailsDividerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a single left press starts a drag; the second press of a double-click does not.
        if (e.GetCurrentPoint(DetailsDivider).Properties.IsLeftButtonPressed &&
            e.ClickCount == 1)
        {
            _draggingDivider = true;
            // Capture keeps move events coming while the pointer is outside the thin divider.
            e.Pointer.Capture(DetailsDivider);
            e.Handled = true;
        }
    }

    private void OnDetailsDividerDrag(object? sender, PointerEventArgs e)
    {
        // start is the first details text's right edge in StationArea coordinates; every details
        // column shares the same width, so one row stands for all.
        if (!_draggingDivider ||
            _details.Count == 0 ||
            _details[0].TranslatePoint(new Point(_details[0].Bounds.Width, 0), StationArea) is not { } start)
        {
            return;
        }

        // The new width is the distance from the pointer to that right edge, less 5. Example: an
        // edge at 600 and the pointer at 380 give 215, which DetailsWidthFor then limits against
        // the viewport width.
        double at = start.X - e.GetPosition(StationArea).X - 5;
        _settings.RadioDetailsWidth = RadioGuide.DetailsWidthFor(at, StationScroller.Viewport.Width);
        SizeDetails();
        StationScroller.UpdateLayout();
        PlaceDetailsDivider();
    }

    private void OnDetailsDividerDropped(object? sender, PointerReleasedEventArgs e)
    {
        // Releasing the capture raises capture-lost, where the drag ends and the width is saved.
        if (_draggingDivider)
        {
            e.Pointer.Capture(null);
        }
    }

    private void OnDetailsDividerLost(object? sender, PointerCaptureLostEventArgs e)
    {
        // Saving here covers every way the capture can end, not only a normal release.
        if (_draggingDivider)
        {
            _draggingDivider = false;
            _settings.Save();
        }
    }

    private void OnDetailsDividerReset(object? sender, TappedEventArgs e)
    {
        // Handled so the tap goes no further; the width returns to RadioGuide's default and is
        // saved.
        e.Handled = true;
        _settings.RadioDetailsWidth = RadioGuide.DetailsWidth;
        _settings.Save();
        SizeDetails();
        StationScroller.UpdateLayout();
        PlaceDetailsDivider();
    }

    private string EmptyText()
    {
        // Any of the three filters counts as filtering, and changes which hint is chosen.
        bool filtering =
            _settings.RadioMinBitrate > 0 ||
            _settings.RadioCountry is not null ||
            _settings.RadioVideoOnly;

        // Cases are tried in order: the Live DJs hint always wins for its section; the favorites
        // and recent invitations appear only with no search text and no filter; then the video
        // filter, other filters, and the general hint.
        return Section switch
        {
            "Live DJs and video" =>
                "No live DJ or video stations match. To find more video stations, open All stations and switch the filter to VIDEO ONLY.",

            "Favorites" when SearchText.Length == 0 && !filtering =>
                "No favorites yet. Click the star beside a station to keep it here.",

            "Recently played" when SearchText.Length == 0 && !filtering =>
                "Stations you play show up here.",

            _ when _settings.RadioVideoOnly =>
                "No video stations match. Try fewer words, look in All stations, or turn off the video filter.",
            _ when filtering => "No stations match. Try fewer words, or loosen the quality or country filter.",
            _ => "No stations match. Try fewer words, or look in All stations."
        };
    }

    /// <summary>
    /// A heading over a group of rows, with the number of the rows under it set to the right of
    /// the heading.
    /// </summary>
    private DockPanel Heading(string heading, int count, bool first) =>
        new()
        {
            Margin = new Thickness(8, first ? 2 : 12, 8, 4),
            Children =
            {
                new TextBlock
                {
                    // Docked to the right, so a long heading is trimmed before the count is.
                    Text = count.ToString(System.Globalization.CultureInfo.CurrentCulture),
                    FontSize = 11,
                    Margin = new Thickness(8, 0, 0, 0),
                    Foreground = ThemeBrush("FaintTextBrush"),
                    [DockPanel.DockProperty] = Dock.Right
                },
                new TextBlock
                {
                    Text = heading,
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = ThemeBrush("MutedTextBrush")
                }
            }
        };

    /// <summary>
    /// Each row is rebuilt from scratch. Right-docked children stack inward in the order they are
    /// added, so the star sits at the far right, then the website button, the heart and the
    /// details, while the name fills what is left.
    /// </summary>
    private Button StationRow(RadioStation station)
    {
        bool favorite = RadioGuide.IsFavorite(_settings, station);
        // The playing mark matches by Id, not by object.
        bool playing = _player.CurrentStation?.Id == station.Id;

        var star = new Button
        {
            Theme = FindTheme("IconButton"),
            Width = 24,
            Height = 24,
            Margin = new Thickness(6, -4, -4, -4),
            Focusable = false,
            Content = new Avalonia.Controls.Shapes.Path
            {
                Data = ThemeIcon("StarIcon"),
                Stroke = ThemeBrush(favorite ? "AccentBrush" : "FaintLineBrush"),
                Fill = favorite ? ThemeBrush("AccentBrush") : Brushes.Transparent,
                StrokeThickness = 1.2,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Width = 12,
                Height = 12,
                Stretch = Stretch.Uniform
            }
        };
        ToolTip.SetTip(star,
            favorite ? "Remove it from your favorites" : "Add it to your favorites");
        // Marking the click handled keeps it from bubbling to the row button, which would play the
        // station as well. The favorite state was captured when the row was built.
        star.Click += (_, e) =>
        {
            e.Handled = true;
            _player.SetStationFavorite(station, !favorite);
        };

        // Every row's details text takes the same width, and it is added to _details so resizing
        // reaches it.
        var details = new TextBlock
        {
            Text = station.Details(2),
            FontSize = 11,
            Width = DetailsWidth,
            Margin = new Thickness(10, 0, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ThemeBrush("FaintTextBrush")
        };

        string? homepage = station.Homepage;
        // The website button is kept only when RadioGuide.IsStreamAddress accepts the homepage.
        // Opacity 0 without hit testing still takes its place in the layout, so the details column
        // lines up across rows.
        bool websitePage = homepage is not null && RadioGuide.IsStreamAddress(homepage);
        var website = new Button
        {
            Theme = FindTheme("IconButton"),
            Width = 24,
            Height = 24,
            Margin = new Thickness(6, -4, 0, -4),
            Focusable = false,
            Opacity = websitePage ? 1 : 0,
            IsHitTestVisible = websitePage,
            Content = new Avalonia.Controls.Shapes.Path
            {
                Data = ThemeIcon("WebsiteIcon"),
                Stroke = ThemeBrush("FaintLineBrush"),
                StrokeThickness = 1.2,
                Width = 12,
                Height = 12,
                Stretch = Stretch.Uniform
            }
        };

        if (websitePage)
        {
            // The tooltip is set only when the button can be used.
            ToolTip.SetTip(website, $"Open the station's website ({station.Homepage})");
        }

        website.Click += (_, e) =>
        {
            e.Handled = true;
            _player.OpenStationWebsite(station);
        };

        // A page for supporting the station, where the featured list has one.
        string? support = FeaturedStations.SupportPage(station);
        var give = new Button
        {
            Theme = FindTheme("IconButton"),
            Width = 24,
            Height = 24,
            Margin = new Thickness(6, -4, 0, -4),
            Focusable = false,
            Opacity = support is not null ? 1 : 0,
            IsHitTestVisible = support is not null,
            Content = new Avalonia.Controls.Shapes.Path
            {
                Data = ThemeIcon("HeartIcon"),
                Stroke = ThemeBrush("FaintLineBrush"),
                StrokeThickness = 1.2,
                Width = 12,
                Height = 12,
                Stretch = Stretch.Uniform
            }
        };

        if (support is not null)
        {
            ToolTip.SetTip(give, $"Support the station ({support})");
        }

        give.Click += (_, e) =>
        {
            e.Handled = true;
            _player.OpenStationSupport(station);
        };

        DockPanel.SetDock(star, Dock.Right);
        DockPanel.SetDock(website, Dock.Right);
        DockPanel.SetDock(give, Dock.Right);
        DockPanel.SetDock(details, Dock.Right);
        // The details text is registered here, for SizeDetails and the divider.
        _details.Add(details);

        var content = new DockPanel { Children = { star, website, give, details } };

        // Left-docked icons are added after the right-docked ones, so they sit just before the
        // name.
        if (playing)
        {
            content.Children.Add(new Avalonia.Controls.Shapes.Path
            {
                Data = ThemeIcon("SpeakerIcon"),
                Fill = ThemeBrush("AccentBrush"),
                Width = 10,
                Height = 10,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                [DockPanel.DockProperty] = Dock.Left
            });
        }

        // A video station gets a camera icon in the accent colour while it plays.
        bool hasVideo = RadioGuide.HasVideo(_settings, station);

        if (hasVideo)
        {
            content.Children.Add(new Avalonia.Controls.Shapes.Path
            {
                Data = ThemeIcon("VideoIcon"),
                Stroke = ThemeBrush(playing ? "AccentBrush" : "FaintLineBrush"),
                StrokeThickness = 1.2,
                Width = 13,
                Height = 13,
                Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center,
                [DockPanel.DockProperty] = Dock.Left
            });
        }

        content.Children.Add(new TextBlock
        {
            Text = station.Name,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ThemeBrush(playing ? "AccentBrush" : "TextBrush")
        });

        // The station is stored in Tag so that Enter in the search box can find the first row's
        // station.
        var row = new Button
        {
            Theme = FindTheme("StationRow"),
            Content = content,
            Tag = station
        };
        // Describe's lines, then a video note when there is one, then a hint that depends on
        // whether the station is playing.
        ToolTip.SetTip(row,
            Describe(station) +
            (hasVideo ? "\nA video station: its picture shows in the visuals window." : string.Empty) +
            (playing
                ? "\nPlaying now."
                : "\nClick to play it; right-click for more."));

        if (playing)
        {
            row.Background = ThemeBrush("AccentSoftBrush");
        }

        row.Click += (_, _) => Play(station);
        // A context request is handled here, so only this station menu opens.
        row.ContextRequested += (_, e) =>
        {
            e.Handled = true;
            ShowStationMenu(station, row);
        };

        return row;
    }

    /// <summary>
    /// Builds the tooltip: the name, up to six tags in display form, then the facts on one line.
    /// Example: country France, bitrate 128, codec MP3 and 1234 votes give "France · 128 kbps MP3 ·
    /// 1,234 votes" in an English culture; an empty codec is trimmed to "128 kbps".
    /// </summary>
    private static string Describe(RadioStation station)
    {
        var lines = new List<string> { station.Name };

        if (station.Tags.Count > 0)
        {
            lines.Add(string.Join(", ", station.Tags.Take(6).Select(Genres.Display)));
        }

        var facts = new List<string>();

        if (station.Country.Length > 0)
        {
            facts.Add(station.Country);
        }

        if (station.Bitrate > 0)
        {
            facts.Add($"{station.Bitrate} kbps {station.Codec}".Trim());
        }

        if (station.Votes > 0)
        {
            facts.Add($"{station.Votes:N0} votes");
        }

        if (facts.Count > 0)
        {
            lines.Add(string.Join(" · ", facts));
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// The shown list goes along with the station played.
    /// </summary>
    private void Play(RadioStation station) => _player.PlayStation(station, _shown);

    /// <summary>
    /// Built fresh on every right-click, so favorite state and menu entries match the present
    /// settings.
    /// </summary>
    private void ShowStationMenu(RadioStation station, Button row)
    {
        var menu = new ContextMenu();

        var play = new MenuItem { Header = "Play" };
        play.Click += delegate { Play(station); };
        menu.Items.Add(play);

        bool favorite = RadioGuide.IsFavorite(_settings, station);
        var pin = new MenuItem
        {
            Header = favorite ? "Remove from favorites" : "Add to favorites"
        };
        pin.Click += delegate { _player.SetStationFavorite(station, !favorite); };
        menu.Items.Add(pin);

        // Rename is offered only for stations that RadioGuide.IsFromAddress accepts.
        if (RadioGuide.IsFromAddress(station))
        {
            var rename = new MenuItem { Header = "Rename…" };
            rename.Click += delegate { RenameStation(station); };
            menu.Items.Add(rename);
        }

        if (Section == "Recently played")
        {
            var forget = new MenuItem { Header = "Remove from recently played" };
            forget.Click += delegate
            {
                // Removed by Id and saved; the sections and list are redrawn, with the list
                // keeping its place.
                _settings.RadioRecent.RemoveAll(saved => saved.Id == station.Id);
                _settings.Save();
                ShowSections();
                ShowStations(keepPlace: true);
            };
            menu.Items.Add(forget);
        }

        menu.Items.Add(new Separator());

        var website = new MenuItem
        {
            Header = "Open the station's website",
            IsEnabled = station.Homepage is not null
        };
        website.Click += delegate { _player.OpenStationWebsite(station); };
        menu.Items.Add(website);

        var support = new MenuItem
        {
            Header = "Support the station…",
            IsEnabled = FeaturedStations.SupportPage(station) is not null
        };
        support.Click += delegate { _player.OpenStationSupport(station); };
        menu.Items.Add(support);

        var copy = new MenuItem { Header = "Copy the stream's address" };
        // Nothing is copied when the window has no clipboard.
        copy.Click += async delegate
        {
            if (Clipboard is { } clipboard)
            {
                await clipboard.SetTextAsync(station.StreamUrl);
            }
        };
        menu.Items.Add(copy);

        LucentFullScreen.AddTo(menu, this);
        menu.Open(row);
    }

    private void ShowFilters()
    {
        // Each button's label and tooltip follow the current settings; ChangeFilter calls this
        // after every change.
        SortButton.Content = $"{RadioGuide.SortLabel(_settings.RadioSort)}  ▾";
        ToolTip.SetTip(SortButton,
            $"Sorted: {RadioGuide.SortDescription(_settings.RadioSort)}. Click to sort another way.");

        // Example: a lowest bitrate of 128 reads "128K+  ▾", and 0 reads "ANY QUALITY  ▾".
        QualityButton.Content =
            $"{(_settings.RadioMinBitrate > 0 ? $"{_settings.RadioMinBitrate}K+" : "ANY QUALITY")}  ▾";
        ToolTip.SetTip(QualityButton,
            $"{RadioGuide.QualityLabel(_settings.RadioMinBitrate)}. Click to choose the lowest bitrate to list.");

        // Before the countries are loaded there is no match, so the stored code itself is shown in
        // upper case.
        var country = _countries.FirstOrDefault(candidate => candidate.Code == _settings.RadioCountry);
        CountryButton.Content =
            $"{(_settings.RadioCountry is null ? "ANYWHERE" : (country?.Name ?? _settings.RadioCountry).ToUpperInvariant())}  ▾";
        ToolTip.SetTip(CountryButton, _settings.RadioCountry is null
            ? "Stations from every country. Click to choose one."
            : "Click to choose another country, or every country.");

        VideoButton.Content = _settings.RadioVideoOnly
            ? "VIDEO ONLY"
            : "AUDIO + VIDEO";
        ToolTip.SetTip(VideoButton, _settings.RadioVideoOnly
            ? "Only stations with video (the ones with the camera). Click to show every station."
            : "Every station, with and without video. Click to show only the ones with video.");
    }

    /// <summary>
    /// One checkable item per sort value, with the current one checked; choosing one goes through
    /// ChangeFilter.
    /// </summary>
    private void OnSortMenu(object? sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();

        foreach (var sort in Enum.GetValues<RadioSort>())
        {
            var item = new MenuItem
            {
                Header = RadioGuide.SortDescription(sort),
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = sort == _settings.RadioSort
            };
            item.Click += (_, _) => ChangeFilter(() => _settings.RadioSort = sort);
            menu.Items.Add(item);
        }

        menu.Open(SortButton);
    }

    private void OnQualityMenu(object? sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu();

        // The quality menu follows the same pattern over RadioGuide.Qualities.
        foreach (int kbps in RadioGuide.Qualities)
        {
            var item = new MenuItem
            {
                Header = RadioGuide.QualityLabel(kbps),
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = kbps == _settings.RadioMinBitrate
            };
            item.Click += (_, _) => ChangeFilter(() => _settings.RadioMinBitrate = kbps);
            menu.Items.Add(item);
        }

        menu.Open(QualityButton);
    }

    private async void OnCountryMenu(object? sender, RoutedEventArgs e)
    {
        // The countries are asked for once; later menus use the list already had.
        if (_countries.Count == 0)
        {
            // Disabled during the request so a second click can't start another; finally enables
            // it again on success and failure alike.
            CountryButton.IsEnabled = false;

            try
            {
                using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                _countries = await _player.RadioDirectory.CountriesAsync(cancel.Token);
            }
            catch (Exception exc)
            {
                // On failure the message is shown and no menu opens.
                await MessageWindow.ShowAsync(this,
                    exc is RadioProblem
                        ? exc.Message
                        : $"The list of countries couldn't be had. {exc.Message}",
                    "Lucent");
                return;
            }
            finally
            {
                CountryButton.IsEnabled = true;
            }
        }

        var menu = new ContextMenu();
        var everywhere = new MenuItem
        {
            Header = "Every country",
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = _settings.RadioCountry is null
        };
        everywhere.Click += delegate { ChangeFilter(() => _settings.RadioCountry = null); };
        menu.Items.Add(everywhere);
        menu.Items.Add(new Separator());

        // The first 20 countries keep the order the directory returned; the rest go under a
        // submenu, sorted by name without regard to case.
        foreach (var country in _countries.Take(20))
        {
            menu.Items.Add(CountryItem(country));
        }

        if (_countries.Count > 20)
        {
            var more = new MenuItem { Header = "More countries" };

            foreach (var country in _countries.Skip(20).OrderBy(country => country.Name,
                         StringComparer.CurrentCultureIgnoreCase))
            {
                more.Items.Add(CountryItem(country));
            }

            menu.Items.Add(more);
        }

        menu.Open(CountryButton);
    }

    /// <summary>
    /// The header shows the station count in Compact form; for example, 2345 stations read
    /// "(2.3k)".
    /// </summary>
    private MenuItem CountryItem(RadioCountry country)
    {
        var item = new MenuItem
        {
            Header = $"{country.Name}  ({Compact(country.Stations)})",
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = country.Code == _settings.RadioCountry
        };
        item.Click += (_, _) => ChangeFilter(() => _settings.RadioCountry = country.Code);
        return item;
    }

    private void OnVideoFilter(object? sender, RoutedEventArgs e)
    {
        ChangeFilter(() => _settings.RadioVideoOnly = !_settings.RadioVideoOnly);
    }

    /// <summary>
    /// Every filter change applies, saves, relabels the buttons and reloads the list from the top,
    /// in that order.
    /// </summary>
    private void ChangeFilter(Action change)
    {
        change();
        _settings.Save();
        ShowFilters();
        ShowStations(keepPlace: false);
    }

    /// <summary>
    /// Searching the directory for every keystroke would mean a request per letter, so any
    /// search changes the list after a stretch of typing, and Return searches at once. For the
    /// local lists there is nothing to wait for, so every change refilters at once.
    /// </summary>
    private void OnSearchChanged(object? sender, TextChangedEventArgs e)
    {
        // The clear button follows the text even before the window is ready.
        ClearSearchButton.IsVisible = SearchText.Length > 0;

        // Guards the designer window, where _settings is unset, and changes made before the window
        // is loaded.
        if (_settings is null || !IsLoaded)
        {
            return;
        }

        // Stopped first, so a change within a local section leaves no directory search pending.
        _searchDelay.Stop();

        if (RadioGuide.IsLocal(Section))
        {
            ShowStations(keepPlace: false);
        }
        else
        {
            _searchDelay.Start();
        }
    }

    private void OnClearSearch(object? sender, RoutedEventArgs e)
    {
        SearchBox.Clear();
        SearchBox.Focus();
    }

    /// <summary>
    /// Only station rows are Buttons; headings and the empty-list hint are not, so indexes follow
    /// the stations' order. The list is rebuilt on every read.
    /// </summary>
    private IReadOnlyList<Button> ShownRows => StationRows.Children.OfType<Button>().ToList();

    private void OnSearchKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            // Enter runs a search that is still waiting, at once. With nothing pending, it plays
            // the first row's station.
            case Key.Enter:
                e.Handled = true;
                if (_searchDelay.IsEnabled)
                {
                    _searchDelay.Stop();
                    ShowStations(keepPlace: false);
                }
                else if (ShownRows.FirstOrDefault()?.Tag is RadioStation first)
                {
                    Play(first);
                }

                break;

            // Escape with text only clears it. With empty text the key goes on to OnWindowKeyDown,
            // which closes the window.
            case Key.Escape when SearchText.Length > 0:
                SearchBox.Clear();
                e.Handled = true;
                break;

            // Down moves from the search box to the first row, when there is one.
            case Key.Down:
                if (ShownRows.Count > 0)
                {
                    ShownRows[0].Focus(NavigationMethod.Directional);
                    e.Handled = true;
                }

                break;
        }
    }

    /// <summary>
    /// Esc closes the window, unless the search box has text to clear. Up and Down move between
    /// the rows, with the search box above the first one.
    /// </summary>
    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // The key is left for the text box only when it holds text; otherwise Escape closes the
        // window from anywhere.
        if (e.Key == Key.Escape &&
            e.Source is not TextBox { Text.Length: > 0 })
        {
            Close();
            e.Handled = true;
            return;
        }

        // Arrow movement applies only when a button has focus.
        if (e.Key is not (Key.Up or Key.Down) || e.Source is not Button focused)
        {
            return;
        }

        var rows = ShownRows.ToList();
        int index = rows.IndexOf(focused);

        // A negative index means the focused button is not a row, such as a filter or section
        // button.
        if (index < 0)
        {
            return;
        }

        // Example: Up on row 0 gives −1 and returns focus to the search box; Down on the last row
        // gives an index past the end, so focus stays put, but the key is still handled.
        int target = index + (e.Key == Key.Down ? 1 : -1);

        if (target < 0)
        {
            SearchBox.Focus();
        }
        else if (target < rows.Count)
        {
            rows[target].Focus(NavigationMethod.Directional);
            rows[target].BringIntoView();
        }

        e.Handled = true;
    }

    private async void OnAddStation(object? sender, RoutedEventArgs e)
    {
        // A null answer adds nothing. Item1 is the station and Item2 says whether to keep it as a
        // favorite.
        if (await AddStationWindow.AskAsync(this) is { } entered)
        {
            AddStation(entered.Item1, entered.Item2);
        }
    }

    /// <summary>
    /// A station typed in: kept as a favorite when that was asked for, and played.
    /// </summary>
    private void AddStation(RadioStation station, bool favorite)
    {
        // The favorite is set before playing.
        if (favorite)
        {
            _player.SetStationFavorite(station, true);
        }

        Play(station);
    }

    /// <summary>
    /// Asks for a new name for a station added from an address, and hands it to the player.
    /// </summary>
    private async void RenameStation(RadioStation station)
    {
        string? typed = await PromptWindow.AskAsync(
            this,
            "Rename station",
            "A name for this station, as it shows in your favorites and recently played.",
            "Rename",
            station.Name);

        // A null answer leaves the name as it was.
        if (typed is not null)
        {
            _player.RenameStation(station, typed);
        }
    }

    private void OnCloseButton(object? sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Looks the key up for the current theme variant; a missing key or a resource of another type
    /// gives null. ThemeIcon and FindTheme work the same way.
    /// </summary>
    private IBrush? ThemeBrush(string key)
    {
        return this.TryFindResource(key, ActualThemeVariant, out object? resource) ? resource as IBrush : null;
    }

    private Avalonia.Media.Geometry? ThemeIcon(string key)
    {
        return this.TryFindResource(key, ActualThemeVariant, out object? resource) ? resource as Avalonia.Media.Geometry : null;
    }

    private Avalonia.Styling.ControlTheme? FindTheme(string key)
    {
        return this.TryFindResource(key, ActualThemeVariant, out object? resource) ? resource as Avalonia.Styling.ControlTheme : null;
    }

    /// <summary>
    /// Worked examples: 950 gives "950", 1234 gives "1.2k", 1000 gives "1k", 9999 rounds to "10k",
    /// and 12345 gives "12k". The decimal separator follows the current culture.
    /// </summary>
    private static string Compact(int count) => count switch
    {
        >= 10000 => $"{count / 1000.0:0}k",
        >= 1000 => $"{count / 1000.0:0.#}k",
        _ => count.ToString(System.Globalization.CultureInfo.CurrentCulture)
    };
}
