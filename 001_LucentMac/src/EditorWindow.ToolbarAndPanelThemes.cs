/*
 * Builds the editor window's control themes in code and stores them in the window's resource
 * dictionary under fixed keys, so controls can refer to them by key. ApplyPanelTheme runs each
 * factory once and overwrites any entry already under that key. The button and toggle themes
 * derive from themes looked up by key through FindResource, so those base themes must be
 * resolvable from the window when ApplyPanelTheme runs. Colours are bound through
 * DynamicResourceExtension, so a later change to a brush resource reaches these themes without
 * rebuilding them.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Rendering.Composition;
using Avalonia.Styling;
using Avalonia.Threading;
using SkiaSharp;
using SCG = System.Collections.Generic;

namespace Lucent.Mac;

/// <summary>
/// Main editor window.
/// </summary>
public partial class EditorWindow : Window
{
    /// <summary>
    /// Each call builds new theme objects and replaces the stored ones by assignment, so calling it
    /// again is harmless. It must run after PillButton, IconButton, PanelToggle and ToolToggle can
    /// be found, or the derived themes lose their base.
    /// </summary>
    private void ApplyPanelTheme()
    {
        Resources["SlimProgressBar"] = CreateProgressBarTheme();
        Resources["ToolbarButton"] = CreateToolbarButtonTheme();
        Resources["ToolbarIconButton"] = CreateToolbarIconButtonTheme();
        Resources["ToolbarPanelToggle"] = CreatePanelToggleTheme();
        Resources["ToolbarToolToggle"] = CreateToolToggleTheme();
        Resources["MonoText"] = CreateMonoTextTheme();
        Resources["FloatingPanel"] = CreateFloatingPanelTheme();
    }

    private static ControlTheme CreateProgressBarTheme()
    {
        // The range is fixed to 0..1, so Value is read as a fraction: 0.25 fills a quarter of the
        // strip. The minimum sizes are set to zero so a default minimum cannot make the 4-unit
        // strip taller or wider.
        return new ControlTheme(typeof(ProgressBar))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 4.0),
                new Setter(Layoutable.MinHeightProperty, 0.0),
                new Setter(Layoutable.MinWidthProperty, 0.0),
                new Setter(RangeBase.MinimumProperty, 0.0),
                new Setter(RangeBase.MaximumProperty, 1.0),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<ProgressBar>((_, scope) =>
                    ProgressStrip(scope, "AccentGradientBrush"))),
            },
        };
    }

    /// <summary>
    /// The thin progress bar's insides: a track, and on it the fill in the brush named by
    /// indicatorBrush. The export window's bar is drawn by this too.
    /// </summary>
    internal static Control ProgressStrip(INameScope scope, string indicatorBrush)
    {
        // The PART_ names are registered in the template's name scope so the ProgressBar can find
        // its parts. The indicator is the part it sizes to the current value.
        Border track = new Border
        {
            Name = "PART_Track",
            CornerRadius = new CornerRadius(2, 2, 2, 2),
            [!Border.BackgroundProperty] = new DynamicResourceExtension("HairlineBrush"),
        }.RegisterInNameScope(scope);

        // Left alignment makes a narrowed indicator grow from the left edge instead of centring on
        // the track.
        Border indicator = new Border
        {
            Name = "PART_Indicator",
            CornerRadius = new CornerRadius(2, 2, 2, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            [!Border.BackgroundProperty] = new DynamicResourceExtension(indicatorBrush),
        }.RegisterInNameScope(scope);

        // Both borders share the grid's single cell, and the indicator is drawn over the track
        // because it is added later.
        return new Grid
        {
            Children = { track, indicator },
        };
    }

    private ControlTheme CreateToolbarButtonTheme()
    {
        // The "as" cast leaves BasedOn null if the key is missing or holds something other than a
        // ControlTheme, and the button then gets only the setters below. The 6-unit right margin
        // spaces adjacent toolbar buttons.
        return new ControlTheme(typeof(Button))
        {
            BasedOn = this.FindResource("PillButton") as ControlTheme,
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 30.0),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 0, 12, 0)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 6, 0)),
                new Setter(TemplatedControl.FontSizeProperty, 12.0),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Normal),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextBrush")),
            },
            Children =
            {
                new Style(x => x.Nesting().Class(":disabled"))
                {
                    // The nested :disabled style applies only while the button is disabled, and it
                    // dims the button rather than hiding it.
                    Setters = { new Setter(Visual.OpacityProperty, 0.4) },
                },
            },
        };
    }

    private ControlTheme CreateToolbarIconButtonTheme()
    {
        return new ControlTheme(typeof(Button))
        {
            BasedOn = this.FindResource("IconButton") as ControlTheme,
            Children =
            {
                new Style(x => x.Nesting().Class(":disabled"))
                {
                    // Icon buttons dim a little more than text buttons when disabled (0.35 against
                    // 0.4).
                    Setters = { new Setter(Visual.OpacityProperty, 0.35) },
                },
            },
        };
    }

    private ControlTheme CreatePanelToggleTheme()
    {
        // Only margin and padding are changed here, and everything else comes from the PanelToggle
        // base theme.
        return new ControlTheme(typeof(ToggleButton))
        {
            BasedOn = this.FindResource("PanelToggle") as ControlTheme,
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 4, 0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 0, 10, 0)),
            },
        };
    }

    private ControlTheme CreateToolToggleTheme()
    {
        // A fixed width of 30 with zero padding makes a square target when the base theme's height
        // is also 30.
        return new ControlTheme(typeof(ToggleButton))
        {
            BasedOn = this.FindResource("ToolToggle") as ControlTheme,
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 30.0),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 0, 0, 0)),
            },
            Children =
            {
                new Style(x => x.Nesting().Class(":checked"))
                {
                    // While checked, the AccentSoftBrush background replaces the base background
                    // and marks the active tool.
                    Setters = { new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("AccentSoftBrush")) },
                },
            },
        };
    }

    private static ControlTheme CreateMonoTextTheme()
    {
        // The font list is tried in order, falling back to the generic monospace family.
        return new ControlTheme(typeof(TextBlock))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12.0),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextBrush")),
                new Setter(TextBlock.FontFamilyProperty, new FontFamily("Menlo, Consolas, monospace")),
            },
        };
    }

    private static ControlTheme CreateFloatingPanelTheme()
    {
        // The fixed width of 320 means panel content wraps or clips rather than widening the
        // panel. The shadow has no offset and a 24-unit blur in semi-transparent black, so it
        // spreads evenly on all sides.
        return new ControlTheme(typeof(Border))
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(16)),
                new Setter(Layoutable.WidthProperty, 320.0),
                new Setter(Decorator.PaddingProperty, new Thickness(16, 12, 16, 16)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(12)),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SurfaceRaisedBrush")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("HairlineBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 0 24 0 #99000000")),
            },
        };
    }
}
