/*
 * Lets native WebKit and block-taking Cocoa APIs call back into C#. It loads WebKit, builds static
 * Objective-C blocks in native memory, defines NSObject subclasses and attaches protocols to them,
 * converts strings, walks NSArrays, and sends message shapes that ObjC has no overload for. The
 * static constructor runs on first use of this class, so the global block class is resolved before
 * any block is built.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace Lucent.Mac.Interop;

/// <summary>The Objective-C calls WebKit and block-based APIs need from native code.</summary>
internal static partial class WebKit
{
    private const string Runtime = "/usr/lib/libobjc.A.dylib";
    private const int BlockIsGlobal = 1 << 28;
    private const int BlockHasSignature = 1 << 30;
    /// <summary>
    /// Stays zero if neither library exports the symbol, and every block built afterwards carries
    /// that zero Isa.
    /// </summary>
    private static readonly nint GlobalBlockClass;

    static WebKit()
    {
        // Touching ObjC first runs its static constructor, so AppKit, QuartzCore and Metal are
        // loaded before WebKit.
        ObjC.Class("NSObject");
        NativeLibrary.TryLoad("/System/Library/Frameworks/WebKit.framework/WebKit", out _);

        // libSystem is searched first; the dedicated blocks library is tried only when that lookup
        // fails.
        if (NativeLibrary.TryLoad("/usr/lib/libSystem.B.dylib", out var library) &&
            NativeLibrary.TryGetExport(library, "_NSConcreteGlobalBlock", out var block))
        {
            GlobalBlockClass = block;
            return;
        }

        if (NativeLibrary.TryLoad("/usr/lib/system/libsystem_blocks.dylib", out var blocksLibrary) &&
            NativeLibrary.TryGetExport(blocksLibrary, "_NSConcreteGlobalBlock", out block))
            GlobalBlockClass = block;
    }

    [LibraryImport(Runtime)]
    private static partial void objc_registerClassPair(nint type);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial nint IntPtr_msgSend_nuint(nint receiver, nint selector, nuint argument);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial nint IntPtr_msgSend_CGRect_IntPtr(nint receiver, nint selector, ObjC.CGRect rect, nint argument);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial nint IntPtr_msgSend_IntPtr3(nint receiver, nint selector, nint first, nint second, nint third);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial void void_msgSend_IntPtr3(nint receiver, nint selector, nint first, nint second, nint third);

    [LibraryImport(Runtime, StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint objc_allocateClassPair(nint superclass, string name, nuint extraBytes);

    [LibraryImport(Runtime)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static partial bool class_addMethod(
        nint type,
        nint selector,
        nint implementation,
        [MarshalUsing(typeof(Utf8StringMarshaller))] string types);

    [LibraryImport(Runtime, StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint objc_getProtocol(string name);

    [LibraryImport(Runtime)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static partial bool class_addProtocol(nint type, nint protocol);

    /// <summary>Creates a tiny file-scope Objective-C block from C#.</summary>
    public static unsafe nint GlobalBlock(nint invoke, string signature)
    {
        // Both allocations and the signature copy are zero-filled and never freed here, so the
        // block lives for the rest of the process; Reserved stays zero as the block ABI expects.
        var descriptor = (BlockDescriptor*)NativeMemory.AllocZeroed((nuint)sizeof(BlockDescriptor));
        // The descriptor records the size of the block it describes, not its own size.
        descriptor->Size = (nuint)sizeof(BlockLiteral);
        descriptor->Signature = Marshal.StringToCoTaskMemUTF8(signature);
        var block = (BlockLiteral*)NativeMemory.AllocZeroed((nuint)sizeof(BlockLiteral));
        block->Isa = GlobalBlockClass;
        // A global block is returned unchanged by a block copy, and the signature flag tells the
        // runtime to read the type string from the descriptor.
        block->Flags = BlockIsGlobal | BlockHasSignature;
        // Must be a native-callable function whose first parameter is the block itself, matching
        // the signature string.
        block->Invoke = invoke;
        block->Descriptor = (nint)descriptor;
        return (nint)block;
    }

    /// <summary>Defines an Objective-C class once and registers its C# method implementations.</summary>
    public static nint DefineClass(string name, params (string Selector, nint Implementation, string Types)[] methods)
    {
        // An already registered class is returned as it is, so methods passed for a name that
        // exists are ignored.
        var existing = ObjC.Class(name);
        if (existing != nint.Zero) return existing;
        var created = objc_allocateClassPair(ObjC.Class("NSObject"), name, 0);
        foreach (var (selector, implementation, types) in methods)
            class_addMethod(created, ObjC.Selector(selector), implementation, types);
        objc_registerClassPair(created);
        return created;
    }

    public static void AddProtocol(nint type, string protocol)
    {
        // Only protocols declared by a loaded image are found; an unknown name leaves the class
        // unchanged.
        var value = objc_getProtocol(protocol);
        if (value != nint.Zero) class_addProtocol(type, value);
    }

    public static nint String(string text)
    {
        // stringWithUTF8String: copies the bytes, so the buffer can be freed at once; the returned
        // string is autoreleased and not owned by the caller.
        var native = Marshal.StringToCoTaskMemUTF8(text);
        try { return ObjC.Send(ObjC.Class("NSString"), "stringWithUTF8String:", native); }
        finally { Marshal.FreeCoTaskMem(native); }
    }

    /// <summary>
    /// A zero handle and a null UTF8String both come back as an empty string rather than null.
    /// </summary>
    public static string ReadString(nint text)
        => text == nint.Zero ? string.Empty : Marshal.PtrToStringUTF8(ObjC.Send(text, "UTF8String")) ?? string.Empty;

    /// <summary>
    /// The NSUInteger count arrives through the pointer-sized send and is cast; a zero array gives
    /// 0 without sending a message.
    /// </summary>
    public static nuint Count(nint array) => array == nint.Zero ? 0 : (nuint)ObjC.Send(array, "count");

    /// <summary>
    /// The index is not checked here; it has to be below Count.
    /// </summary>
    public static nint ObjectAt(nint array, nuint index)
        => IntPtr_msgSend_nuint(array, ObjC.Selector("objectAtIndex:"), index);

    public static nint Send(nint receiver, string selector, ObjC.CGRect rect, nint argument)
        => IntPtr_msgSend_CGRect_IntPtr(receiver, ObjC.Selector(selector), rect, argument);

    public static nint Send(nint receiver, string selector, nint first, nint second, nint third)
        => IntPtr_msgSend_IntPtr3(receiver, ObjC.Selector(selector), first, second, third);

    public static void SendVoid(nint receiver, string selector, nint first, nint second, nint third)
        => void_msgSend_IntPtr3(receiver, ObjC.Selector(selector), first, second, third);

    /// <summary>
    /// Reserved, Size and then Signature; with no copy or dispose helpers, the signature follows
    /// Size directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BlockDescriptor
    {
        public nuint Reserved;
        public nuint Size;
        public nint Signature;
    }

    /// <summary>
    /// Field order follows the block ABI; the two ints share eight bytes, so Invoke sits at offset
    /// 16 on 64-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BlockLiteral
    {
        public nint Isa;
        public int Flags;
        public int Reserved;
        public nint Invoke;
        public nint Descriptor;
    }
}
