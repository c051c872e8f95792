using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Path = Avalonia.Controls.Shapes.Path;

namespace Lucent.Mac;

/// <summary>The window's named parts, found in the name scope BuildLayout registers them in.</summary>
public partial class VisualizerWindow
{
    private Border Frame => this.FindControl<Border>("Frame")!;
    private Grid WindowRoot => this.FindControl<Grid>("WindowRoot")!;
    private Grid TitleBar => this.FindControl<Grid>("TitleBar")!;
    private TextBlock VisualizerStatus => this.FindControl<TextBlock>("VisualizerStatus")!;
    private TextBlock FrameRateText => this.FindControl<TextBlock>("FrameRateText")!;
    private Button MaximizeButton => this.FindControl<Button>("MaximizeButton")!;
    private Path MaximizeIcon => this.FindControl<Path>("MaximizeIcon")!;
    private Border VisualizerFrame => this.FindControl<Border>("VisualizerFrame")!;
    private Border ElsewhereBar => this.FindControl<Border>("ElsewhereBar")!;
    private Button PlayHereButton => this.FindControl<Button>("PlayHereButton")!;
    private TextBlock ElsewhereText => this.FindControl<TextBlock>("ElsewhereText")!;
    private Grid BottomBar => this.FindControl<Grid>("BottomBar")!;
    private Button PreviousButton => this.FindControl<Button>("PreviousButton")!;
    private Button PresetPickerButton => this.FindControl<Button>("PresetPickerButton")!;
    private TextBlock PresetName => this.FindControl<TextBlock>("PresetName")!;
    private Popup PresetPopup => this.FindControl<Popup>("PresetPopup")!;
    private Button ListPickerButton => this.FindControl<Button>("ListPickerButton")!;
    private TextBlock ListPickerLabel => this.FindControl<TextBlock>("ListPickerLabel")!;
    private Button FavoritesOnlyButton => this.FindControl<Button>("FavoritesOnlyButton")!;
    private Path FavoritesOnlyIcon => this.FindControl<Path>("FavoritesOnlyIcon")!;
    private Button GroupFamiliesButton => this.FindControl<Button>("GroupFamiliesButton")!;
    private TextBox SearchBox => this.FindControl<TextBox>("SearchBox")!;
    private Button ClearSearchButton => this.FindControl<Button>("ClearSearchButton")!;
    private TextBlock ListHint => this.FindControl<TextBlock>("ListHint")!;
    private Button ClearTagsButton => this.FindControl<Button>("ClearTagsButton")!;
    private TextBlock TagHint => this.FindControl<TextBlock>("TagHint")!;
    private ItemsControl TagList => this.FindControl<ItemsControl>("TagList")!;
    private Button ExpandAllButton => this.FindControl<Button>("ExpandAllButton")!;
    private Button CollapseAllButton => this.FindControl<Button>("CollapseAllButton")!;
    private TextBlock VisualCount => this.FindControl<TextBlock>("VisualCount")!;
    private Button SortButton => this.FindControl<Button>("SortButton")!;
    private TextBlock SortLabel => this.FindControl<TextBlock>("SortLabel")!;
    private ListBox PresetList => this.FindControl<ListBox>("PresetList")!;
    private StackPanel BarRightControls => this.FindControl<StackPanel>("BarRightControls")!;
    private ToggleButton FavoriteButton => this.FindControl<ToggleButton>("FavoriteButton")!;
    private Path FavoriteIcon => this.FindControl<Path>("FavoriteIcon")!;
    private Button AutoCycleButton => this.FindControl<Button>("AutoCycleButton")!;
    private TextBlock AutoCycleText => this.FindControl<TextBlock>("AutoCycleText")!;
    private Button AutoCycleIntervalButton => this.FindControl<Button>("AutoCycleIntervalButton")!;
    private Button FullscreenButton => this.FindControl<Button>("FullscreenButton")!;
}
