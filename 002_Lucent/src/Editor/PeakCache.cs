namespace Lucent.Editor;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lucent.Editor.Dsp;
using NAudio.Wave;

/// <summary>
/// Minimum and maximum for blocks of the source, at several sizes at once, so a waveform or a
/// loudness answer at any zoom costs what it shows rather than what the track contains.
/// </summary>
/// <remarks>
/// Each level coarsens four blocks of the one below rather than re-reading the audio, so a level
/// here costs a quarter of the one that feeds it, and all the upper levels together cost about a
/// third of the finest one.
/// </remarks>
public sealed class PeakCache
{
	/// <summary>Frames per block at the finest level. Extremes only hold where a block was actually over, so this is the most a boundary can be out.</summary>
	public const int BaseBlock = 16;

	const int Fan = 4;

	readonly float[][][] _levels;

	PeakCache(AudioBuffer audio, float[][][] levels)
	{
		Audio = audio;
		_levels = levels;
	}

	/// <summary>What gets measured, whose audio the levels were built from, so holding both means holding the audio once.</summary>
	public AudioBuffer Audio { get; }

	/// <summary>
	/// Every level a channel has, finest first, each holding a minimum and a maximum per block, so an
	/// interval scan reads what it needs rather than building one.
	/// </summary>
	public static PeakCache Build(AudioBuffer audio)
	{
		var levels = new float[audio.ChannelCount][][];
		Parallel.For(0, audio.ChannelCount, c =>
		{
			var data = audio.Channels[c];
			var chain = new List<float[]>();
			// The count rounds up, so a partly filled last block is still measured: 40 frames give
			// 3 blocks.
			var blocks = (data.Length + BaseBlock - 1) / BaseBlock;
			// At least one pair is kept, so an empty channel still has a level to read.
			var finest = new float[Math.Max(1, blocks) * 2];
			for (var b = 0; b < blocks; b++)
			{
				var from = b * BaseBlock;
				var to = Math.Min(data.Length, from + BaseBlock);
				var lo = data[from];
				var hi = lo;
				for (var i = from + 1; i < to; i++)
				{
					var v = data[i];
					// The else is enough because a value below the running low can never also be
					// above the running high.
					if (v < lo) lo = v; else if (v > hi) hi = v;
				}
				finest[2 * b] = lo;
				finest[2 * b + 1] = hi;
			}
			chain.Add(finest);
			var level = finest;
			// Each level has a quarter as many blocks as the one below, rounded up, until a single
			// block covers the whole channel: 100 blocks give 25, 7, 2, then 1.
			while (level.Length / 2 > 1)
			{
				var count = (level.Length / 2 + Fan - 1) / Fan;
				var coarse = new float[count * 2];
				for (var b = 0; b < count; b++)
				{
					// These start at the far ends of the range, so any real value replaces them,
					// and every coarse block covers at least one finer one.
					var lo = float.MaxValue;
					var hi = float.MinValue;
					var first = b * Fan;
					var last = Math.Min(level.Length / 2, first + Fan);
					for (var i = first; i < last; i++)
					{
						lo = Math.Min(lo, level[2 * i]);
						hi = Math.Max(hi, level[2 * i + 1]);
					}
					coarse[2 * b] = lo;
					coarse[2 * b + 1] = hi;
				}
				chain.Add(coarse);
				level = coarse;
			}
			levels[c] = chain.ToArray();
		});
		return new PeakCache(audio, levels);
	}

	/// <summary>
	/// Minimum and maximum over <c>[fromFrame, toFrame)</c>, read from the blocks that cover it at a
	/// level coarse enough that what it costs is bounded by the width of the picture rather than of
	/// the edit.
	/// </summary>
	/// <remarks>
	/// An interval too small for the blocks is read outright. Otherwise the blocks touching either
	/// end are read whole, so the answer may reach a little past the interval.
	/// </remarks>
	public (float Min, float Max) Range(int channel, double fromFrame, double toFrame)
	{
		var data = Audio.Channels[channel];
		// The ends are widened out to whole frames and clipped to the channel, so a request that
		// starts before 0 or ends past the end still reads real audio.
		var from = (long)Math.Floor(Math.Max(0, fromFrame));
		var to = (long)Math.Ceiling(Math.Min(data.Length, toFrame));
		if (to <= from)
		{
			// Narrower than a frame, which is what zooming far in produces: the interval still has
			// to be looked at rather than answered with an identical zero.
			if (from >= data.Length || data.Length == 0) return (0f, 0f);
			to = from + 1;
		}
		var span = to - from;
		// Below two base blocks, reading the frames directly costs no more than reading blocks and
		// gives an exact answer.
		if (span < BaseBlock * 2)
		{
			var lo = data[from];
			var hi = lo;
			for (var i = from + 1; i < to; i++)
			{
				var v = data[i];
				lo = Math.Min(lo, v);
				hi = Math.Max(hi, v);
			}
			return (lo, hi);
		}
		var depth = 0;
		var stride = (long)BaseBlock;
		// The climb stops while at least two blocks still fit in the interval, so the edges read
		// whole add little. A span of 1000 frames picks blocks of 256.
		while (depth + 1 < _levels[channel].Length && stride * Fan <= span / 2) { stride *= Fan; depth++; }
		var blocks = _levels[channel][depth];
		var first = from / stride;
		// This is clipped to the last block, because rounding up at the top can reach one frame
		// past the data.
		var last = Math.Min(blocks.Length / 2 - 1, (to - 1) / stride);
		var min = float.MaxValue;
		var max = float.MinValue;
		for (var i = first; i <= last; i++)
		{
			min = Math.Min(min, blocks[2 * i]);
			max = Math.Max(max, blocks[2 * i + 1]);
		}
		return (min, max);
	}
}

/// <summary>
/// The preview as NAudio hands it out, passed through a processor channel by channel, so the stream
/// that plays is the edit rather than what it was cut from.
/// </summary>
/// <remarks>
/// The treatment runs over what is about to be heard. Planes grow as they are first needed rather
/// than being sized up front, because the block NAudio asks for is not told before it comes.
/// </remarks>
public sealed class StreamPreviewProvider : NAudio.Wave.ISampleProvider
{
	readonly NAudio.Wave.ISampleProvider _source;
	readonly IStreamProcessor _processor;
	readonly float[][] _planes;

	public StreamPreviewProvider(NAudio.Wave.ISampleProvider source, IStreamProcessor processor)
	{
		_source = source;
		_processor = processor;
		WaveFormat = source.WaveFormat;
		_planes = new float[source.WaveFormat.Channels][];
		// The processor is cleared so no state carries over from an earlier stream into this one.
		processor.Reset();
	}

	public WaveFormat WaveFormat { get; }

	public int Read(float[] buffer, int offset, int count)
	{
		var channels = _planes.Length;
		// Whole frames only, so a read that stops partway through a frame leaves the partial
		// samples in the buffer, unprocessed and not counted.
		var frames = _source.Read(buffer, offset, count) / channels;
		if (frames == 0) return 0;
		for (var c = 0; c < channels; c++)
		{
			// A plane only grows and is never shrunk, so a later, smaller read leaves old samples
			// past the frame count, and the processor is told the count.
			if (_planes[c] == null || _planes[c].Length < frames) _planes[c] = new float[frames];
			for (var i = 0; i < frames; i++) _planes[c][i] = buffer[offset + i * channels + c];
		}
		// Processing is done in place on the planes, so the same arrays are copied back into the
		// interleaved buffer.
		_processor.Process(_planes, 0, frames);
		for (var c = 0; c < channels; c++)
			for (var i = 0; i < frames; i++) buffer[offset + i * channels + c] = _planes[c][i];
		return frames * channels;
	}
}
