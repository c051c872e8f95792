/*
 * Builds a read-only track details window from a JSON snapshot string. ForSnapshot parses the
 * string and passes its root element to the private constructor, which lays out a five-row grid:
 * cover art, a title and artist header, a scrolling list of metadata fields, an optional comments
 * box, and a Copy All bar. Json returns a string property's value, or "" when the property is
 * missing or not a string. AddField drops empty values, so a missing key leaves no row at all.
 * While the window is open it reapplies its highlight colours whenever the theme changes.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;

namespace Lucent.Mac;

public partial class TrackInfoWindow : Window
{
    private TrackInfoWindow(JsonElement root)
    {
        // The window title falls back to "Track Info" when the snapshot has no title key or its
        // value is JSON null.
        Title = (root.TryGetProperty("title", out var title) ? title.GetString() : null) ?? "Track Info";
        if (WindowIconLoader.TryLoadApplicationIcon(
            AppContext.BaseDirectory, out var windowIcon, out _))
        {
            Icon = new WindowIcon(windowIcon);
        }
        Width = 650;
        Height = 700;
        MinWidth = 500;
        MinHeight = 400;
        CanResize = true;
        BorderThickness = new Thickness(0);

        Classes.Add("editor-window");
        Background = Theme.WindowGradient;
        RuntimeStyles.ApplyProperties(this, WindowHighlightProperties);

        // Disable macOS traffic light buttons
        MacWindowChrome.SetTrafficLightsVisibility(this, false);
        // Unsubscribing on Closing stops ThemeChanged from calling OnThemeChanged once the window
        // has closed.
        Closing += (_, _) => Theme.ThemeChanged -= OnThemeChanged;
        Theme.ThemeChanged += OnThemeChanged;

        var root2 = new Grid();
        // The rows are 0 art, 1 header, 2 fields, 3 comments and 4 button bar. Only the fields row
        // is star-sized, so it takes the leftover height and its ScrollViewer scrolls. Row 3 is
        // Auto and collapses to nothing when no comments panel is added.
        root2.RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto");

        // Cover art
        var artPanel = new Border
        {
            Width = 160,
            Height = 160,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 24, 0, 12),
            Background = Theme.PillBackground,
        };
        // Binding the corner radius as a dynamic resource lets it follow later changes to the
        // LargeControlCorner resource.
        artPanel[~Border.CornerRadiusProperty] = new DynamicResourceExtension("LargeControlCorner");
        if (root.TryGetProperty("albumArtPath", out var art) && art.ValueKind == JsonValueKind.String)
        {
            var path = art.GetString();
            // An image is shown only when the path is a non-empty string naming a file that exists
            // on disk.
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                artPanel.Child = new Image { Stretch = Stretch.UniformToFill, Source = ImageLoader.LoadBitmap(path) };
            }
        }
        // Without a usable image, a note glyph fills the same 160×160 box, so the layout does not
        // shift.
        if (artPanel.Child == null)
            artPanel.Child = new TextBlock { Text = "♪", Foreground = Theme.TextSecondaryBrush, FontSize = 48,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };

        Grid.SetRow(artPanel, 0);
        root2.Children.Add(artPanel);

        // Title + artist
        var header = new StackPanel { Margin = new Thickness(24, 0, 24, 20) };
        header.Children.Add(new TextBlock
        {
            Text = Json(root, "title"), FontSize = 18, FontWeight = FontWeight.Bold,
            Foreground = Theme.TextBrush, TextWrapping = TextWrapping.Wrap,
            Tag = "max-lines:3", MaxLines = 3,
        });
        header.Children.Add(new TextBlock
        {
            Text = Json(root, "artist"), FontSize = 14, Foreground = Theme.TextSecondaryBrush,
            TextWrapping = TextWrapping.Wrap, Tag = "max-lines:2", MaxLines = 2, Margin = new Thickness(0, 4, 0, 0),
        });
        Grid.SetRow(header, 1);
        root2.Children.Add(header);

        // Metadata fields
        var fieldsPanel = new StackPanel { Margin = new Thickness(24, 0, 24, 16) };
        // Each value must be a JSON string for Json to return it. A key holding a number, such as
        // "year": 2001, gives "" and so produces no row.
        AddField(fieldsPanel, "Album", Json(root, "album"));
        AddField(fieldsPanel, "Year", Json(root, "year"));
        AddField(fieldsPanel, "Genres", Json(root, "genres"));
        AddField(fieldsPanel, "Bitrate", Json(root, "bitrate"));
        AddField(fieldsPanel, "Sample Rate", Json(root, "sampleRate"));
        AddField(fieldsPanel, "Channels", Json(root, "channels"));
        AddField(fieldsPanel, "File Type", Json(root, "fileType"));
        AddField(fieldsPanel, "Source", Json(root, "sourceInfo"));

        // Only string entries are kept; null entries are skipped. For example ["a", null, "b"]
        // shows "a, b", and an array with no strings adds no Tag Source row.
        if (root.TryGetProperty("metadataSource", out var ms) && ms.ValueKind == JsonValueKind.Array)
        {
            var sources = new List<string>();
            foreach (var s in ms.EnumerateArray()) if (s.GetString() is { } ss) sources.Add(ss);
            if (sources.Count > 0) AddField(fieldsPanel, "Tag Source", string.Join(", ", sources));
        }

        var sv = new ScrollViewer { VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };
        sv.Content = fieldsPanel;
        Grid.SetRow(sv, 2);
        root2.Children.Add(sv);

        // Comments
        var comments = Json(root, "comments");
        // The comments panel is added only when the snapshot has a non-empty comments string.
        if (!string.IsNullOrEmpty(comments))
        {
            var commentPanel = new StackPanel { Margin = new Thickness(24, 0, 24, 16) };
            commentPanel.Children.Add(new TextBlock
            {
                Text = "COMMENTS", FontSize = 11, FontWeight = FontWeight.SemiBold,
                Foreground = Theme.TextMutedBrush, Margin = new Thickness(0, 0, 0, 4),
            });
            // A read-only TextBox is used here so the comment can be selected and copied but not
            // edited. Its height stays between 80 and 160, and longer text scrolls inside it.
            commentPanel.Children.Add(new TextBox
            {
                Text = comments, IsReadOnly = true,
                FontSize = 12, Foreground = Theme.TextSecondaryBrush,
                Background = Theme.InputBackground, BorderThickness = new Thickness(0),
                AcceptsReturn = true,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                MinHeight = 80, MaxHeight = 160,
            });
            Grid.SetRow(commentPanel, 3);
            root2.Children.Add(commentPanel);
        }

        // Bottom: Copy All
        var bottomBar = new Grid { Margin = new Thickness(24, 0, 24, 16) };
        // Column 1 is star-sized and pushes the button in column 2 to the right edge. Column 0 is
        // left empty.
        bottomBar.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");

        var copyBtn = MakePillButton("Copy All", Theme.TextMutedBrush);
        // The values are copied out of the snapshot now, because the JsonDocument is disposed
        // once the constructor returns.
        var copyTitle = Json(root, "title");
        var copyArtist = Json(root, "artist");
        var copyAlbum = Json(root, "album");
        copyBtn.Click += (_, _) =>
        {
            // Copy All copies the track from the snapshot this window was built from, whatever is
            // playing when the button is clicked.
            // Copies three lines: title, artist and album. Empty parts still leave their line
            // breaks, for example "Song\n\nAlbum".
            CrossPlatformClipboard.SetText($"{copyTitle}\n{copyArtist}\n{copyAlbum}");
        };
        Grid.SetColumn(copyBtn, 2);
        bottomBar.Children.Add(copyBtn);

        Grid.SetRow(bottomBar, 4);
        root2.Children.Add(bottomBar);

        Content = root2;
    }

    /// <summary>
    /// Reapplies the same highlight mapping the constructor set, so the window picks up the new
    /// theme's colours.
    /// </summary>
    private void OnThemeChanged(object? sender, EventArgs e) =>
        RuntimeStyles.ApplyProperties(this, WindowHighlightProperties);

    /// <summary>
    /// The getter builds a new dictionary on every access, mapping each property key to the theme
    /// colour token it should use.
    /// </summary>
    private static Dictionary<string, ThemeColorToken> WindowHighlightProperties => new()
    {
        ["Foreground"] = ThemeColorToken.Text,
        ["Background"] = ThemeColorToken.Background,
        ["Highlight/BorderBrush"] = ThemeColorToken.AccentText,
        ["Primary/Foreground"] = ThemeColorToken.Accent
    };

    // --- Static factory ----
    public static TrackInfoWindow ForSnapshot(string? snapshotJson)
    {
        try
        {
            // A null snapshot is treated as an empty object, so the window shows only defaults.
            // The using disposes the document as soon as the constructor returns.
            using var doc = JsonDocument.Parse(snapshotJson ?? "{}");
            return new TrackInfoWindow(doc.RootElement);
        }
        catch (JsonException)
        {
            // Malformed JSON also gives a default window: the "Track Info" title, placeholder art,
            // no fields, no comments, and Copy All copying two bare line breaks.
            using var empty = JsonDocument.Parse("{}");
            return new TrackInfoWindow(empty.RootElement);
        }
    }

    // --- Helpers ---

    internal static string Json(JsonElement e, string key) =>
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static void AddField(StackPanel panel, string label, string? value)
    {
        // Null or empty values are skipped, so a label never appears without its value.
        if (string.IsNullOrEmpty(value)) return;
        // Each field is a small vertical stack: the label on top, the value below it, and 10 units
        // of space after.
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Vertical, Margin = new Thickness(0, 0, 0, 10) };
        // The label is upper-cased with invariant rules, so "Sample Rate" shows as "SAMPLE RATE"
        // in every culture.
        row.Children.Add(new TextBlock
        {
            Text = label.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeight.SemiBold,
            Foreground = Theme.TextMutedBrush, Margin = new Thickness(0, 0, 0, 2),
        });
        row.Children.Add(new TextBlock
        {
            Text = value, FontSize = 13, Foreground = Theme.TextSecondaryBrush,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        });
        // Rows are appended in call order, so the field order on screen follows the order of the
        // AddField calls.
        panel.Children.Add(row);
    }
}
