using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Lucent.Core;
using System.Collections.Generic;
using System.Globalization;

namespace Lucent.Mac;

public partial class EqualizerWindow : Window
{
    // One labelled slider per equalizer band. Created once from Equalizer.CenterFrequencies.
    private readonly List<EqualizerBand> _bands = [];

    public EqualizerWindow()
    {
        // This must run before the loop, because CreateBand adds to BandsPanel, which is only set
        // up by the loaded markup.
        InitializeComponent();
        // Bands appear left to right in the order of Equalizer.CenterFrequencies, one per entry.
        foreach (var freq in Equalizer.CenterFrequencies)
            _bands.Add(CreateBand(freq));
    }

    // Adds a labelled slider for one band to the band row.
    private EqualizerBand CreateBand(double frequencyHz)
    {
        var slider = new Slider();
        var label = new TextBlock
        {
            Text = FormatFrequency(frequencyHz),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0),
            FontSize = 13,
        };
        // The slider goes above its label, which is why the label has a top margin of 4.
        BandsPanel.Children.Add(new StackPanel { Children = { slider, label } });
        return new EqualizerBand(frequencyHz, slider, label);
    }

    // Renders a center frequency compactly: 60, 250, 1k, 4k, 16k.
    private static string FormatFrequency(double hz) =>
        hz >= 1000 ? $"{hz / 1000}k" : hz.ToString(CultureInfo.InvariantCulture);
}
