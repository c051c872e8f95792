using System.Diagnostics;

namespace Lucent.Audio;

/// <summary>
/// Restarts listening when the capture pipeline hears nothing while something expects
/// sound. The wait starts at <see cref="FirstWait"/> and doubles with every restart while
/// the silence lasts, up to <see cref="LongestWait"/> apart, and is short again once sound
/// comes back.
/// </summary>
public sealed class ListeningWatchdog
{
    public static readonly TimeSpan FirstWait = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan LongestWait = TimeSpan.FromMinutes(1);

    private readonly Func<TimeSpan> _clock;
    private TimeSpan _startedAt;
    private TimeSpan _wait = FirstWait;

    /// <summary>
    /// The default clock is a Stopwatch started when the watchdog is built.
    /// </summary>
    public ListeningWatchdog() : this(Clock()) { }

    public ListeningWatchdog(Func<TimeSpan> clock)
    {
        _clock = clock;
        _startedAt = clock();
    }

    /// <summary>Restarts since the capture last heard sound: once it has, the wait is short again.</summary>
    public int RestartsSinceSound { get; private set; }

    /// <summary>Listening has just started or been restarted.</summary>
    public void Started() => _startedAt = _clock();

    /// <summary>
    /// Whether listening should be restarted now: the capture heard nothing, something wants
    /// audio, and that was at least <see cref="_wait"/> ago — measured from when listening
    /// started or was last restarted.
    /// </summary>
    public bool ShouldRestart(bool expectSound, bool heardNothing)
    {
        // Hearing is checked first, so sound resets the backoff even while nothing expects it.
        if (!heardNothing)
        {
            // Sound is back: whatever broke, the next stall deserves a short wait again.
            _wait = FirstWait;
            RestartsSinceSound = 0;
            return false;
        }
        // With nothing expecting sound, such as while paused, silence never restarts and the wait
        // keeps its value.
        if (!expectSound) return false;
        TimeSpan now = _clock();
        if (now - _startedAt < _wait) return false;
        // Restarting resets the start, so the next wait is measured from now even if Started isn't
        // called.
        _startedAt = now;
        RestartsSinceSound++;
        // Each restart doubles the wait, up to the longest.
        _wait = _wait * 2 > LongestWait ? LongestWait : _wait * 2;
        return true;
    }

    private static Func<TimeSpan> Clock()
    {
        var watch = Stopwatch.StartNew();
        return () => watch.Elapsed;
    }
}

public static class ListeningWatchdogSelfTest
{
    /// <summary>
    /// CI's fixture for <see cref="ListeningWatchdog"/>: a stall restarts listening at the
    /// first wait, every restart while the silence lasts comes at the doubled wait until the
    /// longest, nothing restarts while the app is paused, hearing brings back the short wait,
    /// and no restart comes a second after listening started. Returns the number of problems
    /// it found, and logs each as <c>::error::</c> plus an all-clear as a fact.
    /// </summary>
    public static int Run(Action<string> log)
    {
        int problems = 0;
        void Check(bool good, string problem)
        {
            if (!good) { problems++; log("::error::" + problem); }
        }

        TimeSpan now = TimeSpan.Zero;
        // The clock reads the local now, so each step sets the time exactly.
        var watchdog = new ListeningWatchdog(() => now);
        var restarts = new List<int>();
        for (int second = 1; second <= 200; second++)
        {
            now = TimeSpan.FromSeconds(second);
            // Sound until the fifth second, silence from then on.
            if (watchdog.ShouldRestart(expectSound: true, heardNothing: second >= 5))
            {
                restarts.Add(second);
                watchdog.Started();
            }
        }
        Check(restarts.Count > 0 && restarts[0] == 5,
            $"A stalled listening first restarted at {(restarts.Count > 0 ? restarts[0] : -1)} s, not 5 s.");
        Check(restarts.SequenceEqual([5, 15, 35, 75, 135, 195]),
            "Restarts while the app stays silent came at " + string.Join(", ", restarts) +
            " s, not 5, 15, 35, 75, 135, 195 s.");

        watchdog = new ListeningWatchdog(() => now);
        int whilePaused = 0;
        for (int second = 0; second < 180; second++)
        {
            now += TimeSpan.FromSeconds(1);
            whilePaused += watchdog.ShouldRestart(expectSound: false, heardNothing: true) ? 1 : 0;
        }
        Check(whilePaused == 0, $"Listening restarted {whilePaused} times while the app was paused.");

        // A stall that follows hearing restarts after the short wait again.
        watchdog = new ListeningWatchdog(() => now);
        // The second check below relies on the wait having doubled to ten seconds after this
        // restart, being short again only because sound was heard in between.
        now += TimeSpan.FromSeconds(10); // ten seconds into listening
        Check(watchdog.ShouldRestart(true, heardNothing: true),
            "A stall ten seconds after listening started didn't restart it.");
        watchdog.Started();
        now += TimeSpan.FromSeconds(2);
        watchdog.ShouldRestart(true, heardNothing: false); // the capture heard again
        now += TimeSpan.FromSeconds(3);
        // Three seconds after Started is short of five, yet this expects a restart: Started only
        // changes the start time, and the reset on hearing doesn't touch it, so it is measured
        // from the restart above.
        Check(watchdog.ShouldRestart(true, heardNothing: true),
            "After sound came back, a new stall didn't restart after the short wait.");

        // A restart soon after listening started is held back.
        watchdog = new ListeningWatchdog(() => now);
        now += TimeSpan.FromSeconds(1);
        Check(!watchdog.ShouldRestart(true, heardNothing: true),
            "Listening restarted a second after it started.");

        log(problems == 0
            ? "Listening to another app restarts itself when it stalls."
            : $"{problems} listening watchdog problems.");
        return problems;
    }
}
