/*
 * Shows the frames of the current video stream in a window that Toggle keeps at most one of, in
 * the static instance. ShowVideo stores the stream and title in static fields whether or not a
 * window is open. Update then switches between the picture and a placeholder and starts or stops a
 * per-frame render loop. Each animation frame copies the stream's latest pixels into a
 * WriteableBitmap, but only when the frame count has moved. Pointer input sorts single clicks
 * (play or pause after the double-click interval), double clicks (full screen) and Ctrl or right
 * clicks (menu), while unhandled keys go to the owning player.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Lucent.Editor;
using Lucent.Settings;
using Lucent.Mac.Windows;
using Lucent.Video;

namespace Lucent.Mac;

public partial class VideoWindow : Window
{
	/// <summary>
	/// Raised with a null sender after Toggle opens a window and after any VideoWindow closes, so
	/// listeners read IsOpen to learn the new state.
	/// </summary>
	public static event EventHandler OpenChanged;

	private static VideoWindow _instance;
	/// <summary>
	/// Shared by every window and set by ShowVideo even while none is open, so a window opened
	/// later picks the stream up in Update on Opened.
	/// </summary>
	private static VideoStream _video;
	private static string _title;

	private readonly AppSettings _settings;
	private readonly FullScreen _fullScreen;
	private readonly DispatcherTimer _clickTimer;
	private readonly DispatcherTimer _hideCursorTimer;
	private WriteableBitmap _bitmap;
	/// <summary>
	/// The frames.Count value when the bitmap was last filled; -1 means nothing is shown, so the
	/// next frame never matches and is copied.
	/// </summary>
	private long _frameShown = -1;

	/// <summary>
	/// True while the RequestAnimationFrame loop runs; Update starts a loop only when this is
	/// false, and OnFrame stops re-requesting once it turns false.
	/// </summary>
	private bool _rendering;
	/// <summary>
	/// Set by a double click so that the release which follows it does not start the single-click
	/// timer.
	/// </summary>
	private bool _skipClick;

	public VideoWindow() : this(new())
	{
	}
	private VideoWindow(AppSettings settings)
	{
		InitializeComponent();
		Chrome.UseLucentFrame(this);

		TitleIcon.Source = EqualizerWindow.LucentIcon();

		_settings = settings;

		// A saved size below the minimum is raised to it; for example, a stored width of 0 becomes
		// MinWidth.
		Width = Math.Max(MinWidth, settings.VideoWindowWidth);
		Height = Math.Max(MinHeight, settings.VideoWindowHeight);

		_fullScreen = new(this, FullScreenButton, FullScreenIcon);
		_fullScreen.Changed += (_, _) => OnFullScreenChanged();

		// A single click waits one double-click interval before play or pause, and a double press
		// stops the timer first.
		_clickTimer = new() { Interval = DoubleClickTime() };
		_clickTimer.Tick += (_, _) =>
		{
			_clickTimer.Stop();
			(Owner as MainWindow)?.PlayOrPause();
		};

		_hideCursorTimer = new() { Interval = TimeSpan.FromSeconds(2.5) };
		_hideCursorTimer.Tick += (_, _) =>
		{
			_hideCursorTimer.Stop();
			if (_fullScreen.IsOn)
				Picture.Cursor = new(StandardCursorType.None);
		};

		// Tunnel routing lets the window see keys before child controls can handle them.
		AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);

		Opened += (_, _) => Update();
		Closing += OnClosing;
		Closed += OnClosed;
	}

	public static bool IsOpen => _instance is not null;

	public static Window Current => _instance;

	/// <summary>Opens the video, or closes the one that is open. True when it stays open.</summary>
	public static bool Toggle(Window owner, AppSettings settings)
	{
		if (_instance is not null)
		{
			_instance.Close();
			return false;
		}

		var window = Create(settings);

		// Docked to the player when there is one to dock to; otherwise centred on the owner.
		if (owner is MainWindow main)
			main.DockNewWindow(window);
		else
			window.WindowStartupLocation = WindowStartupLocation.CenterOwner;

		_instance = window;
		window.Show(owner);
		OpenChanged?.Invoke(null, EventArgs.Empty);
		return true;
	}

	internal static VideoWindow Create(AppSettings settings) => new(settings);

	/// <summary>
	/// Sets the video to show, and updates the window when one is open. <paramref name="title"/> is the
	/// track's name, when it has one.
	/// </summary>
	public static void ShowVideo(VideoStream video, string title)
	{
		// Compared by reference, so passing the same stream with a new title keeps _frameShown and
		// avoids copying the current frame again.
		var changed = !ReferenceEquals(video, _video);

		_video = video;
		_title = title;

		if (_instance is { } window)
		{
			if (changed)
				window._frameShown = -1; // the frames belong to another stream now
			window.Update();
		}
	}

	internal void Update()
	{
		var video = _video;

		// The name comes from the given title, then the stream's title, then a live source as is,
		// then the file name; for example, "/videos/clip.mp4" gives "clip".
		var name = video is null ? null
			: !string.IsNullOrWhiteSpace(_title) ? _title
			: !string.IsNullOrWhiteSpace(video.Title) ? video.Title
			: video.IsLive ? video.Source
			: System.IO.Path.GetFileNameWithoutExtension(video.Source);

		TitleText.Text = name ?? string.Empty;
		Title = name is null ? "Video - Lucent" : $"{name} - Video - Lucent";

		// The placeholder shows while there is no picture.
		var showing = video is { HasPicture: true };
		VideoImage.IsVisible = showing;
		Placeholder.IsVisible = !showing;
		PlaceholderTitle.Text = video is null ? "No video playing"
			: video.IsLive ? "Waiting for the picture…"
			: "This video has no picture";
		PlaceholderText.Text = video is null ? "Videos and video stations play here, beside the visuals." : string.Empty;
		PlaceholderText.IsVisible = video is null;

		// When a loop is already running, nothing is restarted, because OnFrame reads _video
		// afresh on each frame.
		if (showing && !_rendering)
		{
			_rendering = true;
			RequestAnimationFrame(OnFrame);
			return;
		}
		if (!showing)
		{
			// Nothing left to draw into: stop asking, and let the old frame go.
			_rendering = false;
			VideoImage.Source = null;
			_bitmap?.Dispose();
			_bitmap = null;
			_frameShown = -1;
		}
	}

	private void OnFrame(TimeSpan time)
	{
		if (!_rendering)
			return;
		// Re-requested before the checks below, so a hidden or minimised window keeps polling and
		// resumes drawing once it is visible again.
		RequestAnimationFrame(OnFrame);

		var video = _video;
		if (video is null || !IsVisible || WindowState == WindowState.Minimized)
			return;

		// Count says whether there is anything new to take.
		var frames = video.Frames;
		// An unchanged count means the same picture is still current, so the copy is skipped.
		if (frames.Count == _frameShown)
			return;

		// The bitmap is rebuilt only when the frame size changes, such as from 1280x720 to
		// 1920x1080, and the image is invalidated only when CopyLatest returns true.
		if (frames.CopyLatest((pixels, width, height, stride) =>
		{
			if (_bitmap is null || _bitmap.PixelSize.Width != width || _bitmap.PixelSize.Height != height)
			{
				_bitmap?.Dispose();
				_bitmap = new(new(width, height), new(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
				VideoImage.Source = _bitmap;
			}

			using (var target = _bitmap.Lock())
			{
				// Each row copies the smaller of the two row widths; for example, a 5128-byte
				// stride into 5120-byte rows copies 5120 bytes per row.
				CopyRows(pixels, stride, target.Address, target.RowBytes, Math.Min(stride, target.RowBytes), height);
			}
			_frameShown = frames.Count;
		}))
			VideoImage.InvalidateVisual();
	}

	private static unsafe void CopyRows(IntPtr source, int sourceStride, IntPtr target,
		int targetStride, int rowBytes, int rows)
	{
		// Equal strides allow one block copy of stride times rows bytes; otherwise the copy goes
		// row by row, and the long casts keep the offsets from overflowing int.
		if (sourceStride == targetStride)
		{
			Buffer.MemoryCopy((void*)source, (void*)target, (long)targetStride * rows, (long)sourceStride * rows);
			return;
		}
		for (var i = 0; i < rows; i++)
			Buffer.MemoryCopy((void*)(source + i * (long)sourceStride), (void*)(target + i * (long)targetStride),
				rowBytes, rowBytes);
	}

	private void OnPicturePressed(object sender, PointerPressedEventArgs e)
	{
		var point = e.GetCurrentPoint(Picture).Properties;
		// Only a left double click without Ctrl toggles full screen, because Ctrl with the left
		// button opens the menu on release.
		if (!point.IsLeftButtonPressed || e.ClickCount != 2 || e.KeyModifiers.HasFlag(KeyModifiers.Control))
			return;

		_clickTimer.Stop();
		_skipClick = true;
		_fullScreen.Toggle();
		e.Handled = true;
	}

	private void OnPictureReleased(object sender, PointerReleasedEventArgs e)
	{
		switch (e.InitialPressMouseButton)
		{
			case MouseButton.Left when e.KeyModifiers.HasFlag(KeyModifiers.Control):
			case MouseButton.Right:
				ShowMenu();
				e.Handled = true;
				return;
			case MouseButton.Left:
				break;
			default:
				return;
		}

		// The second click of a double click has already been counted once.
		if (_skipClick)
		{
			_skipClick = false;
			return;
		}
		if (_video is null)
			return;

		// Stopping before starting restarts the full interval on each click.
		_clickTimer.Stop();
		_clickTimer.Start();
	}

	private void OnPictureMoved(object sender, PointerEventArgs e)
	{
		if (!_fullScreen.IsOn)
			return;

		// Any movement in full screen shows the cursor again and restarts the 2.5-second countdown
		// to hide it.
		Picture.Cursor = Cursor.Default;
		_hideCursorTimer.Stop();
		_hideCursorTimer.Start();
	}

	private void ShowMenu()
	{
		var menu = new ContextMenu();
		menu.Items.Add(Item(_fullScreen.IsOn ? "Leave full screen" : "Full screen",
			_fullScreen.IsOn ? new KeyGesture(Key.Escape) : VisualizerWindow.FullscreenGesture,
			_fullScreen.Toggle));

		if (Owner is MainWindow player)
		{
			menu.Items.Add(new Separator());
			player.AddPlaybackItems(menu);
			if (_video is { IsLive: true })
				player.AddStationItems(menu);

			if (_video is { IsLive: false } video)
			{
				var path = video.Source;
				var (header, enabled) = VideoEdit.EditorMenuItem(path);
				var editor = Item(header, null, () => player.OpenInEditor(player, path));
				editor.IsEnabled = enabled;

				menu.Items.Add(new Separator());
				menu.Items.Add(editor);
			}
		}

		menu.Items.Add(new Separator());
		var ontop = Item("Keep on top", null, () => Topmost = !Topmost);
		ontop.ToggleType = MenuItemToggleType.CheckBox;
		ontop.IsChecked = Topmost;
		menu.Items.Add(ontop);
		LucentFullScreen.AddTo(menu, this);

		menu.Open(Picture);
	}

	private static MenuItem Item(string header, KeyGesture keys, Action action)
	{
		var item = new MenuItem { Header = header, InputGesture = keys };
		item.Click += (_, _) => action();
		return item;
	}

	private TimeSpan DoubleClickTime()
	{
		// Falls back to 500 ms when the platform reports no time or zero.
		var time = PlatformSettings?.GetDoubleTapTime(PointerType.Mouse) ?? TimeSpan.Zero;
		return time > TimeSpan.Zero ? time : TimeSpan.FromMilliseconds(500);
	}

	private void OnPreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (FullScreen.IsToggleKey(e))
		{
			_fullScreen.Toggle();
			e.Handled = true;
			return;
		}

		// Escape leaves full screen first, and a second Escape closes the window.
		if (e.Key == Key.Escape)
		{
			if (_fullScreen.IsOn)
				_fullScreen.Toggle();
			else
				Close();
			e.Handled = true;
			return;
		}
		// Other keys go to the player's shortcuts.
		if (Owner is MainWindow player)
			player.HandleShortcut(e);
	}

	private void OnCloseWindow(object sender, RoutedEventArgs e) => Close();

	private void OnFullScreenChanged()
	{
		TitleBar.IsVisible = !_fullScreen.IsOn;
		Frame.BorderThickness = new(_fullScreen.IsOn ? 0 : 1);
		_hideCursorTimer.Stop();
		Picture.Cursor = Cursor.Default;
		if (_fullScreen.IsOn)
			_hideCursorTimer.Start();
	}

	private void OnClosing(object sender, WindowClosingEventArgs e)
	{
		// The size is saved only when the window is in its normal, windowed state and has a
		// non-zero size, so a full-screen or maximised size never becomes the stored default.
		if (WindowState is WindowState.Normal && !_fullScreen.IsOn &&
			ClientSize.Width > 0 && ClientSize.Height > 0)
		{
			_settings.VideoWindowWidth = ClientSize.Width;
			_settings.VideoWindowHeight = ClientSize.Height;
			_settings.Save();
		}
	}

	private void OnClosed(object sender, EventArgs e)
	{
		_clickTimer.Stop();
		_hideCursorTimer.Stop();
		_rendering = false;

		// Clears the static instance only when it points at this window, so closing a window made
		// by Create but never registered leaves the open one tracked.
		if (ReferenceEquals(_instance, this))
			_instance = null;
		OpenChanged?.Invoke(null, EventArgs.Empty);
	}
}
