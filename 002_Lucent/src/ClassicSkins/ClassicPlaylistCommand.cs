namespace Lucent.ClassicSkins;

/// <summary>
/// The playlist window's own buttons: adding and removing tracks, the transport
/// within it, and the scroll arrows.
/// </summary>
public enum ClassicPlaylistCommand
{
    /// <summary>
    /// Playlist commands are separate from ClassicCommand, so the same names here carry different
    /// values.
    /// </summary>
    Close, Add, Remove, Select, Misc, List,
    Previous, Play, Pause, Stop, Next, Eject,
    ScrollUp, ScrollDown,
    ToggleTimeMode,
}
