using LibVLCSharp.Shared;

namespace Lucent.Video;

/// <summary>
/// Lucent's own <see cref="LibVLC"/>.
/// </summary>
public static class VideoEngine
{
	private static readonly object Gate = new();
    private static LibVLC? _libVlc;
	private static Exception? _failure;

    /// <summary>
    /// `true` if <see cref="Get"/> hasn't failed.
    /// </summary>
    public static bool MayWork { get { lock (Gate) return _failure == null; } }

    /// <summary>
    /// The loaded libVLC's version, once <see cref="Get"/> has succeeded.
    /// </summary>
    public static string Version { get; private set; } = null!;

    /// <summary>
    /// To be read at a first <see cref="Get"/> only
    /// </summary>
    internal static bool KeepLatePictures { get; set; }

    /// <summary>
    /// A separate <see cref="LibVLC"/> that keeps late pictures, for grabbing frames.
    /// </summary>
    public static LibVLC CreateForFrames()
	{
		// Runs the shared setup first, so a load failure surfaces the same way.
		Get();
		return new LibVLC(Options(true));
	}

	private static string[] Options(bool keepLatePictures)
	{
		List<string> args =
		[
			"--no-video-title-show", // No title at top left
			"--quiet",

			// No hardware decoding
			"--avcodec-hw=none",
			"--codec=avcodec,any",
			"--no-xlib",
		];

		// Every picture is decoded and kept, even late ones
		if (keepLatePictures)
		{
			// Only used for the frame-grabbing instance.
			args.Add("--no-drop-late-frames");
			args.Add("--no-skip-frames");
			args.Add("--no-avcodec-hurry-up");
			args.Add("--avcodec-skip-frame=0");
		}
		return args.ToArray();
	}

	/// <exception cref="NotSupportedException">
	/// libVLC couldn't be initialised, now or at an earlier call.
	/// </exception>
	public static LibVLC Get()
	{
		// One lock covers creation, so concurrent first calls share one instance or one failure.
		lock (Gate)
		{
			if (_libVlc is { } libVlc) return libVlc;
			// A failure is kept, so later calls throw at once without retrying the load.
			if (_failure is { } failure) throw new NotSupportedException("Lucent's video player (libVLC) couldn't be loaded.", failure);
			try
			{
				LibVLCSharp.Shared.Core.Initialize();
				libVlc = new LibVLC(Options(KeepLatePictures));
				Version = libVlc.Version;
				return _libVlc = libVlc;
			}
			catch (Exception e)
			{
				_failure = e;
				throw new NotSupportedException("Lucent's video player (libVLC) couldn't be loaded.", e);
			}
		}
	}
}
