namespace Lucent.Mac;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Lucent.Audio;
using Lucent.ClassicSkins;
using Lucent.Mac.Editor;
using Lucent.Mac.Windows;
using Lucent.Settings;

/// <summary>
/// The graphic equalizer, in its own window: an on-off switch, preset controls, a
/// band-count selector, and a slider per band with a centre frequency underneath. The
/// switch, preset and bands are plain controls; a curve drawn behind the sliders traces
/// the bands.
/// </summary>
public partial class EqualizerWindow : Window
{
    /// <summary>
    /// Completes an interrupted glide at its end state: the sliders take the equalizer's
    /// settings, the band columns settle, and any pending width is applied; called ahead
    /// of anything that must show settled controls.
    /// </summary>
    private void FinishGlide()
    {
        // With no glide running and no glide target left there is nothing to settle, and returning
        // here keeps the sliders from being rewritten and the curve from being redrawn again.
        if (!_gliding && _glideTo.Length == 0)
        {
            return;
        }

        _gliding = false;
        // The sliders are written with _updating raised so that their change handlers return
        // early. Otherwise each write would clear the preset name, switch the equalizer on and
        // schedule a save.
        _updating = true;
        this.PreampSlider.Value = this.Eq.PreampDb;
        for (int band = 0; band < this._bandSliders.Count; band++)
        {
            this._bandSliders[band].Value = this.Eq.Gains[band];
            // This assumes the band panel's children run in step with _bandSliders, so index band
            // names the same column in both.
            if (this.BandPanel.Children[band] is Control slider)
            {
                slider.Opacity = 1;
                ((TranslateTransform) slider.RenderTransform!).Y = 0;
            }
        }

        this._updating = false;
        // A width of zero means no resize is pending.
        if (this._widthTo > 0)
        {
            this.Width = this._widthTo;
        }

        this._glideTo = [];
        this._widthTo = 0;
        this.RedrawCurve();
    }

    /// <summary>Whether the system's Reduce Motion option is on (it decides how much the window's glide animates).</summary>
    private static bool ReduceMotion()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return false;
        }

        try
        {
            IntPtr workspace = Interop.ObjC.Send(Interop.ObjC.Class("NSWorkspace"), "sharedWorkspace");
            return workspace != IntPtr.Zero
                && (Interop.ObjC.Send(workspace, "accessibilityDisplayShouldReduceMotion") & 0xff) != 0;
        }
        catch (Exception)
        {
            // If the query fails for any reason, Reduce Motion is treated as off.
            return false;
        }
    }

    /// <summary>A press in the slider area settles any glide in progress first.</summary>
    private void OnSliderAreaMouseDown(object? sender, PointerPressedEventArgs e)
    {
        this.FinishGlide();
    }

    /// <summary>The band under a point horizontally, or none while no bands are laid out.</summary>
    private int? BandAt(double x)
    {
        // The negated comparison also returns null when _columnWidth is NaN.
        if (!(this._columnWidth > 0) || this._bandSliders.Count == 0)
        {
            return null;
        }

        // Points past either edge are clamped to the first or last band.
        return Math.Clamp((int) Math.Floor(x / this._columnWidth), 0, this._bandSliders.Count - 1);
    }

    /// <summary>
    /// A press on the curve picks up the band under the pointer, so dragging from there
    /// moves that band (keeping it where it was caught); a double click sets the band
    /// back to 0 dB.
    /// </summary>
    private void OnCurvePressed(object? sender, PointerPressedEventArgs e)
    {
        Point point = e.GetPosition(this.CurveCanvas);
        if (!e.GetCurrentPoint(this.CurveFrame).Properties.IsLeftButtonPressed || this.BandAt(point.X) is not { } band)
        {
            return;
        }

        e.Handled = true;
        if (e.ClickCount == 2)
        {
            this._bandSliders[band].Value = 0;
            return;
        }

        e.Pointer.Capture(this.CurveFrame);
        this._curveFromY = point.Y;
        this._curveFromDb = this._bandSliders[band].Value;
        this._curveBand = band;
        this.ShowBandStatus(band);
    }

    private void OnCurveMoved(object? sender, PointerEventArgs e)
    {
        Point point = e.GetPosition(this.CurveCanvas);
        if (this._curveBand < 0)
        {
            if (this.BandAt(point.X) is { } band)
            {
                this.ShowBandStatus(band);
            }

            return;
        }

        Slider slider = this._bandSliders[this._curveBand];
        // Pixels per decibel come from half the frame's height, less a 1-pixel border each side
        // and 4 pixels of margin, so a drag across that half-height spans CurveRangeDb. With a
        // 130-pixel frame, (128 / 2) − 4 = 60 pixels, so a CurveRangeDb of 12 gives 0.2 dB per
        // pixel.
        double scale = CurveRangeDb / (((this.CurveFrame.Height - 2) / 2) - 4);
        // The gain is measured from where the press caught the band rather than from the pointer's
        // absolute height, so picking a band up never makes it jump. Screen Y grows downward, so
        // dragging up raises the gain.
        double db = this._curveFromDb + ((this._curveFromY - point.Y) * scale);
        // Gains snap to half decibels, matching the wheel's 0.5 dB steps: 3.26 doubles to 6.52,
        // rounds to 7 and halves to 3.5.
        slider.Value = Math.Clamp(Math.Round(db * 2) / 2, slider.Minimum, slider.Maximum);
    }

    private void Apply()
    {
        this._player.Equalizer.Apply(this.Eq);
        this.PresetLabel.Text = this.Eq.PresetName ?? "Custom";
        this.SliderArea.Opacity = this.Eq.Enabled ? 1 : 0.55;
        this.RedrawCurve();
        this.SaveSoon();
    }

    /// <summary>Writes what's been changed a moment later, so a dragged slider doesn't thrash the disk.</summary>
    private void SaveSoon()
    {
        // Restarting the timer pushes the save back on every change, so only a pause in editing
        // writes to disk.
        this._saveTimer.Stop();
        this._saveTimer.Start();
    }

    private void OnBandChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (this._updating)
        {
            return;
        }

        int band = (int) ((Control) sender!).Tag!;
        this.Eq.Gains[band] = e.NewValue;
        this.Eq.PresetName = null;
        this.TurnOnIfOff();
        this.Apply();
        this.ShowBandStatus(band);
    }

    private void OnPreampChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (this._updating)
        {
            return;
        }

        this.Eq.PreampDb = e.NewValue;
        this.TurnOnIfOff();
        this.Apply();
        this.StatusText.Text = "Preamp: " + FormatDb(e.NewValue);
        this.StatusText.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
    }

    /// <summary>A double click on a slider centres it (0 dB) in one move.</summary>
    private void OnBandPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.ClickCount == 2 && sender is Slider slider)
        {
            // The reset is posted to run after the slider has handled the press itself, so the
            // slider's own handling can't override the 0 dB.
            Dispatcher.UIThread.Post(() => slider.Value = 0);
        }
    }

    private void OnPreampPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.ClickCount == 2)
        {
            Dispatcher.UIThread.Post(() => this.PreampSlider.Value = 0);
        }
    }

    /// <summary>Adjusting the equalizer switches it on.</summary>
    private void TurnOnIfOff()
    {
        if (!this.Eq.Enabled)
        {
            this.Eq.Enabled = true;
            this.EnabledSwitch.IsChecked = true;
        }
    }

    /// <summary>A scroll wheel (or trackpad) tick over a slider nudges it half a decibel.</summary>
    private static void Nudge(Slider slider, PointerWheelEventArgs e)
    {
        if (e.Delta.Y == 0)
        {
            return;
        }

        // Only the direction of the wheel counts, not its size. Each tick moves the gain 0.5 dB,
        // within the slider's range.
        slider.Value = Math.Clamp(slider.Value + ((e.Delta.Y > 0) ? 0.5 : -0.5), slider.Minimum, slider.Maximum);
        e.Handled = true;
    }

    private void OnEnabledClicked(object? sender, RoutedEventArgs e)
    {
        this.Eq.Enabled = this.EnabledSwitch.IsChecked == true;
        this.Apply();
    }

    /// <summary>
    /// Changes how many bands there are: the current preset's curve (or the one the
    /// bands trace) is resampled onto the new bands, which glide in from flat.
    /// </summary>
    private void OnBandCountChosen(object? sender, RoutedEventArgs e)
    {
        int count = (int) ((Control) sender!).Tag!;
        if (count == this._bands.Count)
        {
            return;
        }

        this.FinishGlide();
        // The curve is taken before the band count changes. A named preset is resampled from its
        // own curve, and otherwise the curve is built from the old bands and gains, which must
        // still match each other at this point.
        EqualizerCurve curve = this.FindCurve(this.Eq.PresetName) ?? EqualizerCurve.FromBands(this._bands, this.Eq.Gains);
        // The width is read before BuildBands changes the layout, so the glide can start from the
        // window's old size.
        double width = this.Bounds.Width;
        this.Eq.BandCount = count;
        this.Eq.Gains = [.. curve.Sample(EqualizerBands.ForCount(count))];
        this.BuildBands();
        this.ShowSettings();
        this.Apply();
        // The new bands start their glide from all zeros, so they rise from flat. Passing true
        // here, unlike in reset and preset, marks it as a band-count change.
        this.StartGlide(new double[this._bands.Count], this.Eq.PreampDb, null, true, width);
    }

    /// <summary>
    /// Back to flat: every band and the preamp at 0 dB, with the curve and sliders
    /// gliding there from where they were.
    /// </summary>
    private void OnResetClicked(object? sender, RoutedEventArgs e)
    {
        (double[] gains, double preamp, EqualizerDesign? design) = this.SnapshotForGlide();
        // The array is sized by the current band count, so every band is set to 0 dB whatever the
        // count.
        this.Eq.Gains = [.. new double[this._bands.Count]];
        this.Eq.PreampDb = 0;
        this.Eq.PresetName = "Flat";
        this.ShowSettings();
        this.Apply();
        this.StartGlide(gains, preamp, design, false, this.Bounds.Width);
    }

    /// <summary>
    /// The presets menu: the built-in presets, any saved by the user, and the means to
    /// save and to delete.
    /// </summary>
    private void OnPresetsClicked(object? sender, RoutedEventArgs e)
    {
        ContextMenu menu = new() { Placement = PlacementMode.Bottom, VerticalOffset = 4 };
        foreach (EqualizerPreset preset in EqualizerPresets.BuiltIn)
        {
            menu.Items.Add(this.PresetItem(preset.Name, preset.Curve));
        }

        if (this.Eq.CustomPresets.Count > 0)
        {
            menu.Items.Add(new Separator());
            foreach (SavedEqualizerPreset saved in this.Eq.CustomPresets)
            {
                menu.Items.Add(this.PresetItem(saved.Name, CurveOf(saved)));
            }
        }

        menu.Items.Add(new Separator());
        MenuItem save = new() { Header = "Save these settings as a preset…" };
        save.Click += (_, _) => this.StartSaving();
        menu.Items.Add(save);
        if (this.Eq.CustomPresets.Count > 0)
        {
            MenuItem delete = new() { Header = "Delete a saved preset…" };
            // The delete menu is posted so it opens after the presets menu has finished handling
            // the click and closed.
            delete.Click += (_, _) => Dispatcher.UIThread.Post(this.ShowDeleteMenu);
            menu.Items.Add(delete);
        }

        menu.Open(this.PresetsButton);
    }

    /// <summary>A menu item picking one of them.</summary>
    private MenuItem PresetItem(string name, EqualizerCurve curve)
    {
        MenuItem item = new()
        {
            Header = name,
            ToggleType = MenuItemToggleType.Radio,
            IsChecked = string.Equals(name, this.Eq.PresetName, StringComparison.OrdinalIgnoreCase),
        };
        item.Click += (_, _) =>
        {
            (double[] gains, double preamp, EqualizerDesign? design) = this.SnapshotForGlide();
            // The preset's curve is sampled at the current bands, so a preset fits any band count.
            this.Eq.Gains = [.. curve.Sample(this._bands)];
            this.Eq.PresetName = name;
            this.Eq.Enabled = true;
            this.ShowSettings();
            this.Apply();
            this.StartGlide(gains, preamp, design, false, this.Bounds.Width);
        };
        return item;
    }

    /// <summary>The saved presets, each with a way to delete it, in their own menu.</summary>
    private void ShowDeleteMenu()
    {
        ContextMenu menu = new() { Placement = PlacementMode.Bottom, VerticalOffset = 4 };
        foreach (SavedEqualizerPreset saved in this.Eq.CustomPresets)
        {
            MenuItem item = new() { Header = "Delete “" + saved.Name + "”" };
            item.Click += (_, _) =>
            {
                this.Eq.CustomPresets.Remove(saved);
                if (string.Equals(saved.Name, this.Eq.PresetName, StringComparison.OrdinalIgnoreCase))
                {
                    this.Eq.PresetName = null;
                }

                this.Apply();
                this.StatusText.Text = "Deleted “" + saved.Name + "”";
            };
            menu.Items.Add(item);
        }

        menu.Open(this.PresetsButton);
    }

    /// <summary>
    /// Naming the present equalizing: the name's box is offered with the current
    /// preset's name, blank when it's a built-in's or there's none, and keyboard focus
    /// on the box so a name's typed straight away; the panel grows to fit the row.
    /// </summary>
    internal void StartSaving()
    {
        this.SaveRow.IsVisible = true;
        // The box starts blank when the current name matches no preset or is a built-in's, since a
        // built-in's name can't be saved. It starts with the name only for a user's own saved
        // preset, so saving again overwrites that preset.
        this.PresetNameBox.Text = this.FindCurve(this.Eq.PresetName) is null || EqualizerPresets.Find(this.Eq.PresetName) is not null
            ? ""
            : this.Eq.PresetName ?? "";
        this.FitToContent();
        this.PresetNameBox.Focus();
        this.PresetNameBox.SelectAll();
    }

    private void StopSaving()
    {
        this.SaveRow.IsVisible = false;
        this.FitToContent();
    }

    private void OnSaveConfirmed(object? sender, RoutedEventArgs e)
    {
        this.SavePreset();
    }

    private void OnSaveCancelled(object? sender, RoutedEventArgs e)
    {
        this.StopSaving();
    }

    /// <summary>Saves the current gains at the bands' centre frequencies under the typed name, replacing one of the same name.</summary>
    private void SavePreset()
    {
        string name = (this.PresetNameBox.Text ?? "").Trim();
        if (name.Length == 0)
        {
            this.StatusText.Text = "Type a name for your preset first";
            return;
        }

        // Built-in names are reserved, so FindCurve, which looks at built-ins first, can never
        // hide a saved preset behind one of them.
        if (EqualizerPresets.Find(name) is not null)
        {
            this.StatusText.Text = "That name belongs to a built-in preset. Try another one.";
            return;
        }

        // Names are compared without regard to case, so saving over "Rock" as "rock" replaces the
        // old entry rather than adding a duplicate.
        this.Eq.CustomPresets.RemoveAll(saved => string.Equals(saved.Name, name, StringComparison.OrdinalIgnoreCase));
        this.Eq.CustomPresets.Add(new SavedEqualizerPreset
        {
            Name = name,
            Frequencies = [.. this._bands.Centres],
            Gains = [.. this.Eq.Gains],
        });
        this.Eq.PresetName = name;
        this.StopSaving();
        this.Apply();
        this.StatusText.Text = "Saved “" + name + "”";
    }

    /// <summary>The curve under a preset's name: a built-in's own, else the user's saved one of that name.</summary>
    private EqualizerCurve? FindCurve(string? name)
    {
        if (EqualizerPresets.Find(name) is { } preset)
        {
            return preset.Curve;
        }

        if (this.Eq.CustomPresets.FirstOrDefault(candidate => string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase)) is { } saved)
        {
            return CurveOf(saved);
        }

        return null;
    }

    private static EqualizerCurve CurveOf(SavedEqualizerPreset saved) =>
        new([.. saved.Frequencies.Zip(saved.Gains, static (hertz, gain) => new EqualizerPoint(hertz, gain))]);

    /// <summary>In the name box Enter saves and Escape cancels; elsewhere Escape closes the window and other keys go to the main window's shortcuts.</summary>
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // While the name box is being typed into, keys never reach Escape-to-close or the main
        // window's shortcuts.
        if (e.Source is TextBox || this.PresetNameBox.IsFocused)
        {
            if (e.Key == Key.Enter)
            {
                this.SavePreset();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                this.StopSaving();
                e.Handled = true;
            }

            return;
        }

        if (e.Key == Key.Escape)
        {
            this.Close();
            e.Handled = true;
            return;
        }

        if (this.Owner is MainWindow main)
        {
            main.HandleShortcut(e);
        }
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        this.Close();
    }

    /// <summary>Passes the streaming action button's click on to its listeners.</summary>
    private void OnStreamingActionClicked(object? sender, RoutedEventArgs e)
    {
        StreamingActionClicked?.Invoke(this, EventArgs.Empty);
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        AudioTools.EditorPlayingChanged -= this.OnEditorPlayingChanged;
        this._gliding = false;
        // Only the window that is still the open one clears the shared reference, so a newer
        // instance stays registered.
        if (ReferenceEquals(_open, this))
        {
            _open = null;
        }

        this._saveTimer.Stop();
        this._headroomTimer.Stop();
        // Settings are saved straight away on close, because the stopped timer would otherwise
        // drop a save that was still waiting.
        this._settings.Save();
    }

    /// <summary>
    /// A label ending in "k" is read as kilohertz: "16k" becomes "16 kHz", while "250" becomes "250
    /// Hz".
    /// </summary>
    private static string SpokenFrequency(string label) => label.EndsWith('k') ? label[..^1] + " kHz" : label + " Hz";

    /// <summary>
    /// A nonzero gain always carries a sign and one decimal, for example "+3.0 dB" or "−1.5 dB",
    /// and zero is shown as plain "0 dB". The invariant culture keeps the decimal point the same in
    /// every locale.
    /// </summary>
    private static string FormatDb(double db) => db != 0 ? db.ToString("+0.0;−0.0", CultureInfo.InvariantCulture) + " dB" : "0 dB";
    /// <summary>The Classic Skin and zoom for the equalizer surface, when set.</summary>
    internal static (ClassicSkin Skin, double Zoom)? ClassicSkin { get; set; }

    /// <summary>
    /// Swaps between the window's own controls and the Classic Skin equalizer surface: settles any glide first, switches the equalizer to the classic bands and sizes the window to the surface's scale; with no skin, brings back the window's own controls and bands.
    /// </summary>
    internal void SetClassicSkin(ClassicSkin? skin, double zoom)
    {
        if (skin is null)
        {
            if (this._classic is null)
            {
                return;
            }

            this._classic = null;
            this.Content = this._lucentContent;
            // Returning from the classic surface puts the equalizer back onto the standard bands
            // for the stored band count.
            Equalizer.ChangeBands(this.Eq, EqualizerBands.ForCount(this.Eq.BandCount));
            this.BuildBands();
            this.ShowSettings();
            this.FitToContent();
            this.Apply();
            return;
        }

        this.FinishGlide();
        if (this._classic is null)
        {
            this._lucentContent = this.Content;
            this._classic = new ClassicEqualizer(skin);
            this._classic.Command += this.OnClassicCommand;
            this._classic.BandChanged += (band, db) =>
            {
                this.Eq.Gains[band] = db;
                this.Eq.PresetName = null;
                this.ClassicChanged();
            };
            this._classic.PreampChanged += db =>
            {
                this.Eq.PreampDb = db;
                this.ClassicChanged();
            };
            this._classicView = new ClassicSurfaceView(this._classic) { ContextMenu = new() };
            LucentFullScreen.AddTo(this._classicView.ContextMenu, this);
            this.Activated += (_, _) => this.RefreshClassic();
            this.Deactivated += (_, _) => this.RefreshClassic();
        }

        // The classic surface uses its own fixed set of bands, and the equalizer is switched to
        // them each time a skin is set.
        Equalizer.ChangeBands(this.Eq, EqualizerBands.Classic);
        this._player.Equalizer.Apply(this.Eq);
        this._classic.Skin = skin;
        this._classicView.Zoom = zoom;
        this.Content = this._classicView;
        this.RefreshClassic();
        // The window is sized from a base surface of 275 × 116 multiplied by the view's scale.
        this.Width = 275 * this._classicView.Scale;
        this.Height = 116 * this._classicView.Scale;
    }

    /// <summary>Shows this window's equalizer settings and whether the window is active on the classic surface.</summary>
    private void RefreshClassic()
    {
        if (this._classic is null)
        {
            return;
        }

        this._classic.Enabled = this.Eq.Enabled;
        this._classic.PreampDb = this.Eq.PreampDb;
        // The classic surface always has 10 gains. Bands beyond the equalizer's list are shown at
        // 0 dB.
        for (int index = 0; index < 10; index++)
        {
            this._classic.Gains[index] = index < this.Eq.Gains.Count ? this.Eq.Gains[index] : 0;
        }

        this._classic.IsActive = this.IsActive;
        this._classicView?.Refresh();
    }

    /// <summary>Edits from the shared surface hand off to the same equalizer (and its saved settings) as the window's own controls do.</summary>
    private void ClassicChanged()
    {
        this.Eq.Enabled = true;
        this._player.Equalizer.Apply(this.Eq);
        this.SaveSoon();
        this.RefreshClassic();
    }

    private void OnClassicCommand(ClassicEqualizerCommand command)
    {
        switch (command)
        {
            case ClassicEqualizerCommand.ToggleOn:
                this.Eq.Enabled = !this.Eq.Enabled;
                this._player.Equalizer.Apply(this.Eq);
                this.SaveSoon();
                this.RefreshClassic();
                break;
            case ClassicEqualizerCommand.Presets:
                this.ShowClassicPresets();
                break;
            case ClassicEqualizerCommand.Close:
                this.Close();
                break;
        }
    }

    /// <summary>The equalizer's presets for the shared surface: a menu at the pointer, checked against the showing settings.</summary>
    private void ShowClassicPresets()
    {
        ContextMenu menu = new() { Placement = PlacementMode.Pointer };
        foreach (EqualizerPreset preset in EqualizerPresets.BuiltIn)
        {
            menu.Items.Add(this.ClassicPresetItem(preset.Name, preset.Curve));
        }

        if (this.Eq.CustomPresets.Count > 0)
        {
            menu.Items.Add(new Separator());
            foreach (SavedEqualizerPreset saved in this.Eq.CustomPresets)
            {
                menu.Items.Add(this.ClassicPresetItem(saved.Name, CurveOf(saved)));
            }
        }

        menu.Open(this._classicView);
    }

    private MenuItem ClassicPresetItem(string name, EqualizerCurve curve)
    {
        MenuItem item = new()
        {
            Header = name,
            ToggleType = MenuItemToggleType.Radio,
            IsChecked = string.Equals(name, this.Eq.PresetName, StringComparison.OrdinalIgnoreCase),
        };
        item.Click += (_, _) =>
        {
            this.Eq.Gains = [.. curve.Sample(EqualizerBands.Classic)];
            this.Eq.PresetName = name;
            this.ClassicChanged();
        };
        return item;
    }

    private void OnSaveTimerTick(object? sender, EventArgs e)
    {
        this._saveTimer.Stop();
        this._settings.Save();
    }

    private void OnHeadroomTimerTick(object? sender, EventArgs e)
    {
        this.ShowHeadroom();
    }

    private void OnPreampWheel(object? sender, PointerWheelEventArgs e)
    {
        Nudge(this.PreampSlider, e);
    }

    /// <summary>Letting go of the curve drops the band it held; the hint comes back once the pointer has left.</summary>
    private void OnCurveCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        this._curveBand = -1;
        if (!this.CurveFrame.IsPointerOver)
        {
            this.ShowHint();
        }
    }

    private void OnCurveExited(object? sender, PointerEventArgs e)
    {
        if (this._curveBand < 0)
        {
            this.ShowHint();
        }
    }

    /// <summary>The wheel over the curve nudges the band under the pointer.</summary>
    private void OnCurveWheel(object? sender, PointerWheelEventArgs e)
    {
        if (this.BandAt(e.GetPosition(this.CurveCanvas).X) is { } band)
        {
            Nudge(this._bandSliders[band], e);
        }
    }

    private void OnPositionChanged(object? sender, PixelPointEventArgs e)
    {
        this.RememberPosition();
    }
}
