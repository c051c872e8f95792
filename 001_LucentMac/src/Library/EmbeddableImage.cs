namespace Lucent.Mac.Library;

/// <summary>A picture ready to write into a music file, and whether it had to be shrunk for that.</summary>
public sealed record EmbeddableImage(byte[] Data, string MimeType, bool WasShrunk, int OriginalWidth, int OriginalHeight);
