using System;
using Lucent.Mac.Interop;

namespace Lucent.Mac.Visualizer;

// What the screen a window is on reports about HDR and refresh rate.
//
//  HdrOn is true when the NSScreen can show extended dynamic range at all. PeakNits is the
// current headroom (or the potential headroom when none is in use) times an SDR white of 80
// nits, rounded to two places, clamped to 1..125 and never below 100 nits.
public readonly record struct DisplayInfo(bool HdrOn, float SdrWhiteNits, float PeakNits, int RefreshRate = 60)
{
	public static DisplayInfo Standard => new(false, 80f, 80f);

	public static DisplayInfo ForWindow(nint window)
	{
		// Off macOS, without a window, or off screen, the result is SDR at 60 Hz.
		if (!OperatingSystem.IsMacOS() || window == nint.Zero) return Standard;
		nint screen = ObjC.Send(window, "screen");
		if (screen == nint.Zero) return Standard;
		double potential = ObjC.SendDouble(screen, "maximumPotentialExtendedDynamicRangeColorComponentValue");
		double current = ObjC.SendDouble(screen, "maximumExtendedDynamicRangeColorComponentValue");
		bool hdr = potential > 1d;
		// A screen not using EDR right now reports 1, so the potential headroom stands in.
		double headroom = current > 1d ? current : potential;
		// E.g. headroom 4.0 gives 320 nits; 1.0 gives 80, then raised to 100 below.
		float peak = (float)(80d * Math.Round(Math.Clamp(headroom, 1d, 125d), 2));
		// Older systems lack maximumFramesPerSecond, so it is probed first.
		int refresh = ObjC.SendBool(screen, "respondsToSelector:", ObjC.Selector("maximumFramesPerSecond"))
			? (int)ObjC.Send(screen, "maximumFramesPerSecond")
			: 60;
		// A reported rate of zero or less is treated as 60.
		return new(hdr, 80f, Math.Max(peak, 100f), refresh > 0 ? refresh : 60);
	}
}
