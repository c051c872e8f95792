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
    /// Wraps a resource key in a dynamic lookup, so the value is resolved when a control needs it
    /// rather than when the style is built. This is why these styles can name keys that are only
    /// added to app.Resources at the end of Populate. A key that is never registered leaves the
    /// property at its default value.
    /// </summary>
    private static Setter ResourceSetter(AvaloniaProperty property, string key) =>
        new Setter(property, new DynamicResourceExtension(key));

    /// <summary>
    /// Builds the whole application look in one pass: the base theme, then the overriding styles,
    /// then the shared resources. The styles and resources are filled in before the App is used, so
    /// the order below decides which setter wins.
    /// </summary>
    private static void Populate(IServiceProvider serviceProvider, App app)
    {
        // This is the application name that Avalonia reports to the platform.
        app.Name = "Lucent";
        // The app is fixed to the dark variant, so any variant-specific resources in the Fluent
        // theme always resolve to their dark values.
        app.RequestedThemeVariant = ThemeVariant.Dark;
        // The Fluent theme is added before the custom styles. When a later style matches with the
        // same specificity, it wins over an earlier one, so every style below overrides Fluent's
        // defaults. If this line is moved after them, those overrides are lost.
        app.Styles.Add(new FluentTheme(serviceProvider));

        // TextBlocks get the font directly, in addition to the Window rule below. This covers text
        // whose font would not inherit from a Window.
        app.Styles.Add(new Style(x => x.OfType<TextBlock>())
        {
            Setters =
            {
                ResourceSetter(TextBlock.FontFamilyProperty, "UiFont"),
            }
        });

        // The window's font is inherited by templated descendants that do not set their own font.
        app.Styles.Add(new Style(x => x.OfType<Window>())
        {
            Setters =
            {
                ResourceSetter(TemplatedControl.FontFamilyProperty, "UiFont"),
            }
        });

        // One style covers both context menus and menu flyouts, so right-click menus and dropdown
        // menus share the same panel look.
        app.Styles.Add(new Style(x => Selectors.Or(x.OfType<ContextMenu>(), x.OfType<MenuFlyoutPresenter>()))
        {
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

        // The hover colour is set on the template part named PART_LayoutRoot and not on the
        // MenuItem itself, because that Border is what paints the row.
        app.Styles.Add(new Style(x => x.OfType<MenuItem>().Class(":pointerover").Template().OfType<Border>().Name("PART_LayoutRoot"))
        {
            Setters =
            {
                ResourceSetter(Border.BackgroundProperty, "HoverBrush"),
            }
        });

        // Submenus open in a Popup, so their Border is reached through the template and its popup
        // child. Without this rule, submenus would keep the base theme's surface while top-level
        // menus use the custom surface.
        app.Styles.Add(new Style(x => x.OfType<MenuItem>().Template().OfType<Popup>().Child().OfType<Border>())
        {
            Setters =
            {
                ResourceSetter(Border.BackgroundProperty, "SurfaceRaisedBrush"),
                ResourceSetter(Border.BorderBrushProperty, "HairlineBrush"),
                ResourceSetter(Border.CornerRadiusProperty, "PanelCorner"),
            }
        });

        // A Separator is drawn with its background, so the hairline colour goes there. The side
        // margin of 8 keeps the line away from the menu edges.
        app.Styles.Add(new Style(x => x.OfType<Separator>())
        {
            Setters =
            {
                ResourceSetter(TemplatedControl.BackgroundProperty, "HairlineBrush"),
                new Setter(Layoutable.MarginProperty, new Thickness(8, 4, 8, 4)),
            }
        });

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

        // With auto-hide enabled, the scrollbars collapse to a thin line until the pointer comes
        // near them.
        app.Styles.Add(new Style(x => x.OfType<ScrollBar>())
        {
            Setters =
            {
                new Setter(ScrollBar.AllowAutoHideProperty, true),
            }
        });

        app.Styles.Add(new Style(x => x.OfType<ScrollBar>().Template().OfType<Thumb>())
        {
            Setters =
            {
                ResourceSetter(TemplatedControl.BackgroundProperty, "FaintLineBrush"),
            }
        });

        // Hover and pressed use the same brush, so dragging a thumb does not change its colour
        // after hovering.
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

        // The minimum of 36 keeps the thumb large enough to grab when a long list shrinks it. The
        // horizontal rule below sets the same limit on width.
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

        app.Styles.Add(new Style(x => x.OfType<ListBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFFu)),
            }
        });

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

        // Hover targets the presenter named PART_ContentPresenter. If the item template no longer
        // has a part by that name, the hover colour silently stops applying.
        app.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                ResourceSetter(ContentPresenter.BackgroundProperty, "SurfaceRaisedBrush"),
            }
        });

        // Selection is coloured on the named content presenter inside the item template, so the
        // item's own Background setting does not show the state.
        app.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                ResourceSetter(ContentPresenter.BackgroundProperty, "HoverBrush"),
            }
        });

        // An item can be both selected and hovered. This rule has more selectors than the separate
        // :pointerover rule, so it wins. That keeps a selected row on HoverBrush instead of
        // switching to SurfaceRaisedBrush when the pointer passes over it.
        app.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Class(":pointerover").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
        {
            Setters =
            {
                ResourceSetter(ContentPresenter.BackgroundProperty, "HoverBrush"),
            }
        });

        // The dictionary is assigned only after all styles have been added. The dynamic lookups
        // above re-resolve when app.Resources changes, so this order still works. Deferred entries
        // are built the first time their key is looked up, not here.
        var resources = new ResourceDictionary();
        resources.AddDeferred("BackgroundBrush", ResourceBuilders.Build_1);
        resources.AddDeferred("SurfaceBrush", ResourceBuilders.Build_2);
        resources.AddDeferred("SurfaceRaisedBrush", ResourceBuilders.Build_3);
        resources.AddDeferred("HoverBrush", ResourceBuilders.Build_4);
        resources.AddDeferred("HairlineBrush", ResourceBuilders.Build_5);
        resources.AddDeferred("TextBrush", ResourceBuilders.Build_6);
        resources.AddDeferred("MutedTextBrush", ResourceBuilders.Build_7);
        resources.AddDeferred("FaintTextBrush", ResourceBuilders.Build_8);
        resources.AddDeferred("FaintLineBrush", ResourceBuilders.Build_9);
        resources.AddDeferred("AccentBrush", ResourceBuilders.Build_10);
        resources.AddDeferred("AccentSoftBrush", ResourceBuilders.Build_11);
        resources.AddDeferred("AccentGradientBrush", ResourceBuilders.Build_12);
        resources.AddDeferred("AccentForegroundBrush", ResourceBuilders.Build_13);
        resources.AddDeferred("UiFont", ResourceBuilders.Build_14);
        resources.AddDeferred("DisplayFont", ResourceBuilders.Build_15);
        // A weight of 600 is semibold on the standard OpenType weight scale.
        resources.Add("DisplayWeight", (FontWeight)600);
        resources.Add("TinyCorner", new CornerRadius(6, 6, 6, 6));
        resources.Add("SegmentCorner", new CornerRadius(7, 7, 7, 7));
        resources.Add("ControlCorner", new CornerRadius(8, 8, 8, 8));
        resources.Add("BarCorner", new CornerRadius(9, 9, 9, 9));
        resources.Add("PanelCorner", new CornerRadius(10, 10, 10, 10));
        resources.Add("CardCorner", new CornerRadius(12, 12, 12, 12));
        resources.Add("TrackCorner", new CornerRadius(3, 3, 3, 3));
        // The radius of 999 is larger than any control here, and Avalonia limits a corner radius
        // to the space available. For example, a control 24 high gets corners of 12, which makes a
        // full pill or circle.
        resources.Add("RoundCorner", new CornerRadius(999, 999, 999, 999));
        resources.AddDeferred("WindowFrameBrush", ResourceBuilders.Build_16);
        resources.AddDeferred("PanelSheenBrush", ResourceBuilders.Build_17);
        resources.AddDeferred("TitleBarBrush", ResourceBuilders.Build_18);
        resources.AddDeferred("DisplayBrush", ResourceBuilders.Build_19);
        resources.AddDeferred("DisplayEdgeBrush", ResourceBuilders.Build_20);
        resources.AddDeferred("DisplayInsetBrush", ResourceBuilders.Build_21);
        resources.AddDeferred("DisplayLinesBrush", ResourceBuilders.Build_22);
        resources.AddDeferred("DisplayTimeBrush", ResourceBuilders.Build_23);
        resources.AddDeferred("DisplayTitleBrush", ResourceBuilders.Build_24);
        resources.AddDeferred("ButtonFaceBrush", ResourceBuilders.Build_25);
        resources.AddDeferred("ButtonLightEdgeBrush", ResourceBuilders.Build_26);
        resources.AddDeferred("ButtonDarkEdgeBrush", ResourceBuilders.Build_27);
        resources.AddDeferred("ButtonGlyphBrush", ResourceBuilders.Build_28);
        resources.AddDeferred("PlayGlossBrush", ResourceBuilders.Build_29);
        // This is stored as a double, so anything that binds to it gets a number and not a string.
        resources.Add("PlayGlowRest", 0d);
        resources.AddDeferred("DisplayGlowEffect", ResourceBuilders.Build_30);
        resources.AddDeferred("PlayIcon", ResourceBuilders.Build_31);
        resources.AddDeferred("PauseIcon", ResourceBuilders.Build_32);
        resources.AddDeferred("StopIcon", ResourceBuilders.Build_33);
        resources.AddDeferred("PreviousTrackIcon", ResourceBuilders.Build_34);
        resources.AddDeferred("NextTrackIcon", ResourceBuilders.Build_35);
        resources.AddDeferred("AddIcon", ResourceBuilders.Build_36);
        resources.AddDeferred("FolderIcon", ResourceBuilders.Build_37);
        resources.AddDeferred("ClearIcon", ResourceBuilders.Build_38);
        resources.AddDeferred("ArrowLeftIcon", ResourceBuilders.Build_39);
        resources.AddDeferred("ArrowRightIcon", ResourceBuilders.Build_40);
        resources.AddDeferred("AutoChangeIcon", ResourceBuilders.Build_41);
        resources.AddDeferred("HandIcon", ResourceBuilders.Build_42);
        resources.AddDeferred("MagnetIcon", ResourceBuilders.Build_43);
        resources.AddDeferred("TabIcon", ResourceBuilders.Build_44);
        resources.AddDeferred("ChevronUpIcon", ResourceBuilders.Build_45);
        resources.AddDeferred("ChevronDownIcon", ResourceBuilders.Build_46);
        resources.AddDeferred("ChevronRightIcon", ResourceBuilders.Build_47);
        resources.AddDeferred("CheckIcon", ResourceBuilders.Build_48);
        resources.AddDeferred("PlaySmallIcon", ResourceBuilders.Build_49);
        resources.AddDeferred("RefreshIcon", ResourceBuilders.Build_50);
        resources.AddDeferred("SortIcon", ResourceBuilders.Build_51);
        resources.AddDeferred("CollapseAllIcon", ResourceBuilders.Build_52);
        resources.AddDeferred("ExpandAllIcon", ResourceBuilders.Build_53);
        resources.AddDeferred("SearchIcon", ResourceBuilders.Build_54);
        resources.AddDeferred("PanelLeftIcon", ResourceBuilders.Build_55);
        resources.AddDeferred("PanelRightIcon", ResourceBuilders.Build_56);
        resources.AddDeferred("CollapseLeftIcon", ResourceBuilders.Build_57);
        resources.AddDeferred("CollapseRightIcon", ResourceBuilders.Build_58);
        resources.AddDeferred("OptionsIcon", ResourceBuilders.Build_59);
        resources.AddDeferred("ArtworkIcon", ResourceBuilders.Build_60);
        resources.AddDeferred("AnalyzerIcon", ResourceBuilders.Build_61);
        resources.AddDeferred("PinIcon", ResourceBuilders.Build_62);
        resources.AddDeferred("LockIcon", ResourceBuilders.Build_63);
        resources.AddDeferred("UnlockIcon", ResourceBuilders.Build_64);
        resources.AddDeferred("LinkIcon", ResourceBuilders.Build_65);
        resources.AddDeferred("FullscreenIcon", ResourceBuilders.Build_66);
        resources.AddDeferred("SpeakerIcon", ResourceBuilders.Build_67);
        resources.AddDeferred("SpeakerWavesIcon", ResourceBuilders.Build_68);
        resources.AddDeferred("MinimizeIcon", ResourceBuilders.Build_69);
        resources.AddDeferred("MaximizeIcon", ResourceBuilders.Build_70);
        resources.AddDeferred("RestoreIcon", ResourceBuilders.Build_71);
        resources.AddDeferred("FullScreenCaptionIcon", ResourceBuilders.Build_72);
        resources.AddDeferred("ExitFullScreenCaptionIcon", ResourceBuilders.Build_73);
        resources.AddDeferred("CloseIcon", ResourceBuilders.Build_74);
        resources.AddDeferred("VisualsScreenIcon", ResourceBuilders.Build_75);
        resources.AddDeferred("VisualsSparkIcon", ResourceBuilders.Build_76);
        resources.AddDeferred("HeartIcon", ResourceBuilders.Build_77);
        resources.AddDeferred("StarIcon", ResourceBuilders.Build_78);
        resources.AddDeferred("WebsiteIcon", ResourceBuilders.Build_79);
        resources.AddDeferred("VideoIcon", ResourceBuilders.Build_80);
        resources.AddDeferred("ListIcon", ResourceBuilders.Build_81);
        resources.AddDeferred("EjectIcon", ResourceBuilders.Build_82);
        resources.AddDeferred("SourcesIcon", ResourceBuilders.Build_83);
        resources.AddDeferred("ShuffleIcon", ResourceBuilders.Build_84);
        resources.AddDeferred("RepeatIcon", ResourceBuilders.Build_85);
        resources.AddDeferred("ThumbUpIcon", ResourceBuilders.Build_86);
        resources.AddDeferred("ThumbDownIcon", ResourceBuilders.Build_87);
        resources.AddDeferred("MusicIcon", ResourceBuilders.Build_88);
        resources.AddDeferred("SolidIcon", ResourceBuilders.Build_89);
        resources.AddDeferred("LineIcon", ResourceBuilders.Build_90);
        resources.AddDeferred("CaptionIcon", ResourceBuilders.Build_91);
        resources.AddDeferred("IconButton", ResourceBuilders.Build_92);
        resources.AddDeferred("TransportButton", ResourceBuilders.Build_94);
        resources.AddDeferred("PlayButton", ResourceBuilders.Build_96);
        resources.AddDeferred("PillButton", ResourceBuilders.Build_98);
        resources.AddDeferred("PanelToggle", ResourceBuilders.Build_100);
        resources.AddDeferred("OptionLabel", ResourceBuilders.Build_102);
        resources.AddDeferred("OptionHint", ResourceBuilders.Build_103);
        resources.AddDeferred("SegmentBar", ResourceBuilders.Build_104);
        resources.AddDeferred("SegmentButton", ResourceBuilders.Build_105);
        resources.AddDeferred("TextInput", ResourceBuilders.Build_107);
        resources.AddDeferred("SearchInput", ResourceBuilders.Build_108);
        resources.AddDeferred("SwitchToggle", ResourceBuilders.Build_110);
        resources.AddDeferred("ThemeSwatch", ResourceBuilders.Build_112);
        resources.AddDeferred("PickerButton", ResourceBuilders.Build_114);
        resources.AddDeferred("CaptionButton", ResourceBuilders.Build_116);
        resources.AddDeferred("CloseCaptionButton", ResourceBuilders.Build_118);
        resources.AddDeferred("SliderEdgeButton", ResourceBuilders.Build_119);
        resources.AddDeferred("SeekEdgeButton", ResourceBuilders.Build_121);
        resources.AddDeferred("ThinSlider", ResourceBuilders.Build_123);
        // This entry is keyed by type, not by name, so it becomes the default control theme for
        // every Slider that does not pick one explicitly. ThinSlider, SeekSlider and VolumeSlider
        // are named themes that controls must select themselves.
        resources.AddDeferred(typeof(Slider), ResourceBuilders.Build_126);
        resources.AddDeferred("SeekSlider", ResourceBuilders.Build_127);
        resources.AddDeferred("VolumeSlider", ResourceBuilders.Build_130);
        resources.AddDeferred("FolderExpander", ResourceBuilders.Build_133);
        app.Resources = resources;
    }
}
