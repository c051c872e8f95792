namespace Lucent.Editor;

/// <summary>How a song file was encoded: its rate, channels, sample depth and bitrate.</summary>
public sealed record SourceFileInfo(string Path, int SampleRate, int Channels, int BitsPerSample, bool IsFloat, int BitrateKbps)
{
	/// <summary>The file's extension, in lower case.</summary>
	public string Extension => System.IO.Path.GetExtension(Path).ToLowerInvariant();
}
