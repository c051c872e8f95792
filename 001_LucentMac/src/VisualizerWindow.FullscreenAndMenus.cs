using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Lucent.Mac.Interop;
using Lucent.Mac.Visuals;
using Lucent.Mac.Visualizer;
using Lucent.Mac.Windows;
using Lucent.Settings;
using Lucent.Visualizer;
using Lucent.Visualizer.MilkDrop;
using Path = Avalonia.Controls.Shapes.Path;

namespace Lucent.Mac;

/// <summary>The separate full-screen visuals window opened with the V key or the Visualizer button.</summary>
public partial class VisualizerWindow : ToolWindow
{
	/// <summary>Turns fullscreen on or off, hiding the controls and covering the screen, with the exit button in their
	/// place until you leave.</summary>
	public void ToggleFullscreen()
	{
		// Full screen needs a shown window to measure and cover, so a hidden window is shown
		// first. Leaving never reopens a hidden one.
		if (!_isFullscreen && !IsVisible)
			ShowWindow();

		// Going into full screen takes the window out of the menu bar's Window menu, so its window isn't listed or
		// closeable while it covers the screen. Going out puts it back.
		if (!_isFullscreen)
			_takenOutForFullscreen = SingleWindow.TakeOut(this);
		// The flag is flipped after the take-out above, which reads the state from before the
		// toggle. Everything below reads the new state.
		_isFullscreen = !_isFullscreen;
		TitleBar.IsVisible = !_isFullscreen;
		BottomBar.IsVisible = !_isFullscreen;

		UpdateElsewhereBar();
		Frame.BorderThickness = new Thickness(_isFullscreen ? 0 : 1);
		PresetPopup.IsOpen = false;

		if (_isFullscreen)
		{
			// The state is saved before it's forced to Normal below. Otherwise leaving would
			// restore Normal and lose a maximized or minimized state.
			_stateBeforeFullscreen = WindowState;
			if (WindowState == WindowState.Normal)
			{
				// Position and size are only kept from a Normal window. A maximized one gets them
				// back from its state, so the old values stay as they were.
				_positionBeforeFullscreen = Position;
				_sizeBeforeFullscreen = new Size(Width, Height);
			}

			Avalonia.Platform.Screen? screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
			// The window is set to Normal before it's resized, so the new position and size aren't
			// overridden by a maximized state.
			WindowState = WindowState.Normal;
			SystemDecorations = SystemDecorations.None;
			CanResize = false;
			if (screen is not null)
			{
				Position = screen.Bounds.Position;
				// Screen bounds are in device pixels, but Width and Height are in
				// device-independent units. On a 2x screen a 2880 by 1800 bound gives 1440 by 900.
				Width = screen.Bounds.Width / screen.Scaling;
				Height = screen.Bounds.Height / screen.Scaling;
			}

			AppKit.AutoHideDockAndMenuBar(true);
			// The same full screen cover as the other windows, but staying up while visuals mode is on (it asks).
			FullScreen.CoverScreen(this, () => _isFullscreen);
			Activate();
		}
		else
		{
			AppKit.AutoHideDockAndMenuBar(false);
			AppKit.CoverScreen(this, false);
			// Back to the colored strip and drawn buttons the other windows get when they aren't showing the whole screen.
			Chrome.UseLucentFrame(this);
			CanResize = true;
			WindowState = _stateBeforeFullscreen;
			// A zero width means no Normal size was ever saved. In that case position and size are
			// left as they are, so the window isn't set to zero.
			if (_stateBeforeFullscreen == WindowState.Normal && _sizeBeforeFullscreen.Width > 0)
			{
				Position = _positionBeforeFullscreen;
				Width = _sizeBeforeFullscreen.Width;
				Height = _sizeBeforeFullscreen.Height;
			}
		}

		// This runs after WindowState has been set directly, so whatever follows state changes
		// also sees the full screen switch.
		OnWindowStateChanged();

		// The exit button belongs to full screen only.
		if (_isFullscreen)
			StartExitButton();
		else
		{
			StopExitButton();
			// Back in the Window menu.
			if (_takenOutForFullscreen)
			{
				// The flag is cleared before putting the window back, so a second leave doesn't
				// put it back twice.
				_takenOutForFullscreen = false;
				SingleWindow.PutBack(this);
			}
		}
	}

	/// <summary>Shows the exit button and keeps it up while the pointer is over it or keeps moving, as the player's does.</summary>
	void StartExitButton()
	{
		_exitPopup ??= MakeExitPopup();
		if (_exitTimer is null)
		{
			// This checks often enough for the fade to start soon after the deadline passes.
			// Showing is decided by the timer, not by each pointer event.
			_exitTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
			_exitTimer.Tick += (_, _) => UpdateExitButton();
			// Tunnel and handled events are included, so movement over the visuals or controls
			// that handle the pointer still keeps the button up. The handler is added once, with
			// the timer, so it's never doubled.
			AddHandler(PointerMovedEvent, OnPointerMovedInFullscreen, RoutingStrategies.Tunnel, handledEventsToo: true);
		}

		// This is cleared so the first pointer event after entering counts as a move.
		_lastPointer = null;
		_exitButtonUntil = DateTime.UtcNow + ExitButtonFirstShow;
		_exitTimer.Start();
	}

	void StopExitButton()
	{
		_exitTimer?.Stop();
		HideExitButton(fade: false);
	}

	void OnPointerMovedInFullscreen(object? sender, PointerEventArgs e)
	{
		if (!_isFullscreen)
			return;

		// Position-based, so moving the window under an unmoving pointer doesn't count, and the button stays when you
		// reach it.
		Point point = e.GetPosition(this);
		if (_lastPointer != point)
		{
			_lastPointer = point;
			_exitButtonUntil = DateTime.UtcNow + ExitButtonLinger;
		}
	}

	void UpdateExitButton()
	{
		if (!_isFullscreen)
		{
			StopExitButton();
			return;
		}

		// Not the front window means keep nothing over it either.
		if (!IsVisible || !IsActive)
		{
			HideExitButton(fade: false);
			return;
		}

		// Hovering the plate keeps the button up after the deadline, so it doesn't fade under the
		// pointer.
		if (DateTime.UtcNow < _exitButtonUntil || _exitPanel!.IsPointerOver)
			ShowExitButton();
		else
			HideExitButton(fade: true);
	}

	void ShowExitButton()
	{
		Popup popup = _exitPopup!;
		// This runs on every tick while the button is up. Without the guard each tick would start
		// a new fade in.
		if (_exitShowing)
			return;

		_exitShowing = true;
		// A pending fade-out callback is stopped so it can't close the popup just after it's shown
		// again.
		_exitFadeTimer?.Stop();
		if (!popup.IsOpen)
		{
			// A newly opened popup starts at zero opacity, so it fades in rather than appearing at
			// full.
			SetExitOpacity(0, TimeSpan.Zero);
			popup.IsOpen = true;
		}

		FadeExitButton(1, done: null);
	}

	void HideExitButton(bool fade)
	{
		// With no popup or a closed one there's nothing to fade. The flag is still reset, so the
		// next show isn't skipped.
		if (_exitPopup is not { IsOpen: true })
		{
			_exitShowing = false;
			return;
		}

		if (!fade)
		{
			_exitShowing = false;
			_exitFadeTimer?.Stop();
			SetExitOpacity(0, TimeSpan.Zero);
			_exitPopup.IsOpen = false;
			return;
		}

		if (!_exitShowing)
			return; // already on its way out

		_exitShowing = false;
		// The close is checked again when the fade ends, because a show during the fade sets the
		// flag back and the popup must stay open.
		FadeExitButton(0, done: () => { if (!_exitShowing) _exitPopup.IsOpen = false; });
	}

	void FadeExitButton(double to, Action? done)
	{
		// Faster in than out.
		double seconds = ReduceMotion() ? 0 : (to > 0 ? 0.15 : 0.4);
		SetExitOpacity(to, TimeSpan.FromSeconds(seconds));
		_exitFadeTimer?.Stop();
		if (done is not null)
		{
			// With reduced motion the fade takes zero seconds, but a timer needs a positive
			// interval, so 0.01 s is the minimum.
			_exitFadeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(seconds, 0.01)) };
			_exitFadeTimer.Tick += (_, _) => { _exitFadeTimer?.Stop(); done(); };
			_exitFadeTimer.Start();
		}
	}

	void SetExitOpacity(double opacity, TimeSpan duration)
	{
		Border panel = _exitPanel!;
		// A zero duration drops the transition, so the opacity changes at once instead of
		// animating.
		panel.Transitions = duration > TimeSpan.Zero
			? new Transitions { new DoubleTransition { Property = OpacityProperty, Duration = duration, Easing = new Avalonia.Animation.Easings.CubicEaseOut() } }
			: null;
		panel.Opacity = opacity;
	}

	static bool ReduceMotion()
	{
		if (!OperatingSystem.IsMacOS())
			return false;

		try
		{
			// This asks AppKit directly. Where the native call can't be reached, it's treated as
			// motion allowed.
			IntPtr workspace = ObjC.Send(ObjC.Class("NSWorkspace"), "sharedWorkspace");
			return ObjC.SendBool(workspace, "accessibilityDisplayShouldReduceMotion");
		}
		catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
		{
			return false;
		}
	}

	/// <summary>A close button in its own popup, shown only in full screen, since the window has none of its own.</summary>
	Popup MakeExitPopup()
	{
		var close = new Button
		{
			Theme = (ControlTheme)this.FindResource("CloseCaptionButton")!,
			Width = ExitButtonSize,
			Height = ExitButtonSize,
			Focusable = false,
			Foreground = Brushes.White,
			Content = new Path { Theme = (ControlTheme)this.FindResource("CaptionIcon")!, Data = (Geometry)this.FindResource("CloseIcon")!, StrokeThickness = 1.5 },
		};
		ToolTip.SetTip(close, "Leave fullscreen (Esc)");
		// The button is only shown in full screen, but a click is only acted on while still in
		// full screen, so a late click can't toggle into it.
		close.Click += (_, _) => { if (_isFullscreen) ToggleFullscreen(); };

		// A rounded black plate, as the player's exit button has.
		_exitPanel = new Border
		{
			Width = ExitButtonSize,
			Height = ExitButtonSize,
			Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)),
			CornerRadius = new CornerRadius(8),
			ClipToBounds = true,
			Child = close,
		};

		// The popup is anchored at the frame's top right and grows down and left, so the offsets
		// move it inward by the margin on both sides.
		var popup = new Popup
		{
			PlacementTarget = VisualizerFrame,
			Placement = PlacementMode.AnchorAndGravity,
			PlacementAnchor = Avalonia.Controls.Primitives.PopupPositioning.PopupAnchor.TopRight,
			PlacementGravity = Avalonia.Controls.Primitives.PopupPositioning.PopupGravity.BottomLeft,
			HorizontalOffset = -ExitButtonMargin,
			VerticalOffset = ExitButtonMargin,
			IsLightDismissEnabled = false,
			Focusable = false,
			Child = _exitPanel,
		};
		// The popup is added to the window's tree so it can resolve resources and placement from
		// it.
		WindowRoot.Children.Add(popup);
		return popup;
	}

	void ShowVisualsMenu()
	{
		// The menu reads and writes settings throughout, so there's no menu until settings exist.
		if (_settings is null)
			return;

		// The window's context menu: full screen, playback while full screen, and the normal visuals controls.
		var menu = new ContextMenu();
		menu.Items.Add(Item(_isFullscreen ? "Leave fullscreen" : "Fullscreen",
			_isFullscreen ? new KeyGesture(Key.Escape) : FullscreenGesture, ToggleFullscreen, "Fill the screen with the visuals."));
		menu.Items.Add(new Separator());

		if (_isFullscreen && Player is { } player)
		{
			player.AddPlaybackItems(menu);
			menu.Items.Add(new Separator());
		}

		menu.Items.Add(Item("Next visual", new KeyGesture(Key.N), () => ChangePreset(+1)));
		menu.Items.Add(Item("Previous visual", new KeyGesture(Key.B), PreviousPreset));
		menu.Items.Add(_settings.PreviousVisual == PreviousVisualMode.LastShown
			? Item("Visual above in the list", null, () => PreviousPreset(PreviousVisualMode.UpInList),
					"Go to the visual above this one in the picker.")
			: Item("Last visual shown", null, () => PreviousPreset(PreviousVisualMode.LastShown),
					"Go back to the visual shown before this one, even one Auto picked."));
		// Fullscreen has no picker panel to open.
		if (!_isFullscreen)
			menu.Items.Add(Item("Choose a visual…", new KeyGesture(Key.V), TogglePresetPicker));

		// The visual on screen, and whether it's a favorite.
		var choice = CurrentChoice();
		if (choice is not null)
		{
			var liked = Item("Favorite", new KeyGesture(Key.F), ToggleFavorite);
			liked.ToggleType = MenuItemToggleType.CheckBox;
			liked.IsChecked = choice.IsFavorite;
			menu.Items.Add(liked);
		}

		// The builtin originals. Off hides them from the picker and from Auto.
		var lucent = Item("Lucent originals", null, () =>
		{
			ShowLucentOriginals(!_settings.LucentVisuals);
			Player?.ShowOptionsState();
		}, "Visuals made for Lucent. Off leaves them out of the picker and Auto.");
		lucent.ToggleType = MenuItemToggleType.CheckBox;
		lucent.IsChecked = _settings.LucentVisuals;
		menu.Items.Add(lucent);

		// MilkDrop: classic visuals from the community's presets.
		menu.Items.Add(MilkDropMenu());

		menu.Items.Add(AvsMenu());

		// Auto mode.
		menu.Items.Add(new Separator());
		var auto = Item("Auto", new KeyGesture(Key.A), () =>
		{
			ToggleAutoCycle();
			Player?.ShowOptionsState();
		}, "Change to a new visual on the beat, every so often.");
		auto.ToggleType = MenuItemToggleType.CheckBox;
		auto.IsChecked = _settings.AutoCycle;
		menu.Items.Add(auto);

		var interval = new MenuItem { Header = "Change visual about every" };
		ToolTip.SetTip(interval, "How long Auto stays on each visual. Picking a time turns Auto on.");
		foreach (int seconds in AutoCycleChoices)
		{
			// An interval is only checked while Auto is on. A saved interval with Auto off shows
			// nothing checked.
			var item = new MenuItem { Header = IntervalText(seconds), ToggleType = MenuItemToggleType.CheckBox, IsChecked = _settings.AutoCycle && seconds == _settings.AutoCycleSeconds };
			item.Click += (_, _) =>
			{
				// Auto and the visuals are updated before saving, so a failed save doesn't leave
				// the screen out of step.
				_settings.AutoCycleSeconds = seconds;
				_settings.AutoCycle = true; // picking an interval means you want Auto on
				Player?.ApplyVisualizerSettings(); // turns the background on if Auto was off
				Player?.ShowOptionsState();
				UpdateAutoCycleButton();
				_settings.Save();
			};
			interval.Items.Add(item);
		}
		menu.Items.Add(interval);

		// Recording and the graphics settings, from the main window.
		if (Player is { } ownerWindow)
		{
			menu.Items.Add(new Separator());
			var record = new MenuItem { Header = "Record video…", IsEnabled = ownerWindow.CanRecordVideo };
			record.Click += (_, _) =>
			{
				// The save panel comes from a visible window, so full screen ends first.
				if (_isFullscreen)
					ToggleFullscreen(); // the save panel belongs to windows you can see
				ownerWindow.RecordVideo(this);
			};
			ToolTip.SetTip(record, record.IsEnabled ? "Save the song drawn with a visual as an MP4 video, to share" : "Play a song first to record it");
			// Grey out with a tip when there's nothing to record yet, rather than leaving the item out.
			ToolTip.SetShowOnDisabled(record, true);
			menu.Items.Add(record);
			menu.Items.Add(new Separator());

			ownerWindow.AddGraphicsItems(menu); // shared with the main menu
		}

		menu.Items.Add(new Separator());
		menu.Items.Add(AdvancedMenu());

		LucentFullScreen.AddTo(menu, this);

		menu.Open(VisualizerFrame);
	}

	/// <summary>The shortcut for full screen.</summary>
	internal static KeyGesture FullscreenGesture => new(Key.F, KeyModifiers.Control | KeyModifiers.Meta);
	void OnVisualsDoubleClicked() => ToggleFullscreen();

	static MenuItem Item(string header, KeyGesture? keys, Action action, string? tip = null)
	{
		var item = new MenuItem { Header = header, InputGesture = keys };
		ToolTip.SetTip(item, tip);
		item.Click += (_, _) => action();
		return item;
	}

	/// <summary>The MilkDrop submenu: a browsing toggle, the glow and brightness look, and importing files from the
	/// community preset packs.</summary>
	MenuItem MilkDropMenu()
	{
		var menu = new MenuItem { Header = "MilkDrop presets" };
		ToolTip.SetTip(menu, "Classic visuals made by the MilkDrop community, played by Lucent.");

		var browsing = new MenuItem { Header = "Show MilkDrop presets", ToggleType = MenuItemToggleType.CheckBox, IsChecked = _settings.MilkDropVisuals };
		ToolTip.SetTip(browsing, "List MilkDrop presets in the picker and play them in Auto.");
		browsing.Click += (_, _) => { ShowMilkDrop(!_settings.MilkDropVisuals); Player?.ShowOptionsState(); };
		menu.Items.Add(browsing);

		var modern = new MenuItem { Header = "Modern look", ToggleType = MenuItemToggleType.CheckBox, IsChecked = _settings.ModernMilkDrop };
		ToolTip.SetTip(modern, "Add Lucent's glow, richer color, and HDR highlights. Off shows presets as MilkDrop drew them.");
		modern.Click += (_, _) => { UseModernMilkDrop(!_settings.ModernMilkDrop); Player?.ShowOptionsState(); };
		menu.Items.Add(modern);

		menu.Items.Add(new Separator());
		menu.Items.Add(MenuItemFor("Import MilkDrop presets…", ImportMilkDropFiles, "Add .milk preset files you've downloaded."));
		menu.Items.Add(MenuItemFor("Import a folder of presets…", ImportMilkDropFolder, "Add every preset in a folder, such as a whole pack."));
		menu.Items.Add(new Separator());
		menu.Items.Add(MenuItemFor("Show the MilkDrop folder in Finder", OpenMilkDropFolder, "Open the folder Lucent keeps these presets in."));

		return menu;
	}

	/// <summary>Shows or hides MilkDrop presets in the picker and Auto, saving the setting and bringing the newly visible
	/// ones into the list.</summary>
	public void ShowMilkDrop(bool shown)
	{
		_settings.MilkDropVisuals = shown;
		_settings.Save();
		ShowActiveList();
	}

	/// <summary>Switches MilkDrop presets between Lucent's modern look and MilkDrop's own, saving the setting.</summary>
	public void UseModernMilkDrop(bool modern)
	{
		_settings.ModernMilkDrop = modern;
		_settings.Save();
		MilkDropLook.Modern = modern;
	}

	/// <summary>Import on the MilkDrop folder row itself opens a small menu offering both kinds of import.</summary>
	void OnImportIntoMilkDropFolder(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
	{
		// Marking the event handled stops the press from also starting a drag on the folder row.
		e.Handled = true; // don't also start a drag on the folder row
		if (sender is not Control from)
			return;

		var menu = new ContextMenu();
		menu.Items.Add(MenuItemFor("Import MilkDrop presets…", ImportMilkDropFiles));
		menu.Items.Add(MenuItemFor("Import a folder of presets…", ImportMilkDropFolder));
		menu.Open(from);
	}

	async void ImportMilkDropFiles()
	{
		// A file panel would open behind the full screen cover, so the window leaves full screen
		// first.
		LeaveFullscreenForDialog();

		IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
		{
			Title = "Import MilkDrop presets",
			AllowMultiple = true,
			FileTypeFilter = new[] { new FilePickerFileType("MilkDrop presets") { Patterns = new[] { "*.milk" } } },
		});

		// Picked items with no local path are dropped. An empty list reports nothing at all.
		List<string> paths = files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
		if (paths.Count > 0)
			ShowImport(MilkDropImport.ImportFiles(paths, new MetalShaderFiles(null, null, null).MilkDropFolder));
	}

	async void ImportMilkDropFolder()
	{
		LeaveFullscreenForDialog();

		IReadOnlyList<IStorageFolder> folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
		{
			Title = "Import a folder of MilkDrop presets",
			AllowMultiple = false,
		});

		// A cancelled picker or a folder with no local path ends the import quietly.
		if (folders.Count == 0 || folders[0].TryGetLocalPath() is not { } path)
			return;

		try
		{
			ShowImport(MilkDropImport.ImportFolder(path, new MetalShaderFiles(null, null, null).MilkDropFolder));
		}
		catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
		{
			// Only read and permission errors are reported here. Any other exception passes on
			// from this async void method.
			ShowStatus("Couldn't read that folder: " + e.Message);
		}
	}

	/// <summary>Reports what an import brought in, says what was skipped and why, and loads the presets added.</summary>
	void ShowImport(MilkDropImportResult result)
	{
		// A count of zero is reported as nothing found, even when files were skipped.
		string summary = result.Added switch
		{
			0 => "No MilkDrop presets were found there.",
			1 => "Added 1 MilkDrop preset.",
			var n => $"Added {n} MilkDrop presets.",
		};

		foreach ((string name, string why) in result.Skipped)
		{
			// Each skipped file is logged with its reason, while the status line only gives the
			// count.
			ErrorLog.Write($"MilkDrop preset {name} wasn't imported", why);
		}

		int skipped = result.Skipped.Count;
		if (skipped > 0)
			summary += $" {skipped} file{(skipped == 1 ? " wasn't a preset and was" : "s weren't presets and were")} left out.";

		// Presets are only reloaded when something was added. The first new one is passed on.
		if (result.Added > 0)
			_host?.ReloadPresets(result.First);

		ShowStatus(summary);
	}

	void ShowStatus(string message)
	{
		VisualizerStatus.Text = message;

		// The line clips in a narrow window, so the full message is on a tip as well.
		ToolTip.SetTip(VisualizerStatus, message);
	}

	static void OpenMilkDropFolder()
	{
		string folder = new MetalShaderFiles(null, null, null).MilkDropFolder;
		try
		{
			// Made before anything's been imported, so there's a folder to open.
			System.IO.Directory.CreateDirectory(folder);
			// The path is given as its own argument, so spaces in it don't split it, and no shell
			// is involved.
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("open") { ArgumentList = { folder }, UseShellExecute = false });
		}
		catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
		{
			ErrorLog.Write("MilkDrop folder", e);
		}
	}

	/// <summary>Leaves full screen before a file panel opens, so the panel isn't hidden behind the window.</summary>
	void LeaveFullscreenForDialog()
	{
		if (_isFullscreen)
			ToggleFullscreen();
	}

	static MenuItem MenuItemFor(string header, Action action, string? tip = null)
	{
		var item = new MenuItem { Header = header };
		ToolTip.SetTip(item, tip);
		item.Click += (_, _) => action();
		return item;
	}

}
