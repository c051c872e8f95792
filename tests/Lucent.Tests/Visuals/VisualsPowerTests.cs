/*
 * Tests how the power setting and the machine's power state choose the effective mode, and how
 * that mode sets frame rate, pacing, pixel share and background rate.
 */
using Lucent.Settings;
using Lucent.Visualizer;
using Xunit;

namespace Lucent.Tests.Visuals;

/// <summary>The power setting's rules; VisualsPower is shared state, so every case is in this one test class.</summary>
public class VisualsPowerTests : IDisposable
{
    /// <summary>
    /// VisualsPower is static, so the constructor saves Mode and State and Dispose puts them back
    /// for other tests.
    /// </summary>
    private readonly PowerMode _mode = VisualsPower.Mode;
    private readonly PowerState _state = VisualsPower.State;

    public void Dispose()
    {
        VisualsPower.Mode = _mode;
        VisualsPower.State = _state;
    }

    [Fact]
    public void AutoPicksByTheMachine()
    {
        VisualsPower.Mode = PowerMode.Auto;
        // A default state, with every flag false, makes Auto pick Smoothest.
        VisualsPower.State = default;
        Assert.Equal(PowerMode.Smoothest, VisualsPower.Effective);
        Assert.True(VisualsPower.FullRateInBackground);
        // A machine with an internal battery on mains power gets Balanced. Running on battery, or
        // a thermal flag even without a battery, gets PowerSaver.
        VisualsPower.State = new PowerState(InternalBattery: true, OnBattery: false, LowPower: false, Thermal: false);
        Assert.Equal(PowerMode.Balanced, VisualsPower.Effective);
        VisualsPower.State = new PowerState(true, true, false, false);
        Assert.Equal(PowerMode.PowerSaver, VisualsPower.Effective);
        VisualsPower.State = new PowerState(false, false, false, true);
        Assert.Equal(PowerMode.PowerSaver, VisualsPower.Effective);
        // A setting other than Auto ignores the machine.
        VisualsPower.Mode = PowerMode.Smoothest;
        Assert.Equal(PowerMode.Smoothest, VisualsPower.Effective);
    }

    [Fact]
    public void FrameRateAndPixelsFollowTheMode()
    {
        VisualsPower.Mode = PowerMode.Smoothest;
        // Smoothest keeps the screen's 120 Hz, with 0 meaning no pacing, and draws every pixel.
        Assert.Equal(120, VisualsPower.FrameRate(120));
        Assert.Equal(0, VisualsPower.MinimumFrameSeconds(120));
        Assert.Equal(1, VisualsPower.PixelShare);

        VisualsPower.Mode = PowerMode.Balanced;
        // Balanced caps at 60, so a 120 Hz screen is paced at 1/60 s a frame.
        Assert.Equal(60, VisualsPower.FrameRate(120));
        Assert.Equal(1.0 / 60, VisualsPower.MinimumFrameSeconds(120), 9);
        // At or below the cap the screen's own rate stands, unpaced.
        Assert.Equal(0, VisualsPower.MinimumFrameSeconds(60));

        VisualsPower.Mode = PowerMode.PowerSaver;
        // PowerSaver halves 60 to 30, draws fewer pixels and slows down in the background.
        Assert.Equal(30, VisualsPower.FrameRate(60));
        Assert.True(VisualsPower.PixelShare < 1);
        Assert.False(VisualsPower.FullRateInBackground);
    }
}
