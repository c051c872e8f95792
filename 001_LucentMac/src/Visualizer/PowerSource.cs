/*
 * Reads the machine's power state for the visuals as a PowerState: whether it has an internal
 * battery, whether it is running on battery, Low Power Mode, and a serious or worse thermal state.
 * Read combines ReadBattery's IOKit snapshot with NSProcessInfo queries. Off macOS it returns the
 * default value, and caught exceptions leave any unread flag false.
 */
using System;
using System.Runtime.InteropServices;
using Lucent.Mac.Interop;
using Lucent.Visualizer;

namespace Lucent.Mac.Visualizer;

// IOKit's answer for battery, NSProcessInfo's for the two states the visuals asked for
internal static partial class PowerSource
{
	private const string IoKit = "/System/Library/Frameworks/IOKit.framework/IOKit";
	private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
	private const long ThermalStateSerious = 2;

	public static PowerState Read()
	{
		if (!OperatingSystem.IsMacOS()) return default;
		var (internalBattery, onBattery) = ReadBattery();
		bool lowPower = false, thermal = false;
		try
		{
			nint info = ObjC.Send(ObjC.Class("NSProcessInfo"), "processInfo");
			// Checking respondsToSelector first keeps lowPower false on systems whose
			// NSProcessInfo lacks this property, instead of sending an unknown selector.
			if (ObjC.SendBool(info, "respondsToSelector:", ObjC.Selector("isLowPowerModeEnabled")))
				lowPower = ObjC.SendBool(info, "isLowPowerModeEnabled");
			// Thermal states at or above 2 count, so both Serious and Critical set the flag.
			thermal = ObjC.Send(info, "thermalState") >= ThermalStateSerious;
		}
		catch (Exception) { }
		return new(internalBattery, onBattery, lowPower, thermal);
	}

	// IOPSGetProvidingPowerSourceType is what says what is feeding the machine right now, which
	// on a desktop is AC Power; "is there a battery" alone cannot tell a plugged in laptop from
	// one running down
	private static (bool internalBattery, bool onBattery) ReadBattery()
	{
		try
		{
			nint snapshot = IOPSCopyPowerSourcesInfo();
			if (snapshot == nint.Zero) return (false, false);
			// The snapshot and list come from Copy functions and are released in finally blocks.
			// Descriptions come from a Get function and are not released.
			try
			{
				nint provider = IOPSGetProvidingPowerSourceType(snapshot);
				// Any provider other than "Battery Power", such as "AC Power", leaves onBattery
				// false.
				bool onBattery = provider != nint.Zero && Text(provider) == "Battery Power";
				bool internalBattery = false;
				nint list = IOPSCopyPowerSourcesList(snapshot);
				if (list != nint.Zero)
				{
					try
					{
						nint key = StringHelper.Create("Type").NativePtr;
						long count = ObjC.Send(list, "count");
						// The loop stops at the first source whose Type is InternalBattery.
						for (int i = 0; i < count && !internalBattery; i++)
						{
							nint source = ObjC.Send(list, "objectAtIndex:", (nint)i);
							nint description = IOPSGetPowerSourceDescription(snapshot, source);
							nint type = description == nint.Zero ? nint.Zero : ObjC.Send(description, "objectForKey:", key);
							internalBattery = type != nint.Zero && Text(type) == "InternalBattery";
						}
					}
					finally { CFRelease(list); }
				}
				// Running on battery also counts as having one, even when no InternalBattery
				// source was found.
				return (internalBattery || onBattery, onBattery);
			}
			finally { CFRelease(snapshot); }
		}
		catch (Exception) { return (false, false); }
	}

	private static string Text(nint nsString) => Marshal.PtrToStringUTF8(ObjC.Send(nsString, "UTF8String"));

	[LibraryImport(IoKit)] private static partial nint IOPSCopyPowerSourcesInfo();
	[LibraryImport(IoKit)] private static partial nint IOPSCopyPowerSourcesList(nint snapshot);
	[LibraryImport(IoKit)] private static partial nint IOPSGetPowerSourceDescription(nint snapshot, nint source);
	[LibraryImport(IoKit)] private static partial nint IOPSGetProvidingPowerSourceType(nint snapshot);
	[LibraryImport(CoreFoundation)] private static partial void CFRelease(nint value);
}
