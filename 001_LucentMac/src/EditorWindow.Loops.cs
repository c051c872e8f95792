/*
 * Runs the loop maker popup. ShowMusic refreshes the popup's text and button states from the
 * current music analysis. The make, move, halve/double and find handlers each ask the beat grid
 * for a frame range and pass it to PlayLoop, which selects it, brings it into view, forces looping
 * on and plays it. SnapToBeat picks a beat subdivision from how wide one beat is on screen. Found
 * loops live in _foundLoops, which ShowMusic reads to enable saving and to decide whether to clear
 * the list, so FindLoops fills the field before calling it.
 */
#pragma warning disable IDE0055

using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Lucent.Editor;
using Lucent.Editor.Dsp;

namespace Lucent.Mac;

public partial class EditorWindow
{
	// -----  Beats, bars, and loops  ------------------------------------------

	private BeatGrid? CurrentGrid => CurrentMusic?.Grid;

	// -----  The music window  --------------------------------------------------

	private void ShowMusic()
	{
		var music = CurrentMusic;
		var grid  = music?.Grid;

		// Shows "Listening…" until an analysis exists, then the summary, or a fallback when the
		// analysis has no summary.
		MusicText.Text = music is not null ? music.Summary ?? "No beat or key found" : "Listening…";

		MusicSummary.Text = music is null ? "Finding the tempo and key…"
			: music.Summary ?? string.Empty;
		LoopHint.Text = music is null
			? "Lucent is listening for the beat and key."
			: grid is null
				? "There's no steady beat to follow, so loops can't be measured in bars. Drag across the waveform to choose one by ear."
				: grid.IsSteady
					? "Loops start on a bar and stay in time. Turn on Beats to see the bars and snap to them while you drag the edges."
					: "The tempo moves a little, so the bars follow the beats as played. Turn on Beats to see them and snap to them.";

		// The bar-based actions need a grid. Saving the selection only needs a non-empty
		// selection, and saving found loops needs at least one found loop.
		var hasGrid = grid is not null;
		MakeLoopButton.IsEnabled       = hasGrid;
		LoopMoveButtons.IsEnabled      = hasGrid;
		FindLoopsButton.IsEnabled      = hasGrid;
		SaveLoopButton.IsEnabled       = !Selection.IsEmpty;
		SaveFoundLoopsButton.IsEnabled = _foundLoops.Count > 0;

		// The list is only cleared when nothing is found, so an existing list of found loops
		// survives every refresh.
		if (_foundLoops.Count == 0)
			LoopList.Children.Clear();
	}

	private void OnLoopMaker(object? sender, RoutedEventArgs e)
	{
		ShowMusic();
		LoopPopup.IsOpen = true;
	}

	private void OnBeatsToggle(object? sender, RoutedEventArgs e)
	{
		// Only an explicit true turns beats on; an unchecked or indeterminate (null) toggle turns
		// them off. The setting is saved at once.
		_settings.SnapToBeats = BeatsToggle.IsChecked == true;
		_settings.Save();
		Waveform.ShowBeatGrid = _settings.SnapToBeats;
		UpdateSnap();
		ShowStatus(!_settings.SnapToBeats
			? "Beats off: selections snap to zero crossings again, if Snap is on."
			: CurrentGrid is null
				? "Beats on. There's no steady beat found in this sound, so there's nothing to snap to."
				: "Beats on: the bars are numbered, and the cursor and selection snap to the beat (half and quarter beats when zoomed in). Hold ⌘ to place them freely.");
	}

	/// <summary>
	/// Snap a frame to the beat grid, finer as the view zooms in: whole beats when
	/// zoomed out, then halves, then quarters. With no beat grid, falls back to the
	/// Snap setting's zero crossings.
	/// </summary>
	private int SnapToBeat(int frame)
	{
		var grid = CurrentGrid;
		if (grid is null)
			return SnapFrame(frame);

		// Divisions example: 441000 frames shown across 1000 px is 441 samples per pixel. A
		// 22050-sample beat is then 50 px wide, giving whole beats. At 100 samples per pixel the
		// same beat is 220.5 px, giving quarters. The Max guards avoid dividing by zero before
		// layout.
		var samplesPerPixel = Waveform.ViewLength / Math.Max(1.0, Waveform.Bounds.Width);
		var beatWidth       = grid.SamplesPerBeat / Math.Max(1e-9, samplesPerPixel);
		var divisions       = beatWidth >= 160 ? 4 : beatWidth >= 80 ? 2 : 1;

		// The snapped frame is clamped to [0, frame count]. With no session the upper bound is 0.
		return Math.Clamp(grid.Nearest(frame, divisions), 0, _session?.Audio.Frames ?? 0);
	}

	/// <summary>
	/// Falls back to 4 bars when the stored setting isn't one of LoopLengths.
	/// </summary>
	private int SelectedBars => LoopLengths.Contains(_settings.LoopBars) ? _settings.LoopBars : 4;

	private void OnMakeLoop(object? sender, RoutedEventArgs e)
	{
		if (CurrentGrid is not { } grid || _session is not { } session)
			return;

		// Anchor order: the playhead while playing, otherwise the cursor when nothing is selected,
		// otherwise the selection start.
		var anchor = _player.IsPlaying ? _player.PositionFrame
			: Selection.IsEmpty ? Waveform.CursorFrame : Selection.Start;

		// BarsAt yields null when too few bars fit before the end, and then nothing is selected or
		// played.
		if (grid.BarsAt(anchor, SelectedBars, session.Audio.Frames) is not { } range)
		{
			ShowStatus($"There aren't {SelectedBars} more bars after the cursor. Move it earlier, or pick a shorter loop.");
			return;
		}

		PlayLoop(range);
	}

	private void OnLoopPrevious(object? sender, RoutedEventArgs e) => MoveLoop(-1);
	private void OnLoopNext(object? sender, RoutedEventArgs e)     => MoveLoop(+1);

	private void MoveLoop(int direction)
	{
		if (CurrentGrid is not { } grid || _session is not { } session || Selection.IsEmpty)
		{
			ShowStatus("Make a loop first, then move it along a loop at a time.");
			return;
		}

		// A null result means the loop can't shift a whole loop length in that direction without
		// leaving the audio.
		if (grid.Move(Selection, direction, session.Audio.Frames) is not { } range)
		{
			ShowStatus(direction < 0
				? "That's as early as a loop this long can go."
				: "That's as late as a loop this long can go.");
			return;
		}

		PlayLoop(range);
	}

	private void OnLoopHalve(object? sender, RoutedEventArgs e)  => ResizeLoop(0.5);
	private void OnLoopDouble(object? sender, RoutedEventArgs e) => ResizeLoop(2.0);

	private void ResizeLoop(double factor)
	{
		if (CurrentGrid is not { } grid || _session is not { } session || Selection.IsEmpty)
		{
			ShowStatus("Make a loop first, then halve or double it.");
			return;
		}

		// Null means the result would be under a beat or would run past the end. The message is
		// picked by whether the factor shrinks or grows the loop.
		if (grid.Resize(Selection, factor, session.Audio.Frames) is not { } range)
		{
			ShowStatus(factor < 1
				? "A loop can't be shorter than a beat."
				: "There isn't room for a loop that long before the end.");
			return;
		}

		PlayLoop(range);
	}

	/// <summary>Select a loop, show it, and start playing it over and over.</summary>
	private void PlayLoop(FrameRange loop)
	{
		Waveform.Selection = loop;
		// Scrolls only when part of the loop lies outside the visible view.
		if (loop.Start < Waveform.ViewStart || loop.End > Waveform.ViewStart + Waveform.ViewLength)
			Waveform.ScrollTo(loop.Start, MinQ);

		// Looping over is the point of a loop. Turn it on if it's off, so the
		// audition doesn't run past the end and stop.
		if (!_settings.Loop)
		{
			LoopToggle.IsChecked = true;
			SetLoop(true);
		}

		Play(loop.Start, loop.End);

		ShowStatus($"Looping {CurrentGrid?.Measure(loop).Text} from {Format(loop.Start)}. " +
		           "Drag its edges to change it (they snap to the beat with Beats on), or Save loop to keep it.");
		ShowMusic();
	}

	private void OnFindLoops(object? sender, RoutedEventArgs e) => FindLoops();

	private void FindLoops()
	{
		if (CurrentMusic is not { } music || CurrentGrid is not { } grid || _session is not { } session)
			return;

		// Replaces the previous results. The search uses the grid, the analysis frames, the audio
		// length and the chosen bar count.
		_foundLoops = LoopFinder.Find(grid, music.Frames, session.Audio.Frames, SelectedBars);

		LoopList.Children.Clear();
		foreach (var loop in _foundLoops)
		{
			var button = new Button { Theme = (ControlTheme)this.FindResource("HistoryRow")! };
			button.Content = new DockPanel
			{
				Children =
				{
					new TextBlock { [DockPanel.DockProperty] = Dock.Right, Text = $"{loop.ScoreText} seamless",
						Opacity = 0.7, Margin = new Thickness(12, 0, 0, 0) },
					new TextBlock { Text = $"{Format(loop.Range.Start)}   {grid.Measure(loop.Range).Text}" },
				},
			};
			// Click selects and plays the loop, which is what you want to hear
			// before deciding to keep it.
			ToolTip.SetTip(button, "Select this loop and play it round and round");
			// A foreach variable is new on each pass, so each button plays its own loop.
			button.Click += (_, _) => PlayLoop(loop.Range);
			LoopList.Children.Add(button);
		}

		// ShowMusic empties the list when nothing was found, so it runs before the hint goes in.
		ShowMusic();

		if (_foundLoops.Count == 0)
			LoopList.Children.Add(new TextBlock
			{
				Theme = (ControlTheme)this.FindResource("OptionHint")!,
				Text  = $"The sound isn't long enough for a {SelectedBars}-bar loop, or it's all quiet.",
			});
	}

	/// <summary>
	/// An empty selection makes this a no-op.
	/// </summary>
	private async void OnSaveLoop(object? sender, RoutedEventArgs e)
	{
		if (!Selection.IsEmpty)
			await SaveLoopsAsync([Selection]);
	}

	/// <summary>
	/// Snapshots the found ranges into a list. With none found the list is empty, and ShowMusic has
	/// already disabled this button.
	/// </summary>
	private async void OnSaveFoundLoops(object? sender, RoutedEventArgs e)
		=> await SaveLoopsAsync(_foundLoops.Select(loop => loop.Range).ToList());
}
#pragma warning restore IDE0055
