/*
 * Event handlers for an editor window's popups and search boxes. Each handler closes or opens a
 * popup and reads slider, checkbox or selection state. Where a change is worth making, it hands an
 * effect to ApplyAsync or RunEffectAsync, or starts work in the background. Handlers that need
 * audio return early when _session is null. Spectrum analysis, noise learning and stem splitting
 * run through Task.Run, and only their results are written back to controls or fields. The two
 * search-box key handlers share one pattern: Escape clears non-empty text, Down focuses the first
 * shown row, and Enter runs that row's item.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using global::Lucent.Editor;
using global::Lucent.Editor.Dsp;
using global::Lucent.Editor.Effects;
using global::Lucent.Editor.Plugins;
using global::Lucent.Editor.Stems;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Lucent.Mac;

public partial class EditorWindow : Window
{
    private async void StemsApply_Click(object? sender, RoutedEventArgs e)
    {
        this.StemsPopup.IsOpen = false;
        this._settings.Save();
        var kept = this.StemsKept;
        // Nothing is applied when no stem is kept or when every name in StemNames.All is kept.
        // Because && short-circuits, the stem model check runs only after both count tests pass.
        if (kept.Count != 0 && kept.Count != StemNames.All.Length
            && await this.EnsureStemModelAsync())
            await this.ApplyAsync(new StemsEffect(kept));
    }

    private async void TempoApply_Click(object? sender, RoutedEventArgs e)
    {
        this.TempoPopup.IsOpen = false;
        // The slider is in percent, so 100 gives a ratio of 1.0. A ratio within 0.005 of 1 (slider
        // from 99.5 to 100.5) counts as no change and skips ApplyAsync.
        var ratio = this.TempoSlider.Value / 100;
        if (Math.Abs(ratio - 1) >= 0.005)
            await this.ApplyAsync(new TempoEffect(ratio, this.TempoKeepPitch.IsChecked ?? false));
    }

    private async void WidthApply_Click(object? sender, RoutedEventArgs e)
    {
        this.WidthPopup.IsOpen = false;
        // The width is saved even when no effect runs. The effect runs only when the slider is at
        // least 1 away from 100, so 99.4 is skipped and 99 is applied.
        this._settings.StereoWidth = this.WidthSlider.Value / 100;
        this._settings.Save();
        if (Math.Abs(this.WidthSlider.Value - 100) >= 1)
            await this.ApplyAsync(new StereoWidthEffect(this.WidthSlider.Value / 100));
    }

    private async void EffectSearchBox_KeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                if (!string.IsNullOrEmpty(this.EffectSearchBox.Text))
                {
                    this.EffectSearchBox.Clear();
                    // Escape is marked handled only when there was text to clear, so an Escape in
                    // an empty box can still reach other handlers.
                    e.Handled = true;
                }
                break;
            case Key.Down:
                if (this.ShownEffectRows.Count > 0)
                {
                    this.ShownEffectRows[0].Focus(NavigationMethod.Directional);
                    e.Handled = true;
                }
                break;
            case Key.Enter:
                // Enter is marked handled even when no row is shown.
                e.Handled = true;
                if (this.ShownEffectRows.FirstOrDefault()?.Tag is EffectItem item)
                    await this.RunEffectAsync(item);
                break;
        }
    }

    private async void Eq_Click(object? sender, RoutedEventArgs e)
    {
        if (this._session is not { } session) return;
        var rate = this.AudioFormat().Item2;
        this.EqCurve.SampleRate = rate;
        this.EqCurve.Bands = this._settings.EqBands;
        this.ShowEqBand();
        // The popup opens before the spectrum exists; the curve gets its Spectrum once the
        // background task finishes.
        this.EqPopup.IsOpen = true;
        // Audio, selection and curve are copied into locals so the background lambda uses the
        // values taken at click time.
        var audio = session.Audio;
        var range = this.Selection;
        var curve = this.EqCurve;
        curve.Spectrum = await Task.Run(() => AudioAnalysis.AverageSpectrum(audio, range, 8192, 600));
    }

    private async void LearnNoise_Click(object? sender, RoutedEventArgs e)
    {
        if (this._session is not { } session) return;
        var selection = this.Selection;
        var audio = session.Audio;
        // An empty selection skips learning, and a null result from Learn falls into the same hint
        // message.
        var profile = selection.IsEmpty ? null : await Task.Run(() => NoiseProfile.Learn(audio, selection));
        if (profile is null)
        {
            this.NoiseProfileText.Text = "Select at least a quarter of a second with only the noise in it, then press Learn.";
            return;
        }
        this._noiseProfile = profile;
        this.UpdateNoiseTexts();
        this.Waveform.ClearSelection();
        // Samples are converted to seconds, so 11025 samples at 44100 Hz shows "0.25". The 0.0#
        // format gives one or two decimals.
        this.NoiseProfileText.Text = $"Learned from {selection.Length / (double)audio.SampleRate:0.0#} seconds. "
            + "Now select what to clean, or leave nothing selected for the whole sound.";
    }

    private async void SplitStems_Click(object? sender, RoutedEventArgs e)
    {
        this.StemsPopup.IsOpen = false;
        this._settings.Save();
        var session = this._session;
        if (session is null || !await this.EnsureStemModelAsync()) return;
        var audio = this.StemsAudio(session);
        // stems is assigned inside the background lambda. The window opens only if RunBusyAsync
        // reports success and a set was produced.
        StemSet? stems = null;
        if (await this.RunBusyAsync("Splitting into stems…",
                (progress, token) => Task.Run(() => stems = StemCache.Split(audio, progress.Report, token), token))
            && stems is not null)
            this.ShowStemsWindow(stems);
    }

    private async void PluginSearchBox_KeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                if (!string.IsNullOrEmpty(this.PluginSearchBox.Text))
                {
                    this.PluginSearchBox.Clear();
                    e.Handled = true;
                }
                break;
            case Key.Down:
                if (this.ShownPluginRows.Count > 0)
                {
                    this.ShownPluginRows[0].Focus(NavigationMethod.Directional);
                    e.Handled = true;
                }
                break;
            case Key.Enter:
                e.Handled = true;
                // Only a row whose Tag is a PluginEntry is added; an empty list or another tag
                // type does nothing after the key is handled.
                if (this.ShownPluginRows.FirstOrDefault()?.Tag is PluginEntry entry)
                    await this.AddFromBrowserAsync(entry.Plugin);
                break;
        }
    }

    private async void PluginsButton_Click(object? sender, RoutedEventArgs e) => await this.ShowPluginBrowserAsync(this.PluginsButton);
}
