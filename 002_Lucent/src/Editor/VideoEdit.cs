using Lucent.Export;
using Lucent.Video;

namespace Lucent.Editor;

/// <summary>
/// An editable video: its picture track and its sound, cut together by the edits made to the sound.
/// </summary>
/// <remarks>
/// The timeline is the cut file's: every edit's sample numbers are this sound's own, and each edit
/// state keeps the file's segments it leaves, so undo and redo follow the sound's edits.
/// </remarks>
public sealed class VideoEdit
{
	/// <summary>
	/// Each edit state's segment list by its state number; the lists are never changed in place, so
	/// a state can be restored by reference.
	/// </summary>
	private readonly Dictionary<long, List<VideoRange>> _states = new();
	private List<VideoRange> _kept;

	private VideoEdit(Mp4Movie movie, int sampleRate)
	{
		Movie = movie;
		SampleRate = sampleRate;
		// The whole file, taken to the movie's own cut points; kept under state 0, the unedited
		// state that IsCut compares with.
		_kept = movie.Snap(new[] { new VideoRange(0, movie.Duration) }).ToList();
		_states[0] = _kept;
	}

	/// <summary>The file, as it is on disk.</summary>
	public Mp4Movie Movie { get; }

	/// <summary>The edit's timeline's own rate: the sound's.</summary>
	public int SampleRate { get; }

	/// <summary>The file's segments that remain after all the edits that have been made.</summary>
	public IReadOnlyList<VideoRange> Kept => _kept;

	/// <summary>How long the kept segments are, in seconds.</summary>
	public double Length => _kept.Sum(range => range.Length);

	/// <summary>
	/// Whether the file is a video the editor can cut.
	/// </summary>
	public static bool IsEditableVideo(string path)
		=> VideoFiles.IsVideo(path) && Mp4Cutter.CanCut(path);

	/// <summary>
	/// The editor's menu item for a file: open it, edit it as a video, or a disabled item for a
	/// video the editor can't cut.
	/// </summary>
	public static (string Label, bool Enabled) EditorMenuItem(string path)
	{
		if (!VideoFiles.IsVideo(path))
		{
			return ("Open in editor…", true);
		}

		return IsEditableVideo(path)
			? ("Edit video…", true)
			: ("Edit video (MP4, M4V and MOV only, for now)", false);
	}

	/// <summary>
	/// Loads a video to edit: its movie, and its sound as the timeline the editor opens it on.
	/// </summary>
	public static (VideoEdit Video, AudioBuffer Buffer, SourceFileInfo Info, bool WasStereo) Load(string path,
		IProgress<double>? progress,
		CancellationToken cancellation)
	{
		Mp4Movie movie;
		try
		{
			movie = Mp4Cutter.Read(path);
		}
		catch (VideoCutException ex)
		{
			throw new AudioFileException(ex.Message, ex);
		}

		if (!movie.HasVideo)
		{
			throw new AudioFileException("This file has no pictures, so it isn't a video.");
		}

		try
		{
			var direct = Mp4Sound.Decode(movie, AudioFileLoader.MaxDuration, progress, cancellation);
			if (direct is not null)
			{
				// Channels above two mean the sound was more than stereo; that is what the last
				// value reports.
				var (samples, sourceRate, channels, bits, kilobits) = direct.Value;
				return (new VideoEdit(movie, sourceRate), new AudioBuffer(samples, sourceRate),
					new SourceFileInfo(path, sourceRate, channels, bits, false, kilobits),
					channels > 2);
			}
		}
		catch (InvalidDataException ex)
		{
			throw new AudioFileException(ex.Message, ex);
		}
		catch (IOException ex)
		{
			throw new AudioFileException($"The video couldn't be read: {ex.Message}", ex);
		}

		// The sound couldn't be decoded directly: it's copied out to a file of its own and
		// loaded from there.
		var temporary = Path.Combine(Path.GetTempPath(), $"lucent-sound-{Guid.NewGuid():N}.m4a");
		try
		{
			if (!Mp4Cutter.WriteSound(movie, temporary, cancellation))
			{
				throw new AudioFileException(
					"This video has no sound. The editor cuts a video by its sound, so it can't open one without.");
			}

			(AudioBuffer Buffer, SourceFileInfo Info, bool WasStereo) loaded;
			try
			{
				loaded = AudioFileLoader.Load(temporary, progress, cancellation);
			}
			catch (AudioFileException)
			{
				// The copy didn't load: the video file itself may.
				try
				{
					// A sound that fails from its own copy is tried once more from the video
					// itself.
					loaded = AudioFileLoader.Load(path, progress, cancellation);
				}
				catch (AudioFileException ex)
				{
					var format = movie.Tracks.FirstOrDefault(track => track.IsSound)?.Format ?? string.Empty;
					throw new AudioFileException(
						$"The editor couldn't decode this video's sound ({SoundFormatName(format)}), so it can't open the video. It plays in the player as usual.",
						ex);
				}
			}

			// The info names the video, not the temporary sound file it was loaded from.
			return (new VideoEdit(movie, loaded.Buffer.SampleRate), loaded.Buffer, loaded.Info with { Path = path },
				loaded.WasStereo);
		}
		catch (VideoCutException ex)
		{
			throw new AudioFileException(ex.Message, ex);
		}
		finally
		{
			try
			{
				// Runs whether the load succeeded or not; a file still in use is left behind and
				// not reported.
				File.Delete(temporary);
			}
			catch (IOException)
			{
				// It stays in the temporary folder.
			}
		}
	}

	/// <summary>
	/// A sound track's format's readable name, for the message that names the format the editor
	/// couldn't decode.
	/// </summary>
	private static string SoundFormatName(string format)
	{
		return format.Trim().ToLowerInvariant() switch
		{
			"mp4a" => "AAC",
			"ac-3" => "Dolby Digital",
			"ec-3" => "Dolby Digital Plus",
			"opus" => "Opus",
			"flac" => "FLAC",
			"alac" => "Apple Lossless",
			".mp3" or "mp3" => "MP3",
			"lpcm" or "ipcm" or "fpcm" or "sowt" or "twos" or "in24" or "in32" or "fl32" or "fl64" or "raw" =>
				"uncompressed",
			"samr" => "AMR",
			"" => "an unknown format",
			_ => $"\"{format.Trim()}\""
		};
	}

	/// <summary>
	/// The position in the file an edit's own position corresponds to.
	/// </summary>
	/// <param name="time">Seconds into the timeline.</param>
	/// <returns>Seconds into the file.</returns>
	public double OriginalTime(double time)
	{
		var at = 0d;
		foreach (var range in _kept)
		{
			if (time < at + range.Length)
			{
				// Math.Max keeps a negative time on the first segment's start.
				return range.Start + Math.Max(0, time - at);
			}

			at += range.Length;
		}

		// A time past the end maps to the end of the last kept segment; with nothing kept, to 0.
		return _kept.Count == 0 ? 0 : _kept[^1].End;
	}

	/// <summary>
	/// The timeline's own times at which two kept segments of the file meet.
	/// </summary>
	public IEnumerable<double> Joins()
	{
		var at = 0d;
		for (var i = 0; i < _kept.Count - 1; i++)
		{
			at += _kept[i].Length;
			yield return at;
		}
	}

	private double Seconds(int frame) => (double)frame / SampleRate;

	private int Frame(double seconds) => (int)Math.Round(seconds * SampleRate);

	/// <summary>
	/// Takes a selection to delete to the nearest cut points: its start to a clean cut point,
	/// its end to a keyframe.
	/// </summary>
	public FrameRange SnapDelete(FrameRange selection)
	{
		// A deleted range ends on a keyframe, so the picture after the join can be decoded on its
		// own.
		var start = Snap(Seconds(selection.Start), false);
		var end = Snap(Seconds(selection.End), true);
		// A selection that snaps to nothing, or to a reversed range, gives an empty range, which
		// callers see as no cut.
		return end <= start ? default : new FrameRange(Frame(start), Frame(end) - Frame(start));
	}

	/// <summary>
	/// Takes a selection to keep to the nearest cut points: its start to a keyframe, its end to
	/// a clean cut point.
	/// </summary>
	public FrameRange SnapTrim(FrameRange selection)
	{
		// A kept range starts on a keyframe so its first picture decodes without what was cut
		// before it.
		var start = Snap(Seconds(selection.Start), true);
		var end = Snap(Seconds(selection.End), false);
		return end <= start ? default : new FrameRange(Frame(start), Frame(end) - Frame(start));
	}

	/// <summary>The kept edge, keyframe or clean cut point nearest to a position on the timeline.</summary>
	private double Snap(double time, bool keyframe)
	{
		var best = 0d;
		var bestDistance = double.MaxValue;
		var at = 0d;
		foreach (var range in _kept)
		{
			void Consider(double original)
			{
				// The file's time moved to the timeline: the segment's own offset added to where
				// it starts there.
				var position = at + (original - range.Start);
				if (Math.Abs(position - time) >= bestDistance)
				{
					return;
				}

				bestDistance = Math.Abs(position - time);
				best = position;
			}

			Consider(range.Start);
			Consider(range.End);
			var candidates = keyframe
				? Movie.Keyframes
				: Movie.Tracks.First(track => track.IsVideo && track.Samples.Length > 0).CleanPoints
					.Select(point => point.Time);
			foreach (var cut in candidates)
			{
				// Only points strictly inside a segment count; its own edges are considered above.
				if (cut > range.Start && cut < range.End)
				{
					Consider(cut);
				}
			}

			at += range.Length;
		}

		// With nothing kept, the nearest point is 0.
		return best;
	}

	/// <summary>Deletes a range, and keeps what remains for the edit state.</summary>
	public void Delete(FrameRange range, long state)
	{
		var start = Seconds(range.Start);
		var end = Seconds(range.End);
		// Everything before the start and after the end; double.MaxValue stands for the rest of
		// the timeline.
		_kept = Keep(0, start).Concat(Keep(end, double.MaxValue)).ToList();
		// Stored under the state so undoing and redoing to it can bring these segments back.
		_states[state] = _kept;
	}

	/// <summary>Deletes everything but a range, and keeps what remains for the edit state.</summary>
	public void Trim(FrameRange range, long state)
	{
		_kept = Keep(Seconds(range.Start), Seconds(range.End)).ToList();
		_states[state] = _kept;
	}

	/// <summary>
	/// Makes the kept segments the ones the edit state left, when it is one of the states known
	/// here: the editor's undo and redo call for this.
	/// </summary>
	public void Follow(long state)
	{
		// An unknown state leaves the segments as they are.
		if (_states.TryGetValue(state, out var kept))
		{
			_kept = kept;
		}
	}

	/// <summary>Whether anything has been cut.</summary>
	public bool IsCut => !_kept.SequenceEqual(_states[0]);

	private IEnumerable<VideoRange> Keep(double from, double to)
	{
		var at = 0d;
		foreach (var range in _kept)
		{
			var start = Math.Max(from, at);
			var end = Math.Min(to, at + range.Length);
			// Pieces of half a millisecond or less are dropped, so rounding at a cut leaves no
			// sliver of a segment.
			if (end - start > 0.0005)
			{
				// The overlap, moved back from the timeline to the file's own times.
				yield return new VideoRange(range.Start + (start - at), range.Start + (end - at));
			}

			at += range.Length;
		}
	}

	/// <summary>Writes the cut file to a hidden temporary file beside the target, and returns its path.</summary>
	public string Write(string target, IProgress<double>? progress, CancellationToken cancellation)
	{
		var temporary = SafeFile.TemporaryPathFor(target);
		Mp4Cutter.Write(Movie, _kept, temporary, progress, cancellation);
		// The caller is left to move the returned file into place.
		SafeFile.Hide(temporary);
		return temporary;
	}
}
