using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Lucent.Editor;
using Lucent.Editor.Plugins;
using Lucent.Export;
using Lucent.Mac.Audio;
using Lucent.Mac.Editor;
using Lucent.Mac.Windows;
using Lucent.Settings;
using NAudio.Wave;

namespace Lucent.Mac;

// The members the other pieces call that no piece held: opening, playing, the selection and
// history lines, undo, saving and the clipboard.
public partial class EditorWindow
{
	// The tools hidden while a video is open, with whether each was visible before.
	private readonly Dictionary<Control, bool> _hiddenForVideo = new();

	public EditorWindow(string path, AudioPlayer mainPlayer)
	{
		_mainPlayer = mainPlayer;
		_path = path;
		_settings = EditorSettings.Load();
		_player = new EditorPlayer();
		_chain = new PluginChain();
		InitializeComponent();
		// The rows the pieces build look these themes up by name: plugin and effect rows, the
		// empty insert slots, and the history and loop rows (the current one marked).
		Resources["PluginRow"] = CreateListButtonTheme();
		Resources["EmptySlot"] = CreateOutlinedButtonTheme();
		Resources["HistoryRow"] = CreateNavigationButtonTheme();
		_fullScreen = new FullScreen(this, FullScreenButton, FullScreenIcon);
		_playheadTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
		_playheadTimer.Tick += (_, _) => OnPlayhead();
		_player.Stopped += (_, _) => Dispatcher.UIThread.Post(OnPlayerStopped);
		// Seen on the way in, before Tab moves the focus; typing in a text box is let through there.
		AddHandler(KeyDownEvent, (_, e) => HandleKeyDown(e), Avalonia.Interactivity.RoutingStrategies.Tunnel);
		Closing += OnWindowClosing;
		Closed += (_, _) => { StopPlayback(); ClosePluginInBackground(); };
		LoadTitleIcon();
		AddSaveButtons();
		InitTools();
		InitLoops();
		InitTransients();
		if (path.Length == 0)
		{
			ShowEmpty();
			Loading = Task.CompletedTask;
		}
		else
			_ = LoadAsync(path);
	}

	/// <summary>Editor windows stop together when the main player starts.</summary>
	public void StopPlaying() => StopPlayback();

	private void StopPlayback()
	{
		_player.Stop();
		OnPlayerStopped();
		AudioTools.NotifyEditorPlayingChanged();
	}

	private void TogglePlay()
	{
		if (_player.IsPlaying)
		{
			StopPlayback();
			return;
		}
		if (_session is not { } session)
			return;
		// A selection plays itself; otherwise playing runs from the cursor to the end.
		var selection = Selection;
		if (selection.IsEmpty)
			PlayFrom(Waveform.CursorFrame, session.Audio.Frames, _previewThrough);
		else
			PlayFrom(selection.Start, selection.End, _previewThrough);
	}

	private void PlayFrom(int from, int to, Func<ISampleProvider, ISampleProvider>? through = null)
	{
		if (_session is not { } session)
			return;
		_player.Stop();
		_playTo = to;
		_playRequests++;
		_player.Play(session.Audio, from, to, through, LoopToggle.IsChecked == true);
		_playheadTimer.Start();
		AudioTools.NotifyEditorPlayingChanged();
	}

	private void OnPlayhead()
	{
		if (!_player.IsPlaying)
		{
			_playheadTimer.Stop();
			return;
		}
		Waveform.KeepInView(_player.PositionFrame);
		Waveform.Playhead = _player.PositionFrame;
		SelectionInfoText.Text = Format(_player.PositionFrame);
		ShowToolReduction();
	}

	private void OnPlayerStopped()
	{
		_playheadTimer.Stop();
		Waveform.Playhead = null;
		ShowPreviewStopped();
		ShowToolPreviewStopped();
		UpdateSelectionInfo();
	}

	/// <summary>A frame of the open sound as a time, to the millisecond.</summary>
	private string Format(int frame) =>
		WaveformView.FormatTime(frame / (double)(_session?.Audio.SampleRate ?? 44100), 0.001);

	private void UpdateSelectionInfo()
	{
		if (_session is not { } session)
		{
			SelectionInfoText.Text = string.Empty;
			return;
		}
		var selection = Selection;
		SelectionInfoText.Text = selection.IsEmpty
			? $"{Format(Waveform.CursorFrame)} of {Format(session.Audio.Frames)}"
			: $"{Format(selection.Start)} – {Format(selection.End)} ({Format(selection.Length)})";
	}

	private void UpdateHistory()
	{
		var session = _session;
		HistoryInfoText.Text = session is null ? string.Empty
			: session.CanUndo ? $"Undo: {session.UndoDescription}" + (session.CanRedo ? $"  ·  Redo: {session.RedoDescription}" : string.Empty)
			: session.CanRedo ? $"Redo: {session.RedoDescription}" : string.Empty;
		if (HistoryPanel.IsVisible)
			UpdateHistoryList();
	}

	/// <summary>
	/// Writes the edit over the open file, in its own format, and marks the session saved. A file
	/// of a kind that can't be written asks for a new name instead.
	/// </summary>
	private async Task<bool> SaveAsync()
	{
		if (_session is not { } session || _info is not { } info)
			return false;
		if (IsVideo)
			return await SaveVideoAsync(_path, true);
		if (ExportOptions.WritableFormat(_path) is not { } format)
		{
			ShowStatus("Lucent can't write this kind of file. Use Save as to keep your edits in another format.");
			return false;
		}
		var target = _path;
		return await WriteSavedAsync(session.Audio, target, target, OptionsLike(info, format), session.MarkSaved);
	}

	/// <summary>
	/// Writes the audio to path behind the busy screen, copying the tags from source,
	/// then runs saved and shows the file as saved. False when the write didn't finish.
	/// </summary>
	private async Task<bool> WriteSavedAsync(AudioBuffer audio, string path, string source, ExportOptions options, Action saved)
	{
		string? note = null;
		if (!await RunBusyAsync($"Saving {Path.GetFileName(path)}…", (progress, token) => Task.Run(() =>
				note = ExportPipeline.Write(new AudioBufferSampleProvider(audio), audio.Frames, path, source,
					audioChanged: true, options, replaceExisting: true, progress.Report, token), token)))
			return false;
		saved();
		_lastSavedPath = path;
		AudioTools.NotifyFilesReplaced([path]);
		UpdateHistory();
		ShowStatus(note ?? $"Saved \"{Path.GetFileName(path)}\".");
		ShowFileButton.IsVisible = true;
		return true;
	}

	/// <summary>Save and Save as, in the title bar.</summary>
	private void AddSaveButtons()
	{
		SaveButtons.Children.Add(SaveButton("Save as…", "Saves the edit, or only the selection, as a new file in the format you choose", SaveAsAsync));
		SaveButtons.Children.Add(SaveButton("Save", "Writes the edit over the file (⌘S)", SaveAsync));

		Button SaveButton(string label, string tip, Func<Task<bool>> save)
		{
			var button = new Button { Theme = FindTheme("PillButton"), Content = label };
			ToolTip.SetTip(button, tip);
			button.Click += async (_, _) => await save();
			return button;
		}
	}

	/// <summary>
	/// Saves the edit, or the selection when there is one, under a name and in a format chosen in
	/// the save dialog. The open file stays as it is unless it's the one chosen.
	/// </summary>
	private async Task<bool> SaveAsAsync()
	{
		if (_session is not { } session || _info is not { } info || IsBusy)
			return false;
		if (IsVideo)
			return await SaveVideoAsNewAsync();
		var selection = Selection;
		var range = selection.IsEmpty ? new FrameRange(0, session.Audio.Frames) : selection;
		var initial = OptionsLike(info, ExportOptions.WritableFormat(_path) ?? ExportFormat.Wav);
		if (await ExportWindow.ShowSaveDialogAsync(this, _path, initial, selection.IsEmpty ? null : "Only the selection is saved.") is not { } choice)
			return false;
		var audio = session.Audio.Slice(range.Start, range.Length);
		return await WriteSavedAsync(audio, choice.Path, _path, choice.Options, () =>
		{
			// Written over the open file, the whole edit is now what's on disk.
			if (selection.IsEmpty && SamePath(choice.Path, _path))
				session.MarkSaved();
		});
	}

	/// <summary>The export settings that write a file like the one opened: its format, rate and depth.</summary>
	private static ExportOptions OptionsLike(SourceFileInfo info, ExportFormat format) => new()
	{
		Format = format,
		WavDepth = info.IsFloat ? PcmDepth.Float32 : info.BitsPerSample <= 16 ? PcmDepth.Int16 : PcmDepth.Int24,
		FlacBitDepth = info.BitsPerSample <= 16 ? 16 : 24,
	};

	/// <summary>
	/// Asks about unsaved edits before the window goes. True when it may close: the edits were
	/// saved, or the user chose to drop them.
	/// </summary>
	public async Task<bool> ConfirmCloseAsync()
	{
		if (!NeedsCloseConfirmation)
			return true;
		Activate();
		var answer = await MessageWindow.ShowAsync(this,
			$"Save your edits to \"{Path.GetFileName(_path)}\" before closing?",
			"Video and audio editor", MessageButtons.YesNoCancel, MessageResult.Cancel);
		if (answer == MessageResult.Cancel || answer == MessageResult.None)
			return false;
		if (answer == MessageResult.Yes && !await SaveAsync())
			return false;
		_closeConfirmed = true;
		return true;
	}

	/// <summary>
	/// Closing waits for running work, which it cancels, and asks about unsaved edits; a No to
	/// closing also calls off the app's quit. The app's own quit asks about every editor itself.
	/// </summary>
	private async void OnWindowClosing(object? sender, WindowClosingEventArgs e)
	{
		if (e.Cancel || e.CloseReason == WindowCloseReason.OwnerWindowClosing)
			return;
		if (IsBusy)
		{
			e.Cancel = _closeWhenIdle = true;
			_busy?.Cancel();
			return;
		}
		if (!NeedsCloseConfirmation)
			return;
		e.Cancel = true;
		if (_askingToClose)
			return;
		_askingToClose = true;
		bool close = await ConfirmCloseAsync();
		_askingToClose = false;
		if (close)
			Close();
		else
			AudioTools.CancelQuit();
	}

	/// <summary>The waveform menu's entries, through the shared MenuEntry.</summary>
	private void AddMenuItem(ContextMenu menu, string header, Func<Task> action, string? gesture, bool enabled) =>
		MenuEntry(menu, header, action, gesture, enabled);

	private Geometry? ThemeIcon(string key) =>
		this.TryFindResource(key, ActualThemeVariant, out var value) ? value as Geometry : null;

	/// <summary>Copies the selection, for pasting here, in another editor window or in another app.</summary>
	private void Copy()
	{
		var selection = Selection;
		if (_session is not { } session || selection.IsEmpty)
		{
			ShowStatus("Select something to copy first.");
			return;
		}
		s_clip = session.Copy(selection);
		s_clipChangeCount = AudioClipboard.SetWave(WaveBytes(s_clip.Audio));
		ShowStatus($"Copied {Format(selection.Length)}. ⌘V pastes it at the cursor or over a selection.");
	}

	private static bool HasClip => s_clip is not null || AudioClipboard.ContainsAudio();

	/// <summary>
	/// What a paste puts in: the editor's own clip while the clipboard still holds it, otherwise
	/// the sound another app copied.
	/// </summary>
	private static ClipAudio? TakeClip()
	{
		if (s_clip is not null && (s_clipChangeCount is null || AudioClipboard.ChangeCount() == s_clipChangeCount))
			return s_clip;
		if (AudioClipboard.GetAudio() is not { } copied)
			return s_clip;
		string temporary = Path.Combine(Path.GetTempPath(), $"lucent-paste-{Guid.NewGuid():N}.wav");
		try
		{
			File.WriteAllBytes(temporary, copied.Wave);
			return ClipAudio.Bare(AudioFileLoader.Load(temporary, null, CancellationToken.None).Audio);
		}
		finally
		{
			File.Delete(temporary);
		}
	}

	/// <summary>The sound as a 32-bit float WAV file in memory, interleaved by AudioBufferSampleProvider.</summary>
	private static byte[] WaveBytes(AudioBuffer audio)
	{
		using var stream = new MemoryStream();
		WaveFileWriter.WriteWavFileToStream(stream, new AudioBufferSampleProvider(audio).ToWaveProvider());
		return stream.ToArray();
	}

	/// <summary>The blend that stitches a cut or paste together: 5 ms, so the join can't click.</summary>
	private static int JoinFrames(int sampleRate) => sampleRate / 200;

	private void SplitAtMarkers()
	{
		if (_session is { } session)
			Split(session.Markers.Select(m => m.Frame).ToArray());
	}

	private void ClearMarkers()
	{
		if (_session is not { } session)
			return;
		// Removes every marker as one undoable step.
		int removed = session.RemoveMarkers(_ => true, "Delete all markers");
		ShowMarkers();
		ShowStatus($"Deleted {removed} marker{(removed == 1 ? string.Empty : "s")}. ⌘Z brings them back.");
	}

	// The Equalizer and Analyze buttons open their tools as the rows of the effects browser do.
	private void OnEq(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Eq_Click(sender, e);

	private void OnAnalyze(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => AnalyzeButtonClick(sender, e);

	/// <summary>A plugin picked in the browser: the browser closes and the plugin joins the chain.</summary>
	private async Task AddFromBrowserAsync(PluginInfo plugin)
	{
		PluginPopup.IsOpen = false;
		await AddPluginAsync(plugin);
	}

	/// <summary>Puts back the status line a drag over the window replaced.</summary>
	private void EndDragHint()
	{
		if (_statusBeforeDrag is { } text)
			ShowStatus(text);
		_statusBeforeDrag = null;
	}

	/// <summary>A file that couldn't be added, said from whichever thread found it.</summary>
	private void ReportAudioFailure(string message) => Dispatcher.UIThread.Post(() => ShowStatus(message));

	/// <summary>Tab to Transient: jumps to the next hit (or the one before), or with extend selects up to it.</summary>
	private Task TabToTransientAsync(bool forward, bool extend) => SelectNeighbourAsync(extend, forward);
}
