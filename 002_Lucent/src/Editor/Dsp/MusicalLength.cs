using System.Globalization;

namespace Lucent.Editor.Dsp;

/// <summary>A length of music counted in beats of a grid, told in bars and beats.</summary>
public readonly record struct MusicalLength(double Beats)
{
    /// <summary>
    /// Beat counts within 0.02 of a whole number are treated as whole, absorbing frame rounding.
    /// </summary>
    private const double WholeWithin = 0.02;

    public int Bars => (int)Math.Floor(Rounded / BeatGrid.BeatsPerBar);

    /// What is left after the whole bars, in [0, 4).
    public double ExtraBeats => Rounded - Bars * BeatGrid.BeatsPerBar;

    /// True when the count is within rounding error of a whole number of beats.
    public bool IsWholeBeats => Math.Abs(Beats - Math.Round(Beats)) < WholeWithin;

    /// <summary>
    /// Negative lengths are shown as zero.
    /// </summary>
    private double Rounded => IsWholeBeats ? Math.Round(Beats) : Math.Max(0, Beats);

    /// How the length is said: "16 bars" rather than a frame count or "64 beats".
    public string Text
    {
        get
        {
            var words = new List<string>();
            if (Bars > 0)
                words.Add(Bars == 1 ? "1 bar" : $"{Bars} bars");

            double extra = ExtraBeats;
            if (IsWholeBeats)
            {
                int beats = (int)Math.Round(extra);
                // An empty length still says "0 beats" rather than nothing.
                if (beats > 0 || words.Count == 0) words.Add(beats == 1 ? "1 beat" : $"{beats} beats");
                return string.Join(" ", words);
            }

            // Not a whole number of beats: the beats are given to a tenth and marked as approximate.
            words.Add(extra.ToString("0.0", CultureInfo.CurrentCulture) + " beats");
            return "about " + string.Join(" ", words);
        }
    }
}
