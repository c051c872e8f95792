/*
 * Builds the window's templates in code instead of XAML: a content template, an items template
 * whose presenter takes its panel from the ItemsControl's ItemsPanel (which WrapItemsPanel can
 * fill), a square thumbnail cell and a wrapping text line. Colours come from
 * DynamicResourceExtension, so they follow resource changes at run time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;

using Lucent.Library;

namespace Lucent.Mac;

public partial class TrackInfoWindow : Window
{
    /// <summary>
    /// The alpha-zero background makes the whole presenter area hit-testable, which a null
    /// background would not.
    /// </summary>
    private static readonly FuncControlTemplate<ContentControl> ContentItemTemplate = new FuncControlTemplate<ContentControl>((owner, scope) =>
        new ContentPresenter
        {
            Name = "PART_ContentPresenter",
            [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
        }.RegisterInNameScope(scope));

    /// <summary>
    /// ItemsControl finds its presenter by the PART_ItemsPresenter name, so it is registered in the
    /// template's name scope.
    /// </summary>
    private static readonly FuncControlTemplate<ItemsControl> ItemsListTemplate = new FuncControlTemplate<ItemsControl>((owner, scope) =>
        new ItemsPresenter
        {
            Name = "PART_ItemsPresenter",
            [!ItemsPresenter.ItemsPanelProperty] = new TemplateBinding(ItemsControl.ItemsPanelProperty),
        }.RegisterInNameScope(scope));

    /// <summary>
    /// Each call builds a new WrapPanel, since a panel can host only one control's items.
    /// </summary>
    private static readonly FuncTemplate<Panel?> WrapItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel());

    /// <summary>
    /// Bindings resolve against the item, so items need Thumbnail and Label properties.
    /// </summary>
    private static readonly FuncDataTemplate<object> ThumbnailTemplate = new FuncDataTemplate<object>((item, scope) =>
    {
        var image = new Image
        {
            [!Image.SourceProperty] = new Binding("Thumbnail"),
            Stretch = Stretch.UniformToFill,
        };
        // High-quality sampling keeps larger images smooth when scaled into the 46-pixel cell.
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
        return new Grid
        {
            Width = 46,
            Height = 46,
            [!ToolTip.TipProperty] = new Binding("Label"),
            Children =
            {
                new Border
                {
                    // Added first, the rounded backdrop sits behind the UniformToFill image that
                    // crops to fill the square.
                    CornerRadius = new CornerRadius(5),
                    [!Border.BackgroundProperty] = new DynamicResourceExtension("SurfaceRaisedBrush"),
                },
                image,
            },
        };
    });

    /// <summary>
    /// The path-less Binding shows the item itself as the text.
    /// </summary>
    private static readonly FuncDataTemplate<object> TextTemplate = new FuncDataTemplate<object>((item, scope) =>
        new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(),
            FontSize = 12,
            Margin = new Thickness(0, 2, 0, 2),
            TextWrapping = TextWrapping.Wrap,
            [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextBrush"),
        });
}
