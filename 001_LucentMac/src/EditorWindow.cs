/*
 * Holds the state of one editor window, which has its own player, file path, edit session and
 * cancellation source for background work. OpenAsync turns a new file away while a job runs and
 * asks before throwing away unsaved edits. It then stops playback and loads through LoadAsync,
 * which keeps the load task in Loading so callers can await it. ForgetSound clears the view state
 * of the previous file, and ShowEmpty puts the window into its drop-a-file state with editing
 * turned off. The two preview methods put sample markers and clip edits onto the open session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Lucent.Editor;
using Lucent.Editor.Dsp;
using Lucent.Editor.Plugins;
using Lucent.Mac.Audio;
using Lucent.Mac.Editor;
using Lucent.Mac.Windows;
using Lucent.Settings;
using Lucent.Video;
using NAudio.Wave;

namespace Lucent.Mac;

/// <summary>One editor window editing one audio or video file.</summary>
public partial class EditorWindow : Window
{
	/// <summary>
	/// The player handed in by the constructor. OnChooseSound passes it on when another file is
	/// chosen.
	/// </summary>
	private readonly AudioPlayer _mainPlayer;

	// Each window has its own player and timer, so opening a second file, or playing one, leaves the
	// others alone.
	readonly EditorPlayer _player;
	readonly DispatcherTimer _playheadTimer;
	readonly EditorSettings _settings;
	string _path;
	EditSession? _session;
	SourceFileInfo? _info;
	/// <summary>
	/// Non-null while a background job runs. IsBusy, CanOpenAnother and OpenAsync check only
	/// whether it is null.
	/// </summary>
	CancellationTokenSource? _busy;
	bool _closeWhenIdle;
	bool _closeConfirmed;
	bool _askingToClose;
	bool _startedEmpty;
	string? _lastSavedPath;
	readonly FullScreen _fullScreen;
	/// <summary>
	/// Static, so every editor window in the process shares the same clip and its change count.
	/// </summary>
	private static ClipAudio? s_clip;
	private static long? s_clipChangeCount;
	private string? _statusBeforeDrag;

#region Lifetime

	/// <summary>
	/// Opens an empty window with a new player of its own.
	/// </summary>
	public EditorWindow() : this(string.Empty, new AudioPlayer())
	{
	}

	private string _effectSection;
	private DateTime _effectsPopupClosedAt;
	private const int LoopsToFind = 8;
	private Lucent.Editor.Dsp.MusicAnalysis? _music;
	private AudioBuffer? _musicFor;
	private AudioBuffer? _musicOf;
	private CancellationTokenSource? _musicWork;
	private DispatcherTimer? _musicTimer;
	private IReadOnlyList<LoopCandidate> _foundLoops = Array.Empty<LoopCandidate>();
	private const int ListedMarkers = 30;
	private FrameRange _analysisRange;
	private IReadOnlyList<PluginEntry>? _pluginEntries;
	private string? _pluginSection;
	private readonly Dictionary<string, Button> _pluginRows = new(StringComparer.Ordinal);
	private DateTime _pluginPopupClosedAt;
	private const int MinimumSlots = 6;
	private readonly PluginChain _chain;
	private PluginCatalog? _catalog;
	private PluginPreviewProvider? _preview;
	private Func<ISampleProvider, ISampleProvider>? _previewThrough;
	private int _playTo;
	private int _playRequests;
	private volatile bool _chainBypassed;
	private StemsWindow? _stemsWindow;

#endregion

#region Files

	private const double FrequencySteps = 1000d;
	private const double MinQ = 0.1;
	private const double MaxQ = 30d;
	private IStreamProcessor? _toolPreview;
	private Button? _toolPreviewButton;

	private Lucent.Editor.Dsp.ParametricEq _eqLive;
	private Lucent.Editor.Dsp.Compressor _compressorLive;
	private Lucent.Editor.Dsp.Limiter _limiterLive;
	private bool _showingBand;
	private Lucent.Editor.Dsp.NoiseProfile? _noiseProfile;
	private Lucent.Editor.Dsp.Transients? _transients;
	private AudioBuffer? _transientsOf;
	private System.Threading.Tasks.Task<Lucent.Editor.Dsp.Transients?>? _analyzingTransients;

	private VideoEdit? _videoEdit;
	private VideoPreview? _videoPreview;
	private WriteableBitmap? _previewBitmap;
	private DispatcherTimer? _previewTimer;
	private long _previewFrameShown;
	private double _previewAsked;
	private FrameRange _previewSelection = default;
	DateTime _previewPlayAsked;
	#endregion

	public string FilePath => _path;

	public bool IsEmpty => _path.Length == 0;

	/// <summary>
	/// A window whose path is set but whose session is still null, for example while it loads,
	/// gives false, because the property pattern does not match null.
	/// </summary>
	public bool CanOpenAnother => !IsBusy && (IsEmpty || _session is { IsModified: false });

	public bool IsPlaying => _player.IsPlaying;

	public bool HasUnsavedChanges => _session?.IsModified ?? false;

	public bool NeedsCloseConfirmation => !_closeConfirmed && HasUnsavedChanges;

	public bool IsBusy => _busy != null;

	internal Task Loading { get; private set; }

	private FrameRange Selection => Waveform.Selection;

	/// <summary>
	/// Every position is a fraction of the length. For 1,000,000 frames the markers land at 80,000,
	/// 310,000 and 630,000, and the split lands at 470,000.
	/// </summary>
	internal void ShowPreviewEdits(EditorView view)
	{
		var session = _session;
		if (session is null)
			return;

		int frames = session.Audio.Frames;
		session.AddMarker((int)(frames * 0.08), "Intro");
		session.AddMarker((int)(frames * 0.31), "Verse");
		session.AddMarker((int)(frames * 0.63), "Chorus");
		// The split has to come first, because the clip edits below use clip index 1, which exists
		// only once there are two clips.
		session.Split(new[] { (int)(frames * 0.47) });
		session.MoveClipEdge(1, true, (int)(frames * 0.5));
		session.SlideClip(session.Clips.Count - 1, -(int)(frames * 0.06));
		session.SetClipFade(0, true, (int)(frames * 0.05));
		session.SetClipFade(1, false, (int)(frames * 0.07));
		session.SetFadeShape(1, false, FadeShape.SCurve);

		Waveform.View = view;
		SpectrogramToggle.IsChecked = view == EditorView.Spectrogram;
		ShowAudio();
		Waveform.Selection = new FrameRange((int)(frames * 0.66), (int)(frames * 0.14));
		Waveform.CursorFrame = (int)(frames * 0.66);
		// In spectrogram view the spectrogram is rendered at once, so it shows straight away.
		if (view == EditorView.Spectrogram)
			Waveform.RenderSpectrogramNow();
		ShowStatus("The clips overlap, with a crossfade. Right-click it to change its shape, or slide the clip away to take it out.");
	}

	internal void ShowPreviewVideoEdits()
	{
		var session = _session;
		if (session is null)
			return;

		int frames = session.Audio.Frames;
		session.AddMarker((int)(frames * 0.08), "Intro");
		session.AddMarker((int)(frames * 0.31), "Verse");
		session.AddMarker((int)(frames * 0.63), "Chorus");
		ShowAudio();
		Waveform.Selection = new FrameRange((int)(frames * 0.31), (int)(frames * 0.32));
		Waveform.CursorFrame = (int)(frames * 0.31);
		ShowStatus("Select part of the video, then Delete cuts it out or Trim keeps only it. Saving copies the pictures and sound as they are, without re-encoding.");
	}

	/// <summary>
	/// If the icon file is missing, the title icon is simply left unset. An exception while
	/// decoding it is swallowed so that the window still opens.
	/// </summary>
	private void LoadTitleIcon()
	{
		try
		{
			string iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Lucent-64.png");
			if (File.Exists(iconPath))
				TitleIcon.Source = new Bitmap(iconPath);
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// Loading is set to the task before anything awaits it, so other code can wait on the load
	/// that is running.
	/// </summary>
	private Task LoadAsync(string path) => Loading = LoadCoreAsync(path);

	public async Task<bool> OpenAsync(string path)
	{
		if (IsBusy)
		{
			ShowStatus("Wait for the editor to finish, then drop the sound in again.");
			return false;
		}

		// The question defaults to No, and any answer but Yes keeps the current file open.
		if (HasUnsavedChanges)
		{
			Activate();
			var answer = await MessageWindow.ShowAsync(this,
				$"Your edits to \"{Path.GetFileName(_path)}\" haven't been saved. Open \"{Path.GetFileName(path)}\" without saving them?",
				"Video and audio editor", MessageButtons.YesNo, MessageResult.No);
			if (answer != MessageResult.Yes)
				return false;
		}

		// Playback stops before the new file replaces the buffer it is playing.
		StopPlayback();
		await LoadAsync(path);
		// Returns true only if the window ended up on the requested file. A load that fails and
		// leaves the old path gives false.
		return SamePath(_path, path);
	}

	/// <summary>
	/// Returns false when either path is empty, which also keeps Path.GetFullPath from being called
	/// with an empty string. Full paths are compared without regard to case.
	/// </summary>
	private static bool SamePath(string first, string second) =>
		first.Length > 0 && second.Length > 0 &&
		string.Equals(Path.GetFullPath(first), Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase);

	private void ForgetSound()
	{
		CloseVideo();
		_stemsWindow?.Close();
		// Flags that belong to the file are reset, so a close confirmation or a save location does
		// not carry over to the next file.
		_closeConfirmed = false;
		_lastSavedPath = null;
		ShowFileButton.IsVisible = false;
		Waveform.Selection = default;
		Waveform.SelectedChannel = null;
		Waveform.CursorFrame = 0;
		Waveform.ResetListening();
		Waveform.Peaks = null;
		Overview.Peaks = null;
	}

	private void OnHeardChannelsChanged()
	{
		// With two channels, {true, false} gives "Only the left", and {false, true} gives "Only
		// the right", because the message reads heard[0].
		bool[] heard = Waveform.HeardChannels;
		_player.HeardChannels = heard;
		ShowStatus(heard.All(on => on)
			? "Both channels are heard."
			: heard.Any(on => on)
				? "Only the " + (heard[0] ? "left" : "right") + " channel is heard. Solo and mute change what you hear, not the sound itself."
				: "Both channels are muted. Solo and mute change what you hear, not the sound itself.");
	}

	private void ShowFileName()
	{
		string name = Path.GetFileName(_path);
		FileTitle.Text = IsEmpty ? "Drop a sound or video here" : name;
		Title = IsEmpty ? "Video and audio editor - Lucent" : name + " - Video and audio editor - Lucent";
	}

	private void ShowEmpty()
	{
		// Marks the window as having opened empty and clears the path, so IsEmpty becomes true
		// before the title is shown.
		_startedEmpty = true;
		_path = string.Empty;
		ShowFileName();
		LoadingPanel.IsVisible = false;
		EmptyPanel.IsVisible = true;
		SetEditingEnabled(false);
		ShowStatus("Drop a sound or video here to edit it. Once one is open, drop more onto the waveform to add them where you let go.");
	}

	private void OnChooseSound(object? sender, RoutedEventArgs e)
	{
		AudioTools.ChooseFileToEdit(this, _mainPlayer);
	}
}
