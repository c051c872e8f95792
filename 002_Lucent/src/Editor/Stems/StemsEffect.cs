using Lucent.Editor.Effects;

namespace Lucent.Editor.Stems;

/// <summary>
/// The stem splitter as an effect: keeps (or removes) the chosen sources of whatever it's
/// applied to. One effect named for both: "remove vocals" is the same change as "keep drums,
/// bass and instruments", just stated the other way round.
/// </summary>
public sealed class StemsEffect(IReadOnlyList<string> sources) : IAudioEffect
{
    public IReadOnlyList<string> Keep { get; } = sources;

    /// <summary>
    /// When exactly one source is left out, this says what's removed ("Remove vocals");
    /// otherwise it says what's kept.
    /// </summary>
    public string Description
    {
        get
        {
            // Counts against the four htdemucs sources, so a Keep name outside that list changes
            // nothing here.
            var removed = StemNames.All.Where(source => !Keep.Contains(source)).ToList();
            // Keeping three of four reads as "Remove vocals"; keeping none reads as "Keep
            // nothing".
            return removed.Count == 1
                ? "Remove " + StemNames.List(removed)
                : "Keep " + StemNames.List(Keep);
        }
    }

    public AudioBuffer Process(AudioBuffer input, EffectContext context)
    {
        // The split reports its own progress.
        var stems = StemCache.Split(input, context.Report, context.Cancellation);

        // The note says where it ran.
        var splitter = StemModel.Splitter;
        context.Note = $"{Description}: done. {splitter.DeviceNote} " +
                       $"{(OperatingSystem.IsMacOS() ? "⌘Z" : "Ctrl+Z")} undoes it.";

        // Only the kept stems are summed; with an empty Keep the result is whatever Mix gives for
        // no sources.
        return stems.Mix(Keep);
    }
}
