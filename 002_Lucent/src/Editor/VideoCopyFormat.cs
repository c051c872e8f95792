namespace Lucent.Editor;


#if REPEAT // Repeats of VideoCopyFormat and VideoCopyQuality: the callers use the copies in VideoCopyModels.cs.
/// <summary>
/// What the video picture is saved as, chosen as a container a person asks for rather than as a
/// codec and suffix.
/// </summary>
public enum VideoCopyFormat
{
	/// <summary>
	/// None means no video copy is made.
	/// </summary>
	None,
	Mp4,
	WebM,
	Mkv,
	Avi,
}

/// <summary>
/// How hard the picture is pressed to fit.
/// </summary>
public enum VideoCopyQuality
{
	Small,
	Medium,
	High,
	Lossless,
}

#endif

/// <summary>
/// What a video copy asks for.
/// </summary>
public sealed record VideoCopyChoice
{
	public VideoCopyFormat Format { get; init; }

	/// <summary>Height in pixels; the width follows the picture so nothing is stretched.</summary>
	public int Size { get; init; } = 720;

	public int FrameRate { get; init; } = 30;

	public VideoCopyQuality Quality { get; init; } = VideoCopyQuality.Medium;

	/// <summary>Where the renderer put the picture, or nothing when none was.</summary>
	public string Path { get; init; } = string.Empty;

	/// <summary>
	/// Whether this format counts as a video copy is left to VideoCopy.IsVideo.
	/// </summary>
	public bool IsVideo => VideoCopy.IsVideo(Format);
}
