using NAudio.Wave;

namespace Lucent.Audio;

/// <summary>
/// Runs the filter chain over a stream of interleaved floats: the samples are split into planar
/// blocks, passed through every live filter chain, then scaled by the output gain, a slow headroom
/// control and a fast peak limiter before being written back interleaved.
/// </summary>
internal sealed class EqualizerStream : ISampleProvider
{
    /// <summary>
    /// Planar scratch holds this many frames per channel; it is also the row stride passed to the
    /// filter chains, so every block must be at most this long.
    /// </summary>
    private const int BlockFrames = 1024;
    /// <summary>
    /// While a glide runs, blocks shrink to this many frames so each coefficient jump stays small;
    /// the glide coefficient below is derived per block of this size.
    /// </summary>
    private const int GlideBlockFrames = 32;
    private const double GlideSeconds = 0.015;
    private const double LimiterCeiling = 0.989;
    private const double LimiterReleaseSeconds = 0.15;
    private const double HeadroomAttackSeconds = 0.005;
    private const double HeadroomHoldSeconds = 0.08;
    private const double HeadroomReleaseSeconds = 0.8;
    private const double HeadroomHoldLevel = 0.88; // as a fraction of the limiter ceiling
    /// <summary>
    /// When a fifth chain would be needed the oldest is dropped outright, even if it has not
    /// finished gliding out.
    /// </summary>
    private const int MaxChains = 4; // the one running, its replacement, and two tails still glided out of

    private readonly ISampleProvider _source;
    private readonly int _channels;
    private readonly double[] _planar;
    private readonly double _glideStep;
    private readonly double _limiterRelease;
    private readonly double _headroomAttack;
    private readonly double _headroomRelease;
    private readonly int _headroomHoldFrames;

    private volatile EqualizerDesign _pending;
    private EqualizerDesign _applied;
    private readonly List<EqualizerFilterChain> _chains = [];
    private double _outputGain;
    private double _targetOutputGain;
    private double _limiterGain = 1;
    private double _headroomGain = 1;
    private int _headroomHoldLeft;
    private double _reportedHeadroomDb; // -20*log10 of _headroomGain, written once per processed read
    private bool _bypassed;

    public EqualizerStream(ISampleProvider source, EqualizerDesign design)
    {
        _source = source;
        _channels = Math.Max(1, source.WaveFormat.Channels);
        _planar = new double[_channels * BlockFrames];

        int rate = source.WaveFormat.SampleRate;
        // One-pole step per glide block: at 48000 Hz, 1 - exp(-32 / 720) is about 0.043, so the
        // gap to the target shrinks about 4.3% every 32 frames, reaching 1/e in 15 ms.
        _glideStep = 1.0 - Math.Exp(-GlideBlockFrames / (GlideSeconds * rate));
        // These are per-frame one-pole coefficients: at 48000 Hz the limiter release is 1 -
        // exp(-1/7200), about 0.00014 per frame.
        _limiterRelease = 1.0 - Math.Exp(-1.0 / (LimiterReleaseSeconds * rate));
        _headroomAttack = 1.0 - Math.Exp(-1.0 / (HeadroomAttackSeconds * rate));
        _headroomRelease = 1.0 - Math.Exp(-1.0 / (HeadroomReleaseSeconds * rate));
        // At 48000 Hz this is 3840 frames of hold before headroom starts releasing.
        _headroomHoldFrames = (int)(HeadroomHoldSeconds * rate);

        _pending = design;
        _applied = design;

        _chains.Add(new EqualizerFilterChain(design, _channels));
        _outputGain = _targetOutputGain = design.OutputGain;
        _bypassed = design.IsBypass;
    }

    public WaveFormat WaveFormat => _source.WaveFormat;

    /// <summary>The headroom attenuation applied during the last processed read, in decibels. Read by the UI.</summary>
    public double HeadroomDb => Volatile.Read(ref _reportedHeadroomDb);

    /// <summary>Called from the UI thread. The design lands on the next read boundary.</summary>
    public void Retarget(EqualizerDesign design) => _pending = design;

    public int Read(float[] buffer, int offset, int count)
    {
        int read = _source.Read(buffer, offset, count);
        if (read <= 0)
        {
            return read;
        }

        // Read the volatile field once so the whole read works against one design even if the UI
        // swaps it mid-call.
        var design = _pending;
        // Designs are compared by reference, so only a new instance from Retarget triggers an
        // apply.
        if (!ReferenceEquals(design, _applied))
        {
            Apply(design);
        }

        if (_bypassed)
        {
            return read;
        }

        // A trailing partial frame is not processed; integer division drops it.
        Process(buffer, offset, read / _channels);
        return read;
    }

    private void Apply(EqualizerDesign design)
    {
        _applied = design;

        var head = _chains[^1];
        // Bands are compared by reference: only the exact same band set counts as the same shapes.
        if (ReferenceEquals(head.Bands, design.Bands))
        {
            // Same shapes, only gains moved: glide the numbers and the output preamp, no restart.
            head.SetTargets(design.FilterGainsDb);
        }
        else
        {
            // New shapes can't interpolate their way there, so the new chain starts from flat
            // while the old ones glide out.
            foreach (var chain in _chains)
            {
                // Every chain, including older retired ones, has its target reset to flat, so none
                // keeps gliding toward an earlier design.
                chain.Retire();
            }
            if (_chains.Count >= MaxChains)
            {
                _chains.RemoveAt(0);
            }
            var next = new EqualizerFilterChain(design, _channels, startFlat: true);
            next.SetTargets(design.FilterGainsDb);
            _chains.Add(next);
        }

        _targetOutputGain = design.OutputGain;
        // Leaving bypass happens at once; returning to it waits until Process sees everything
        // faded out.
        _bypassed = false;
    }

    private void Process(float[] buffer, int offset, int frames)
    {
        int channels = _channels;
        int done = 0;

        while (done < frames)
        {
            // While anything is gliding, work in short blocks so each glide step stays small.
            bool shortGrid = _outputGain != _targetOutputGain;
            foreach (var chain in _chains)
            {
                shortGrid |= chain.IsGliding;
            }
            int length = Math.Min(frames - done, shortGrid ? GlideBlockFrames : BlockFrames);
            int start = offset + done * channels;
            // The gain before this block's glide step; WriteOutput ramps from here to the stepped
            // value so the preamp changes without a jump.
            double blockFrom = _outputGain;

            if (shortGrid)
            {
                foreach (var chain in _chains)
                {
                    chain.Glide(_glideStep);
                }
                _outputGain += (_targetOutputGain - _outputGain) * _glideStep;
                // Relative threshold; with a zero target this never holds, so a zero preamp gain
                // would keep gliding.
                if (Math.Abs(_targetOutputGain - _outputGain) < 1e-6 * _targetOutputGain)
                {
                    _outputGain = _targetOutputGain;
                }
            }

            for (int channel = 0; channel < channels; channel++)
            {
                int row = channel * BlockFrames;
                for (int i = 0; i < length; i++)
                {
                    _planar[row + i] = buffer[start + i * channels + channel];
                }
            }

            foreach (var chain in _chains)
            {
                // Chains run in series over the same planar block, so retired chains still shape
                // the signal until they are flat and silent.
                chain.Run(_planar, BlockFrames, length);
            }
            WriteOutput(buffer, start, length, blockFrom, _outputGain);

            done += length;
        }

        // Retired chains that have faded out completely are dropped.
        for (int i = _chains.Count - 2; i >= 0; i--)
        {
            if (_chains[i].IsRetired && !_chains[i].IsActive)
            {
                _chains.RemoveAt(i);
            }
        }

        // Bypass only resumes once the preamp, headroom and every chain are back at unity and at
        // rest, so the switch is inaudible.
        if (_applied.IsBypass && _outputGain == 1 && _headroomGain == 1 && _chains.TrueForAll(chain => !chain.IsActive))
        {
            if (_chains.Count > 1)
            {
                // Keeping only the newest chain keeps the invariant that the head matches the
                // applied design.
                _chains.RemoveRange(0, _chains.Count - 1);
            }
            _bypassed = true;
            _limiterGain = 1;
        }

        // Reported as a positive attenuation: a headroom gain of 0.5 shows as about 6.02 dB.
        Volatile.Write(ref _reportedHeadroomDb, _bypassed ? 0 : -20 * Math.Log10(_headroomGain));
    }

    /// <summary>Applies output gain, headroom control and the peak limiter, writes back interleaved. Double domain throughout.</summary>
    private void WriteOutput(float[] buffer, int start, int length, double fromGain, double toGain)
    {
        int channels = _channels;
        double stepPerFrame = (toGain - fromGain) / length;
        bool bypassed = _applied.IsBypass;

        for (int i = 0; i < length; i++)
        {
            // The ramp ends exactly on toGain at the last frame, so the next block starts where
            // this one ended.
            double trim = fromGain + stepPerFrame * (i + 1); // fromGain is the pre-glide gain
            double peak = 0;
            for (int channel = 0; channel < channels; channel++)
            {
                // The peak is taken across all channels so one gain is applied to the whole frame
                // and the stereo image is kept.
                peak = Math.Max(peak, Math.Abs(_planar[channel * BlockFrames + i] * trim));
            }

            if (!bypassed && peak * _headroomGain > LimiterCeiling)
            {
                // Moves toward the gain that would put this peak exactly at the ceiling, at the
                // fast attack rate.
                _headroomGain += (LimiterCeiling / peak - _headroomGain) * _headroomAttack;
                _headroomHoldLeft = _headroomHoldFrames;
            }
            else if (!bypassed && peak * _headroomGain > HeadroomHoldLevel * LimiterCeiling)
            {
                // Close to the ceiling: hold the current headroom rather than releasing it.
                _headroomHoldLeft = _headroomHoldFrames;
            }
            else if (_headroomHoldLeft > 0 && !bypassed)
            {
                _headroomHoldLeft--;
            }
            else if (_headroomGain != 1)
            {
                // While bypassed the faster limiter release is used so headroom returns to unity
                // quickly and bypass can resume.
                _headroomGain += (1 - _headroomGain) * (bypassed ? _limiterRelease : _headroomRelease);
                // Snapping to exactly 1 lets the bypass check in Process, which compares exactly,
                // succeed.
                if (1 - _headroomGain < 1e-4)
                {
                    _headroomGain = 1;
                }
            }
            peak *= _headroomGain;

            // The limiter keeps running while bypassed until its gain has recovered.
            _limiterGain += (1 - _limiterGain) * _limiterRelease;
            if (1 - _limiterGain < 1e-9)
            {
                _limiterGain = 1;
            }
            // Instant attack: the gain is cut in the same frame so the output never exceeds the
            // ceiling; headroom handles sustained overs more gently.
            if (peak * _limiterGain > LimiterCeiling)
            {
                _limiterGain = LimiterCeiling / peak;
            }

            double gain = trim * _headroomGain * _limiterGain;
            for (int channel = 0; channel < channels; channel++)
            {
                buffer[start + i * channels + channel] = (float)(_planar[channel * BlockFrames + i] * gain);
            }
        }
    }
}
