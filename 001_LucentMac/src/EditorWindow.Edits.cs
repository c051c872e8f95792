/*
 * Runs the editing commands of the editor window and keeps its controls in step with the edit
 * session held in _session. Long operations go through RunBusyAsync, which shows a progress panel,
 * disables editing, hands the work a progress reporter and a cancellation token, and turns
 * failures into a message box. Effects and edits are routed through ApplyAsync and EditAsync,
 * usually with a range or a selection callback. Split, clip and fade changes refresh the
 * waveform's splits and clip edges, then the history. The right-click handler builds a context
 * menu whose items change with where the user clicked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Lucent.Editor;
using Lucent.Editor.Effects;
using Lucent.Editor.Plugins;

namespace Lucent.Mac;

public partial class EditorWindow
{
    /// <summary>
    /// Returns true only when the work finishes. It returns false when another job is already
    /// running, when the work is cancelled or when it throws. The finally block restores the panel,
    /// the editing controls and the history on each of these paths, except the early return at the
    /// top.
    /// </summary>
    private async Task<bool> RunBusyAsync(string message, Func<IProgress<double>, CancellationToken, Task> work)
    {
        if (IsBusy) { return false; }
        // Playback stops first, because the work may change the audio being played.
        StopPlayback();
        _busy = new CancellationTokenSource();
        SetEditingEnabled(false);
        BusyPanel.IsVisible = true;
        BusyProgress.Value = 0;
        ShowFileButton.IsVisible = false;
        ShowStatus(message);
        // Progress<T> captures the synchronization context when it is built here on the UI thread,
        // so reports from background work update the progress bar on the UI thread.
        var progress = new Progress<double>(v => BusyProgress.Value = v);
        try
        {
            await work(progress, _busy.Token);
            return true;
        }
        catch (OperationCanceledException)
        {
            ShowStatus("Cancelled. Nothing was changed.");
            return false;
        }
        catch (Exception ex)
        {
            ShowStatus("That didn't work.");
            // Exceptions from the audio, plugin and edit layers already carry text meant for the
            // user. Anything else is passed to FriendlyError.
            string friendly = ex switch
            {
                AudioFileException a => a.Message,
                OutOfMemoryException => "There isn't enough memory for that. Try a shorter selection, or quit other apps.",
                PluginException p => p.Message,
                EditException e => e.Message,
                _ => Lucent.Export.FileConverter.FriendlyError(ex),
            };
            // The message box is awaited, so the finally block runs only after the user dismisses
            // it.
            await MessageWindow.ShowAsync(this, friendly, "Video and audio editor", MessageButtons.Ok, MessageResult.None);
            return false;
        }
        finally
        {
            // The token source is disposed and then cleared. A later OnCancelBusy then finds null
            // and does nothing, instead of cancelling a disposed source.
            _busy.Dispose();
            _busy = null;
            BusyPanel.IsVisible = false;
            SetEditingEnabled(true);
            UpdateHistory();
            ClosePluginIfGone();
            // A close requested during the job is posted to the dispatcher, so it runs after this
            // method has finished restoring the UI.
            if (_closeWhenIdle) { Dispatcher.UIThread.Post(Close); }
        }
    }

    /// <summary>
    /// Cancelling is a no-op when no job is running.
    /// </summary>
    private void OnCancelBusy(object? sender, RoutedEventArgs e) => _busy?.Cancel();

    private void SetEditingEnabled(bool enabled)
    {
        // Each group is enabled only if a session also exists, so re-enabling with no file open
        // still leaves these bars disabled.
        ProcessBar.IsEnabled = enabled && _session is not null;
        Toolbar.IsEnabled = enabled && _session is not null;
        SaveButtons.IsEnabled = enabled && _session is not null;
        PluginBar.IsEnabled = enabled && _session is not null;
        if (enabled) { UpdateSelectionInfo(); }
    }

    private void ShowStatus(string text) => StatusText.Text = text;

    /// <summary>
    /// Pushes the current session's peaks, splits, clip edges and markers into the waveform and
    /// overview, clears any highlights, then refreshes history, selection info and music.
    /// </summary>
    private void ShowAudio()
    {
        if (_session is null) { return; }
        _videoEdit?.Follow(_session.StateId);
        Waveform.Peaks = _session.Peaks;
        Waveform.Splits = _session.Splits;
        Waveform.ClipEdgeDetails = _session.ClipEdgeDetails;
        Waveform.Markers = _session.Markers;
        Waveform.Highlights = Array.Empty<FrameRange>();
        Overview.Peaks = _session.Peaks;
        UpdateHistory();
        UpdateSelectionInfo();
        RefreshMusic();
    }

    private void OnGain(object? sender, RoutedEventArgs e) => GainPopup.IsOpen = true;

    private void OnGainChanged(object? sender, RangeBaseValueChangedEventArgs e) => UpdateGainText();

    private void UpdateGainText()
    {
        if (GainValue is null) { return; }
        // The three format sections cover positive, negative and zero values, and the negative one
        // uses a Unicode minus. For example 3 shows "+3.0 dB", −2.5 shows "−2.5 dB" and 0 shows
        // "0.0 dB".
        GainValue.Text = $"{GainSlider.Value:+0.0;−0.0;0.0} dB";
    }

    private void OnApplyGain(object? sender, RoutedEventArgs e) => GainApplyButtonClick(sender, e);

    private void OnPitch(object? sender, RoutedEventArgs e) => PitchPopup.IsOpen = true;

    private void OnPitchChanged(object? sender, RangeBaseValueChangedEventArgs e) => UpdatePitchText();

    /// <summary>
    /// The result is rounded to one decimal, so repeated presses don't build up floating-point
    /// drift in the slider value.
    /// </summary>
    private void OnPitchDown(object? sender, RoutedEventArgs e) => PitchSlider.Value = Math.Round(PitchSlider.Value - MinQ, 1);

    private void OnPitchUp(object? sender, RoutedEventArgs e) => PitchSlider.Value = Math.Round(PitchSlider.Value + MinQ, 1);

    private void OnPitchModeChanged(object? sender, RoutedEventArgs e) => UpdatePitchText();

    private void UpdatePitchText()
    {
        if (PitchValue is null || PitchHint is null) { return; }
        double semitones = Math.Round(PitchSlider.Value, 1);
        // After rounding to one decimal, only zero falls under 0.05, and it is shown without a
        // sign.
        PitchValue.Text = Math.Abs(semitones) < 0.05 ? "0 semitones" : $"{semitones:+0.0;−0.0} semitones";
        // Equal-tempered speed ratio. +12 gives 2.0, shown as "200% speed" and shorter; −12 gives
        // 0.5, shown as "50% speed" and longer; +1 gives about 1.059, shown as "106%".
        double ratio = Math.Pow(2, semitones / 12);
        PitchHint.Text = KeepSpeedChoice.IsChecked == true
            ? "The tempo and length stay the same. Small moves sound the most natural; a big jump can sound a little hollow."
            : $"Like a record played faster or slower: sounds the most natural, but the tempo changes too " +
              $"({ratio * 100:0}% speed, so the selection gets {(ratio >= 1 ? "shorter" : "longer")}). 12 semitones is an octave.";
    }

    private void OnApplyPitch(object? sender, RoutedEventArgs e) => PitchApplyButtonClick(sender, e);

    private async void OnFadeIn(object? sender, RoutedEventArgs e) => await ApplyAsync(new FadeEffect(FadeDirection.In), FadeRange(FadeDirection.In));

    private async void OnFadeOut(object? sender, RoutedEventArgs e) => await ApplyAsync(new FadeEffect(FadeDirection.Out), FadeRange(FadeDirection.Out));

    /// <summary>
    /// With a selection, or with no session, the selection is returned unchanged. Otherwise the
    /// fade sits at the start or end of the clip, or of the whole audio when no clip is given. Its
    /// length is the default fade length in frames, capped at the clip length. For example, a
    /// 1000-frame clip shorter than the default gets a 1000-frame fade covering all of it.
    /// </summary>
    private FrameRange FadeRange(FadeDirection direction, FrameRange? clip = null)
    {
        if (!Selection.IsEmpty || _session is null) { return Selection; }
        FrameRange around = clip ?? new FrameRange(0, _session.Audio.Frames);
        int frames = (int)Math.Min(around.Length, DefaultFadeLength.TotalSeconds * _session.Audio.SampleRate);
        return direction == FadeDirection.In
            ? new FrameRange(around.Start, frames)
            : new FrameRange(around.End - frames, frames);
    }

    private async void OnSilence(object? sender, RoutedEventArgs e) => await ApplyAsync(new SilenceEffect());

    private async void OnReverse(object? sender, RoutedEventArgs e) => await ApplyAsync(new ReverseEffect());

    /// <summary>
    /// Video goes through CutVideoAsync with true for trim, while delete passes false. Audio leaves
    /// an empty range at frame 0 as the selection callback's result.
    /// </summary>
    private async void OnTrim(object? sender, RoutedEventArgs e)
    {
        FrameRange selection = Selection;
        if (selection.IsEmpty) { return; }
        if (IsVideo)
        {
            await CutVideoAsync(selection, true);
            return;
        }
        await EditAsync("Trim", s => s.TrimTo(selection), () => new FrameRange(0, 0));
    }

    private async void OnDelete(object? sender, RoutedEventArgs e) => await DeleteSelectionAsync();

    private async Task DeleteSelectionAsync()
    {
        FrameRange selection = Selection;
        if (selection.IsEmpty) { return; }
        if (IsVideo)
        {
            await CutVideoAsync(selection, false);
            return;
        }
        await EditAsync("Delete", s => s.Delete(selection), () => new FrameRange(0, 0));
    }

    private void OnSplit(object? sender, RoutedEventArgs e) => SplitAtCursor();

    /// <summary>Splits around the selection, or at the cursor if there's no selection.</summary>
    private void SplitAtCursor()
    {
        // A selection yields two boundaries, one at each end. Otherwise there is a single
        // boundary: the snapped playhead while playing, or the waveform cursor.
        int[] boundaries = !Selection.IsEmpty
            ? [Selection.Start, Selection.End]
            : [_player.IsPlaying ? SnapFrame(_player.PositionFrame) : Waveform.CursorFrame];
        Split(boundaries);
    }

    private void Split(int[] frames)
    {
        EditSession? session = _session;
        if (session is null || IsBusy || VideoRefuses("Splitting")) { return; }
        // When Split reports no change, the message depends on whether every boundary lies at or
        // outside the audio's ends. For example, a cursor at frame 0 asks the user to move it
        // inside, while an inner frame means a split already exists there.
        if (!session.Split(frames))
        {
            ShowStatus(frames.All(f => f <= 0 || f >= session.Audio.Frames) ? "Put the cursor inside the sound to split it there." : "It's already split there.");
            return;
        }
        Waveform.Splits = session.Splits;
        Waveform.ClipEdgeDetails = session.ClipEdgeDetails;
        UpdateHistory();
        ShowStatus(Waveform.HandTool
            ? $"Split into {session.Clips.Count} clips. Drag a clip to move it, or onto the next one to crossfade them; ⇧drag or drag in the ruler to select. ⌘Z undoes it."
            : $"Split into {session.Clips.Count} clips. Drag a clip's tab to slide it along (Option+drag to move it past the others), or right-click it for more. ⌘Z undoes it.");
    }

    private async Task MoveClipAsync(int clip, int toIndex)
    {
        FrameRange moved = default;
        // The selection callback reads moved only when it is called, after the edit delegate has
        // had the chance to assign it.
        await EditAsync("Move clip", s => moved = s.MoveClip(clip, toIndex), () => moved);
    }

    private async Task SlideClipAsync(int clip, int offset)
    {
        FrameRange moved = default;
        // The slide plan is taken from the clip layout before the slide changes it, and only when
        // the index is in range. It is used only to decide whether to mention the crossfade
        // overlap afterwards.
        SlidePlan? plan = _session is { } s && clip < s.Clips.Count ? s.PlanSlide(clip, offset) : null;
        await EditAsync("Move clip", x => moved = x.SlideClip(clip, offset), () => moved);
        if (plan is not null && (plan.OverlapBefore > 0 || plan.OverlapAfter > 0))
        {
            ShowStatus("The clips overlap, with a crossfade. Right-click it to change its shape, or slide the clip away to take it out.");
        }
    }

    private void ShowFadeShapeMenu(FadeSpot spot)
    {
        // The first item is a disabled title. Then there is one checkable item per fade shape,
        // with the current shape checked. Plain fades also get a remove item, which sets the fade
        // length to 0.
        ContextMenu menu = new() { Placement = PlacementMode.Pointer };
        menu.Items.Add(MenuEntry(spot.Crossfade ? "Crossfade shape" : spot.FadeIn ? "Fade in shape" : "Fade out shape", enabled: false));
        foreach (FadeShape shape in FadeShapes.All)
        {
            MenuItem item = MenuEntry(FadeShapes.Title(shape));
            item.ToggleType = MenuItemToggleType.CheckBox;
            item.IsChecked = shape == spot.Shape;
            item.Icon = FadeShapeIcon(shape, spot.FadeIn, spot.Crossfade);
            item.Click += async (_, _) => await SetFadeShapeAsync(spot, shape);
            menu.Items.Add(item);
        }
        if (!spot.Crossfade)
        {
            menu.Items.Add(new Separator());
            MenuItem remove = MenuEntry(spot.FadeIn ? "Remove fade in" : "Remove fade out");
            remove.Click += async (_, _) => await SetClipFadeAsync(spot.Clip, spot.FadeIn, 0);
            menu.Items.Add(remove);
        }
        menu.Open(Waveform);
    }

    /// <summary>
    /// Each curve is 13 points, at steps 0 to 12, across a 14 by 12 box with a 1-pixel margin. Gain
    /// 1 maps to the top (y 1) and gain 0 to the bottom (y 13). For example, step 6 at gain 0.5
    /// lands at (8, 7). A crossfade draws a falling and a rising curve as two open figures.
    /// </summary>
    private Avalonia.Controls.Shapes.Path FadeShapeIcon(FadeShape shape, bool rising, bool crossfade)
    {
        const double width = 14, height = 12;
        StreamGeometry geometry = new();
        using (var c = geometry.Open())
        {
            foreach (bool rise in crossfade ? new[] { false, true } : new[] { rising })
            {
                for (int step = 0; step <= 12; step++)
                {
                    Point point = new(1 + width * step / 12, 1 + height - height * FadeShapes.Gain(step / 12.0, rise, shape));
                    if (step == 0) { c.BeginFigure(point, false); }
                    else { c.LineTo(point); }
                }
                c.EndFigure(false);
            }
        }
        return new Avalonia.Controls.Shapes.Path
        {
            Data = geometry,
            Width = width + 2,
            Height = height + 2,
            Stroke = ThemeBrush("TextBrush"),
            StrokeThickness = 1.3,
            StrokeJoin = PenLineJoin.Round,
        };
    }

    private async Task SetFadeShapeAsync(FadeSpot spot, FadeShape shape)
    {
        EditSession? s = _session;
        // The spot may refer to a clip index that no longer exists after an edit, so out-of-range
        // clips are ignored.
        if (s is null || spot.Clip >= s.Clips.Count) { return; }
        FrameRange selection = Selection;
        await EditAsync(spot.Crossfade ? "Crossfade shape" : "Fade shape", x => x.SetFadeShape(spot.Clip, spot.FadeIn, shape), () => selection);
    }

    private async Task MoveClipEdgeAsync(int clip, bool start, int frame)
    {
        if (_session is not { } s || clip >= s.Clips.Count) { return; }
        FrameRange range = s.Clips[clip];
        // Moving the start later or the end earlier shrinks the clip. For a clip at 100..500, a
        // start moved to 150 is "Trim clip", and a start moved to 50 is "Extend clip".
        bool trims = start ? frame > range.Start : frame < range.End;
        FrameRange moved = default;
        await EditAsync(trims ? "Trim clip" : "Extend clip", x => moved = x.MoveClipEdge(clip, start, frame), () => moved);
    }

    /// <summary>Applies a fade to one clip's edge.</summary>
    private async Task SetClipFadeAsync(int clip, bool fadeIn, int frames)
    {
        if (_session is not { } s || clip >= s.Clips.Count) { return; }
        FrameRange selection = Selection;
        await EditAsync(fadeIn ? "Fade in" : "Fade out", x => x.SetClipFade(clip, fadeIn, frames), () => selection);
    }

    private void MoveSplit(int split, int frame)
    {
        EditSession? session = _session;
        if (session is null || IsBusy || VideoRefuses("Moving a split")) { return; }
        session.MoveSplit(split, frame);
        Waveform.Splits = session.Splits;
        Waveform.ClipEdgeDetails = session.ClipEdgeDetails;
        UpdateHistory();
        ShowStatus("Moved the edge between the clips. ⌘Z undoes it.");
    }

    /// <summary>Inserts and selects the given amount of silence at a position.</summary>
    private async Task InsertSilenceAsync(int at, double seconds)
    {
        if (_session is not { } session) { return; }
        FrameRange silence = default;
        // Seconds are converted to frames with rounding, so 0.25 s at 44100 Hz becomes 11025
        // frames.
        int frames = (int)Math.Round(seconds * session.Audio.SampleRate);
        await EditAsync("Add silence", s => silence = s.InsertSilence(at, frames), () => silence);
    }

    private void OnWaveformRightClick(Point position)
    {
        EditSession? session = _session;
        if (session is null || IsBusy) { return; }
        // A marker under the pointer takes priority, then a fade handle. Only otherwise is the
        // general menu built.
        if (Waveform.MarkerAt(position) is { } hitMarker) { ShowMarkerMenu(hitMarker); return; }
        if (Waveform.FadeUnder(position) is { } fade) { ShowFadeShapeMenu(fade); return; }
        int frame = Waveform.FrameAt(position.X);
        // Both ends of the selection count as being on it.
        bool onSelection = !Selection.IsEmpty && frame >= Selection.Start && frame <= Selection.End;

        // Right-clicking outside your selection moves the cursor there.
        if (!onSelection)
        {
            Waveform.ClearSelection();
            Waveform.CursorFrame = frame;
        }
        IReadOnlyList<FrameRange> windows = session.Clips;
        // The clip index is clamped to the last clip, so a lookup past the end still picks a real
        // clip.
        int clipIndex = Math.Min(session.ClipAt(frame), windows.Count - 1);
        FrameRange clip = windows[clipIndex];
        bool split = windows.Count > 1;
        string subject = onSelection ? "selection" : split ? "clip" : "sound";
        // Effects apply to the selection, to the clicked clip in split audio, or to an empty range
        // at frame 0 when the sound is unsplit.
        FrameRange target = onSelection ? Selection : split ? clip : new FrameRange(0, 0);
        ContextMenu menu = new() { Placement = PlacementMode.Pointer };

        // Unsplit audio plays from the clicked frame to the end. For example, with 1000 frames and
        // a click at 300, the range starts at 300 with length 700.
        FrameRange playRange = onSelection ? Selection : split ? clip : new FrameRange(frame, session.Audio.Frames - frame);

        AddMenuItem(menu, onSelection || split ? $"Play {subject}" : "Play from here", async () =>
        {
            // The play item toggles: while something is playing, choosing it stops playback
            // instead.
            if (_player.IsPlaying) { StopPlayback(); return; }
            FrameRange from = playRange;
            PlayFrom(from.Start, from.End);
        }, "Space", true);

        AddMenuItem(menu, onSelection ? "Split around selection" : "Split here", async () => Split(onSelection ? [Selection.Start, Selection.End] : [frame]), "S", true);
        if (split && !onSelection)
        {
            AddMenuItem(menu, "Select clip", async () => Waveform.Selection = clip, null, true);
        }
        menu.Items.Add(new Separator());

        if (onSelection)
        {
            AddMenuItem(menu, "Cut", CutAsync, "⌘X", true);
            AddMenuItem(menu, "Copy", async () =>
        {
            Copy();
        }, "⌘C", true);
        }
        // Paste stays disabled until there is a clip to paste.
        AddMenuItem(menu, onSelection ? "Paste over selection" : "Paste here", PasteAsync, "⌘V", HasClip);
        AddMenuItem(menu, "Add marker here", async () => AddMarker(frame), "M", true);

        menu.Items.Add(new Separator());
        AddMenuItem(menu, "Fade in", async () => await ApplyAsync(new FadeEffect(FadeDirection.In), FadeRange(FadeDirection.In, clip)), null, true);
        AddMenuItem(menu, "Fade out", async () => await ApplyAsync(new FadeEffect(FadeDirection.Out), FadeRange(FadeDirection.Out, clip)), null, true);
        AddMenuItem(menu, "Normalize to −1 dB", async () => await ApplyAsync(new NormalizeEffect(NormalizeTarget.Peak, -1), target), null, true);
        // On an unselected clip in split audio, the clip is selected first, so the popup's later
        // apply acts on that clip.
        AddMenuItem(menu, "Volume…", async () => { if (split && !onSelection) { Waveform.Selection = clip; } GainPopup.IsOpen = true; }, null, true);
        AddMenuItem(menu, "Pitch…", async () => { if (split && !onSelection) { Waveform.Selection = clip; } PitchPopup.IsOpen = true; }, null, true);
        AddMenuItem(menu, "Reverse", async () => await ApplyAsync(new ReverseEffect(), target), null, true);
        AddMenuItem(menu, "Replace with silence", async () => await ApplyAsync(new SilenceEffect(), target), null, true);

        menu.Items.Add(new Separator());
        if (onSelection)
        {
            FrameRange selection = Selection;
            // The selection captured when the menu opened is what gets trimmed, even if it changes
            // before the item is chosen.
            AddMenuItem(menu, "Trim to selection", async () => await (IsVideo ? CutVideoAsync(selection, true) : EditAsync("Trim", x => x.TrimTo(selection), () => new FrameRange(0, 0))), null, true);
            AddMenuItem(menu, "Delete selection", DeleteSelectionAsync, "⌫", true);
        }
        else if (split)
        {
            AddMenuItem(menu, "Delete clip", async () => await EditAsync("Delete", x => x.Delete(clip), () => new FrameRange(0, 0)), null, true);
        }

        if (split && !onSelection)
        {
            menu.Items.Add(new Separator());
            AddMenuItem(menu, "Move clip earlier", async () => await MoveClipAsync(clipIndex, clipIndex - 1), null, clipIndex > 0);
            AddMenuItem(menu, "Move clip later", async () => await MoveClipAsync(clipIndex, clipIndex + 1), null, clipIndex < windows.Count - 1);
            // Joining at the clip's start merges it with the previous clip, and joining at its end
            // merges it with the next. Each item is enabled only when such a neighbour exists.
            AddMenuItem(menu, "Join with previous clip", async () => JoinAt(clip.Start), null, clipIndex > 0);
            AddMenuItem(menu, "Join with next clip", async () => JoinAt(clip.End), null, clipIndex < windows.Count - 1);
        }
        menu.Items.Add(new Separator());
        FrameRange range = onSelection ? Selection : clip;
        // The "here" entry appears only when the click was off the selection, since otherwise it
        // would duplicate the insertion points at the selection's ends.
        if (!onSelection) { AddSilenceItem($"Add silence here", frame); }
        AddSilenceItem($"Add silence before {subject}", range.Start);
        AddSilenceItem($"Add silence after {subject}", range.End);

        menu.Open(Waveform);

        // Each place gets a submenu of lengths: under a second in ms, the rest in whole seconds.
        void AddSilenceItem(string header, int at)
        {
            MenuItem item = MenuEntry(header);
            foreach (double seconds in SilenceLengths)
            {
                // Whole-second labels take a plural unless the length is exactly 1.
                MenuItem length = MenuEntry(seconds < 1 ? $"{seconds * FrequencySteps:0} ms" : $"{seconds:0} second{(seconds == 1 ? "" : "s")}");
                length.Click += async (_, _) => await InsertSilenceAsync(at, seconds);
                item.Items.Add(length);
            }
            menu.Items.Add(item);
        }
    }

    private void JoinAt(int split)
    {
        EditSession? session = _session;
        if (session is null) { return; }
        session.Join(split);
        Waveform.Splits = session.Splits;
        Waveform.ClipEdgeDetails = session.ClipEdgeDetails;
        UpdateHistory();
        ShowStatus("Joined. ⌘Z undoes it.");
    }

    /// <summary>
    /// Opens above its target, aligned to the left edge, and raised 6 pixels.
    /// </summary>
    private static ContextMenu MenuAbove() => new() { Placement = PlacementMode.TopEdgeAlignedLeft, VerticalOffset = -6 };

    // A menu item that can show the key that does it.
    private static MenuItem MenuEntry(string header, string? gesture = null, bool enabled = true, string? tip = null)
    {
        // With a gesture, the key text is docked right at 60% opacity. The header is added last,
        // so the dock panel stretches it over the remaining width.
        MenuItem item = new() { IsEnabled = enabled };
        if (gesture is null)
        {
            item.Header = header;
        }
        else
        {
            DockPanel panel = new();
            TextBlock key = new()
            {
                Text = gesture, Margin = new Thickness(28, 0, 0, 0),
                Opacity = 0.6, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            DockPanel.SetDock(key, Dock.Right);
            panel.Children.Add(key);
            panel.Children.Add(new TextBlock { Text = header, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
            item.Header = panel;
        }
        if (tip is not null) { ToolTip.SetTip(item, tip); }
        return item;
    }

    /// <summary>
    /// true selects undo; redo passes false.
    /// </summary>
    private async void OnUndo(object? sender, RoutedEventArgs e) => await UndoRedoAsync(true);

    private async void OnRedo(object? sender, RoutedEventArgs e) => await UndoRedoAsync(false);
}
