/*
 * The editor window's tool panels and toggles: snapping, move-clips, view, loop, tempo, equaliser,
 * compressor and limiter, click and noise repair, and stereo width. InitTools loads each panel's
 * controls from the saved settings and wires the waveform and overview events, so it must run
 * before the panels are used. The controls mostly write straight into the shared settings objects,
 * which are saved when a toggle changes or a tool popup closes. Every preview goes through
 * PreviewThrough, which records the processor and its button; the EQ and dynamics previews also
 * keep a live handle so later edits are pushed into the processor while it plays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Lucent.Editor;
using Lucent.Editor.Stems;
using Lucent.Editor.Dsp;
using Lucent.Settings;
using NAudio.Wave;

namespace Lucent.Mac;

/// <summary>The single window: the menu, the spectrogram and the two panels.</summary>
public partial class EditorWindow : Window
{
    /// <summary>Asks before downloading the stem-splitter's separation model the first time.</summary>
    private async Task<bool> EnsureStemModelAsync()
    {
        // Nothing to ask when the model is already on disk.
        if (StemModel.IsDownloaded)
            return true;

        const int megabytes = 90;
        // The default answer is Yes; any other answer, including closing the dialog, cancels
        // without downloading.
        if (await MessageWindow.ShowAsync(this, "Splitting into stems uses Demucs, an AI model made by Meta and " +
            "shared for anyone to use. Lucent needs to download it once (about " + megabytes + " MB) and keeps it " +
            "for next time.\n\nDownload it now?", "Stems", MessageButtons.YesNo, MessageResult.Yes) != MessageResult.Yes)
            return false;

        // The download runs under the busy overlay, which reports progress and can cancel it; the
        // bool says whether it finished.
        bool downloaded = await RunBusyAsync("Downloading the stem splitter…",
            (progress, token) => StemModel.DownloadAsync(progress.Report, token));
        if (downloaded)
            ShowStatus("Downloaded the stem splitter.");
        // The model's presence is checked again, so a download that reports success but left no
        // model still returns false.
        return downloaded && StemModel.IsDownloaded;
    }

    /// <summary>The tool panels that float over the editor, which an empty click closes.</summary>
    private Popup[] ToolPopups => new[] { GainPopup, PitchPopup, TempoPopup, EqPopup, DynamicsPopup, WidthPopup, NoisePopup, ClickPopup, AnalysisPopup, StemsPopup, TransientPopup, EffectsPopup };

    // --- tools ---------------------------------------------------------------------------
    // Each tool works on the whole file or on the selection.
    // The chosen setting is remembered per tool, and Preview runs the same effect the action does, live.

    private void InitTools()
    {
        // The value texts are filled once here, because the sliders' change handlers only run when
        // a value changes.
        UpdateGainText();
        UpdatePitchText();
        UpdateTempoText();

        // Equaliser. The points are the band settings themselves, so dragging one changes the preview.
        EqCurve.Bands = _settings.EqBands;
        // EqCurve shares the settings' band list, so a drag edits the saved bands directly; only
        // the controls and the live preview need updating.
        EqCurve.BandsChanged += (_, _) => { ShowEqBand(); EqChanged(); };
        EqCurve.SelectedBandChanged += (_, _) => ShowEqBand();
        // Starts on the third band, or on the last if there are fewer; with no bands this gives
        // -1, which SelectedEqBand treats as no band.
        EqCurve.SelectedBand = Math.Min(2, _settings.EqBands.Count - 1);

        // The waveform's clicks and drags, and the overview's.
        Waveform.RightClicked += (_, point) => OnWaveformRightClick(point);
        Waveform.SelectionChanged += (_, _) => UpdateSelectionInfo();
        Waveform.HeardChannelsChanged += (_, _) => OnHeardChannelsChanged();
        Waveform.ClipSlid += async (_, drag) => await SlideClipAsync(drag.Clip, drag.Offset);
        Waveform.ClipMoved += async (_, drag) => await MoveClipAsync(drag.Clip, drag.ToIndex);
        Waveform.ClipEdgeMoved += async (_, drag) => await MoveClipEdgeAsync(drag.Clip, drag.Start, drag.Frame);
        Waveform.MarkerMoved += (_, drag) => MoveMarker(drag.Index, drag.Frame);
        Waveform.SplitMoved += (_, drag) => MoveSplit(drag.Split, drag.Frame);
        Overview.NavigateRequested += (_, frame) => Waveform.ScrollTo((int)frame, 0.5);
        // The two factors are reciprocals (0.8 × 1.25 = 1), so one step each way returns to the
        // same view length.
        Overview.ZoomRequested += (_, delta) => Waveform.Zoom(delta > 0 ? 0.8 : 1.25);
        // Keeps the overview's highlighted range matching what the waveform shows after every
        // scroll or zoom.
        Waveform.ViewChanged += (_, _) => Overview.SetVisibleRange(Waveform.ViewStart, Waveform.ViewLength);

        // Dynamics.
        BuildDynamicsControls();
        // The two radio buttons mirror one saved flag, so exactly one of them starts checked.
        CompressorChoice.IsChecked = !_settings.DynamicsIsLimiter;
        LimiterChoice.IsChecked = _settings.DynamicsIsLimiter;
        ShowDynamicsMode();

        // Width is saved as a fraction and shown as a percentage: 1.0 becomes 100 on the slider.
        WidthSlider.Value = Math.Round(_settings.StereoWidth * 100);
        UpdateWidthText();

        NoiseAmountSlider.Value = _settings.NoiseReductionDb;
        NoiseSensitivitySlider.Value = _settings.NoiseSensitivityDb;
        UpdateNoiseTexts();

        // Each slider is set from the saved value before its text is refreshed, so the text
        // matches the restored setting.
        ClickSlider.Value = _settings.ClickSensitivity;
        UpdateClickText();
    }

    /// <summary>
    /// Where an edit should begin or end: the nearest zero crossing, so that an edit there doesn't click.
    /// </summary>
    private int SnapFrame(int frame) =>
        _settings.SnapToZeroCrossings && _session != null ? ZeroCrossing.Nearest(_session.Audio, frame) : frame;

    /// <summary>Keeps the editor's snapping delegate in step with the two settings.</summary>
    private void UpdateSnap()
    {
        // Beat snapping wins over zero-crossing snapping when both are on; with neither, the
        // delegate is null and positions are used exactly.
        Waveform.Snap = _settings.SnapToBeats ? SnapToBeat
                      : _settings.SnapToZeroCrossings ? SnapFrame
                      : null;
    }

    /// <summary>
    /// Saves at once and rebuilds the snap delegate, so the next drag already uses the new setting.
    /// </summary>
    private void OnSnapToggle(object? sender, RoutedEventArgs e)
    {
        _settings.SnapToZeroCrossings = SnapToggle.IsChecked == true;
        _settings.Save();
        UpdateSnap();
        ShowStatus(_settings.SnapToZeroCrossings
            ? "Selections and splits now snap to the nearest zero crossing, so edits don't click. Hold ⌘ to place them exactly."
            : "Snapping is off: selections and splits go exactly where you put them.");
    }

    /// <summary>
    /// The toggle's state is read after the click has flipped it.
    /// </summary>
    private void OnHandToggle(object? sender, RoutedEventArgs e) => SetHandTool(HandToggle.IsChecked == true);

    /// <summary>
    /// Sets the toggle too, so the button stays in step when this is called without a click on it.
    /// </summary>
    private void SetHandTool(bool on)
    {
        HandToggle.IsChecked = on;
        Waveform.HandTool = on;
        _settings.DragMovesClips = on;
        _settings.Save();
        ShowStatus(on
            ? "Move clips on: once the sound is split, drag a clip to move it, or onto the next one to crossfade them. " +
              "⇧drag, or drag in the ruler, to select. Press G to turn it off."
            : "Move clips off: dragging selects again. Clips can still be moved by their tabs.");
    }

    // --- view ------------------------------------------------------------------------------

    private void OnViewToggle(object? sender, RoutedEventArgs e) =>
        SetView(SpectrogramToggle.IsChecked == true ? EditorView.Spectrogram : EditorView.Waveform);

    /// <summary>
    /// The view is saved before it is applied, so it is restored on the next start.
    /// </summary>
    private void SetView(EditorView view)
    {
        _settings.View = view;
        _settings.Save();
        Waveform.View = view;

        ShowStatus(view == EditorView.Spectrogram
            ? "Spectrogram: low notes at the bottom, high at the top, brighter is louder. Hum shows as a line along the bottom, clicks as thin upright lines. V switches back."
            : "Waveform view. V switches to the spectrogram.");
    }

    // --- playback --------------------------------------------------------------------------

    private void OnLoopToggle(object? sender, RoutedEventArgs e) => SetLoop(LoopToggle.IsChecked == true);

    /// <summary>
    /// Only the setting changes here; the status wording differs while something is already
    /// playing.
    /// </summary>
    private void SetLoop(bool loop)
    {
        _settings.Loop = loop;
        _settings.Save();
        // Playback reads this as it queues each loop, so flipping it takes effect from the next pass.
        ShowStatus(loop
            ? "Loop is on: playing the selection goes round and round" + (_player.IsPlaying ? ", from the next time you play it." : ".")
            : "Loop is off.");
    }

    /// <summary>
    /// Plays the file, or the selection if there is one, through <paramref name="processor"/>. Shared by
    /// all the tools' previews: each provides its own processor and knows which button to relabel.
    /// </summary>
    private void PreviewThrough(IStreamProcessor processor, Button button)
    {
        // No file or a running job means no preview at all.
        if (_session == null || IsBusy)
            return;

        // Pressing the button of the preview that is playing only stops it, which makes each
        // Preview button a toggle.
        bool wasOn = _toolPreviewButton == button && _player.IsPlaying;
        StopPlayback();  // stops any other tool's preview too
        if (wasOn)
            return;

        FrameRange selection = Selection;
        // With no selection it plays from the cursor to the end; a cursor on the last frame or
        // beyond starts from frame 0 instead, so there is something to hear.
        int from = selection.IsEmpty ? (Waveform.CursorFrame >= _session!.Audio.Frames - 1 ? 0 : Waveform.CursorFrame) : selection.Start;
        int to = selection.IsEmpty ? _session!.Audio.Frames : selection.End;

        // The processor and button are recorded before PlayFrom, so the callers' checks against
        // _toolPreview see this preview.
        _toolPreview = processor;
        _toolPreviewButton = button;
        PlayFrom(from, to, source => new StreamPreviewProvider(source, processor));
        // If playback didn't start, the button and the recorded preview are reset at once instead
        // of being left showing "Stop preview".
        if (_player.IsPlaying)
            button.Content = "Stop preview";
        else
            ShowToolPreviewStopped();
    }

    /// <summary>Puts the preview button the tool wants back when its preview isn't playing.</summary>
    private void ShowToolPreviewStopped()
    {
        // Clearing the live handles means later slider edits no longer push settings into a
        // processor that has stopped playing.
        _toolPreviewButton?.Content = "Preview";
        _toolPreview = null;
        _toolPreviewButton = null;
        _eqLive = null;
        _compressorLive = null;
        _limiterLive = null;
        if (ReductionText != null)
            ReductionText.Text = string.Empty;
    }

    /// <summary>Shows how much the dynamics are turning the sound down, while the compressor or limiter is on.</summary>
    private void ShowToolReduction()
    {
        // Only the compressor and limiter report a reduction; any other processor, or none, leaves
        // the text as it is.
        double? db = _toolPreview switch
        {
            Compressor c => c.ReductionDb,
            Limiter l => l.ReductionDb,
            _ => null,
        };
        // Reductions under 0.05 dB read as "Not reducing", so rounding noise doesn't show as
        // "Reducing by 0.0 dB".
        if (db is { } reduction)
            ReductionText!.Text = reduction < 0.05 ? "Not reducing" : $"Reducing by {reduction:0.0} dB";
    }

    /// <summary>
    /// Closing any tool popup stops a running tool preview and saves the settings the sliders wrote
    /// without saving.
    /// </summary>
    private void OnToolPopupClosed(object? sender, EventArgs e)
    {
        if (_toolPreview != null)
            StopPlayback();
        _settings.Save();
    }

    /// <summary>The current file's channel count and sample rate, for the tools that need them to build a filter.</summary>
    private (int channels, int sampleRate) AudioFormat() =>
        _session == null ? (2, 44100) : (_session.Audio.ChannelCount, _session.Audio.SampleRate);
    // --- tempo ----------------------------------------------------------------------------

    private void OnTempo(object? sender, RoutedEventArgs e) => TempoPopup.IsOpen = true;

    /// <summary>
    /// Both the slider and the keep-pitch choice change the hint, so both refresh it.
    /// </summary>
    private void OnTempoChanged(object? sender, RangeBaseValueChangedEventArgs e) => UpdateTempoText();

    private void OnTempoModeChanged(object? sender, RoutedEventArgs e) => UpdateTempoText();

    private void UpdateTempoText()
    {
        // Returns quietly while either text block is still null.
        if (TempoValue == null || TempoHint == null)
            return;

        // The slider is in percent, so 125 gives a ratio of 1.25.
        double ratio = TempoSlider.Value / 100;
        TempoValue.Text = $"{TempoSlider.Value:0}% speed";

        // Within 0.5% of normal speed it reads "the same length"; at 1.25 the file becomes 100 /
        // 1.25 = 80% as long.
        string duration = Math.Abs(ratio - 1) < 0.005 ? "the same length" : $"{100 / ratio:0}% as long";
        // Without keeping pitch, the shift is 12 × log2(ratio) semitones: 1.25 gives about +3.9.
        // The ratio is floored at 0.01 so the logarithm never sees zero.
        TempoHint.Text = TempoKeepPitch.IsChecked == true
            ? $"The pitch stays the same; it becomes {duration}. Small changes sound the most natural."
            : $"Like a record played faster or slower: it becomes {duration} and the pitch moves too " +
              $"({12 * Math.Log2(Math.Max(ratio, 0.01)):+0.0;−0.0;0} semitones).";
    }

    /// <summary>
    /// Applying is handed to TempoApply_Click.
    /// </summary>
    private void OnApplyTempo(object? sender, RoutedEventArgs e) =>
        TempoApply_Click(sender, e);

    // --- equaliser ------------------------------------------------------------------------

    /// <summary>The point the equaliser has highlighted, whose controls the sliders below drive.</summary>
    private EqBand? SelectedEqBand =>
        EqCurve.SelectedBand >= 0 && EqCurve.SelectedBand < _settings.EqBands.Count ? _settings.EqBands[EqCurve.SelectedBand] : null;
    /// <summary>Shows the highlighted point's settings in the controls, without writing them back over it.</summary>
    private void ShowEqBand()
    {
        // No band highlighted, or the controls not built yet, leaves the panel as it is.
        EqBand? band = SelectedEqBand;
        if (band == null || EqBandTitle == null)
            return;

        // The flag is cleared in finally so an exception can't leave the sliders ignored.
        _showingBand = true;  // moving the frequency slider writes frequency back, which must not change the value
        try
        {
            // Bands are numbered from 1 for display; SelectedBand is zero-based.
            EqBandTitle.Text = $"Band {EqCurve.SelectedBand + 1}";
            EqBandOn.IsChecked = band.Enabled;
            // The shape buttons carry the shape's enum name in their Tag, which is matched against
            // the band's shape.
            foreach (var button in EqShapes.Children.OfType<RadioButton>())
                button.IsChecked = button.Tag as string == band.Shape.ToString();

            // The inverse of the mapping in OnEqBandSlider: slider = FrequencySteps × ln(f / 20) /
            // ln(FrequencySteps), so 20 Hz sits at 0.
            EqFrequencySlider.Value = FrequencySteps * Math.Log(band.Frequency / 20) / Math.Log(FrequencySteps);
            EqGainSlider.Value = band.GainDb;
            // The gain slider is disabled for shapes that have no gain.
            EqGainSlider.IsEnabled = band.HasGain;
            // The inverse of the Q mapping: MinQ sits at 0 and 300 × MinQ at FrequencySteps.
            EqQSlider.Value = FrequencySteps * Math.Log(band.Q / MinQ) / Math.Log(300);
            ShowEqValues(band);
        }
        finally { _showingBand = false; }
    }

    private void ShowEqValues(EqBand band)
    {
        // Frequencies at or above FrequencySteps are shown divided by it with a kHz suffix; lower
        // ones in whole Hz.
        EqFrequencyValue.Text = band.Frequency >= FrequencySteps ? $"{band.Frequency / FrequencySteps:0.0#} kHz" : $"{band.Frequency:0} Hz";
        // Shapes without gain show a dash instead of a number.
        EqGainValue.Text = band.HasGain ? $"{band.GainDb:+0.0;−0.0;0.0} dB" : "–";
        EqQValue.Text = $"{band.Q:0.0#}";
    }

    /// <summary>
    /// Ignores the slider writes ShowEqBand makes, so loading a band never rewrites it.
    /// </summary>
    private void OnEqBandSlider(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (_showingBand || SelectedEqBand is not { } band || EqFrequencyValue == null)
            return;

        // The sliders run linearly from 0 to FrequencySteps; the frequency and Q are read back exponentially, so
        // the handle sits where a musician expects each octave, and both sliders can be dragged across the
        // whole range rather than through a small fraction of each end.
        band.Frequency = Math.Round(20 * Math.Pow(FrequencySteps, EqFrequencySlider.Value / FrequencySteps));
        // Gain is written only for shapes that use it, so a stored gain survives a change to a
        // gainless shape.
        if (band.HasGain)
            band.GainDb = EqGainSlider.Value;
        // The same exponential scheme runs Q from MinQ to 300 × MinQ, rounded to two decimals.
        band.Q = Math.Round(MinQ * Math.Pow(300, EqQSlider.Value / FrequencySteps), 2);
        // Moving any slider switches a disabled band on, so the change can be heard.
        if (!band.Enabled)
        {
            band.Enabled = true;
            EqBandOn.IsChecked = true;
        }

        ShowEqValues(band);
        EqCurve.Refresh();
        EqChanged();
    }

    /// <summary>
    /// The sender's Tag must parse as a FilterShape name; anything else is ignored.
    /// </summary>
    private void OnEqShape(object? sender, RoutedEventArgs e)
    {
        if (SelectedEqBand is not { } band || sender is not RadioButton { Tag: string tag } ||
            !Enum.TryParse(tag, out FilterShape shape))
            return;

        band.Shape = shape;
        band.Enabled = true;
        // The whole panel is reloaded because the new shape can change whether the gain slider is
        // enabled.
        ShowEqBand();
        EqCurve.Refresh();
        EqChanged();
    }

    private void OnEqBandControl(object? sender, RoutedEventArgs e)
    {
        if (SelectedEqBand is { } band)
        {
            band.Enabled = EqBandOn.IsChecked == true;
            EqCurve.Refresh();
            EqChanged();
        }
    }

    /// <summary>
    /// A fresh default list replaces the old one, so EqCurve must be handed it again or it would
    /// keep drawing the old bands.
    /// </summary>
    private void OnEqReset(object? sender, RoutedEventArgs e)
    {
        _settings.EqBands = EqBand.Defaults();
        EqCurve.Bands = _settings.EqBands;
        ShowEqBand();
        EqChanged();
    }

    /// <summary>Hears the equaliser being edited, while it is being previewed.</summary>
    private void EqChanged() => _eqLive?.Update(_settings.EqBands);

    /// <summary>
    /// The EQ is built from the current bands and the file's format, or the fallback format when no
    /// file is open.
    /// </summary>
    private void OnEqPreview(object? sender, RoutedEventArgs e)
    {
        (int channels, int sampleRate) = AudioFormat();
        var eq = new ParametricEq(_settings.EqBands, channels, sampleRate);
        PreviewThrough(eq, EqPreviewButton);
        // _toolPreview equals this EQ only if the preview started; otherwise, for example when the
        // press stopped an earlier preview, no live handle is kept.
        _eqLive = _toolPreview == eq ? eq : null;
    }

    private void OnApplyEq(object? sender, RoutedEventArgs e) =>
        EqualizerApplyButtonClick(sender, e);

    // --- the dynamics: compressor and limiter --------------------------------------------

    private void OnDynamics(object? sender, RoutedEventArgs e) => DynamicsPopup.IsOpen = true;

    /// <summary>
    /// A switch of mode while a tool preview plays stops it, because the processor playing belongs
    /// to the other mode.
    /// </summary>
    private void OnDynamicsMode(object? sender, RoutedEventArgs e)
    {
        bool limiter = LimiterChoice.IsChecked == true;
        if (limiter != _settings.DynamicsIsLimiter && _toolPreview != null)
            StopPlayback();  // the one being previewed is the other one now
        _settings.DynamicsIsLimiter = limiter;
        ShowDynamicsMode();
    }

    /// <summary>
    /// Only the panel for the saved mode is visible.
    /// </summary>
    private void ShowDynamicsMode()
    {
        CompressorPanel.IsVisible = !_settings.DynamicsIsLimiter;
        LimiterPanel.IsVisible = _settings.DynamicsIsLimiter;
    }

    /// <summary>Builds the two panels' sliders from the saved settings, each writing straight back to them.</summary>
    private void BuildDynamicsControls()
    {
        // Each slider's setter closes over this settings object and writes into it as the slider
        // moves.
        CompressorSettings c = _settings.Compressor;
        AddDynamicsSlider(CompressorPanel, "Threshold", -60, 0, 0.5, c.ThresholdDb, v => c.ThresholdDb = v, v => $"{v:0.0} dB",
            "Louder than this gets turned down");
        AddDynamicsSlider(CompressorPanel, "Ratio", 1, 20, 0.1, c.Ratio, v => c.Ratio = v, v => $"{v:0.0}:1",
            "How hard: at 4:1, 4 dB over the threshold comes out 1 dB over");
        AddDynamicsSlider(CompressorPanel, "Attack", 0.1, 100, 0.1, c.AttackMs, v => c.AttackMs = v, v => $"{v:0.0} ms",
            "How quickly it reacts. Slower lets the punch of drums through");
        AddDynamicsSlider(CompressorPanel, "Release", 10, 1000, 5, c.ReleaseMs, v => c.ReleaseMs = v, v => $"{v:0} ms",
            "How quickly it lets go afterwards");
        AddDynamicsSlider(CompressorPanel, "Knee", 0, 24, 0.5, c.KneeDb, v => c.KneeDb = v, v => $"{v:0.0} dB",
            "Wider eases in more gently around the threshold");
        AddDynamicsSlider(CompressorPanel, "Make-up gain", 0, 24, 0.5, c.MakeupDb, v => c.MakeupDb = v, v => $"+{v:0.0} dB",
            "Turns the whole thing back up afterwards");

        LimiterSettings l = _settings.Limiter;
        AddDynamicsSlider(LimiterPanel, "Louder by", 0, 24, 0.5, l.InputGainDb, v => l.InputGainDb = v, v => $"+{v:0.0} dB",
            "Turns it up into the limiter, which keeps the peaks down");
        AddDynamicsSlider(LimiterPanel, "Ceiling", -12, 0, 0.1, l.CeilingDb, v => l.CeilingDb = v, v => $"{v:0.0} dB",
            "Nothing goes above this. −1 dB leaves room for MP3 and streaming");
        AddDynamicsSlider(LimiterPanel, "Release", 1, 1000, 1, l.ReleaseMs, v => l.ReleaseMs = v, v => $"{v:0} ms",
            "Faster is louder, slower is cleaner");

        // The true-peak switch is built in code like the sliders, and writes its setting on each
        // click.
        var truePeak = new CheckBox
        {
            Theme = FindTheme("SwitchToggle"),
            Content = "Catch peaks between samples (true peak)",
            IsChecked = l.TruePeak,
            Margin = new Thickness(0, 10, 0, 0),
        };
        ToolTip.SetTip(truePeak, "Stops the peaks that only appear once the audio is converted back to sound, or to MP3");
        truePeak.Click += (_, _) => { l.TruePeak = truePeak.IsChecked == true; DynamicsChanged(); };
        LimiterPanel.Children.Add(truePeak);
    }

    /// <summary>Adds one labelled value and slider to a panel, which writes <paramref name="set"/> as it is dragged.</summary>
    private void AddDynamicsSlider(Panel panel, string label, double min, double max, double step, double value,
        Action<double> set, Func<double, string> format, string hint)
    {
        // The value is docked right and added before the label, so the label, as the DockPanel's
        // last child, fills the rest of the row.
        var shown = new TextBlock { Theme = FindTheme("CardValue"), Text = format(value) };
        DockPanel.SetDock(shown, Dock.Right);
        var name = new TextBlock { Theme = FindTheme("OptionLabel"), Text = label, Margin = new Thickness(0) };
        ToolTip.SetTip(name, hint);

        var row = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        row.Children.Add(shown);
        row.Children.Add(name);

        // Snapping to ticks spaced by step keeps each value a multiple of step from the minimum:
        // the ratio moves by 0.1, the release by 5 ms.
        var slider = new Slider { Minimum = min, Maximum = max, TickFrequency = step, IsSnapToTickEnabled = true, Value = value };
        ToolTip.SetTip(slider, hint);
        // Each move writes the setting, updates the shown value and pushes the change into a
        // playing preview.
        slider.ValueChanged += (_, _) =>
        {
            set(slider.Value);
            shown.Text = format(slider.Value);
            DynamicsChanged();
        };

        panel.Children.Add(row);
        panel.Children.Add(slider);
    }

    /// <summary>
    /// A missing resource gives null, which leaves the control on its default theme.
    /// </summary>
    private ControlTheme? FindTheme(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out object? value) ? value as ControlTheme : null;

    /// <summary>Hears the dynamics being edited, while they are being previewed.</summary>
    private void DynamicsChanged()
    {
        // At most one of these is set, for whichever processor is being previewed.
        _compressorLive?.Update(_settings.Compressor);
        _limiterLive?.Update(_settings.Limiter);
    }

    private void OnDynamicsPreview(object? sender, RoutedEventArgs e)
    {
        (int channels, int sampleRate) = AudioFormat();
        // The saved mode picks which processor is previewed; the limiter takes the channel count,
        // the compressor only the sample rate.
        if (_settings.DynamicsIsLimiter)
        {
            var limiter = new Limiter(_settings.Limiter, channels, sampleRate);
            PreviewThrough(limiter, DynamicsPreviewButton);
            // As with the EQ, the live handle is kept only when this limiter is the one now
            // playing.
            _limiterLive = _toolPreview == limiter ? limiter : null;
        }
        else
        {
            var compressor = new Compressor(_settings.Compressor, sampleRate);
            PreviewThrough(compressor, DynamicsPreviewButton);
            _compressorLive = _toolPreview == compressor ? compressor : null;
        }
    }

    private void OnApplyDynamics(object? sender, RoutedEventArgs e) =>
        DynamicsApplyButtonClick(sender, e);

    // --- repair --------------------------------------------------------------------------

    private void OnClickSlider(object? sender, RangeBaseValueChangedEventArgs e) => UpdateClickText();

    private void UpdateClickText()
    {
        // The click sensitivity is shown out of 10, to one decimal place.
        if (ClickValue != null)
            ClickValue.Text = $"{ClickSlider.Value:0.0} of 10";
    }

    private void OnApplyClicks(object? sender, RoutedEventArgs e) =>
        ClickRemovalApplyButtonClick(sender, e);

    // --- noise reduction ----------------------------------------------------------------

    private void OnNoiseSlider(object? sender, RangeBaseValueChangedEventArgs e) => UpdateNoiseTexts();

    private void UpdateNoiseTexts()
    {
        // Returns quietly while any of the texts is still null.
        if (NoiseAmountValue == null || NoiseSensitivityValue == null || NoiseProfileText == null)
            return;

        NoiseAmountValue.Text = $"{NoiseAmountSlider.Value:0} dB";
        NoiseSensitivityValue.Text = $"+{NoiseSensitivitySlider.Value:0.0} dB";

        // With no file open the rate is null, which matches no learned profile.
        int? rate = _session?.Audio.SampleRate;
        // A profile learned at another sample rate counts as unusable: the text asks to learn
        // again and Apply stays disabled.
        NoiseProfileText.Text = _noiseProfile == null
            ? "Select a stretch of just the noise (a pause, or the lead-in), then press Learn."
            : _noiseProfile.SampleRate == rate
                ? "Learned. Press Learn again to learn from a different part."
                : "The noise was learned from another sound. Learn it again from this one.";

        NoiseApplyButton.IsEnabled = _noiseProfile != null && _noiseProfile.SampleRate == rate;
    }

    private void OnLearnNoise(object? sender, RoutedEventArgs e) =>
        LearnNoise_Click(sender, e);

    /// <summary>Removes the noise: from a rendered preview, or from the selection or the whole file.</summary>
    private void OnApplyNoise(object? sender, RoutedEventArgs e) =>
        NoiseApplyButtonClick(sender, e);

    // --- width and channels --------------------------------------------------------------

    private void OnWidthChanged(object? sender, RangeBaseValueChangedEventArgs e) => UpdateWidthText();

    private void UpdateWidthText()
    {
        // A width of 0 is labelled mono.
        if (WidthValue != null)
            WidthValue.Text = WidthSlider.Value == 0 ? "0% (mono)" : $"{WidthSlider.Value:0}%";
    }
}
