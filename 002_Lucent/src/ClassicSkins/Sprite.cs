namespace Lucent.ClassicSkins;

/// <summary>
/// A named rectangle on a sheet: where a given image of Winamp's window art
/// sits, in the skin's own coordinates (top left).
/// </summary>
public readonly record struct Sprite(string Sheet, int X, int Y, int Width, int Height);
