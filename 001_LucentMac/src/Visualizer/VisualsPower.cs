using Lucent.Settings;

namespace Lucent.Visualizer;

/// <summary>
/// How hard the visuals work, by the power setting. Auto picks for the machine: Smoothest on a
/// desktop, Balanced on a laptop, Power saver on battery, in low power mode, or when it runs hot.
/// Smoothest matches the screen's refresh rate, Balanced draws up to 60 frames a second, and
/// Power saver up to 30 at fewer pixels.
/// </summary>
public static class VisualsPower
{
    private const int BalancedFrameRate = 60;
    private const int SaverFrameRate = 30;

    /// <summary>The share of the pixels Power saver draws.</summary>
    private const double SaverPixelShare = 0.5;

    private static volatile PowerMode _mode = PowerMode.Auto;
    private static PowerState _state;

    /// <summary>The setting, set from the interface and read by the drawing thread.</summary>
    public static PowerMode Mode
    {
        get => _mode;
        set => _mode = value;
    }

    /// <summary>What the power source last said; only Auto listens to it.</summary>
    public static PowerState State
    {
        get => _state;
        set => _state = value;
    }

    /// <summary>The mode in force: the setting, or under Auto what the machine's state picks.</summary>
    public static PowerMode Effective
    {
        get
        {
            var mode = _mode;
            if (mode != PowerMode.Auto) return mode;
            var state = _state;
            if (state.OnBattery || state.LowPower || state.Thermal) return PowerMode.PowerSaver;
            return state.InternalBattery ? PowerMode.Balanced : PowerMode.Smoothest;
        }
    }

    /// <summary>Only Smoothest keeps drawing at full rate while the app is in the background.</summary>
    public static bool FullRateInBackground => Effective == PowerMode.Smoothest;

    /// <summary>The most frames a second the visuals draw on a screen of the given refresh rate.</summary>
    public static int FrameRate(int refreshRate) => Effective switch
    {
        PowerMode.Balanced => Math.Min(refreshRate, BalancedFrameRate),
        PowerMode.PowerSaver => Math.Min(refreshRate, SaverFrameRate),
        _ => refreshRate,
    };

    /// <summary>The share of the window's pixels drawn: fewer under Power saver.</summary>
    public static double PixelShare => Effective == PowerMode.PowerSaver ? SaverPixelShare : 1;

    /// <summary>
    /// How long each frame stays on screen at least, in seconds; zero when the frame rate is the
    /// screen's own and frames are presented as soon as they are drawn.
    /// </summary>
    public static double MinimumFrameSeconds(int refreshRate)
    {
        int rate = FrameRate(refreshRate);
        return rate > 0 && rate < refreshRate ? 1.0 / rate : 0;
    }
}
