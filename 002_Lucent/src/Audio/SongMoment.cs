namespace Lucent.Audio;

/// <summary>The music at the moment being played, reduced to what its lamps
/// ask: where it is in a beat, where in its phrase, and how full it is.</summary>
/// <param name="BeatPhase">How far into the current beat it is, and how fast
/// it's going.</param>
/// <param name="BarPhase">How far into a four-beat bar, and how fast it's
/// going.</param>
/// <param name="Intensity">0 through 1, how hard it's playing.</param>
/// <param name="BuildUp">What the music coming is made of — drums lifting out,
/// or a sustained sweep climbing to its resolution.</param>
/// <param name="Drop">The release itself, until the bar after it, when the
/// drums come back.</param>
/// <param name="SectionPhase">How far through the quartile of the song
/// playing right now it is — where in the structure it is.</param>
public readonly record struct SongMoment(
    float BeatPhase, float BarPhase, float Intensity,
    float BuildUp, float Drop, float SectionPhase);
