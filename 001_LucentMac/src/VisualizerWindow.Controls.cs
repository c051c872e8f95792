using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Lucent.Mac.Windows;

namespace Lucent.Mac;

/// <summary>The named parts BuildLayout registers in the window's name scope, found by their names.</summary>
public partial class VisualizerWindow : ToolWindow
{
    private T Part<T>(string name) where T : Control => this.FindControl<T>(name)!;

    internal Border Frame => Part<Border>(nameof(Frame));
    internal Grid WindowRoot => Part<Grid>(nameof(WindowRoot));
    internal Grid TitleBar => Part<Grid>(nameof(TitleBar));
    internal TextBlock VisualizerStatus => Part<TextBlock>(nameof(VisualizerStatus));
    internal TextBlock FrameRateText => Part<TextBlock>(nameof(FrameRateText));
    internal Button MaximizeButton => Part<Button>(nameof(MaximizeButton));
    internal Path MaximizeIcon => Part<Path>(nameof(MaximizeIcon));
    internal Border VisualizerFrame => Part<Border>(nameof(VisualizerFrame));
    internal Border ElsewhereBar => Part<Border>(nameof(ElsewhereBar));
    internal Button PlayHereButton => Part<Button>(nameof(PlayHereButton));
    internal TextBlock ElsewhereText => Part<TextBlock>(nameof(ElsewhereText));
    internal Grid BottomBar => Part<Grid>(nameof(BottomBar));
    internal Button PreviousButton => Part<Button>(nameof(PreviousButton));
    internal Button PresetPickerButton => Part<Button>(nameof(PresetPickerButton));
    internal TextBlock PresetName => Part<TextBlock>(nameof(PresetName));
    internal Popup PresetPopup => Part<Popup>(nameof(PresetPopup));
    internal Button ListPickerButton => Part<Button>(nameof(ListPickerButton));
    internal TextBlock ListPickerLabel => Part<TextBlock>(nameof(ListPickerLabel));
    internal Button FavoritesOnlyButton => Part<Button>(nameof(FavoritesOnlyButton));
    internal Path FavoritesOnlyIcon => Part<Path>(nameof(FavoritesOnlyIcon));
    internal Button GroupFamiliesButton => Part<Button>(nameof(GroupFamiliesButton));
    internal TextBox SearchBox => Part<TextBox>(nameof(SearchBox));
    internal Button ClearSearchButton => Part<Button>(nameof(ClearSearchButton));
    internal TextBlock ListHint => Part<TextBlock>(nameof(ListHint));
    internal Button ClearTagsButton => Part<Button>(nameof(ClearTagsButton));
    internal TextBlock TagHint => Part<TextBlock>(nameof(TagHint));
    internal ItemsControl TagList => Part<ItemsControl>(nameof(TagList));
    internal Button ExpandAllButton => Part<Button>(nameof(ExpandAllButton));
    internal Button CollapseAllButton => Part<Button>(nameof(CollapseAllButton));
    internal TextBlock VisualCount => Part<TextBlock>(nameof(VisualCount));
    internal Button SortButton => Part<Button>(nameof(SortButton));
    internal TextBlock SortLabel => Part<TextBlock>(nameof(SortLabel));
    internal ListBox PresetList => Part<ListBox>(nameof(PresetList));
    internal StackPanel BarRightControls => Part<StackPanel>(nameof(BarRightControls));
    internal ToggleButton FavoriteButton => Part<ToggleButton>(nameof(FavoriteButton));
    internal Path FavoriteIcon => Part<Path>(nameof(FavoriteIcon));
    internal Button AutoCycleButton => Part<Button>(nameof(AutoCycleButton));
    internal TextBlock AutoCycleText => Part<TextBlock>(nameof(AutoCycleText));
}
