using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Lucent.Mac.Interop;

/// <summary>Capturing another process's audio without a kernel extension.</summary>
/// <remarks>
///   Since 14.2 macOS will copy one process's output into an aggregate device and carry on
///   playing it; the equaliser then has a signal it can actually shape.
/// </remarks>
internal static class AudioTap
{
    const string CoreAudioFramework =
        "/System/Library/Frameworks/CoreAudio.framework/CoreAudio";

    /// <summary>The Objective-C runtime, for CATapDescription and the objc_msgSend overloads it needs.</summary>
    const string Runtime = "/usr/lib/libobjc.A.dylib";

    /// <summary>kAudioTapPropertyFormat.</summary>
    public const uint TapFormatProperty = 1952869748; // 'tfmt'

    /// <summary>kAudioFormatFlagIsNonInterleaved.</summary>
    public const uint NonInterleavedFlag = 1U << 5;

    /// <summary>
    ///   kAudioTapPropertyDescription — where a tap keeps the description it was built with, as a
    ///   retained CATapDescription, so that changing <c>muteBehavior</c> afterwards takes hold.
    /// </summary>
    public const uint TapDescriptionProperty = 1952740195; // 'tdsc'

    /// <summary>'prs#'</summary>
    const uint ProcessListProperty = 1886548771;

    /// <summary>'pbid'</summary>
    const uint BundleIdProperty = 1885497700;

    /// <summary>kAudioObjectPropertyScopeGlobal.</summary>
    const uint GlobalScope = 1735159650; // 'glob'

    static AudioTap()
    {
        NativeLibrary.TryLoad(CoreAudioFramework, out _);
    }

    /// <summary>macOS 14.2 is when CATapDescription, AudioHardwareCreateProcessTap and the rest exist.</summary>
    public static bool IsSupported => OperatingSystem.IsMacOSVersionAtLeast(14, 2);

    [DllImport(CoreAudioFramework)]
    public static extern int AudioHardwareCreateProcessTap(nint description, out uint tap);

    [DllImport(CoreAudioFramework)]
    public static extern int AudioHardwareCreateAggregateDevice(nint description, out uint device);

    [DllImport(CoreAudioFramework)]
    public static extern int AudioHardwareDestroyProcessTap(uint tap);

    [DllImport(CoreAudioFramework)]
    public static extern int AudioHardwareDestroyAggregateDevice(uint device);

    [DllImport(CoreAudioFramework)]
    public static extern int AudioDeviceCreateIOProcID(uint device, nint proc, nint clientData, out nint procId);

    [DllImport(CoreAudioFramework)]
    public static extern int AudioDeviceDestroyIOProcID(uint device, nint procId);

    [DllImport(CoreAudioFramework)]
    public static extern int AudioDeviceStart(uint device, nint procId);

    [DllImport(CoreAudioFramework)]
    public static extern int AudioDeviceStop(uint device, nint procId);

    [DllImport(Runtime, EntryPoint = "objc_msgSend")]
    static extern nint IntPtr_objc_msgSend_UInt32(
        nint receiver, nint selector, uint argument);

    [DllImport(Runtime, EntryPoint = "objc_msgSend")]
    static extern nint IntPtr_objc_msgSend_Byte(
        nint receiver, nint selector, byte argument);

    [DllImport(Runtime, EntryPoint = "objc_msgSend")]
    static extern void void_objc_msgSend_IntPtr_IntPtr(
        nint receiver, nint selector, nint first, nint second);

    /// <summary>
    ///   <c>-[CATapDescription initStereoGlobalTapButExcludeProcesses:]</c> with an empty
    ///   array, which taps the Mac's output in its entirety; <see cref="Finish"/> names it and
    ///   keeps it out of the system-wide list of devices.
    /// </summary>
    public static (nint Description, string Uuid) DescribeGlobalTap(string name)
    {
        // An empty exclusion list means nothing is left out, so this taps everything the Mac
        // plays.
        nint description = ObjC.Send(
            ObjC.Send(ObjC.Class("CATapDescription"), "alloc"),
            "initStereoGlobalTapButExcludeProcesses:",
            ObjC.Send(ObjC.Class("NSArray"), "array"));

        return Finish(description, name);
    }

    static (nint, string) Finish(nint description, string name)
    {
        // The initialiser returns nil when it can't build a description, so check before sending
        // it anything else.
        if (description == nint.Zero)
            throw new IOException("macOS wouldn't describe a tap of the Mac's sound.");

        ObjC.SendVoid(description, "setName:", NsString(name));

        // Ask which spelling this release has rather than assume, so that a rename doesn't turn
        // an audible equaliser into a raised exception.
        foreach (var selector in new[] { "setPrivateTap:", "setPrivate:" })
        {
            // If neither selector is understood, the tap stays public rather than failing; only
            // the first spelling found is set.
            if (!ObjC.SendBool(description, "respondsToSelector:",
                    ObjC.Selector(selector)))
                continue;

            ObjC.SendVoid(description, selector, true);
            break;
        }

        // The UUID is read now because the aggregate device refers to the tap by this string, not
        // by its object ID.
        var uuid = CoreAudio.ReadString(
            ObjC.Send(ObjC.Send(description, "UUID"), "UUIDString"))
            ?? throw new IOException("macOS gave the tap of the Mac's sound no ID.");

        return (description, uuid);
    }

    public static (nint Description, string Uuid) DescribeAppTap(
        string name, IReadOnlyList<uint> processes)
    {
        // The entries are the audio process object IDs that ProcessObjects returns, each boxed as
        // an NSNumber.
        nint objects = ObjC.Send(ObjC.Class("NSMutableArray"), "array");

        foreach (var process in processes)
        {
            // A dedicated overload, so the 32-bit ID is passed as an unsigned int.
            ObjC.SendVoid(objects, "addObject:", IntPtr_objc_msgSend_UInt32(
                ObjC.Class("NSNumber"),
                ObjC.Selector("numberWithUnsignedInt:"), process));
        }

        nint description = ObjC.Send(
            ObjC.Send(ObjC.Class("CATapDescription"), "alloc"),
            "initStereoMixdownOfProcesses:", objects);

        return Finish(description, name);
    }

    /// <summary>
    ///   Asks for the tapped application to go quiet, so that what plays is what went through
    ///   the equaliser. A tap which only reads leaves the original on the speakers as well;
    ///   choosing what you are listening to shouldn't mean hearing both overlapping.
    /// </summary>
    /// <remarks>
    ///   Changing <c>muteBehavior</c> on the description takes hold only once the description is
    ///   handed back to the tap through <c>kAudioTapPropertyDescription</c>.
    /// </remarks>
    public unsafe static void MuteWhileTapped(uint tap, nint description)
    {
        // 2 = CATapMutedWhenTapped: the app is quiet only while something reads the tap, so
        // disabling the equaliser plays it where it was being played.
        ObjC.SendVoid(description, "setMuteBehavior:", 2UL);

        var address = new CoreAudio.AudioObjectPropertyAddress(
            TapDescriptionProperty, GlobalScope);

        // The property's data is the description pointer itself, so its address goes in and the
        // size is one pointer.
        nint retained = description;

        var status = CoreAudio.AudioObjectSetPropertyData(
            tap, &address, 0, null, (uint)sizeof(nint), &retained);

        if (status != 0)
        {
            throw new IOException(
                "macOS wouldn't quieten the app to play it through the equalizer " +
                $"(error {status}).");
        }
    }

    public unsafe static List<uint> ProcessObjects(IReadOnlyList<string> bundlePrefixes)
    {
        var objects = new List<uint>();

        // kAudioObjectSystemObject, which owns the list of processes that have audio objects.
        const uint SystemObject = 1;

        var address = new CoreAudio.AudioObjectPropertyAddress(
            ProcessListProperty, GlobalScope);

        uint size;

        // A failed query or an empty list gives an empty result, never an exception.
        if (CoreAudio.AudioObjectGetPropertyDataSize(
                SystemObject, &address, 0, null, out size) != 0 || size == 0)
            return objects;

        // Four bytes per AudioObjectID, so a size of 12 gives room for 3 objects.
        var all = new uint[size / 4];

        fixed (uint* pointer = all)
        {
            if (CoreAudio.AudioObjectGetPropertyData(
                    SystemObject, &address, 0, null, ref size, pointer) != 0)
                return objects;
        }

        // The second call can report fewer bytes than the first if a process went away in between,
        // so only the returned size is read.
        foreach (var process in all.Take((int)(size / 4)))
        {
            nint pointer = nint.Zero;

            var bundle = new CoreAudio.AudioObjectPropertyAddress(
                BundleIdProperty, GlobalScope);

            // The bundle ID comes back as a CFStringRef, one pointer wide.
            uint length = (uint)sizeof(nint);

            if (CoreAudio.AudioObjectGetPropertyData(
                    process, &bundle, 0, null, ref length, &pointer) != 0
                || pointer == nint.Zero)
                continue;

            var id = CoreAudio.ReadString(pointer);
            // The property hands over a reference, so it is released once the text has been copied
            // out.
            CoreAudio.CFRelease(pointer);

            // Matching is by prefix and ignores case, so one prefix also covers helper processes
            // whose IDs extend it. Processes without a bundle ID are skipped.
            if (id is not null && bundlePrefixes.Any(
                    prefix => id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                objects.Add(process);
        }

        // Sorting gives the same set the same order, whatever order Core Audio listed it in.
        objects.Sort();

        return objects;
    }

    /// <summary>
    ///   The device that moves what the tap reads onto the output which is actually audible.
    /// </summary>
    /// <remarks>
    ///   Private, so it stays out of the system-wide list of devices. <c>outputUid</c> is its
    ///   <c>master</c> — the sample rate and the clock come from the speakers, not from whatever
    ///   another process happens to be playing.
    /// </remarks>
    public static nint DescribeAggregate(
        string uid, string name, string outputUid, string tapUuid)
    {
        // The audible output is the only subdevice and is named by its UID.
        nint subDevice = Dictionary(("uid", NsString(outputUid)));

        // Drift compensation is on because the tap runs on the tapped process's clock, not the
        // master's.
        nint tap = Dictionary(
            ("uid", NsString(tapUuid)),
            ("drift", NsBool(true)));

        // These keys are the literal strings behind the kAudioAggregateDevice keys. tapautostart
        // starts the tap whenever the device runs.
        return Dictionary(
            ("uid", NsString(uid)),
            ("name", NsString(name)),
            ("master", NsString(outputUid)),
            ("private", NsBool(true)),
            ("stacked", NsBool(false)),
            ("tapautostart", NsBool(true)),
            ("subdevices", Array(subDevice)),
            ("taps", Array(tap)));
    }

    static nint NsString(string text)
    {
        // Marshalling by hand because the runtimes are different: the UTF-16 string .NET holds has
        // to become UTF-8 inside the NSString.
        var bytes = System.Text.Encoding.UTF8.GetBytes(text + "\0");

        unsafe
        {
            // The bytes are pinned only for this call, and stringWithUTF8String: copies them into
            // the NSString before returning.
            fixed (byte* pointer = bytes)
                return ObjC.Send(ObjC.Class("NSString"), "stringWithUTF8String:", (nint)pointer);
        }
    }

    static nint NsBool(bool value) => IntPtr_objc_msgSend_Byte(
        ObjC.Class("NSNumber"), ObjC.Selector("numberWithBool:"), (byte)(value ? 1 : 0));

    static nint Array(nint item) => ObjC.Send(ObjC.Class("NSArray"), "arrayWithObject:", item);

    static nint Dictionary(params (string Key, nint Value)[] entries)
    {
        nint dictionary = ObjC.Send(ObjC.Class("NSMutableDictionary"), "dictionary");

        // setObject:forKey: takes the value first and the key second.
        foreach (var (key, value) in entries)
            void_objc_msgSend_IntPtr_IntPtr(dictionary, ObjC.Selector("setObject:forKey:"), value, NsString(key));

        return dictionary;
    }
}
