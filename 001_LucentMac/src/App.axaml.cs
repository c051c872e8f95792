/*
 * Sets up the Avalonia application's look: it names the app, forces the dark theme variant, adds
 * the Fluent theme, and then layers on styles for menus, tooltips, scroll bars and list boxes.
 * Most style setters look up their values by resource key at runtime rather than holding a value.
 * Those keys are filled by the resource dictionary built at the end and assigned to the
 * application. Most entries are registered deferred, so each value is built by its
 * ResourceBuilders method only when first requested. Fixed values such as corner radii and a font
 * weight are stored directly.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace Lucent.Mac;

public sealed partial class App : Application
{
    /// <summary>
    /// Builds a setter whose value is a dynamic resource lookup rather than a fixed value, so the
    /// property follows whatever the key resolves to in the resources reachable from the styled
    /// element, including changes made later. The key is a plain string, so a misspelling is not
    /// caught at compile time. It must match a key added further down, such as "UiFont" or
    /// "HairlineBrush".
    /// </summary>
    private static Setter ResourceSetter(AvaloniaProperty property, string key) =>
        new Setter(property, new DynamicResourceExtension(key));

    /// <summary>
    /// Works entirely by mutating the given App. The service provider is passed only to the
    /// FluentTheme constructor.
    /// </summary>
    private static void Populate(IServiceProvider serviceProvider, App app)
    {
        app.Name = "Lucent";
        // The resource dictionary below is a plain dictionary with no per-variant theme
        // dictionaries, so these custom brushes resolve the same whatever variant is active. Only
        // the Fluent theme's own resources react to this Dark setting.
        app.RequestedThemeVariant = ThemeVariant.Dark;
        // The Fluent theme is added before every custom style. Later styles in the collection take
        // precedence over earlier ones, so the setters below override Fluent's values wherever
        // both target the same property.
        app.Styles.Add(new FluentTheme(serviceProvider));

        // Text blocks get UiFont directly on each element, whatever their ancestors set. The
        // Window rule below covers other descendants through the inherited FontFamily property.
        app.Styles.Add(new Style(x => x.OfType<TextBlock>())
        {
            Setters =
            {
                ResourceSetter(TextBlock.FontFamilyProperty, "UiFont"),
            }
        });

        app.Styles.Add(new Style(x => x.OfType<Window>())
        {
            Setters =
            {
                ResourceSetter(TemplatedControl.FontFamilyProperty, "UiFont"),
            }
        });

        // One style covers both context menus and menu flyouts through an Or selector, so the two
        // kinds of popup menu share background, hairline border, corner radius, padding and
        // minimum width.
        app.Styles.Add(new Style(x => Selectors.Or(x.OfType<ContextMenu>(), x.OfType<MenuFlyoutPresenter>()))
        {
            // Numeric literals carry the d suffix so the boxed setter value is a double, the type
            // of MinWidth and FontSize.
            Setters =
            {
                ResourceSetter(TemplatedControl.BackgroundProperty, "SurfaceRaisedBrush"),
                ResourceSetter(TemplatedControl.BorderBrushProperty, "HairlineBrush"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 1, 1, 1)),
                ResourceSetter(TemplatedControl.CornerRadiusProperty, "PanelCorner"),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 4, 4, 4)),
                new Setter(Layoutable.MinWidthProperty, 190d),
            }
        });

        // Sets how every menu item looks at rest. The hover highlight is set by the next style on
        // a part inside the template, not here.
        app.Styles.Add(new Style(x => x.OfType<MenuItem>())
        {
            Setters =
            {
                ResourceSetter(TemplatedControl.ForegroundProperty, "TextBrush"),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                ResourceSetter(TemplatedControl.CornerRadiusProperty, "TinyCorner"),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 6, 10, 6)),
            }
        });

        // The hover background goes on the Border named PART_LayoutRoot inside the menu item's
        // template rather than on the MenuItem's own Background. The selector only matches if the
        // active template contains a Border with that name.
        app.Styles.Add(new Style(x => x.OfType<MenuItem>().Class(":pointerover").Template().OfType<Border>().Name("PART_LayoutRoot"))
        {
            Setters =
            {
                ResourceSetter(Border.BackgroundProperty, "HoverBrush"),
            }
        });

        // Targets the Border that is the direct child of a menu item's template Popup, which is
        // the submenu container. This gives submenus the same surface, border and corner radius as
        // the top-level menu style above.
        app.Styles.Add(new Style(x => x.OfType<MenuItem>().Template().OfType<Popup>().Child().OfType<Border>())
        {
            Setters =
            {
                ResourceSetter(Border.BackgroundProperty, "SurfaceRaisedBrush"),
                ResourceSetter(Border.BorderBrushProperty, "HairlineBrush"),
                ResourceSetter(Border.CornerRadiusProperty, "PanelCorner"),
            }
        });

        // Menu separators are drawn with the hairline brush as their background. The 8-unit
        // horizontal margin keeps them short of the menu edges.
        app.Styles.Add(new Style(x => x.OfType<Separator>())
        {
            Setters =
            {
                ResourceSetter(TemplatedControl.BackgroundProperty, "HairlineBrush"),
                new Setter(Layoutable.MarginProperty, new Thickness(8, 4, 8, 4)),
            }
        });

        // Tooltips get the raised-surface look and their own UiFont setter, along with padding of
        // 8 horizontal and 4 vertical.
        app.Styles.Add(new Style(x => x.OfType<ToolTip>())
        {
            Setters =
            {
                ResourceSetter(TemplatedControl.ForegroundProperty, "TextBrush"),
                ResourceSetter(TemplatedControl.BackgroundProperty, "SurfaceRaisedBrush"),
                ResourceSetter(TemplatedControl.BorderBrushProperty, "HairlineBrush"),
                ResourceSetter(TemplatedControl.FontFamilyProperty, "UiFont"),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 4, 8, 4)),
            }
        });

        // Lets scroll bars use auto-hide behaviour; the thumb brushes set below apply whichever
        // state it is in.
        app.Styles.Add(new Style(x => x.OfType<ScrollBar>())
        {
            Setters =
            {
                new Setter(ScrollBar.AllowAutoHideProperty, true),
            }
        });

        // The thumb's resting brush is FaintLineBrush. The next two styles switch it to
        // MutedTextBrush on hover and while pressed, so both interaction states look the same.
        app.Styles.Add(new Style(x => x.OfType<ScrollBar>().Template().OfType<Thumb>())
        {
            Setters =
            {
                ResourceSetter(TemplatedControl.BackgroundProperty, "FaintLineBrush"),
            }
        });

        app.Styles.Add(new Style(x => x.OfType<ScrollBar>().Template().OfType<Thumb>().Class(":pointerover"))
        {
            Setters =
            {
                ResourceSetter(TemplatedControl.BackgroundProperty, "MutedTextBrush"),
            }
        });

        app.Styles.Add(new Style(x => x.OfType<ScrollBar>().Template().OfType<Thumb>().Class(":pressed"))
        {
            Setters =
            {
                ResourceSetter(TemplatedControl.BackgroundProperty, "MutedTextBrush"),
            }
        });

        // Sets a minimum thumb length of 36 along the scroll axis: height for vertical bars here,
        // width for horizontal bars next. This keeps the thumb large enough to grab even when the
        // content is much longer than the viewport.
        app.Styles.Add(new Style(x => x.OfType<ScrollBar>().Class(":vertical").Template().OfType<Thumb>())
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 36d),
            }
        });

        app.Styles.Add(new Style(x => x.OfType<ScrollBar>().Class(":horizontal").Template().OfType<Thumb>())
        {
            Setters =
            {
                new Setter(Layoutable.MinWidthProperty, 36d),
            }
        });

        // The brush's colour is an ARGB value whose alpha byte is zero, so the list box paints a
        // transparent background and whatever surface lies behind it shows through.
        app.Styles.Add(new Style(x => x.OfType<ListBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
            }
        });

        // The 1-unit top and bottom margins add up between neighbouring items, so two adjacent
        // items sit 2 units apart (1 below the first plus 1 above the second).
        app.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                ResourceSetter(TemplatedControl.ForegroundProperty, "TextBrush"),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 8, 12, 8)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 1, 0, 1)),
                ResourceSetter(TemplatedControl.CornerRadiusProperty, "ControlCorner"),
            }
        });

        // Hover and selection backgrounds are set on the template's ContentPresenter named
        // PART_ContentPresenter, which paints the item background in this template, rather than on
        // the ListBoxItem itself.
        app.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                ResourceSetter(ContentPresenter.BackgroundProperty, "SurfaceRaisedBrush"),
            }
        });

        app.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                ResourceSetter(ContentPresenter.BackgroundProperty, "HoverBrush"),
            }
        });

        // Repeats HoverBrush for an item that is both selected and under the pointer, so that
        // combination keeps the selected colour instead of the hover brush from the
        // pointerover-only rule.
        app.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                ResourceSetter(ContentPresenter.BackgroundProperty, "HoverBrush"),
            }
        });

        // AddDeferred stores a factory instead of a value, and the dictionary calls it the first
        // time the key is looked up. Nothing here builds the brushes, fonts or icons until
        // something asks for them.
        var resources = new ResourceDictionary();
        resources.AddDeferred("BackgroundBrush", ResourceBuilders.BuildBackgroundBrush);
        resources.AddDeferred("SurfaceBrush", ResourceBuilders.BuildSurfaceBrush);
        resources.AddDeferred("SurfaceRaisedBrush", ResourceBuilders.BuildSurfaceRaisedBrush);
        resources.AddDeferred("HoverBrush", ResourceBuilders.BuildHoverBrush);
        resources.AddDeferred("HairlineBrush", ResourceBuilders.BuildHairlineBrush);
        resources.AddDeferred("TextBrush", ResourceBuilders.BuildTextBrush);
        resources.AddDeferred("MutedTextBrush", ResourceBuilders.BuildMutedTextBrush);
        resources.AddDeferred("FaintTextBrush", ResourceBuilders.BuildFaintTextBrush);
        resources.AddDeferred("FaintLineBrush", ResourceBuilders.BuildFaintLineBrush);
        resources.AddDeferred("AccentBrush", ResourceBuilders.BuildAccentBrush);
        resources.AddDeferred("AccentSoftBrush", ResourceBuilders.BuildAccentSoftBrush);
        resources.AddDeferred("AccentGradientBrush", ResourceBuilders.BuildAccentGradientBrush);
        resources.AddDeferred("AccentForegroundBrush", ResourceBuilders.BuildAccentForegroundBrush);
        resources.AddDeferred("UiFont", ResourceBuilders.BuildUiFont);
        resources.AddDeferred("DisplayFont", ResourceBuilders.BuildDisplayFont);
        // Cast from the integer 600, which is the semi-bold weight in the FontWeight scale.
        resources.Add("DisplayWeight", (FontWeight)600);
        // The corner radii grow from TinyCorner at 6 through 7, 8, 9 and 10 up to CardCorner at
        // 12. TrackCorner at 3 is the smallest.
        resources.Add("TinyCorner", new CornerRadius(6, 6, 6, 6));
        resources.Add("SegmentCorner", new CornerRadius(7, 7, 7, 7));
        resources.Add("ControlCorner", new CornerRadius(8, 8, 8, 8));
        resources.Add("BarCorner", new CornerRadius(9, 9, 9, 9));
        resources.Add("PanelCorner", new CornerRadius(10, 10, 10, 10));
        resources.Add("CardCorner", new CornerRadius(12, 12, 12, 12));
        resources.Add("TrackCorner", new CornerRadius(3, 3, 3, 3));
        // A radius of 999 is far larger than half the height of ordinary controls, so corners
        // using it come out as full semicircles.
        resources.Add("RoundCorner", new CornerRadius(999, 999, 999, 999));
        resources.AddDeferred("WindowFrameBrush", ResourceBuilders.BuildWindowFrameBrush);
        resources.AddDeferred("PanelSheenBrush", ResourceBuilders.BuildPanelSheenBrush);
        resources.AddDeferred("TitleBarBrush", ResourceBuilders.BuildTitleBarBrush);
        resources.AddDeferred("DisplayBrush", ResourceBuilders.BuildDisplayBrush);
        resources.AddDeferred("DisplayEdgeBrush", ResourceBuilders.BuildDisplayEdgeBrush);
        resources.AddDeferred("DisplayInsetBrush", ResourceBuilders.BuildDisplayInsetBrush);
        resources.AddDeferred("DisplayLinesBrush", ResourceBuilders.BuildDisplayLinesBrush);
        resources.AddDeferred("DisplayTimeBrush", ResourceBuilders.BuildDisplayTimeBrush);
        resources.AddDeferred("DisplayTitleBrush", ResourceBuilders.BuildDisplayTitleBrush);
        resources.AddDeferred("ButtonFaceBrush", ResourceBuilders.BuildButtonFaceBrush);
        resources.AddDeferred("ButtonLightEdgeBrush", ResourceBuilders.BuildButtonLightEdgeBrush);
        resources.AddDeferred("ButtonDarkEdgeBrush", ResourceBuilders.BuildButtonDarkEdgeBrush);
        resources.AddDeferred("ButtonGlyphBrush", ResourceBuilders.BuildButtonGlyphBrush);
        resources.AddDeferred("PlayGlossBrush", ResourceBuilders.BuildPlayGlossBrush);
        // Stored as a double literal so code reading this key receives a double.
        resources.Add("PlayGlowRest", 0d);
        resources.AddDeferred("DisplayGlowEffect", ResourceBuilders.BuildDisplayGlowEffect);
        resources.AddDeferred("PlayIcon", ResourceBuilders.BuildPlayIcon);
        resources.AddDeferred("PauseIcon", ResourceBuilders.BuildPauseIcon);
        resources.AddDeferred("StopIcon", ResourceBuilders.BuildStopIcon);
        resources.AddDeferred("PreviousTrackIcon", ResourceBuilders.BuildPreviousTrackIcon);
        resources.AddDeferred("NextTrackIcon", ResourceBuilders.BuildNextTrackIcon);
        resources.AddDeferred("AddIcon", ResourceBuilders.BuildAddIcon);
        resources.AddDeferred("FolderIcon", ResourceBuilders.BuildFolderIcon);
        resources.AddDeferred("ClearIcon", ResourceBuilders.BuildClearIcon);
        resources.AddDeferred("ArrowLeftIcon", ResourceBuilders.BuildArrowLeftIcon);
        resources.AddDeferred("ArrowRightIcon", ResourceBuilders.BuildArrowRightIcon);
        resources.AddDeferred("AutoChangeIcon", ResourceBuilders.BuildAutoChangeIcon);
        resources.AddDeferred("HandIcon", ResourceBuilders.BuildHandIcon);
        resources.AddDeferred("MagnetIcon", ResourceBuilders.BuildMagnetIcon);
        resources.AddDeferred("TabIcon", ResourceBuilders.BuildTabIcon);
        resources.AddDeferred("ChevronUpIcon", ResourceBuilders.BuildChevronUpIcon);
        resources.AddDeferred("ChevronDownIcon", ResourceBuilders.BuildChevronDownIcon);
        resources.AddDeferred("ChevronRightIcon", ResourceBuilders.BuildChevronRightIcon);
        resources.AddDeferred("CheckIcon", ResourceBuilders.BuildCheckIcon);
        resources.AddDeferred("PlaySmallIcon", ResourceBuilders.BuildPlaySmallIcon);
        resources.AddDeferred("RefreshIcon", ResourceBuilders.BuildRefreshIcon);
        resources.AddDeferred("SortIcon", ResourceBuilders.BuildSortIcon);
        resources.AddDeferred("CollapseAllIcon", ResourceBuilders.BuildCollapseAllIcon);
        resources.AddDeferred("ExpandAllIcon", ResourceBuilders.BuildExpandAllIcon);
        resources.AddDeferred("SearchIcon", ResourceBuilders.BuildSearchIcon);
        resources.AddDeferred("PanelLeftIcon", ResourceBuilders.BuildPanelLeftIcon);
        resources.AddDeferred("PanelRightIcon", ResourceBuilders.BuildPanelRightIcon);
        resources.AddDeferred("CollapseLeftIcon", ResourceBuilders.BuildCollapseLeftIcon);
        resources.AddDeferred("CollapseRightIcon", ResourceBuilders.BuildCollapseRightIcon);
        resources.AddDeferred("OptionsIcon", ResourceBuilders.BuildOptionsIcon);
        resources.AddDeferred("ArtworkIcon", ResourceBuilders.BuildArtworkIcon);
        resources.AddDeferred("AnalyzerIcon", ResourceBuilders.BuildAnalyzerIcon);
        resources.AddDeferred("PinIcon", ResourceBuilders.BuildPinIcon);
        resources.AddDeferred("LockIcon", ResourceBuilders.BuildLockIcon);
        resources.AddDeferred("UnlockIcon", ResourceBuilders.BuildUnlockIcon);
        resources.AddDeferred("LinkIcon", ResourceBuilders.BuildLinkIcon);
        resources.AddDeferred("FullscreenIcon", ResourceBuilders.BuildFullscreenIcon);
        resources.AddDeferred("SpeakerIcon", ResourceBuilders.BuildSpeakerIcon);
        resources.AddDeferred("SpeakerWavesIcon", ResourceBuilders.BuildSpeakerWavesIcon);
        resources.AddDeferred("MinimizeIcon", ResourceBuilders.BuildMinimizeIcon);
        resources.AddDeferred("MaximizeIcon", ResourceBuilders.BuildMaximizeIcon);
        resources.AddDeferred("RestoreIcon", ResourceBuilders.BuildRestoreIcon);
        resources.AddDeferred("FullScreenCaptionIcon", ResourceBuilders.BuildFullScreenCaptionIcon);
        resources.AddDeferred("ExitFullScreenCaptionIcon", ResourceBuilders.BuildExitFullScreenCaptionIcon);
        resources.AddDeferred("CloseIcon", ResourceBuilders.BuildCloseIcon);
        resources.AddDeferred("VisualsScreenIcon", ResourceBuilders.BuildVisualsScreenIcon);
        resources.AddDeferred("VisualsSparkIcon", ResourceBuilders.BuildVisualsSparkIcon);
        resources.AddDeferred("HeartIcon", ResourceBuilders.BuildHeartIcon);
        resources.AddDeferred("StarIcon", ResourceBuilders.BuildStarIcon);
        resources.AddDeferred("WebsiteIcon", ResourceBuilders.BuildWebsiteIcon);
        resources.AddDeferred("VideoIcon", ResourceBuilders.BuildVideoIcon);
        resources.AddDeferred("ListIcon", ResourceBuilders.BuildListIcon);
        resources.AddDeferred("EjectIcon", ResourceBuilders.BuildEjectIcon);
        resources.AddDeferred("SourcesIcon", ResourceBuilders.BuildSourcesIcon);
        resources.AddDeferred("ShuffleIcon", ResourceBuilders.BuildShuffleIcon);
        resources.AddDeferred("RepeatIcon", ResourceBuilders.BuildRepeatIcon);
        resources.AddDeferred("ThumbUpIcon", ResourceBuilders.BuildThumbUpIcon);
        resources.AddDeferred("ThumbDownIcon", ResourceBuilders.BuildThumbDownIcon);
        resources.AddDeferred("MusicIcon", ResourceBuilders.BuildMusicIcon);
        resources.AddDeferred("SolidIcon", ResourceBuilders.BuildSolidIcon);
        resources.AddDeferred("LineIcon", ResourceBuilders.BuildLineIcon);
        resources.AddDeferred("CaptionIcon", ResourceBuilders.BuildCaptionIcon);
        // From here on, the keys name builders for reusable named entries such as buttons, inputs,
        // toggles and sliders. Each is looked up by its string key, and like the icons above, each
        // is built lazily.
        resources.AddDeferred("IconButton", ResourceBuilders.BuildIconButton);
        resources.AddDeferred("TransportButton", ResourceBuilders.BuildTransportButton);
        resources.AddDeferred("PlayButton", ResourceBuilders.BuildPlayButton);
        resources.AddDeferred("PillButton", ResourceBuilders.BuildPillButton);
        resources.AddDeferred("PanelToggle", ResourceBuilders.BuildPanelToggle);
        resources.AddDeferred("OptionLabel", ResourceBuilders.BuildOptionLabel);
        resources.AddDeferred("OptionHint", ResourceBuilders.BuildOptionHint);
        resources.AddDeferred("SegmentBar", ResourceBuilders.BuildSegmentBar);
        resources.AddDeferred("SegmentButton", ResourceBuilders.BuildSegmentButton);
        resources.AddDeferred("TextInput", ResourceBuilders.BuildTextInput);
        resources.AddDeferred("SearchInput", ResourceBuilders.BuildSearchInput);
        resources.AddDeferred("SwitchToggle", ResourceBuilders.BuildSwitchToggle);
        resources.AddDeferred("ThemeSwatch", ResourceBuilders.BuildThemeSwatch);
        resources.AddDeferred("PickerButton", ResourceBuilders.BuildPickerButton);
        resources.AddDeferred("CaptionButton", ResourceBuilders.BuildCaptionButton);
        resources.AddDeferred("CloseCaptionButton", ResourceBuilders.BuildCloseCaptionButton);
        resources.AddDeferred("SliderEdgeButton", ResourceBuilders.BuildSliderEdgeButton);
        resources.AddDeferred("SeekEdgeButton", ResourceBuilders.BuildSeekEdgeButton);
        resources.AddDeferred("ThinSlider", ResourceBuilders.BuildThinSlider);
        // This entry is keyed by the Slider type instead of a string. Avalonia looks up a
        // control's default theme by its style key type, so if the builder returns a control theme
        // it applies to every Slider without an explicit theme. The string-keyed sliders around it
        // must be requested by name.
        resources.AddDeferred(typeof(Slider), ResourceBuilders.BuildDefaultSlider);
        resources.AddDeferred("SeekSlider", ResourceBuilders.BuildSeekSlider);
        resources.AddDeferred("VolumeSlider", ResourceBuilders.BuildVolumeSlider);
        resources.AddDeferred("FolderExpander", ResourceBuilders.BuildFolderExpander);
        // Assigning the dictionary here replaces any resources the application had before. The
        // dynamic-resource setters added above resolve against it once they are applied to
        // controls, so registering styles before resources does not matter.
        app.Resources = resources;
    }
}
