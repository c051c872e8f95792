using System.Runtime.InteropServices;
using Lucent.Audio;
using Lucent.Mac.Interop;
using NAudio.Wave;

namespace Lucent.Mac.Audio;

/// <summary>
/// Captures the sound coming out of one app (or every app) through an output tap
/// (<see cref="AudioTap"/>), so that it can be equalized and then played through the chosen output.
/// Once the app is heard, its own output is muted, so the equalized copy replaces it.
/// </summary>
public sealed partial class SystemAudio : IDisposable
{
	private readonly AudioCapture _capture;

	/// <summary>Keeps alive the object the two callbacks are given.</summary>
	private GCHandle _self;

	private uint _tap;
	private uint _device;
	private nint _procId;
	private nint _description;

	private bool _listening;

	/// <summary>The equalizer whose settings are followed; <see cref="_shaping"/> holds the copy being applied.</summary>
	private Equalizer? _leader;

	/// <summary>
	/// The settings actually applied, in its own object on the capture thread, so that being
	/// copied into does not require anything that callback would block on.
	/// </summary>
	private Equalizer? _shaping;

	/// <summary>The sound captured, as the equalizer reads it.</summary>
	private BlockSource? _block;

	private ISampleProvider? _equalized;

	private volatile bool _muted;
	private int _muting;
	private int _channels = 2;
	private bool _interleaved = true;

	private float[] _mono = Array.Empty<float>();
	private float[] _left = Array.Empty<float>();
	private float[] _right = Array.Empty<float>();
	private float[] _stereo = Array.Empty<float>();
	private readonly object _tapGate = new();

	private SystemAudio(AudioCapture capture)
		=> _capture = capture;

	/// <summary>The equalizer being applied, or null until the app's own output has been muted.</summary>
	public Equalizer? Shaping => _muted ? _shaping : null;

	public event EventHandler<Exception>? Stopped;

	/// <summary>Whether this machine can be asked to listen to other apps at all.</summary>
	public static bool IsSupported => AudioTap.IsSupported;

	public static SystemAudio Start(AudioCapture capture)
		=> Start(capture, null, null);

	/// <summary>
	/// Listens to a single app rather than the machine, so that the rest of what is playing is left
	/// out of it entirely.
	/// </summary>
	public static SystemAudio StartForApp(AudioCapture capture, IReadOnlyList<uint> processes)
		=> Start(capture, processes, null);

	/// <summary>
	/// As <see cref="StartForApp(AudioCapture, IReadOnlyList{uint})"/>, with an equalizer shaping
	/// it instead of the one <paramref name="capture"/> was started with.
	/// </summary>
	public static SystemAudio StartForApp(AudioCapture capture, IReadOnlyList<uint> processes, Equalizer? equalizer)
		=> Start(capture, processes, equalizer);

	public static List<uint> FindApp(IReadOnlyList<string> bundlePrefixes)
		=> IsSupported ? AudioTap.ProcessObjects(bundlePrefixes) : new List<uint>();

	private static SystemAudio Start(AudioCapture capture, IReadOnlyList<uint>? processes, Equalizer? equalizer)
	{
		if (!IsSupported)
			throw new PlatformNotSupportedException("Listening to other apps needs macOS 14.2 or later.");

		var sound = new SystemAudio(capture);

		try
		{
			sound.Open(processes, equalizer);
		}
		catch
		{
			// Disposing here releases whatever Open had set up before failing, since the caller
			// never receives the object.
			sound.Dispose();
			throw;
		}

		return sound;
	}

	/// <summary>The name of the default output device, if there is one.</summary>
	public static string? DefaultOutputName()
		=> OutputDevices.Open(null)?.Name;

	/// <summary>
	/// Called from whatever <see cref="CoreAudio"/> decides to call it from, which may not be a
	/// thread of ours; so through a GC handle, and on a static method.
	/// </summary>
	[UnmanagedCallersOnly]
	private static unsafe int OnOutputChanged(uint objectId, uint count, CoreAudio.AudioObjectPropertyAddress* addresses, nint clientData)
	{
		try
		{
			// The object could be gone by the time this is called, in which case there is
			// nothing to report.
			if (GCHandle.FromIntPtr(clientData).Target is SystemAudio sound)
				sound.Stopped?.Invoke(sound, null);
		}
		catch (Exception)
		{
		}

		// Always 0, whatever the handler did.
		return 0;
	}

	/// <summary>Called from the realtime audio thread with the buffers just captured.</summary>
	[UnmanagedCallersOnly]
	private static unsafe int OnInput(
		uint device,
		nint now,
		CoreAudio.AudioBufferList* input,
		nint inputTime,
		CoreAudio.AudioBufferList* output,
		nint outputTime,
		nint clientData)
	{
		try
		{
			// A null input list means nothing was captured, so there is nothing to equalize.
			if (input is not null && GCHandle.FromIntPtr(clientData).Target is SystemAudio sound)
				sound.Take(input, output);
		}
		catch (Exception)
		{
			// There is nowhere on this thread to report it to.
		}

		// Always 0, whether or not the block was taken.
		return 0;
	}

	/// <summary>
	/// Equalizes what has just been captured in place and plays it. Until the app's own output
	/// has been muted, the output is left silent so the app is not heard twice, and the mute is
	/// asked for, off this thread, as soon as there is sound.
	/// </summary>
	private unsafe void Equalize(int frames, CoreAudio.AudioBufferList* output)
	{
		if (!_muted)
		{
			// The output stays silent while the app's own output is still heard, so the two are
			// not played together.
			Silence(output);

			// Once a mute has been asked for, later blocks skip the scan; the flag is never
			// cleared here, so a mute that fails is not retried.
			if (Volatile.Read(in _muting) == 0 && HeardSound(frames))
			{
				// Set before queuing so that the next callback, which may come before Mute runs,
				// does not queue a second one.
				Interlocked.Exchange(ref _muting, 1);
				ThreadPool.QueueUserWorkItem(_ => Mute());
			}

			return;
		}

		// NAudio's audio is interleaved between channels; here it is one block per channel,
		// so it is interleaved for the equalizer, and then split back out.
		if (_stereo.Length < frames * 2)
			_stereo = new float[frames * 2];

		for (var frame = 0; frame < frames; frame++)
		{
			// Each frame of one block per channel goes to two slots, left then right: frame 3
			// lands at indexes 6 and 7.
			_stereo[frame * 2] = _left[frame];
			_stereo[frame * 2 + 1] = _right[frame];
		}

		// The source is handed the same array the equalizer reads into, so its Read copies nothing
		// and the shaping happens in place.
		_block!.Fill(_stereo, frames * 2);

		// The equalizer always outputs the two channels, whatever the device has.
		_equalized!.Read(_stereo, 0, frames * 2);

		for (var frame = 0; frame < frames; frame++)
		{
			_left[frame] = _stereo[frame * 2];
			_right[frame] = _stereo[frame * 2 + 1];
			// The mono copy is the average of the two shaped channels, for an output that has only
			// one.
			_mono[frame] = (_left[frame] + _right[frame]) / 2f;
		}

		Play(frames, output);
	}

	/// <summary>Whether the audio in a buffer holds anything loud enough to be sound at all.</summary>
	private bool HeardSound(int frames)
	{
		// Any sample above this on either channel counts as sound; a buffer of exact silence never
		// starts the mute.
		const float Threshold = 0.0001f;

		for (var frame = 0; frame < frames; frame++)
		{
			if (Math.Abs(_left[frame]) > Threshold || Math.Abs(_right[frame]) > Threshold)
				return true;
		}

		return false;
	}

	/// <summary>Mutes the tapped app's own output; runs off the capture thread, since that may block.</summary>
	private void Mute()
	{
		try
		{
			// Shares the gate with whatever clears the tap, so a mute never runs on a tap being
			// torn down.
			lock (_tapGate)
			{
				if (_tap != 0)
				{
					AudioTap.MuteWhileTapped(_tap, _description);
					// Set only after the mute succeeds and only while the tap still exists, so the
					// equalized copy is not played alongside an unmuted app.
					_muted = true;
				}
			}
		}
		catch (Exception ex)
		{
			// The app's own output goes on playing unequalized.
			System.Diagnostics.Trace.WriteLine("Couldn't play the app through the equalizer: " + ex.Message);
		}
	}

	/// <summary>Copies the leader's settings into the ones being applied.</summary>
	private void OnLeaderChanged(object? sender, EventArgs e)
	{
		if (_leader is { } leader)
			_shaping?.CopyFrom(leader);
	}

	private void Grow(int frames)
	{
		// The three buffers are grown together, so checking one is enough; they only ever grow, so
		// the capture thread stops allocating once the largest block has been seen.
		if (_mono.Length < frames)
		{
			_mono = new float[frames];
			_left = new float[frames];
			_right = new float[frames];
		}
	}

	/// <summary>Hands the equalizer the block just captured.</summary>
	private sealed class BlockSource : ISampleProvider
	{
		private int _count;
		private float[] _samples = Array.Empty<float>();

		public BlockSource(int sampleRate)
			=> WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 2);

		public WaveFormat WaveFormat { get; }

		public void Fill(float[] samples, int count)
		{
			_samples = samples;
			_count = count;
		}

		public int Read(float[] buffer, int offset, int count)
		{
			// Gives no more than remains of the block, so a second Read of the same block returns
			// 0 instead of repeating it.
			var read = Math.Min(count, _count);

			// Copies only when the equalizer reads into another array or at an offset.
			if (buffer != _samples || offset != 0)
				Array.Copy(_samples, 0, buffer, offset, read);

			_count -= read;

			return read;
		}
	}
}
