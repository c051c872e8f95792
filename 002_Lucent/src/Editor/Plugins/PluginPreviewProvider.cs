using NAudio.Wave;

namespace Lucent.Editor.Plugins;

/// <summary>
/// Runs a playback source through every plugin stage, in order, and lets their tails ring out
/// once the source ends.
///
/// <para>
/// <see cref="PreviewStage"/> has each stage run with its own host and bypass state — which is
/// what lets one preview hold several plugins in a row. The single-stage constructor keeps the
/// shape for one plugin.
/// </para>
/// </summary>
public sealed class PluginPreviewProvider : ISampleProvider
{
    private static readonly TimeSpan TailTime = TimeSpan.FromSeconds(3);

    private readonly ISampleProvider _source;
    private readonly IReadOnlyList<PreviewStage> _stages;
    private readonly float _volume;
    private readonly float[][] _planes;
    private int _tailLeft;
    private bool _sourceEnded;

    public PluginPreviewProvider(ISampleProvider source, PluginHost host, int generation, float volume)
        : this(source, [new PreviewStage(host, generation)], volume)
    {
    }

    public PluginPreviewProvider(
        ISampleProvider source, IReadOnlyList<PreviewStage> stages, float volume)
    {
        _source = source;
        _stages = stages;
        _volume = volume;
        WaveFormat = source.WaveFormat;
        _planes = new float[WaveFormat.Channels][];
        _tailLeft = (int)(TailTime.TotalSeconds * WaveFormat.SampleRate);
    }

    public WaveFormat WaveFormat { get; }

    /// <summary>What stopped the preview, if anything did — the caller must look at it.</summary>
    public Exception? Error { get; private set; }

    public int Read(float[] buffer, int offset, int count)
    {
        var channels = _planes.Length;
        // Works in whole frames. A count that isn't a multiple of the channel count has its
        // remainder ignored.
        var wanted = count / channels;

        var read = _sourceEnded ? 0 : _source.Read(buffer, offset, wanted * channels) / channels;
        if (read < wanted)
        {
            _sourceEnded = true;
            // After the source ends, silence is fed through the plugins for up to TailTime so
            // reverbs and delays can ring out. At 48 kHz that is 144,000 frames in total across
            // calls.
            var tailed = Math.Min(wanted - read, _tailLeft);
            Array.Clear(buffer, offset + read * channels, tailed * channels);
            _tailLeft -= tailed;
            read += tailed;
        }

        // Once any stage has failed, the preview stays stopped. The caller is expected to check
        // Error.
        if (read == 0 || Error is not null) return 0;

        for (var channel = 0; channel < channels; channel++)
        {
            // Plane buffers only grow, so steady playback reuses them without allocating on each
            // call.
            if (_planes[channel] is null || _planes[channel].Length < read)
                _planes[channel] = new float[read];

            for (var frame = 0; frame < read; frame++)
                _planes[channel][frame] = buffer[offset + frame * channels + channel];
        }

        try
        {
            // A bypassed stage is skipped, and the audio passes through unchanged to the next
            // stage.
            foreach (var stage in _stages)
                if (!(stage.IsBypassed?.Invoke() ?? false)
                    && !stage.Host.Process(_planes, 0, read, stage.Generation))
                    return 0;       // the plugin was restarted since this preview began
        }
        catch (Exception ex)
        {
            Error = ex;
            return 0;
        }

        for (var channel = 0; channel < channels; channel++)
            for (var frame = 0; frame < read; frame++)
                buffer[offset + frame * channels + channel] = _planes[channel][frame] * _volume;

        return read * channels;
    }
}
