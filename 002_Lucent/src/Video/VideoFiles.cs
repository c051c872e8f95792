using Lucent.Audio;
using System.IO;
using TagLib;

namespace Lucent.Video;

/// <summary>
/// Telling video files apart from sound files and <i>non</i>-videos.
/// </summary>
public static class VideoFiles
{
    /// <summary>
    /// Whether the file is a supported sound file or has one of the <see cref="Extensions"/>.
    /// </summary>
    public static bool IsPlayable(string path) => AudioReaderFactory.IsSupported(path) || Extensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Whether the file has one of the <see cref="Extensions"/> and, for an mp4 or asf file, a video stream.
    /// </summary>
    public static bool IsVideo(string path)
    {
        var extension = Path.GetExtension(path);
        if (!Extensions.Contains(extension)) return false;

		// An mp4 or asf file no longer counts as a video if TagLib has no video stream for it
		if (!Either.Contains(extension)) return true;
		try
		{
			using var file = TagLib.File.Create(path);
			// TagLib giving no properties means no video.
			if (file.Properties is not { } properties) return false;
			return properties.MediaTypes.HasFlag(MediaTypes.Video) && properties.VideoWidth > 0 && properties.VideoHeight > 0;
    	}
		catch (Exception) { return true; }
    }

	/// <summary>
	/// File extensions taken for videos.
	/// </summary>
	public static readonly IReadOnlySet<string> Extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		".mkv", ".webm", ".avi", ".mov", ".m4v", ".mp4", ".wmv", ".asf", ".flv", ".f4v",
		".mpg", ".mpeg", ".m2v", ".ts", ".m2ts", ".mts", ".vob", ".3gp", ".3g2", ".ogv", ".divx",
		".xvid", ".rm", ".rmvb", ".dv", ".mxf",
	};

	private static readonly IReadOnlySet<string> Either = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {".mp4", ".asf"};
}
