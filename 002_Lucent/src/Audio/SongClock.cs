using System.Diagnostics;

namespace Lucent.Audio;

/// <summary>
/// Where the playing song has got to, with its beat map once that is known. The
/// position is carried forward from the last one reported, so it can be read at
/// any time.
/// </summary>
public sealed class SongClock
{
    private readonly object _gate = new();
    private string? _path;
    private BeatMap? _beats;
    private double _position;
    private long _stamp;
    private bool _playing;

    /// <summary>Reports the song playing, how far it has got and whether it is playing.</summary>
    public void Update(string? path, double position, bool playing)
    {
        lock (_gate)
        {
            // A new song drops the old beat map, so a map arriving late for the previous path
            // can't be paired with the new song's position; the comparison ignores case.
            if (!string.Equals(path, _path, StringComparison.OrdinalIgnoreCase))
            {
                _path = path;
                _beats = null;
            }

            _position = position;
            // With no song there is nothing to advance, so the clock never runs on a null path.
            _playing = playing && path is not null;
            _stamp = Stopwatch.GetTimestamp();
        }
    }

    /// <summary>Sets the beat map of <paramref name="path"/>, if that is still the song playing.</summary>
    public void SetBeats(string? path, BeatMap beats)
    {
        lock (_gate)
        {
            // A map computed for a song that has since been replaced is dropped here rather than
            // attached to the wrong song.
            if (string.Equals(path, _path, StringComparison.OrdinalIgnoreCase))
                _beats = beats;
        }
    }

    /// <summary>The beat map and the position now, or null when nothing with a map is playing.</summary>
    public (BeatMap Beats, double Position)? Read()
    {
        lock (_gate)
        {
            if (!_playing || _beats is null)
                return null;

            // The position is extrapolated from the last report by the wall time since, so it
            // keeps moving between updates while playing.
            return (_beats, _position + Stopwatch.GetElapsedTime(_stamp).TotalSeconds);
        }
    }
}
