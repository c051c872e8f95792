/*
 * Builds the application's dark theme in code and registers it under string keys that styles and
 * views can look up. Initialize loads the XAML first and then fills the application resource
 * dictionary. The entries are solid brushes made from ARGB literals, one diagonal gradient, two
 * font families, a drop-shadow effect that starts invisible, and vector icon geometries. AddBrush
 * and AddIcon turn a raw value into a resource entry, while the gradient, fonts and effect are
 * built inline. Every entry is written with the dictionary indexer, so a key the XAML already
 * placed directly in Resources is replaced by the code-built value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using TAG = TagLib;

namespace Lucent.Mac;

public sealed partial class App : Application
{
    public override void Initialize()
    {
        Populate(null!, this);
        AvaloniaXamlLoader.Load(this);
        // Runs after Load so the code-built entries land in the dictionary the XAML populated. A
        // key present in both ends up holding the value set here.
        AddThemeResources(Resources);
    }

    /// <summary>
    /// Uses the indexer rather than Add, so a repeated key replaces the earlier value instead of
    /// throwing. Within this method BgDeepBrush and WindowBackgroundBrush share the same colour but
    /// stay separate keys.
    /// </summary>
    private static void AddThemeResources(IResourceDictionary resources)
    {
        // Palette
        AddBrush(resources, "BgDeepBrush", 0xFF09090C);
        // Each literal is 0xAARRGGBB. For example 0xFF101015 has alpha FF (opaque), red 0x10,
        // green 0x10 and blue 0x15, a near-black with a slight blue tint.
        AddBrush(resources, "BgBaseBrush", 0xFF101015);
        AddBrush(resources, "SurfaceBrush", 0xFF16161D);
        AddBrush(resources, "SurfaceRaisedBrush", 0xFF1D1D26);
        AddBrush(resources, "BorderSubtleBrush", 0xFF1E1E28);
        AddBrush(resources, "TextPrimaryBrush", 0xFFECECF1);
        AddBrush(resources, "TextSecondaryBrush", 0xFFA7A7B3);
        AddBrush(resources, "TextTertiaryBrush", 0xFF91919A);
        AddBrush(resources, "TextDisabledBrush", 0xFF4A4A57);
        AddBrush(resources, "AccentBrush", 0xFF8B7CFF);
        AddBrush(resources, "AccentSoftBrush", 0xFF2A2550);

        // Relative points scale with the painted element's bounds, so the blend always runs from
        // its top-left to its bottom-right corner, whatever its size.
        var accentGradient = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative)
        };
        // Stops at offsets 0 and 1 cover the whole diagonal. Halfway along, the colour is the
        // linear mix of the two end colours.
        accentGradient.GradientStops.Add(new GradientStop { Color = Color.FromUInt32(0xFF8B5CF6), Offset = 0 });
        accentGradient.GradientStops.Add(new GradientStop { Color = Color.FromUInt32(0xFF22D3EE), Offset = 1 });
        // Stored directly because it is not a single colour and so cannot go through AddBrush.
        resources["AccentGradientBrush"] = accentGradient;

        AddBrush(resources, "WhiteBrush", 0xFFFFFFFF);

        // Fonts
        resources["AppFontFamily"] = new FontFamily("Helvetica Neue");
        // Both keys hold separate FontFamily instances with the same name, so either can be
        // changed without touching the other.
        resources["UiFontFamily"] = new FontFamily("Helvetica Neue");

        // Control brushes
        AddBrush(resources, "DividerBrush", 0xFF1E1E28);
        // An alpha byte of 00 makes the brush fully transparent whatever the RGB bytes say.
        // 0x00FFFFFF is invisible white, and where it is used as a background it paints nothing,
        // yet unlike a null brush it still makes the element hit-testable.
        AddBrush(resources, "ChipBackgroundBrush", 0x00FFFFFF);
        AddBrush(resources, "ChipBorderBrush", 0x00FFFFFF);
        AddBrush(resources, "WindowBackgroundBrush", 0xFF09090C);
        AddBrush(resources, "WindowBorderBrush", 0xFF1E1E28);
        AddBrush(resources, "ScrollTrackBrush", 0x00FFFFFF);
        AddBrush(resources, "ListItemBackgroundBrush", 0x00FFFFFF);
        AddBrush(resources, "ListItemForegroundBrush", 0xFFECECF1);
        AddBrush(resources, "IconForegroundBrush", 0xFFECECF1);
        AddBrush(resources, "ButtonBackgroundBrush", 0x00FFFFFF);
        AddBrush(resources, "ButtonBorderBrush", 0x00FFFFFF);
        AddBrush(resources, "TransportButtonBackgroundBrush", 0x00FFFFFF);
        AddBrush(resources, "IconMutedBrush", 0xFF7D7D8C);
        AddBrush(resources, "TransportButtonBorderBrush", 0x00FFFFFF);

        // Hover glow, faded in by the hover styles
        var hoverGlow = new DropShadowEffect
        {
            BlurRadius = 22,
            OffsetX = 0,
            OffsetY = 0,
            Color = Color.FromUInt32(0x00FFFFFF),
            Opacity = 0
        };
        // With both Opacity and colour alpha at zero, the effect adds nothing until a style raises
        // them. The zero offsets with BlurRadius 22 spread any glow evenly on every side.
        resources["HoverGlowEffect"] = hoverGlow;

        // Icons
        AddIcon(resources, "PlayIcon", "M1,0 L13,7 L1,14 Z");
        // Path strings use the SVG-style mini-language: M moves, L draws a line, H and V draw
        // horizontal and vertical lines, A draws an arc, Q and C draw curves, and Z closes the
        // figure. PauseIcon is two closed 4×14 rectangles at x 0 and x 8.
        AddIcon(resources, "PauseIcon", "M0,0 H4 V14 H0 Z M8,0 H12 V14 H8 Z");
        AddIcon(resources, "StopIcon", "M2,0 H10 A2,2 0 0 1 12,2 V10 A2,2 0 0 1 10,12 H2 A2,2 0 0 1 0,10 V2 A2,2 0 0 1 2,0 Z");
        AddIcon(resources, "PreviousIcon", "M0,0 H2 V12 H0 Z M13,0 V12 L3,6 Z");
        AddIcon(resources, "NextIcon", "M0,0 L10,6 L0,12 Z M11,0 H13 V12 H11 Z");
        // Open figures with no Z, like this plus sign, have no area and appear only when drawn
        // with a stroke, not a fill.
        AddIcon(resources, "PlusIcon", "M8,1 V15 M1,8 H15");
        AddIcon(resources, "FolderIcon", "M1,3.5 Q1,2 2.5,2 H6 L7.5,4 H13.5 Q15,4 15,5.5 V12.5 Q15,14 13.5,14 H2.5 Q1,14 1,12.5 Z");
        AddIcon(resources, "TrashIcon", "M1,4 H15 M6,4 V1.5 H10 V4 M3,4 L4,15 H12 L13,4");
        AddIcon(resources, "ArrowLeftIcon", "M15,8 H1 M6,3 L1,8 L6,13");
        AddIcon(resources, "ArrowRightIcon", "M1,8 H15 M10,3 L15,8 L10,13");
        AddIcon(resources, "RefreshIcon", "M11.6,8.5 A5.1,5.1 0 1 1 10.5,3.2 L13,5.7 M13,2.3 V5.7 H9.6");
        AddIcon(resources, "HandIcon", "M4.5,9 V4.25 A1.25,1.25 0 0 1 7,4.25 V8 M7,8 V2.75 A1.25,1.25 0 0 1 9.5,2.75 V8 M9.5,8 V3.75 A1.25,1.25 0 0 1 12,3.75 V8.5 M12,8.5 V6.25 A1.25,1.25 0 0 1 14.5,6.25 V10 Q14.5,15 9.5,15 H8.5 Q6,15 4.5,13 L2,9.75 A1.25,1.25 0 0 1 4,8.25 L4.5,9");
        AddIcon(resources, "MagnetIcon", "M3,2.5 H6 V8 A2,2 0 0 0 10,8 V2.5 H13 V8 A5,5 0 0 1 3,8 Z M3,5.5 H6 M10,5.5 H13");
        AddIcon(resources, "JumpToEndIcon", "M1.5,8 H11 M7.5,4.5 L11,8 L7.5,11.5 M14,3.5 V12.5");
        AddIcon(resources, "ChevronUpIcon", "M1,5 L5,1 L9,5");
        AddIcon(resources, "ChevronDownIcon", "M1,1 L5,5 L9,1");
        AddIcon(resources, "ChevronRightIcon", "M1,1 L5,5 L1,9");
        AddIcon(resources, "CheckIcon", "M1,5 L4.5,8.5 L11,1.5");
        AddIcon(resources, "PlaySmallIcon", "M0,0 L10,6 L0,12 Z");
        AddIcon(resources, "ReloadIcon", "M13.5,8 A5.5,5.5 0 1 1 11.89,4.11 M8.9,3.85 L11.89,4.11 L11.63,1.12");
        AddIcon(resources, "SortIcon", "M1,3 H15 M1,8 H11 M1,13 H7");
        AddIcon(resources, "CollapseIcon", "M4,1 L8,5 L12,1 M4,15 L8,11 L12,15 M1,8 H15");
        AddIcon(resources, "ExpandIcon", "M4,5 L8,1 L12,5 M4,11 L8,15 L12,11 M1,8 H15");
        // The circle is drawn as two half-circle arcs because a single arc whose end point equals
        // its start point draws nothing. GlobeIcon avoids the same case by ending its arc at 7.99
        // instead of 8.
        AddIcon(resources, "SearchIcon", "M11.5,6.5 A5,5 0 1 1 1.5,6.5 A5,5 0 1 1 11.5,6.5 Z M10.1,10.1 L14.5,14.5");
        AddIcon(resources, "SidebarLeftIcon", "M3,2 H13 Q15,2 15,4 V12 Q15,14 13,14 H3 Q1,14 1,12 V4 Q1,2 3,2 Z M6,2 V14 M2.5,5 H4.5 M2.5,8 H4.5");
        AddIcon(resources, "SidebarRightIcon", "M3,2 H13 Q15,2 15,4 V12 Q15,14 13,14 H3 Q1,14 1,12 V4 Q1,2 3,2 Z M10,2 V14 M11.5,5 H13.5 M11.5,8 H13.5");
        AddIcon(resources, "DoubleChevronLeftIcon", "M7.5,3 L2.5,8 L7.5,13 M13.5,3 L8.5,8 L13.5,13");
        AddIcon(resources, "DoubleChevronRightIcon", "M2.5,3 L7.5,8 L2.5,13 M8.5,3 L13.5,8 L8.5,13");
        // The outer polygon traces the gear teeth and the second closed figure is the centre
        // circle. Under an even-odd fill the circle becomes a hole rather than being filled over.
        AddIcon(resources, "SettingsIcon", "M13.31,6.58 L15.23,6.98 L15.23,9.02 L13.31,9.42 L12.76,10.75 L13.83,12.39 L12.39,13.83 L10.75,12.76 L9.42,13.31 L9.02,15.23 L6.98,15.23 L6.58,13.31 L5.25,12.76 L3.61,13.83 L2.17,12.39 L3.24,10.75 L2.69,9.42 L0.77,9.02 L0.77,6.98 L2.69,6.58 L3.24,5.25 L2.17,3.61 L3.61,2.17 L5.25,3.24 L6.58,2.69 L6.98,0.77 L9.02,0.77 L9.42,2.69 L10.75,3.24 L12.39,2.17 L13.83,3.61 L12.76,5.25 Z M10.4,8 A2.4,2.4 0 1 1 5.6,8 A2.4,2.4 0 1 1 10.4,8 Z");
        AddIcon(resources, "ImageIcon", "M3,1.5 H13 Q14.5,1.5 14.5,3 V13 Q14.5,14.5 13,14.5 H3 Q1.5,14.5 1.5,13 V3 Q1.5,1.5 3,1.5 Z M1.5,11.5 L5.5,7.5 L9.5,11.5 L11.5,9.5 L14.5,12.5 M9.75,5.25 A1.25,1.25 0 1 1 12.25,5.25 A1.25,1.25 0 1 1 9.75,5.25 Z");
        AddIcon(resources, "CaptionsIcon", "M3,1.5 H13 Q14.5,1.5 14.5,3 V13 Q14.5,14.5 13,14.5 H3 Q1.5,14.5 1.5,13 V3 Q1.5,1.5 3,1.5 Z M4,5 H7 M9,5 H12 M4,8 H12 M3.5,12 L5,10.5 L6.5,12.5 L8,10 L9.5,12.5 L11,10.5 L12.5,12");
        AddIcon(resources, "PinIcon", "M9.5,1.5 L14.5,6.5 M10.75,2.75 L7,6.5 L4,6.5 L9.5,12 L9.5,9 L13.25,5.25 M6.75,9.25 L1.75,14.25");
        AddIcon(resources, "LockIcon", "M3.5,7.5 H12.5 V14.5 H3.5 Z M5.5,7.5 V5 A2.5,2.5 0 0 1 10.5,5 V7.5 M8,10.25 V11.75");
        AddIcon(resources, "UnlockIcon", "M3.5,7.5 H12.5 V14.5 H3.5 Z M5.5,7.5 V4.5 A2.5,2.5 0 0 1 10.5,4.5 V5 M8,10.25 V11.75");
        AddIcon(resources, "LinkIcon", "M6.5,9.5 L9.5,6.5 M8.2,4.6 L9.6,3.2 A2.6,2.6 0 0 1 13.3,6.9 L11.9,8.3 M7.8,11.4 L6.4,12.8 A2.6,2.6 0 0 1 2.7,9.1 L4.1,7.7");
        AddIcon(resources, "FullscreenIcon", "M1,5 V1 H5 M11,1 H15 V5 M15,11 V15 H11 M5,15 H1 V11");
        AddIcon(resources, "SpeakerIcon", "M1,5 H4 L8,1 V15 L4,11 H1 Z");
        AddIcon(resources, "SpeakerWavesIcon", "M11,5 Q13,8 11,11 M13.5,2.5 Q17,8 13.5,13.5");
        // The window-chrome icons use a 0–10 coordinate box while most others use roughly 0–16.
        // Half-unit coordinates such as 0.5 put a 1-unit stroke on whole pixels at 1:1 scale.
        AddIcon(resources, "WindowMinimizeIcon", "M0,5.5 H10");
        AddIcon(resources, "WindowMaximizeIcon", "M0.5,0.5 H9.5 V9.5 H0.5 Z");
        AddIcon(resources, "WindowRestoreIcon", "M2.5,0.5 H9.5 V7.5 M0.5,2.5 H7.5 V9.5 H0.5 Z");
        AddIcon(resources, "WindowFullscreenIcon", "M0.5,3.5 V0.5 H3.5 M6.5,0.5 H9.5 V3.5 M9.5,6.5 V9.5 H6.5 M3.5,9.5 H0.5 V6.5");
        AddIcon(resources, "WindowExitFullscreenIcon", "M3.5,0.5 V3.5 H0.5 M6.5,0.5 V3.5 H9.5 M9.5,6.5 H6.5 V9.5 M3.5,9.5 V6.5 H0.5");
        AddIcon(resources, "WindowCloseIcon", "M0.5,0.5 L9.5,9.5 M9.5,0.5 L0.5,9.5");
        AddIcon(resources, "RoundedFrameIcon", "M4.75,3.75 H15.25 A3,3 0 0 1 18.25,6.75 V13.25 A3,3 0 0 1 15.25,16.25 H4.75 A3,3 0 0 1 1.75,13.25 V6.75 A3,3 0 0 1 4.75,3.75 Z");
        AddIcon(resources, "SparkleIcon", "M9.1,6.2 Q9.98,9.72 13.5,10.6 Q9.98,11.48 9.1,15 Q8.22,11.48 4.7,10.6 Q8.22,9.72 9.1,6.2 Z M14.4,5.1 Q14.86,6.54 16.3,7 Q14.86,7.46 14.4,8.9 Q13.94,7.46 12.5,7 Q13.94,6.54 14.4,5.1 Z");
        AddIcon(resources, "HeartIcon", "M8,14 C8,14 1.2,9.6 1.2,5.4 A3.3,3.3 0 0 1 8,4.2 A3.3,3.3 0 0 1 14.8,5.4 C14.8,9.6 8,14 8,14 Z");
        AddIcon(resources, "StarIcon", "M8,1 L10.1,5.6 L15,6.1 L11.3,9.4 L12.4,14.3 L8,11.8 L3.6,14.3 L4.7,9.4 L1,6.1 L5.9,5.6 Z");
        AddIcon(resources, "GlobeIcon", "M8,1 A7,7 0 1 1 7.99,1 Z M1,8 H15 M8,1 C4.8,4 4.8,12 8,15 M8,1 C11.2,4 11.2,12 8,15");
        AddIcon(resources, "VideoIcon", "M1.5,4.5 H10 V11.5 H1.5 Z M10,7 L14.5,4.5 V11.5 L10,9");
        AddIcon(resources, "AddToQueueIcon", "M1,3 H11 M1,8 H11 M1,13 H8 M13,10 V16 M10,13 H16");
        AddIcon(resources, "EjectIcon", "M7,0 L14,8 H0 Z M0,10 H14 V12.5 H0 Z");
        AddIcon(resources, "PlusSmallIcon", "M6,1 V11 M1,6 H11");
        AddIcon(resources, "ShuffleIcon", "M1,4 H3.5 Q6.5,4 8,8 Q9.5,12 12.5,12 H15 M1,12 H3.5 Q6.5,12 8,8 Q9.5,4 12.5,4 H15 M13,2 L15,4 L13,6 M13,10 L15,12 L13,14");
        AddIcon(resources, "RepeatIcon", "M2,8.5 V6.5 Q2,4 4.5,4 H13.5 M11.5,2 L13.5,4 L11.5,6 M14,7.5 V9.5 Q14,12 11.5,12 H2.5 M4.5,10 L2.5,12 L4.5,14");
        AddIcon(resources, "ThumbsUpIcon", "M2,7 H4.5 V14 H2 Z M4.5,7.5 L7.5,2 Q9,2 9,3.5 V6 H13 Q14.5,6 14.2,7.5 L13.2,12.8 Q13,14 11.8,14 H4.5");
    }

    /// <summary>
    /// Creates a new brush on each call, so two keys given the same colour never share an instance.
    /// For example 0xFF8B7CFF gives an opaque colour with red 0x8B, green 0x7C and blue 0xFF.
    /// </summary>
    private static void AddBrush(IResourceDictionary resources, string key, uint argb)
    {
        resources[key] = new SolidColorBrush { Color = Color.FromUInt32(argb) };
    }

    /// <summary>
    /// A malformed path string makes Parse throw. Because every call happens inside Initialize,
    /// such an error surfaces at startup rather than when the icon is first drawn.
    /// </summary>
    private static void AddIcon(IResourceDictionary resources, string key, string pathData)
    {
        resources[key] = StreamGeometry.Parse(pathData);
    }
}
