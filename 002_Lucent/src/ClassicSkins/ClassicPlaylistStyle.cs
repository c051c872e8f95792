using System.Globalization;

namespace Lucent.ClassicSkins;

/// <summary>
/// Colours and font names read from a skin's PLEDIT.TXT - Winamp lets a skin
/// repaint the playlist list. Colour keys are RGB hex, drawn fully opaque; an
/// absent key keeps the defaults.
/// </summary>
public sealed record ClassicPlaylistStyle(
    uint Normal, uint Current, uint NormalBackground, uint SelectedBackground, string Font)
{
    /// <summary>The colours every skin draws the list in unless it overrides.</summary>
    public static ClassicPlaylistStyle Default { get; } =
        new(0xFFB8C4E0u, 0xFF22D3EEu, 0xFF07070Cu, 0xFF2A2350u, "Arial");

    /// <summary>Applies PLEDIT.TXT's key=value lines onto these styles.</summary>
    public static ClassicPlaylistStyle Parse(string text, ClassicPlaylistStyle? defaults = null)
    {
        // Each recognised key builds a new record, so the defaults passed in are never changed and
        // a later key of the same name wins.
        var style = defaults ?? Default;
        foreach (string raw in text.Split('\n'))
        {
            string line = raw.Trim();
            int equals = line.IndexOf('=');
            // Lines with no '=' or with nothing before it, such as section headers and blank
            // lines, are skipped.
            if (equals <= 0) continue;
            string key = line[..equals].Trim(), value = line[(equals + 1)..].Trim();
            // Key names are matched without regard to case; an empty Font value keeps the current
            // font.
            if (key.Equals("Font", StringComparison.OrdinalIgnoreCase))
                style = style with { Font = value.Length == 0 ? style.Font : value };
            else if (Colour(value) is { } parsed)
                style = key.ToLowerInvariant() switch
                {
                    "normal" => style with { Normal = parsed },
                    "current" => style with { Current = parsed },
                    "normalbg" => style with { NormalBackground = parsed },
                    "selectedbg" => style with { SelectedBackground = parsed },
                    _ => style
                };
        }
        return style;
    }

    private static uint? Colour(string value)
    {
        // Only the first six hex digits count, so "#00FF00FF" reads as 00FF00; fewer than six
        // digits or a bad digit leaves the key ignored.
        string hex = value.TrimStart('#');
        return hex.Length >= 6 && uint.TryParse(hex[..6], NumberStyles.HexNumber,
            CultureInfo.InvariantCulture, out uint rgb)
            ? 0xFF000000u | rgb
            : null;
    }
}
