using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Lucent.Editor;

/// <summary>A record of a single editing operation stored for history display.</summary>
public sealed record HistoryEntry(string Description, string Details, DateTime Time, bool IsUndone);

/// <summary>
/// A lightweight value type describing a range of audio frames: start position and number of frames.
/// </summary>
public readonly record struct FrameRange(int Start, int Length)
{
    /// <summary>End frame (exclusive): Start + Length.</summary>
    public int End => Start + Length;
    /// <summary>True when Length is zero or negative (no frames covered).</summary>
    public bool IsEmpty => Length <= 0;
}
