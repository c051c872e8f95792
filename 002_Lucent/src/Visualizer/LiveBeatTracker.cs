using Lucent.Audio;
using NAudio.Dsp;

namespace Lucent.Visualizer;

/// <summary>
/// Works out, while something is already playing, when its beats are and where
/// the changes between sections are — for sound nobody authored timing for.
/// It either locks or stays quiet, never a number that speeds up and slows down:
///
///   tempo     autocorrelate the onsets (rises in the punch level), then pick
///             the lag that is strongest once weighted towards 120 beats a
///             minute — the strongest raw lags are often a bar or half a bar.
///   beats     the period plus a phase found by folding the last six seconds
///             of onsets onto it.
///   bars      the downbeat is where the level changes most between pairs of
///             beats.
///   changes   quarter-second blocks of bass and loudness, measured against
///             their spread over the last three minutes, for energy, build-ups
///             and drops.
///
/// A correlation too weak to trust leaves it unlocked, rather than making it
/// confidently wrong.
/// </summary>
public sealed class LiveBeatTracker
{
    /// <summary>Resolution of the tempo search: one reading per hundredth.</summary>
    private const int SlicesPerSecond = 100;
    /// <summary>How much onset history the tempo search looks at.</summary>
    private const int TempoSeconds = 8;
    /// <summary>Hundredths in a minute.</summary>
    private const double TempoScale = 6000.0;
    /// <summary>How much onset history the beat phase is folded over.</summary>
    private const int PhaseSeconds = 6;
    /// <summary>How finely section changes are filtered: a quarter of a second.</summary>
    private const double BlockSeconds = 0.25;
    /// <summary>Three minutes, in blocks.</summary>
    private const int Blocks = 720;
    /// <summary>How far the bass has to jump over the last few seconds to count as a drop.</summary>
    private const float DropBass = 0.12f;
    /// <summary>
    /// Seconds that must pass between drops.
    /// </summary>
    private const double DropGap = 8;
    /// <summary>
    /// Blocks of history, 30 s, required before any drop can fire.
    /// </summary>
    private const int DropHistory = 120;

    private readonly double[] _onsets = new double[TempoSeconds * SlicesPerSecond];
    private long _slices;
    /// <summary>The window advances by samples, not slices: carry the fraction.</summary>
    private double _owed;
    private float _lastPunch;

    private double _period;                // hundredths of a second
    private double _anchor;                // a beat, in seconds
    private double _sinceTempo;
    private long _beatsCounted;
    private double _sinceBeat;             // keeps beats from firing too close together
    private double _beatBass;
    private double _beatLoud;
    private int _beatSlices;

    private readonly float[] _blockBass = new float[Blocks];
    private readonly float[] _blockLoud = new float[Blocks];
    private long _blocks;
    private double _blockSumBass, _blockSumLoud;
    private int _blockSlices;
    private readonly double[] _barChange = new double[4];
    /// <summary>
    /// long.MinValue marks "no beat seen yet since the last lock or reset".
    /// </summary>
    private long _lastBeat = long.MinValue;
    private readonly double[] _recentBeats = new double[4];

    private float _fastBass, _fastLoud;
    private double _sinceDrop = DropGap;
    private float _buildUp;
    private long _spreadAt = -1;
    private (float Bottom, float Range) _spread, _bassSpread;
    private double _silent;

    /// <summary>Whether a tempo has been found; until then the beat and bar phases stay at zero.</summary>
    public bool Locked { get; private set; }
    /// <summary>Beats a minute.</summary>
    public double Tempo => _period > 0 ? TempoScale / _period : 0;
    public bool BeatNow { get; private set; }
    public bool DropNow { get; private set; }
    /// <summary>Every field is measured relative to the song this object has heard.</summary>
    public SongMoment Moment { get; private set; }

    public void Update(float bass, float punch, float loud, float deltaTime)
    {
        BeatNow = false;
        DropNow = false;

        // A long stall breaks the timeline.
        if (deltaTime > 0.5f)
        {
            // Everything depending on continuous time restarts; Moment keeps its last value until
            // the next frame.
            Reset();
            return;
        }

        // Two seconds below 0.1 loudness counts as the song having stopped.
        _silent = loud < 0.1f ? _silent + deltaTime : 0;
        if (_silent > 2)
        {
            Reset();
            Moment = default;
            return;
        }

        _owed += deltaTime * SlicesPerSecond;
        // Whole slices only; for example 0.0167 s at 100 a second owes 1.67, giving one slice and
        // carrying 0.67.
        while (_owed >= 1)
        {
            _owed--;
            AddSlice(bass, punch, loud);
        }

        _sinceTempo += deltaTime;
        // Re-estimated twice a second, and only once six seconds of onsets exist to fold the phase
        // over.
        if (_sinceTempo >= 0.5 && _slices >= PhaseSeconds * SlicesPerSecond)
        {
            _sinceTempo = 0;
            FindTempo();
        }

        var now = _slices / (double)SlicesPerSecond;
        var beatPhase = 0.0;
        var barPhase = 0.0;
        if (Locked)
        {
            var beatSeconds = _period / SlicesPerSecond;
            var beats = (now - _anchor) / beatSeconds;
            var beat = (long)Math.Floor(beats);
            beatPhase = beats - beat;
            _sinceBeat += deltaTime;
            if (beat > _lastBeat)
            {
                // A jump of eight or more beats (after a re-anchor or the first lock) skips the
                // beat instead of counting a long run of missed ones.
                if (_lastBeat != long.MinValue && beat - _lastBeat < 8)
                {
                    // Beats skipped within a frame still advance the count so bar position stays
                    // right.
                    _beatsCounted += beat - _lastBeat - 1;
                    EndBeat();
                    // Suppresses a second beat when a re-anchor lands one within half a period of
                    // the last.
                    if (_sinceBeat >= 0.5 * beatSeconds)
                    {
                        BeatNow = true;
                        _sinceBeat = 0;
                    }
                }
                _lastBeat = beat;
            }

            var downbeat = Enumerable.Range(0, 4).MaxBy(offset => _barChange[offset]);
            // Double modulo keeps the bar index 0-3 even when the count is behind the downbeat
            // offset.
            barPhase = (((_beatsCounted - downbeat) % 4 + 4) % 4 + beatPhase) / 4;
        }

        var fast = 1 - MathF.Exp(-deltaTime / 0.08f);
        _fastBass += (bass - _fastBass) * fast;
        _fastLoud += (loud - _fastLoud) * fast;
        _sinceDrop += deltaTime;

        var energy = 0.5f;
        // Section measures need four seconds of blocks; before that energy reads a neutral 0.5.
        if (_blocks >= 16)
        {
            // The sorts behind the spreads run once per new block, not every frame.
            if (_spreadAt != _blocks)
            {
                _spreadAt = _blocks;
                _spread = Spread(false);
                _bassSpread = Spread(true);
            }

            var (bottom, range) = _spread;
            float Level(long from, long to) =>
                (float)Math.Clamp((Mean(_blockBass, from, to) * 0.5 + Mean(_blockLoud, from, to) * 0.5 - bottom) / range, 0.0, 1.0);

            var (bassBottom, bassRange) = _bassSpread;
            energy = Level(_blocks - 8, _blocks);

            // A drop: the bass jumps well above the last few seconds, into the
            // loud end of the song, out of a stretch that wasn't.
            var bassBefore = Mean(_blockBass, _blocks - 32, _blocks - 3);
            var fastLevel = Math.Clamp((0.5f * (_fastBass + _fastLoud) - bottom) / range, 0f, 1f);
            // Every condition must hold: long enough history, gap since last drop, bass jump, loud
            // now, louder than before, and the stretch before not already loud.
            if (_blocks >= DropHistory && _sinceDrop >= DropGap && _fastBass - bassBefore >= DropBass && fastLevel >= 0.8f
                && _fastLoud - Mean(_blockLoud, _blocks - 32, _blocks - 3) >= 0.05f && Level(_blocks - 32, _blocks - 3) <= 0.55f)
            {
                DropNow = true;
                _sinceDrop = 0;
                _buildUp = 0;
            }

            // A build-up: loudness rising while the bass stays low.
            var rising = Mean(_blockLoud, _blocks - 8, _blocks) - Mean(_blockLoud, _blocks - 32, _blocks - 24);
            var bassLow = (Mean(_blockBass, _blocks - 8, _blocks) - bassBottom) / bassRange < 0.35;
            // The rise is compared over 6 s; 0.025 gives nothing and 0.075 or more gives full
            // build-up.
            var building = _blocks >= 32 && bassLow && _sinceDrop > 2 ? Math.Clamp((rising - 0.025f) / 0.05f, 0f, 1f) : 0f;
            _buildUp += (building - _buildUp) * (1 - MathF.Exp(-deltaTime * 2f));
        }

        // Impact fades from 1 after a drop to about 0.0025 at four seconds, then is cut to 0.
        var impact = _sinceDrop < 4 ? (float)Math.Exp(-1.5 * _sinceDrop) : 0f;
        Moment = new SongMoment((float)beatPhase, (float)barPhase, energy, _buildUp, impact, 0f);
    }

    private void Reset()
    {
        _slices = 0;
        _owed = 0;
        _period = 0;
        _blocks = 0;
        _spreadAt = -1;
        _blockSlices = 0;
        _blockSumBass = _blockSumLoud = 0;
        _beatSlices = 0;
        _beatBass = _beatLoud = 0;
        _lastBeat = long.MinValue;
        // Phases and beat history are cleared, but the onset and block rings are just overwritten
        // as counts restart.
        Array.Clear(_barChange);
        _sinceDrop = DropGap;
        _buildUp = 0;
        _silent = 0;
        Locked = false;
    }

    private void AddSlice(float bass, float punch, float loud)
    {
        // Onsets: only rises in the punch level count.
        _onsets[(int)(_slices % _onsets.Length)] = _slices == 0 ? 0 : Math.Max(0f, punch - _lastPunch);
        _lastPunch = punch;
        _slices++;

        _beatBass += bass;
        _beatLoud += loud;
        _beatSlices++;

        _blockSumBass += bass;
        _blockSumLoud += loud;
        // 25 slices make a block.
        if (++_blockSlices >= BlockSeconds * SlicesPerSecond)
        {
            var block = (int)(_blocks % Blocks);
            _blockBass[block] = (float)(_blockSumBass / _blockSlices);
            _blockLoud[block] = (float)(_blockSumLoud / _blockSlices);
            _blocks++;
            _blockSumBass = _blockSumLoud = 0;
            _blockSlices = 0;
        }
    }

    private void FindTempo()
    {
        var count = (int)Math.Min(_slices, _onsets.Length);
        var onsets = new double[count];
        for (var i = 0; i < count; i++)
            onsets[i] = _onsets[(int)((_slices - count + i) % _onsets.Length)];

        var mean = onsets.Average();
        var variance = 0.0;
        foreach (var onset in onsets) variance += (onset - mean) * (onset - mean);

        // Lags from 30 to 100 hundredths: 200 down to 60 beats a minute.
        const int shortest = 30;
        const int longest = SlicesPerSecond;
        var match = new double[longest + 2];
        // Lags one past each end are filled so the parabola can read both neighbours of any chosen
        // lag.
        for (var lag = shortest - 1; lag <= longest + 1; lag++)
        {
            var sum = 0.0;
            for (var i = lag; i < count; i++) sum += (onsets[i] - mean) * (onsets[i - lag] - mean);
            match[lag] = sum;
        }

        double Weighted(int lag)
        {
            // Weight is 1 at 120 a minute (50 hundredths) and falls off by a Gaussian in octaves;
            // at 60 or 240 it is about 0.61.
            var octaves = Math.Log2(TempoScale / lag / 120);
            return match[lag] * Math.Exp(-0.5 * octaves * octaves);
        }

        var best = Enumerable.Range(shortest, longest - shortest + 1).MaxBy(Weighted);
        // Below 8% of the variance the peak is treated as noise, and any lock is dropped.
        if (variance <= 0 || match[best] / variance < 0.08)
        {
            Locked = false;
            return;
        }

        // A parabola through the peak places the period between whole lags.
        var before = match[best - 1];
        var at = match[best];
        var after = match[best + 1];
        var curve = before - 2 * at + after;
        // Only a true peak (downward curve) is refined, and never more than half a lag either way.
        var period = best + (curve < 0 ? Math.Clamp(0.5 * (before - after) / curve, -0.5, 0.5) : 0);

        // A locked tempo only gives way to a clearly better, unrelated one.
        if (_period > 0 && Locked)
        {
            var current = (int)Math.Clamp(Math.Round(_period), shortest, longest);
            // Within 4% the new reading only pulls the period a fifth of the way.
            if (Math.Abs(period - _period) <= 0.04 * _period)
                period = 0.8 * _period + 0.2 * period;
            else if (match[current] / variance >= 0.08
                     && (Weighted(best) < 1.3 * Weighted(current) || Related(period / _period)))
                period = _period;
        }

        var bins = new double[(int)Math.Ceiling(period)];
        for (var i = Math.Max(0, count - PhaseSeconds * SlicesPerSecond); i < count; i++)
        {
            var slice = _slices - count + i;
            // Slice indices are folded onto a possibly fractional period; the final modulo covers
            // slice % period rounding up to the last bin.
            bins[(int)(slice % period) % bins.Length] += onsets[i];
        }

        double Smoothed(int bin) =>
            bins[bin] + 0.5 * (bins[(bin + 1) % bins.Length] + bins[(bin + bins.Length - 1) % bins.Length]);

        // Half a slice added to land on the bin's centre.
        var phase = (Enumerable.Range(0, bins.Length).MaxBy(Smoothed) + 0.5) / SlicesPerSecond;
        var periodSeconds = period / SlicesPerSecond;

        if (!Locked || _period <= 0)
        {
            _anchor = phase;
            _lastBeat = long.MinValue;
            Array.Clear(_barChange);
        }
        else
        {
            // Move the anchor up to the current beat so the count carries on,
            // then nudge it towards the new phase.
            var now = _slices / (double)SlicesPerSecond;
            var oldSeconds = _period / SlicesPerSecond;
            var elapsed = (long)Math.Floor((now - _anchor) / oldSeconds);
            _anchor += elapsed * oldSeconds;
            // Beat numbers shift with the anchor so _lastBeat stays comparable.
            _lastBeat -= elapsed;
            var drift = phase - _anchor;
            // The drift is wrapped to within half a period so the nudge takes the short way round.
            drift -= Math.Round(drift / periodSeconds) * periodSeconds;
            _anchor += 0.3 * drift;
        }

        _period = period;
        Locked = true;
    }

    private static bool Related(double ratio) =>
        new[] { 0.5, 2, 2.0 / 3, 1.5, 1.0 / 3, 3, 0.25, 4 }.Any(simple => Math.Abs(ratio / simple - 1) <= 0.04);

    private void EndBeat()
    {
        var beat = _beatsCounted++;
        // Average bass plus loudness over the beat just ended.
        _recentBeats[beat % 4] = _beatSlices == 0 ? 0 : (_beatBass + _beatLoud) / _beatSlices;
        _beatBass = _beatLoud = 0;
        _beatSlices = 0;
        if (beat < 3) return;

        double Level(long at) => _recentBeats[at % 4];

        // Compares the last two beats with the two before; the largest swings mark where bars
        // begin.
        var change = Math.Abs(Level(beat) + Level(beat - 1) - Level(beat - 2) - Level(beat - 3));
        // Older evidence decays so the bar alignment can move if the song shifts.
        for (var i = 0; i < 4; i++) _barChange[i] *= 0.97;
        // Squared, so a few strong changes outweigh many weak ones.
        _barChange[(beat - 1) % 4] += change * change;
    }

    private (float Bottom, float Range) Spread(bool bassOnly)
    {
        var count = (int)Math.Min(_blocks, Blocks);
        var levels = new float[count];
        for (var i = 0; i < count; i++)
        {
            var block = (int)((_blocks - count + i) % Blocks);
            levels[i] = bassOnly ? _blockBass[block] : 0.5f * (_blockBass[block] + _blockLoud[block]);
        }

        Array.Sort(levels);
        // 10th and 90th percentiles, ignoring outliers at both ends.
        var bottom = levels[(int)(0.1 * (count - 1))];
        var top = levels[(int)Math.Ceiling(0.9 * (count - 1))];
        // A floor of 0.1 on the range keeps a flat song from dividing by nearly zero.
        return (bottom, Math.Max(top - bottom, 0.1f));
    }

    private float Mean(float[] values, long from, long to)
    {
        // Ranges are clamped to the blocks still held, so a request reaching before them averages
        // what remains.
        from = Math.Max(Math.Max(0, from), _blocks - Blocks);
        to = Math.Min(to, _blocks);
        if (to <= from) return 0;

        var sum = 0.0;
        for (var i = from; i < to; i++) sum += values[i % Blocks];
        return (float)(sum / (to - from));
    }
}
