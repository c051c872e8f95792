using System;

namespace Lucent.Video;

/// <summary>
/// An error raised while copying or cutting a video.
/// </summary>
public sealed class VideoCutException : Exception
{
    /// <summary>
    /// inner may be null when there is no underlying exception to keep.
    /// </summary>
    public VideoCutException(string message, Exception? inner = null) : base(message, inner) { }
}
