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
        resources.AddDeferred("BackgroundBrush", XamlClosure_1.Build_1);
        resources.AddDeferred("SurfaceBrush", XamlClosure_1.Build_2);
        resources.AddDeferred("SurfaceRaisedBrush", XamlClosure_1.Build_3);
        resources.AddDeferred("HoverBrush", XamlClosure_1.Build_4);
        resources.AddDeferred("HairlineBrush", XamlClosure_1.Build_5);
        resources.AddDeferred("TextBrush", XamlClosure_1.Build_6);
        resources.AddDeferred("MutedTextBrush", XamlClosure_1.Build_7);
        resources.AddDeferred("FaintTextBrush", XamlClosure_1.Build_8);
        resources.AddDeferred("FaintLineBrush", XamlClosure_1.Build_9);
        resources.AddDeferred("AccentBrush", XamlClosure_1.Build_10);
        resources.AddDeferred("AccentSoftBrush", XamlClosure_1.Build_11);
        resources.AddDeferred("AccentGradientBrush", XamlClosure_1.Build_12);
        resources.AddDeferred("AccentForegroundBrush", XamlClosure_1.Build_13);
        resources.AddDeferred("UiFont", XamlClosure_1.Build_14);
        resources.AddDeferred("DisplayFont", XamlClosure_1.Build_15);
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
        resources.AddDeferred("WindowFrameBrush", XamlClosure_1.Build_16);
        resources.AddDeferred("PanelSheenBrush", XamlClosure_1.Build_17);
        resources.AddDeferred("TitleBarBrush", XamlClosure_1.Build_18);
        resources.AddDeferred("DisplayBrush", XamlClosure_1.Build_19);
        resources.AddDeferred("DisplayEdgeBrush", XamlClosure_1.Build_20);
        resources.AddDeferred("DisplayInsetBrush", XamlClosure_1.Build_21);
        resources.AddDeferred("DisplayLinesBrush", XamlClosure_1.Build_22);
        resources.AddDeferred("DisplayTimeBrush", XamlClosure_1.Build_23);
        resources.AddDeferred("DisplayTitleBrush", XamlClosure_1.Build_24);
        resources.AddDeferred("ButtonFaceBrush", XamlClosure_1.Build_25);
        resources.AddDeferred("ButtonLightEdgeBrush", XamlClosure_1.Build_26);
        resources.AddDeferred("ButtonDarkEdgeBrush", XamlClosure_1.Build_27);
        resources.AddDeferred("ButtonGlyphBrush", XamlClosure_1.Build_28);
        resources.AddDeferred("PlayGlossBrush", XamlClosure_1.Build_29);
        // This is stored as a double, so anything that binds to it gets a number and not a string.
        resources.Add("PlayGlowRest", 0d);
        resources.AddDeferred("DisplayGlowEffect", XamlClosure_1.Build_30);
        resources.AddDeferred("PlayIcon", XamlClosure_1.Build_31);
        resources.AddDeferred("PauseIcon", XamlClosure_1.Build_32);
        resources.AddDeferred("StopIcon", XamlClosure_1.Build_33);
        resources.AddDeferred("PreviousTrackIcon", XamlClosure_1.Build_34);
        resources.AddDeferred("NextTrackIcon", XamlClosure_1.Build_35);
        resources.AddDeferred("AddIcon", XamlClosure_1.Build_36);
        resources.AddDeferred("FolderIcon", XamlClosure_1.Build_37);
        resources.AddDeferred("ClearIcon", XamlClosure_1.Build_38);
        resources.AddDeferred("ArrowLeftIcon", XamlClosure_1.Build_39);
        resources.AddDeferred("ArrowRightIcon", XamlClosure_1.Build_40);
        resources.AddDeferred("AutoChangeIcon", XamlClosure_1.Build_41);
        resources.AddDeferred("HandIcon", XamlClosure_1.Build_42);
        resources.AddDeferred("MagnetIcon", XamlClosure_1.Build_43);
        resources.AddDeferred("TabIcon", XamlClosure_1.Build_44);
        resources.AddDeferred("ChevronUpIcon", XamlClosure_1.Build_45);
        resources.AddDeferred("ChevronDownIcon", XamlClosure_1.Build_46);
        resources.AddDeferred("ChevronRightIcon", XamlClosure_1.Build_47);
        resources.AddDeferred("CheckIcon", XamlClosure_1.Build_48);
        resources.AddDeferred("PlaySmallIcon", XamlClosure_1.Build_49);
        resources.AddDeferred("RefreshIcon", XamlClosure_1.Build_50);
        resources.AddDeferred("SortIcon", XamlClosure_1.Build_51);
        resources.AddDeferred("CollapseAllIcon", XamlClosure_1.Build_52);
        resources.AddDeferred("ExpandAllIcon", XamlClosure_1.Build_53);
        resources.AddDeferred("SearchIcon", XamlClosure_1.Build_54);
        resources.AddDeferred("PanelLeftIcon", XamlClosure_1.Build_55);
        resources.AddDeferred("PanelRightIcon", XamlClosure_1.Build_56);
        resources.AddDeferred("CollapseLeftIcon", XamlClosure_1.Build_57);
        resources.AddDeferred("CollapseRightIcon", XamlClosure_1.Build_58);
        resources.AddDeferred("OptionsIcon", XamlClosure_1.Build_59);
        resources.AddDeferred("ArtworkIcon", XamlClosure_1.Build_60);
        resources.AddDeferred("AnalyzerIcon", XamlClosure_1.Build_61);
        resources.AddDeferred("PinIcon", XamlClosure_1.Build_62);
        resources.AddDeferred("LockIcon", XamlClosure_1.Build_63);
        resources.AddDeferred("UnlockIcon", XamlClosure_1.Build_64);
        resources.AddDeferred("LinkIcon", XamlClosure_1.Build_65);
        resources.AddDeferred("FullscreenIcon", XamlClosure_1.Build_66);
        resources.AddDeferred("SpeakerIcon", XamlClosure_1.Build_67);
        resources.AddDeferred("SpeakerWavesIcon", XamlClosure_1.Build_68);
        resources.AddDeferred("MinimizeIcon", XamlClosure_1.Build_69);
        resources.AddDeferred("MaximizeIcon", XamlClosure_1.Build_70);
        resources.AddDeferred("RestoreIcon", XamlClosure_1.Build_71);
        resources.AddDeferred("FullScreenCaptionIcon", XamlClosure_1.Build_72);
        resources.AddDeferred("ExitFullScreenCaptionIcon", XamlClosure_1.Build_73);
        resources.AddDeferred("CloseIcon", XamlClosure_1.Build_74);
        resources.AddDeferred("VisualsScreenIcon", XamlClosure_1.Build_75);
        resources.AddDeferred("VisualsSparkIcon", XamlClosure_1.Build_76);
        resources.AddDeferred("HeartIcon", XamlClosure_1.Build_77);
        resources.AddDeferred("StarIcon", XamlClosure_1.Build_78);
        resources.AddDeferred("WebsiteIcon", XamlClosure_1.Build_79);
        resources.AddDeferred("VideoIcon", XamlClosure_1.Build_80);
        resources.AddDeferred("ListIcon", XamlClosure_1.Build_81);
        resources.AddDeferred("EjectIcon", XamlClosure_1.Build_82);
        resources.AddDeferred("SourcesIcon", XamlClosure_1.Build_83);
        resources.AddDeferred("ShuffleIcon", XamlClosure_1.Build_84);
        resources.AddDeferred("RepeatIcon", XamlClosure_1.Build_85);
        resources.AddDeferred("ThumbUpIcon", XamlClosure_1.Build_86);
        resources.AddDeferred("ThumbDownIcon", XamlClosure_1.Build_87);
        resources.AddDeferred("MusicIcon", XamlClosure_1.Build_88);
        resources.AddDeferred("SolidIcon", XamlClosure_1.Build_89);
        resources.AddDeferred("LineIcon", XamlClosure_1.Build_90);
        resources.AddDeferred("CaptionIcon", XamlClosure_1.Build_91);
        resources.AddDeferred("IconButton", XamlClosure_1.Build_92);
        resources.AddDeferred("TransportButton", XamlClosure_1.Build_94);
        resources.AddDeferred("PlayButton", XamlClosure_1.Build_96);
        resources.AddDeferred("PillButton", XamlClosure_1.Build_98);
        resources.AddDeferred("PanelToggle", XamlClosure_1.Build_100);
        resources.AddDeferred("OptionLabel", XamlClosure_1.Build_102);
        resources.AddDeferred("OptionHint", XamlClosure_1.Build_103);
        resources.AddDeferred("SegmentBar", XamlClosure_1.Build_104);
        resources.AddDeferred("SegmentButton", XamlClosure_1.Build_105);
        resources.AddDeferred("TextInput", XamlClosure_1.Build_107);
        resources.AddDeferred("SearchInput", XamlClosure_1.Build_108);
        resources.AddDeferred("SwitchToggle", XamlClosure_1.Build_110);
        resources.AddDeferred("ThemeSwatch", XamlClosure_1.Build_112);
        resources.AddDeferred("PickerButton", XamlClosure_1.Build_114);
        resources.AddDeferred("CaptionButton", XamlClosure_1.Build_116);
        resources.AddDeferred("CloseCaptionButton", XamlClosure_1.Build_118);
        resources.AddDeferred("SliderEdgeButton", XamlClosure_1.Build_119);
        resources.AddDeferred("SeekEdgeButton", XamlClosure_1.Build_121);
        resources.AddDeferred("ThinSlider", XamlClosure_1.Build_123);
        // This entry is keyed by type, not by name, so it becomes the default control theme for
        // every Slider that does not pick one explicitly. ThinSlider, SeekSlider and VolumeSlider
        // are named themes that controls must select themselves.
        resources.AddDeferred(typeof(Slider), XamlClosure_1.Build_126);
        resources.AddDeferred("SeekSlider", XamlClosure_1.Build_127);
        resources.AddDeferred("VolumeSlider", XamlClosure_1.Build_130);
        resources.AddDeferred("FolderExpander", XamlClosure_1.Build_133);
        app.Resources = resources;
    }
}
