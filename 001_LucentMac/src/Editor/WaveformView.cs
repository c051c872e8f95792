using System.Globalization;
using Avalonia.Controls;

namespace Lucent.Mac.Editor;

/// <summary>The editor's waveform: how it writes a time, which the dialogs that name a stretch of the file use too.</summary>
public sealed partial class WaveformView : Control
{
    /// <summary>
    /// A time as minutes and seconds, with as many decimals as the step needs, and hours only when
    /// there are some: 62.3456 s at a step of 0.001 is "1:02.346", 3725 s at a step of 1 is "1:02:05".
    /// </summary>
    public static string FormatTime(double seconds, double step)
    {
        int decimals = step >= 1 ? 0 : Math.Clamp((int)Math.Ceiling(-Math.Log10(step) - 1e-9), 0, 3);
        double unit = Math.Pow(10, -decimals);
        double rounded = Math.Round(Math.Max(0, seconds) / unit) * unit;
        var whole = (long)Math.Floor(rounded + unit / 10);
        long hours = whole / 3600, minutes = whole / 60 % 60, secs = whole % 60;
        string text = hours > 0
            ? $"{hours}:{minutes:00}:{secs:00}"
            : $"{minutes}:{secs:00}";
        if (decimals > 0)
        {
            var fraction = (long)Math.Round((rounded - whole) / unit);
            text += CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator + fraction.ToString(new string('0', decimals), CultureInfo.InvariantCulture);
        }
        return text;
    }
}
