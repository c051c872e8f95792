/*
 * Builds the header row for one preset folder as an Expander whose header is a DockPanel. The
 * expander, buttons and text blocks are all bound to properties of whatever item becomes the
 * DataContext (IsExpanded, IsMilkDrop, IsAvs, ItemCount and Name), so the control keeps no folder
 * state of its own. Clicks on the import buttons go to the window's import handlers for the
 * matching folder type.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Lucent.Mac.Windows;

namespace Lucent.Mac;

public partial class VisualizerWindow : ToolWindow
{
    /// <summary>
    /// Builds an expandable preset folder whose header shows the folder name, item count and import buttons.
    /// </summary>
    Control BuildFolderExpander()
    {
        var expander = new Expander
        {
            Theme = this.FindResource("FolderExpander") as ControlTheme
        };
        // Expansion state is read from the item's IsExpanded property rather than held only on the
        // control.
        expander.Bind(Expander.IsExpandedProperty, new Binding("IsExpanded"));
        expander.HorizontalAlignment = HorizontalAlignment.Stretch;

        var dockPanel = new DockPanel();
        expander.Header = dockPanel;

        var milkDropImportButton = new Button();
        // Children docked Right are placed from the right edge inward in insertion order, so this
        // button sits rightmost, then the AVS button, then the count.
        dockPanel.Children.Add(milkDropImportButton);
        DockPanel.SetDock(milkDropImportButton, Dock.Right);
        milkDropImportButton.Theme = this.FindResource("PillButton") as ControlTheme;
        milkDropImportButton.Height = 20.0;
        milkDropImportButton.Padding = new Thickness(8.0, 0.0, 8.0, 0.0);
        milkDropImportButton.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
        milkDropImportButton.Content = "IMPORT";
        // Visibility comes from the folder's IsMilkDrop flag, so this button appears only on
        // folders that report that flag.
        milkDropImportButton.Bind(IsVisibleProperty, new Binding("IsMilkDrop"));
        ToolTip.SetTip(milkDropImportButton, "Add MilkDrop presets of your own");
        milkDropImportButton.AddHandler(Button.ClickEvent, OnImportIntoMilkDropFolder, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var avsImportButton = new Button();
        dockPanel.Children.Add(avsImportButton);
        DockPanel.SetDock(avsImportButton, Dock.Right);
        avsImportButton.Theme = this.FindResource("PillButton") as ControlTheme;
        avsImportButton.Height = 20.0;
        avsImportButton.Padding = new Thickness(8.0, 0.0, 8.0, 0.0);
        avsImportButton.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);
        avsImportButton.Content = "IMPORT";
        avsImportButton.Bind(IsVisibleProperty, new Binding("IsAvs"));
        ToolTip.SetTip(avsImportButton, "Add AVS presets of your own");
        avsImportButton.AddHandler(Button.ClickEvent, OnImportIntoAvsFolder, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var countBlock = new TextBlock();
        dockPanel.Children.Add(countBlock);
        DockPanel.SetDock(countBlock, Dock.Right);
        countBlock.Bind(TextBlock.TextProperty, new Binding("ItemCount"));
        countBlock.FontSize = 11.0;
        countBlock.Margin = new Thickness(8.0, 0.0, 2.0, 0.0);
        countBlock.VerticalAlignment = VerticalAlignment.Center;
        // A resource observable is used instead of a one-time lookup so the brush updates if the
        // FaintTextBrush resource changes, for example on a theme switch.
        countBlock.Bind(TextBlock.ForegroundProperty, countBlock.GetResourceObservable("FaintTextBrush"));

        var nameBlock = new TextBlock();
        // Added last and left undocked, so with the DockPanel's default LastChildFill it takes the
        // width that remains. That bounded width is what lets the ellipsis trimming below shorten
        // long names.
        dockPanel.Children.Add(nameBlock);
        nameBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
        nameBlock.FontSize = 12.0;
        nameBlock.FontWeight = FontWeight.SemiBold;
        nameBlock.TextTrimming = TextTrimming.CharacterEllipsis;
        nameBlock.VerticalAlignment = VerticalAlignment.Center;
        nameBlock.Bind(TextBlock.ForegroundProperty, nameBlock.GetResourceObservable("MutedTextBrush"));

        return expander;
    }
}
