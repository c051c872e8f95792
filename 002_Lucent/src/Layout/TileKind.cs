namespace Lucent.Layout;

/// <summary>
/// One kind of panel (tile): the player, the equalizer, the queue, the library, the artwork, the
/// visuals, the video window, the analyzer, radio, or the editor.
/// </summary>
public enum TileKind
{
    /// <summary>
    /// Members number from zero in the order listed, so inserting one shifts the value of every
    /// member after it.
    /// </summary>
    Player, Equalizer, Queue, Library, Artwork, Visuals, Video, Analyzer, Radio, Editor,
}
