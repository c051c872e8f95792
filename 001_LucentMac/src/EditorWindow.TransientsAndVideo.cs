using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Lucent.Editor;
using Lucent.Editor.Dsp;
using Lucent.Export;
using Lucent.Mac.Editor;
using Lucent.Mac.Export;
using Lucent.Video;

namespace Lucent.Mac;

/// <summary>
/// A sound, opened for editing: the wave, a transport, and the edit commands.
/// </summary>
public partial class EditorWindow : Window
{
	void OnBatch(object sender, RoutedEventArgs e) => AudioTools.MainWindow?.ChooseFilesToConvert(this);

	/// <summary>Fills the controls with the settings as of turning the window on.</summary>
	void InitTransients()
	{
		TransientToggle.IsChecked = _settings.TabToTransient;
		TransientSlider.Value = _settings.TransientSensitivity;
		UpdateTransientText();
	}

	void OnTransientToggle(object sender, RoutedEventArgs e)
	{
		_settings.TabToTransient = TransientToggle.IsChecked == true;
		_settings.Save();
		ShowStatus(_settings.TabToTransient
			? "Tab to Transient is on: Tab jumps to the next hit, ⇧Tab to the one before. Add ⌥ to select up to it. Right-click Tab to set how sensitive it is."
			: "Tab to Transient is off.");
	}

	void OnTransientMenu(object sender, ContextRequestedEventArgs e)
	{
		TransientPopup.IsOpen = true;
		e.Handled = true;
	}

	void OnTransientSensitivityChanged(object sender, RangeBaseValueChangedEventArgs e)
	{
		// TransientValue is null until the window's controls are built, and the slider reports its
		// starting value before then.
		if (TransientValue == null) return; // still being built, the slider firing for its own value
		_settings.TransientSensitivity = TransientSlider.Value;
		_settings.Save();
		UpdateTransientText();
	}

	/// <summary>Says what the current setting finds in the sound that's open.</summary>
	void UpdateTransientText()
	{
		TransientValue.Text = $"{TransientSlider.Value:0}";
		// The count is shown only when the transients found are for the sound open now; a stale
		// set would give the wrong number.
		var found = _transientsOf == _session?.Audio ? _transients : null;
		TransientCount.Text = found is null
			? "Higher finds softer hits too: every note of a hi-hat, not just the kick and snare."
			: $"{found.At(TransientSlider.Value).Count} transients in this sound at this setting.";
	}

	/// <summary>
	/// The transients in the sound that's open, found once and asked again only if
	/// the sound changes. Null while there's nothing open.
	/// </summary>
	async Task<Transients> CurrentTransientsAsync()
	{
		if (_session is not { } session) return null;
		var audio = session.Audio;
		if (_transients != null && _transientsOf == audio) return _transients;
		if (_analyzingTransients == null || _transientsOf != audio)
		{
			_transientsOf = audio;
			_transients = null;
			_analyzingTransients = Task.Run(() => Transients.Analyze(audio));
		}
		// Several callers can await the same running analysis; only the first to finish with the
		// same sound still open stores it.
		var found = await _analyzingTransients;
		// The sound could have changed while this was finding its transients.
		if (_transientsOf != audio || _session?.Audio != audio) return null;
		_transients = found;
		// Cleared only once the result is kept, so an analysis for a sound that's gone is started
		// again rather than awaited for the old one.
		_analyzingTransients = null;
		UpdateTransientText();
		return found;
	}

	/// <summary>Whether the sound open is a video's (so the cutting and saving must keep the pictures too).</summary>
	bool IsVideo => _videoEdit != null;

	/// <summary>Whether a video has a preview picture.</summary>
	internal bool HasVideoPicture => VideoPicture.Source != null;

	/// <summary>Puts a parsed video to the screen: the sound's wave, a preview above it, and only the tools
	/// that a video can be cut with.</summary>
	void OpenVideo(VideoEdit video)
	{
		_videoEdit = video;
		try { _videoPreview = new VideoPreview(video.Movie.Path); }
		catch (Exception) { _videoPreview = null; } // no decoding here: the preview says why, rather than the video not opening at all
		VideoPanel.IsVisible = true;
		ShowVideoTools(true);
		PluginBar.IsVisible = false;
		_previewAsked = -1;
		// The timer is made once and reused across videos; the handler is taken off before it's
		// added so it's never attached twice.
		_previewTimer ??= new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(30) };
		_previewTimer.Tick -= OnPreviewTick;
		_previewTimer.Tick += OnPreviewTick;
		_previewTimer.Start();
	}

	/// <summary>Takes the video's things off the screen, when the open video goes.</summary>
	void CloseVideo()
	{
		_previewTimer?.Stop();
		_videoPreview?.Dispose();
		_videoPreview = null;
		_videoEdit = null;
		VideoPicture.Source = null;
		_previewBitmap?.Dispose();
		_previewBitmap = null;
		_previewFrameShown = -1;
		VideoPanel.IsVisible = false;
		ShowVideoTools(false);
		// The inserts bar comes back only if the user's setting shows it, not just because it was
		// hidden for the video.
		PluginBar.IsVisible = _settings.ShowInserts;
	}

	/// <summary>
	/// The toolbar while a video's open: only Trim, Delete and saving the sound, which cut or save the
	/// picture and the sound together. Everything else here is for making or changing sound, which a
	/// video doesn't have any.
	/// </summary>
	void ShowVideoTools(bool video)
	{
		if (video)
		{
			foreach (var tool in ToolsPanel.Children)
			{
				// A tool already in _hiddenForVideo keeps the visibility it had before the first
				// hiding, so calling this twice doesn't record it as hidden.
				if (!ReferenceEquals(tool, TrimButton) && !ReferenceEquals(tool, DeleteButton)
					&& !ReferenceEquals(tool, SavePicturesButton) && !_hiddenForVideo.ContainsKey(tool))
				{
					_hiddenForVideo[tool] = tool.IsVisible;
					tool.IsVisible = false;
				}
			}
			ScopeHint.IsVisible = false;
			SavePicturesButton.IsVisible = true;
		}
		else
		{
			SavePicturesButton.IsVisible = false;
			// Each tool goes back to how it was before the video, not simply to visible.
			foreach (var (tool, wasVisible) in _hiddenForVideo) tool.IsVisible = wasVisible;
			_hiddenForVideo.Clear();
			ScopeHint.IsVisible = true;
		}
	}

	/// <summary>Says why the tools without a picture can't be used on a video, and offers the two that can.</summary>
	bool VideoRefuses(string what)
	{
		if (!IsVideo) return false;
		ShowStatus($"{what} doesn't work on a video. Delete and Trim do: they cut the picture and sound together, without re-encoding.");
		return true;
	}

	/// <summary>
	/// Cuts the selection out of a video, the sound and the pictures both, without re-encoding either: where
	/// Trim keeps the selection it's given, this cuts back to the keyframe the kept pictures start at, and the
	/// sound with it; Delete cuts out the range the kept pictures could start at and the ones that last still
	/// show, and the sound with them.
	/// </summary>
	async Task CutVideoAsync(FrameRange selection, bool trim)
	{
		if (_videoEdit is not { } video || _session is null) return;
		// SnapTrim and SnapDelete give back a range the video can be cut at; an empty one means no
		// keyframe fits, and nothing is changed.
		var kept = trim ? video.SnapTrim(selection) : video.SnapDelete(selection);
		if (kept.IsEmpty)
		{
			ShowStatus(trim
				? "A video can only be trimmed to start on a keyframe (a complete picture), and there isn't one in the selection. Select a little more."
				: "A video can only be cut where a keyframe (a complete picture) starts what's left, and there isn't one near the selection's end. Select a little more.");
			return;
		}
		var description = trim ? "Trim" : "Delete";
		await EditAsync(
			description,
			session =>
			{
				// The session and the video edit are cut with the same range and tagged with the
				// session's StateId, so the picture cut can be matched to the sound's state.
				if (trim) { session.TrimTo(kept); video.Trim(kept, session.StateId); }
				else { session.Delete(kept, description); video.Delete(kept, session.StateId); }
			},
			() => new FrameRange(trim ? 0 : kept.Start, 0),
			true);
		// Anything past a hundredth of a second of snapping (SampleRate / 100, so 480 frames at 48
		// kHz) is worth telling the user about; smaller moves go by silently.
		if (Math.Abs(kept.Start - selection.Start) + Math.Abs(kept.End - selection.End) > _session.Audio.SampleRate / 100)
			ShowStatus($"{description}: done, from {Format(kept.Start)} to {Format(kept.End)}. The edges moved to the nearest places a video can be cut without re-encoding (a keyframe starts what's left). ⌘Z undoes it.");
	}

	/// <summary>Saves the cut video to a path, and makes it the open file; false if it couldn't be written.</summary>
	async Task<bool> SaveVideoAsync(string target, bool replaceExisting)
	{
		if (_videoEdit is not { } video || _session is not { } session) return false;
		string temporary = null;
		string problem = null;
		var finished = await RunBusyAsync($"Saving {Path.GetFileName(target)}…", async (progress, token) =>
		{
			try
			{
				// Write makes a temporary file; it's kept here so a failure or cancel before the
				// commit can have it removed below.
				temporary = await Task.Run(() => video.Write(target, progress, token), token);
				var ready = temporary;
				// The player lets go of the target while it's replaced, so the file isn't held
				// open during the move.
				await _mainPlayer.RunWithFileReleasedAsync(target, () =>
				{
					if (replaceExisting)
					{
						// Replacing the open file: the preview reading it has to let go of it too.
						_videoPreview?.Dispose();
						_videoPreview = null;
					}
					SafeFile.Commit(ready, target, replaceExisting);
					return Task.CompletedTask;
				});
				temporary = null; // committed; whatever's still there is a stray
			}
			catch (VideoCutException failed) { problem = failed.Message; }
		});
		// Runs after the busy work whatever way it ended, so a stray temporary file is removed on
		// failure or cancel.
		if (temporary != null) SafeFile.Discard(temporary);
		if (problem != null) { await MessageWindow.ShowAsync(this, problem, "Save", MessageButtons.Ok, MessageResult.None); return false; }
		// Cancelled or otherwise unfinished: nothing is marked saved or reloaded.
		if (!finished) return false;
		session.MarkSaved();
		AudioTools.NotifyMainPlayerChanged();
		if (replaceExisting) AudioTools.NotifyFilesReplaced([target]);
		_lastSavedPath = target;
		// The saved file is reloaded so the session, video and preview all describe what's on
		// disk.
		await LoadAsync(target);
		ShowStatus($"Saved \"{Path.GetFileName(target)}\", without re-encoding: the pictures and sound kept are exactly as they were.");
		ShowFileButton.IsVisible = true;
		return true;
	}

	/// <summary>Saves a video as a file other than the open one's, when it's a container this can cut.</summary>
	async Task<bool> SaveVideoAsNewAsync()
	{
		var extension = Path.GetExtension(_path);
		IStorageFile file;
		try
		{
			file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
			{
				Title = "Save as new version",
				SuggestedFileName = Path.GetFileNameWithoutExtension(_path) + " (edited)" + extension,
				DefaultExtension = extension,
				ShowOverwritePrompt = true,
				SuggestedStartLocation = await StorageProvider.TryGetFolderFromPathAsync(Path.GetDirectoryName(_path) ?? "."),
				FileTypeChoices =
				[
					new FilePickerFileType($"{extension.TrimStart('.').ToUpperInvariant()} video") { Patterns = ["*" + extension] },
				],
			});
		}
		catch (Exception exception) { ShowStatus($"Couldn't ask where to save the video ({exception.Message})."); return false; }
		if (file?.TryGetLocalPath() is not { } target) return false;
		// A name with an extension the cutter can't write is put back to the open video's own
		// extension.
		if (!Mp4Cutter.CanCut(target))
		{
			target = Path.ChangeExtension(target, extension);
			// The picker only confirmed the name typed, so a file under the changed name is asked about here.
			if (File.Exists(target) && await MessageWindow.ShowAsync(this,
					$"\"{Path.GetFileName(target)}\" already exists. Replace it?",
					"Save", MessageButtons.YesNo, MessageResult.No) != MessageResult.Yes)
				return false;
		}
		// Overwriting is only asked for when the file is already there; the picker, or the question
		// above, has already confirmed it.
		return await SaveVideoAsync(target, File.Exists(target));
	}

	void OnSavePicturesMenu(object sender, RoutedEventArgs e)
	{
		if (!IsVideo) return;
		var menu = MenuAbove();
		Add("Frames as images…", "Every frame, or so many a second, as PNG or JPEG files", false);
		Add("GIF…", "An animated GIF, to share", true);
		menu.Items.Add(new Separator());
		var copy = MenuEntry("Smaller copy or other format…",
			tip: "Re-encoded smaller (H.264 or HEVC), or just the sound as MP3, FLAC or WAV");
		copy.Click += async (_, _) => await SaveCopyAsync();
		menu.Items.Add(copy);
		menu.Open(SavePicturesButton);

		void Add(string header, string detail, bool gif)
		{
			var item = MenuEntry(header, tip: detail);
			item.Click += async (_, _) => await SavePicturesAsync(gif);
			menu.Items.Add(item);
		}
	}

	/// <summary>Re-exports the video's picture and sound cut, on request: a smaller file of it, or just one half.</summary>
	async Task SaveCopyAsync()
	{
		if (_videoEdit is not { } video || _session is not { } session || IsBusy) return;
		var audio = session.Audio;
		var sampleRate = (double)audio.SampleRate;
		var selection = Selection;
		double from, to;
		// Sample frames are turned into seconds, as the export works in time; for example, frame
		// 96,000 at 48 kHz is 2 s.
		if (!selection.IsEmpty) { from = selection.Start / sampleRate; to = selection.End / sampleRate; }
		else { from = 0; to = video.Length; } // nothing selected: the whole of it
		(int Width, int Height) size;
		try { size = VideoExport.PictureSize(video); }
		catch (NotSupportedException) { size = (0, 0); }
		// A width of zero, returned or set when the size can't be read, means there's nothing to
		// encode.
		if (size.Width == 0)
		{
			ShowStatus("This video's pictures couldn't be read, so it can't be copied.");
			return;
		}
		var choice = await VideoCopyWindow.AskAsync(this, video, audio, from, to, size);
		if (choice == null) return;
		string note = null;
		string problem = null;
		var finished = await RunBusyAsync($"Saving {Path.GetFileName(choice.Path)}…", async (progress, token) =>
		{
			try
			{
				note = await Task.Run(() => VideoCopy.Save(video, audio, from, to, choice, size, progress, token), token);
			}
			catch (Exception failed) when (failed is InvalidDataException or NotSupportedException or VideoCutException or IOException or UnauthorizedAccessException or VideoEncoderException)
			{
				problem = failed.Message;
			}
		});
		if (problem != null)
		{
			ShowStatus("That didn't work.");
			await MessageWindow.ShowAsync(this, problem, "Save a copy", MessageButtons.Ok, MessageResult.None);
			return;
		}
		// The file's length is read below, so a save that left no file ends here without a
		// message.
		if (!finished || !File.Exists(choice.Path)) return;
		_lastSavedPath = choice.Path;
		ShowFileButton.IsVisible = true;
		ShowStatus($"Saved \"{Path.GetFileName(choice.Path)}\": {VideoExport.DescribeBytes(new FileInfo(choice.Path).Length)}. {note}".TrimEnd());
	}

	/// <summary>Pulls the video's frames, or a GIF of them, out to files, for the selection or the whole video.</summary>
	async Task SavePicturesAsync(bool gif)
	{
		if (_videoEdit is not { } video || _session is not { } session || IsBusy) return;
		var sampleRate = session.Audio.SampleRate;
		var selection = Selection;
		double from, to;
		if (!selection.IsEmpty) { from = selection.Start / (double)sampleRate; to = selection.End / (double)sampleRate; }
		else { from = 0; to = video.Length; } // nothing selected: the whole of it
		(int Width, int Height) size;
		try { size = VideoExport.PictureSize(video); }
		catch (NotSupportedException) { size = (0, 0); }
		if (size.Width == 0)
		{
			ShowStatus("This video's pictures couldn't be read, so they can't be saved.");
			return;
		}
		var choice = await FrameExportWindow.AskAsync(this, video, from, to, size, gif);
		if (choice == null) return;
		string saved = null;
		string problem = null;
		var count = 0;
		var finished = await RunBusyAsync(gif ? $"Making {Path.GetFileName(choice.GifPath)}…" : "Saving frames…", async (progress, token) =>
		{
			try
			{
				saved = await Task.Run(() =>
				{
					var pictures = VideoExport.Pictures(video, from, to, gif ? choice.GifRate : choice.PerSecond);
					// Counted inside the work so the message afterwards can give how many pictures
					// were written.
					count = pictures.Count;
					if (!gif) return VideoExport.SaveFrames(video, pictures, choice.Folder, choice.Format, progress, token);
					VideoExport.SaveGif(video, pictures, choice.GifRate, choice.GifWidth, choice.Loop, choice.Dither, choice.GifPath, progress, token);
					return choice.GifPath;
				}, token);
			}
			catch (InvalidDataException failed) { problem = failed.Message; }
			catch (VideoCutException failed) { problem = failed.Message; }
		});
		if (problem != null)
		{
			ShowStatus("That didn't work.");
			await MessageWindow.ShowAsync(this, problem, gif ? "Save a GIF" : "Save frames", MessageButtons.Ok, MessageResult.None);
			return;
		}
		if (!finished || saved == null) return;
		_lastSavedPath = saved;
		ShowFileButton.IsVisible = true;
		ShowStatus(gif
			? $"Saved \"{Path.GetFileName(saved)}\": {count} frames, {VideoExport.DescribeBytes(new FileInfo(saved).Length)}."
			: $"Saved {count} {(count == 1 ? "frame" : "frames")} in \"{Path.GetFileName(saved)}\".");
	}

	// --- The preview, a picture from somewhere in the video ---

	/// <summary>Keeps the preview's picture at the caret, moving it while the playhead passes instead.</summary>
	void OnPreviewTick(object sender, EventArgs e)
	{
		if (_videoEdit is not { } video || _session is not { } session) return;
		var sampleRate = (double)session.Audio.SampleRate;
		PreviewTimeText.Text = Format(_player.IsPlaying ? _player.PositionFrame : Waveform.CursorFrame);
		if (_videoPreview is not { } preview) return; // no picture to ask for, but the time went on
		// The picture is asked for where the sound is.
		if (_player.IsPlaying)
		{
			var target = video.OriginalTime(_player.PositionFrame / sampleRate);
			// A playing preview more than 0.35 s off the sound is restarted, but no more than once
			// every 600 ms, so a slow start doesn't keep restarting it.
			if (!preview.IsPlaying || Math.Abs(preview.Time - target) > 0.35)
				if (DateTime.UtcNow - _previewPlayAsked > TimeSpan.FromMilliseconds(600))
				{
					_previewPlayAsked = DateTime.UtcNow;
					preview.Play(target); // started again only when it's really left the picture behind, never each tick
				}
			// Reset so that stopping makes the still picture be asked for again.
			_previewAsked = -1;
		}
		else
		{
			// Where a shift-drag's picture is, or next to the cursor.
			var selection = Selection;
			var frame = Waveform.CursorFrame;
			// While a selection's end is being dragged with its start fixed, the last frame inside
			// it is shown; otherwise its start.
			if (!selection.IsEmpty)
				frame = selection.End != _previewSelection.End && selection.Start == _previewSelection.Start
					? selection.End - 1 : selection.Start;
			_previewSelection = selection;
			// Times in the edited sound are mapped back to the uncut file, which is what the
			// preview reads.
			var time = video.OriginalTime(Math.Max(0, frame) / sampleRate);
			// A still picture is asked for only when the time moved by more than half a
			// millisecond, or to stop a playing preview.
			if (preview.IsPlaying || Math.Abs(time - _previewAsked) > 0.0005)
			{
				_previewAsked = time;
				preview.Show(time);
			}
		}
		ShowPreviewPicture(preview.Frames);
	}

	/// <summary>Draws the preview's newest picture into the preview's own bitmap, only when there's a new one.</summary>
	void ShowPreviewPicture(VideoFrames frames)
	{
		// Frames.Count changes when a new picture arrives; if it hasn't, there's nothing new to
		// draw.
		if (frames.Count == _previewFrameShown) return;
		if (!frames.CopyLatest((pixels, width, height, stride) =>
		{
			// The bitmap is remade only when the picture's size changes, and the old one is
			// disposed first.
			if (_previewBitmap == null || _previewBitmap.PixelSize.Width != width || _previewBitmap.PixelSize.Height != height)
			{
				_previewBitmap?.Dispose();
				_previewBitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, Avalonia.Platform.AlphaFormat.Opaque);
				VideoPicture.Source = _previewBitmap;
			}
			using var locked = _previewBitmap.Lock();
			// Only the shorter of the two row lengths is copied, so neither buffer's row is
			// overrun.
			CopyRows(pixels, stride, locked.Address, locked.RowBytes, Math.Min(stride, locked.RowBytes), height);
			_previewFrameShown = frames.Count;
		}))
			return;
		VideoPicture.InvalidateVisual();
	}

	/// <summary>Copies the rows of one memory into another, when their strides differ and a straight copy of the bytes wouldn't line rows up.</summary>
	static unsafe void CopyRows(IntPtr source, int sourceStride, IntPtr target, int targetStride, int rowBytes, int rows)
	{
		if (sourceStride == targetStride)
		{
			// Equal strides: the whole block is copied at once, rows * stride bytes.
			Buffer.MemoryCopy((void*)source, (void*)target, (long)targetStride * rows, (long)sourceStride * rows);
			return;
		}
		// Otherwise each row is copied on its own, starting at its own offset in each buffer.
		for (var row = 0; row < rows; row++)
			Buffer.MemoryCopy((void*)(source + row * sourceStride), (void*)(target + row * targetStride), rowBytes, rowBytes);
	}
}
