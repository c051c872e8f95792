namespace Lucent.Audio;

using Lucent.Settings;
using NAudio.Wave;

/// <summary>Shapes the player's output. Gains become coefficients when the
/// settings change, and <see cref="Read"/> only applies them.</summary>
public sealed class Equalizer : ISampleProvider
{
    /// <summary>How far a slider or the preamp may move from flat, either
    /// way.</summary>
    public const double MaxGainDb = 12;

    /// <summary>The rate the designs are drawn at before a song is
    /// attached.</summary>
    private const int PreviewSampleRate = 48_000;

    public Equalizer()
    {
        // Before any song, both designs are drawn at 48 kHz with ten flat bands, so the sliders
        // have a curve to show.
        _design = _preview = BuildDesign(PreviewSampleRate, _enabled);
    }

    /// <summary>The player's format once a song is loaded, before that float
    /// stereo at 44.1 kHz.</summary>
    public WaveFormat WaveFormat => _stream?.WaveFormat
        ?? WaveFormat.CreateIeeeFloatWaveFormat(44_100, 2);

    /// <summary>The design the output follows right now.</summary>
    public EqualizerDesign Design
    {
        get { lock (_gate) return _design; }
    }

    /// <summary>The curve the sliders shape — the same as <see cref="Design"/>
    /// while the equalizer is on, and still drawn while it is off.</summary>
    public EqualizerDesign Preview
    {
        get { lock (_gate) return _preview; }
    }

    /// <summary>Wraps the playback the mixer reads the song through — the
    /// player calls it at each new song and hands the result over, so nothing
    /// else has to know the equalizer exists.</summary>
    public ISampleProvider Attach(ISampleProvider source)
    {
        lock (_gate)
        {
            UpdateDesigns(source.WaveFormat.SampleRate);
            // Each attach builds a new stream from the current design; the previous one is simply
            // dropped.
            _stream = new EqualizerStream(source, _design);
        }
        return this;
    }

    /// <summary>Lets go of the playback, which the player no longer uses.</summary>
    public void Detach()
    {
        // After this, Read returns 0 samples until the next Attach.
        lock (_gate) _stream = null;
    }

    /// <summary>The headroom the attached stream reports, in decibels; zero
    /// with nothing attached.</summary>
    public double HeadroomDb => _stream?.HeadroomDb ?? 0;

    /// <summary>Where the song sits across the speakers, -1 left through
    /// +1 right, taking the speaker further away down and leaving the other
    /// exactly as the mix made it.</summary>
    public double Balance
    {
        get => _balance;
        set
        {
            // Out-of-range values are clamped. 0.3 leaves the left at 0.7 and the right at 1.
            _balance = (float)Math.Clamp(value, -1, 1);
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>The settings or the balance changed.</summary>
    public event EventHandler? Changed;

    /// <summary>Takes another equalizer's settings and balance as this
    /// one's.</summary>
    public void CopyFrom(Equalizer other)
    {
        // Read together: a player copying per tick shouldn't see a preset's
        // first band count alongside its second.
        bool enabled; EqualizerBands bands; double[] gains; double preampDb;
        lock (other._gate)
        {
            (enabled, bands, gains, preampDb) =
                (other._enabled, other._bands, other._gains, other._preampDb);
        }
        Configure(enabled, bands, gains, preampDb);
        _balance = other._balance;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        // _stream is volatile. Copying it once means a Detach partway through can't leave the read
        // and the balance using different streams.
        EqualizerStream? stream = _stream; // one capture for the whole buffer
        // With nothing attached this returns 0, not a buffer of silence.
        int read = stream?.Read(buffer, offset, count) ?? 0;
        float balance = _balance;
        if (balance != 0 && stream != null)
        {
            WaveFormat format = stream.WaveFormat;
            // Mono has no second channel to scale, so it plays as the
            // player's centered mix whatever the slider says.
            if (format != null && format.Channels == 2)
            {
                // Only the far side is lowered. A balance of -0.4 gives left 1 and right 0.6.
                float left = Math.Min(1, 1 - balance);
                float right = Math.Min(1, 1 + balance);
                // Steps through whole left-right pairs from offset. A stray last sample is left
                // unscaled.
                for (int i = offset; i + 1 < offset + read; i += 2)
                {
                    buffer[i] *= left;
                    buffer[i + 1] *= right;
                }
            }
        }
        return read;
    }

    /// <summary>Takes the user's settings as the new design, their band count
    /// selecting the layout to draw on.</summary>
    public void Apply(EqualizerSettings settings)
    {
        EqualizerBands bands = BandsFor(settings);
        Configure(settings.Enabled, bands,
            SliderGains(settings, bands), settings.PreampDb);
    }

    /// <summary>Takes the given settings as the new design and output: each
    /// slider's decibels, the layout they're placed on, and the preamp, all
    /// clamped to the sliders' range.</summary>
    public void Configure(bool enabled, EqualizerBands bands,
        IReadOnlyList<double> gainsDb, double preampDb)
    {
        lock (_gate)
        {
            _enabled = enabled;
            _bands = bands;
            // One gain per band of the layout. Missing gains are flat and extra ones are ignored,
            // so 10 gains on a 15-band layout leave the last 5 at 0.
            _gains = Enumerable.Range(0, bands.Count)
                .Select(band => band < gainsDb.Count
                    ? Math.Clamp(gainsDb[band], -MaxGainDb, MaxGainDb) : 0.0)
                .ToArray();
            _preampDb = Math.Clamp(preampDb, -MaxGainDb, MaxGainDb);
            EqualizerStream? stream = _stream;
            // With no song attached, the rate of the last design is kept: 48 kHz before any song,
            // else the last song's rate.
            UpdateDesigns(stream?.WaveFormat.SampleRate ?? _design.SampleRate);
            // Retargeted inside the lock, where Attach also replaces the
            // stream.
            stream?.Retarget(_design);
        }
        // Raised after the lock is released, so handlers don't run while holding _gate.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The layout a settings object says to draw on.</summary>
    public static EqualizerBands BandsFor(EqualizerSettings settings)
        => settings.BandCount == EqualizerBands.Classic.Count
            ? EqualizerBands.Classic
            : EqualizerBands.ForCount(settings.BandCount);

    /// <summary>Moves a settings object to another layout, keeping the
    /// sliders where they are heard: the preset's curve when it has one,
    /// else the current sliders' curve, re-read across the new layout.</summary>
    public static void ChangeBands(EqualizerSettings settings, EqualizerBands bands)
    {
        EqualizerBands current = BandsFor(settings);
        double[] gains = SliderGains(settings, current);
        // Same layout: only the gains are rewritten, sanitized, and BandCount stays as it is.
        if (ReferenceEquals(current, bands)) { settings.Gains = [.. gains]; return; }

        // A named preset's curve wins over the sliders' current positions.
        EqualizerCurve curve = EqualizerPresets.Find(settings.PresetName)?.Curve
            ?? EqualizerCurve.FromBands(current, gains);
        settings.BandCount = bands.Count;
        settings.Gains = [.. curve.Sample(bands)];
    }

    /// <summary>What the sliders hold, in the decibels they move. Saved gains
    /// that fit the layout are sanitized to the sliders' range; otherwise the
    /// preset's curve, or the curve of the layout the gains were saved on, is
    /// re-read across it, and flat when neither is known.</summary>
    public static double[] SliderGains(EqualizerSettings settings, EqualizerBands bands)
    {
        // A matching count is the only test. NaN or infinite gains become 0.
        if (settings.Gains.Count == bands.Count)
            return [.. settings.Gains.Select(
                gain => double.IsFinite(gain) ? Math.Clamp(gain, -MaxGainDb, MaxGainDb) : 0)];
        EqualizerPreset? preset = EqualizerPresets.Find(settings.PresetName);
        // With no preset and a count that matches no known layout, every band is flat.
        return preset?.Curve.Sample(bands) ?? EqualizerBands.Former(settings.Gains.Count) switch
        {
            null => new double[bands.Count],
            // Clamped to the sliders' range like saved gains are.
            EqualizerBands former => [.. EqualizerCurve.FromBands(former, settings.Gains)
                .Sample(bands).Select(gain => Math.Clamp(gain, -MaxGainDb, MaxGainDb))],
        };
    }

    /// <summary>Re-solves the output and the preview for the rate they run at.
    /// Solvers are cached per band count and rate, so switching back and forth
    /// reads the cache instead of solving every time.</summary>
    private void UpdateDesigns(int sampleRate)
    {
        // Drawn from the current _bands, _gains and _preampDb, so these must be set before it
        // runs.
        _design = BuildDesign(sampleRate, _enabled);
        // A disabled output still draws the curve the sliders shape.
        _preview = _enabled ? _design : BuildDesign(sampleRate, true);
    }

    private EqualizerDesign BuildDesign(int sampleRate, bool enabled)
    {
        if (!_solvers.TryGetValue((_bands.Count, sampleRate), out EqualizerSolver solver))
            _solvers[(_bands.Count, sampleRate)] = solver =
                new EqualizerSolver(_bands, sampleRate);
        return EqualizerDesign.Create(_bands, _gains, _preampDb, enabled, sampleRate, solver);
    }

    private readonly object _gate = new();
    /// <summary>
    /// Only touched from the constructor or under _gate.
    /// </summary>
    private readonly Dictionary<(int Bands, int SampleRate), EqualizerSolver> _solvers = [];
    private EqualizerBands _bands = EqualizerBands.ForCount(10);
    private double[] _gains = new double[10];
    private bool _enabled = true;
    private double _preampDb;
    private EqualizerDesign _design, _preview;
    /// <summary>
    /// Volatile so the audio thread's Read sees Attach and Detach without taking the lock.
    /// </summary>
    private volatile EqualizerStream? _stream;
    private volatile float _balance;
}
