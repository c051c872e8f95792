using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using IoPath = System.IO.Path;
using LibVLCSharp.Shared;

namespace Lucent.Video;

/// <summary>
/// Decodes a video's pictures one at a time on the calling thread with a player of its own, stopped as soon
/// as the reader says it's had enough (a thumbnail wants one picture, a clip a clip's worth). The pictures
/// are drawn into one buffer and handed to the reader as they arrive.
/// </summary>
public static class VideoPictureReader
{
	/// <summary>A video's Width and Height once turned the right way up - how a thumbnail is cut -
	/// measured from the tracks' own shape without opening the pictures.</summary>
	public static (int Width, int Height) SizeOf(LibVLC libVlc, string path)
	{
		// The size is computed before turning, so a portrait phone video's sides come back
		// swapped.
		var (width, height, turned, _) = Describe(libVlc, path);
		return Turned(turned) ? (height, width) : (width, height);
	}

	/// <summary>Decodes the video's pictures at <paramref name="width"/> by <paramref name="height"/> (BGRA, turned the
	/// right way up) and hands each to <paramref name="picture"/> with its time in microseconds from the first and
	/// its stride, until that answers false, the video ends or the read is cancelled. A failure in the reader or the
	/// decode is thrown here. Pictures come at the video's own rate, the first of them twice: the first only says
	/// where the times begin.</summary>
	public static unsafe void Read(LibVLC libVlc, string path, int width, int height, Func<long, nint, int, bool> picture,
		CancellationToken cancellation)
	{
		var reading = new Reading(width, height, picture);
		var handle = GCHandle.Alloc(reading);
		try
		{
			var (_, _, orientation, rate) = Describe(libVlc, path);
			var turn = orientation switch
			{
				VideoOrientation.RightTop => "vfilter=transform{type=90},",
				VideoOrientation.BottomRight => "vfilter=transform{type=180},",
				VideoOrientation.LeftBottom => "vfilter=transform{type=270},",
				_ => "",
			};
			// A rate has the transcode hold each picture until the next comes, so they arrive evenly spaced.
			var fps = rate > 0 ? $"fps={rate.ToString("0.######", CultureInfo.InvariantCulture)}," : "";
			delegate* unmanaged[Cdecl]<nint, nint*, nuint, void> prerender = &Prerender;
			delegate* unmanaged[Cdecl]<nint, nint, int, int, int, nuint, long, void> postrender = &Postrender;
			using var media = new Media(libVlc, IoPath.GetFullPath(path));
			media.AddOption($":sout=#transcode{{{turn}{fps}vcodec=RV32,width={width},height={height},acodec=none}}" +
				$":smem{{video-prerender-callback={(long)prerender},video-postrender-callback={(long)postrender}," +
				$"video-data={(long)GCHandle.ToIntPtr(handle)},no-time-sync}}");
			media.AddOption(":no-audio");
			Run(media, reading, cancellation);
			cancellation.ThrowIfCancellationRequested();
			if (reading.Failure != null)
				throw reading.Failure;
		}
		finally
		{
			handle.Free();
			reading.Free();
		}
	}

	/// <summary>How long a decode may go without a single picture before it's given up on: a file that opens
	/// but never produces one must not wedge a worker forever.</summary>
	private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

	/// <summary>How long the player's end is held back, for a last picture already on its way.</summary>
	private static readonly TimeSpan EndQuiet = TimeSpan.FromMilliseconds(300);

	// Plays the media until it ends, until the reading says it has enough, or until it's cancelled. If no
	// picture arrives for too long the decode is given up on, so a file that opens but never produces a
	// picture can't wedge the calling thread for good.
	private static void Run(Media media, Reading reading, CancellationToken cancellation)
	{
		using var player = new MediaPlayer(media);
		using var ended = new ManualResetEventSlim();
		player.EndReached += (_, _) => ended.Set();
		player.EncounteredError += (_, _) =>
		{
			// Only the first failure is kept; the loop below returns once ended is set and
			// pictures have gone quiet.
			reading.Failure ??= new InvalidDataException("libVLC couldn't read this video's pictures.");
			ended.Set();
		};
		if (!player.Play())
			throw new InvalidDataException("This video couldn't be read.");
		try
		{
			while (!cancellation.IsCancellationRequested)
			{
				if (reading.Stopped)
					return;
				// The 50 ms wait doubles as the poll for Stopped and cancellation.
				if (ended.Wait(50))
				{
					// The last of its pictures can arrive just behind the end: wait until they've quietened
					// down, so a decode reads the file's real end rather than losing its tail.
					if (reading.SinceLast >= EndQuiet)
						return;
					continue;
				}
				// SinceLast counts from the reading's creation until a picture arrives, so the
				// first picture is also held to this limit.
				if (reading.SinceLast > StallTimeout)
				{
					reading.Failure ??= new InvalidDataException("libVLC stopped decoding this video's pictures.");
					return;
				}
			}
		}
		finally
		{
			// Set before stopping so pictures still arriving during Stop are ignored by Arrived.
			reading.Stopped = true;
			// Stop is run on the thread pool and waited on, so it never runs on the calling
			// thread.
			Task.Run(player.Stop).GetAwaiter().GetResult(); // blocks, and keeps SynchronizationContext off
		}
	}

	private static (int Width, int Height, VideoOrientation Orientation, double Rate) Describe(LibVLC libVlc, string path)
	{
		using var media = new Media(libVlc, IoPath.GetFullPath(path));
		// Parsing runs on the thread pool with a 10 second limit; the calling thread blocks until
		// it returns.
		Task.Run(() => media.Parse(timeout: 10000)).GetAwaiter().GetResult();
		// With no video track, FirstOrDefault gives a default track, whose 0 width makes SizeFor
		// return (0, 0).
		var track = media.Tracks.Where(track => track.TrackType == TrackType.Video)
			.Select(track => track.Data.Video).FirstOrDefault();
		var (width, height) = VideoFrames.SizeFor((int)track.Width, (int)track.Height, track.SarNum, track.SarDen);
		return (width, height, track.Orientation, track.FrameRateDen > 0 ? track.FrameRateNum / (double)track.FrameRateDen : 0);
	}

	/// <summary>
	/// Orientation values from 4 upward swap width and height.
	/// </summary>
	private static bool Turned(VideoOrientation orientation) => (int)orientation >= 4;

	/// <summary>One read (or clipping) of one file: the callbacks routed to whatever it carries, the picture
	/// area every resulting picture is turned into, and how the decode ended.</summary>
	private sealed class Reading(int width, int height, Func<long, nint, int, bool> picture)
	{
		private readonly Func<long, nint, int, bool> _picture = picture;
		private long _lastAt;
		private nint _buffer;
		private long _capacity;

		/// <summary>Flipped by the player's thread, read by the waiting one.</summary>
		public volatile bool Stopped;
		public Exception? Failure;
		public int Count;

		/// <summary>
		/// Interlocked.Read, since _lastAt is written by the player's thread and read by the
		/// waiting one.
		/// </summary>
		public TimeSpan SinceLast => TimeSpan.FromTicks(_clock.Elapsed.Ticks - Interlocked.Read(in _lastAt));

		/// <summary>The buffer the next picture is drawn into, of <paramref name="size"/> bytes, growing
		/// (and reallocating) when a picture is bigger than any so far.</summary>
		public nint Room(long size)
		{
			if (size > _capacity)
			{
				if (_buffer != 0)
					Marshal.FreeHGlobal(_buffer);
				// AlignTail bytes beyond the picture are allocated but not counted in _capacity.
				_buffer = Marshal.AllocHGlobal((nint)(size + AlignTail));
				_capacity = size;
			}
			return _buffer;
		}

		/// <summary>Offers one drawn picture to the reader, stopping the decode once it has enough.</summary>
		public void Arrived(nint pixels, long size, long pts)
		{
			// Stamped before and after the reader runs, so a slow reader isn't taken for a stalled
			// decode.
			Interlocked.Exchange(ref _lastAt, _clock.Elapsed.Ticks);
			if (Stopped)
				return;
			try
			{
				var stride = width * 4;
				// A buffer smaller than the requested picture is refused rather than read past its
				// end.
				if (size < (long)stride * height)
					throw new InvalidDataException("libVLC gave this video's pictures at a size Lucent didn't ask for.");
				if (_first == long.MinValue)
					_first = pts;
				Count++;
				// Times are relative to the first picture, so the first picture is always at 0.
				if (!_picture(pts - _first, pixels, stride))
					Stopped = true;
			}
			catch (Exception failure)
			{
				Failure ??= failure;
				Stopped = true;
			}
			Interlocked.Exchange(ref _lastAt, _clock.Elapsed.Ticks);
		}

		public void Free()
		{
			if (_buffer != 0)
			{
				Marshal.FreeHGlobal(_buffer);
				_buffer = 0;
			}
		}

		private readonly Stopwatch _clock = Stopwatch.StartNew();
		private long _first = long.MinValue; // the first picture's pts: the reader's times count from it
		private const int AlignTail = 64;
	}

	[UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
	private static unsafe void Prerender(nint data, nint* buffer, nuint size)
	{
		// data is a GCHandle to the Reading, so that Reading must stay allocated while the player
		// can call back.
		var reading = (Reading)GCHandle.FromIntPtr(data).Target!;
		*buffer = reading.Room((long)size);
	}

	[UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
	private static void Postrender(nint data, nint pixels, int width, int height, int bitsPerPixel, nuint size, long pts)
		=> ((Reading)GCHandle.FromIntPtr(data).Target!).Arrived(pixels, (long)size, pts);
}
