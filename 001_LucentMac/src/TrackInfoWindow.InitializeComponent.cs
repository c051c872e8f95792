/*
 * Builds the song info editor's whole layout in code: a title bar, an artwork column, three tab
 * panels, a hidden problem panel and a footer, all stacked in a four-row root grid. Local helpers
 * give each control its name, its theme looked up from resources and its dynamic brush bindings.
 * Each named control is registered in one name scope, which is attached to the window and
 * completed only after the tree is built. Only the Sound tab starts visible. The status line's
 * colour follows styles keyed on its name and a "warning" class. OnKey routes keyboard shortcuts
 * to the same handlers as the Save and Cancel buttons.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using System;
using System.IO;
using System.Linq;
using Path = Avalonia.Controls.Shapes.Path;

namespace Lucent.Mac;

// A Mac editor for the info of one or more songs: title, artist, album, album artist,
// year, track, disc, BPM, key, genre with the common ones a click away, composer,
// comment, the pictures and the full lyrics, spread over three tabs. Edits reach the
// files on Save.
public partial class TrackInfoWindow : Window
{
    /// <summary>
    /// Each of these fields is set once in InitializeComponent and also registered under its own
    /// name in the window's name scope.
    /// </summary>
    private Grid WindowRoot;
    private TextBlock SubtitleText;
    private Grid ContentGrid;
    private Border ArtworkFrame;
    private Image ArtworkImage;
    private StackPanel ArtworkEmpty;
    private TextBlock ArtworkEmptyTitle;
    private TextBlock ArtworkEmptyText;
    private Border DropHint;
    private TextBlock ArtworkInfo;
    private TextBlock ArtworkNote;
    private ListBox PictureList;
    private Button RemoveImageButton;
    private Button SaveImageButton;
    private RadioButton SongTabButton;
    private RadioButton LyricsTabButton;
    private RadioButton FileTabButton;
    private ScrollViewer SongTab;
    private TextBox TitleBox;
    private TextBox ArtistBox;
    private TextBox AlbumBox;
    private TextBox AlbumArtistBox;
    private TextBox YearBox;
    private TextBox TrackBox;
    private TextBox TrackCountBox;
    private TextBox DiscBox;
    private TextBox DiscCountBox;
    private TextBox BpmBox;
    private TextBox KeyBox;
    private Button DetectButton;
    private Button GenreButton;
    private TextBox GenreBox;
    private Popup GenrePopup;
    private Border GenrePanel;
    private WrapPanel GenreChips;
    private TextBox ComposerBox;
    private TextBox CommentBox;
    private DockPanel LyricsTab;
    private TextBox LyricsBox;
    private ScrollViewer FileTab;
    private Grid DetailsGrid;
    private Button OpenFolderLink;
    private Border ProblemPanel;
    private TextBlock ProblemTitle;
    private ItemsControl ProblemList;
    private CheckBox KeepDatesSwitch;
    private TextBlock KeepDatesHint;
    private TextBlock StatusText;
    private Button CancelButton;
    private Button SaveButton;

    // Builds the window's content, its local resources and styles.
    private void InitializeComponent()
    {
        var scope = new NameScope();

        T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            scope.Register(name, element);
            return element;
        }

        T Dynamic<T>(T target, AvaloniaProperty property, string key) where T : AvaloniaObject
        {
            target.Bind(property, new DynamicResourceExtension(key));
            return target;
        }

        T Static<T>(string key) => (T)this.FindResource(key)!;

        T Place<T>(T control, int row, int column, int columnSpan = 1) where T : Control
        {
            Grid.SetRow(control, row);
            Grid.SetColumn(control, column);
            Grid.SetColumnSpan(control, columnSpan);
            return control;
        }

        TextBlock Label(string text) => new TextBlock { Theme = Static<ControlTheme>("FieldLabel"), Text = text };

        TextBox Box(string name, string theme = "FieldBox") =>
            Named(new TextBox { Theme = Static<ControlTheme>(theme) }, name);

        StackPanel Field(string label, Control content, Thickness margin) =>
            new StackPanel { Margin = margin, Children = { Label(label), content } };

        TextBlock Of() => Dynamic(new TextBlock
        {
            Text = "of",
            Margin = new Thickness(8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
        }, TextBlock.ForegroundProperty, "MutedTextBrush");

        Button ArtworkAction(string text, EventHandler<RoutedEventArgs> onClick, string tip)
        {
            var button = new Button
            {
                Theme = Static<ControlTheme>("ArtworkButton"),
                Content = text,
                [ToolTip.TipProperty] = tip,
            };
            button.Click += onClick;
            return button;
        }

        RadioButton Tab(string name, string tag, string text, double minWidth)
        {
            var tab = Named(new RadioButton
            {
                Theme = Static<ControlTheme>("SegmentButton"),
                GroupName = "InfoTab",
                Tag = tag,
                Content = text,
                MinWidth = minWidth,
            }, name);
            tab.Click += OnTab;
            return tab;
        }

        Title = "Edit info - Lucent";
        Width = 900;
        Height = 660;
        MinWidth = 740;
        MinHeight = 560;
        Dynamic(this, BackgroundProperty, "BackgroundBrush");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;

        Resources.Add("WarningBrush", CreateWarningBrush());
        Resources.Add("FieldLabel", CreateFieldLabelTheme());
        Resources.Add("FieldBox", CreateFieldTextBoxTheme());
        Resources.Add("LongFieldBox", CreateMultilineFieldTheme());
        Resources.Add("AccentButton", CreateAccentPillTheme());
        Resources.Add("ArtworkButton", CreateSpacedPillTheme());
        Resources.Add("PictureThumb", CreateRingItemTheme());
        Resources.Add("LinkButton", CreateTextButtonTheme());

        Styles.Add(new Style(x => x.OfType<ListBox>().Name("PictureList").Descendant().OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
            },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Name("StatusText"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("MutedTextBrush")) },
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Name("StatusText").Class("warning"))
        {
            Setters = { new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("WarningBrush")) },
        });

        // Title bar
        var closeButton = new Button
        {
            [DockPanel.DockProperty] = Dock.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Theme = Static<ControlTheme>("CloseCaptionButton"),
            [ToolTip.TipProperty] = "Close (Esc)",
            Content = new Path
            {
                Theme = Static<ControlTheme>("CaptionIcon"),
                Data = Static<Geometry>("CloseIcon"),
            },
        };
        closeButton.Click += OnCloseWindow;

        var heading = Dynamic(new TextBlock
        {
            [DockPanel.DockProperty] = Dock.Left,
            Text = "Edit info",
            Margin = new Thickness(24, 0, 0, 0),
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        }, TextBlock.ForegroundProperty, "TextBrush");

        SubtitleText = Dynamic(Named(new TextBlock
        {
            Margin = new Thickness(12, 1, 12, 0),
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        }, "SubtitleText"), TextBlock.ForegroundProperty, "MutedTextBrush");

        var titleBar = new DockPanel
        {
            [Grid.RowProperty] = 0,
            Background = Brushes.Transparent,
            Children = { closeButton, heading, SubtitleText },
        };
        Lucent.Mac.Windows.Chrome.SetIsCaption(titleBar, true);

        // Artwork column
        ArtworkImage = Named(new Image
        {
            Margin = new Thickness(6),
            Stretch = Stretch.Uniform,
        }, "ArtworkImage");
        RenderOptions.SetBitmapInterpolationMode(ArtworkImage, BitmapInterpolationMode.HighQuality);

        var musicIcon = Dynamic(new Path
        {
            Data = Static<Geometry>("MusicIcon"),
            HorizontalAlignment = HorizontalAlignment.Center,
        }, Path.FillProperty, "FaintLineBrush");

        ArtworkEmptyTitle = Dynamic(Named(new TextBlock
        {
            Text = "No artwork",
            Margin = new Thickness(0, 12, 0, 0),
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
        }, "ArtworkEmptyTitle"), TextBlock.ForegroundProperty, "MutedTextBrush");

        ArtworkEmptyText = Dynamic(Named(new TextBlock
        {
            Margin = new Thickness(0, 4, 0, 0),
            FontSize = 12,
            MaxWidth = 210,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Text = "Drop a picture here, or copy one and press ⌘V.",
        }, "ArtworkEmptyText"), TextBlock.ForegroundProperty, "MutedTextBrush");

        ArtworkEmpty = Named(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            IsHitTestVisible = false,
            Children = { musicIcon, ArtworkEmptyTitle, ArtworkEmptyText },
        }, "ArtworkEmpty");

        var dropText = Dynamic(new TextBlock
        {
            Text = "Drop to use as the cover",
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        }, TextBlock.ForegroundProperty, "AccentBrush");

        DropHint = Named(new Border
        {
            IsVisible = false,
            BorderThickness = new Thickness(2),
            Opacity = 0.94,
            IsHitTestVisible = false,
            Child = dropText,
        }, "DropHint");
        Dynamic(DropHint, Border.CornerRadiusProperty, "CardCorner");
        Dynamic(DropHint, Border.BackgroundProperty, "AccentSoftBrush");
        Dynamic(DropHint, Border.BorderBrushProperty, "AccentBrush");

        ArtworkFrame = Named(new Border
        {
            Width = 264,
            Height = 264,
            BorderThickness = new Thickness(1),
            [DragDrop.AllowDropProperty] = true,
            Child = new Grid { Children = { ArtworkImage, ArtworkEmpty, DropHint } },
        }, "ArtworkFrame");
        Dynamic(ArtworkFrame, Border.CornerRadiusProperty, "CardCorner");
        Dynamic(ArtworkFrame, Border.BackgroundProperty, "SurfaceBrush");
        Dynamic(ArtworkFrame, Border.BorderBrushProperty, "HairlineBrush");

        ArtworkInfo = Dynamic(Named(new TextBlock
        {
            Margin = new Thickness(2, 10, 0, 0),
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
        }, "ArtworkInfo"), TextBlock.ForegroundProperty, "MutedTextBrush");

        ArtworkNote = Dynamic(Named(new TextBlock
        {
            Margin = new Thickness(2, 3, 0, 0),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
        }, "ArtworkNote"), TextBlock.ForegroundProperty, "MutedTextBrush");

        PictureList = Named(new ListBox
        {
            Margin = new Thickness(0, 10, 0, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            [ScrollViewer.HorizontalScrollBarVisibilityProperty] = ScrollBarVisibility.Disabled,
            IsVisible = false,
            ItemContainerTheme = Static<ControlTheme>("PictureThumb"),
        }, "PictureList");
        PictureList.SelectionChanged += OnPictureSelected;
        PictureList.Template = ItemsListTemplate;
        PictureList.ItemsPanel = WrapItemsPanel;
        PictureList.ItemTemplate = ThumbnailTemplate;

        RemoveImageButton = Named(ArtworkAction("Remove", OnRemoveImage, "Take this picture out of the file"), "RemoveImageButton");
        SaveImageButton = Named(ArtworkAction("Save as…", OnSaveImage, "Save this picture as an image file"), "SaveImageButton");

        var artworkActions = new WrapPanel
        {
            Margin = new Thickness(0, 10, 0, 0),
            Children =
            {
                ArtworkAction("Choose…", OnChooseImage, "Pick a picture file to use as the front cover"),
                ArtworkAction("Paste", OnPasteImage, "Use a picture you've copied (⌘V)"),
                RemoveImageButton,
                SaveImageButton,
            },
        };

        var artworkColumn = new StackPanel
        {
            [Grid.ColumnProperty] = 0,
            Children = { ArtworkFrame, ArtworkInfo, ArtworkNote, PictureList, artworkActions },
        };

        // Tabs
        SongTabButton = Tab("SongTabButton", "Song", "Sound", 86);
        SongTabButton.IsChecked = true;
        LyricsTabButton = Tab("LyricsTabButton", "Lyrics", "Lyrics", 86);
        FileTabButton = Tab("FileTabButton", "File", "File details", 104);

        var tabBar = new Border
        {
            Theme = Static<ControlTheme>("SegmentBar"),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { SongTabButton, LyricsTabButton, FileTabButton },
            },
        };

        // Song tab
        TitleBox = Box("TitleBox");

        ArtistBox = Box("ArtistBox");
        ToolTip.SetTip(ArtistBox, "Put a semicolon between names for more than one artist");

        AlbumBox = Box("AlbumBox");

        AlbumArtistBox = Box("AlbumArtistBox");
        ToolTip.SetTip(AlbumArtistBox, "Who the whole album is by, such as Various Artists for a compilation");

        YearBox = Box("YearBox");
        YearBox.Width = 76;
        YearBox.MaxLength = 4;

        TrackBox = Box("TrackBox");
        TrackBox.Width = 54;
        TrackBox.MaxLength = 4;

        TrackCountBox = Box("TrackCountBox");
        TrackCountBox.Width = 54;
        TrackCountBox.MaxLength = 4;

        DiscBox = Box("DiscBox");
        DiscBox.Width = 54;
        DiscBox.MaxLength = 4;

        DiscCountBox = Box("DiscCountBox");
        DiscCountBox.Width = 54;
        DiscCountBox.MaxLength = 4;

        BpmBox = Box("BpmBox");
        BpmBox.Width = 64;
        BpmBox.MaxLength = 3;
        ToolTip.SetTip(BpmBox, "Beats per minute: how fast the sound is");

        KeyBox = Box("KeyBox");
        KeyBox.Width = 64;
        KeyBox.MaxLength = 12;
        ToolTip.SetTip(KeyBox, "The musical key, like Am or F#, as DJ apps read it");

        DetectButton = Named(new Button
        {
            Theme = Static<ControlTheme>("PillButton"),
            Margin = new Thickness(8, 0, 0, 0),
            Content = "Detect",
            IsEnabled = false,
            [ToolTip.TipProperty] = "Listen to the song and fill in its BPM and key (one track at a time)",
        }, "DetectButton");
        DetectButton.Click += OnDetectTempoAndKey;

        var numbers = new WrapPanel
        {
            Margin = new Thickness(0, 0, 0, 8),
            Children =
            {
                Field("Year", YearBox, new Thickness(0, 0, 20, 6)),
                Field("Track", new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { TrackBox, Of(), TrackCountBox },
                }, new Thickness(0, 0, 20, 6)),
                Field("Disc", new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { DiscBox, Of(), DiscCountBox },
                }, new Thickness(0, 0, 20, 6)),
                Field("BPM", BpmBox, new Thickness(0, 0, 20, 6)),
                Field("Key", new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children = { KeyBox, DetectButton },
                }, new Thickness(0, 0, 0, 6)),
            },
        };

        GenreButton = Named(new Button
        {
            [DockPanel.DockProperty] = Dock.Right,
            Theme = Static<ControlTheme>("IconButton"),
            Width = 32,
            Height = 32,
            Margin = new Thickness(4, 0, 0, 0),
            [ToolTip.TipProperty] = "Common genres",
            Content = new Path
            {
                Theme = Static<ControlTheme>("LineIcon"),
                Data = Static<Geometry>("ChevronDownIcon"),
            },
        }, "GenreButton");
        GenreButton.Click += OnGenreSuggestions;

        GenreBox = Box("GenreBox");

        var genreHeading = Dynamic(new TextBlock
        {
            Text = "COMMON GENRES",
            Margin = new Thickness(2, 0, 0, 10),
            FontSize = 10,
            FontWeight = FontWeight.SemiBold,
        }, TextBlock.ForegroundProperty, "MutedTextBrush");

        GenreChips = Named(new WrapPanel(), "GenreChips");

        GenrePanel = Named(new Border
        {
            Margin = new Thickness(16),
            Width = 380,
            Padding = new Thickness(12, 12, 6, 6),
            BorderThickness = new Thickness(1),
            BoxShadow = BoxShadows.Parse("0 0 24 0 #99000000"),
            Child = new StackPanel { Children = { genreHeading, GenreChips } },
        }, "GenrePanel");
        Dynamic(GenrePanel, Border.CornerRadiusProperty, "CardCorner");
        Dynamic(GenrePanel, Border.BackgroundProperty, "SurfaceRaisedBrush");
        Dynamic(GenrePanel, Border.BorderBrushProperty, "HairlineBrush");

        GenrePopup = Named(new Popup
        {
            PlacementTarget = GenreBox,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            VerticalOffset = -10,
            HorizontalOffset = -16,
            IsLightDismissEnabled = true,
            Child = GenrePanel,
        }, "GenrePopup");
        GenrePopup.Opened += OnGenrePopupOpened;
        GenrePopup.Closed += OnGenrePopupClosed;

        var genreField = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 14),
            Children =
            {
                Label("Genre"),
                new DockPanel { Children = { GenreButton, GenreBox } },
                GenrePopup,
            },
        };

        ComposerBox = Box("ComposerBox");

        CommentBox = Box("CommentBox", "LongFieldBox");
        CommentBox.Height = 76;

        var songFields = new Grid
        {
            Margin = new Thickness(0, 0, 10, 0),
            ColumnDefinitions = new ColumnDefinitions("*,16,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto"),
            Children =
            {
                Place(Field("Title", TitleBox, new Thickness(0, 0, 0, 14)), 0, 0, 3),
                Place(Field("Artist", ArtistBox, new Thickness(0, 0, 0, 14)), 1, 0, 3),
                Place(Field("Album", AlbumBox, new Thickness(0, 0, 0, 14)), 2, 0),
                Place(Field("Album artist", AlbumArtistBox, new Thickness(0, 0, 0, 14)), 2, 2),
                Place(numbers, 3, 0, 3),
                Place(genreField, 4, 0),
                Place(Field("Composer", ComposerBox, new Thickness(0, 0, 0, 14)), 4, 2),
                Place(Field("Comment", CommentBox, new Thickness(0)), 5, 0, 3),
            },
        };

        SongTab = Named(new ScrollViewer
        {
            [Grid.RowProperty] = 1,
            Margin = new Thickness(0, 16, 0, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = false,
            Content = songFields,
        }, "SongTab");

        // Lyrics tab
        var lyricsLabel = Label("Lyrics");
        DockPanel.SetDock(lyricsLabel, Dock.Top);

        LyricsBox = Box("LyricsBox", "LongFieldBox");
        LyricsBox.Padding = new Thickness(10, 8, 10, 8);

        LyricsTab = Named(new DockPanel
        {
            [Grid.RowProperty] = 1,
            Margin = new Thickness(0, 16, 10, 0),
            IsVisible = false,
            Children = { lyricsLabel, LyricsBox },
        }, "LyricsTab");

        // File tab
        DetailsGrid = Named(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("112,*"),
        }, "DetailsGrid");

        OpenFolderLink = Named(new Button
        {
            Theme = Static<ControlTheme>("LinkButton"),
            Margin = new Thickness(112, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = "Show in Finder",
        }, "OpenFolderLink");
        OpenFolderLink.Click += OnOpenFolder;

        FileTab = Named(new ScrollViewer
        {
            [Grid.RowProperty] = 1,
            Margin = new Thickness(0, 16, 0, 0),
            IsVisible = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = false,
            Content = new StackPanel
            {
                Margin = new Thickness(2, 0, 10, 0),
                Children = { DetailsGrid, OpenFolderLink },
            },
        }, "FileTab");

        var infoColumn = new Grid
        {
            [Grid.ColumnProperty] = 2,
            RowDefinitions = new RowDefinitions("Auto,*"),
            Children = { tabBar, SongTab, LyricsTab, FileTab },
        };

        ContentGrid = Named(new Grid
        {
            [Grid.RowProperty] = 1,
            Margin = new Thickness(24, 6, 24, 16),
            ColumnDefinitions = new ColumnDefinitions("264,28,*"),
            Children = { artworkColumn, infoColumn },
        }, "ContentGrid");

        // Problems
        ProblemTitle = Dynamic(Named(new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        }, "ProblemTitle"), TextBlock.ForegroundProperty, "WarningBrush");

        ProblemList = Named(new ItemsControl(), "ProblemList");
        ProblemList.ItemTemplate = TextTemplate;

        ProblemPanel = Named(new Border
        {
            [Grid.RowProperty] = 2,
            Margin = new Thickness(24, 0, 24, 14),
            Padding = new Thickness(14, 10),
            BorderThickness = new Thickness(1),
            IsVisible = false,
            Child = new StackPanel
            {
                Children =
                {
                    ProblemTitle,
                    new ScrollViewer
                    {
                        MaxHeight = 110,
                        Margin = new Thickness(0, 6, 0, 0),
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        Focusable = false,
                        Content = ProblemList,
                    },
                },
            },
        }, "ProblemPanel");
        Dynamic(ProblemPanel, Border.CornerRadiusProperty, "PanelCorner");
        Dynamic(ProblemPanel, Border.BackgroundProperty, "SurfaceRaisedBrush");
        Dynamic(ProblemPanel, Border.BorderBrushProperty, "WarningBrush");

        // Footer
        KeepDatesSwitch = Named(new CheckBox
        {
            Theme = Static<ControlTheme>("SwitchToggle"),
            Content = "Keep the files' dates",
            IsChecked = true,
        }, "KeepDatesSwitch");

        KeepDatesHint = Named(new TextBlock
        {
            Theme = Static<ControlTheme>("OptionHint"),
            Margin = new Thickness(2, 4, 0, 0),
        }, "KeepDatesHint");

        StatusText = Named(new TextBlock
        {
            [Grid.ColumnProperty] = 1,
            Margin = new Thickness(28, 0, 16, 0),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        }, "StatusText");

        CancelButton = Named(new Button
        {
            Theme = Static<ControlTheme>("PickerButton"),
            Height = 34,
            Padding = new Thickness(18, 0),
            Content = new TextBlock { Text = "Cancel", FontSize = 13 },
        }, "CancelButton");
        CancelButton.Click += OnCancel;

        SaveButton = Named(new Button
        {
            Theme = Static<ControlTheme>("AccentButton"),
            Margin = new Thickness(10, 0, 0, 0),
            Content = "Save",
            [ToolTip.TipProperty] = "Save the changes into the files (⌘S)",
        }, "SaveButton");
        SaveButton.Click += OnSave;

        var footer = new Border
        {
            [Grid.RowProperty] = 3,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = new Grid
            {
                Margin = new Thickness(24, 12, 24, 14),
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 0,
                        Width = 264,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { KeepDatesSwitch, KeepDatesHint },
                    },
                    StatusText,
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 2,
                        Orientation = Orientation.Horizontal,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { CancelButton, SaveButton },
                    },
                },
            },
        };
        Dynamic(footer, Border.BackgroundProperty, "SurfaceBrush");
        Dynamic(footer, Border.BorderBrushProperty, "HairlineBrush");

        WindowRoot = Named(new Grid
        {
            RowDefinitions = new RowDefinitions("52,*,Auto,Auto"),
            Children = { titleBar, ContentGrid, ProblemPanel, footer },
        }, "WindowRoot");

        Content = WindowRoot;

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    // Saves on ⌘S and cancels on Esc.
    private void OnKey(object? sender, KeyEventArgs e)
    {
        // HasFlag only checks that Meta (⌘ on macOS) is held, so ⌘⇧S also saves.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Meta) && e.Key == Key.S)
        {
            OnSave(sender, e);
        }
        else if (e.Key == Key.Escape)
        {
            // Escape cancels whatever modifiers are held, as this branch does not check them.
            OnCancel(sender, e);
        }
    }
}
