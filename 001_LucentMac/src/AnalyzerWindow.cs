using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Lucent.Audio;
using Lucent.Mac.Audio;
using Lucent.Mac.Windows;
using Lucent.Settings;

namespace Lucent.Mac {
	/// <summary>A detailed analyzer for the audio that is currently playing — a scrolling heatmap of the frequencies over time,
	/// a live spectrum and more panels that can be shown or hidden. The panels are chosen from the Panels button or the
	/// right-click menu, and the speed of the heatmap from the right-click menu. The colour map and the sensitivity are set in
	/// the title bar.</summary>
	public partial class AnalyzerWindow:Window {
		/// <summary>The panels there are, with the names they are listed under.</summary>
		private static readonly (AnalyzerModules Panel, string Name)[] Panels = [
			(AnalyzerModules.Heatmap, "Heatmap"), (AnalyzerModules.Spectrum, "Spectrum"), (AnalyzerModules.Waveform, "Waveform"),
			(AnalyzerModules.Stereo, "Stereo spread"), (AnalyzerModules.Loudness, "Loudness (LUFS)"),
		];

		/// <summary>All the panels that can be chosen.</summary>
		private const AnalyzerModules MenuModules = AnalyzerModules.Heatmap | AnalyzerModules.Spectrum | AnalyzerModules.Waveform
			| AnalyzerModules.Stereo | AnalyzerModules.Loudness;

		private static AnalyzerWindow? _instance;

		private readonly AudioPlayer _player;
		private readonly AppSettings _settings;
		private readonly FullScreen _fullScreen;
		private readonly Spectrogram _spectrogram;

		/// <summary>Whether the analyzer window is open.</summary>
		public static bool IsOpen => _instance != null;

		/// <summary>Raised when the analyzer window opens or closes.</summary>
		public static event EventHandler? OpenChanged;

		/// <summary>The analyzer window that is open right now, if any.</summary>
		public static Window? Current => _instance;

		/// <summary>The spectrogram the window draws.</summary>
		internal Spectrogram Picture => _spectrogram;

		/// <summary>Opens the analyzer window over the given owner if it is not open yet, closes it when it is; returns whether it
		/// is open afterwards.</summary>
		public static bool Toggle(Window owner, AudioPlayer player, AppSettings settings) {
			// With a window already open, a call closes it; OnClosed then clears _instance and
			// raises OpenChanged.
			if (_instance != null) {
				_instance.Close();
				return false;
			}
			var window = Create(player, settings);
			if (owner is MainWindow main)
				main.DockNewWindow(window);
			else
				window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			// The instance is set before Show so that IsOpen is already true when OpenChanged is
			// raised.
			_instance = window;
			window.Show(owner);
			OpenChanged?.Invoke(null, EventArgs.Empty);
			return true;
		}

		public AnalyzerWindow():this(new AudioPlayer(), new AppSettings()) {
		}

		internal static AnalyzerWindow Create(AudioPlayer player, AppSettings settings) => new(player, settings);

		private AnalyzerWindow(AudioPlayer player, AppSettings settings) {
			InitializeComponent();
			Chrome.UseLucentFrame(this);
			TitleIcon.Source = EqualizerWindow.LucentIcon();
			_player = player;
			_settings = settings;
			LucentFullScreen.AddTo(DisplayMenu, this);
			// A saved size smaller than the minimum, or none at all, falls back to MinWidth and
			// MinHeight.
			Width = Math.Max(MinWidth, settings.AnalyzerWindowWidth);
			Height = Math.Max(MinHeight, settings.AnalyzerWindowHeight);
			_fullScreen = new FullScreen(this, FullScreenButton, FullScreenIcon);
			_fullScreen.Changed += (_, _) => Frame.BorderThickness = new(_fullScreen.IsOn ? 0d : 1d);

			_spectrogram = new(player.Capture) {
				Palette = settings.AnalyzerPalette,
				Modules = settings.AnalyzerModules,
				ColumnsPerSecond = ColumnsPerSecond(settings.AnalyzerSpeed),
				SensitivityDb=settings.AnalyzerSensitivity
			};
			Display.Child = _spectrogram;

			// Listening has to start here and be stopped again in OnClosed, so the analyzer keeps
			// up its loudness processing only while the window is open.
			player.Capture.Loudness.Listen();			// the whole-track number needs the analyzer's processing while its reading is shown
			player.TrackAdvanced += OnTrackAdvanced;

			// The colour maps as a row of buttons in the title bar.
			foreach (var map in Enum.GetValues<SpectrogramPalette>()) {
				var button = new RadioButton {
					Theme = (ControlTheme)this.FindResource("SegmentButton")!,
					GroupName = "AnalyzerPalette", Content = map.ToString(), Tag = map,
					FontSize = 11d, Height = 24d,
					IsChecked = map == settings.AnalyzerPalette
				};
				button.Click += OnPaletteChosen;
				PaletteBar.Children.Add(button);
			}

			SensitivitySlider.Minimum = -12d;
			SensitivitySlider.Maximum = 24d;
			SensitivitySlider.Value = _spectrogram.SensitivityDb;
			ReadoutText.Text = string.Empty;

			// Tunnel routing lets the window see keys before its child controls do, so Escape and
			// the full-screen key work wherever the focus is.
			AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
			Closing += OnClosing;
			Closed += OnClosed;
		}

		/// <summary>How many columns the heatmap is advanced per second.</summary>
		private static double ColumnsPerSecond(AnalyzerSpeed speed) => speed switch {
			AnalyzerSpeed.Slow => 25d, AnalyzerSpeed.Fast => 100d, _ => 50d,
		};

		/// <summary>The items of the Panels menu — a checkable one for each panel there is, with the one that is still needed
		/// turned off so that none can be hidden altogether.</summary>
		private List<MenuItem> PanelItems() {
			var shown = _settings.AnalyzerModules;
			return [.. Panels.Select(panel => {
				var on = (shown & panel.Panel) != 0;
				var item = new MenuItem {
					Header = panel.Name, ToggleType = MenuItemToggleType.CheckBox, IsChecked = on,
					IsEnabled = !on || (shown & ~panel.Panel & MenuModules) != 0, Tag = panel.Panel
				};
				item.Click += OnPanelToggled;
				return item;
			})];
		}

		private void OnPanelsClicked(object? sender, RoutedEventArgs e) {
			ContextMenu menu = new() { Placement = PlacementMode.Bottom };
			foreach (var item in PanelItems())
				menu.Items.Add(item);
			menu.Open(PanelsButton);
		}

		/// <summary>Turns a panel of the analyzer on or off.</summary>
		private void OnPanelToggled(object? sender, RoutedEventArgs e) {
			if (sender is not MenuItem { Tag: AnalyzerModules panel })
				return;
			// XOR flips only this panel's bit. If that would leave no panel shown, the change is
			// dropped and nothing is saved.
			var shown = _settings.AnalyzerModules ^ panel;
			if ((shown & MenuModules) == 0)
				return;
			_settings.AnalyzerModules = shown;
			_spectrogram.Modules = shown;
			_settings.Save();
		}

		/// <summary>Makes quieter sounds show up more clearly, or calms the loud ones down, while continuing to measure in the same
		/// units.</summary>
		private void OnSensitivityChanged(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e) {
			// The slider snaps to whole steps from −12 to +24. Rounding turns any fraction left
			// over into a whole number of dB, and the setting is only saved when it has changed.
			var db = Math.Round(e.NewValue);
			// The minus sign is U+2212 rather than a hyphen, and an exact 0 shows with no sign, as
			// "Sensitivity 0 dB".
			ReadoutText.Text = $"Sensitivity {(db > 0d ? "+" : db < 0d ? "−" : string.Empty)}" +
				$"{Math.Abs(db).ToString(CultureInfo.InvariantCulture)} dB";
			_spectrogram.SensitivityDb = db;
			if (_settings.AnalyzerSensitivity != db) {
				_settings.AnalyzerSensitivity = db;
				_settings.Save();
			}
		}

		/// <summary>Chooses how the heatmap is coloured.</summary>
		private void OnPaletteChosen(object? sender, RoutedEventArgs e) {
			if (sender is not RadioButton { Tag: SpectrogramPalette palette })
				return;
			_spectrogram.Palette = palette;
			_settings.AnalyzerPalette = palette;
			_settings.Save();
		}

		/// <summary>Puts the panels list up to date, checks the speed and the keep-on-top items, and shows the loudness item only
		/// while its panel is shown.</summary>
		private void OnDisplayMenuOpening(object? sender, CancelEventArgs e) {
			// Drops every item ahead of the PanelItemsEnd separator, which are the panel items
			// added the last time the menu opened, so the menu never collects duplicates. This
			// depends on PanelItemsEnd staying in the menu, or the loop would run past the end.
			while (!ReferenceEquals(DisplayMenu.Items[0], PanelItemsEnd))
				DisplayMenu.Items.RemoveAt(0);
			var at = 0;
			foreach (var item in PanelItems())
				DisplayMenu.Items.Insert(at++, item);
			SlowMenuItem.IsChecked = _settings.AnalyzerSpeed == AnalyzerSpeed.Slow;
			NormalMenuItem.IsChecked = _settings.AnalyzerSpeed == AnalyzerSpeed.Normal;
			FastMenuItem.IsChecked = _settings.AnalyzerSpeed == AnalyzerSpeed.Fast;
			OnTopMenuItem.IsChecked = Topmost;
			LoudnessMenuItem.IsVisible = (_settings.AnalyzerModules & AnalyzerModules.Loudness) != 0;
		}

		/// <summary>Sets how fast the heatmap moves, and saves it for next time.</summary>
		private void OnSpeedChosen(object? sender, RoutedEventArgs e) {
			// The Tag strings set in the AXAML, "Slow", "Normal" and "Fast", have to match the
			// AnalyzerSpeed names for this parse to work.
			if (sender is MenuItem { Tag: string tag } && Enum.TryParse(tag, out AnalyzerSpeed speed)) {
				_spectrogram.ColumnsPerSecond=ColumnsPerSecond(speed);
				_settings.AnalyzerSpeed = speed;
				_settings.Save();
			}
		}

		/// <summary>Keeps the analyzer on top of the other windows (or lets it go behind them again).</summary>
		private void OnToggleOnTop(object? sender, RoutedEventArgs e) => Topmost = !Topmost;

		/// <summary>Measures the loudness of the whole of the rest of the track again, starting from here.</summary>
		private void OnRestartLoudness(object? sender, RoutedEventArgs e) => _spectrogram.RestartLoudness();

		/// <summary>Starts measuring the loudness over again on every new track, except for external, live or editor
		/// playback.</summary>
		private void OnTrackAdvanced(object? sender, EventArgs e) {
			var capture = _player.Capture;
			// Loudness starts again only for ordinary track playback.
			if (!capture.IsExternal && !capture.IsLive && !capture.IsEditor)
				capture.Loudness.Restart();
		}

		/// <summary>Shows the frequency under the pointer in the title bar.</summary>
		private void OnDisplayMouseMove(object? sender, PointerEventArgs e) {
			var point = e.GetPosition(_spectrogram);
			if (_spectrogram.IsOnLoudness(point)) {
				ReadoutText.Text = "Click to measure the loudness from here";
				return;
			}
			// When FrequencyAt gives no frequency for this point, the readout is cleared.
			if (_spectrogram.FrequencyAt(point.Y) is not double hertz) {
				ReadoutText.Text = string.Empty;
				return;
			}
			// For example, 440 Hz shows as "440 Hz", 2500 Hz as "2.50 kHz", and 12500 Hz as "12.5
			// kHz".
			ReadoutText.Text = hertz < 1000d ? (Math.Round(hertz)).ToString(CultureInfo.InvariantCulture) + " Hz"
				: (hertz / 1000d).ToString(hertz < 10000d ? "0.00" : "0.0", CultureInfo.InvariantCulture) + " kHz";
		}

		private void OnDisplayMouseLeave(object? sender, PointerEventArgs e) => ReadoutText.Text = string.Empty;

		/// <summary>Restart the loudness measuring over from this point when clicked on the reading, move the window when dragged.</summary>
		private void OnDisplayMouseDown(object? sender, PointerPressedEventArgs e) {
			// A left click on the loudness reading restarts the measurement and stops there, so
			// the same click can't also begin dragging the window.
			if (e.GetCurrentPoint(Display).Properties.IsLeftButtonPressed && _spectrogram.IsOnLoudness(e.GetPosition(_spectrogram))) {
				_spectrogram.RestartLoudness();
				e.Handled = true;
				return;
			}
			// Dragging moves the window only in its normal state and only when
			// SingleWindow.DragPanel has not dealt with the press.
			if (e.GetCurrentPoint(Display).Properties.IsLeftButtonPressed && WindowState == WindowState.Normal && !_fullScreen.IsOn
				&& !SingleWindow.DragPanel(Display, e))
				SingleWindow.FrameOf(this).BeginMoveDrag(e);
		}

		/// <summary>The window's own keys, and the rest of the player's.</summary>
		private void OnPreviewKeyDown(object? sender, KeyEventArgs e) {
			if (FullScreen.IsToggleKey(e)) {
				_fullScreen.Toggle();
				e.Handled = true;
				return;
			}
			switch (e.Key) {
				case Key.Escape:
					if (_fullScreen.IsOn)
						_fullScreen.Toggle();
					else
						Close();
					e.Handled = true;
					break;
				default:
					// Any other key goes to the main window's shortcuts, so the player can still
					// be controlled while the analyzer has focus.
					if (Owner is MainWindow main)
						main.HandleShortcut(e);
					break;
			}
		}

		/// <summary>Closes the analyzer window.</summary>
		private void OnCloseWindow(object? sender, RoutedEventArgs e) => Close();

		/// <summary>Remembers the size the window was left at.</summary>
		private void OnClosing(object? sender, WindowClosingEventArgs e) {
			// The size is kept only from a normal, windowed state, so a maximized or full-screen
			// size never becomes the size saved for next time. A zero size is skipped as well.
			if (WindowState == WindowState.Normal && !_fullScreen.IsOn && ClientSize.Width > 0d && ClientSize.Height > 0d) {
				_settings.AnalyzerWindowWidth = ClientSize.Width;
				_settings.AnalyzerWindowHeight = ClientSize.Height;
				_settings.Save();
			}
		}

		private void OnClosed(object? sender, EventArgs e) {
			// Clears the instance only when it is still this window, so a window that is closing
			// can't wipe out a different one that was opened since.
			if (ReferenceEquals(_instance, this))
				_instance = null;
			// Unsubscribes from the player, which outlives the window, so a closed window is not
			// kept alive or asked to restart loudness on later tracks.
			_player.TrackAdvanced -= OnTrackAdvanced;
			_player.Capture.Loudness.StopListening();
			OpenChanged?.Invoke(null, EventArgs.Empty);
		}
	}
}
