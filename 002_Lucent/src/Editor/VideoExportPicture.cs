namespace Lucent.Editor;

/// <summary>
/// One picture a copy of the edit plays: where in the file it is, where it lands on the edit's
/// own timeline, and how many frames it fills.
/// </summary>
/// <param name="Original">Seconds into the file.</param>
/// <param name="Edited">Seconds into the edit.</param>
/// <param name="Stretch">How many frames the picture fills.</param>
public readonly record struct VideoExportPicture(double Original, double Edited, int Stretch);
