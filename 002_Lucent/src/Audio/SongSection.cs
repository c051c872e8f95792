namespace Lucent.Audio;

/// <summary>A quartile of the song, tagged with how hard it plays — the part
/// of the structure the lamps follow.</summary>
/// <param name="Start">Where the quartile begins, in seconds.</param>
/// <param name="End">Where it ends.</param>
/// <param name="Intensity">Its loudness relative to the rest of the song.</param>
public readonly record struct SongSection(double Start, double End, double Intensity);
