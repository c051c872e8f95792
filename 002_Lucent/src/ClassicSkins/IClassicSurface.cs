namespace Lucent.ClassicSkins;

/// <summary>
/// What a classic window exposes to whoever presents it: the pixels, painted fresh.
/// </summary>
public interface IClassicSurface
{
    /// <summary>
    /// Holds Width times Height pixels, row by row; it is refilled by Render.
    /// </summary>
    uint[] Pixels { get; }
    int Width { get; }
    int Height { get; }
    /// <summary>Redraw from the current state, into <see cref="Pixels"/>.</summary>
    void Render();
    /// <summary>Returns true when the press was captured, so the caller won't drag the window.</summary>
    bool PointerDown(double x, double y, int clicks);
    /// <summary>
    /// Move and Up report the pointer after a press, in the same coordinates as PointerDown.
    /// </summary>
    void PointerMove(double x, double y);
    void PointerUp(double x, double y);
}
