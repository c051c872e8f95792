namespace Lucent.Editor;

/// <summary>
/// What a slide does: the clip moves by Offset to where Placed says, with
/// OverlapBefore and OverlapAfter giving the overlap on either side of it.
/// </summary>
public sealed record SlidePlan(int Offset, FrameRange Placed, int OverlapBefore, int OverlapAfter);
