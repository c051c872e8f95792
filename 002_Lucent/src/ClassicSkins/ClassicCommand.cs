/*
 * Lists commands in one flat enumeration: transport buttons, window and panel toggles, and display
 * options.
 */
namespace Lucent.ClassicSkins;

public enum ClassicCommand
{
    Previous, Play, Pause, Stop, Next, Open, Shuffle, Repeat,
    Equalizer, Playlist, Menu, Minimize, Shade, Close,
    ToggleTimeMode, CycleVisualizer, AlwaysOnTop, TrackInfo, DoubleSize, Visuals,
}
