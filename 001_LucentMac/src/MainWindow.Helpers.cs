/*
 * Helpers behind the main window's menus, drag-and-drop and layout. One-shot Opened handlers let
 * windows be put away or moved only after they open. Sound and crossfade changes set a field in
 * _settings and then hand off to ChangeSound or ChangeCrossfade. Picked or dropped files and
 * folders go through LoadPathsAsync and then into the play queue or a saved playlist. The update
 * check uses a flag and the disabled button to keep a second check from starting while one runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Lucent.Layout;
using Lucent.Mac.Updates;
using Lucent.Playlist;
using Lucent.Settings;
using Lucent.Streaming;
using Lucent.Visualizer;

namespace Lucent.Mac;

public partial class MainWindow : Window
{
	// ----- stacked windows -----

	/// <summary>The lowest edge, less what the windows in the stack could give up by shrinking to their minimum height.</summary>
	private static double LowestAfterShrinking(Dictionary<Window, Rect> places, double lowest, List<Window> stack) =>
		lowest - stack.Sum(window => Math.Max(0, places[window].Height - Math.Max(window.MinHeight, 1)));

	/// <summary>Whether a window that is in neither the column nor the stack sits right on top of the stack and lines up
	/// with <paramref name="window"/>.</summary>
	private static bool SitsOnTop(KeyValuePair<Window, Rect> entry, ICollection<Window> column, List<Window> stack, Dictionary<Window, Rect> places, Window window) =>
		!column.Contains(entry.Key) && !stack.Contains(entry.Key)
		&& Math.Abs(entry.Value.Bottom - places[stack[^1]].Y) < 2
		&& Math.Abs(entry.Value.X - places[window].X) < 2
		&& Math.Abs(entry.Value.Width - places[window].Width) < 2;

	/// <summary>Put a window away as soon as it has opened, if it is still one of the panes.</summary>
	private void PutAwayWhenOpened(Window window)
	{
		// Removes itself first, so it runs for the first Opened only. _panes is checked at that
		// point because the window may have stopped being a pane before it opened.
		void Opened(object? sender, EventArgs e)
		{
			window.Opened -= Opened;
			if (_panes.ContainsKey(window)) PutAway(window);
		}
		window.Opened += Opened;
	}

	/// <summary>Move a window back to where it was saved once it has opened.</summary>
	private static void MoveWhenOpened(Window window, WindowBounds saved)
	{
		// Waits for Opened before moving, and unhooks itself so later Opened events leave the
		// window where it is.
		void Opened(object? sender, EventArgs e)
		{
			window.Opened -= Opened;
			Lucent.Mac.Windows.Placement.MoveTo(window, saved.Left, saved.Top);
		}
		window.Opened += Opened;
	}

	// ----- dividers -----

	/// <summary>Light a divider's grip under the pointer, and end a drag when the grip loses the pointer.</summary>
	private void HighlightGrip(Border grip)
	{
		// Falls back to DodgerBlue when the theme has no AccentBrush.
		grip.PointerEntered += (_, _) => grip.Background = ThemeBrush("AccentBrush") ?? Brushes.DodgerBlue;
		// The grip being dragged stays lit after the pointer leaves it, because a drag can run
		// past the grip's edges.
		grip.PointerExited += (_, _) => { if (_dividerDrag?.Grip != grip) grip.Background = Brushes.Transparent; };
		// Losing capture ends any divider drag, so a drag cannot outlive the pointer.
		grip.PointerCaptureLost += (_, _) => EndDividerDrag();
	}

	/// <summary>
	/// Keeps only the dividers that shown.Is does not match.
	/// </summary>
	private static IEnumerable<PanelDivider> OtherThan(IEnumerable<PanelDivider> dividers, DividerLine shown) =>
		dividers.Where(divider => !shown.Is(divider));

	// ----- sound -----

	private void AddOutputDevice(MenuItem menu, string label, string id)
	{
		// The item starts checked only when its id equals the saved OutputDevice.
		var item = new MenuItem { Header = label, ToggleType = MenuItemToggleType.CheckBox, IsChecked = _settings.OutputDevice == id };
		// Each item keeps its own id, which ChangeSound then applies.
		item.Click += (_, _) => ChangeSound(() => _settings.OutputDevice = id);
		menu.Items.Add(item);
	}

	private void SetExclusiveOutput(bool on) => ChangeSound(() => _settings.ExclusiveOutput = on);

	private void ChooseCrossfade(int seconds)
	{
		// Picking a length also turns crossfade on. For example, ChooseCrossfade(5) sets
		// CrossfadeSeconds to 5 and Crossfade to true before ChangeCrossfade runs.
		_settings.CrossfadeSeconds = seconds;
		_settings.Crossfade = true;
		ChangeCrossfade();
	}

	// ----- playlists -----

	/// <summary>Ask for a name and start a new playlist with the song in it.</summary>
	private async void AddSongToNewPlaylist(Track track, RemoteTrack song, Action<string> notice)
	{
		var name = await AskForPlaylistName(this, "New playlist", "A Lucent playlist, with " + song.Title + " in it. Files and Spotify songs can go in it together.", "Create", "");
		// A null name ends here with no notice. The notice also appears only when SavePlaylist
		// returns true.
		if (name != null && SavePlaylist(() => SavedPlaylists.Write(name, new[] { track })))
			notice($"Added {song.Title} to {name}.");
	}

	private void AddSongToPlaylist(string name, Track track, RemoteTrack song, Action<string> notice)
	{
		// Append adds the one track to the named playlist. Nothing is reported unless SavePlaylist
		// succeeds.
		if (SavePlaylist(() => SavedPlaylists.Append(name, new[] { track })))
			notice($"Added {song.Title} to {name}.");
	}

	/// <summary>
	/// Returns the fetch without running it. It cannot be cancelled.
	/// </summary>
	private static Func<SpotifyRemote, Task<RemoteList>> SongsOf(RemotePlaylist playlist) =>
		spotify => spotify.SongsAsync(playlist, CancellationToken.None);

	// ----- the visualizer -----

	private static Func<int, bool> NamedIn(IReadOnlyCollection<string> names, IReadOnlyList<PresetSource> presets) =>
		index => names.Contains(presets[index].Name, StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Builds a click handler that holds value and passes it to choose inside ChangeGraphics.
	/// </summary>
	private EventHandler<RoutedEventArgs> ChooseGraphics<T>(T value, Action<T> choose) where T : struct, Enum =>
		(_, _) => ChangeGraphics(() => choose(value));

	// ----- adding music -----

	private async void AddDropped(IEnumerable<string> paths, Window over)
	{
		// Only what TakeDroppedSkins returns goes on to be loaded.
		await AddPathsAsync(TakeDroppedSkins(paths), over);
	}

	private async void AddMusic(Window owner)
	{
		var files = await PickMusicFiles(owner, "Add music and videos");
		// A cancelled or empty pick adds nothing.
		if (files == null || files.Count <= 0) return;
		await AddPathsAsync(files, owner);
	}

	private async void AddMusicToPlaylist(Window owner, string name)
	{
		var files = await PickMusicFiles(owner, "Add songs to " + name);
		if (files == null || files.Count <= 0) return;
		await AddPathsToPlaylistAsync(name, files, owner);
	}

	private async void AddMusicFolder(Window owner)
	{
		var folders = await owner.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
		{
			Title = "Add a music folder",
			AllowMultiple = true
		});
		if (folders.Count <= 0) return;
		// Folders without a local path are dropped by OfType<string>.
		await AddPathsAsync(folders.Select(folder => folder.TryGetLocalPath()).OfType<string>(), owner);
	}

	private async Task AddPathsAsync(IEnumerable<string> paths, Window over)
	{
		// A null result from LoadPathsAsync leaves the queue unchanged.
		var tracks = await LoadPathsAsync(paths.ToList(), over, "Added");
		if (tracks != null) AddToQueue(tracks);
	}

	private async Task AddPathsToPlaylistAsync(string name, IReadOnlyList<string> paths, Window over)
	{
		var tracks = await LoadPathsAsync(paths, over, "Read");
		if (tracks == null) return;
		// A null result stops silently, but an empty one tells the user that nothing was found.
		if (tracks.Count == 0)
		{
			Lucent.Mac.Windows.Toast.Show(over, "No music found there");
			return;
		}
		AddToSavedPlaylist(name, tracks, over);
	}

	// ----- updates -----

	private async void CheckForUpdates()
	{
		// A second call while a check is running returns at once.
		if (_checkingForUpdates) return;
		_checkingForUpdates = true;
		CheckUpdatesButton.IsEnabled = false;
		ShowUpdateStatus("Checking for updates…", false);
		var result = await _updater.CheckNowAsync();
		_checkingForUpdates = false;
		CheckUpdatesButton.IsEnabled = true;
		// The status is marked as ready only when the outcome is Ready.
		ShowUpdateStatus(UpdateStatus(result), result.Outcome == UpdateCheckOutcome.Ready);
	}
}
