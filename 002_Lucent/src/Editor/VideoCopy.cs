using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using Lucent.Editor.Dsp;
using Lucent.Export;
using Lucent.Video;
using LibVLCSharp.Shared;
using NAudio.Wave;

namespace Lucent.Editor;

/// <summary>
/// Saving the edit as a file of its own: a brand new video, or the sound alone as an audio file.
/// </summary>
/// <remarks>
/// Each picture is written once the sound has reached it, so the writer gets the sound and the
/// pictures interleaved. The sound is the edit's own, taken from its buffer as it is.
/// </remarks>
public static class VideoCopy
{
	/// <summary>The sizes of the size choice, as the frame's shortest side: 0 is the original.</summary>
	public static readonly IReadOnlyList<int> Sizes = new[] { 0, 1080, 720, 480 };

	/// <summary>The picture rates of the frame rate choice: 0 is the edit's own.</summary>
	public static readonly IReadOnlyList<int> FrameRates = new[] { 0, 30, 24 };

	/// <summary>The choices as the user left them, for the next copy.</summary>
	public static VideoCopyChoice LastChoice { get; set; } = new();

	/// <summary>
	/// Creates the writer for the video formats: path, width, height, frame rate, video bitrate,
	/// sample rate, sound bitrate, whether it is HEVC and whether hardware encoding may be used.
	/// </summary>
	public static Func<string, int, int, int, int, int, int, bool, bool, IVideoCopyWriter>? CreateWriter { get; set; }

	/// <summary>
	/// Indexed by the quality's number in SoundBitrate, so the order of the qualities decides which
	/// rate each gets.
	/// </summary>
	private static readonly int[] SoundBitrates = { 192000, 160000, 128000 };

	/// <summary>Whether the format is a video at all.</summary>
	public static bool IsVideo(VideoCopyFormat format)
		=> format is VideoCopyFormat.H264 or VideoCopyFormat.Hevc;

	/// <summary>The extension a format's file is saved with.</summary>
	public static string Extension(VideoCopyFormat format)
		=> format switch
		{
			VideoCopyFormat.Mp3 => ".mp3",
			VideoCopyFormat.Flac => ".flac",
			VideoCopyFormat.Wav => ".wav",
			_ => ".mp4"
		};

	/// <summary>
	/// The frame size the copy gets: scaled so the shortest side is the size asked for, never
	/// bigger than the original, in even numbers of at least two pixels a side.
	/// </summary>
	public static (int Width, int Height) SizeFor(int videoWidth, int videoHeight, int size)
	{
		// A frame of unknown size gives (0, 0), which SaveVideo takes as pictures it couldn't
		// read.
		if (videoWidth <= 0 || videoHeight <= 0)
		{
			return (0, 0);
		}

		var shortest = Math.Min(videoWidth, videoHeight);
		// A size of 0, or one at least the shortest side, keeps the original, so a copy is never
		// scaled up.
		var scale = size <= 0 || size >= shortest ? 1.0 : (double)size / shortest;
		return (Even(videoWidth * scale), Even(videoHeight * scale));

		// Halves, rounds and doubles, so widths stay even for 4:2:0 encoders. 1920x1080 at size
		// 720 gives a scale of two thirds and 1280x720; 2 is the floor for tiny frames.
		static int Even(double value) => Math.Max(2, (int)Math.Round(value / 2) * 2);
	}

	/// <summary>The edit's own picture rate: its pictures over its length.</summary>
	public static int OwnFrameRate(VideoEdit video)
	{
		var pictures = video.Movie.PictureTimes;
		// Fewer than two pictures, or times that don't rise, give no span to divide by, so 30 is
		// assumed. 301 pictures over 10 seconds give 30.
		return pictures.Count < 2 || pictures[^1] <= pictures[0]
			? 30
			: Math.Clamp((int)Math.Round((pictures.Count - 1) / (pictures[^1] - pictures[0])), 1, 120);
	}

	/// <summary>The rate the copy is taken at: the chosen one, never faster than the edit.</summary>
	public static int FrameRateFor(VideoEdit video, int rate)
	{
		var own = OwnFrameRate(video);
		// A higher rate than the edit's own would only repeat pictures, so the edit's rate caps
		// the choice.
		return rate > 0 ? Math.Min(rate, own) : own;
	}

	/// <summary>The edit's own picture bitrate, when the file has a picture track and a length.</summary>
	public static long OwnBitrate(VideoEdit video)
	{
		var track = video.Movie.Tracks.FirstOrDefault(track => track.IsVideo && track.Samples.Length > 0);
		return track is null || video.Movie.Duration <= 0
			? 0
			: (long)(track.Samples.Sum(sample => sample.Size) * 8 / video.Movie.Duration);
	}

	/// <summary>The picture quality's bits per second for a frame size and rate.</summary>
	public static int VideoBitrate(VideoEdit video, VideoCopyFormat format, VideoCopyQuality quality, int width,
		int height, int frameRate)
	{
		var perPixel = quality switch
		{
			VideoCopyQuality.High => 0.12,
			VideoCopyQuality.Medium => 0.07,
			_ => 0.04
		};

		if (format == VideoCopyFormat.Hevc)
		{
			// HEVC gets 60% of the H.264 rate for the same quality.
			perPixel *= 0.6;
		}

		// 1280x720 at 30 pictures a second and Medium's 0.07 gives about 1,935,000 bits per
		// second.
		var rate = (long)((long)width * height * frameRate * perPixel);
		var own = OwnBitrate(video);
		if (own > 0)
		{
			// The copy never asks for more bits than the file's own pictures use, since it can't
			// add detail they lack.
			rate = Math.Min(rate, own);
		}

		// Kept between 100 kbit/s and 200 Mbit/s whatever the size and rate.
		return (int)Math.Clamp(rate, 100000L, 200000000L);
	}

	/// <summary>The sound quality's bits per second.</summary>
	public static int SoundBitrate(VideoCopyQuality quality) => SoundBitrates[(int)quality];

	/// <summary>
	/// Roughly how big the copy comes out, in bytes, before it's saved: its bitrates over its length.
	/// </summary>
	public static long EstimateBytes(VideoEdit video, AudioBuffer audio, VideoCopyChoice choice, int videoWidth,
		int videoHeight, double seconds)
	{
		if (choice.IsVideo)
		{
			var (width, height) = SizeFor(videoWidth, videoHeight, choice.Size);
			var frameRate = FrameRateFor(video, choice.FrameRate);
			// The 1.01 allows for the file's container on top of the two streams.
			return (long)((VideoBitrate(video, choice.Format, choice.Quality, width, height, frameRate)
			               + SoundBitrate(choice.Quality)) * seconds / 8 * 1.01);
		}

		// The sound is written as stereo at most, as Sound makes it.
		var channels = Math.Min(2, audio.ChannelCount);
		return choice.Format switch
		{
			VideoCopyFormat.Mp3 => (long)(Mp3Bitrate(choice.Quality) / 8.0 * seconds),
			VideoCopyFormat.Flac => (long)(audio.SampleRate * channels * Depth(choice.Quality) / 8.0 * seconds * 0.5),
			_ => (long)(audio.SampleRate * channels * Depth(choice.Quality) / 8.0 * seconds)
		};
	}

	/// <summary>
	/// Saves the edit as a new video, or its sound alone as an audio file.
	/// </summary>
	/// <param name="video">The edit.</param>
	/// <param name="audio">Its sound.</param>
	/// <param name="from">Where in the edit the copy starts.</param>
	/// <param name="to">Where it ends.</param>
	/// <param name="choice">The choices the copy is made by.</param>
	/// <param name="size">The source frame size to scale from.</param>
	/// <param name="progress">Reported as the copy reaches the file.</param>
	/// <param name="cancellation">Stops the save.</param>
	/// <returns>The encoder's note.</returns>
	/// <exception cref="OperationCanceledException">The save was stopped.</exception>
	public static string Save(VideoEdit video, AudioBuffer audio, double from, double to, VideoCopyChoice choice,
		(int Width, int Height) size, IProgress<double>? progress, CancellationToken cancellation)
	{
		// The copy is written beside the target and only takes its place once complete, so a
		// failed save leaves the target as it was.
		var temporary = SafeFile.TemporaryPathFor(choice.Path);
		var committed = false;
		try
		{
			string note;
			if (choice.IsVideo)
			{
				// Hardware first, where it's allowed: if it fails for any other reason than a
				// cancellation, an unsupported save or unreadable pictures, the copy is made
				// again from the start, in software.
				try
				{
					note = SaveVideo(video, audio, from, to, choice, size, temporary, true, progress, cancellation);
				}
				catch (Exception ex) when (ex is not OperationCanceledException and not NotSupportedException
					                           and not InvalidDataException)
				{
					// The hardware attempt's partial file is removed before the software one
					// writes to the same path.
					SafeFile.Discard(temporary);
					note = SaveVideo(video, audio, from, to, choice, size, temporary, false, progress, cancellation);
				}
			}
			else
			{
				note = SaveSound(audio, from, to, choice, temporary, progress, cancellation);
			}

			SafeFile.Hide(temporary);
			// Commit runs after Hide, so the file reaches its name already finished.
			SafeFile.Commit(temporary, choice.Path, true);
			committed = true;
			return note;
		}
		finally
		{
			// Any throw, including cancellation, reaches here uncommitted and the temporary file
			// is removed.
			if (!committed)
			{
				SafeFile.Discard(temporary);
			}
		}
	}

	private static unsafe string SaveVideo(VideoEdit video, AudioBuffer audio, double from, double to,
		VideoCopyChoice choice, (int Width, int Height) size, string path, bool allowHardware, IProgress<double>? progress,
		CancellationToken cancellation)
	{
		var create = CreateWriter ?? throw new NotSupportedException("Saving a video isn't available here.");
		var (width, height) = SizeFor(size.Width, size.Height, choice.Size);
		var frameRate = FrameRateFor(video, choice.FrameRate);
		var pictures = VideoExport.Pictures(video, from, to, frameRate);
		// A width of 0 comes from a frame size that was unknown.
		if (width == 0 || pictures.Count == 0)
		{
			throw new InvalidDataException("This video's pictures couldn't be read.");
		}

		// The edit's own sound: a rate other than 44.1 or 48 kHz is resampled to 48 kHz.
		var sound = Sound(audio, from, to, out var sampleFrames);
		var sampleRate = audio.SampleRate == 44100 || audio.SampleRate == 48000
			? audio.SampleRate
			: 48000;
		if (sampleRate != audio.SampleRate)
		{
			sound = new ResamplingSampleProvider(sound, sampleRate);
			// The frame count is scaled with the rate, so the final flush after the last picture
			// knows when to stop.
			sampleFrames = (long)(sampleFrames * (double)sampleRate / audio.SampleRate);
		}

		using var writer = create(path, width, height, frameRate, VideoBitrate(video, choice.Format, choice.Quality,
			width, height, frameRate), sampleRate, SoundBitrate(choice.Quality),
			choice.Format == VideoCopyFormat.Hevc, allowHardware);

		// LibVLC renders on a thread of its own, so the pictures are handed over in BGRA through
		// a queue of at most four, with the written buffers reused.
		var bytes = width * 4 * height;
		// The bound of four stops the reader from running far ahead and holding many whole frames
		// in memory.
		using var queue = new BlockingCollection<byte[]>(4);
		var spare = new ConcurrentBag<byte[]>();
		using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
		var reader = Task.Run(() =>
		{
			try
			{
				using var libvlc = VideoEngine.CreateForFrames();
				VideoExport.Read(libvlc, video, pictures, width, height, (_, pixels, stride) =>
				{
					// Buffers returned after writing are reused, so a long copy allocates only a
					// few frames.
					var buffer = spare.TryTake(out var retrieved) ? retrieved : new byte[bytes];
					for (var row = 0; row < height; row++)
					{
						// Copied row by row because LibVLC's stride can be longer than the packed
						// width times 4.
						Marshal.Copy(pixels + row * stride, buffer, row * width * 4, width * 4);
					}

					// Blocks while the queue is full; the linked token lets a failed write release
					// a reader waiting here.
					queue.Add(buffer, stop.Token);
				}, stop.Token);
			}
			finally
			{
				// Always marks the queue done, even when reading fails, so the loop below ends
				// instead of waiting forever.
				queue.CompleteAdding();
			}
		}, stop.Token);

		// Each picture is written once the sound has reached it. The sound goes to the writer
		// as 16-bit PCM.
		var floats = new float[4096 * 2];
		// Two bytes per 16-bit sample, so the byte buffer is twice the float count.
		var pcm = new byte[floats.Length * 2];
		long soundWritten = 0;
		void Until(long until)
		{
			while (soundWritten < until)
			{
				// count is in stereo frames; Read is asked for two floats per frame, and its
				// result is halved back to frames.
				var count = (int)Math.Min(4096, until - soundWritten);
				var blocks = sound.Read(floats, 0, count * 2) / 2;
				if (blocks <= 0)
				{
					// The sound ran out: soundWritten is pushed to the maximum so later calls
					// write nothing.
					soundWritten = long.MaxValue;
					return;
				}

				for (var i = 0; i < blocks * 2; i++)
				{
					// Clamped first, so peaks beyond full scale become 32767 and not a wrapped
					// value. Stored little-endian.
					var pcmValue = (int)Math.Round(Math.Clamp(floats[i], -1f, 1f) * 32767);
					pcm[i * 2] = (byte)pcmValue;
					pcm[i * 2 + 1] = (byte)(pcmValue >> 8);
				}

				// Four bytes per stereo frame; the position is in sample frames.
				writer.WriteAudio(pcm, blocks * 4, soundWritten);
				soundWritten += blocks;
			}
		}

		try
		{
			long index = 0;
			foreach (var buffer in queue.GetConsumingEnumerable(stop.Token))
			{
				// Sound up to the end of picture index: at 48000 Hz and 30 pictures a second,
				// picture 0 waits for 1600 frames.
				Until((long)((index + 1) * (double)sampleRate / frameRate));
				fixed (byte* pointer = buffer)
				{
					writer.WriteVideo((nint)pointer, width * 4, index++);
				}

				spare.Add(buffer);
				// 98% at the last picture; the rest is left for the closing sound and Finish.
				progress?.Report(0.98 * index / pictures.Count);
			}

			// Rethrows a reader failure that ended the queue early, so a short copy isn't finished
			// as if whole.
			reader.GetAwaiter().GetResult();
			// The sound after the last picture is written out too.
			Until(sampleFrames);
			// Finish runs only after every picture and all the sound are written.
			writer.Finish();
		}
		catch (Exception)
		{
			// The reader is cancelled and waited for, so nothing still hands it pictures.
			stop.Cancel();
			try
			{
				// Waiting means no callback is still using the queue or the buffers when they are
				// disposed.
				reader.GetAwaiter().GetResult();
			}
			catch (Exception)
			{
				// The save's own reason to fail is the one that gets reported.
			}

			// A bare throw keeps the original exception and its stack.
			throw;
		}

		progress?.Report(1);
		return writer.EncoderNote;
	}

	private static string SaveSound(AudioBuffer audio, double from, double to, VideoCopyChoice choice, string path,
		IProgress<double>? progress, CancellationToken cancellation)
	{
		var sound = Sound(audio, from, to, out var sampleFrames);
		var options = new ExportOptions
		{
			Format = choice.Format switch
			{
				VideoCopyFormat.Mp3 => ExportFormat.Mp3,
				VideoCopyFormat.Flac => ExportFormat.Flac,
				_ => ExportFormat.Wav
			},
			Mp3Quality = choice.Quality switch
			{
				VideoCopyQuality.High => Mp3Quality.Cbr320,
				VideoCopyQuality.Medium => Mp3Quality.Cbr192,
				_ => Mp3Quality.Cbr128
			},
			FlacBitDepth = Depth(choice.Quality),
			WavDepth = Depth(choice.Quality) == 24 ? PcmDepth.Int24 : PcmDepth.Int16
		};
		// A null note from the encoder becomes an empty string.
		return AudioEncoder.Encode(sound, path, options, sampleFrames, done => progress?.Report(done),
			cancellation) ?? string.Empty;
	}

	/// <summary>The edit's sound from (inclusive) to (exclusive), as stereo: a mono sound is doubled.</summary>
	private static ISampleProvider Sound(AudioBuffer audio, double from, double to, out long frames)
	{
		// Seconds are rounded to sample frames and kept within the buffer; the end is never before
		// the start, so an empty range gives 0 frames.
		var first = (int)Math.Clamp(Math.Round(from * audio.SampleRate), 0, audio.Frames);
		var last = (int)Math.Clamp(Math.Round(to * audio.SampleRate), first, audio.Frames);
		frames = last - first;
		var slice = audio.Slice(first, last - first);
		return new AudioBufferSampleProvider(new AudioBuffer(
			slice.ChannelCount >= 2 ? [slice.Channels[0], slice.Channels[1]] : [slice.Channels[0], slice.Channels[0]],
			audio.SampleRate));
	}

	private static int Mp3Bitrate(VideoCopyQuality quality)
		=> quality switch
		{
			VideoCopyQuality.High => 320000,
			VideoCopyQuality.Medium => 192000,
			_ => 128000
		};

	private static int Depth(VideoCopyQuality quality) => quality == VideoCopyQuality.High ? 24 : 16;

	/// <summary>
	/// Turns BGRA pixels into NV12 for hardware encoders: BT.709 video-range values, the luma at
	/// full size followed by one interleaved plane of colour, a pair for each 2x2 block.
	/// </summary>
	/// <param name="pixels">The picture, BGRA.</param>
	/// <param name="stride">Its row length in bytes.</param>
	/// <param name="width">Its width in pixels: an even number.</param>
	/// <param name="height">Its height in pixels: an even number.</param>
	/// <param name="nv12">The converted picture, width times height times three over two bytes.</param>
	public static unsafe void BgraToNv12(nint pixels, int stride, int width, int height, byte[] nv12)
	{
		var source = (byte*)pixels;
		fixed (byte* planes = nv12)
		{
			var chroma = planes + width * height;
			for (var row = 0; row < height; row++)
			{
				var input = source + row * stride;
				var luma = planes + row * width;
				for (var column = 0; column < width; column++)
				{
					int blue = input[column * 4], green = input[column * 4 + 1], red = input[column * 4 + 2];
					// Fixed-point weights out of 256 for video-range luma, 16 to 235: white gives
					// 235, black 16.
					luma[column] = (byte)(((47 * red + 157 * green + 16 * blue + 128) >> 8) + 16);
				}
			}

			for (var row = 0; row < height / 2; row++)
			{
				// Each colour pair averages a 2x2 block, so width and height must be even or the
				// last row and column are left out.
				var top = source + row * 2 * stride;
				var bottom = top + stride;
				var plane = chroma + row * width;
				for (var column = 0; column < width / 2; column++)
				{
					var pair = column * 8;
					// Each sum is four pixels, so the divide by 1024 is both the weight scale of
					// 256 and the average of four.
					int blue = top[pair] + top[pair + 4] + bottom[pair] + bottom[pair + 4];
					int green = top[pair + 1] + top[pair + 5] + bottom[pair + 1] + bottom[pair + 5];
					int red = top[pair + 2] + top[pair + 6] + bottom[pair + 2] + bottom[pair + 6];
					// Clamped to video range, 16 to 240, for the encoder.
					plane[column * 2] = (byte)Math.Clamp(((-26 * red - 87 * green + 112 * blue + 512) >> 10) + 128,
						16, 240);
					plane[column * 2 + 1] = (byte)Math.Clamp(((112 * red - 102 * green - 10 * blue + 512) >> 10) + 128,
						16, 240);
				}
			}
		}
	}
}
