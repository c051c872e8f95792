using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Lucent.Mac.Themes;

namespace Lucent.Mac;

/// <summary>
/// The entries of the app's resource dictionary that no other piece builds: the palette, the skin's
/// brushes and the icons, each in its first look (the Midnight palette and the Lucent skin, which the
/// settings may swap later), and the control themes built elsewhere under other names.
/// </summary>
public sealed partial class App
{
    /// <summary>The glyph button's template: face, chrome and the two bevel edges around its content.</summary>
    private static IControlTemplate CreateGlyphButtonTemplate() =>
        new FuncControlTemplate<Button>((_, scope) => ResourceBuilders.BuildGlyphButtonTemplate(scope));

    /// <summary>The thin slider's track, knob and edges.</summary>
    private static Control BuildSliderTemplate(Slider slider, INameScope scope) =>
        ThemeBuilders.BuildThinSliderTrack(slider, scope);

    private partial class ResourceBuilders
    {
        /// <summary>
        /// Throws if no application is current or if it isn't this App. The builders that go
        /// through Self work only once the app is running.
        /// </summary>
        private static App Self => (App)Application.Current!;

        /// <summary>
        /// Read on every access rather than held, so each brush uses whatever theme sits first at
        /// the moment it is built.
        /// </summary>
        private static Theme Palette => ThemeManager.Themes[0];

        /// <summary>
        /// Filled on the first skin lookup and then kept, built against the palette as it was at
        /// that time. Later palette changes don't reach it here, and an unknown key throws
        /// KeyNotFoundException.
        /// </summary>
        private static Dictionary<string, object>? s_skin;

        /// <summary>The skin's own entries for the first look.</summary>
        private static object Skin(string key) =>
            (s_skin ??= SkinManager.Build(SkinManager.Skins[0], Palette))[key];

        /// <summary>
        /// Parsed anew on each call, so no two resources share one geometry. Malformed path data
        /// throws at the call.
        /// </summary>
        private static Geometry Icon(string path) => StreamGeometry.Parse(path);

        /// <summary>
        /// The provider is unused and may be null. Each call makes a new solid brush from the
        /// palette's current color, so building an entry again after a palette swap picks up the
        /// new color.
        /// </summary>
        public static object BuildBackgroundBrush(IServiceProvider? _) => ThemeManager.Solid(Palette.Background);
        public static object BuildSurfaceBrush(IServiceProvider? _) => ThemeManager.Solid(Palette.Surface);
        public static object BuildSurfaceRaisedBrush(IServiceProvider? _) => ThemeManager.Solid(Palette.SurfaceRaised);
        public static object BuildHoverBrush(IServiceProvider? _) => ThemeManager.Solid(Palette.Hover);
        public static object BuildHairlineBrush(IServiceProvider? _) => ThemeManager.Solid(Palette.Hairline);
        public static object BuildTextBrush(IServiceProvider? _) => ThemeManager.Solid(Palette.Text);
        public static object BuildMutedTextBrush(IServiceProvider? _) => ThemeManager.Solid(Palette.MutedText);
        public static object BuildFaintTextBrush(IServiceProvider? _) => ThemeManager.Solid(Palette.FaintText);
        public static object BuildFaintLineBrush(IServiceProvider? _) => ThemeManager.Solid(Palette.FaintLine);
        public static object BuildAccentBrush(IServiceProvider? _) => ThemeManager.Solid(Palette.Accent);
        public static object BuildAccentSoftBrush(IServiceProvider? _) => ThemeManager.Solid(Palette.AccentSoft);
        /// <summary>
        /// The only palette entry made from the whole palette rather than from one of its colors.
        /// </summary>
        public static object BuildAccentGradientBrush(IServiceProvider? _) => ThemeManager.Gradient(Palette);
        public static object BuildAccentForegroundBrush(IServiceProvider? _) => ThemeManager.Solid(Palette.AccentForeground);
        /// <summary>
        /// These return the cached skin's objects as stored, so every build of the same key hands
        /// back the same instance.
        /// </summary>
        public static object BuildUiFont(IServiceProvider? _) => Skin("UiFont");
        public static object BuildDisplayFont(IServiceProvider? _) => Skin("DisplayFont");
        public static object BuildWindowFrameBrush(IServiceProvider? _) => Skin("WindowFrameBrush");
        public static object BuildPanelSheenBrush(IServiceProvider? _) => Skin("PanelSheenBrush");
        public static object BuildTitleBarBrush(IServiceProvider? _) => Skin("TitleBarBrush");
        public static object BuildDisplayBrush(IServiceProvider? _) => Skin("DisplayBrush");
        public static object BuildDisplayEdgeBrush(IServiceProvider? _) => Skin("DisplayEdgeBrush");
        public static object BuildDisplayInsetBrush(IServiceProvider? _) => Skin("DisplayInsetBrush");
        public static object BuildDisplayLinesBrush(IServiceProvider? _) => Skin("DisplayLinesBrush");
        public static object BuildDisplayTimeBrush(IServiceProvider? _) => Skin("DisplayTimeBrush");
        public static object BuildDisplayTitleBrush(IServiceProvider? _) => Skin("DisplayTitleBrush");
        public static object BuildButtonFaceBrush(IServiceProvider? _) => Skin("ButtonFaceBrush");
        public static object BuildButtonLightEdgeBrush(IServiceProvider? _) => Skin("ButtonLightEdgeBrush");
        public static object BuildButtonDarkEdgeBrush(IServiceProvider? _) => Skin("ButtonDarkEdgeBrush");
        public static object BuildButtonGlyphBrush(IServiceProvider? _) => Skin("ButtonGlyphBrush");
        public static object BuildPlayGlossBrush(IServiceProvider? _) => Skin("PlayGlossBrush");
        public static object BuildDisplayGlowEffect(IServiceProvider? _) => Skin("DisplayGlowEffect");

        /// <summary>
        /// Icons are drawn in a 16-unit box unless noted. Closed subpaths (ending in Z) have an
        /// area to fill; open ones show only when stroked.
        /// </summary>
        public static object BuildPlayIcon(IServiceProvider? _) => Icon("M1,0 L13,7 L1,14 Z");
        public static object BuildPauseIcon(IServiceProvider? _) => Icon("M0,0 H4 V14 H0 Z M8,0 H12 V14 H8 Z");
        /// <summary>
        /// A rounded square, 12 units on a side, with corners of radius 2.
        /// </summary>
        public static object BuildStopIcon(IServiceProvider? _) => Icon("M2,0 H10 A2,2 0 0 1 12,2 V10 A2,2 0 0 1 10,12 H2 A2,2 0 0 1 0,10 V2 A2,2 0 0 1 2,0 Z");
        public static object BuildPreviousTrackIcon(IServiceProvider? _) => Icon("M0,0 H2 V12 H0 Z M13,0 V12 L3,6 Z");
        public static object BuildNextTrackIcon(IServiceProvider? _) => Icon("M0,0 L10,6 L0,12 Z M11,0 H13 V12 H11 Z");
        /// <summary>
        /// Two open lines with no area: a fill draws nothing, only a stroke shows them.
        /// </summary>
        public static object BuildAddIcon(IServiceProvider? _) => Icon("M8,1 V15 M1,8 H15");
        public static object BuildFolderIcon(IServiceProvider? _) => Icon("M1,3.5 Q1,2 2.5,2 H6 L7.5,4 H13.5 Q15,4 15,5.5 V12.5 Q15,14 13.5,14 H2.5 Q1,14 1,12.5 Z");
        public static object BuildClearIcon(IServiceProvider? _) => Icon("M1,4 H15 M6,4 V1.5 H10 V4 M3,4 L4,15 H12 L13,4");
        public static object BuildArrowLeftIcon(IServiceProvider? _) => Icon("M15,8 H1 M6,3 L1,8 L6,13");
        public static object BuildArrowRightIcon(IServiceProvider? _) => Icon("M1,8 H15 M10,3 L15,8 L10,13");
        public static object BuildAutoChangeIcon(IServiceProvider? _) => Icon("M13.5,8 A5.5,5.5 0 1 1 11.89,4.11 M8.9,3.85 L11.89,4.11 L11.63,1.12");
        public static object BuildHandIcon(IServiceProvider? _) => Icon("M4.5,9 V4.25 A1.25,1.25 0 0 1 7,4.25 V8 M7,8 V2.75 A1.25,1.25 0 0 1 9.5,2.75 V8 M9.5,8 V3.75 A1.25,1.25 0 0 1 12,3.75 V8.5 M12,8.5 V6.25 A1.25,1.25 0 0 1 14.5,6.25 V10 Q14.5,15 9.5,15 H8.5 Q6,15 4.5,13 L2,9.75 A1.25,1.25 0 0 1 4,8.25 L4.5,9");
        public static object BuildMagnetIcon(IServiceProvider? _) => Icon("M3,2.5 H6 V8 A2,2 0 0 0 10,8 V2.5 H13 V8 A5,5 0 0 1 3,8 Z M3,5.5 H6 M10,5.5 H13");
        public static object BuildTabIcon(IServiceProvider? _) => Icon("M1.5,8 H11 M7.5,4.5 L11,8 L7.5,11.5 M14,3.5 V12.5");
        public static object BuildChevronUpIcon(IServiceProvider? _) => Icon("M1,5 L5,1 L9,5");
        public static object BuildChevronDownIcon(IServiceProvider? _) => Icon("M1,1 L5,5 L9,1");
        public static object BuildChevronRightIcon(IServiceProvider? _) => Icon("M1,1 L5,5 L1,9");
        public static object BuildCheckIcon(IServiceProvider? _) => Icon("M1,5 L4.5,8.5 L11,1.5");
        public static object BuildPlaySmallIcon(IServiceProvider? _) => Icon("M0,0 L10,6 L0,12 Z");
        public static object BuildRefreshIcon(IServiceProvider? _) => Icon("M11.6,8.5 A5.1,5.1 0 1 1 10.5,3.2 L13,5.7 M13,2.3 V5.7 H9.6");
        public static object BuildSortIcon(IServiceProvider? _) => Icon("M1,3 H15 M1,8 H11 M1,13 H7");
        public static object BuildCollapseAllIcon(IServiceProvider? _) => Icon("M4,1 L8,5 L12,1 M4,15 L8,11 L12,15 M1,8 H15");
        public static object BuildExpandAllIcon(IServiceProvider? _) => Icon("M4,5 L8,1 L12,5 M4,11 L8,15 L12,11 M1,8 H15");
        /// <summary>
        /// A full circle takes two half arcs, because an arc that ends at its own start point draws
        /// nothing.
        /// </summary>
        public static object BuildSearchIcon(IServiceProvider? _) => Icon("M11.5,6.5 A5,5 0 1 1 1.5,6.5 A5,5 0 1 1 11.5,6.5 Z M10.1,10.1 L14.5,14.5");
        public static object BuildPanelLeftIcon(IServiceProvider? _) => Icon("M3,2 H13 Q15,2 15,4 V12 Q15,14 13,14 H3 Q1,14 1,12 V4 Q1,2 3,2 Z M6,2 V14 M2.5,5 H4.5 M2.5,8 H4.5");
        public static object BuildPanelRightIcon(IServiceProvider? _) => Icon("M3,2 H13 Q15,2 15,4 V12 Q15,14 13,14 H3 Q1,14 1,12 V4 Q1,2 3,2 Z M10,2 V14 M11.5,5 H13.5 M11.5,8 H13.5");
        public static object BuildCollapseLeftIcon(IServiceProvider? _) => Icon("M7.5,3 L2.5,8 L7.5,13 M13.5,3 L8.5,8 L13.5,13");
        public static object BuildCollapseRightIcon(IServiceProvider? _) => Icon("M2.5,3 L7.5,8 L2.5,13 M8.5,3 L13.5,8 L8.5,13");
        /// <summary>
        /// The inner circle is a second closed subpath; under an even-odd fill it becomes the hole
        /// in the gear.
        /// </summary>
        public static object BuildOptionsIcon(IServiceProvider? _) => Icon("M13.31,6.58 L15.23,6.98 L15.23,9.02 L13.31,9.42 L12.76,10.75 L13.83,12.39 L12.39,13.83 L10.75,12.76 L9.42,13.31 L9.02,15.23 L6.98,15.23 L6.58,13.31 L5.25,12.76 L3.61,13.83 L2.17,12.39 L3.24,10.75 L2.69,9.42 L0.77,9.02 L0.77,6.98 L2.69,6.58 L3.24,5.25 L2.17,3.61 L3.61,2.17 L5.25,3.24 L6.58,2.69 L6.98,0.77 L9.02,0.77 L9.42,2.69 L10.75,3.24 L12.39,2.17 L13.83,3.61 L12.76,5.25 Z M10.4,8 A2.4,2.4 0 1 1 5.6,8 A2.4,2.4 0 1 1 10.4,8 Z");
        public static object BuildArtworkIcon(IServiceProvider? _) => Icon("M3,1.5 H13 Q14.5,1.5 14.5,3 V13 Q14.5,14.5 13,14.5 H3 Q1.5,14.5 1.5,13 V3 Q1.5,1.5 3,1.5 Z M1.5,11.5 L5.5,7.5 L9.5,11.5 L11.5,9.5 L14.5,12.5 M9.75,5.25 A1.25,1.25 0 1 1 12.25,5.25 A1.25,1.25 0 1 1 9.75,5.25 Z");
        public static object BuildAnalyzerIcon(IServiceProvider? _) => Icon("M2,14 V9 M5.5,14 V4 M9,14 V7 M12.5,14 V2");
        public static object BuildPinIcon(IServiceProvider? _) => Icon("M9.5,1.5 L14.5,6.5 M10.75,2.75 L7,6.5 L4,6.5 L9.5,12 L9.5,9 L13.25,5.25 M6.75,9.25 L1.75,14.25");
        public static object BuildLockIcon(IServiceProvider? _) => Icon("M3.5,7.5 H12.5 V14.5 H3.5 Z M5.5,7.5 V5 A2.5,2.5 0 0 1 10.5,5 V7.5 M8,10.25 V11.75");
        public static object BuildUnlockIcon(IServiceProvider? _) => Icon("M3.5,7.5 H12.5 V14.5 H3.5 Z M5.5,7.5 V4.5 A2.5,2.5 0 0 1 10.5,4.5 V5 M8,10.25 V11.75");
        public static object BuildLinkIcon(IServiceProvider? _) => Icon("M6.5,9.5 L9.5,6.5 M8.2,4.6 L9.6,3.2 A2.6,2.6 0 0 1 13.3,6.9 L11.9,8.3 M7.8,11.4 L6.4,12.8 A2.6,2.6 0 0 1 2.7,9.1 L4.1,7.7");
        public static object BuildFullscreenIcon(IServiceProvider? _) => Icon("M1,5 V1 H5 M11,1 H15 V5 M15,11 V15 H11 M5,15 H1 V11");
        public static object BuildSpeakerIcon(IServiceProvider? _) => Icon("M1,5 H4 L8,1 V15 L4,11 H1 Z");
        /// <summary>
        /// Reaches x = 17, one unit past the usual 16-unit box.
        /// </summary>
        public static object BuildSpeakerWavesIcon(IServiceProvider? _) => Icon("M11,5 Q13,8 11,11 M13.5,2.5 Q17,8 13.5,13.5");
        /// <summary>
        /// Caption icons sit in a 10-unit box. The half-unit coordinates keep a one-unit stroke on
        /// whole pixels at 1:1 scale.
        /// </summary>
        public static object BuildMinimizeIcon(IServiceProvider? _) => Icon("M0,5.5 H10");
        public static object BuildMaximizeIcon(IServiceProvider? _) => Icon("M0.5,0.5 H9.5 V9.5 H0.5 Z");
        public static object BuildRestoreIcon(IServiceProvider? _) => Icon("M2.5,0.5 H9.5 V7.5 M0.5,2.5 H7.5 V9.5 H0.5 Z");
        public static object BuildFullScreenCaptionIcon(IServiceProvider? _) => Icon("M0.5,3.5 V0.5 H3.5 M6.5,0.5 H9.5 V3.5 M9.5,6.5 V9.5 H6.5 M3.5,9.5 H0.5 V6.5");
        public static object BuildExitFullScreenCaptionIcon(IServiceProvider? _) => Icon("M3.5,0.5 V3.5 H0.5 M6.5,0.5 V3.5 H9.5 M9.5,6.5 H6.5 V9.5 M3.5,9.5 V6.5 H0.5");
        public static object BuildCloseIcon(IServiceProvider? _) => Icon("M0.5,0.5 L9.5,9.5 M9.5,0.5 L0.5,9.5");
        /// <summary>
        /// The two visuals icons use a 20-unit box, not 16.
        /// </summary>
        public static object BuildVisualsScreenIcon(IServiceProvider? _) => Icon("M4.75,3.75 H15.25 A3,3 0 0 1 18.25,6.75 V13.25 A3,3 0 0 1 15.25,16.25 H4.75 A3,3 0 0 1 1.75,13.25 V6.75 A3,3 0 0 1 4.75,3.75 Z");
        public static object BuildVisualsSparkIcon(IServiceProvider? _) => Icon("M9.1,6.2 Q9.98,9.72 13.5,10.6 Q9.98,11.48 9.1,15 Q8.22,11.48 4.7,10.6 Q8.22,9.72 9.1,6.2 Z M14.4,5.1 Q14.86,6.54 16.3,7 Q14.86,7.46 14.4,8.9 Q13.94,7.46 12.5,7 Q13.94,6.54 14.4,5.1 Z");
        public static object BuildHeartIcon(IServiceProvider? _) => Icon("M8,14 C8,14 1.2,9.6 1.2,5.4 A3.3,3.3 0 0 1 8,4.2 A3.3,3.3 0 0 1 14.8,5.4 C14.8,9.6 8,14 8,14 Z");
        public static object BuildStarIcon(IServiceProvider? _) => Icon("M8,1 L10.1,5.6 L15,6.1 L11.3,9.4 L12.4,14.3 L8,11.8 L3.6,14.3 L4.7,9.4 L1,6.1 L5.9,5.6 Z");
        /// <summary>
        /// The outer circle is one arc that stops 0.01 short of its start (8,1 to 7.99,1). An arc
        /// back to its own start point would draw nothing.
        /// </summary>
        public static object BuildWebsiteIcon(IServiceProvider? _) => Icon("M8,1 A7,7 0 1 1 7.99,1 Z M1,8 H15 M8,1 C4.8,4 4.8,12 8,15 M8,1 C11.2,4 11.2,12 8,15");
        public static object BuildVideoIcon(IServiceProvider? _) => Icon("M1.5,4.5 H10 V11.5 H1.5 Z M10,7 L14.5,4.5 V11.5 L10,9");
        public static object BuildListIcon(IServiceProvider? _) => Icon("M1,3 H15 M1,8 H15 M1,13 H15");
        public static object BuildEjectIcon(IServiceProvider? _) => Icon("M7,0 L14,8 H0 Z M0,10 H14 V12.5 H0 Z");
        public static object BuildSourcesIcon(IServiceProvider? _) => Icon("M1,3 H11 M1,8 H11 M1,13 H8 M13,10 V16 M10,13 H16");
        public static object BuildShuffleIcon(IServiceProvider? _) => Icon("M1,4 H3.5 Q6.5,4 8,8 Q9.5,12 12.5,12 H15 M1,12 H3.5 Q6.5,12 8,8 Q9.5,4 12.5,4 H15 M13,2 L15,4 L13,6 M13,10 L15,12 L13,14");
        public static object BuildRepeatIcon(IServiceProvider? _) => Icon("M2,8.5 V6.5 Q2,4 4.5,4 H13.5 M11.5,2 L13.5,4 L11.5,6 M14,7.5 V9.5 Q14,12 11.5,12 H2.5 M4.5,10 L2.5,12 L4.5,14");
        public static object BuildThumbUpIcon(IServiceProvider? _) => Icon("M2,7 H4.5 V14 H2 Z M4.5,7.5 L7.5,2 Q9,2 9,3.5 V6 H13 Q14.5,6 14.2,7.5 L13.2,12.8 Q13,14 11.8,14 H4.5");
        public static object BuildThumbDownIcon(IServiceProvider? _) => CreateThumbsDownGeometry();
        public static object BuildMusicIcon(IServiceProvider? _) => CreateMusicNotesGeometry();
        public static object BuildSolidIcon(IServiceProvider? _) => CreateFilledIconTheme();
        public static object BuildLineIcon(IServiceProvider? _) => CreateLineIconTheme();
        /// <summary>
        /// Entries reached through Self call instance builders and need the running App.
        /// </summary>
        public static object BuildCaptionIcon(IServiceProvider? _) => Self.CreateThinLineIconTheme();
        public static object BuildIconButton(IServiceProvider? _) => CreateIconButtonTheme();
        public static object BuildTransportButton(IServiceProvider? _) => Self.CreateGlyphButtonTheme();
        public static object BuildPlayButton(IServiceProvider? _) => BuildPlayButton();
        /// <summary>
        /// The chrome is built with no button, only the name scope. The null! passes null in spite
        /// of the parameter's non-nullable type.
        /// </summary>
        public static Control BuildPlayButtonTemplate(INameScope scope) => BuildPlayButtonChrome(null!, scope);
        public static object BuildPillButton(IServiceProvider? _) => Self.BuildTextButtonTheme();
        /// <summary>
        /// An alias for the entry stored under LucentSegmentButton, so that key has to resolve by
        /// the time this runs. If it doesn't, null comes back despite the !.
        /// </summary>
        public static object BuildSegmentButton(IServiceProvider? _) => Self.FindResource("LucentSegmentButton")!;
        public static object BuildTextInput(IServiceProvider? _) => Self.BuildTextInputTheme();
        public static object BuildSearchInput(IServiceProvider? _) => Self.BuildSearchInputTheme();

        /// <summary>The drop-down pickers: a pill button with its text to the left.</summary>
        public static object BuildPickerButton(IServiceProvider? _) => new ControlTheme(typeof(Button))
        {
            BasedOn = Self.FindResource("PillButton") as ControlTheme,
            Setters =
            {
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Normal),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(Layoutable.HeightProperty, 28d),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
            },
        };

        public static object BuildCaptionButton(IServiceProvider? _) => Self.BuildCaptionButtonTheme();
        public static object BuildCloseCaptionButton(IServiceProvider? _) => Self.BuildCloseCaptionButtonTheme();
        public static object BuildSliderEdgeButton(IServiceProvider? _) => BuildThinTrackButtonTheme();
        public static object BuildSeekEdgeButton(IServiceProvider? _) => BuildThickTrackButtonTheme();
        public static object BuildThinSlider(IServiceProvider? _) => BuildSliderTheme();
        /// <summary>
        /// DefaultSlider is ThinSlider with nothing of its own. SeekSlider also starts from
        /// ThinSlider, so ThinSlider must resolve first; otherwise both stand alone with no base.
        /// </summary>
        public static object BuildDefaultSlider(IServiceProvider? _) => ThemeBuilders.BuildSliderTheme();
        public static object BuildSeekSlider(IServiceProvider? _) => ThemeBuilders.BuildSeekSliderTheme();
    }
}
