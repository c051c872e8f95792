using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Lucent.Editor.Dsp;

/// <summary>
/// One spectrum per 4096 frames, reduced to the numbers the music measurements read: how much
/// energy each band has, which pitch class that energy lies on, and how loud the whole thing is.
/// The frames don't overlap, and at 44.1 kHz their bins lie 10.8 Hz apart.
/// </summary>
public sealed class SpectralFrames
{
	public const int Size = 4_096;
	public const double SilentLevel = -60;

	public double[][] Chroma { get; }
	public double[][] Bands { get; }
	public double[] Level { get; }
	public int Hop { get; }
	public int SampleRate { get; }

	public int Count => Level.Length;
	public double FramesPerSecond => SampleRate / (double)Hop;

	/// <summary>Band edges: sub, bass, low mids, mids, upper mids, highs.</summary>
	public static readonly double[] BandEdges = [20, 120, 400, 1200, 3500, 8000, 20000];

	// The chromagram is read between 65.4 Hz (C2) and 2.1 kHz (C7), five octaves.
	private const double LowestNote = 65.4;
	private const double HighestNote = 2_100;
	// A bin is a peak when it stands this far above the mean of the bins within the reach around
	// it. The threshold is low enough to keep the quiet pads that also belong to the chord.
	private const int PeakReach = 8;
	private const double PeakAbove = 2.5;

	private SpectralFrames(double[][] chroma, double[][] bands, double[] level, int hop, int sampleRate)
	{
		Chroma = chroma;
		Bands = bands;
		Level = level;
		Hop = hop;
		SampleRate = sampleRate;
	}

	/// <summary>
	/// Each frame on its own, across up to <paramref name="cores"/> cores (-1: as many as there
	/// are); each task keeps its own transform and two arrays of 4096 doubles. Cancellable because
	/// a drag slower than its spectrum has to be able to throw the measurement away.
	/// </summary>
	public static SpectralFrames Measure(AudioBuffer audio, CancellationToken cancel = default, int cores = -1)
	{
		var sampleRate = audio.SampleRate;
		// Integer division drops a tail shorter than 4096 samples. Audio under 4096 samples gives
		// no frames at all.
		var frames = audio.Frames / Size;
		var chroma = new double[frames][];
		var bands = new double[frames][];
		var level = new double[frames];

		// Which note and which band each bin belongs to; -1 for none.
		var note = new int[2048];
		var band = new int[2048];
		for (var b = 0; b < 2048; b++)
		{
			var hz = b * sampleRate / (double)Size;
			// Semitones from A440, plus 9, so C is 0. The outer +12 % 12 folds negatives into
			// 0..11. For example, 65.4 Hz is -33, -33 + 9 = -24, which gives C.
			note[b] = hz is >= LowestNote and <= HighestNote
				? (int)((Math.Round(12 * Math.Log2(hz / 440)) + 9) % 12 + 12) % 12
				: -1;
			band[b] = -1;
			for (var e = 0; e < BandEdges.Length - 1; e++)
				if (hz >= BandEdges[e] && hz < BandEdges[e + 1]) band[b] = e;
		}
		var window = new double[Size];
		// A Hann window over the whole frame.
		for (var i = 0; i < Size; i++) window[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (Size - 1));

		// The chromagram, the band levels and the frame's loudness all come out of the one pass
		// over the frame.
		var channels = audio.Channels;
		var channelCount = audio.ChannelCount;
		// MaxDegreeOfParallelism -1 means no limit.
		Parallel.For(0, frames, new ParallelOptions { CancellationToken = cancel, MaxDegreeOfParallelism = cores },
			() => (Fft: new Fft(Size), Frame: new double[Size], Imaginary: new double[Size]),
			(f, _, scratch) =>
			{
				var (fft, frame, imaginary) = scratch;
				var offset = f * Size;

				double energy = 0;
				for (var i = 0; i < Size; i++)
				{
					double sum = 0;
					foreach (var channel in channels) sum += channel[offset + i];
					var mono = sum / channelCount;
					energy += mono * mono;
					frame[i] = mono * window[i];
					// The transform works in place on the reused scratch, so the imaginary part
					// must be zeroed for every frame.
					imaginary[i] = 0;
				}
				fft.Transform(frame, imaginary, inverse: false);

				var chromaFrame = new double[12];
				var bandFrame = new double[BandEdges.Length - 1];
				for (var b = 0; b < 2048; b++)
				{
					// The magnitude overwrites the real part. Only the first 2048 bins are read
					// after this.
					frame[b] = Math.Sqrt(frame[b] * frame[b] + imaginary[b] * imaginary[b]);
					if (band[b] >= 0) bandFrame[band[b]] += frame[b] * frame[b];
				}
				// A bin credits its note only when it is a local peak standing above the bins
				// around it -- a tone's energy spreads over several bins, and only its peak names
				// the note. The reach is in bins, PeakReach either side.
				for (var b = PeakReach; b < 2048 - PeakReach; b++)
				{
					var magnitude = frame[b];
					// On two equal neighbouring bins only the left one passes, so a flat top
					// credits its note once.
					if (note[b] < 0 || magnitude <= frame[b - 1] || magnitude < frame[b + 1]) continue;
					double neighborhood = 0;
					for (var n = b - PeakReach; n <= b + PeakReach; n++) neighborhood += frame[n];
					// The neighbourhood of 17 bins includes the peak itself.
					if (magnitude > PeakAbove * neighborhood / (PeakReach * 2 + 1))
						chromaFrame[note[b]] += magnitude;
				}

				var total = chromaFrame.Sum();
				// Each frame sums to 1, so loud frames don't outweigh quiet ones in the key
				// totals. A frame with no peaks stays all zero.
				if (total > 0) for (var i = 0; i < 12; i++) chromaFrame[i] /= total;
				chroma[f] = chromaFrame;
				// The 1e-12 floor keeps the log finite: silence reads -120 dB.
				bands[f] = bandFrame.Select(p => 10 * Math.Log10(p / Size + 1e-12)).ToArray();
				level[f] = 10 * Math.Log10(energy / Size + 1e-12);
				return scratch;
			}, _ => { });
		return new SpectralFrames(chroma, bands, level, Size, sampleRate);
	}
}
