using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using Lucent.Mac.Windows;
using Lucent.Visualizer;
using Path = Avalonia.Controls.Shapes.Path;

namespace Lucent.Mac
{
    /// <summary>
    /// A window that draws the visuals behind the music, with a picker for
    /// choosing, searching, tagging and favoriting them. When playback is on
    /// another device, a bar offers to move Spotify's playback to this Mac so
    /// the visuals can hear it.
    /// </summary>
    public partial class VisualizerWindow : ToolWindow
    {
        /// <summary>
        /// Looks a resource up from this window through Avalonia's normal resource search and
        /// returns null when the key is not found. Callers cast the result with "as", so a missing
        /// key, or a value of the wrong type, leaves a null Theme or Data rather than throwing. The
        /// value is read once, so a later theme switch does not reach properties set this way.
        /// </summary>
        private object? ResourceOf(string key) =>
            this.TryFindResource(key, out var value) ? value : null;

        /// <summary>
        /// Unlike ResourceOf, this leaves a dynamic resource binding on the property. The property
        /// is updated whenever the resource behind the key changes, for example when the theme is
        /// swapped.
        /// </summary>
        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key) =>
            target.Bind(property, new DynamicResourceExtension(key));

        /// <summary>
        /// Registers the element in the scope under its current Name and returns the same element,
        /// so a whole object initializer can be wrapped inline. Name must therefore be set before
        /// the call, as the maximize icon below shows. Each name may appear only once in a scope.
        /// </summary>
        private static T Register<T>(INameScope scope, T element) where T : StyledElement
        {
            scope.Register(element.Name!, element);
            return element;
        }

        /// <summary>
        /// Builds a fresh Path from a control theme key and a geometry key, both resolved once
        /// through ResourceOf. A new instance is needed on every call because a control can have
        /// only one parent.
        /// </summary>
        private Path IconPath(string themeKey, string geometryKey) => new Path
        {
            Theme = ResourceOf(themeKey) as ControlTheme,
            Data = ResourceOf(geometryKey) as Geometry,
        };

        /// <summary>
        /// A "LineIcon" path whose stroke follows the dynamic "MutedTextBrush". The picker chevrons
        /// and the sort icon use it so that they match the muted labels beside them.
        /// </summary>
        private Path MutedLineIcon(string geometryKey, Thickness margin)
        {
            var path = IconPath("LineIcon", geometryKey);
            BindResource(path, Shape.StrokeProperty, "MutedTextBrush");
            path.Margin = margin;
            return path;
        }

        /// <summary>
        /// Layers two paths in one 20 by 20 grid cell: a stroked screen outline in the muted brush
        /// and a filled spark in the accent brush. Both are pinned to the top left corner, so they
        /// overlap at their own geometry coordinates instead of being centred.
        /// </summary>
        private Grid BuildVisualsBadge()
        {
            // The fixed 20 by 20 size keeps the badge the same size in the title bar and in the
            // picker button, whatever the geometries measure.
            var badge = new Grid { Width = 20, Height = 20, VerticalAlignment = VerticalAlignment.Center };

            var screen = IconPath("LineIcon", "VisualsScreenIcon");
            BindResource(screen, Shape.StrokeProperty, "MutedTextBrush");
            screen.HorizontalAlignment = HorizontalAlignment.Left;
            screen.VerticalAlignment = VerticalAlignment.Top;
            badge.Children.Add(screen);

            // The spark gets no control theme, unlike the screen path. Only its geometry, its
            // alignment and the fill bound below shape how it looks.
            var spark = new Path
            {
                Data = ResourceOf("VisualsSparkIcon") as Geometry,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
            };
            BindResource(spark, Shape.FillProperty, "AccentBrush");
            badge.Children.Add(spark);

            return badge;
        }

        /// <summary>
        /// Builds and attaches every control the window shows. It must run before anything looks
        /// controls up by name, because the name scope is attached to the window only in its final
        /// two lines.
        /// </summary>
        private void BuildLayout()
        {
            // Every named control below is registered in this one scope. It stays detached from
            // the window until the very end.
            var scope = new NameScope();

            // The window opens at 820 by 560 and cannot be shrunk below 360 by 240.
            Title = "Lucent visuals";
            Width = 820;
            Height = 560;
            MinWidth = 360;
            MinHeight = 240;
            // The window background and the framing border all follow theme brushes dynamically,
            // so a theme change recolours them without rebuilding the layout.
            BindResource(this, BackgroundProperty, "SurfaceBrush");

            // A 1 pixel border around everything. It is the window's only content, and all other
            // controls hang under its child grid.
            var frame = Register(scope, new Border { Name = "Frame", BorderThickness = new Thickness(1) });
            BindResource(frame, Border.BorderBrushProperty, "WindowFrameBrush");
            BindResource(frame, Border.BackgroundProperty, "PanelSheenBrush");
            Content = frame;

            // The four rows hold, in order, the title bar, the drawing surface, the
            // playback-elsewhere bar and the bottom bar. Only the drawing surface row is star
            // sized, so it takes whatever height the three Auto rows leave. An Auto row whose
            // content is hidden takes no height.
            var windowRoot = Register(scope, new Grid
            {
                Name = "WindowRoot",
                RowDefinitions = new RowDefinitions("Auto,*,Auto,Auto"),
            });
            // The grid goes into the frame right after it is created. The rest of the tree is then
            // attached to the grid row by row.
            frame.Child = windowRoot;

            // Title bar
            var titleBar = Register(scope, new Grid
            {
                Name = "TitleBar",
                Height = 34,
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            });
            // The title bar is 34 high, and its columns are title text (filling), frame rate text
            // and caption buttons. The two Auto columns keep their natural width, and the title
            // column takes the rest.
            Grid.SetRow(titleBar, 0);
            BindResource(titleBar, Panel.BackgroundProperty, "TitleBarBrush");
            // The whole bar is marked as a caption through Chrome.SetIsCaption and also handles
            // double taps. Both apply across all three columns.
            Chrome.SetIsCaption(titleBar, true);
            titleBar.DoubleTapped += OnTitleBarDoubleTapped;
            windowRoot.Children.Add(titleBar);

            // The badge, the "VISUALS" label and the status text sit in one horizontal row on the
            // left, starting 12 pixels in.
            var titleStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0),
            };
            Grid.SetColumn(titleStack, 0);
            titleBar.Children.Add(titleStack);

            titleStack.Children.Add(BuildVisualsBadge());

            var titleText = new TextBlock
            {
                Text = "VISUALS",
                Margin = new Thickness(8, 0, 0, 0),
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            BindResource(titleText, TextBlock.ForegroundProperty, "MutedTextBrush");
            titleStack.Children.Add(titleText);

            // The status text is capped at 460 wide and trimmed with an ellipsis, so a long
            // message cannot run under the frame rate or caption columns. Its colour is a fixed
            // brush, not a theme resource, so it stays the same in every theme.
            titleStack.Children.Add(Register(scope, new TextBlock
            {
                Name = "VisualizerStatus",
                Margin = new Thickness(ExitButtonMargin, 0, 0, 0),
                FontSize = 11,
                MaxWidth = 460,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFE0A84F)),
            }));

            // Starts hidden, showing a dash placeholder until real figures are written into it. It
            // is registered under FrameRateText so that other code can show it and update it.
            var frameRateText = Register(scope, new TextBlock
            {
                Name = "FrameRateText",
                Text = "– fps",
                Margin = new Thickness(12, 0, 10, 0),
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                IsVisible = false,
            });
            // Column 1 is Auto, so the frame rate text takes exactly its own width, and that width
            // drops to nothing while it is hidden.
            Grid.SetColumn(frameRateText, 1);
            BindResource(frameRateText, TextBlock.ForegroundProperty, "MutedTextBrush");
            ToolTip.SetTip(frameRateText, "Frames drawn per second, the size the visuals are drawn at, and whether HDR is on. Turn it off in Options.");
            titleBar.Children.Add(frameRateText);

            // Aligned to the top so that the 34 high caption buttons line up with the 34 high
            // title bar and fill it from the top edge.
            var captionStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Top,
            };
            Grid.SetColumn(captionStack, 2);
            titleBar.Children.Add(captionStack);

            // The lock toggle has no name, so nothing can find it through the name scope. It keeps
            // a 3 pixel top margin, so it sits lower than the full-height caption buttons.
            captionStack.Children.Add(new LockButton
            {
                Theme = ResourceOf("PanelToggle") as ControlTheme,
                Padding = new Thickness(8, 0, 8, 0),
                Margin = new Thickness(0, 3, 2, 0),
            });

            // Both the maximize button and its icon are registered, so each can be found by name
            // on its own. The icon's Name is set before Register because Register reads that name.
            var maximizeButton = Register(scope, new Button
            {
                Name = "MaximizeButton",
                Theme = ResourceOf("CaptionButton") as ControlTheme,
                Height = 34,
                Width = 40,
            });
            ToolTip.SetTip(maximizeButton, "Maximize");
            maximizeButton.Click += OnMaximizeRestore;
            var maximizeIcon = IconPath("CaptionIcon", "MaximizeIcon");
            maximizeIcon.Name = "MaximizeIcon";
            maximizeButton.Content = Register(scope, maximizeIcon);
            captionStack.Children.Add(maximizeButton);

            // The close-style caption button only hides the window, through OnHideWindow. It is
            // not registered, so it cannot be reached by name.
            var hideButton = new Button
            {
                Theme = ResourceOf("CloseCaptionButton") as ControlTheme,
                Height = 34,
                Width = 40,
                Content = IconPath("CaptionIcon", "CloseIcon"),
            };
            ToolTip.SetTip(hideButton, "Hide the visuals (W)");
            hideButton.Click += OnHideWindow;
            captionStack.Children.Add(hideButton);

            // Drawing surface
            var visualizerFrame = Register(scope, new Border
            {
                Name = "VisualizerFrame",
                Background = new ImmutableSolidColorBrush(Colors.Black),
            });
            // The black border fills the star-sized row 1 and so gets all the height left over by
            // the other rows. It is registered as VisualizerFrame so it can be found by name.
            Grid.SetRow(visualizerFrame, 1);
            windowRoot.Children.Add(visualizerFrame);

            // Playback elsewhere
            var elsewhereBar = Register(scope, new Border
            {
                Name = "ElsewhereBar",
                Margin = new Thickness(8, 6, 8, 0),
                Padding = new Thickness(12, 6, 12, 6),
                IsVisible = false,
                BorderThickness = new Thickness(1),
            });
            // Starts hidden, so its Auto row has no height until the bar is shown. Its corners,
            // fill and outline follow theme resources.
            Grid.SetRow(elsewhereBar, 2);
            BindResource(elsewhereBar, Border.CornerRadiusProperty, "CardCorner");
            BindResource(elsewhereBar, Border.BackgroundProperty, "SurfaceRaisedBrush");
            BindResource(elsewhereBar, Border.BorderBrushProperty, "HairlineBrush");
            windowRoot.Children.Add(elsewhereBar);

            // The DockPanel puts the play button on the right. The text, added last, fills the
            // remaining width and wraps inside it.
            var elsewhereDock = new DockPanel();
            elsewhereBar.Child = elsewhereDock;

            // Clicking this pill calls OnPlayHere. Its tooltip carries the whole explanation of
            // what the move does, because the bar itself shows only ElsewhereText.
            var playHereButton = Register(scope, new Button
            {
                Name = "PlayHereButton",
                Theme = ResourceOf("PillButton") as ControlTheme,
                Margin = new Thickness(12, 0, 0, 0),
                Content = "PLAY ON THIS MAC",
                VerticalAlignment = VerticalAlignment.Center,
            });
            DockPanel.SetDock(playHereButton, Dock.Right);
            playHereButton.Click += OnPlayHere;
            ToolTip.SetTip(playHereButton, "Move Spotify's playback to this Mac, so the visuals hear it. To keep listening on the TV or speaker, send the Mac's sound there with AirPlay (Control Center, Sound).");
            elsewhereDock.Children.Add(playHereButton);

            // The message text is named ElsewhereText so it can be filled in by code. It wraps
            // instead of trimming, so long messages make the bar taller rather than getting cut
            // off.
            var elsewhereText = Register(scope, new TextBlock
            {
                Name = "ElsewhereText",
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
            });
            BindResource(elsewhereText, TextBlock.ForegroundProperty, "MutedTextBrush");
            elsewhereDock.Children.Add(elsewhereText);

            // Bottom bar
            var bottomBar = Register(scope, new Grid
            {
                Name = "BottomBar",
                Margin = new Thickness(8, 6, 8, 6),
                ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
            });
            // The bottom bar sits in row 3, and its columns are star, Auto and star. Because the
            // two star columns split the leftover width equally, the centre stack stays centred in
            // the bar however wide the right-hand controls are, as long as they fit in their half.
            Grid.SetRow(bottomBar, 3);
            // Size changes of the bar go to OnBottomBarSizeChanged, which lets code respond when
            // the bar's width changes.
            bottomBar.SizeChanged += OnBottomBarSizeChanged;
            windowRoot.Children.Add(bottomBar);

            // Holds previous, picker, next and the popup, centred in the middle Auto column.
            var centerStack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(centerStack, 1);
            bottomBar.Children.Add(centerStack);

            var previousButton = Register(scope, new Button
            {
                Name = "PreviousButton",
                Theme = ResourceOf("IconButton") as ControlTheme,
                Width = 32,
                Height = 32,
                Content = IconPath("LineIcon", "ArrowLeftIcon"),
            });
            ToolTip.SetTip(previousButton, "Previous visual (B)");
            previousButton.Click += OnPreviousPreset;
            centerStack.Children.Add(previousButton);

            // The picker button is sized to the PickerWidest value, not to its content, so its
            // width does not change as different visual names are shown in it.
            var presetPickerButton = Register(scope, new Button
            {
                Name = "PresetPickerButton",
                Theme = ResourceOf("PickerButton") as ControlTheme,
                Width = PickerWidest,
                Margin = new Thickness(4, 0, 4, 0),
                Padding = new Thickness(10, 0, 12, 0),
            });
            ToolTip.SetTip(presetPickerButton, "Choose a visual (V)");
            presetPickerButton.Click += OnTogglePresetPicker;
            centerStack.Children.Add(presetPickerButton);

            // The badge is docked left and the chevron right. The preset name, added last, fills
            // the middle and is trimmed with an ellipsis when too long.
            var pickerDock = new DockPanel();
            presetPickerButton.Content = pickerDock;

            var pickerBadge = BuildVisualsBadge();
            DockPanel.SetDock(pickerBadge, Dock.Left);
            pickerBadge.Margin = new Thickness(0, 0, 8, 0);
            pickerDock.Children.Add(pickerBadge);

            var pickerChevron = MutedLineIcon("ChevronUpIcon", new Thickness(8, 0, 0, 0));
            DockPanel.SetDock(pickerChevron, Dock.Right);
            pickerDock.Children.Add(pickerChevron);

            // The preset name starts as a loading message and is registered as PresetName so it
            // can be replaced with the current visual's name.
            pickerDock.Children.Add(Register(scope, new TextBlock
            {
                Name = "PresetName",
                Text = "Loading visuals…",
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            }));

            // The next button is not registered, unlike the previous button, so only the previous
            // button can be reached by name.
            var nextButton = new Button
            {
                Theme = ResourceOf("IconButton") as ControlTheme,
                Width = 32,
                Height = 32,
                Content = IconPath("LineIcon", "ArrowRightIcon"),
            };
            ToolTip.SetTip(nextButton, "Next visual (N)");
            nextButton.Click += OnNextPreset;
            centerStack.Children.Add(nextButton);

            // Visual picker popup
            var presetPopup = Register(scope, new Popup
            {
                Name = "PresetPopup",
                PlacementTarget = presetPickerButton,
                Placement = PlacementMode.Top,
                VerticalOffset = -10,
                IsLightDismissEnabled = true,
            });
            // IsLightDismissEnabled closes the popup when the pointer is pressed outside it.
            // Closing it this way, or any other way, runs OnPresetPopupClosed.
            presetPopup.Closed += OnPresetPopupClosed;
            // The popup sits in the centre stack so that it is part of the window's logical tree,
            // which lets its content resolve the dynamic resources used below. It shows above the
            // picker button, and the VerticalOffset of -10 moves it 10 pixels further up.
            centerStack.Children.Add(presetPopup);

            // A 560 wide card with a shadow spread evenly on all sides, because both shadow
            // offsets are zero. A "TagCheck" theme is added to the card's own resources as a
            // deferred entry. CreateCheckBoxTheme therefore runs only when something inside the
            // card first asks for that key, and controls outside the card cannot find it.
            var popupCard = new Border
            {
                Margin = new Thickness(ExitButtonMargin),
                Width = 560,
                Padding = new Thickness(6),
                BorderThickness = new Thickness(1),
                BoxShadow = BoxShadows.Parse("0 0 24 0 #99000000"),
            };
            BindResource(popupCard, Border.CornerRadiusProperty, "CardCorner");
            BindResource(popupCard, Border.BackgroundProperty, "SurfaceRaisedBrush");
            BindResource(popupCard, Border.BorderBrushProperty, "HairlineBrush");
            ((ResourceDictionary)popupCard.Resources).AddDeferred("TagCheck", _ => CreateCheckBoxTheme());
            // The card becomes the popup's only child. Every style added next is scoped to the
            // card, so it touches only controls inside the popup.
            presetPopup.Child = popupCard;

            // Inside the ListBox named PresetList, any TextBlock with the "label" class under the
            // selected item is drawn in the accent brush, so the chosen visual's name stands out.
            var selectedLabel = new Style(x => x.OfType<ListBox>().Name("PresetList").Descendant()
                .OfType<ListBoxItem>().Class(":selected").Descendant().OfType<TextBlock>().Class("label"));
            selectedLabel.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("AccentBrush")));
            popupCard.Styles.Add(selectedLabel);

            // The base look for any path with the "star" class: a faint outline and a transparent
            // fill.
            var star = new Style(x => x.OfType<Path>().Class("star"));
            star.Setters.Add(new Setter(Shape.StrokeProperty, new DynamicResourceExtension("FaintLineBrush")));
            star.Setters.Add(new Setter(Shape.FillProperty, Brushes.Transparent));
            popupCard.Styles.Add(star);

            // A path with both the "star" and "favorite" classes gets an accent outline and fill.
            // It is added after the plain star style, so its setters win when both styles match
            // the same path.
            var favoriteStar = new Style(x => x.OfType<Path>().Class("star").Class("favorite"));
            favoriteStar.Setters.Add(new Setter(Shape.StrokeProperty, new DynamicResourceExtension("AccentBrush")));
            favoriteStar.Setters.Add(new Setter(Shape.FillProperty, new DynamicResourceExtension("AccentBrush")));
            popupCard.Styles.Add(favoriteStar);

            // Folder rows in the list lose their item padding and margin and cannot take keyboard
            // focus. Focus moves between visuals instead of stopping on folder rows.
            var folderItem = new Style(x => x.OfType<ListBox>().Name("PresetList").Descendant()
                .OfType<ListBoxItem>().Class("folder"));
            folderItem.Setters.Add(new Setter(TemplatedControl.PaddingProperty, new Thickness(0)));
            folderItem.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0)));
            folderItem.Setters.Add(new Setter(InputElement.FocusableProperty, false));
            popupCard.Styles.Add(folderItem);

            // These two styles reach into the item template's PART_ContentPresenter. They clear
            // the hover and selection backgrounds on folder rows, so a folder row is never
            // highlighted as if it were a chosen visual.
            var folderHover = new Style(x => x.OfType<ListBox>().Name("PresetList").Descendant()
                .OfType<ListBoxItem>().Class("folder").Class(":pointerover").Template()
                .OfType<ContentPresenter>().Name("PART_ContentPresenter"));
            folderHover.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent));
            popupCard.Styles.Add(folderHover);

            var folderSelected = new Style(x => x.OfType<ListBox>().Name("PresetList").Descendant()
                .OfType<ListBoxItem>().Class("folder").Class(":selected").Template()
                .OfType<ContentPresenter>().Name("PART_ContentPresenter"));
            folderSelected.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent));
            popupCard.Styles.Add(folderSelected);

            // The rows are header, hint and a fixed 420 high body. The columns are a 150 wide tag
            // pane and the list, which gets the rest. Worked example: 560 card width minus 2 for
            // the border and 12 for the padding leaves 546 inside, so the list column is 546 - 150
            // = 396 wide.
            var popupGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,420"),
                ColumnDefinitions = new ColumnDefinitions("150,*"),
            };
            popupCard.Child = popupGrid;

            // This header spans both columns. In the DockPanel, the right-docked children are
            // placed in the order they are added, so the list picker sits at the far right, then
            // favorites, then folders. The search grid, added last, fills what is left on the
            // left.
            var popupHeader = new DockPanel { Margin = new Thickness(4, 4, 4, 2) };
            Grid.SetRow(popupHeader, 0);
            Grid.SetColumnSpan(popupHeader, 2);
            popupGrid.Children.Add(popupHeader);

            // This picker button opens the list menu through OnListMenu. Its label starts as "All
            // visuals" and is trimmed at 130 wide, so a long list name cannot crowd out the search
            // box.
            var listPickerButton = Register(scope, new Button
            {
                Name = "ListPickerButton",
                Theme = ResourceOf("PickerButton") as ControlTheme,
                Height = 28,
                Padding = new Thickness(10, 0, 10, 0),
            });
            DockPanel.SetDock(listPickerButton, Dock.Right);
            ToolTip.SetTip(listPickerButton, "Show all visuals, your favorites, or one of your lists");
            listPickerButton.Click += OnListMenu;
            popupHeader.Children.Add(listPickerButton);

            var listPickerStack = new StackPanel { Orientation = Orientation.Horizontal };
            listPickerButton.Content = listPickerStack;
            listPickerStack.Children.Add(Register(scope, new TextBlock
            {
                Name = "ListPickerLabel",
                Text = "All visuals",
                FontSize = 12,
                MaxWidth = 130,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            }));
            // The down chevron follows the label inside the same button.
            listPickerStack.Children.Add(MutedLineIcon("ChevronDownIcon", new Thickness(8, 0, 0, 0)));

            // The favorites filter pill holds a small star and the word "FAVORITES". Clicking it
            // runs OnToggleFavoritesOnly.
            var favoritesOnlyButton = Register(scope, new Button
            {
                Name = "FavoritesOnlyButton",
                Theme = ResourceOf("PillButton") as ControlTheme,
                Margin = new Thickness(0, 0, 6, 0),
            });
            DockPanel.SetDock(favoritesOnlyButton, Dock.Right);
            ToolTip.SetTip(favoritesOnlyButton, "Show only your favorite visuals");
            favoritesOnlyButton.Click += OnToggleFavoritesOnly;
            popupHeader.Children.Add(favoritesOnlyButton);

            var favoritesOnlyStack = new StackPanel { Orientation = Orientation.Horizontal };
            favoritesOnlyButton.Content = favoritesOnlyStack;
            // The star geometry is scaled uniformly into 11 by 11 with round joins. It is
            // registered as FavoritesOnlyIcon so its look can be changed by name.
            favoritesOnlyStack.Children.Add(Register(scope, new Path
            {
                Name = "FavoritesOnlyIcon",
                Data = ResourceOf("StarIcon") as Geometry,
                StrokeThickness = 1.2,
                StrokeJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent,
                Width = 11,
                Height = 11,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            }));
            favoritesOnlyStack.Children.Add(new TextBlock
            {
                Text = "FAVORITES",
                VerticalAlignment = VerticalAlignment.Center,
            });

            // The "FOLDERS" pill toggles grouping by family through OnToggleGroupFamilies.
            var groupFamiliesButton = Register(scope, new Button
            {
                Name = "GroupFamiliesButton",
                Theme = ResourceOf("PillButton") as ControlTheme,
                Margin = new Thickness(0, 0, 6, 0),
                Content = "FOLDERS",
            });
            DockPanel.SetDock(groupFamiliesButton, Dock.Right);
            ToolTip.SetTip(groupFamiliesButton, "Show or hide the family folders");
            groupFamiliesButton.Click += OnToggleGroupFamilies;
            popupHeader.Children.Add(groupFamiliesButton);

            // The search box and its clear button share this grid's single cell, so the clear
            // button is drawn on top of the box's right end.
            var searchGrid = new Grid { Margin = new Thickness(0, 0, 8, 0) };
            popupHeader.Children.Add(searchGrid);

            // Setting both ContextFlyout and ContextMenu to null removes the text box's default
            // right-click menu. Typing is reported through OnSearchChanged.
            var searchBox = Register(scope, new TextBox
            {
                Name = "SearchBox",
                Theme = ResourceOf("SearchInput") as ControlTheme,
                Watermark = "Search by name, family, or tag",
                ContextFlyout = null,
                ContextMenu = null,
            });
            ToolTip.SetTip(searchBox, "Type to find visuals by name, family, or tag. Return shows the first one, Esc clears the search.");
            searchBox.TextChanged += OnSearchChanged;
            searchGrid.Children.Add(searchBox);

            // Starts hidden and is right-aligned 3 pixels in from the box's edge, overlapping the
            // search text area. Clicking it runs OnClearSearch.
            var clearSearchButton = Register(scope, new Button
            {
                Name = "ClearSearchButton",
                Theme = ResourceOf("IconButton") as ControlTheme,
                Width = 22,
                Height = 22,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 3, 0),
                IsVisible = false,
                Content = IconPath("CaptionIcon", "CloseIcon"),
            });
            ToolTip.SetTip(clearSearchButton, "Clear the search (Esc)");
            clearSearchButton.Click += OnClearSearch;
            searchGrid.Children.Add(clearSearchButton);

            // This hint spans both columns in row 1 and starts hidden, so that Auto row takes no
            // height until the hint is shown.
            var listHint = Register(scope, new TextBlock
            {
                Name = "ListHint",
                Theme = ResourceOf("OptionHint") as ControlTheme,
                Margin = new Thickness(12, 4, 12, 6),
                IsVisible = false,
            });
            Grid.SetRow(listHint, 1);
            Grid.SetColumnSpan(listHint, 2);
            popupGrid.Children.Add(listHint);

            // Tags column
            var tagPane = new Border
            {
                Margin = new Thickness(0, 4, 6, 0),
                Padding = new Thickness(0, 0, 6, 0),
                BorderThickness = new Thickness(0, 0, 1, 0),
            };
            // A right border only, 1 pixel wide, draws the dividing line between the tag column
            // and the list column.
            Grid.SetRow(tagPane, 2);
            Grid.SetColumn(tagPane, 0);
            BindResource(tagPane, Border.BorderBrushProperty, "HairlineBrush");
            popupGrid.Children.Add(tagPane);

            // The header is docked top and the hint bottom. The ScrollViewer is added last, so it
            // fills the height between them.
            var tagDock = new DockPanel();
            tagPane.Child = tagDock;

            var tagHeader = new DockPanel { Margin = new Thickness(6, 2, 0, 4), Height = 24 };
            DockPanel.SetDock(tagHeader, Dock.Top);
            tagDock.Children.Add(tagHeader);

            // The "CLEAR" pill starts hidden and, when clicked, runs OnClearTags.
            var clearTagsButton = Register(scope, new Button
            {
                Name = "ClearTagsButton",
                Theme = ResourceOf("PillButton") as ControlTheme,
                Height = 22,
                Padding = new Thickness(8, 0, 8, 0),
                Content = "CLEAR",
                IsVisible = false,
            });
            DockPanel.SetDock(clearTagsButton, Dock.Right);
            ToolTip.SetTip(clearTagsButton, "Untick every tag and show all the visuals again");
            clearTagsButton.Click += OnClearTags;
            tagHeader.Children.Add(clearTagsButton);

            var tagsTitle = new TextBlock
            {
                Text = "TAGS",
                FontSize = 10,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            BindResource(tagsTitle, TextBlock.ForegroundProperty, "MutedTextBrush");
            tagHeader.Children.Add(tagsTitle);

            // The hint is docked bottom before the scroll viewer is added. If the order were
            // reversed, the scroll viewer would no longer be the last child and would not fill the
            // space that is left.
            var tagHint = Register(scope, new TextBlock
            {
                Name = "TagHint",
                Theme = ResourceOf("OptionHint") as ControlTheme,
                Margin = new Thickness(6, 8, 0, 4),
                Text = "Tick tags to show only the visuals with any of them.",
            });
            DockPanel.SetDock(tagHint, Dock.Bottom);
            tagDock.Children.Add(tagHint);

            // Horizontal scrolling is off, so tag rows are measured to the pane's width. Vertical
            // scrolling appears only when the tags overflow the 420 high body.
            tagDock.Children.Add(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = Register(scope, new ItemsControl
                {
                    Name = "TagList",
                    ItemTemplate = new FuncDataTemplate<VisualTag>((_, _) => BuildTagItem()),
                }),
            });

            // Visuals column
            var listPane = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            // The list column has a header docked at the top. The list, added last, fills the
            // rest.
            Grid.SetRow(listPane, 2);
            Grid.SetColumn(listPane, 1);
            popupGrid.Children.Add(listPane);

            // The right-docked children are placed in the order they are added: expand all at the
            // far right, then collapse all, then the count. The sort button is added last and
            // fills what remains, but its left alignment keeps it at its own width.
            var listHeader = new DockPanel { Margin = new Thickness(4, 2, 4, 4), Height = 24 };
            DockPanel.SetDock(listHeader, Dock.Top);
            listPane.Children.Add(listHeader);

            // This pill opens every folder through OnExpandAllFamilies.
            var expandAllButton = Register(scope, new Button
            {
                Name = "ExpandAllButton",
                Theme = ResourceOf("PillButton") as ControlTheme,
                Height = 22,
                Padding = new Thickness(8, 0, 8, 0),
                Content = "EXPAND ALL",
            });
            DockPanel.SetDock(expandAllButton, Dock.Right);
            ToolTip.SetTip(expandAllButton, "Open every folder");
            expandAllButton.Click += OnExpandAllFamilies;
            listHeader.Children.Add(expandAllButton);

            // This pill closes every folder through OnCollapseAllFamilies. Its right margin of 6
            // spaces it from the expand button.
            var collapseAllButton = Register(scope, new Button
            {
                Name = "CollapseAllButton",
                Theme = ResourceOf("PillButton") as ControlTheme,
                Height = 22,
                Padding = new Thickness(8, 0, 8, 0),
                Margin = new Thickness(0, 0, 6, 0),
                Content = "COLLAPSE ALL",
            });
            DockPanel.SetDock(collapseAllButton, Dock.Right);
            ToolTip.SetTip(collapseAllButton, "Close every folder");
            collapseAllButton.Click += OnCollapseAllFamilies;
            listHeader.Children.Add(collapseAllButton);

            // The count text is named VisualCount so code can fill it in. Its 10 pixel right
            // margin separates it from the collapse button.
            var visualCount = Register(scope, new TextBlock
            {
                Name = "VisualCount",
                Margin = new Thickness(0, 0, 10, 0),
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
            });
            DockPanel.SetDock(visualCount, Dock.Right);
            BindResource(visualCount, TextBlock.ForegroundProperty, "MutedTextBrush");
            listHeader.Children.Add(visualCount);

            // The sort button opens its menu through OnSortMenu. It shows the current order label
            // between a sort icon and a down chevron.
            var sortButton = Register(scope, new Button
            {
                Name = "SortButton",
                Theme = ResourceOf("PickerButton") as ControlTheme,
                Height = 24,
                Padding = new Thickness(8, 0, 8, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
            });
            ToolTip.SetTip(sortButton, "Change the order");
            sortButton.Click += OnSortMenu;
            listHeader.Children.Add(sortButton);

            var sortStack = new StackPanel { Orientation = Orientation.Horizontal };
            sortButton.Content = sortStack;
            sortStack.Children.Add(MutedLineIcon("SortIcon", new Thickness(0, 0, 8, 0)));
            sortStack.Children.Add(Register(scope, new TextBlock
            {
                Name = "SortLabel",
                Text = "A to Z",
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
            }));
            sortStack.Children.Add(MutedLineIcon("ChevronDownIcon", new Thickness(8, 0, 0, 0)));

            // The list has a transparent background and no border, so it blends into the card.
            // Keys pressed in it go to OnPresetListKeyDown.
            var presetList = Register(scope, new ListBox
            {
                Name = "PresetList",
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
            });
            // Turning horizontal scrolling off makes items measure to the list's width instead of
            // growing without limit.
            ScrollViewer.SetHorizontalScrollBarVisibility(presetList, ScrollBarVisibility.Disabled);
            presetList.KeyDown += OnPresetListKeyDown;
            // Items are matched to templates by their runtime type. VisualFamilyFolder items get a
            // folder expander and VisualChoice items get a preset header, so the list can mix both
            // kinds. Each template builds a fresh control and ignores its arguments.
            presetList.DataTemplates.Add(new FuncDataTemplate<VisualFamilyFolder>((_, _) => BuildFolderExpander()));
            presetList.DataTemplates.Add(new FuncDataTemplate<VisualChoice>((_, _) => BuildPresetHeader()));
            listPane.Children.Add(presetList);

            // Right-hand controls
            var barRightControls = Register(scope, new StackPanel
            {
                Name = "BarRightControls",
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            });
            // The right-hand controls sit in column 2, right-aligned, so they hug the bar's right
            // edge. Their width does not move the centred stack.
            Grid.SetColumn(barRightControls, 2);
            bottomBar.Children.Add(barRightControls);

            // A toggle button that runs OnToggleFavorite. Its star icon is set as content below.
            var favoriteButton = Register(scope, new ToggleButton
            {
                Name = "FavoriteButton",
                Theme = ResourceOf("PanelToggle") as ControlTheme,
                Padding = new Thickness(8, 0, 8, 0),
            });
            ToolTip.SetTip(favoriteButton, "Make this visual a favorite (F)");
            favoriteButton.Click += OnToggleFavorite;
            barRightControls.Children.Add(favoriteButton);

            // A 14 by 14 star with a transparent fill set here. Its outline colour is bound rather
            // than set.
            var favoriteIcon = Register(scope, new Path
            {
                Name = "FavoriteIcon",
                Data = ResourceOf("StarIcon") as Geometry,
                StrokeThickness = 1.3,
                StrokeJoin = PenLineJoin.Round,
                Fill = Brushes.Transparent,
                Width = 14,
                Height = 14,
                Stretch = Stretch.Uniform,
            });
            // The stroke follows the Foreground of the nearest ToggleButton above the icon. The
            // star therefore takes whatever foreground the toggle's theme gives it for each state.
            favoriteIcon.Bind(Shape.StrokeProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ToggleButton) },
            });
            favoriteButton.Content = favoriteIcon;

            // The auto-change pill uses the accent brush for its foreground, bound dynamically.
            // Clicking it runs OnToggleAutoCycle.
            var autoCycleButton = Register(scope, new Button
            {
                Name = "AutoCycleButton",
                Theme = ResourceOf("PillButton") as ControlTheme,
                Margin = new Thickness(6, 0, 0, 0),
            });
            BindResource(autoCycleButton, TemplatedControl.ForegroundProperty, "AccentBrush");
            autoCycleButton.Click += OnToggleAutoCycle;
            barRightControls.Children.Add(autoCycleButton);

            var autoCycleStack = new StackPanel { Orientation = Orientation.Horizontal };
            autoCycleButton.Content = autoCycleStack;
            // This icon's stroke is 1.4 thick.
            var autoChangeIcon = IconPath("LineIcon", "AutoChangeIcon");
            autoChangeIcon.StrokeThickness = 1.4;
            autoCycleStack.Children.Add(autoChangeIcon);
            // The label starts as "AUTO · 25s" and is registered as AutoCycleText so code can
            // rewrite it.
            autoCycleStack.Children.Add(Register(scope, new TextBlock
            {
                Name = "AutoCycleText",
                Text = "AUTO · 25s",
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            }));

            // A narrow 22 by 26 button right after the Auto pill, with only a 1 pixel gap, opens
            // the interval menu through OnAutoCycleIntervalMenu.
            var autoCycleIntervalButton = Register(scope, new Button
            {
                Name = "AutoCycleIntervalButton",
                Theme = ResourceOf("IconButton") as ControlTheme,
                Width = 22,
                Height = 26,
                Margin = new Thickness(1, 0, 6, 0),
                Content = IconPath("LineIcon", "ChevronUpIcon"),
            });
            ToolTip.SetTip(autoCycleIntervalButton, "How often Auto changes the visual");
            autoCycleIntervalButton.Click += OnAutoCycleIntervalMenu;
            barRightControls.Children.Add(autoCycleIntervalButton);

            // This button switches fullscreen through OnToggleFullscreen. Its tooltip lists the
            // shortcut keys.
            var fullscreenButton = Register(scope, new Button
            {
                Name = "FullscreenButton",
                Theme = ResourceOf("IconButton") as ControlTheme,
                Width = 32,
                Height = 32,
                Content = IconPath("LineIcon", "FullscreenIcon"),
            });
            ToolTip.SetTip(fullscreenButton, "Fullscreen visuals (⌃⌘F, Esc to exit)");
            fullscreenButton.Click += OnToggleFullscreen;
            barRightControls.Children.Add(fullscreenButton);

            // The scope is attached only now, after every Register call above, so name lookups
            // from the window see the finished set of controls.
            NameScope.SetNameScope(this, scope);
            // Completing the scope marks it as finished. Every Register call therefore has to come
            // before this line.
            scope.Complete();
        }
    }
}
