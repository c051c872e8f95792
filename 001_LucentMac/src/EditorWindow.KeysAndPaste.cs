using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Lucent.Editor;
using Lucent.Mac.Windows;

namespace Lucent.Mac;

public partial class EditorWindow : Window {
    /// <summary>
    /// Keys are ignored while a text box has focus or any tool or plugin popup is open, so typing
    /// and popup keys never trigger editor shortcuts.
    /// </summary>
    async void HandleKeyDown(KeyEventArgs e) {
        if ((e.Source is TextBox ||
             ToolPopups.Any(popup => popup.IsOpen) ||
             PluginPopup.IsOpen)) { return; }
        // Full screen toggles before the busy bail below: it's view state, not an
        // edit, and it has to work mid-render or while stopped — otherwise a render
        // that runs long leaves you unable to escape the screen you asked for.
        if (FullScreen.IsToggleKey(e)) {
            _fullScreen.Toggle();
            e.Handled = true;
            return;
        }
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // Only Esc is acted on while a job runs or no file is loaded; every other shortcut needs
        // an idle session to work on.
        if (IsBusy || _session is null) {
            // Esc cancels a running job; with nothing to cancel it still leaves full screen.
            if (e.Key == Key.Escape && IsBusy) {
                _busy?.Cancel();
                e.Handled = true;
            } else if (e.Key == Key.Escape && _fullScreen.IsOn) {
                _fullScreen.Toggle();
                e.Handled = true;
            }
            return;
        }
        switch (e.Key) {
            case Key.Space:
                TogglePlay();
                e.Handled = true;
                break;

            case Key.A when ctrl:
                Waveform.SelectAll();
                e.Handled = true;
                break;

            // Redo answers both ⌘⇧Z and ⌘Y; this case must stay above the plain ⌘Z case, because
            // the first matching guard wins and ⌘Z alone would otherwise swallow ⌘⇧Z.
            case Key.Z when ctrl && shift:
            case Key.Y when ctrl:
                // Handled is set before the await so the event is marked consumed while it is
                // still being routed; after the first await it has already moved on.
                e.Handled = true;
                await UndoRedoAsync(false);
                break;
            case Key.Z when ctrl:
                e.Handled = true;
                await UndoRedoAsync(true);
                break;

            // ⌘S saves; a plain S splits at the cursor.
            case Key.S when ctrl:
                e.Handled = true;
                await SaveAsync();
                break;
            // The unguarded S case must follow the ⌘S case, or ⌘S would split instead of saving.
            case Key.S:
                SplitAtCursor();
                e.Handled = true;
                break;

            case Key.C when ctrl:
                Copy();
                e.Handled = true;
                break;

            case Key.X when ctrl:
                e.Handled = true;
                await CutAsync();
                break;

            case Key.V when ctrl:
                e.Handled = true;
                await PasteAsync();
                break;
            // A plain V switches between the waveform and the spectrogram.
            case Key.V:
                // The toggle is flipped first and then read back, so the view shown always matches
                // the button's state.
                SpectrogramToggle.IsChecked = !SpectrogramToggle.IsChecked.GetValueOrDefault();
                SetView(SpectrogramToggle.IsChecked.GetValueOrDefault()
                    ? Lucent.Settings.EditorView.Spectrogram
                    : Lucent.Settings.EditorView.Waveform);
                e.Handled = true;
                break;

            case Key.W when ctrl:
                Close();
                e.Handled = true;
                break;

            // Add marker at the playhead while playing, otherwise at the selection's
            // start or the waveform cursor.
            case Key.M when !ctrl:
                AddMarker(_player.IsPlaying
                    ? _player.PositionFrame
                    : Selection.IsEmpty ? Waveform.CursorFrame : Selection.Start);
                e.Handled = true;
                break;

            case Key.OemOpenBrackets:
                GoToNextMarker(false);
                e.Handled = true;
                break;
            case Key.OemCloseBrackets:
                GoToNextMarker(true);
                e.Handled = true;
                break;

            case Key.L:
                LoopToggle.IsChecked = !LoopToggle.IsChecked.GetValueOrDefault();
                SetLoop(LoopToggle.IsChecked.GetValueOrDefault());
                e.Handled = true;
                break;

            case Key.E when !ctrl:
                ShowEffects();
                e.Handled = true;
                break;

            case Key.G when !ctrl:
                SetHandTool(!HandToggle.IsChecked.GetValueOrDefault());
                e.Handled = true;
                break;

            case Key.B when !ctrl:
                // With an empty chain there is nothing to bypass, so the key is consumed without
                // changing the bypass state.
                if (_chain.Count > 0) { SetChainBypassed(!_chainBypassed); }
                e.Handled = true;
                break;

            case Key.H when !ctrl:
                ShowHistoryPanel(!HistoryPanel.IsVisible);
                e.Handled = true;
                break;

            case Key.I when !ctrl:
                ShowInserts(!PluginBar.IsVisible);
                e.Handled = true;
                break;

            case Key.F3:
                GoToNextHighlight(!shift);
                e.Handled = true;
                break;

            case Key.Tab:
                // When the setting is off, the event is left unhandled so Tab keeps its usual
                // focus movement.
                if (!_settings.TabToTransient) { return; }
                e.Handled = true;
                await TabToTransientAsync(!shift, e.KeyModifiers.HasFlag(KeyModifiers.Alt));
                break;

            case Key.Delete or Key.Back:
                e.Handled = true;
                await DeleteSelectionAsync();
                break;

            // Esc backs out one step: a clip drag, then full screen, then playback,
            // then the selection.
            case Key.Escape:
                if (Waveform.IsDraggingClip) { Waveform.CancelClipDrag(); }
                else if (_fullScreen.IsOn) { _fullScreen.Toggle(); }
                else if (_player.IsPlaying) { StopPlayback(); }
                else { Waveform.ClearSelection(); }
                e.Handled = true;
                break;

            // Home jumps the cursor to sample zero; End to the sample count.
            // Clears any selection first — a jump is a "move", and Space after it
            // plays from the new cursor.
            case Key.Home:
                Waveform.ClearSelection();
                Waveform.CursorFrame = 0;
                Waveform.ScrollTo(0, 0);
                e.Handled = true;
                break;

            case Key.End:
                Waveform.ClearSelection();
                // The cursor may sit at Frames, one past the last sample, meaning the end of the
                // file.
                Waveform.CursorFrame = _session!.Audio.Frames;
                Waveform.ScrollTo(_session.Audio.Frames, 1.0);
                e.Handled = true;
                break;

            // + / - zoom the waveform around the cursor.
            case Key.OemPlus or Key.Add:
                Waveform.Zoom(1.0 / 2);
                e.Handled = true;
                break;
            case Key.OemMinus or Key.Subtract:
                Waveform.Zoom(2);
                e.Handled = true;
                break;

            // 0 zooms so the whole file fits in view — reset after a deep zoom.
            case Key.D0 or Key.NumPad0:
                Waveform.ZoomToFit();
                e.Handled = true;
                break;

            // Volume: Shift+Up/Down steps the volume slider.
            case Key.Up when shift:
                // 0.05 per press; how far the value can go is set by the slider's own range.
                VolumeSlider.Value += 0.05;
                e.Handled = true;
                break;
            case Key.Down when shift:
                VolumeSlider.Value -= 0.05;
                e.Handled = true;
                break;

            // Amplitude zoom: 2× per press, like the time zoom above but on the dB axis.
            case Key.Up when ctrl:
                // Each press doubles or halves the zoom, so two presses up then two down return to
                // the starting value exactly.
                Waveform.AmplitudeZoom *= 2;
                e.Handled = true;
                break;
            case Key.Down when ctrl:
                Waveform.AmplitudeZoom /= 2;
                e.Handled = true;
                break;
        }
    }

    async void StemsSave_Click(object? sender, RoutedEventArgs e) {
        StemsPopup.IsOpen = false;
        // Settings are saved before the export starts, so the choices made in the popup persist
        // even if the export is cancelled or fails.
        _settings.Save();
        await SaveStemsAsync();
    }

    async Task PasteAsync() {
        // The session is taken into a local once, so the background paste keeps working on the
        // same session even if the field changes meanwhile.
        var session = _session;
        if (session is null || IsBusy || VideoRefuses("Pasting")) { return; }
        ClipAudio? clip = TakeClip();
        if (clip is null) {
            ShowStatus("There's nothing to paste. Copy part of a sound first (⌘C).");
            return;
        }
        // The paste lands on the selection when there is one, otherwise at the cursor.
        FrameRange target = Selection.IsEmpty ? new FrameRange(Waveform.CursorFrame, 0) : Selection;
        var audio = session.Audio;
        FrameRange pasted = default;
        // The clip carries the source file's channels and sample rate; this session's
        // may differ.
        bool converted = clip.Audio.ChannelCount != audio.ChannelCount
            || clip.Audio.SampleRate != audio.SampleRate;
        bool done = await RunBusyAsync("Pasting…", (progress, ct) => Task.Run(() => {
            // Channel and rate conversion runs on a worker thread under the busy token, so a long
            // conversion can be cancelled; no progress is reported for it.
            var adapted = clip.ConvertTo(audio.ChannelCount, audio.SampleRate, ct);
            pasted = session.Paste(target, adapted);
        }, ct));
        // A cancelled or failed run leaves the view and selection untouched.
        if (!done) { return; }
        Waveform.SelectedChannel = null;
        ShowAudio();
        // The landed span stays selected, so it's visible and immediately
        // playable or deletable.
        Waveform.Selection = pasted;
        ShowStatus((target.IsEmpty ? "Pasted" : "Pasted over the selection")
            + (converted ? $", converted to {(audio.ChannelCount == 1 ? "mono" : "stereo")} at {audio.SampleRate / FrequencySteps:0.#} kHz" : string.Empty)
            + ". ⌘Z undoes it.");
    }
}
