namespace Lucent.Layout;

// A remembered divider drag: the panels either side of the line and how far
// the line was moved. The line itself is never stored: `PanelDividers.Lines`
// works it out again from the panels' places, and `PanelDividers.Apply`
// moves it by the saved offset. With `Across` set the line runs from left to
// right -- `Before` the panels above it, `After` the panels below.
public sealed class PanelDivider
{
    // Whether the line runs across (left to right) rather than up and down.
    public bool Across { get; set; }

    // How far the line was dragged from where the layout put it.
    public double Offset { get; set; }

    // The panels before the line -- grown by Offset --
    // and the panels after it -- shrunk by it.
    public List<string> Before { get; set; } = new();
    /// <summary>
    /// Before, After and Carried are compared in order by DividerLine.Is, so a saved divider only
    /// matches again if its lists stay in the ordinal-sorted order that PanelDividers.Lines
    /// produces.
    /// </summary>
    public List<string> After { get; set; } = new();

    // Panels lying between Before and After, moved by the same amount.
    public List<string> Carried { get; set; } = new();
}
