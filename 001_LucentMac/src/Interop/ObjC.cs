using System.Runtime.InteropServices;
using System.Text;

namespace Lucent.Mac.Interop;

/// <summary>
/// The thin bridge to the Objective-C runtime that macOS offers to C: look up a class, register a
/// selector, call a method. Everything on the Mac is built from these few functions, so they get
/// one home instead of an "extern" block in every window that happens to need a click handler.
/// </summary>
internal static partial class ObjC
{
    /// <summary>
    /// Every declaration in this class binds to this one runtime library, including the many typed
    /// views of objc_msgSend below.
    /// </summary>
    private const string Runtime = "/usr/lib/libobjc.A.dylib";

    /// <summary>
    /// AppKit, QuartzCore and Metal are loaded the first time anything on this side asks for them,
    /// so their classes are known to the runtime before they are looked up by name.
    /// </summary>
    static ObjC()
    {
        // TryLoad ignores failure, so a framework that does not load leaves its classes unknown
        // and Class returns zero for them instead of throwing.
        foreach (var framework in new[] { "AppKit", "QuartzCore", "Metal" })
            NativeLibrary.TryLoad($"/System/Library/Frameworks/{framework}.framework/{framework}", out _);
    }

    /// <summary>
    /// objc_registerClassPair must come after every class_addMethod, because methods are added
    /// while the class pair is still unregistered.
    /// </summary>
    [LibraryImport(Runtime)]
    private static partial void objc_registerClassPair(nint subclass);

    [LibraryImport(Runtime, StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint objc_getClass(string name);

    [LibraryImport(Runtime, StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint sel_registerName(string name);

    /// <summary>
    /// extraBytes is always passed as 0 here, so runtime-defined classes carry no extra
    /// per-instance storage.
    /// </summary>
    [LibraryImport(Runtime, StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint objc_allocateClassPair(nint superclass, string name, nuint extraBytes);

    /// <summary>
    /// The runtime returns a one-byte BOOL, so the result is marshalled as U1 rather than a
    /// four-byte Windows BOOL.
    /// </summary>
    [LibraryImport(Runtime, StringMarshalling = StringMarshalling.Utf8)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static partial bool class_addMethod(nint subclass, nint selector, nint function, string types);

    public static nint Class(string name) => objc_getClass(name);

    public static nint Selector(string name) => sel_registerName(name);

    /// <summary>
    /// Each Send looks the selector up again; sel_registerName returns the same selector for the
    /// same name, so repeated calls are consistent.
    /// </summary>
    public static nint Send(nint receiver, string selector)
        => IntPtr_objc_msgSend(receiver, Selector(selector));

    public static nint Send(nint receiver, string selector, nint argument)
        => IntPtr_objc_msgSend_IntPtr(receiver, Selector(selector), argument);

    public static nint Send(nint receiver, string selector, CGRect argument)
        => IntPtr_objc_msgSend_CGRect(receiver, Selector(selector), argument);

    public static void SendVoid(nint receiver, string selector)
        => void_objc_msgSend(receiver, Selector(selector));

    public static void SendVoid(nint receiver, string selector, nint argument)
        => void_objc_msgSend_IntPtr(receiver, Selector(selector), argument);

    /// <summary>
    /// A bool goes across as a single byte, 1 or 0, to match an Objective-C BOOL argument.
    /// </summary>
    public static void SendVoid(nint receiver, string selector, bool argument)
        => void_objc_msgSend_Byte(receiver, Selector(selector), argument ? (byte)1 : (byte)0);

    public static void SendVoid(nint receiver, string selector, ulong argument)
        => void_objc_msgSend_ULong(receiver, Selector(selector), argument);

    public static void SendVoid(nint receiver, string selector, double argument)
        => void_objc_msgSend_Double(receiver, Selector(selector), argument);

    public static void SendVoid(nint receiver, string selector, nint first, ulong second)
        => void_objc_msgSend_IntPtr_ULong(receiver, Selector(selector), first, second);

    public static void SendVoid(nint receiver, string selector, nint first, double second)
        => void_objc_msgSend_IntPtr_Double(receiver, Selector(selector), first, second);

    public static void SendVoid(nint receiver, string selector, CGSize argument)
        => void_objc_msgSend_CGSize(receiver, Selector(selector), argument);

    public static void SendVoid(nint receiver, string selector, CGRect rect, bool argument)
        => void_objc_msgSend_CGRect_Byte(receiver, Selector(selector), rect, argument ? (byte)1 : (byte)0);

    /// <summary>
    /// Reads a struct field through Key-Value Coding — <c>[object valueForKey: @"x"]</c> hands
    /// back an NSValue, and <c>getValue:size:</c> copies its bytes out. That way no
    /// struct-returning message send is needed.
    /// </summary>
    public static unsafe T ReadValue<T>(nint receiver, string key) where T : unmanaged
    {
        // The key has to become an NSString before valueForKey: accepts it; the trailing NUL ends
        // the UTF-8 text for stringWithUTF8String:.
        nint keyString;
        fixed (byte* text = Encoding.UTF8.GetBytes(key + '\0'))
            keyString = Send(Class("NSString"), "stringWithUTF8String:", (nint)text);

        // Starts zeroed, so a key that yields nil reads back as default(T) instead of garbage.
        var value = default(T);
        var box = Send(receiver, "valueForKey:", keyString);
        if (box != nint.Zero)
            void_objc_msgSend_IntPtr_ULong(box, Selector("getValue:size:"), (nint)(&value), (ulong)sizeof(T));
        return value;
    }

    /// <summary>
    /// Result types other than an object, declared against the same entry just like the rest here.
    /// </summary>
    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial double double_objc_msgSend(nint receiver, nint selector);

    /// <summary>
    /// A BOOL result is read as a byte, and any non-zero value counts as true.
    /// </summary>
    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial byte byte_objc_msgSend(nint receiver, nint selector);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial byte byte_objc_msgSend_IntPtr(nint receiver, nint selector, nint argument);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial byte byte_objc_msgSend_IntPtr_IntPtr_IntPtr(nint receiver, nint selector, nint first, nint second, nint third);

    public static double SendDouble(nint receiver, string selector)
        => double_objc_msgSend(receiver, Selector(selector));

    public static bool SendBool(nint receiver, string selector)
        => byte_objc_msgSend(receiver, Selector(selector)) != 0;

    public static bool SendBool(nint receiver, string selector, nint argument)
        => byte_objc_msgSend_IntPtr(receiver, Selector(selector), argument) != 0;

    public static bool SendBool(nint receiver, string selector, nint first, nint second, nint third)
        => byte_objc_msgSend_IntPtr_IntPtr_IntPtr(receiver, Selector(selector), first, second, third) != 0;

    /// <summary>
    /// A class the runtime has never heard of, built on the fly. Each selector is backed by a
    /// function pointer into C#, so every call Cocoa makes against an instance comes back to
    /// those methods and the C# behind them runs. A class of that name that already exists is
    /// handed back as it is.
    /// </summary>
    public static nint Subclass(string name, string superclass, params (string Selector, nint Implementation, string Types)[] methods)
    {
        // A class name can be registered only once per process, so a second call returns the first
        // class and its methods argument is ignored.
        var existing = objc_getClass(name);
        if (existing != nint.Zero)
            return existing;

        // An unknown superclass name makes Class return zero here.
        var subclass = objc_allocateClassPair(Class(superclass), name, 0);
        // The class_addMethod result is not checked, so a selector that fails to add is skipped
        // silently.
        foreach (var (selector, implementation, types) in methods)
            class_addMethod(subclass, Selector(selector), implementation, types);
        objc_registerClassPair(subclass);
        return subclass;
    }

    /// <summary>Allocates and initializes an instance of a class that takes no arguments.</summary>
    public static nint New(string className) => Send(Send(Class(className), "alloc"), "init");

    public static void Release(nint instance)
    {
        // A zero handle is skipped, so Release(0) does nothing.
        if (instance != nint.Zero)
            SendVoid(instance, "release");
    }

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial nint IntPtr_objc_msgSend(nint receiver, nint selector);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial nint IntPtr_objc_msgSend_IntPtr(nint receiver, nint selector, nint argument);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial nint IntPtr_objc_msgSend_CGRect(nint receiver, nint selector, CGRect argument);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial void void_objc_msgSend(nint receiver, nint selector);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial void void_objc_msgSend_IntPtr(nint receiver, nint selector, nint argument);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial void void_objc_msgSend_IntPtr_ULong(nint receiver, nint selector, nint argument, ulong size);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial void void_objc_msgSend_Byte(nint receiver, nint selector, byte argument);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial void void_objc_msgSend_ULong(nint receiver, nint selector, ulong argument);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial void void_objc_msgSend_Double(nint receiver, nint selector, double argument);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial void void_objc_msgSend_IntPtr_Double(nint receiver, nint selector, nint first, double second);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial void void_objc_msgSend_CGSize(nint receiver, nint selector, CGSize argument);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial void void_objc_msgSend_CGRect_Byte(nint receiver, nint selector, CGRect rect, byte argument);

    /// <summary>A CGRect as Core Graphics declares it: four doubles, in this order.</summary>
    public struct CGRect
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;
    }

    public struct CGPoint
    {
        public double X;
        public double Y;
    }

    public struct CGSize
    {
        public double Width;
        public double Height;
    }
}
