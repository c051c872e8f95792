using System.Runtime.InteropServices;
using System.Text;
using Lucent.Mac.Interop;

namespace Lucent.Mac.Editor;

/// <summary>
/// Puts audio selections on the system clipboard and reads them back.
///
/// Sound is written as WAVE. When reading, WAVE is preferred and AIFF is
/// accepted as well. Any other type on the pasteboard is left alone. The
/// calls go straight to the Objective-C runtime.
/// </summary>
internal static partial class AudioClipboard
{
    private const string Runtime = "/usr/lib/libobjc.A.dylib";

    /// <summary>The type every macOS app agrees names a WAVE file.</summary>
    public const string WaveType = "com.microsoft.waveform-audio";

    /// <summary>The type of an AIFF, which some apps put on instead.</summary>
    public const string AiffType = "public.aiff-audio";

    /// <summary>
    /// The pasteboard's changeCount. It tells whether anything has been cut or
    /// copied since this class last put something there.
    /// </summary>
    public static long? ChangeCount()
    {
        // On any other system every call here reports nothing instead of calling into the runtime.
        if (!OperatingSystem.IsMacOS())
        {
            return null;
        }
        try
        {
            // Any failure in the runtime call counts as not knowing the count, rather than being
            // thrown to the caller.
            return (long)ObjC.Send(Pasteboard(), "changeCount");
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Whether the pasteboard holds WAVE or AIFF audio.</summary>
    public static bool ContainsAudio() => AvailableType() is not null;

    /// <summary>
    /// Replaces the pasteboard's contents with the wave. Returns the
    /// changeCount that now goes with it, so the contents can be recognised
    /// as this app's own.
    /// </summary>
    public static long? SetWave(byte[] wave)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return null;
        }
        try
        {
            // The autoreleased NSData and NSString made here are released when the call returns.
            using var pool = AutoreleasePool.Begin();
            var pasteboard = Pasteboard();
            ObjC.Send(pasteboard, "clearContents");
            IntPtr data;
            unsafe
            {
                // The array is pinned only while the bytes are copied. The copy taken by NSData
                // does not depend on the array staying in place afterwards.
                fixed (byte* bytes = wave)
                {
                    data = Send_IntPtr_NUInt(
                        ObjC.Class("NSData"),
                        ObjC.Selector("dataWithBytes:length:"),
                        (IntPtr)bytes,
                        (nuint)wave.Length);
                }
            }
            // A null data object or a refused setData call both return null, so the caller never
            // receives a changeCount for contents that were not set.
            if (data == IntPtr.Zero
                || SendBool_IntPtr_IntPtr(pasteboard, ObjC.Selector("setData:forType:"), data, NSString(WaveType)) == 0)
            {
                return null;
            }
            // This count is read after the data has been set, so it matches the new contents.
            return (long)ObjC.Send(pasteboard, "changeCount");
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The pasteboard's sound and the type it was read as. The type is what
    /// tells a WAVE apart from an AIFF.
    /// </summary>
    public static (byte[] Wave, string UniformType)? GetAudio()
    {
        var type = AvailableType();
        if (type is null)
        {
            return null;
        }
        try
        {
            using var pool = AutoreleasePool.Begin();
            var data = ObjC.Send(Pasteboard(), "dataForType:", NSString(type));
            if (data == IntPtr.Zero)
            {
                return null;
            }
            var bytes = (long)ObjC.Send(data, "length");
            var pointer = ObjC.Send(data, "bytes");
            // An empty or missing buffer gives null. Anything larger than int.MaxValue also gives
            // null, because a byte array and Marshal.Copy cannot address it.
            if (bytes <= 0 || pointer == IntPtr.Zero || bytes > int.MaxValue)
            {
                return null;
            }
            // The bytes are copied out before the pool is drained, because the NSData that owns
            // them goes away with the pool.
            var wave = new byte[bytes];
            Marshal.Copy(pointer, wave, 0, (int)bytes);
            return (wave, type);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Which of the two accepted types the pasteboard offers. WAVE is
    /// preferred over AIFF when both are there.
    /// </summary>
    private static string? AvailableType()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return null;
        }
        try
        {
            using var pool = AutoreleasePool.Begin();
            var types = ObjC.Send(Pasteboard(), "types");
            if (types == IntPtr.Zero)
            {
                return null;
            }
            // The order of this array is the order of preference, so WAVE wins when both types are
            // present.
            foreach (var candidate in new[] { WaveType, AiffType })
            {
                if (SendBool_IntPtr(types, ObjC.Selector("containsObject:"), NSString(candidate)) != 0)
                {
                    return candidate;
                }
            }
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static IntPtr Pasteboard() => ObjC.Send(ObjC.Class("NSPasteboard"), "generalPasteboard");

    private unsafe static IntPtr NSString(string text)
    {
        // The trailing zero is the terminator that stringWithUTF8String expects.
        var bytes = Encoding.UTF8.GetBytes(text + '\0');
        fixed (byte* utf8 = bytes)
        {
            return ObjC.Send(ObjC.Class("NSString"), "stringWithUTF8String:", (IntPtr)utf8);
        }
    }

    /// <summary>
    /// These bindings give objc_msgSend the exact argument and return types for each call. BOOL
    /// comes back as a single byte, where zero means NO.
    /// </summary>
    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial IntPtr Send_IntPtr_NUInt(nint receiver, nint selector, nint pointer, nuint length);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial byte SendBool_IntPtr(nint receiver, nint selector, nint argument);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial byte SendBool_IntPtr_IntPtr(nint receiver, nint selector, nint first, nint second);
}
