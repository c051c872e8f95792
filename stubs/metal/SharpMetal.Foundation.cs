// Stand-in for the Foundation part of SharpMetal (not served by any registry): only the types and
// members the app calls. NSString and NSError wrap an Objective-C object by its pointer, as the
// binding does; a nil pointer answers as a message to nil does. An error's description is asked of
// the Objective-C runtime the app itself loads (the host stand-in's libobjc on this machine).
using System.Runtime.InteropServices;

namespace SharpMetal.Foundation;

public struct NSString
{
    public IntPtr NativePtr;

    public NSString(IntPtr ptr) => NativePtr = ptr;

    public static implicit operator IntPtr(NSString text) => text.NativePtr;
}

public partial struct NSError
{
    public IntPtr NativePtr;

    public NSError(IntPtr ptr) => NativePtr = ptr;

    /// <summary>The error's own description; nil for a nil error.</summary>
    public NSString LocalizedDescription =>
        NativePtr == IntPtr.Zero
            ? new NSString(IntPtr.Zero)
            : new NSString(objc_msgSend(NativePtr, sel_registerName("localizedDescription")));

    [LibraryImport("/usr/lib/libobjc.A.dylib", StringMarshalling = StringMarshalling.Utf8)]
    private static partial IntPtr sel_registerName(string name);

    [LibraryImport("/usr/lib/libobjc.A.dylib")]
    private static partial IntPtr objc_msgSend(IntPtr receiver, IntPtr selector);
}
