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

	/// <summary>Whether the capture was told it is listening to other apps, so Dispose tells it they are let go.</summary>
	private bool _external;

	/// <summary>
	/// Taps the app (or every app), reads the tap's format, joins the tap and the default output in
	/// a private aggregate device and starts reading it. With an equalizer, a copy of its settings
	/// shapes what is heard; the copy follows it as it changes.
	/// </summary>
	private unsafe void Open(IReadOnlyList<uint>? processes, Equalizer? equalizer)
	{
		const string name = "Lucent listening";
		_self = GCHandle.Alloc(this);

		var (description, tapUuid) = processes is null
			? AudioTap.DescribeGlobalTap(name)
			: AudioTap.DescribeAppTap(name, processes);
		_description = description;
		CoreAudio.Check(AudioTap.AudioHardwareCreateProcessTap(_description, out var tap), "listen to other apps");
		lock (_tapGate)
			_tap = tap;

		var formatAddress = new CoreAudio.AudioObjectPropertyAddress(AudioTap.TapFormatProperty);
		var format = default(CoreAudio.AudioStreamBasicDescription);
		var size = (uint)sizeof(CoreAudio.AudioStreamBasicDescription);
		CoreAudio.Check(CoreAudio.AudioObjectGetPropertyData(_tap, &formatAddress, 0, null, ref size, &format),
			"read the format of other apps' sound");
		_channels = Math.Max(1, (int)format.ChannelsPerFrame);
		_interleaved = (format.FormatFlags & AudioTap.NonInterleavedFlag) == 0;
		var rate = (int)Math.Round(format.SampleRate);

		var output = OutputDevices.Open(null)
			?? throw new IOException("There's no sound output to listen to other apps on.");
		var aggregate = AudioTap.DescribeAggregate("Lucent-" + Guid.NewGuid(), name, output.Id, tapUuid);
		CoreAudio.Check(AudioTap.AudioHardwareCreateAggregateDevice(aggregate, out _device),
			"join other apps' sound to " + output.Name);

		if (equalizer is not null)
		{
			_leader = equalizer;
			_shaping = new Equalizer();
			_shaping.CopyFrom(equalizer);
			_leader.Changed += OnLeaderChanged;
			_block = new BlockSource(rate);
			_equalized = _shaping.Attach(_block);
		}

		delegate* unmanaged<uint, nint, CoreAudio.AudioBufferList*, nint, CoreAudio.AudioBufferList*, nint, nint, int> input = &OnInput;
		CoreAudio.Check(AudioTap.AudioDeviceCreateIOProcID(_device, (nint)input, GCHandle.ToIntPtr(_self), out _procId),
			"read other apps' sound");

		// A change of default output ends this listening; the owner starts again on the new one.
		var changed = new CoreAudio.AudioObjectPropertyAddress(CoreAudio.DefaultOutputDeviceProperty);
		delegate* unmanaged<uint, uint, CoreAudio.AudioObjectPropertyAddress*, nint, int> listener = &OnOutputChanged;
		CoreAudio.Check(CoreAudio.AudioObjectAddPropertyListener(CoreAudio.SystemObject, &changed, (nint)listener, GCHandle.ToIntPtr(_self)),
			"follow the sound output");
		_listening = true;

		_capture.BeginExternal(rate);
		_external = true;
		CoreAudio.Check(AudioTap.AudioDeviceStart(_device, _procId), "start listening to other apps");
	}

	/// <summary>
	/// Splits the captured block into left, right and mono, shapes and plays it when there is an
	/// equalizer (silence otherwise, since the app goes on playing itself), and hands it to the
	/// capture.
	/// </summary>
	private unsafe void Take(CoreAudio.AudioBufferList* input, CoreAudio.AudioBufferList* output)
	{
		var buffers = &input->Buffer;
		if (input->NumberBuffers == 0 || buffers[0].Data == null)
			return;

		var frames = _interleaved
			? (int)(buffers[0].DataByteSize / sizeof(float) / (uint)_channels)
			: (int)(buffers[0].DataByteSize / sizeof(float));
		if (frames <= 0)
			return;
		Grow(frames);

		for (var frame = 0; frame < frames; frame++)
		{
			float left, right;
			if (_interleaved)
			{
				var samples = (float*)buffers[0].Data;
				left = samples[frame * _channels];
				right = _channels > 1 ? samples[frame * _channels + 1] : left;
			}
			else
			{
				left = ((float*)buffers[0].Data)[frame];
				right = input->NumberBuffers > 1 && buffers[1].Data != null ? ((float*)buffers[1].Data)[frame] : left;
			}

			_left[frame] = left;
			_right[frame] = right;
			_mono[frame] = (left + right) / 2f;
		}

		if (_shaping is not null && output is not null)
			Equalize(frames, output);
		else if (output is not null)
			Silence(output);

		_capture.WriteExternal(_mono.AsSpan(0, frames), _left.AsSpan(0, frames), _right.AsSpan(0, frames));
	}

	private static unsafe void Silence(CoreAudio.AudioBufferList* output)
	{
		var buffers = &output->Buffer;
		for (var i = 0; i < output->NumberBuffers; i++)
		{
			if (buffers[i].Data != null)
				new Span<byte>(buffers[i].Data, (int)buffers[i].DataByteSize).Clear();
		}
	}

	/// <summary>
	/// Writes the shaped block to the output: left and right to its first two channels, the mono
	/// copy to an output of one, and silence to any further channels.
	/// </summary>
	private unsafe void Play(int frames, CoreAudio.AudioBufferList* output)
	{
		var buffers = &output->Buffer;
		for (var i = 0; i < output->NumberBuffers; i++)
		{
			var samples = (float*)buffers[i].Data;
			if (samples == null)
				continue;

			var channels = (int)Math.Max(1, buffers[i].NumberChannels);
			var room = (int)(buffers[i].DataByteSize / sizeof(float) / (uint)channels);
			for (var frame = 0; frame < room; frame++)
			{
				for (var channel = 0; channel < channels; channel++)
				{
					// Separate buffers are one channel each, counted from the first.
					var which = output->NumberBuffers > 1 ? i : channel;
					samples[frame * channels + channel] = frame >= frames ? 0f
						: channels == 1 && output->NumberBuffers == 1 ? _mono[frame]
						: which == 0 ? _left[frame]
						: which == 1 ? _right[frame]
						: 0f;
				}
			}
		}
	}

	public unsafe void Dispose()
	{
		if (_device != 0 && _procId != 0)
		{
			AudioTap.AudioDeviceStop(_device, _procId);
			AudioTap.AudioDeviceDestroyIOProcID(_device, _procId);
			_procId = 0;
		}

		if (_listening)
		{
			var changed = new CoreAudio.AudioObjectPropertyAddress(CoreAudio.DefaultOutputDeviceProperty);
			delegate* unmanaged<uint, uint, CoreAudio.AudioObjectPropertyAddress*, nint, int> listener = &OnOutputChanged;
			CoreAudio.AudioObjectRemovePropertyListener(CoreAudio.SystemObject, &changed, (nint)listener, GCHandle.ToIntPtr(_self));
			_listening = false;
		}

		if (_device != 0)
		{
			AudioTap.AudioHardwareDestroyAggregateDevice(_device);
			_device = 0;
		}

		lock (_tapGate)
		{
			if (_tap != 0)
			{
				AudioTap.AudioHardwareDestroyProcessTap(_tap);
				_tap = 0;
			}
		}

		if (_description != 0)
		{
			ObjC.Release(_description);
			_description = 0;
		}

		if (_leader is not null)
		{
			_leader.Changed -= OnLeaderChanged;
			_leader = null;
		}

		_shaping?.Detach();
		if (_external)
		{
			_capture.EndExternal();
			_external = false;
		}

		if (_self.IsAllocated)
			_self.Free();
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
