using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Lucent.Mac.Interop;

namespace Lucent.Mac.Visualizer;

// Keeps the visuals drawing while the app is in the background.
//
//  While the option is on and a visuals window is shown, an NSProcessInfo activity is held so
// macOS does not throttle the app for being in the background. The drawing thread itself is
// raised to the user interactive QoS class while the option is on, and put back to the default
// class when it is turned off.
internal static partial class BackgroundFrameRate
{
	// QOS_CLASS_USER_INTERACTIVE, and QOS_CLASS_DEFAULT for putting it back.
	private const int QosClassUserInteractive = 0x21, QosClassDefault = 0x15;

	// NSActivityUserInitiatedAllowingIdleSystemSleep | NSActivityLatencyCritical.
	private const ulong ActivityOptions = 0xFF_00EF_FFFF;

	/// <summary>
	/// Volatile because KeepUp reads it from the drawing thread while the setter runs elsewhere.
	/// </summary>
	private static volatile bool _on;
	/// <summary>
	/// Retained handle of the running activity, or zero when none is held; it is ended and released
	/// exactly once.
	/// </summary>
	private static nint _activity;

	/// <summary>
	/// Declared here with a ulong argument so the 64-bit options value reaches objc_msgSend
	/// unchanged.
	/// </summary>
	[LibraryImport("/usr/lib/libobjc.A.dylib", EntryPoint = "objc_msgSend")]
	private static partial nint Send(nint receiver, nint selector, ulong options, nint reason);

	[LibraryImport("/usr/lib/libSystem.B.dylib")]
	private static partial int pthread_set_qos_class_self_np(int qosClass, int relativePriority);

	public static bool On
	{
		get => _on;
		set
		{
			_on = value;
			// Setting the same value again is harmless: UpdateActivity only begins or ends when
			// held and wanted disagree.
			UpdateActivity();
		}
	}

	// Applies the QoS class change if it differs from what this caller last applied, reporting
	// the new value through applied. A thread already at the requested class is left alone.
	public static void KeepUp(ref bool applied)
	{
		bool want = _on;
		// Returning before the call leaves applied unchanged, so a non-macOS caller keeps its
		// first value.
		if (want == applied || !OperatingSystem.IsMacOS()) return;
		applied = want;
		// Only the calling thread changes class, so this must run on the drawing thread; a failed
		// call still counts as applied.
		try { pthread_set_qos_class_self_np(want ? QosClassUserInteractive : QosClassDefault, 0); }
		catch (Exception) { }
	}

	// The visuals windows currently shown; the activity is held while there is at least one.
	private static readonly HashSet<object> Holders = [];

	public static void Showing(object holder, bool showing)
	{
		// Adding a window already shown, or removing one never added, changes nothing and skips
		// the update.
		if (showing ? Holders.Add(holder) : Holders.Remove(holder)) UpdateActivity();
	}

	private static void UpdateActivity()
	{
		if (!OperatingSystem.IsMacOS()) return;
		bool want = _on && Holders.Count > 0;
		try
		{
			nint info = ObjC.Send(ObjC.Class("NSProcessInfo"), "processInfo");
			if (want && _activity == nint.Zero)
			{
				nint reason = StringHelper.Create("Drawing the visuals").NativePtr;
				nint raw = Send(info, ObjC.Selector("beginActivityWithOptions:reason:"), ActivityOptions, reason);
				// Retained because the returned activity is held past this call; a zero result
				// leaves nothing held, so the next update tries again.
				_activity = raw == nint.Zero ? nint.Zero : ObjC.Send(raw, "retain");
			}
			else if (!want && _activity != nint.Zero)
			{
				// Ended before release while the handle is still valid.
				ObjC.SendVoid(info, "endActivity:", _activity);
				ObjC.Release(_activity);
				_activity = nint.Zero;
			}
		}
		catch (Exception) { }
	}
}
