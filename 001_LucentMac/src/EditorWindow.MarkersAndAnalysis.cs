/*
 * Holds three groups of window behaviour. ShowPreviewLoop runs music analysis directly, then
 * proposes a loop and finds loops. The marker commands change markers through the EditSession and
 * then call ShowMarkers to push the list to the waveform and refresh history. The analysis part
 * builds the statistics text and steps through clipping highlights. Marker methods that take an
 * index check it against the current marker count before using it.
 */
#pragma warning disable IDE0055

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lucent.Editor;
using Lucent.Editor.Dsp;

namespace Lucent.Mac;

public partial class EditorWindow
{
	// -----  Beats, bars, and loops  --------------------------------------------

	internal Avalonia.Controls.Control TakeLoopMakerCard() { var card = LoopPopup.Child!; LoopPopup.Child = null; return card; }

	/// <summary>
	/// Analyzes on the calling thread and records the same audio in both _musicOf and _musicFor. It
	/// turns the beat display on and proposes a 4-bar selection a third of the way in. If there is
	/// no grid or no room, the selection is left as it was.
	/// </summary>
	internal void ShowPreviewLoop() {
		if (_session is not { } session) {
			return;
		}
		_music = MusicAnalysis.Analyze(session.Audio, default); _musicOf = _musicFor = session.Audio;
		Waveform.Grid = _music.Grid; BeatsToggle.IsChecked = true; Waveform.ShowBeatGrid = true;
		// Example: with 300000 frames the anchor is 100000.
		if (_music.Grid?.BarsAt(session.Audio.Frames / 3, 4, session.Audio.Frames) is { } spot) {
			Waveform.Selection = spot;
		}
		FindLoops(); UpdateSelectionInfo(); ShowMusic();
	}
	// -----  Markers  ------------------------------------------------------------

	private void AddMarker(int frame) {
		EditSession? session = _session;
		// Markers aren't added while the window is busy or when there is no session.
		if (session == null || this.IsBusy) {
			return;
		}
		var name = NextMarkerName(session);
		// The frame is snapped first. The returned index is used to read the stored marker back,
		// so the status shows the name and frame as saved.
		var index = session.AddMarker(this.SnapFrame(frame), name);
		this.ShowMarkers();
		ShowStatus(string.Concat($"Added \"{session.Markers[index].Name}\" at {Format(session.Markers[index].Frame)}. ", "Drag its flag to move it, or right-click it to rename it. [ and ] go from marker to marker."));
	}

	private static string NextMarkerName(EditSession session) {
		// Counts up from the marker count plus one until the name is unused. Example: with "Marker
		// 1" and "Marker 3" it tries 3, finds it taken, and returns "Marker 4".
		int num = session.Markers.Count + 1;
		while (session.Markers.Any((Marker m) => m.Name == $"Marker {num}")) {
			num++;
		}
		return $"Marker {num}";
	}
	private void ShowMarkers() {
		EditSession? s = _session;
		if (s != null) {
			Waveform.Markers = s.Markers;
			UpdateHistory();
		}
	}

	private void GoToMarker(int index) {
		EditSession? session = _session;
		if (session == null || index < 0 || index >= session.Markers.Count) {
			return;
		}
		Marker marker = session.Markers[index];
		// Clears the selection so the cursor alone marks the spot. While playing, playback
		// restarts from the marker through to the end.
		Waveform.ClearSelection();
		Waveform.CursorFrame = marker.Frame;
		Waveform.KeepInView(marker.Frame);
		if (_player.IsPlaying) {
			PlayFrom(marker.Frame, session.Audio.Frames, _previewThrough);
		}
		ShowStatus(marker.Name + "  ·  " + Format(marker.Frame));
	}

	private void MoveMarker(int index, int frame) {
		EditSession? session = _session;
		// Like adding, moving is ignored while busy.
		if (session == null || this.IsBusy) {
			return;
		}
		session.MoveMarker(index, frame);
		this.ShowMarkers();
	}

	private void GoToNextMarker(bool forward) {
		EditSession? session = _session;
		if (session == null || session.Markers.Count == 0) {
			ShowStatus("There are no markers yet. M adds one at the cursor.");
			return;
		}
		int from = _player.IsPlaying ? _player.PositionFrame : Waveform.CursorFrame;
		// While playing, backward search skips markers less than half a second behind the playhead
		// (22050 frames at 44.1 kHz). Pressing [ just after passing a marker then reaches the one
		// before it.
		int slack = (_player.IsPlaying ? session.Audio.SampleRate / 2 : 0);
		var entry = session.Markers.Select((Marker m, int i) => (m, i)).ToList();
		// Searches in list order. When nothing matches, the default tuple has a null marker.
		var target = (forward ? entry.FirstOrDefault(m => m.m.Frame > from) : entry.LastOrDefault(m => m.m.Frame < from - slack));
		if (target.m == null) {
			ShowStatus(forward ? "There are no more markers after this." : "There are no markers before this.");
		} else {
			GoToMarker(target.i);
		}
	}
	private void ShowMarkerMenu(int index) {
		EditSession? session = _session;
		if (session == null || index < 0 || index >= session.Markers.Count) {
			return;
		}
		Marker marker = session.Markers[index];
		var menu = new ContextMenu { Placement = PlacementMode.Pointer };
		menu.Items.Add(MenuEntry(marker.Name + "  ·  " + Format(marker.Frame)));
		MenuAction("Go here", () => GoToMarker(index));
		MenuAction("Play from here", () => Play(marker.Frame, session.Audio.Frames));
		// The end is the next marker's frame, or the end of the audio for the last marker. The
		// select entry is disabled unless that end lies after the marker.
		int end = ((index + 1 < session.Markers.Count) ? session.Markers[index + 1].Frame : session.Audio.Frames);
		MenuAction(index + 1 < session.Markers.Count ? "Select to the next marker" : "Select to the end", delegate {
			Waveform.ClearSelection();
			Waveform.Selection = new FrameRange(marker.Frame, end - marker.Frame);
			UpdateSelectionInfo();
		}, end > marker.Frame);
		menu.Items.Add(new Separator());
		// The rename runs on without being awaited.
		MenuAction("Rename…", delegate { _ = RenameMarkerAsync(index); });
		MenuAction("Delete marker", delegate {
			// Removes by the index captured when the menu was built.
			session.RemoveMarker(index);
			ShowMarkers();
		});
		menu.Open(Waveform);

		// Binds this menu and passes no key gesture to the shared helper.
		void MenuAction(string header, Action action, bool enabled = true) => EditorWindow.MenuAction(menu, header, action, null, enabled);
	}

	private async Task RenameMarkerAsync(int index) {
		EditSession? session = _session;
		if (session == null || index < 0 || index >= session.Markers.Count) {
			return;
		}
		string old = session.Markers[index].Name;
		// The validator rejects an empty name. A null result leaves the marker unchanged.
		string? text = await PromptWindow.AskAsync(this, "Rename marker", "A name for this spot, such as Chorus or Guitar solo.", "Rename", old, answer => answer.Length == 0 ? "Type a name." : null);
		if (text != null) {
			session.RenameMarker(index, text);
			ShowMarkers();
		}
	}

	private void OnMarkers(object? sender, RoutedEventArgs e) {
		EditSession? session = _session;
		if (session == null) {
			return;
		}
		ContextMenu item = MenuAbove();
		IReadOnlyList<Marker> markers = session.Markers;
		bool some = markers.Count > 0;
		MenuAction(item, "Add a marker at the cursor", delegate {
			AddMarker(Waveform.CursorFrame);
		}, "M", enabled: true, "Press M while playing to mark spots in time with the music");
		MenuAction(item, "Previous marker", () => GoToNextMarker(forward: false), "[", some);
		MenuAction(item, "Next marker", () => GoToNextMarker(forward: true), "]", some);
		if (some) {
			item.Items.Add(new Separator());
			// Lists at most ListedMarkers markers, then a line counting the rest.
			foreach (var (marker, i) in markers.Select((Marker m, int i) => (m, i)).Take(ListedMarkers)) {
				MenuAction(item, marker.Name + "  ·  " + Format(marker.Frame), () => GoToMarker(i));
			}
			if (markers.Count > ListedMarkers) {
				item.Items.Add(MenuEntry($"…and {markers.Count - ListedMarkers} more"));
			}
			item.Items.Add(new Separator());
			MenuAction(item, "Split into clips at every marker", SplitAtMarkers, null, enabled: true, "Then each part can be moved, or deleted, on its own");
			MenuAction(item, "Delete all markers", ClearMarkers);
		}
		item.Items.Add(new Separator());
		item.Items.Add(MenuEntry("Markers aren't saved into the file"));
		item.Open(MarkersButton);
	}

	// -----  Analysis  -----------------------------------------------------------

	private static string Describe(AudioStats stats, int channels) {
		// Builds a plain-text table. Labels are padded to 20 columns and each channel cell to 14,
		// with numbers in the current culture. The header row appears only for more than one
		// channel; channel index 2 reads "Channel 3".
		var culture = CultureInfo.CurrentCulture;
		var text = new StringBuilder();
		if (channels > 1) {
			Row(string.Empty, channel => channel switch { 0 => "Left", 1 => "Right", _ => $"Channel {channel + 1}" });
		}
		Row("Peak", channel => stats.PeakDb[channel].ToString("0.0", culture) + " dB");
		Row("True peak", channel => stats.TruePeakDb[channel].ToString("0.0", culture) + " dB");
		Row("RMS level", channel => stats.RmsDb[channel].ToString("0.0", culture) + " dB");
		Row("DC offset", channel => stats.DcOffset[channel].ToString("0.0000", culture));
		text.AppendLine();
		text.AppendLine($"{"Loudness".PadRight(20)}{Lufs(stats.IntegratedLufs)}");
		// A missing range shows a dash. The Lufs helper also shows a dash for null, infinite or
		// NaN values.
		text.AppendLine($"{"Loudness range".PadRight(20)}{(stats.LoudnessRange is { } range ? range.ToString("0.0", culture) + " LU" : "–")}");
		text.AppendLine($"{"Loudest moment".PadRight(20)}{Lufs(stats.MaxMomentaryLufs)} (0.4 s), {Lufs(stats.MaxShortTermLufs)} (3 s)");
		if (stats.Correlation is { } correlation) {
			// Above 0.95 counts as almost mono, below 0 as out of phase, and anything else as
			// healthy. The format prints a plus sign, a minus sign or a bare zero.
			var verdict = correlation > 0.95 ? "almost mono" : correlation < 0 ? "out of phase: it may vanish in mono" : "healthy stereo";
			text.AppendLine($"{"Stereo correlation".PadRight(20)}{correlation.ToString("+0.00;−0.00;0.00", culture)} ({verdict})");
		}
		text.AppendLine();
		var truePeak = AudioStats.Highest(stats.TruePeakDb);
		// With no clipped samples, a highest true peak above 0 dB still earns a warning. The count
		// uses thousands separators and drops the plural for exactly one.
		text.Append(stats.ClippedSamples <= 0
			? truePeak > 0 ? "No clipped samples, but the true peak is over 0 dB, so it may distort once converted. A limiter at −1 dB fixes that." : "No clipping."
			: $"Clipping: {stats.ClippedSamples:N0} clipped sample{(stats.ClippedSamples == 1 ? string.Empty : "s")}. Show clipping marks where.");
		return text.ToString();

		string Lufs(double? value) => value is double v && double.IsFinite(v) ? v.ToString("0.0", culture) + " LUFS" : "–";

		void Row(string label, Func<int, string> cell) {
			text.Append(label.PadRight(20));
			for (var channel = 0; channel < channels; channel++) {
				text.Append(cell(channel).PadRight(14));
			}
			text.AppendLine();
		}
	}

	private void OnShowClipping(object? sender, RoutedEventArgs e) {
		if (_session is not { } session) {
			return;
		}
		// Searches only _analysisRange. The highlights are replaced even when empty, which clears
		// old marks. The cursor then goes to the range start so the forward step lands on the
		// first spot.
		var spots = AudioAnalysis.FindClipping(session.Audio, _analysisRange);
		AnalysisPopup.IsOpen = false;
		Waveform.Highlights = spots;
		if (spots.Count == 0) {
			ShowStatus("No clipping was found.");
			return;
		}
		Waveform.ClearSelection();
		Waveform.CursorFrame = _analysisRange.Start;
		GoToNextHighlight(true);
		ShowStatus(string.Concat($"{spots.Count} clipped spot{(spots.Count == 1 ? " is" : "s are")} marked in red. F3 goes to the next, ⇧F3 to the one before. ", "A limiter, or turning the volume down, keeps it from getting worse; clipping that's already there can't be fully undone."));
	}

	private void GoToNextHighlight(bool forward) {
		var highlights = Waveform.Highlights;
		if (highlights.Count == 0) {
			ShowStatus("Nothing is marked. Analyze, then Show clipping, marks where the audio clips.");
			return;
		}
		// With a selection, a forward search starts one frame past its start, so the currently
		// selected spot isn't found again. A backward search takes spots strictly before it.
		int from = Selection.IsEmpty ? Waveform.CursorFrame : forward ? Selection.Start + 1 : Selection.Start;
		// Nullable elements make a failed search return null rather than an all-zero range.
		var spots = highlights.Cast<FrameRange?>();
		var found = forward ? spots.FirstOrDefault(s => s!.Value.Start >= from) : spots.LastOrDefault(s => s!.Value.Start < from);
		if (found is not { } spot) {
			ShowStatus(forward ? "That was the last marked spot." : "That was the first marked spot.");
			return;
		}
		// The span is 20 times the spot length, but at least a twentieth of a second. For a
		// 10-frame spot at 44.1 kHz the span is 2205 frames, and zooming happens only when the
		// view exceeds 88200 frames.
		int span = Math.Max(spot.Length * 20, (_session?.Audio.SampleRate ?? 44100) / 20);
		if (Waveform.ViewLength > span * 40) {
			Waveform.Zoom(span * 4 / Waveform.ViewLength);
		}
		Waveform.Selection = spot;
		Waveform.ScrollTo(spot.Start, 0.5);
		// The spot's 1-based position in the highlight list.
		int number = highlights.ToList().IndexOf(spot) + 1;
		ShowStatus($"Marked spot {number} of {highlights.Count}, at {Format(spot.Start)}.");
	}

	private void OnCloseAnalysis(object? sender, RoutedEventArgs e) {
		AnalysisPopup.IsOpen = false;
	}
}
#pragma warning restore IDE0055
