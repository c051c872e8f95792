namespace Lucent.Editor;

/// <summary>
/// What trimming a clip changes: the region it shows, whether its audio
/// stays silent, how much is hidden at either end, and its fades and crossfades.
/// </summary>
public sealed record ClipEdges(FrameRange Range, bool Silent, int HiddenBefore, int HiddenAfter,
    int FadeIn, int FadeOut, FadeShape FadeInShape = FadeShape.SCurve, FadeShape FadeOutShape = FadeShape.SCurve,
    int CrossfadeBefore = 0, int CrossfadeAfter = 0);
