/*
 * Small helper classes hold the state that the editor window's event handlers, menu actions and
 * background jobs need. The window fills their public fields first, then wires a method to an
 * event or passes it as a delegate. Background work such as saving a preset, splitting stems,
 * applying an effect or running an edit goes through Task.Run. Results land in fields that the
 * caller reads after awaiting. The clip menu class keeps every action of one clip context menu,
 * sharing the clip, frame and selection flags captured when that menu opened.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Lucent.Editor;
using Lucent.Editor.Dsp;
using Lucent.Editor.Effects;
using Lucent.Editor.Plugins;
using Lucent.Editor.Stems;
using Lucent.Video;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Bitmap = Avalonia.Media.Imaging.Bitmap;

namespace Lucent.Mac;

public partial class EditorWindow : Window
{
/// <summary>
/// Adapts a parameterless Action to the routed Click signature; click must be set before the event
/// fires or the call throws a NullReferenceException.
/// </summary>
private sealed class ClickClosure
{
	public Action click;

	internal void OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
{
	click();
}
}

private sealed class OpenChainClosure
{
	public string path;

	public EditorWindow window;

	/// <summary>
	/// Event handlers must return void, so this is async void, and an exception from OpenChainAsync
	/// is raised on the synchronization context instead of reaching the event raiser.
	/// </summary>
	internal async void OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
{
	await this.window.OpenChainAsync(this.path);
}
}

private sealed class SaveChainPresetClosure
{
	public string name;

	public List<ChainSlot> slots;

	public string path;

	/// <summary>
	/// Builds the preset from name and slots and writes it to path on a thread-pool thread, so the
	/// file write does not block the UI thread.
	/// </summary>
	internal async Task SaveAsync(IProgress<double> progress, CancellationToken token)
	{
		await Task.Run(() => PluginChain.ToPreset(name, slots).Save(path));
	}
}

private sealed class StemSplitClosure
{
public StemSet stems;

public AudioBuffer audio;

internal async Task SplitAsync(IProgress<double> progress, CancellationToken token)
{
	// stems is assigned inside the worker, so it holds the split result only after the awaited
	// task completes; the token both cancels the task before it starts and is handed to Split.
	await Task.Run(() => this.stems = StemCache.Split(this.audio, progress.Report, token), token);
}
}

private sealed class PreviewProcessorClosure
{
public IStreamProcessor processor;

internal ISampleProvider Wrap(ISampleProvider source)
{
	// Playback of the preview goes through the wrapping provider, so the processor shapes what is
	// heard.
	return new StreamPreviewProvider(source, processor);
}
}

private sealed class SpectrumClosure
{
public AudioBuffer audio;

public FrameRange range;

internal double[] Compute()
{
	return AudioAnalysis.AverageSpectrum(this.audio, this.range, 8192, 600);
}
}

/// <summary>
/// Every setter writes one field of the shared settings objects and does not notify the window; the
/// slider handler calls DynamicsChanged after each set, and the true-peak handler calls it
/// directly.
/// </summary>
private sealed class DynamicsClosure
{
public CompressorSettings compressor;

public LimiterSettings limiter;

public CheckBox truePeak;

public EditorWindow window;

internal void SetThreshold(double v)
{
compressor.ThresholdDb = v;
}

internal void SetRatio(double v)
{
compressor.Ratio = v;
}

internal void SetAttack(double v)
{
compressor.AttackMs = v;
}

internal void SetRelease(double v)
{
compressor.ReleaseMs = v;
}

internal void SetKnee(double v)
{
compressor.KneeDb = v;
}

internal void SetMakeup(double v)
{
compressor.MakeupDb = v;
}

internal void SetLimiterInput(double v)
{
limiter.InputGainDb = v;
}

internal void SetLimiterCeiling(double v)
{
limiter.CeilingDb = v;
}

internal void SetLimiterRelease(double v)
{
limiter.ReleaseMs = v;
}

internal void OnTruePeakClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
{
	// An indeterminate checkbox (IsChecked null) counts as off.
	limiter.TruePeak = this.truePeak.IsChecked ?? false;
	this.window.DynamicsChanged();
}
}

private sealed partial class SliderClosure
{
public Action<double> set;

public Slider slider;

public Func<double, string> format;

public EditorWindow window;

/// <summary>
/// The setting is written before DynamicsChanged runs, so the window reacts to the new value and
/// not the old one.
/// </summary>
internal void OnValueChanged(object? sender, Avalonia.Controls.Primitives.RangeBaseValueChangedEventArgs e)
{
set(this.slider.Value);
shown.Text = this.format(this.slider.Value);
this.window.DynamicsChanged();
}
}

private sealed class NoiseProfileClosure
{
public AudioBuffer audio;

public FrameRange selection;

/// <summary>
/// The profile is learned only from the frames inside selection.
/// </summary>
internal NoiseProfile Learn()
{
	return NoiseProfile.Learn(this.audio, this.selection);
}
}

private sealed class ChannelsClosure
{
public int channels;

internal void Convert(EditSession s)
{
	s.ConvertChannels(this.channels);
}
}

private sealed partial class SaveMenuClosure
{
public EditorWindow window;

/// <summary>
/// Each picture item gets its own instance, so its gif flag stays fixed; the parent link lets the
/// click reach the window.
/// </summary>
internal void AddPictureItem(string header, string tip, bool gif)
{
	SavePicturesClosure pictures = new SavePicturesClosure();
	pictures.parent = this;
	pictures.gif = gif;
	MenuItem menuItem = EditorWindow.MenuEntry(header, null, true, tip);
	menuItem.Click += pictures.OnClick;
	menu.Items.Add(menuItem);
}

internal async void OnSaveCopyClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
{
	await this.window.SaveCopyAsync();
}
}

private sealed class SavePicturesClosure
{
public bool gif;

public SaveMenuClosure parent;

internal async void OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
{
	await this.parent.window.SavePicturesAsync(this.gif);
}
}

private sealed class PreviewFrameClosure
{
public EditorWindow window;

public VideoFrames frames;

internal void ShowFrame(nint pixels, int width, int height, int stride)
{
	// The bitmap is replaced only when the frame size changes, so same-sized frames reuse one
	// buffer; the old bitmap is disposed and Source is reassigned so the image shows the new one.
	if (this.window._previewBitmap == null || this.window._previewBitmap.PixelSize.Width != width || this.window._previewBitmap.PixelSize.Height != height)
	{
		this.window._previewBitmap?.Dispose();
		this.window._previewBitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96.0, 96.0), PixelFormat.Bgra8888, AlphaFormat.Opaque);
		this.window.VideoPicture.Source = this.window._previewBitmap;
	}
	using (ILockedFramebuffer lockedFramebuffer = this.window._previewBitmap.Lock())
	{
		// Copies height rows, each as many bytes as the smaller of the source stride and the
		// target RowBytes, so neither buffer is overrun; a 1920-wide Bgra8888 frame with stride
		// 7680 into RowBytes 7680 copies 7680 bytes per row.
		CopyRows(pixels, stride, lockedFramebuffer.Address, lockedFramebuffer.RowBytes, Math.Min(stride, lockedFramebuffer.RowBytes), height);
	}
	// Stores frames.Count at the time this frame was drawn.
	this.window._previewFrameShown = this.frames.Count;
}
}

private sealed class LoadProgressClosure
{ 
public EditorWindow window;

public string path;

public Progress<double> progress;

/// <summary>
/// Progress&lt;double&gt; runs this callback on the context it was created on, so the progress bar
/// is updated there rather than on the loader's thread.
/// </summary>
internal void ShowProgress(double value)
{
	this.window.LoadingProgress.Value = value;
}
}

private sealed class LoadClosure
{
public CancellationToken token;

public VideoEdit video;

public AudioBuffer audio;

public LoadProgressClosure loadState;

/// <summary>
/// Order matters: editable video is checked first, other video is rejected with a message, and
/// anything else loads as audio. The video path also keeps the VideoEdit in video and returns the
/// other three items.
/// </summary>
internal (AudioBuffer, SourceFileInfo, bool) Load()
	{
		if (VideoEdit.IsEditableVideo(this.loadState.path))
		{
			var result = VideoEdit.Load(this.loadState.path, this.loadState.progress, this.token);
			this.video = result.Item1;
			return (result.Item2, result.Item3, result.Item4);
		}
		if (VideoFiles.IsVideo(this.loadState.path))
		{
			throw new AudioFileException("The editor cuts MP4, M4V and MOV videos. Other kinds of video can't be edited yet.", null);
		}
		return AudioFileLoader.Load(this.loadState.path, this.loadState.progress, this.token);
	}

internal EditSession CreateSession()
{
	// audio must be assigned from the load result before a session is created.
	return new EditSession(this.audio);
}
}

private sealed class ApplyEffectClosure
{
public EditSession session;

public IAudioEffect effect;

public FrameRange target;

public int? channel;

public (FrameRange, string error) result;

internal async Task ApplyAsync(IProgress<double> progress, CancellationToken token)
{
	// result carries the range and error text from Apply; a null channel is passed through
	// unchanged.
	this.result = await Task.Run(() => this.session.Apply(this.effect, this.target, progress, token, this.channel), token);
}
}

private sealed class EditClosure
{
public Action<EditSession> edit;

public EditSession session;

internal async Task RunAsync(IProgress<double> progress, CancellationToken token)
{
	// The token only stops the task before it starts; edit itself receives no token.
	await Task.Run(() => this.edit(this.session), token);
}
}

private sealed class DeleteSelectionClosure
{
public FrameRange selection;

internal void Delete(EditSession session)
{
	session.Delete(this.selection, "Delete");
}

internal FrameRange CaretAfterDelete()
{
	// The caret is built from the start of the deleted selection and 0, so it lands where the
	// removed frames began.
	return new FrameRange(this.selection.Start, 0);
}
}

private sealed class FrameEdgeClosure
{
public EditSession session;

/// <summary>
/// Frames at or below 0 and at or beyond the frame count are edges; with 48000 frames, both 0 and
/// 48000 return true and 47999 returns false.
/// </summary>
internal bool IsAtEdge(int f)
{
	if (f <= 0)
	{
		return true;
	}
	if (f >= this.session.Audio.Frames)
	{
		return true;
	}
	return false;
}
}

private sealed class FadeSpotClosure
{
public EditorWindow window;

public FadeSpot spot;

internal async void OnRemoveFadeClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
{
	// A fade length of 0 is passed for the spot's clip and direction.
	await this.window.SetClipFadeAsync(this.spot.Clip, this.spot.FadeIn, 0);
}
}

private sealed class FadeShapeClosure
{
public FadeShape shape;

public FadeSpotClosure parent;

/// <summary>
/// The shape is applied to the parent's spot through the parent's window.
/// </summary>
internal async void OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
{
	await this.parent.window.SetFadeShapeAsync(this.parent.spot, this.shape);
}
}

private sealed partial class ClipMenuClosure
{
public bool onSelection;

public bool split;

public EditorWindow window;

public FrameRange clip;

public FrameRange playRange;

public int frame;

public FrameRange target;

public int clipIndex;

internal void SelectClipIfSplit()
{
	// Only a menu opened on a split clip, not on the selection, makes that clip the selection, so
	// the gain and pitch popups then act on it.
	if (!this.onSelection && this.split)
	{
		this.window.Waveform.Selection = this.clip;
	}
}

internal Task PlayAsync()
{
	return EditorWindow.bcn(this.Play);
}

internal void Play()
{
	this.window.Play(this.playRange.Start, this.playRange.End);
}

internal Task SplitAsync()
{
	return EditorWindow.bcn(this.Split);
}

internal void Split()
{
	// On a selection it splits at both edges, so a selection of 100..400 gives cuts at 100 and
	// 400; otherwise it splits at the clicked frame.
	this.window.Split(this.onSelection ? new int[] { this.window.Selection.Start, this.window.Selection.End } : new int[] { this.frame });
}

internal Task SelectClipAsync()
{
	return EditorWindow.bcn(this.SelectClip);
}

internal void SelectClip()
{
	this.window.Waveform.Selection = this.clip;
}

internal Task CopyAsync()
{
	return EditorWindow.bcn(this.window.Copy);
}

internal Task AddMarkerAsync()
{
	return EditorWindow.bcn(this.AddMarker);
}

internal void AddMarker()
{
	this.window.AddMarker(this.onSelection ? this.window.Selection.Start : this.frame);
}

internal Task FadeInAsync()
{
	EditorWindow editorWindow = this.window;
	FadeEffect effect = new FadeEffect(FadeDirection.In);
	EditorWindow editorWindow2 = this.window;
	FadeDirection direction = FadeDirection.In;

	// A split clip clicked outside the selection fades over that clip; otherwise null is passed
	// and FadeRange picks the range itself.
	return editorWindow.ApplyAsync(effect, editorWindow2.FadeRange(direction, (!this.onSelection && this.split) ? this.clip : (FrameRange?)null));
}

internal Task FadeOutAsync()
{
	EditorWindow editorWindow = this.window;
	FadeEffect effect = new FadeEffect(FadeDirection.Out);
	EditorWindow editorWindow2 = this.window;
	FadeDirection direction = FadeDirection.Out;

	return editorWindow.ApplyAsync(effect, editorWindow2.FadeRange(direction, (!this.onSelection && this.split) ? this.clip : (FrameRange?)null));
}

internal Task NormalizeAsync()
{
	// Normalize, reverse and silence act on target as captured when the menu opened.
	return this.window.ApplyAsync(new NormalizeEffect(NormalizeTarget.Peak), new FrameRange?(this.target));
}

internal Task ShowGainAsync()
{
	return EditorWindow.bcn(this.ShowGain);
}

internal void ShowGain()
{
	this.SelectClipIfSplit();
	this.window.GainPopup.IsOpen = true;
}

internal Task ShowPitchAsync()
{
	return EditorWindow.bcn(this.ShowPitch);
}

internal void ShowPitch()
{
	this.SelectClipIfSplit();
	this.window.PitchPopup.IsOpen = true;
}

internal Task ReverseAsync()
{
	return this.window.ApplyAsync(new ReverseEffect(), new FrameRange?(this.target));
}

internal Task SilenceAsync()
{
	return this.window.ApplyAsync(new SilenceEffect(), new FrameRange?(this.target));
}

internal Task DeleteClipAsync()
{
	return this.window.EditAsync("Delete clip", this.DeleteClip, this.CaretAfterDelete);
}

internal void DeleteClip(EditSession s)
{
	s.Delete(this.clip, "Delete");
}

internal FrameRange CaretAfterDelete()
{
	return new FrameRange(this.clip.Start, 0);
}

internal Task MoveClipLeftAsync()
{
	// Targets the slot just before the clip; MoveClipRightAsync targets the slot just after it.
	return this.window.MoveClipAsync(this.clipIndex, this.clipIndex - 1);
}

internal Task MoveClipRightAsync()
{
	return this.window.MoveClipAsync(this.clipIndex, this.clipIndex + 1);
}

internal Task JoinStartAsync()
{
	return EditorWindow.bcn(this.JoinStart);
}

internal void JoinStart()
{
	// Joins at the clip's start edge; JoinEnd joins at its end edge.
	this.window.JoinAt(this.clip.Start);
}

internal Task JoinEndAsync()
{
	return EditorWindow.bcn(this.JoinEnd);
}

internal void JoinEnd()
{
	this.window.JoinAt(this.clip.End);
}

/// <summary>
/// Adds one entry per SilenceLengths value under the header. Lengths below one second are labelled
/// in ms and the others in whole seconds, so 1.0 gives "1 second" and 2.0 gives "2 seconds".
/// </summary>
internal void AddSilenceMenu(string header, int at)
{
	ia insert = new ia();
	insert.bzc = this;
	insert.at = at;
	MenuItem menuItem = EditorWindow.MenuEntry(header, null, true, null);
	double[] silenceLengths = EditorWindow.SilenceLengths;
	for (int i = 0; i < silenceLengths.Length; i++)
	{
		ib length = new ib();
		length.bzd = insert;
		length.seconds = silenceLengths[i];
		EditorWindow.bcm(menuItem, (length.seconds < 1.0) ? $"{length.seconds * FrequencySteps:0} ms" : $"{length.seconds:0} second{((length.seconds == 1.0) ? "" : "s")}", length.bze, null, true);
	}
	menu.Items.Add(menuItem);
}
}

private sealed class AsyncClickClosure
{
public Func<Task> action;

/// <summary>
/// Lets any Task-returning action, such as the clip menu methods, be attached to a Click event.
/// </summary>
internal async void OnClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
{
	await this.action();
}
}
}
