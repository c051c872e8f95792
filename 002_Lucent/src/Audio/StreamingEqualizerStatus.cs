namespace Lucent.Audio;

/// <summary>
/// Whether the equalizer can reach another app's sound, said in terms the viewer
/// can act on rather than the codes that computed it.
/// </summary>
public sealed record StreamingEqualizerStatus(string App, Equalizer? Shaping, string? Problem, string? Action)
{
    /// <summary>What the viewer sees.</summary>
    public string Text => Shaping is not null
        ? "The EQ is shaping " + App + "'s sound too"
        : Problem ?? (Action is null
            ? App + " will play through the EQ as soon as it plays"
            : App + " plays its own sound, so this EQ can't change it yet");
}
