using System;
using System.Collections.Generic;

namespace Lucent.Recording;

/// <summary>
/// A completed take.
/// </summary>
public sealed record FinishedRecording(string Path, string DryPath, string CueSheetPath, TimeSpan Duration, IReadOnlyList<TrackMarker> Tracks);
