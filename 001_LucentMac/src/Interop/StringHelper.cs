using System.Runtime.InteropServices;
using System.Text;
using SharpMetal.Foundation;

namespace Lucent.Mac.Interop;

/// <summary>
/// Bridges between .NET strings and the NSString objects macOS APIs actually expect.
/// </summary>
internal static class StringHelper
{
    /// <summary>
    /// Creates an NSString from a .NET string by sending the standard Cocoa selector
    /// `stringWithUTF8String:` to the NSString class object. The returned string is
    /// autoreleased by Cocoa, so we do not own it.
    /// </summary>
    public static unsafe NSString Create(string text)
    {
        // The pinned buffer is needed only during the call, since stringWithUTF8String: copies the
        // bytes.
        fixed (byte* utf8 = Encoding.UTF8.GetBytes(text + '\0'))
        {
            var handle = ObjC.Send(ObjC.Class("NSString"), "stringWithUTF8String:", (nint)utf8);
            // The NSString lives only as long as the enclosing autorelease pool, so callers keep
            // it in scope of one.
            return new NSString(handle);
        }
    }

    /// <summary>
    /// Reads an NSString back into a .NET string.
    /// </summary>
    public static string? Read(NSString text)
    {
        // A null native pointer maps to null, while WebKit.ReadString maps it to an empty string
        // instead.
        if (text.NativePtr == nint.Zero) return null;
        return Marshal.PtrToStringUTF8(ObjC.Send(text.NativePtr, "UTF8String"));
    }
}
