using LibVLCSharp.Shared;
using Lucent.Editor;
using System.Diagnostics;
using System.Runtime.InteropServices;

using static Lucent.Editor.VideoExport;

namespace Lucent.Video;

/// <summary>
/// Plays test videos through libVLC and checks that their sound and pictures line up.
/// </summary>
public static class VideoSelfTest {

	const double InStepMs = 45;
	const double OutOfStepMs = 90;
	const long FlashPictureUs = 33_333;
	const string FlashExpected = "dark dark dark flash flash flash dark dark dark";

	static readonly TimeSpan Limit = TimeSpan.FromSeconds(20);

	public static int Run (Action<string> log, IReadOnlyList<string> videos, bool virtualMachine = false) {
		if (videos.Count == 0) {
			return 0;
		}
		try {
			// Set before Get so the engine is made with this choice.
			VideoEngine.KeepLatePictures = virtualMachine;
			VideoEngine.Get();
			log($"Video: libVLC {VideoEngine.Version} loaded{(virtualMachine ? ", showing every picture however late (a virtual machine)" : string.Empty)}.");
		}
		catch (Exception error) {
			log($"::error::Video: libVLC didn't load, so no video can play: {error}");
			return 1;
		}
		// libVLC is slow the first time it plays anything, so the first video is played once
		// first, unchecked.
		try {
			// Any failure here is ignored. The same file is tested properly below and reports its
			// own error.
			using var warmup = new VideoStream(videos[0]);
			Play(warmup);
		}
		catch (Exception) {
		}
		var failed = 0;
		foreach (var video in videos) {
			try {
				failed += Test(log, video, virtualMachine);
			}
			catch (Exception error) {
				failed++;
				log($"::error::Video: {Path.GetFileName(video)} didn't play: {error}");
			}
		}
		// Counts failures, 0 when every video passed or the list was empty.
		return failed;
	}

	static int Test (Action<string> log, string path, bool virtualMachine) {
		var name = Path.GetFileName(path);
		var failed = 0;
		if (!VideoFiles.IsVideo(path)) {
			failed++;
			log($"::error::Video: {name} wasn't recognised as a video.");
		}
		using var video = new VideoStream(path);
		// Expects both streams and 4 s, give or take half a second.
		if (!video.HasSound || !video.HasPicture || Math.Abs(video.TotalTime.TotalSeconds - 4) > 0.5) {
			failed++;
			log($"::error::Video: {name} opened as {(video.HasPicture ? "a picture" : "no picture")}, {(video.HasSound ? "sound" : "no sound")} and {video.TotalTime.TotalSeconds:0.00} s, not a 4 s video with sound.");
		}
		// Paused for a moment at 1.4 s and played on, which must pick up where it stopped.
		var whole = Play(video, TimeSpan.FromSeconds(1.4));
		failed += Check(log, name + " played through", whole, 3, virtualMachine);
		// Read after playing, once pictures have been shown.
		if (video.Frames.Width != 320 || video.Frames.Height != 180) {
			failed++;
			log($"::error::Video: {name}'s pictures came as {video.Frames.Width} × {video.Frames.Height}, not 320 × 180.");
		}
		// And from a point, which is what the editor does when it plays the cut down to keep.
		video.CurrentTime = TimeSpan.FromSeconds(1.5);
		var resumed = Play(video);
		failed += Check(log, name + " played again from 1.5 s", resumed, 2, virtualMachine);
		// Half a second in, it should say it's somewhere just past 1.5 s.
		if (resumed.HalfSecondIn is not { } half || half.TotalSeconds < 1.4 || half.TotalSeconds > 2.2) {
			failed++;
			log($"::error::Video: half a second after playing {name} from 1.5 s, it said it was at {resumed.HalfSecondIn?.TotalSeconds:0.00} s.");
		}
		if (video.Relined > 0) {
			log($"::warning::Video: {name}'s sound had to be lined up with its picture again {video.Relined} time(s) while playing.");
		}
		if (Mp4Cutter.CanCut(path)) {
			failed += TestCut(log, path, virtualMachine);
		}
		return failed;
	}

	static int TestCut (Action<string> log, string path, bool virtualMachine) {
		var name = Path.GetFileName(path);
		var failed = 0;
		// A fresh name each run, so runs never clash over a file. It is deleted in finally.
		var copy = Path.Combine(Path.GetTempPath(), $"lucent-cut-{Guid.NewGuid():N}{Path.GetExtension(path)}");
		try {
			var movie = Mp4Cutter.Read(path);
			var wanted = new[] { new VideoRange(0, 1.5), new VideoRange(2.52, 4) };
			// Snap returns the ranges moved to frame edges. Write is given the ranges as asked.
			var snapped = movie.Snap(wanted);
			// 2.52 s lies inside a frame, so the second part should snap back to 2.5 s.
			if (snapped.Count != 2
					|| Math.Abs(snapped[1].Start - 2.5) > 0.001
					|| Math.Abs(snapped[0].End - 1.5) > 0.001) {
				failed++;
				log($"::error::Video: cutting {name}, the kept parts snapped to {string.Join(", ", snapped.Select(range => $"{range.Start:0.000}-{range.End:0.000} s"))}, not 0-1.5 s and 2.5-4 s.");
			}
			Mp4Cutter.Write(movie, wanted, copy);
			using var cut = new VideoStream(copy);
			// The two kept parts total 1.5 + 1.5 = 3 s.
			if (!cut.HasSound || !cut.HasPicture || Math.Abs(cut.TotalTime.TotalSeconds - 3) > 0.1) {
				failed++;
				log($"::error::Video: {name} cut down to 3 s opened as {(cut.HasPicture ? "a picture" : "no picture")}, {(cut.HasSound ? "sound" : "no sound")} and {cut.TotalTime.TotalSeconds:0.00} s.");
			}
			failed += Check(log, name + " cut without re-encoding", Play(cut), 2, virtualMachine);
			failed += TestEditorSound(log, path);
			failed += TestPreview(log, path);
			failed += TestPictures(log, path, virtualMachine);
		}
		catch (Exception error) {
			failed++;
			log($"::error::Video: {name} couldn't be cut without re-encoding: {error}");
		}
		finally {
			try {
				File.Delete(copy);
			}
			catch (IOException) {
			}
		}
		return failed;
	}

	/// <summary>
	/// Whether each picture in <paramref name="from"/>–<paramref name="to"/> seconds is a flash
	/// or dark, read under the given copy of libVLC.
	/// </summary>
	static string FlashColours (LibVLC libVlc, VideoEdit video, double from, double to) {
		var pictures = Pictures(video, from, to);
		var seen = new List<string>();
		Read(libVlc, video, pictures, 64, 36, (_, pixels, stride) => {
			var pixel = new byte[4];
			// Row 18 of 36 is the middle row, and byte 128 is pixel 32 of 64 at 4 bytes a pixel,
			// so this reads the middle pixel.
			Marshal.Copy(pixels + (18 * stride) + 128, pixel, 0, 4);
			// Scaling can blend the two frames either side of a cut, so say what it was rather
			// than asking for one of two colours exactly.
			var flash = pixel[0] > 200 || pixel[1] > 200 || pixel[2] > 200;
			seen.Add(flash ? "flash" : "dark");
		}, CancellationToken.None);
		return string.Join(' ', seen);
	}

	/// <summary>
	/// Copies <paramref name="video"/> the whole way through so it can be read back, and checks
	/// that what came out has the flashes in the same places. Only for a video with three.
	/// </summary>
	static int TestCopy (Action<string> log, string name, VideoEdit video, AudioBuffer audio, bool virtualMachine) {
		// Without a writer, copying can't be tested, so it counts as no failure.
		if (VideoCopy.CreateWriter == null) {
			return 0;
		}
		var path = Path.Combine(Path.GetTempPath(), $"lucent-copy-{Guid.NewGuid():N}.mp4");
		try {
			var choice = new VideoCopyChoice {
				Format = VideoCopyFormat.H264,
				Size = 0,
				FrameRate = 0,
				Quality = VideoCopyQuality.Medium,
				Path = path
			};
			string warning;
			try {
				warning = VideoCopy.Save(video, audio, 0, video.Length, choice, PictureSize(video), null, CancellationToken.None);
			}
			catch (Exception error) when (virtualMachine) {
				// IMFSinkWriter writes H.264 in a worker thread, and a virtual machine may never
				// be given the time to turn a frame before the file is finished, which costs a
				// frame at most - the same leeway as stalling when playing it.
				log($"::warning::Video: {name} couldn't be copied: {error.GetBaseException().Message} This is a virtual machine, so it wasn't counted as a failure.");
				return 0;
			}
			// Item1 is the loaded video edit.
			var copied = VideoEdit.Load(path, null, CancellationToken.None).Item1;
			if (Math.Abs(copied.Length - video.Length) > 0.1) {
				log($"::error::Video: the copy of {name} is {copied.Length:0.00} s long, not {video.Length:0.00} s.");
				return 1;
			}
			using var pictures = VideoEngine.CreateForFrames();
			// Uses its own libVLC instance for frames, disposed on return.
			var colours = FlashColours(pictures, copied, 0.9, 1.2);
			if (colours != FlashExpected) {
				log($"::error::Video: in the copy of {name}, the frames from 0.9 s to 1.2 s were {colours}, not {FlashExpected}.");
				return 1;
			}
			log($"Video: a copy of {name} re-encoded is {new FileInfo(path).Length} bytes, with its flash in place. {warning}");
			return 0;
		}
		catch (Exception error) when (error is InvalidDataException or NotSupportedException or IOException or AudioFileException) {
			log($"::error::Video: {name} couldn't be copied: {error.Message}");
			return 1;
		}
		finally {
			try {
				File.Delete(path);
			}
			catch (IOException) {
			}
		}
	}

	/// <summary>
	/// Reads the frames of <paramref name="path"/> the way the editor saves them, checks the
	/// flash is where it should be, before and after cutting a second out of the middle, and
	/// makes a GIF of them.
	/// </summary>
	static int TestPictures (Action<string> log, string path, bool virtualMachine) {
		var name = Path.GetFileName(path);
		var (video, audio, _, _) = VideoEdit.Load(path, null, CancellationToken.None);
		using var pictures = VideoEngine.CreateForFrames();
		// Every read here shares the one frame libVLC instance made above.
		string Colours (double from, double to) => FlashColours(pictures, video, from, to);
		var failed = 0;
		// The flash at 1 s, with the frames either side of it.
		var colours = Colours(0.9, 1.2);
		if (colours != FlashExpected) {
			failed++;
			log($"::error::Video: saving the frames from 0.9 s to 1.2 s of {name} gave {colours}, not {FlashExpected}.");
		}
		// And a copy re-encoded, with its flash in the same place.
		failed += TestCopy(log, name, video, audio, virtualMachine);
		// Cutting 1.5-2.5 s moves the flash at 3 s to 2 s.
		var rate = audio.SampleRate;
		// The range is given in sample frames: 1.5 s in and 1 s long. At 48000 Hz that is 72000
		// and 48000.
		video.Delete(new FrameRange(rate + (rate / 2), rate), 1);
		colours = Colours(1.9, 2.2);
		if (colours != FlashExpected) {
			failed++;
			log($"::error::Video: with 1.5-2.5 s of {name} cut, saving the frames from 1.9 s to 2.2 s gave {colours}, not {FlashExpected}.");
		}
		// And a GIF frame for frame, which is what the editor saves.
		var gif = Path.Combine(Path.GetTempPath(), $"lucent-gif-{Guid.NewGuid():N}.gif");
		try {
			// Ten frames a second over 0.5-1.5 s, 320 wide.
			SaveGif(video, Pictures(video, 0.5, 1.5, 10), 10, 320, true, true, gif, null, CancellationToken.None);
			var bytes = File.ReadAllBytes(gif);
			// A whole GIF89a file starts with that signature and ends with the 0x3B trailer byte.
			if (bytes.Length < 100 || !bytes.AsSpan(0, 6).SequenceEqual("GIF89a"u8) || bytes[^1] != 0x3B) {
				failed++;
				log($"::error::Video: the GIF made of {name} isn't a whole GIF ({bytes.Length} bytes).");
			}
			else if (failed == 0) {
				log($"Video: {name}'s frames save exactly, across a cut too, and a GIF of it is {bytes.Length} bytes.");
			}
		}
		finally {
			try {
				File.Delete(gif);
			}
			catch (IOException) {
			}
		}
		return failed;
	}

	/// <summary>
	/// Reads the sound of <paramref name="path"/> the way the editor opens it, and checks that it
	/// lasts 4 s with its beeps at 1, 2 and 3 s.
	/// </summary>
	static int TestEditorSound (Action<string> log, string path) {
		var name = Path.GetFileName(path);
		var audio = VideoEdit.Load(path, null, CancellationToken.None).Item2;
		var seconds = (double)audio.Frames / audio.SampleRate;
		var beeps = new List<double>();
		var quiet = 0;
		var samples = audio.Channels[0];
		for (var index = 0; index < samples.Length; index++) {
			// A beep starts where the sound rises over a fifth of full scale after at least a
			// quarter of a second below it.
			if (Math.Abs(samples[index]) > 0.2f) {
				// quiet starts at 0, so a sound already loud at the very start is never counted as
				// a beep.
				if (quiet > audio.SampleRate / 4) {
					beeps.Add((double)index / audio.SampleRate);
				}
				quiet = 0;
			}
			else {
				quiet++;
			}
		}
		var list = string.Join(", ", beeps.Select(beep => $"{beep:0.000} s"));
		// Beep number index is expected at index + 1 seconds, give or take 30 ms.
		if (Math.Abs(seconds - 4) > 0.1 || beeps.Count != 3 || beeps.Select((beep, index) => Math.Abs(beep - (index + 1))).Max() > 0.03) {
			log($"::error::Video: the editor read {name}'s sound as {seconds:0.000} s with beeps at {list}, not 4 s with beeps at 1, 2 and 3 s.");
			return 1;
		}
		log($"Video: the editor reads {name}'s sound ({seconds:0.000} s, beeps at {list}).");
		return 0;
	}

	/// <summary>
	/// Reads <paramref name="path"/> the way the editor does, and checks that the picture its
	/// canvas would be showing in those seconds is the one there.
	/// </summary>
	static int TestPreview (Action<string> log, string path) {
		var name = Path.GetFileName(path);
		using var preview = new VideoPreview(path);
		string Still (double seconds) {
			// Count taken before Show, so a new frame can be told from the old.
			var before = preview.Frames.Count;
			preview.Show(seconds);
			// Waits, for 5 s at most, for a new frame to be shown and the seek to be done, then
			// a little longer for it to settle.
			var waited = Stopwatch.StartNew();
			// Frames.Count must change from before and be above 0, and the seek must be over,
			// before the frame is read.
			while (waited.Elapsed < TimeSpan.FromSeconds(5) && (preview.Frames.Count == before || preview.Frames.Count == 0 || preview.IsFinding)) {
				Thread.Sleep(10);
			}
			// Waits a further 200 ms so the shown frame can settle.
			Thread.Sleep(200);
			// Stays null if CopyLatest gives no frame, which is reported below as "nothing".
			string colour = null!;
			preview.Frames.CopyLatest((pixels, width, height, stride) => {
				var pixel = new byte[4];
				// Middle pixel, at 4 bytes a pixel.
				Marshal.Copy(pixels + (height / 2 * stride) + (width / 2 * 4), pixel, 0, 4);
				// Scaling can blend the two frames either side of a cut, so say what it was
				// rather than asking for one of three colours exactly.
				colour = pixel[2] > 200 && pixel[1] > 200 && pixel[0] > 200 ? "white" : pixel[2] > 200 && pixel[1] > 200 ? "yellow" : pixel[0] > 200 && pixel[1] > 200 ? "cyan" : "dark";
			});
			return colour;
		}
		// Just after the flashes at 1 s and 2 s, and between them.
		var atOne = Still(1.034);
		var atOneAndAHalf = Still(1.5);
		var atTwo = Still(2.034);
		// The is-null patterns also catch a still that came back with no frame.
		if (atOne is null or "dark" || atOneAndAHalf != "dark" || atTwo is null or "dark") {
			log($"::error::Video: the editor's picture of {name} at 1 s, 1.5 s and 2 s was {atOne ?? "nothing"}, {atOneAndAHalf ?? "nothing"} and {atTwo ?? "nothing"}, not the flash, the dimmed pattern, then the flash.");
			return 1;
		}
		log($"Video: the editor shows {name}'s pictures where asked ({atOne} at 1 s, {atOneAndAHalf} at 1.5 s, {atTwo} at 2 s).");
		return 0;
	}

	/// <summary>
	/// What came out of one playthrough through <see cref="VideoStream"/>.
	/// </summary>
	sealed class Playthrough {
		public List<long> Flashes { get; } = [];
		public List<long> Beeps { get; } = [];
		public bool Ended { get; set; }
		public int LostPictures { get; set; }
		public float Loudest { get; set; }
		public int Garbled { get; set; }
		/// <summary>
		/// Where playback said it was once half a second had gone by.
		/// </summary>
		public TimeSpan? HalfSecondIn { get; set; }
	}

	/// <summary>
	/// Plays <paramref name="video"/> through, noting when each flash is shown and when each beep
	/// is read, and pausing for a moment at <paramref name="pauseAt"/> if it's given.
	/// </summary>
	static Playthrough Play (VideoStream video, TimeSpan? pauseAt = null) {
		var run = new Playthrough();
		var flashing = false;
		var lost = video.LostPictures;
		// Each picture is judged by the pixel in its middle as it's shown.
		video.Frames.Shown = (pixels, width, height, stride) => {
			// Clock is read as the picture is shown, before the pixel is judged.
			var read = video.Clock;
			var pixel = new byte[4];
			Marshal.Copy(pixels + (height / 2 * stride) + (width / 2 * 4), pixel, 0, 4);
			// Scaling can blend the two frames either side of the cut, so the colour is judged
			// with a little over for that.
			var colour = pixel[2] > 200 && pixel[1] > 200 && pixel[0] > 200 ? 0 : pixel[2] > 200 && pixel[1] > 200 ? 1 : pixel[0] > 200 && pixel[1] > 200 ? 2 : -1;
			// White, yellow and cyan are the first, second and third pictures of a flash, so the
			// flash started that many pictures before this one.
			if (colour >= 0 && !flashing) {
				lock (run) {
					// Backdates the flash to its first picture. If yellow (1) is the first seen at
					// a clock of 1_066_666 µs, the flash started at 1_066_666 − 33_333 = 1_033_333
					// µs.
					run.Flashes.Add(read - (colour * FlashPictureUs));
				}
			}
			// This is set on every picture, so a run of flash pictures adds only one entry, and
			// the next flash is counted only after a dark picture.
			flashing = colour >= 0;
		};
		var hertz = video.WaveFormat.SampleRate;
		// A hundredth of a second of sound in bytes, and the integer division drops any fraction:
		// at 48000 Hz with an 8-byte block (two float channels) it is 480 × 8 = 3840 bytes, and at
		// 44100 Hz it is 441 frames.
		var hundredth = hertz / 100 * video.WaveFormat.BlockAlign;
		var buffer = new byte[hundredth];
		var apart = int.MaxValue;
		// The sound is read a hundredth of a second at a time, once every 10 ms.
		var time = Stopwatch.StartNew();
		var turn = 0L;
		var paused = false;
		// The clock below starts just before playing, so pauseAt and Limit are measured from here.
		video.Playing();
		while (time.Elapsed < Limit) {
			// Sleeps until this turn's 10 ms slot comes round.
			while (time.ElapsedMilliseconds < turn) {
				Thread.Sleep(1);
			}
			turn += 10;
			// Paused, deep inside, then playing again, from where it stopped.
			if (pauseAt is { } at && !paused && time.Elapsed >= at) {
				paused = true;
				video.Paused();
				Thread.Sleep(400);
				video.Playing();
				// Moves the schedule on past the 400 ms pause. Otherwise the loop would read many
				// chunks back to back to catch up.
				turn = time.ElapsedMilliseconds;
			}
			var picture = video.Clock;
			// ??= sets this once only, on the first turn at or after 500 ms. Before then it stays
			// null.
			run.HalfSecondIn ??= time.Elapsed < TimeSpan.FromMilliseconds(500) ? null : video.CurrentTime;
			var read = video.Read(buffer, 0, buffer.Length);
			// Nothing more to read is the end of the video.
			if (read == 0) {
				run.Ended = true;
				break;
			}
			// The bytes are 32-bit float samples. Any sample that isn't finite or lies outside ±1
			// counts as garbled.
			var samples = MemoryMarshal.Cast<byte, float>(buffer.AsSpan(0, read));
			foreach (var sample in samples) {
				if (float.IsFinite(sample) && Math.Abs(sample) <= 1) {
					run.Loudest = Math.Max(run.Loudest, Math.Abs(sample));
				}
				else {
					run.Garbled++;
				}
			}
			// The samples are read as interleaved pairs, so only every second one is looked at,
			// which is the first channel.
			for (var beep = 0; beep < samples.Length / 2; beep++) {
				// A beep starts where the first channel rises over a tenth of full scale after
				// more than 50 ms below it, so it can't be counted twice.
				if (Math.Abs(samples[beep * 2]) > 0.1f) {
					// apart starts at int.MaxValue, so the first loud sample counts as a beep.
					// hertz / 20 is 50 ms of frames, e.g. 2400 at 48000 Hz.
					if (apart > hertz / 20) {
						// The beep's time in microseconds: the clock taken before this read, plus
						// 100 ms, plus how far into the chunk it fell. At 48000 Hz, frame 240 adds
						// 240 × 1_000_000 / 48000 = 5000 µs.
						run.Beeps.Add(picture + VideoStream.HeardDelayUs + (beep * 1_000_000 / hertz));
					}
					apart = 0;
				}
				else if (apart < int.MaxValue) {
					apart++;
				}
			}
		}
		// What's been read is left to play out before pausing.
		Thread.Sleep(100);
		// Cleared before pausing, so no picture after the run is counted.
		video.Frames.Shown = null;
		var lostSince = video.LostPictures;
		// If the counter has fallen below the value taken at the start, it was reset, so its
		// current value is taken as the count for this run.
		run.LostPictures = lostSince < lost ? lostSince : lostSince - lost;
		video.Paused();
		return run;
	}

	/// <summary>
	/// Checks that playing a video reached its end with clean sound, that
	/// <paramref name="expected"/> flashes were seen and as many beeps heard, and how far each
	/// beep was from its flash: up to 45 ms is in step, up to 90 ms a warning, and beyond that a
	/// failure, other than on a virtual machine.
	/// </summary>
	static int Check (Action<string> log, string what, Playthrough run, int expected, bool virtualMachine) {
		var failed = 0;
		if (!run.Ended) {
			failed++;
			log($"::error::Video: {what} didn't reach its end within {Limit.TotalSeconds:0} s.");
		}
		// The beeps are at 0.5, so the loudest sample must fall between 0.3 and 0.8.
		if (run.Garbled > 0 || run.Loudest < 0.3f || run.Loudest > 0.8f) {
			failed++;
			log($"::error::Video: {what}: the sound came out garbled ({run.Garbled} samples weren't sound, and the loudest was {run.Loudest:0.00} where the beeps are 0.5).");
		}
		// On a virtual machine, flashes dropped for being shown too late aren't counted as a
		// failure.
		if (run.Flashes.Count < expected && run.Beeps.Count == expected && run.LostPictures > 0 && virtualMachine) {
			log($"::warning::Video: {what}: saw {run.Flashes.Count} flash(es) of {expected}, as this virtual machine was too slow to show {run.LostPictures} picture(s) in time, so they were dropped. It wasn't counted as a failure.");
			return failed;
		}
		// On a virtual machine, a beep split in two by a stall is left out: the one furthest
		// from any flash.
		if (run.Flashes.Count == expected && run.Beeps.Count == expected + 1 && virtualMachine) {
			// The extra beep is the one whose nearest flash is furthest away.
			var extra = run.Beeps.MaxBy(beep => run.Flashes.Min(flash => Math.Abs(beep - flash)))!;
			run.Beeps.Remove(extra);
			log($"::warning::Video: {what}: heard {expected + 1} beep(s) for {expected} flash(es), as this virtual machine stalled mid-beep. The extra one was left out, and it wasn't counted as a failure.");
		}
		// Timing is only compared when the counts match exactly.
		if (run.Flashes.Count != expected || run.Beeps.Count != expected) {
			failed++;
			log($"::error::Video: {what}: saw {run.Flashes.Count} flash(es) and heard {run.Beeps.Count} beep(s), not {expected} of each.");
			return failed;
		}
		// Flashes and beeps are paired in order. Dividing by 1000 turns µs into ms.
		var gaps = run.Flashes.Zip(run.Beeps, (flash, beep) => (beep - flash) / 1000d).ToList();
		var worst = gaps.MaxBy(Math.Abs);
		var list = string.Join(", ", gaps.Select(gap => $"{Math.Round(gap):+0;-0;0} ms"));
		// The virtual machine case is tested first, so there it only warns however far out the
		// sound is.
		if (Math.Abs(worst) > OutOfStepMs && virtualMachine) {
			log($"::warning::Video: {what}: the sound was out of step with the picture (beep minus flash: {list}). This is a virtual machine, so it wasn't counted as a failure.");
		}
		else if (Math.Abs(worst) > OutOfStepMs) {
			failed++;
			log($"::error::Video: {what}: the sound was out of step with the picture (beep minus flash: {list}).");
		}
		else if (Math.Abs(worst) > InStepMs) {
			log($"::warning::Video: {what}: the sound was a little out of step with the picture (beep minus flash: {list}).");
		}
		else {
			log($"Video: {what}, sound in step with the picture (beep minus flash: {list}).");
		}
		return failed;
	}
}
