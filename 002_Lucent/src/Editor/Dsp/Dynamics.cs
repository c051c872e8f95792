namespace Lucent.Editor.Dsp;

/// <summary>
/// A feed-forward compressor with a soft knee, its channels linked so the stereo picture holds:
/// the loudest channel sets the gain for all. The gain moves in dB at the attack and release
/// times, and the makeup is added after.
/// </summary>
public sealed class Compressor : IStreamProcessor
{
    private readonly int _sampleRate;
    private CompressorSettings _settings;
    private CompressorSettings? _pending;
    private double _attack, _release, _gainDb;

    public Compressor(CompressorSettings settings, int sampleRate)
    {
        _sampleRate = sampleRate;
        _settings = settings.Clone();
        Design();
    }

    public int Latency => 0;

    /// <summary>How far the sound is being turned down now, in dB, before the makeup.</summary>
    public double ReductionDb => -Volatile.Read(ref _gainDb);

    /// <summary>New controls, picked up at the start of the next block.</summary>
    public void Update(CompressorSettings settings) => Volatile.Write(ref _pending, settings.Clone());

    public void Process(float[][] planes, int offset, int count)
    {
        if (Interlocked.Exchange(ref _pending, null) is { } pending)
        {
            _settings = pending;
            Design();
        }
        var threshold = _settings.ThresholdDb;
        var ratio = Math.Max(1, _settings.Ratio);
        var knee = Math.Max(0, _settings.KneeDb);
        var makeup = _settings.MakeupDb;
        var gainDb = _gainDb;
        for (var i = offset; i < offset + count; i++)
        {
            double peak = 0;
            foreach (var plane in planes) peak = Math.Max(peak, Math.Abs(plane[i]));
            var level = peak > 1e-9 ? 20 * Math.Log10(peak) : -180;
            var over = level - threshold;
            double wanted;
            if (2 * over <= -knee) wanted = 0;
            else if (2 * Math.Abs(over) < knee)
                wanted = (1 / ratio - 1) * (over + knee / 2) * (over + knee / 2) / (2 * knee);
            else wanted = over * (1 / ratio - 1);
            // Turning down is the attack, letting go the release.
            var coefficient = wanted < gainDb ? _attack : _release;
            gainDb = coefficient * gainDb + (1 - coefficient) * wanted;
            var gain = (float)Math.Pow(10, (gainDb + makeup) / 20);
            foreach (var plane in planes) plane[i] *= gain;
        }
        Volatile.Write(ref _gainDb, gainDb);
    }

    public void Reset() => _gainDb = 0;

    private void Design()
    {
        _attack = Coefficient(_settings.AttackMs);
        _release = Coefficient(_settings.ReleaseMs);
    }

    private double Coefficient(double ms) => ms <= 0 ? 0 : Math.Exp(-1000.0 / (ms * _sampleRate));
}

/// <summary>
/// A brickwall limiter that looks ahead: the audio is held back a few milliseconds so the gain is
/// already down when a peak arrives, ramping there over the look-ahead instead of jumping, and
/// lets go at the release time. With true peak on, peaks between the samples count too.
/// </summary>
public sealed class Limiter : IStreamProcessor
{
    private const double LookAheadSeconds = 0.005;
    // How late the true peak detector can report a peak between samples.
    private const int DetectorDelay = 6;

    private readonly int _lookAhead, _delay, _window;
    private readonly int _sampleRate;
    private readonly float[][] _held;
    private readonly TruePeakDetector[] _detectors;
    private readonly double[] _wanted;
    private readonly double[] _smoothing;
    // The sliding minimum over the window: positions of falling wanted gains, oldest first.
    private readonly long[] _minimum;
    private LimiterSettings _settings;
    private LimiterSettings? _pending;
    private long _now;
    private int _minHead, _minCount;
    private double _released = 1, _sum, _applied = 1;

    public Limiter(LimiterSettings settings, int channels, int sampleRate)
    {
        _sampleRate = sampleRate;
        _settings = settings.Clone();
        _lookAhead = Math.Max(1, (int)(LookAheadSeconds * sampleRate));
        _delay = _lookAhead + DetectorDelay;
        _window = _delay + 1;
        _held = Enumerable.Range(0, channels).Select(_ => new float[_delay + 1]).ToArray();
        _detectors = Enumerable.Range(0, channels).Select(_ => new TruePeakDetector()).ToArray();
        _wanted = new double[_window];
        _smoothing = new double[_lookAhead];
        _minimum = new long[_window];
        Reset();
    }

    public int Latency => _delay;

    /// <summary>How far the sound is being turned down now, in dB, the input gain aside.</summary>
    public double ReductionDb => -20 * Math.Log10(Volatile.Read(ref _applied));

    /// <summary>New controls, picked up at the start of the next block.</summary>
    public void Update(LimiterSettings settings) => Volatile.Write(ref _pending, settings.Clone());

    public void Process(float[][] planes, int offset, int count)
    {
        if (Interlocked.Exchange(ref _pending, null) is { } pending) _settings = pending;
        var input = (float)Math.Pow(10, _settings.InputGainDb / 20);
        var ceiling = Math.Pow(10, _settings.CeilingDb / 20);
        var release = _settings.ReleaseMs <= 0 ? 0 : Math.Exp(-1000.0 / (_settings.ReleaseMs * _sampleRate));
        var truePeak = _settings.TruePeak;
        var channels = Math.Min(planes.Length, _held.Length);
        for (var i = offset; i < offset + count; i++)
        {
            double peak = 0;
            for (var c = 0; c < channels; c++)
            {
                var sample = planes[c][i] * input;
                _held[c][_now % _held[c].Length] = sample;
                var detected = truePeak ? _detectors[c].Next(sample) : Math.Abs(sample);
                peak = Math.Max(peak, detected);
            }
            var wanted = peak > ceiling ? ceiling / peak : 1;

            // The least gain any sample in the window asks for, kept as a queue of the times of
            // ever larger gains, the oldest first.
            _wanted[_now % _window] = wanted;
            while (_minCount > 0 && _wanted[_minimum[(_minHead + _minCount - 1) % _window] % _window] >= wanted) _minCount--;
            _minimum[(_minHead + _minCount) % _window] = _now;
            _minCount++;
            if (_minimum[_minHead] <= _now - _window)
            {
                _minHead = (_minHead + 1) % _window;
                _minCount--;
            }
            var least = _wanted[_minimum[_minHead] % _window];

            // Down at once, back up at the release.
            _released = least < _released ? least : release * _released + (1 - release) * least;
            // Averaged over the look-ahead, so the gain ramps down to a peak rather than steps.
            var at = (int)(_now % _lookAhead);
            _sum += _released - _smoothing[at];
            _smoothing[at] = _released;
            var gain = _sum / _lookAhead;
            _applied = Math.Min(1, gain);

            // The sample that came in a delay ago; the line is one longer than the delay.
            var from = (_now + 1) % (_delay + 1);
            for (var c = 0; c < channels; c++)
            {
                var held = _held[c];
                planes[c][i] = (float)(held[from] * gain);
            }
            _now++;
        }
    }

    public void Reset()
    {
        foreach (var held in _held) Array.Clear(held);
        for (var c = 0; c < _detectors.Length; c++) _detectors[c] = new TruePeakDetector();
        Array.Clear(_wanted);
        Array.Fill(_smoothing, 1.0);
        _sum = _lookAhead;
        _released = 1;
        _applied = 1;
        _now = 0;
        _minHead = 0;
        _minCount = 0;
    }
}
