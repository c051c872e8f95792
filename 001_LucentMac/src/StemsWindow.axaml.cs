using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Lucent.Editor.Stems;
using Lucent.Mac.Editor;
using Lucent.Mac.Windows;
using NAudio.Wave;

namespace Lucent.Mac;

/// <summary>
/// Plays the stems of a song, with a waveform per instrument that can be muted and soloed, and keeps the
/// audible ones in the editor or saves the stems as files.
/// </summary>
public partial class StemsWindow : Window
{
	/// <summary>How many peaks each stem's waveform is drawn from.</summary>
	private const int PeakBins = 800;

	/// <summary>Mixes the stems, with their mutes and solos, for playback.</summary>
	private readonly StemMixer? _mixer;
	/// <summary>One per instrument, top to bottom.</summary>
	private readonly List<StemRow> _rows = [];

	/// <summary>Repeatedly update the playhead over the waveforms and the elapsed time.</summary>
	private readonly DispatcherTimer _timer;
	/// <summary>Plays the mix.</summary>
	private readonly EditorPlayer _player = new(null);

	/// <summary>Keeps the given audible stems in the editor.</summary>
	private readonly Func<IReadOnlyList<string>, Task>? _keep;

	/// <summary>Saves the stems as files.</summary>
	private readonly Func<Task>? _save;

	/// <summary>How far playing has gone, in frames of the audio.</summary>
	private int _position;

	/// <summary>Where the last save was put, for SHOW IN FINDER.</summary>
	private string? _savedFile;

	/// <summary>For the XAML loader and designer; a window made this way has no stems in it.</summary>
	public StemsWindow()
	{
		// The XAML loader needs a parameterless constructor; the timer is never started and the
		// callbacks do nothing.
		InitializeComponent();
		_mixer = null;
		_timer = new DispatcherTimer();
		_keep = _ => Task.CompletedTask;
		_save = () => Task.CompletedTask;
	}

	/// <param name="stems">The separated instruments of the song.</param>
	/// <param name="song">The song's title, shown in the window.</param>
	/// <param name="note">What to say about it, or nothing.</param>
	/// <param name="keep">Called with the audible stems to keep them in the editor.</param>
	/// <param name="save">Called to save the stems as files.</param>
	public StemsWindow(StemSet stems, string song, string note, Func<IReadOnlyList<string>, Task> keep, Func<Task> save)
	{
		InitializeComponent();
		Chrome.UseLucentFrame(this);
		TitleIcon.Source = EqualizerWindow.LucentIcon();
		_mixer = new StemMixer(stems);
		_keep = keep;
		_save = save;
		SongText.Text = song;
		NoteText.Text = note;
		Title = "Stems of " + song + " - Lucent";

		for (int i = 0; i < _mixer.Sources.Count; i++)
		{
			// Each instrument on a row the same height, which is how the rows share the room the window has.
			Rows.RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
			var row = new StemRow(this, i);
			Grid.SetRow(row.Root, i);
			Rows.Children.Add(row.Root);
			_rows.Add(row);
		}

		_timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(30) };
		_timer.Tick += (_, _) => ShowPosition();
		// The error text is written after ShowStopped, because ShowStopped rewrites TimeText with
		// the time and would hide it.
		_player.Stopped += (_, error) =>
		{
			// Playing to the end or a device failure both land here, so the next PLAY starts from
			// the beginning.
			_position = 0;
			ShowStopped();
			if (error is not null)
				TimeText.Text = "Playback stopped because of a problem with the audio device.";
		};
		// Tunnel routing lets the window see Space and Escape before a focused button does;
		// otherwise Space would also click whichever button has focus.
		AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
		Closed += (_, _) =>
		{
			_timer.Stop();
			_player.Dispose();
		};
		ShowMix();
		ShowPosition();
	}

	/// <summary>Mutes an instrument and moves the start of playing to a third of the way into the song.</summary>
	internal void PreviewMuted(int index)
	{
		_mixer!.SetMuted(index, true);
		// The switch is set by hand, because SetMuted alone leaves the button showing unmuted.
		_rows[index].Mute.IsChecked = true;
		// A third of the way in, e.g. frame 3,000,000 of 9,000,000, so the preview starts past a
		// quiet opening.
		_position = Frames / 3;
		ShowMix();
		ShowPosition();
	}

	private int Frames => _mixer!.First.Frames;
	private int SampleRate => _mixer!.First.SampleRate;

	/// <summary>Plays from a frame to the end of the song, through the mixer.</summary>
	private void Play(int from)
	{
		// Clamped to the last frame so a click at the far right edge, which maps to Frames, still
		// starts inside the song; Math.Max keeps the upper bound at 0 for an empty song instead of
		// -1.
		_position = Math.Clamp(from, 0, Math.Max(0, Frames - 1));
		try
		{
			// The mixer filter reads _position, which is set just above, so the mutes and solos
			// apply from the frame playing starts at.
			_player.Play(_mixer!.First, _position, Frames, range => _mixer.Through(range, _position), false);
		}
		catch (Exception)
		{
			// Resets the button and timer the same way a stop does, then replaces the time with
			// the reason, which stays until the next position update.
			ShowStopped();
			TimeText.Text = "Couldn't play: there's a problem with the audio device.";
			return;
		}
		PlayButton.Content = "PAUSE";
		_timer.Start();
	}

	private void Pause()
	{
		// Read before Stop, since the stopped handler sets _position back to 0 and the next PLAY
		// has to resume here.
		_position = _player.PositionFrame;
		_player.Stop();
		ShowStopped();
	}

	private void ShowStopped()
	{
		_timer.Stop();
		PlayButton.Content = "PLAY";
		ShowPosition();
	}

	private void ShowPosition()
	{
		// While playing, the player's frame is the live one; _position only holds where playing
		// started or paused.
		int frame = _player.IsPlaying ? _player.PositionFrame : _position;
		// An empty song shows the playhead at the start instead of dividing by zero.
		double fraction = Frames > 0 ? (double) frame / Frames : 0;
		foreach (var row in _rows)
			row.Waveform.Playhead = fraction;
		TimeText.Text = TimeOf(frame) + " / " + TimeOf(Frames);
	}

	private string TimeOf(int frame)
	{
		TimeSpan span = TimeSpan.FromSeconds((double) frame / SampleRate);
		// Hours are shown only for songs an hour or longer, e.g. 3725 s shows as 1:02:05 and 125 s
		// as 2:05.
		return span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"m\:ss");
	}

	/// <summary>Repaint every instrument after its mute or solo changed, and say what keeping what's heard would do.</summary>
	private void ShowMix()
	{
		foreach (var row in _rows)
			row.ShowState();
		var audible = _mixer!.Audible;
		// Keeping is offered only when some stems, but not all of them, are heard; keeping none or
		// all would change nothing useful.
		bool some = audible.Count > 0 && audible.Count < _mixer.Sources.Count;
		KeepButton.IsEnabled = some;
		KeepButton.Content = some ? new StemsEffect(audible).Description.ToUpperInvariant() + " IN THE EDITOR" : "KEEP WHAT'S HEARD";
	}

	private void OnPlayPause(object? sender, RoutedEventArgs e)
	{
		if (_player.IsPlaying)
			Pause();
		else
			Play(_position);
	}

	private void OnStop(object? sender, RoutedEventArgs e)
	{
		_player.Stop();
		_position = 0;
		ShowStopped();
	}

	/// <summary>Stops playing and keeps the audible stems in the editor.</summary>
	private async void OnKeep(object? sender, RoutedEventArgs e)
	{
		// Read before stopping, so the stems passed on are the ones heard when the button was
		// pressed.
		var audible = _mixer!.Audible;
		_player.Stop();
		ShowStopped();
		await _keep!(audible);
	}

	/// <summary>Saves the stems as files.</summary>
	private async void OnSave(object? sender, RoutedEventArgs e)
	{
		await _save!();
	}

	/// <summary>Called by whoever started the window once the save is done, so the button that reveals it appears.</summary>
	public void ShowSaved(string file)
	{
		_savedFile = file;
		ShowFolderButton.IsVisible = true;
	}

	/// <summary>Reveals the saved stems in Finder; a failure is ignored.</summary>
	private void OnShowFolder(object? sender, RoutedEventArgs e)
	{
		if (_savedFile is not null)
			try
			{
				// open -R reveals the file in Finder; ArgumentList passes the path as one
				// argument, so spaces in it need no quoting.
				System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("open") { ArgumentList = { "-R", _savedFile }, UseShellExecute = false });
			}
			catch (Exception) { }
	}

	private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
	{
		if (e.Key == Key.Space)
		{
			OnPlayPause(sender, e);
			e.Handled = true;
		}
		else if (e.Key == Key.Escape)
		{
			Close();
			e.Handled = true;
		}
	}

	private void OnCloseWindow(object? sender, RoutedEventArgs e) => Close();

	private T? Resource<T>(string key) where T : class
		=> this.TryFindResource(key, ActualThemeVariant, out object? value) ? value as T : null;

	/// <summary>One instrument: its name, switches to mute or solo it, and its waveform, which can be clicked to play from there.</summary>
	private sealed partial class StemRow
	{
		private readonly StemsWindow _window;
		private readonly int _index;

		public StemRow(StemsWindow window, int index)
		{
			_window = window;
			_index = index;
			string source = window._mixer!.Sources[index];
			Root = new Grid
			{
				Margin = new Thickness(0, 0, 0, 6),
				ColumnDefinitions = ColumnDefinitions.Parse("150,*"),
			};
			// The instrument's name above its switches, with the switches below it rather than alongside it.
			var side = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 10, 0) };
			side.Children.Add(new TextBlock
			{
				Text = StemNames.Title(source),
				FontSize = 13,
				FontWeight = FontWeight.SemiBold,
				Foreground = window.Resource<IBrush>("TextBrush"),
				Margin = new Thickness(0, 0, 0, 6),
			});
			var switches = new StackPanel { Orientation = Orientation.Horizontal };
			Mute = Toggle(window, "M", "Mute the " + StemNames.List([source]));
			ToggleButton solo = Toggle(window, "S", "Hear only the " + StemNames.List([source]) + " (solo)");
			solo.Margin = new Thickness(4, 0, 0, 0);
			// The mixer is changed first, then ShowMix repaints every row, since one solo changes
			// what the other rows hear.
			Mute.Click += (_, _) => { window._mixer!.SetMuted(index, Mute.IsChecked == true); window.ShowMix(); };
			solo.Click += (_, _) => { window._mixer!.SetSoloed(index, solo.IsChecked == true); window.ShowMix(); };
			switches.Children.Add(Mute);
			switches.Children.Add(solo);
			side.Children.Add(switches);
			Root.Children.Add(side);

			var waveform = new StemWaveform(StemMixer.Peaks(window._mixer[index], PeakBins))
			{
				Margin = new Thickness(6),
				PlayheadBrush = window.Resource<IBrush>("AccentBrush") ?? Brushes.White,
				Cursor = new Cursor(StandardCursorType.Hand),
			};
			Waveform = waveform;
			waveform.PointerPressed += (_, e) =>
			{
				// Only the left button starts playing, so a right click does nothing.
				if (!e.GetCurrentPoint(waveform).Properties.IsLeftButtonPressed)
					return;
				// The click's x over the width gives the fraction of the song, e.g. 300 px into a
				// 600 px wave plays from the middle; Math.Max avoids dividing by zero before
				// layout.
				double x = Math.Clamp(e.GetPosition(waveform).X / Math.Max(1, waveform.Bounds.Width), 0, 1);
				window.Play((int) (x * window.Frames));
			};

			var frame = new Border
			{
				Child = Waveform,
				ClipToBounds = true,
				Background = window.Resource<IBrush>("BackgroundBrush"),
				BorderBrush = window.Resource<IBrush>("HairlineBrush"),
				BorderThickness = new Thickness(1),
			};
			// The corner only applies when the theme supplies a CornerRadius; otherwise the border
			// stays square.
			if (window.TryFindResource("ControlCorner", window.ActualThemeVariant, out object? corner) && corner is CornerRadius radius)
				frame.CornerRadius = radius;
			ToolTip.SetTip(frame, "Click to play from here");
			Grid.SetColumn(frame, 1);
			Root.Children.Add(frame);
		}

		public Grid Root { get; }

		/// <summary>The mute switch, also set when an instrument is muted for a preview.</summary>
		public ToggleButton Mute { get; }

		/// <summary>Whether this instrument is heard at all (by its own mute, or by someone else's solo), repainting its own wave
		/// to say so.</summary>
		public void ShowState()
		{
			bool heard = _window._mixer!.IsAudible(_index);
			// Gray is the fallback when the theme lacks the brush, so the wave is never drawn
			// without a fill.
			Waveform.Fill = _window.Resource<IBrush>(heard ? "AccentBrush" : "FaintLineBrush") ?? Brushes.Gray;
			Waveform.FillOpacity = heard ? 0.85 : 0.35;
			Waveform.InvalidateVisual();
		}

		/// <summary>A small switch with a tooltip.</summary>
		private static ToggleButton Toggle(StemsWindow window, string text, string tip)
		{
			var button = new ToggleButton
			{
				Theme = window.Resource<ControlTheme>("PanelToggle")!,
				Content = text,
				Width = 30,
				Height = 26,
				Padding = new Thickness(0),
				HorizontalContentAlignment = HorizontalAlignment.Center,
			};
			ToolTip.SetTip(button, tip);
			return button;
		}
	}
}
