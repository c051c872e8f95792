using System;

namespace Lucent.Streaming;

/// <summary>Conversions between Lucent's volume bar and Spotify's own 0..1 volume slider, which follows
/// a quarter-power curve (<c>Math.Pow(x, 0.25)</c>).</summary>
public static class SpotifyVolume
{
    /// <summary>Lucent's bar to Spotify's own 0..1 slider.</summary>
    public static double ToSpotify(double bar) => Math.Pow(Math.Clamp(bar, 0, 1), 0.25);

    /// <summary>Spotify's 0..1 slider back to Lucent's bar.</summary>
    public static double FromSpotify(double spotify) => Math.Pow(Math.Clamp(spotify, 0, 1), 4);

    /// <summary>Spotify's slider for a bar as a whole-number percent.</summary>
    public static int ToSpotifyPercent(double bar) => (int)Math.Round(ToSpotify(bar) * 100);

    /// <summary>Checks the conversions, logs each failure, and returns how many failed.</summary>
    public static int SelfTest(Action<string> log)
    {
        int failures = 0;
        void Check(string what, bool ok)
        {
            if (!ok) { log($"::error::Spotify volume: {what}."); failures++; }
        }

        Check("0% stays silent", ToSpotifyPercent(0) == 0);
        Check("100% stays full", ToSpotifyPercent(1) == 100);
        // 0.45^0.25 is about 0.819, which rounds to 82.
        Check("45% asks Spotify for 82%", ToSpotifyPercent(0.45) == 82);
        // Each bar must sound as loud through Spotify's curve as it does locally, and read back as the same bar.
        foreach (var bar in new[] { 0.05, 0.2, 0.45, 0.67, 0.9 }) {
            // A quarter-power slider heard as a fourth-power gain: 20*log10(x^4) = 80*log10(x), so
            // the two dB figures should match.
            double heard = 80 * Math.Log10(ToSpotify(bar));
            double local = 20 * Math.Log10(bar);
            Check($"{bar:P0} plays {heard:0.0} dB with Spotify but {local:0.0} dB in Lucent",
                Math.Abs(heard - local) < 0.01);
            // FromSpotify undoes ToSpotify exactly for bars inside 0..1.
            Check($"{bar:P0} doesn't read back the same", Math.Abs(FromSpotify(ToSpotify(bar)) - bar) < 1e-9);
        }

        log(failures == 0 ? "Spotify volume: bar matches Spotify's slider curve." : $"Spotify volume: {failures} problem(s).");
        return failures;
    }
}
