/*
 * Holds the editor window's asynchronous commands: applying an effect chosen from the effects
 * list, saving loops to files, opening the plugin browser, and moving the cursor or selection to a
 * neighbouring transient. Each command first checks the shared `_session` and returns early when
 * nothing is loaded. Long work runs through `ApplyAsync` or `RunBusyAsync`. Navigation reads and
 * writes the `Waveform` control's cursor and selection, and the `_player` state.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Lucent.Export;
using Lucent.Editor;
using Lucent.Editor.Effects;
using Lucent.Editor.Plugins;
using Lucent.Editor.Dsp;
using MenuItem = Avalonia.Controls.MenuItem;
using Orientation = Avalonia.Layout.Orientation;

namespace Lucent.Mac;

public partial class EditorWindow : Window
{
    /// <summary>
    /// Dispatches on the item's id. Some effects are applied at once, some open a dialog through
    /// the matching `On…` handler, and some open a popup for more options. An id with no case does
    /// nothing.
    /// </summary>
    private async Task ApplyEffectItemAsync(EffectItem item)
    {
        EffectsPopup.IsOpen = false;
        // The popup is already closed here, so an item that is refused because of busy state or
        // channel count still dismisses the list.
        if (_session is null || IsBusy || !EffectCatalog.Fits(item, _session.Audio.ChannelCount)) return;
        // The use is recorded and saved before the effect runs, so it is counted even if the
        // effect later fails.
        EffectCatalog.Used(_settings, item.Id);
        _settings.Save();
        // This one event-args object is shared by every handler call in the switch.
        var e = new RoutedEventArgs();
        switch (item.Id)
        {
            case "normalize-peak-1": await ApplyAsync(new NormalizeEffect(NormalizeTarget.Peak, -1)); break;
            case "normalize-peak-3": await ApplyAsync(new NormalizeEffect(NormalizeTarget.Peak, -3)); break;
            case "normalize-peak-0.1": await ApplyAsync(new NormalizeEffect(NormalizeTarget.Peak, -0.1)); break;
            case "normalize-lufs-14": await ApplyAsync(new NormalizeEffect(NormalizeTarget.Loudness, -14)); break;
            case "normalize-lufs-16": await ApplyAsync(new NormalizeEffect(NormalizeTarget.Loudness, -16)); break;
            case "normalize-lufs-23": await ApplyAsync(new NormalizeEffect(NormalizeTarget.Loudness, -23)); break;
            case "volume": OnGain(this, e); break;
            case "fade-in": await ApplyAsync(new FadeEffect(FadeDirection.In), FadeRange(FadeDirection.In)); break;
            case "fade-out": await ApplyAsync(new FadeEffect(FadeDirection.Out), FadeRange(FadeDirection.Out)); break;
            case "pitch": OnPitch(this, e); break;
            case "tempo": OnTempo(this, e); break;
            case "reverse": await ApplyAsync(new ReverseEffect()); break;
            case "eq": OnEq(this, e); break;
            case "dynamics": OnDynamics(this, e); break;
            case "hum-50": await ApplyAsync(new HumRemovalEffect(50)); break;
            case "hum-60": await ApplyAsync(new HumRemovalEffect(60)); break;
            // A null frequency is passed for the automatic hum choice.
            case "hum-auto": await ApplyAsync(new HumRemovalEffect(null)); break;
            case "clicks": ClickPopup.IsOpen = true; break;
            case "noise": NoisePopup.IsOpen = true; break;
            case "dc-offset": await ApplyAsync(new DcOffsetEffect()); break;
            case "invert": await ApplyAsync(new InvertEffect()); break;
            // Effects that alter the channel layout work on both channels.
            case "mono-mix": await ApplyAsync(new MonoMixEffect(), bothChannels: true); break;
            case "width": WidthPopup.IsOpen = true; break;
            case "swap-channels": await ApplyAsync(new SwapChannelsEffect(), bothChannels: true); break;
            case "to-mono": await ConvertChannelsAsync(1); break;
            case "to-stereo": await ConvertChannelsAsync(2); break;
            // Scope 1 selects the right channel, 0 the left, and null both.
            case "scope-right": SetChannelScope(1); break;
            case "scope-left": SetChannelScope(0); break;
            case "scope-both": SetChannelScope(null); break;
            case "silence": await ApplyAsync(new SilenceEffect()); break;
            case "stems": OnStems(this, e); break;
            case "analyze": OnAnalyze(this, e); break;
        }
    }

    /// <summary>
    /// Writes each loop range as a WAV file into a new folder derived from the open file's path,
    /// passing along the track's grid and key when there are any.
    /// </summary>
    private async Task SaveLoopsAsync(IReadOnlyList<FrameRange> loops)
    {
        // With an empty list, the method returns before the loop popup is closed.
        if (_session is null || _info is null || loops.Count == 0) return;
        LoopPopup.IsOpen = false;
        // Session audio, current music and the path are read into locals here, on the UI thread,
        // so the background task does not read window fields.
        AudioBuffer music = _session.Audio;
        var music_ = CurrentMusic;
        var options = OptionsLike(_info, ExportFormat.Wav);
        var folder = LoopFiles.NewFolderFor(_path!);
        var source = _path!;
        IReadOnlyList<string> files = Array.Empty<string>();
        // `files` is assigned inside the task. It is only inspected when `RunBusyAsync` reports
        // success.
        if (await RunBusyAsync(loops.Count == 1 ? "Saving the loop…" : $"Saving {loops.Count} loops…",
            (p, token) => Task.Run(() => files = LoopFiles.Save(music, loops, source, folder, options, music_?.Grid, music_?.Key, p.Report, token), token))
            && files.Count > 0)
        {
            // The first file becomes the target of the Show File button.
            _lastSavedPath = files[0];
            ShowFileButton.IsVisible = true;
            // The folder the loops landed in is named too.
            ShowStatus(files.Count == 1
                ? $"Saved \"{Path.GetFileName(files[0])}\" in \"{Path.GetFileName(folder)}\"."
                : $"Saved {files.Count} loops in \"{Path.GetFileName(folder)}\".");
        }
    }

    private async Task OpenPluginBrowserAsync(Control under)
    {
        // The browser opens only when a plugin catalog is available.
        if (await EnsureCatalogAsync() is not null) ShowPluginBrowser(under);
    }

    /// <summary>
    /// Moves the cursor to the next or previous transient, or grows the selection up to it, using
    /// the sensitivity stored in settings.
    /// </summary>
    private async Task SelectNeighbourAsync(bool extend, bool forward)
    {
        var transients = await CurrentTransientsAsync();
        if (transients is null || _session is null) return;
        double sensitivity = _settings.TransientSensitivity;
        // Extending a selection never counts as playing, so the play position is only the starting
        // point for a plain move.
        bool wasPlaying = _player.IsPlaying && !extend;
        var existing = Selection;
        // For a forward extend of an existing selection, the search starts from the selection's
        // end; for a backward extend, from its start.
        int from = wasPlaying ? _player.PositionFrame
                 : extend && !existing.IsEmpty ? (forward ? existing.End : existing.Start)
                 : Waveform.CursorFrame;
        var target = forward ? transients.Next(from, sensitivity) : transients.Previous(from, sensitivity);
        if (target is not { } frame) { ShowStatus(forward ? "There are no more transients after this." : "There are no transients before this."); return; }
        if (extend)
        {
            // The anchor is the opposite edge of the selection. For example, extending forward
            // from a selection spanning 100 to 500 to a transient at 800 keeps anchor 100 and
            // gives start 100, length 700.
            int anchor = existing.IsEmpty ? Waveform.CursorFrame : (forward ? existing.Start : existing.End);
            Waveform.Selection = new FrameRange(Math.Min(anchor, frame), Math.Abs(frame - anchor));
        }
        else
        {
            Waveform.ClearSelection();
            Waveform.CursorFrame = frame;
            // Playback restarts at the new frame and runs to the end of the audio.
            if (wasPlaying) PlayFrom(frame, _session.Audio.Frames, _previewThrough);
        }
        Waveform.KeepInView(frame);     // the cursor always stays on screen, even when it jumps past what's zoomed
    }
}
