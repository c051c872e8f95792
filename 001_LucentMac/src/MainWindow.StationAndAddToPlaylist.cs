using System.ComponentModel;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;

using Lucent.Layout;
using Lucent.Library;
using Lucent.Mac.Streaming;
using Lucent.Mac.Windows;
using Lucent.Playlist;
using Lucent.Radio;
using Lucent.Streaming;

namespace Lucent.Mac;

public partial class MainWindow
{
    /// <summary>Shows the station's details under the title, and looks for the show on air now.</summary>
    private void UpdateStationStatus()
    {
        RadioStation? station = _station;
        // While another app is controlled, the title area belongs to that app's song, so the
        // station's details and live show are left alone.
        if (station is not null && _remote is null)
        {
            string details = StationDetails(station);
            if (TrackDetails.Text != details)
                TrackDetails.Text = details;
            CheckLiveShow(station);
        }
    }

    /// <summary>The station as a track: the song it says it plays, or the show on air, under the station's name.</summary>
    private Track? StationTrack()
    {
        RadioStation? station = _station;
        if (station is null)
            return null;
        (string? artist, string? title) = SplitSong(_radioStream?.NowPlaying ?? _liveShow?.Title);
        // The track is built once and kept until _stationTrack is cleared, as CheckLiveShow does
        // when the show changes. Later changes to the song or show are not picked up until then.
        return _stationTrack ??= Track.ForStation(station.StreamUrl, title ?? station.Name, artist ?? string.Empty,
            station.Name, station.Bitrate);
    }

    /// <summary>Splits "Artist - Title" into its artist and title; without the dash it is all title.</summary>
    private static (string? Artist, string? Title) SplitSong(string? song)
    {
        if (song is null)
            return (null, null);
        int dash = song.IndexOf(" - ", StringComparison.Ordinal);
        // A dash at index 0 would leave no artist, so the whole string counts as title. For "Abba
        // - SOS", dash is 4, the artist is "Abba", and dash + 3 skips the " - " to give "SOS".
        if (dash <= 0)
            return (null, song);
        return (song[..dash].Trim(), song[(dash + 3)..].Trim());
    }

    /// <summary>
    /// Created on first use and shared by the logo, cover and show picture lookups.
    /// </summary>
    private StationArt StationArt => _stationArt ??= new StationArt(StreamingHttp, 600);

    /// <summary>Draws the station's artwork again, from scratch.</summary>
    private void ShowStationArtwork()
    {
        if (_station is null)
            return;
        // Clearing what was last drawn makes ShowStation draw everything again instead of skipping
        // an unchanged picture.
        _shownStationArtwork = null;
        ShowStation();
    }

    /// <summary>Fetches the station's logo and shows it, if the station is still the one tuned to.</summary>
    private async void LoadStationLogo(RadioStation station)
    {
        try
        {
            byte[]? logo = await StationArt.LogoAsync(station, CancellationToken.None);
            // The fetch may finish after the user has tuned elsewhere, so a logo for an earlier
            // station is dropped. A missing logo keeps whatever _radioLogo already held.
            if (_station?.Id == station.Id && logo is not null)
            {
                _radioLogo = logo;
                ShowStation();
            }
        }
        catch (Exception) { }
    }

    /// <summary>Looks up the cover of the song the station is playing, dropping any lookup still running.</summary>
    private async void LookUpSongCover(RadioStation station, string? song)
    {
        // Cancelling the earlier lookup and recording the song before any await means a slow
        // answer for an old song can't land over the new one.
        _songCoverLookup?.Cancel();
        _songCoverFor = song;
        // The old cover is cleared at once, so it is not shown beside a song it doesn't belong to.
        _songCover = null;
        if (song is null)
            return;
        // The source is kept in a local so this call checks its own token, even after a newer call
        // has replaced _songCoverLookup.
        CancellationTokenSource lookup = _songCoverLookup = new CancellationTokenSource();
        (string? artist, string? title) = SplitSong(song);
        try
        {
            byte[]? cover = await StationArt.SongCoverAsync(artist ?? string.Empty, title ?? song, lookup.Token, null);
            // A cancelled lookup returns here even if a cover arrived, because a newer call now
            // owns _songCover.
            if (lookup.IsCancellationRequested)
                return;
            if (_station?.Id == station.Id && _songCoverFor == song && cover is not null)
            {
                _songCover = cover;
                ShowStation();
            }
        }
        catch (Exception) { }
    }

    /// <summary>Asks which show the station has on air, now and then, and shows it with its picture.</summary>
    private async void CheckLiveShow(RadioStation station)
    {
        // The order matters. Overlapping checks and checks within the station's interval stop
        // first. Stations the show lookup doesn't know come next. Stations that name their songs
        // are skipped while the stream is naming one.
        if (_liveShowChecking
            || DateTime.UtcNow - _liveShowCheckedAt < LiveShows.CheckEvery(station)
            || !LiveShows.Knows(station)
            || (LiveShows.SaysSongs(station) && _radioStream?.NowPlaying is not null))
            return;
        _liveShowChecking = true;
        // The time is stamped before the await, so a check that fails or throws still waits a full
        // interval before the next try.
        _liveShowCheckedAt = DateTime.UtcNow;
        try
        {
            _liveShows ??= new LiveShows(StreamingHttp);
            LiveShow? show = await _liveShows.NowAsync(station, CancellationToken.None);
            // An unchanged show returns without fetching its picture again or redrawing.
            if (_station?.Id != station.Id || show == _liveShow)
                return;
            byte[]? picture = null;
            string? address = show?.Picture;
            if (address is not null)
                picture = await StationArt.PictureAsync(address, CancellationToken.None);
            // The station is checked again because the picture fetch is a second await during
            // which the user may have tuned away.
            if (_station?.Id != station.Id)
                return;
            _liveShow = show;
            _liveShowPicture = picture;
            // Forces StationTrack to rebuild, so the new show's title replaces the cached one.
            _stationTrack = null;
            ShowStation();
            UpdateMediaControls();
        }
        catch (Exception) { }
        finally
        {
            // Cleared in finally so a failed check never blocks later ones.
            _liveShowChecking = false;
        }
    }

    private void StopRadio()
    {
        _tuning?.Cancel();
        _tuning = null;
        _radioStream = null;
    }

    /// <summary>Saves the queue a moment after it last changed.</summary>
    private void SaveQueueSoon()
    {
        // Nothing is saved before the saved queue has been restored, which would overwrite it with
        // an empty or partial queue. Nothing is saved while previewing either.
        if (!_queueRestored || _previewing)
            return;
        if (_queueSaveTimer is null)
        {
            _queueSaveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _queueSaveTimer.Tick += (_, _) => SaveQueue();
        }
        // Stopping and starting restarts the two-second wait. Edits one second apart keep putting
        // the save off until two quiet seconds pass.
        _queueSaveTimer.Stop();
        _queueSaveTimer.Start();
    }

    /// <summary>Writes the queue away, with the song playing — or else the one selected — as where it was.</summary>
    private void SaveQueue()
    {
        // A direct call stops any pending timer, so the same queue is not written twice.
        _queueSaveTimer?.Stop();
        if (!_queueRestored || _previewing)
            return;
        // -1 is saved when nothing is playing and nothing is selected.
        int index = _current is null ? -1 : _playlist.IndexOf(_current);
        if (index < 0 && _queue.PlaylistView.SelectedItem is PlaylistEntry selected)
            index = _playlist.IndexOf(selected);
        SavedQueue.Write(_playlist.Select(entry => entry.Track).ToList(), index);
    }

    /// <summary>The notice about the song, while it is still due to show.</summary>
    private string? SongNotice => DateTime.UtcNow < _songNoticeUntil ? _songNotice : null;

    public bool CanAddToRemotePlaylists => _remote?.Player is IRemotePlaylists;
    
    public bool ShowsAddToPlaylist => CanAddToRemotePlaylists || _remote?.Player.PlaylistsLimit is not null;

    public async Task<IReadOnlyList<RemotePlaylist>> RemotePlaylistsToAddToAsync(RemoteApp? app = null)
    {
        // Spotify playlists come from their own cached path, both when Spotify is controlled and
        // when it is asked for by name.
        if (Controls(app) ? _remote!.Player is SpotifyRemote : app == RemoteApp.Spotify)
            return await SpotifyPlaylistsToAddToAsync();
        IReadOnlyList<RemotePlaylist> found = [];
        // If there are no playlists to ask, found stays empty. Only an exception reaches the menu
        // as null.
        await WithRemotePlaylistsAsync(app, async playlists =>
            found = (await playlists.PlaylistsAsync(CancellationToken.None)).Where(playlist => playlist.CanAdd).ToList());
        return found;
    }

    /// <summary>
    /// A null app means whichever app is being controlled. A named app counts only when it is the
    /// controlled one.
    /// </summary>
    private bool Controls(RemoteApp? app) => _remote is not null && (app is null || _settings.RemoteApp == app);

    private string NameOf(RemoteApp? app) =>
        Controls(app) ? _remote!.Player.Name : app switch
        {
            RemoteApp.AppleMusic => "Apple Music",
            null => "the app",
            _ => app.Value.ToString(),
        };

    /// <summary>
    /// Fills the menu for adding a song to one of the app's playlists. The playlists are read when it opens
    /// and filled in after; when they can't be read it offers to connect the app, and when Lucent controls
    /// the app the top row makes a new playlist from the song.
    /// </summary>
    public async void FillAddToPlaylistMenu(MenuItem menu, RemoteTrack track, Action<string> notice,
        RemoteApp? app = null)
    {
        Avalonia.Controls.Control placeholder = new MenuItem { Header = "Searching for playlists…", IsEnabled = false };
        menu.Items.Add(placeholder);
        IReadOnlyList<RemotePlaylist>? playlists = null;
        try { playlists = await RemotePlaylistsToAddToAsync(app); }
        catch (Exception) { }
        // The menu may have been emptied or refilled while the playlists loaded. When the
        // placeholder is gone, this fill is stale and adds nothing.
        if (menu.Items.IndexOf(placeholder) < 0)
            return;
        menu.Items.Remove(placeholder);
        // Reaching this point with null means reading the playlists threw.
        if (playlists is null)
        {
            menu.Items.Add(new MenuItem { Header = $"Connect to {NameOf(app)}", Command = new RelayCommand(() => ConnectForPlaylists(menu, track, notice, app)) });
            return;
        }
        if (Controls(app))
        {
            MenuItem make = new() { Header = "New playlist…" };
            make.Click += (_, _) => MakeRemotePlaylist(track, notice, app);
            menu.Items.Add(make);
            menu.Items.Add(new Separator());
        }
        if (app == RemoteApp.Spotify && SpotifyAccount.Load() is null)
        {
            menu.Items.Add(new MenuItem { Header = "This Spotify application", IsEnabled = false });
            menu.Items.Add(new MenuItem { Header = "No Lucent login yet", IsEnabled = false });
            menu.Items.Add(new MenuItem { Header = "Sign in to link your playlists", Command = new RelayCommand(SignInToSpotifyAgain) });
        }
        else if (playlists.Count is 0)
            menu.Items.Add(new MenuItem { Header = $"No playlists in {NameOf(app)}", IsEnabled = false });
        else
        {
            foreach (RemotePlaylist playlist in playlists)
            {
                MenuItem item = new() { Header = playlist.Name };
                item.Click += (_, _) => AddToRemotePlaylist(playlist, track, notice, app);
                menu.Items.Add(item);
            }
        }
    }

    /// <summary>Makes a playlist from the song, asking for its name and taking the song into it first.</summary>
    private async void MakeRemotePlaylist(RemoteTrack track, Action<string> notice, RemoteApp? app)
    {
        string name = NameOf(app);
        string? typed = await PromptWindow.AskAsync(this, "New playlist",
            $"Lucent makes it in {name}, with {track.Title} in it.", "Create", "", answer =>
                answer.Trim().Length is 0 ? "Type a name for the playlist." : null);
        string? title = typed?.Trim();
        if (string.IsNullOrEmpty(title))
            return;
        try
        {
            RemotePlaylist? made = null;
            bool done = await WithRemotePlaylistsAsync(app, async playlists =>
            {
                // If the app can't make playlists, made stays null and done is still true, so no
                // notice is shown.
                if (playlists is not IRemotePlaylistMaker maker)
                    return;
                made = await maker.MakePlaylistAsync(title, CancellationToken.None);
                await playlists.AddToPlaylistAsync(made, track, CancellationToken.None);
            });
            if (!done)
            {
                notice($"Sign in to {name} from the Add music menu to make playlists there.");
                return;
            }
            if (made is not null)
            {
                notice($"Added {track.Title} to {made.Name}.");
                // Drops the cached Spotify playlists so the new playlist shows up the next time
                // they are read.
                _spotifyPlaylists = null;
                _libraryWindow.RemotePlaylistsChanged();
            }
        }
        catch (Exception exception)
        {
            notice(exception is RemoteProblem ? exception.Message : $"Lucent couldn't make the playlist in {name}.");
        }
    }

    /// <summary>
    /// Adds the song to one of the app's playlists. When it is already there it says so, unless — outside the
    /// liked songs — the user answers that it should be added again.
    /// </summary>
    private async void AddToRemotePlaylist(RemotePlaylist playlist, RemoteTrack track, Action<string> notice, RemoteApp? app)
    {
        string name = NameOf(app);
        try
        {
            bool done = await WithRemotePlaylistsAsync(app, async playlists =>
            {
                bool already = false;
                // If the check fails, the song is treated as not in the playlist and is added.
                try { already = await playlists.ContainsAsync(playlist, track, CancellationToken.None); }
                catch (Exception) { }
                if (already)
                    already = playlist.IsLiked || !await AskAddAgainAsync(playlist, track);
                if (already)
                {
                    notice($"{track.Title} is already in {playlist.Name}.");
                    return;
                }
                await playlists.AddToPlaylistAsync(playlist, track, CancellationToken.None);
                notice($"Added {track.Title} to {playlist.Name}.");
            });
            if (!done)
                notice($"Sign in to {name} from the Add music menu to add {track.Title}.");
        }
        catch (Exception exception)
        {
            notice(exception is RemoteProblem problem ? problem.Message : $"Lucent couldn't reach {name} to add {track.Title}.");
        }
    }

    /// <summary>Sets the Spotify login aside and goes back to controlling this computer's Spotify application.</summary>
    private void SignInToSpotifyAgain()
    {
        if (_settings.RemoteApp == RemoteApp.Spotify)
            StopControllingRemote(false);
        SpotifyAccount.Clear();
        SpotifyAccountChanged();
        ConnectRemote(RemoteApp.Spotify, true);
        UpdateSourcesPanel();
    }

    /// <summary>Asks before adding a song to a playlist it is already in.</summary>
    private async Task<bool> AskAddAgainAsync(RemotePlaylist playlist, RemoteTrack track) =>
        await MessageWindow.ShowAsync(this, $"{track.Title} is already in {playlist.Name}. Add it again?",
                "Already added", MessageButtons.YesNo) == MessageResult.Yes;

    /// <summary>Copies a track's link — or the track and its link together — to the clipboard, and says which one it copied.</summary>
    public async void CopySongLink(RemoteTrack track, bool withTitle, Action<string> notice, RemoteApp? app = null)
    {
        // With no app named and none controlled, there is nowhere to find a link.
        if (!Controls(app) && app is null)
            return;
        string? link = null;
        try
        {
            link = Controls(app)
                ? await SongLinks.FindAsync(StreamingHttp, _remote!.Player, track)
                : app == RemoteApp.Spotify ? SpotifyRemote.LinkOf(track)
                : app == RemoteApp.AppleMusic ? await MusicLinkAsync(track) : null;
        }
        catch (Exception) { }
        string text = string.IsNullOrEmpty(track.Artist) ? track.Title : $"{track.Title} by {track.Artist}";
        // Copying the link alone needs a link. Copying with the title can still go ahead with just
        // the text.
        if (link is null && !withTitle)
        {
            notice($"Lucent couldn't find a link to {track.Title}.");
            return;
        }
        try
        {
            if (Clipboard is { } clipboard)
            {
                // For example, with a title, an artist and a link, the text is "Title by Artist",
                // then a newline, then the link.
                await clipboard.SetTextAsync(!withTitle ? link! : link is null ? text : $"{text}\n{link}");
                notice(link is null
                    ? $"Copied {track.Title}. Lucent couldn't find a link to it."
                    : $"Copied the link to {track.Title}.");
            }
        }
        catch (Exception)
        {
            notice("Lucent couldn't copy the link. Try again in a moment.");
        }
    }

    /// <summary>Apple Music's link for the song, looked up in its catalogue.</summary>
    private async Task<string?> MusicLinkAsync(RemoteTrack track)
    {
        // Tries the catalogue's own match first, then a lookup by title and artist for an id, then
        // the song's collection page.
        string? link = await AppleMusicCatalog.MusicLinkAsync(StreamingHttp, track);
        if (link is not null)
            return link;
        string? id = await Lucent.Streaming.AppleMusicLookup.IdForAsync(StreamingHttp, track.Title, track.Artist);
        link = await AppleMusicCatalog.LinkForAsync(StreamingHttp, id);
        if (link is not null)
            return link;
        AppleMusicSong? song = await Lucent.Streaming.AppleMusicLookup.FindAsync(StreamingHttp, track.Title, track.Artist);
        return string.IsNullOrEmpty(song?.CollectionViewUrl) ? null : LibraryPage.AsMusicAppLink(song.CollectionViewUrl);
    }

    /// <summary>Shows the now-playing menu's items for the song the app is playing, and fills its Add to Playlist menu.</summary>
    private void OnNowPlayingMenuOpening(object? sender, CancelEventArgs e)
    {
        RemoteTrack? track = _remote?.State?.Track;
        _menuTrack = track;
        NowPlayingEditItem.IsVisible = _remote is null;
        NowPlayingShareItem.IsVisible = track is not null;
        NowPlayingAddItem.IsVisible = track is not null && ShowsAddToPlaylist;
        // This only applies while an app is controlled. With the station playing, the menu still
        // opens, for its edit item.
        if (_remote is not null && track is null)
        {
            e.Cancel = true;  // nothing is playing for the menu items below to be about
            return;
        }
        if (track is not null && ShowsAddToPlaylist)
            FillAddToPlaylistMenu(NowPlayingAddItem, track, AlertChange);
    }

    private void OnNowPlayingCopyLink(object? sender, RoutedEventArgs e)
    {
        if (_menuTrack is not null)
            CopySongLink(_menuTrack, false, AlertChange);
    }

    private void OnNowPlayingCopySongAndLink(object? sender, RoutedEventArgs e)
    {
        if (_menuTrack is not null)
            CopySongLink(_menuTrack, true, AlertChange);
    }

    /// <summary>Whether the tiles are drawn into the player's own window rather than into separate ones.</summary>
    private bool InSingleWindow => _singleFrame is not null;

    /// <summary>
    /// How wide the column the player sits in is — the player's own width on its own, and its pane's width
    /// once the tiles share the window.
    /// </summary>
    internal double PlayerColumnWidth => InSingleWindow ? PlayerPaneWidth : Bounds.Width;

    /// <summary>How wide the player's own room in the single window is, at the player's scale.</summary>
    private double PlayerPaneWidth => PlayerWidth * PlayerScale;

    /// <summary>
    /// Hands the Window menu and the other windows what they need to ask about and work the single window,
    /// and follows windows being shown or hidden.
    /// </summary>
    private void SetUpSingleWindow()
    {
        SingleWindow.IsOn = () => InSingleWindow;
        SingleWindow.IsAvailable = () => !IsClassic;
        SingleWindow.Toggle = ToggleSingleWindow;
        SingleWindow.PaneOf = window =>
            _panes.TryGetValue(window, out Pane? pane) ? pane.Box : null;
        SingleWindow.TakeOut = TakeOutOfSingleWindow;
        SingleWindow.PutBack = PutBackInSingleWindow;
        SingleWindow.DragPanel = StartPanelDrag;
        Visual.IsVisibleProperty.Changed.AddClassHandler<Window>((window, _) => OnWindowShownOrHidden(window));
    }

    /// <summary>A command wired to put the windows in one window and back out of it.</summary>
    private void OnToggleSingleWindow(object? sender, RoutedEventArgs e) => ToggleSingleWindow();

    /// <summary>Puts the panels in the player's own window, or lets them go back to windows of their own.</summary>
    public void ToggleSingleWindow()
    {
        if (InSingleWindow)
            LeaveSingleWindow();
        else
            EnterSingleWindow();
    }

    /// <summary>Whether a window can be given a pane in the single window — one whose tile is of a kind that takes one.</summary>
    private static bool Hostable(Window window) =>
        TileKindOf(window) is { } kind and not TileKind.Player;

    /// <summary>Puts each panel that has one in the player's own window, and shows the ones that were open there.</summary>
    private void EnterSingleWindow()
    {
        if (InSingleWindow || IsShuttingDown)
            return;
        if (IsClassic)
        {
            Toast.Show(this, "Single window works with Lucent's own look, not a classic skin");
            return;
        }
        // Full screen is left, minimized windows are restored and placements are saved before
        // anything moves, so leaving the single window can put windows back where they were.
        LeaveLucentFullScreen(true);
        RestoreAllWindows();
        SavePlacements();
        // Taken once, before hosting changes which windows stand alone.
        List<(string Id, Window Window)> tiled = TiledWindows().Where(entry => Hostable(entry.window)).ToList();
        // the window's place on the screen — remembered from last time, or made around the panels as they are
        Rect area = Placement.WorkArea(this);
        TileRect screen = new(area.X, area.Y, area.Width, area.Height);
        // A saved place counts only with a positive size, and it is pulled onto the current work
        // area. Otherwise the frame is fitted around the panels where they stand.
        TileRect frame = _settings.SingleWindowPlace is { Width: > 0, Height: > 0 } place
            ? SingleWindowLayout.OnScreen(new TileRect(place.Left, place.Top, place.Width, place.Height), screen)
            : SingleWindowLayout.Around(tiled.Select(entry => Where(entry.Window)).ToList(), screen);
        Panel screenRoot = PlayerRoot;
        Lend(this);
        // The title bar must leave WindowRoot before it can become the child of the new header.
        WindowRoot.Children.Remove(TitleBar);   // the title bar goes to the top of the single window
        _header = new Border { Child = TitleBar };
        _paneArea = new Canvas { ClipToBounds = true };
        Grid.SetRow(_paneArea, 1);
        _singleFrame = new Grid { RowDefinitions = new RowDefinitions("Auto,*"), Children = { _header, _paneArea } };
        // The player keeps its scaled width as the first pane in the canvas.
        screenRoot.Width = PlayerPaneWidth;
        _paneArea.Children.Add(screenRoot);
        Content = _singleFrame;
        _paneArea.SizeChanged += OnPaneAreaSizeChanged;
        // the panels sit in this window now, so there is nothing for the link button and its locks to link
        LinkToggle.IsVisible = false;
        foreach (LockButton bolt in TitleButtons.Children.OfType<LockButton>())
            bolt.IsVisible = false;
        // The window's size now comes from the frame, not from the player's content, so fixed
        // sizing and width limits are lifted.
        SizeToContent = SizeToContent.Manual;
        MaxWidth = double.PositiveInfinity;
        MinWidth = 0;
        CanResize = true;
        FreeShape();
        _settings.SingleWindow = true;
        _settings.LucentFullScreen = false;
        // Only panels that were open get panes. Hidden ones stay out until shown.
        foreach ((string _, Window window) in tiled.Where(entry => entry.Window.IsVisible))
            Host(window, false);
        // The window is placed and sized after hosting, then the tiles are laid out again for the
        // new size.
        Placement.MoveTo(this, frame.Left, frame.Top);
        Width = frame.Width;
        Height = frame.Height;
        RetileSoon(true);
        _settings.Save();
    }
}
