using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Lucent.ClassicSkins;
using Lucent.Mac.Windows;
using System;
using System.IO;
using System.Linq;

namespace Lucent.Mac;

// The classic skin player. While it's worn, the modern player window steps
// aside and the classic one shows in its place. The tracks, queue and
// transport are all shared, so the two look at the same playlist.
public partial class MainWindow
{
	// Gives the skinned player the strip of Lucent buttons under it, and takes
	// the modern player out of the way.
	private void ApplyClassicSkin()
	{
		// Wearing a classic skin leaves single-window mode first, so the classic player is shown
		// as its own window rather than folded into another.
		if (_settings.ClassicSkin is not null)
			LeaveSingleWindow();

		if (_settings.ClassicSkin is null)
		{
			// Back to Lucent's own player. The classic one is set aside, not
			// thrown away, and the toolbar with it, so going back and forth
			// keeps both as they were.
			if (_classicPanel is not null)
			{
				// Hidden rather than removed, so the view, its menu and its toolbar survive for
				// the next time a skin is put on.
				_classicPanel.IsVisible = false;
				// Runs only when the panel exists, since the buttons can only be in the classic
				// strip once it has been built.
				MoveLucentButtons(toClassic: false);
			}

			LucentPlayer.IsVisible = true;
			// The modern player's size is put back before the window stops sizing itself to the
			// classic player.
			ApplyPlayerSize();
			Topmost = false;

			// The other windows go back to Lucent's own frames too.
			SkinOtherWindows(null);
			return;
		}

		// Built once, on the first skin put on; later skin changes only swap the skin on the same
		// view.
		if (_classicView is null)
		{
			_classicView = new ClassicPlayerView(new ClassicPlayer(ClassicSkinLibrary.Default, _player.Capture));
			_classicView.Player.Command += OnClassicCommand;
			// The classic player reports a seek as a fraction of the track, so 0.5 on a 4:00 track
			// seeks to 2:00.
			_classicView.Player.SeekRequested += fraction => SeekTo(ShownDuration * fraction);
			_classicView.Player.VolumeChanged += volume => VolumeSlider.Value = volume;
			_classicView.Player.BalanceChanged += SetBalance;

			// Its own right-click menu, rebuilt each time it opens.
			var menu = new MenuFlyout();
			// Built once now as well: the flyout's panel shows the list its items hold when it is
			// first made, before the first opening, and an empty menu has none yet.
			BuildClassicMenu(menu);
			// Rebuilt on every opening, so the checked skin, double size and always on top reflect
			// the state at that moment.
			menu.Opening += (_, _) => BuildClassicMenu(menu);
			_classicView.ContextFlyout = menu;

			// Under the classic player, a strip for Lucent's own buttons. It
			// keeps Lucent's own colours, so the buttons match the window frame.
			_classicToolbar = new Border
			{
				BorderThickness = new Thickness(1, 0, 1, 1),
				Padding = new Thickness(4, 3),

				Child = new WrapPanel(),
			};

			// Bound rather than read once, so the strip follows a change of Lucent's theme while
			// it shows.
			_classicToolbar.Bind(Border.BackgroundProperty,
				_classicToolbar.GetResourceObservable("TitleBarBrush"));

			_classicToolbar.Bind(Border.BorderBrushProperty,
				_classicToolbar.GetResourceObservable("WindowFrameBrush"));

			_classicPanel = new StackPanel();

			_classicPanel.Children.Add(_classicView);
			_classicPanel.Children.Add(_classicToolbar);

			// In with the modern player, so the two take the same place and
			// one or the other shows.
			PlayerRoot.Children.Add(_classicPanel);
		}

		// A skin change with the classic player already showing comes straight here and only swaps
		// the skin.
		_classicView.Player.Skin = ClassicSkinLibrary.Load(_settings.ClassicSkin);

		// Set after the skin is loaded, because this also hands the new skin to the other windows.
		SetClassicZoom();

		_classicPanel.IsVisible = true;
		// Moving a second time is harmless, since the move does nothing when the buttons are
		// already in the strip.
		MoveLucentButtons(toClassic: true);

		LucentPlayer.IsVisible = false;
		ApplyPlayerSize();

		// The window takes its size from the classic player rather than the
		// modern one, and fits itself around it.
		SizeToContent = SizeToContent.WidthAndHeight;

		// Straight away, rather than waiting for the timer to get to it.
		SyncClassicPlayer();
	}

	// How big the player, and the strip of Lucent buttons under it, are drawn.
	private void SetClassicZoom()
	{
		// Double size draws everything at twice the skin's pixels, 2 here and 1 otherwise.
		var zoom = _settings.ClassicDoubleSize ? 2 : 1;

		_classicView.Zoom = zoom;

		// The toolbar is as wide as the classic player.
		_classicToolbar.Width = 275 * zoom;

		SkinOtherWindows(_classicView.Player.Skin);
	}

	// Hands the classic skin out to the other windows as well, or takes it
	// back from them when there is none.
	private void SkinOtherWindows(ClassicSkin? skin)
	{
		var zoom = _settings.ClassicDoubleSize ? 2 : 1;

		// Kept on the window type as well, so an equalizer opened later picks the skin up; null
		// when there is no skin.
		EqualizerWindow.ClassicSkin = skin is null ? null : (skin, zoom);
		EqualizerWindow.Current?.SetClassicSkin(skin, zoom);
		_queue.SetClassicSkin(skin, zoom);

		// Stored before the windows are framed, since framing reads the skin from here and not
		// from the argument.
		_framedSkin = skin;

		if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
		{
			// Copied to a list first, so framing a window can't disturb the collection being
			// walked.
			foreach (var window in lifetime.Windows.ToList())
			{
				FrameInSkin(window);
			}
		}

		// The class handler is added only once for the app's life; after that it reads the skin
		// from the field, so a later change of skin needs no new handler.
		if (_framesWindowsAsTheyOpen)
			return;

		_framesWindowsAsTheyOpen = true;

		// And ones opened from now until the skin changes again.
		Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) =>
		{
			// With no skin worn, windows opened later keep Lucent's own frame.
			if (_framedSkin is not null)
				FrameInSkin(window);
		});
	}

	private void FrameInSkin(Window window)
	{
		var title = FramedTitle(window);

		// Windows with no classic title are left in the frame Lucent gave them.
		if (title is not null)
		{
			ClassicWindowSkin.Apply(window, title, _framedSkin, _settings.ClassicDoubleSize ? 2 : 1);
		}
	}

	// What a window calls itself in the player's own way of framing it, or
	// null when it keeps the frame Lucent gave it.
	private static string? FramedTitle(Window window) => window switch
	{
		VisualizerWindow => "Visuals",
		LibraryWindow => "Library",
		ArtworkWindow => "Artwork",
		AnalyzerWindow => "Analyzer",
		RadioWindow => "Radio",
		VideoWindow => "Video",
		EditorWindow => "Editor",
		_ => null,
	};

	// Runs a classic player command from elsewhere, as if its button had
	// been clicked.
	internal void RunClassicCommand(ClassicCommand command) => OnClassicCommand(command);

	// Moves the Lucent buttons into the strip under the classic player, and
	// back to the title bar when it's taken off.
	private void MoveLucentButtons(bool toClassic)
	{
		var host = (WrapPanel)_classicToolbar.Child!;

		// Already in the right place means there is nothing to move, which is
		// what a skin change that leaves the classic player in charge asks for.
		if (toClassic == (TitleButtons.Parent == host))
			return;

		if (toClassic)
		{
			// Each control has to leave its old parent before it can be added to the strip, or
			// adding it would fail.
			WindowTogglesHome.Children.Remove(WindowToggles);
			TitleBar.Children.Remove(TitleButtons);

			host.Children.Add(WindowToggles);
			host.Children.Add(TitleButtons);
		}
		else
		{
			// Clearing the strip takes both controls out of it before they go back to their homes.
			host.Children.Clear();

			WindowTogglesHome.Children.Add(WindowToggles);
			TitleBar.Children.Add(TitleButtons);
		}
	}

	// On the player's timer, while the classic player shows and the window
	// isn't minimised.
	private void TickClassicPlayer()
	{
		if (!IsClassic || WindowState == WindowState.Minimized)
			return;

		// While a skin is being previewed, the classic view keeps the preview and isn't
		// overwritten from the playlist.
		if (!_previewing)
			SyncClassicPlayer();

		// Ticked on every timer pass, preview or not, so the classic player's display keeps
		// moving.
		_classicView.Tick();

		var player = _classicView.Player;
		_queue.ShowClassicState(player.PlayState, player.Position, player.Duration, player.ShowRemaining);
	}

	// Puts what is playing, and how, onto the classic player.
	private void SyncClassicPlayer()
	{
		var player = _classicView.Player;
		var hasTrack = ShownHasTrack;
		var playing = ShownIsPlaying;

		// Paused means a track loaded past its start; a loaded track at zero that isn't playing
		// reads as stopped.
		player.PlayState = playing
			? ClassicPlayState.Playing
			: hasTrack && ShownPosition > TimeSpan.Zero
				? ClassicPlayState.Paused
				: ClassicPlayState.Stopped;

		player.Position = ShownPosition;
		player.Duration = ShownDuration;
		player.CanSeek = hasTrack && ShownDuration > TimeSpan.Zero;
		player.ShowRemaining = _settings.ShowRemainingTime;
		player.Title = NowPlayingText.Text ?? string.Empty;

		// Only a track played here says what it is made of.
		var track = _remote is null ? _current?.Track : null;

		player.Kbps = track?.Bitrate ?? 0;
		player.SampleRate = track?.SampleRate ?? 0;
		// With no channel count known, a loaded track is shown as stereo and no track as none.
		player.Channels = track?.Channels ?? (hasTrack ? 2 : 0);
		player.Volume = VolumeSlider.Value;
		player.Balance = _settings.Balance;
		player.Shuffle = ShownShuffle;
		player.Repeat = ShownRepeat != default;
		player.EqualizerOpen = OpenEqualizerWindow is not null;
		player.PlaylistOpen = _queue.IsVisible;
		player.AlwaysOnTop = Topmost;
		player.DoubleSize = _settings.ClassicDoubleSize;
		player.IsActive = IsActive;
		player.Visualizer = _settings.Meter;
	}

	// A button on the classic player, or a pick off its menu.
	private void OnClassicCommand(ClassicCommand command)
	{
		switch (command)
		{
			case ClassicCommand.Previous: PlayPrevious(); break;

			case ClassicCommand.Play:
				// Play while playing starts the track again rather than pausing it.
				if (ShownIsPlaying)
					// Play while playing starts the track again.
					SeekTo(TimeSpan.Zero);
				else
					TogglePlayPause();
				break;

			// With nothing loaded, there is nothing to pause.
			case ClassicCommand.Pause when ShownHasTrack: TogglePlayPause(); break;
			case ClassicCommand.Pause: break;

			case ClassicCommand.Stop: StopPlayback(); break;

			case ClassicCommand.Next: PlayNext(wrap: true); break;

			case ClassicCommand.Open: AddFilesFromDialog(this); break;

			case ClassicCommand.Shuffle: ToggleShuffle(); break;
			case ClassicCommand.Repeat: CycleRepeat(); break;

			case ClassicCommand.Equalizer: ToggleEqualizer(); break;
			case ClassicCommand.Playlist: ToggleWindow(_queue); break;

			case ClassicCommand.Visuals: ToggleWindow(_visuals); break;

			case ClassicCommand.Menu:
				// Options opens the same right-click menu at the pointer.
				if (_classicView?.ContextFlyout is MenuFlyout menu)
					menu.ShowAt(_classicView, showAtPointer: true);
				break;

			case ClassicCommand.Minimize: WindowState = WindowState.Minimized; break;

			case ClassicCommand.Shade:
				// Shaded hides Lucent's toolbar as well, so only the thin shaded strip shows.
				_classicView.Player.IsShaded = !_classicView.Player.IsShaded;
				_classicToolbar.IsVisible = !_classicView.Player.IsShaded;
				break;

			case ClassicCommand.Close: Close(); break;

			case ClassicCommand.ToggleTimeMode: ToggleRemainingTime(); break;

			case ClassicCommand.CycleVisualizer: CycleMeter(); break;

			case ClassicCommand.AlwaysOnTop: Topmost = !Topmost; break;

			case ClassicCommand.TrackInfo: OnNowPlayingEditInfo(this, new RoutedEventArgs()); break;

			case ClassicCommand.DoubleSize: ToggleClassicDoubleSize(); break;
		}
	}

	// From the classic player's balance slider, kept in the settings and
	// handed to the player's equalizer.
	private void SetBalance(double balance)
	{
		_settings.Balance = balance;
		_player.Equalizer.Balance = balance;
	}

	// Specifically the classic player's size, so the window Lucent is drawn
	// in is left alone.
	private void ToggleClassicDoubleSize()
	{
		_settings.ClassicDoubleSize = !_settings.ClassicDoubleSize;
		_settings.Save();

		if (_classicView is not null)
		{
			// The windows docked under the player follow its new size.
			KeepWindowsDocked(SetClassicZoom);
		}
	}

	// Puts on a skin by name, or Lucent's own player for null.
	private void ChooseClassicSkin(string? name)
	{
		_settings.ClassicSkin = name;
		_settings.Save();

		// Putting on or taking off a skin changes the player's height, so the docked windows are
		// moved with it.
		KeepWindowsDocked(ApplyClassicSkin);
		// The swatches are rebuilt so the checked one matches the new choice.
		BuildClassicSkinSwatches();
	}

	// Keeps the windows docked under the player docked to it when its height
	// changes: they are moved to its new bottom edge, and the last one keeps
	// ending where it did.
	private void KeepWindowsDocked(Action change)
	{
		// When full screen or not in its normal state, the window's edges say nothing about where
		// docked windows are, so they are tiled afterwards instead.
		if (_settings.LucentFullScreen || WindowState != WindowState.Normal)
		{
			change();
			TileSoon();
			return;
		}

		// Where the column under the player ends before the change.
		var column = ColumnUnderPlayer(Top + ActualHeight);

		// The column ends at the last window's bottom edge, or 0 when nothing is docked.
		var bottom = column.Count > 0
			? Placement.Top(column[^1]) + Placement.SizeOf(column[^1]).Height
			: 0;

		change();

		// Once the layout has caught up with the new size.
		Avalonia.Threading.Dispatcher.UIThread.Post(() =>
		{
			// The window may have closed or changed state in the meantime, and then the old column
			// no longer applies.
			if (IsShuttingDown || WindowState != WindowState.Normal)
				return;

			var top = Top + ActualHeight;

			for (var index = 0; index < column.Count; index++)
			{
				var window = column[index];

				Placement.SetTop(window, top);

				// The last window is stretched or shrunk to end where it did. With the player 100
				// taller it gets 100 shorter, but never below its minimum height.
				if (index == column.Count - 1 && window.CanResize)
				{
					window.Height = Math.Max(window.MinHeight, bottom - top);
				}

				top += Placement.SizeOf(window).Height;
			}
		}, Avalonia.Threading.DispatcherPriority.Background);
	}

	// Rebuilt each time it opens, so what is checked is up to date.
	private void BuildClassicMenu(MenuFlyout menu)
	{
		menu.Items.Clear();

		var skins = new MenuItem { Header = "Skins" };

		foreach (var name in ClassicSkinLibrary.Names())
		{
			var item = new MenuItem
			{
				Header = name,
				ToggleType = MenuItemToggleType.CheckBox,

				IsChecked = string.Equals(name,
					_settings.ClassicSkin, StringComparison.OrdinalIgnoreCase),
			};

			item.Click += (_, _) => ChooseClassicSkin(name);
			skins.Items.Add(item);
		}

		skins.Items.Add(new Separator());
		skins.Items.Add(MenuItemFor("Import a skin…", ImportClassicSkin));
		skins.Items.Add(MenuItemFor("Find more skins online", OpenSkinMuseum));

		// The skin in use can be removed, unless it is the one Lucent comes with.
		var put = _settings.ClassicSkin;

		// The skin Lucent comes with can't be removed, since removing a skin puts that one back
		// on.
		if (put is not null && !string.Equals(put, "Lucent Classic", StringComparison.OrdinalIgnoreCase))
			skins.Items.Add(MenuItemFor($"Remove {put}", () => RemoveClassicSkin(put)));

		menu.Items.Add(skins);
		menu.Items.Add(MenuItemFor("Lucent's own player", () => ChooseClassicSkin(null)));
		menu.Items.Add(new Separator());

		var doubleSize = MenuItemFor("Double size", ToggleClassicDoubleSize);
		doubleSize.ToggleType = MenuItemToggleType.CheckBox;
		doubleSize.IsChecked = _settings.ClassicDoubleSize;

		menu.Items.Add(doubleSize);

		var onTop = MenuItemFor("Always on top", () => Topmost = !Topmost);
		onTop.ToggleType = MenuItemToggleType.CheckBox;
		onTop.IsChecked = Topmost;

		menu.Items.Add(onTop);
		menu.Items.Add(new Separator());
		menu.Items.Add(MenuItemFor("Add files…", () => AddFilesFromDialog(this)));
		menu.Items.Add(MenuItemFor("Add a folder…", () => AddFolderFromDialog(this)));
		menu.Items.Add(MenuItemFor("Sources…", () => ToggleSources(SourcesButton)));
		menu.Items.Add(MenuItemFor("Options…", ShowOptions));

		LucentFullScreen.AddTo(menu, this);
	}

	private static MenuItem MenuItemFor(string header, Action action)
	{
		var item = new MenuItem { Header = header };
		item.Click += (_, _) => action();
		return item;
	}

	private void OnImportClassicSkin(object sender, RoutedEventArgs e)
	{
		OptionsPopup.IsOpen = false;
		ImportClassicSkin();
	}

	// Winamp skins, as .wsz files or the zip archives they are.
	private async void ImportClassicSkin()
	{
		var files = await StorageProvider.OpenFilePickerAsync(new()
		{
			Title = "Import a classic skin",

			FileTypeFilter =
			[
				new("Classic skins")
				{
					Patterns = ["*.wsz", "*.zip"]
				},

				FilePickerFileTypes.All,
			],
		});

		// Only a file with a local path can be imported; the first one picked is used.
		if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
		{
			ImportClassicSkins([path]);
		}
	}

	// More than one at a time, since skins are collected in a folder and taken
	// in together. The last one imported is put on, which is usually what was
	// wanted last, and the rest are there to switch between from the menu.
	private async void ImportClassicSkins(System.Collections.Generic.IEnumerable<string> paths)
	{
		string? imported = null;

		foreach (var path in paths)
		{
			try
			{
				imported = ClassicSkinLibrary.Import(path);
				// A cached preview for that name would show the skin it replaced.
				_classicPreviews.Remove(imported);
			}
			catch (Exception exception) when (exception is IOException or
				InvalidDataException or UnauthorizedAccessException)
			{
				await MessageWindow.ShowAsync(this,
					$"Lucent couldn't use {System.IO.Path.GetFileName(path)} as a skin."
					+ $"\n\n{exception.Message}",
					"Import a skin", MessageButtons.Ok);
			}
		}

		// When every file failed, the skin in use stays on.
		if (imported is not null)
			ChooseClassicSkin(imported);
	}

	// Takes an imported skin off again. The one Lucent comes with is put on
	// in its place.
	private void RemoveClassicSkin(string name)
	{
		try { ClassicSkinLibrary.Remove(name); }
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			// If removal fails, the skin stays, and so does the one in use.
			return;
		}

		_classicPreviews.Remove(name);
		ChooseClassicSkin("Lucent Classic");
	}

	private void OnFindClassicSkins(object sender, RoutedEventArgs e)
	{
		OptionsPopup.IsOpen = false;
		OpenSkinMuseum();
	}

	// The Skin Museum, for more Winamp skins than most people have ever seen.
	// UseShellExecute is what asks macOS to open the browser, since a plain
	// Process.Start only knows how to run programs.
	private static void OpenSkinMuseum()
	{
		try
		{
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
				"https://skins.webamp.org/") { UseShellExecute = true });
		}
		catch (Exception)
		{
		}
	}

	// One small image of each skin. Drawn once each, since opening the panel
	// again after that shows what it already has.
	private void BuildClassicSkinSwatches()
	{
		ClassicSkinSwatches.Children.Clear();

		foreach (var name in ClassicSkinLibrary.Names())
		{
			// A preview is made only for a skin with none cached, and import or removal drops the
			// cached one.
			if (!_classicPreviews.TryGetValue(name, out var preview))
			{
				preview = ClassicPlayerView.Preview(ClassicSkinLibrary.Load(name));
				_classicPreviews[name] = preview;
			}

			var swatch = new Image
			{
				Source = preview,
				Stretch = Avalonia.Media.Stretch.Uniform,
				Height = 62,
			};

			Avalonia.Media.RenderOptions.SetBitmapInterpolationMode(swatch,
				Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);

			// Picked by clicking the image, and checked against the one in use
			// the way any other radio button is.
			var pick = new RadioButton
			{
				Theme = (Avalonia.Styling.ControlTheme?)this.FindResource("ThemeSwatch"),
				GroupName = "ClassicSkin",
				Tag = name,
				Content = swatch,
				IsChecked = string.Equals(name, _settings.ClassicSkin, StringComparison.OrdinalIgnoreCase),
			};

			ToolTip.SetTip(pick, name);
			pick.Click += (_, _) => ChooseClassicSkin(name);

			ClassicSkinSwatches.Children.Add(pick);
		}
	}

	// Imports the skins among dropped files. Whatever wasn't one is handed
	// back for the playlist to take the ordinary way.
	private System.Collections.Generic.List<string> TakeDroppedSkins(
		System.Collections.Generic.IEnumerable<string> paths)
	{
		var left = paths.ToList();
		// Skins are picked out by their file, and whatever is left goes back in its original
		// order.
		var skins = left.Where(ClassicSkinLibrary.IsSkinFile).ToList();

		if (skins.Count > 0)
			ImportClassicSkins(skins);

		return left.Except(skins).ToList();
	}
}
