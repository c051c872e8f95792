using Lucent.Settings;

namespace Lucent.Layout;

// A saved layout: a name, a window placement per panel, and the settings for
// its full screen and single window modes.
public sealed class SavedLayout
{
    /// <summary>
    /// Name defaults to an empty string rather than null.
    /// </summary>
    public string Name { get; set; } = "";
    public bool Linked { get; set; }
    public bool FullScreen { get; set; }
    public TileStyle FullScreenStyle { get; set; }
    public bool SingleWindow { get; set; }
    public WindowBounds? SingleWindowPlace { get; set; }
    public TileStyle SingleWindowStyle { get; set; }
    public Dictionary<string, WindowBounds> Windows { get; set; } = new();
    public List<string> Locked { get; set; } = new();

    // Panel swaps kept for the full screen and single window modes.
    public List<List<string>> FullScreenSwaps { get; set; } = new();
    public List<List<string>> SingleWindowSwaps { get; set; } = new();

    // Divider drags remembered for the single window mode.
    public List<PanelDivider> SingleWindowDividers { get; set; } = new();

    // Window sizes kept for the single window mode.
    public Dictionary<string, WindowBounds> SingleWindowSizes { get; set; } = new();

    /// <summary>
    /// A scale of 1.0 is the default, so layouts saved without a scale keep the player's normal
    /// size.
    /// </summary>
    public double PlayerScale { get; set; } = 1.0;
}
