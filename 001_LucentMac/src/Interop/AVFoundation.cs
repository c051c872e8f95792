/*
 * Drives AVFoundation through the Objective-C runtime by binding objc_msgSend once for each
 * argument shape these calls need, then wrapping the selectors in small static methods. The
 * writing side creates an AVAssetWriter for an MP4, attaches retained inputs and a pixel buffer
 * adaptor, opens and closes a session at CMTimes, appends frames, and finishes with a shared no-op
 * completion block, so callers learn the outcome by polling Status. The reading side opens an
 * asset, counts its tracks of a kind, reads durations and numbers by key, and copies single frames
 * as images. Header constants are looked up by symbol name across several frameworks and cached
 * for the life of the process.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Lucent.Mac.Interop;

/// <summary>AVFoundation through the Objective-C runtime: writing MP4s and reading what a file holds.</summary>
internal static partial class AVFoundation
{
    /// <summary>
    /// Every DllImport below binds this library's objc_msgSend under a different C# signature.
    /// </summary>
    const string Runtime = "/usr/lib/libobjc.A.dylib";

    /// <summary>
    /// Loaded in the static constructor so the AV classes are registered before ObjC.Class looks
    /// them up; it is also the first library searched for constants.
    /// </summary>
    const string Framework =
        "/System/Library/Frameworks/AVFoundation.framework/AVFoundation";

    // AVAssetWriterStatus values.
    public const long Writing = 1;
    /// <summary>
    /// Compared against the value returned by Status; any other number means the writer is neither
    /// writing nor done.
    /// </summary>
    public const long Completed = 2;

    /// <summary>
    /// Searched in this order, and the first library that exports the symbol wins.
    /// </summary>
    static readonly string[] ConstantFrameworks =
    {
        Framework,
        "/System/Library/Frameworks/AVFAudio.framework/AVFAudio",
        "/System/Library/Frameworks/CoreVideo.framework/CoreVideo",
        "/System/Library/Frameworks/VideoToolbox.framework/VideoToolbox",
    };

    /// <summary>
    /// A name is cached only once it resolves, because GetOrAdd stores nothing when the factory
    /// throws; a missing constant therefore throws again on every request.
    /// </summary>
    static readonly ConcurrentDictionary<string, nint> Constants = new();

    static AVFoundation()
    {
        // Failure is ignored here; a class that is still missing surfaces later when it is looked
        // up.
        NativeLibrary.TryLoad(Framework, out _);
    }

    /// <summary>A header constant's NSString, wherever this macOS defines it.</summary>
    public static nint Constant(string name) => Constants.GetOrAdd(name, key =>
    {
        foreach (var library in ConstantFrameworks)
        {
            // The exported symbol is the address of an NSString pointer variable, so ReadIntPtr
            // dereferences it to get the object itself.
            if (NativeLibrary.TryLoad(library, out var handle)
                && NativeLibrary.TryGetExport(handle, key, out var symbol))
                return Marshal.ReadIntPtr(symbol);
        }

        throw new EntryPointNotFoundException(
            "This version of macOS has no " + key + ".");
    });

    /// <summary>
    /// Each overload fixes the exact argument types, because objc_msgSend passes its arguments on
    /// to the method as they are and integer, floating and struct arguments are passed differently.
    /// </summary>
    [DllImport(Runtime, EntryPoint = "objc_msgSend")]
    static extern nint IntPtr_objc_msgSend_Long(
        nint receiver, nint selector, long argument);

    [DllImport(Runtime, EntryPoint = "objc_msgSend")]
    static extern nint IntPtr_objc_msgSend_Double(
        nint receiver, nint selector, double argument);

    [DllImport(Runtime, EntryPoint = "objc_msgSend")]
    static extern nint IntPtr_objc_msgSend_Byte(
        nint receiver, nint selector, byte argument);

    [DllImport(Runtime, EntryPoint = "objc_msgSend")]
    static extern nint IntPtr_objc_msgSend_IntPtr_IntPtr(
        nint receiver, nint selector, nint first, nint second);

    [DllImport(Runtime, EntryPoint = "objc_msgSend")]
    static extern unsafe nint IntPtr_objc_msgSend_IntPtr_IntPtr_Error(
        nint receiver, nint selector, nint first, nint second, nint* error);

    [DllImport(Runtime, EntryPoint = "objc_msgSend")]
    static extern void void_objc_msgSend_IntPtr_IntPtr(
        nint receiver, nint selector, nint first, nint second);

    [DllImport(Runtime, EntryPoint = "objc_msgSend")]
    static extern byte byte_objc_msgSend_IntPtr_IntPtr(
        nint receiver, nint selector, nint first, nint second);

    /// <summary>
    /// CMTime is passed by value as a whole struct, so its layout must match the C definition.
    /// </summary>
    [DllImport(Runtime, EntryPoint = "objc_msgSend")]
    static extern void void_objc_msgSend_CMTime(
        nint receiver, nint selector, CoreMedia.CMTime time);

    [DllImport(Runtime, EntryPoint = "objc_msgSend")]
    static extern byte byte_objc_msgSend_IntPtr_CMTime(
        nint receiver, nint selector, nint argument, CoreMedia.CMTime time);

    /// <summary>
    /// Both out arguments point at locals in the caller; the runtime writes through them.
    /// </summary>
    [DllImport(Runtime, EntryPoint = "objc_msgSend")]
    static extern unsafe nint IntPtr_objc_msgSend_CMTime_Time_Error(
        nint receiver, nint selector, CoreMedia.CMTime time,
        CoreMedia.CMTime* actualTime, nint* error);

    public static nint Number(long value) =>
        IntPtr_objc_msgSend_Long(
            ObjC.Class("NSNumber"), ObjC.Selector("numberWithLongLong:"), value);

    public static nint Number(double value) =>
        IntPtr_objc_msgSend_Double(
            ObjC.Class("NSNumber"), ObjC.Selector("numberWithDouble:"), value);

    /// <summary>
    /// BOOL crosses as a single byte holding 1 or 0.
    /// </summary>
    public static nint Number(bool value) =>
        IntPtr_objc_msgSend_Byte(
            ObjC.Class("NSNumber"), ObjC.Selector("numberWithBool:"), (byte)(value ? 1 : 0));

    /// <summary>
    /// Returns an autoreleased NSMutableDictionary that is not retained here; when a key repeats,
    /// the later entry replaces the earlier one.
    /// </summary>
    public static nint Dictionary(params (nint Key, nint Value)[] entries)
    {
        nint dictionary = ObjC.Send(ObjC.Class("NSMutableDictionary"), "dictionary");

        foreach (var (key, value) in entries)
            AddEntry(dictionary, key, value);

        return dictionary;
    }

    /// <summary>
    /// The value comes before the key, in the order of setObject:forKey:.
    /// </summary>
    public static void AddEntry(nint dictionary, nint key, nint value) =>
        void_objc_msgSend_IntPtr_IntPtr(
            dictionary, ObjC.Selector("setObject:forKey:"), value, key);

    /// <summary>
    /// The block descriptor header: a reserved word followed by the size of the block literal.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct BlockDescriptor
    {
        public nuint Reserved;

        public nuint Size;
    }

    /// <summary>
    /// The layout of a block literal in the block ABI; the runtime reads invoke and the descriptor
    /// at these offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct BlockLiteral
    {
        public nint Isa;

        public int Flags;

        public int Reserved;

        public nint Invoke;

        public nint Descriptor;
    }

    /// <summary>
    /// Marks the block as global, so the runtime neither copies nor frees it.
    /// </summary>
    const int BlockIsGlobal = 1 << 28;

    /// <summary>
    /// Built on the first FinishWriting call and reused by every later one; its memory is never
    /// released.
    /// </summary>
    static readonly Lazy<nint> DoNothing = new(MakeDoNothingBlock);

    /// <summary>
    /// Receives the block pointer and does nothing, so the end of writing is seen only through
    /// Status.
    /// </summary>
    [UnmanagedCallersOnly]
    static void InvokeDoNothing(nint block)
    {
    }

    /// <summary>
    /// A global block whose invoke is <see cref="InvokeDoNothing"/>; its isa is the runtime's
    /// global block class, looked up in libSystem.
    /// </summary>
    static unsafe nint MakeDoNothingBlock()
    {
        // The result of TryGetExport is ignored; if the symbol were absent, isa would stay zero.
        NativeLibrary.TryGetExport(NativeLibrary.Load("/usr/lib/libSystem.B.dylib"), "_NSConcreteGlobalBlock", out var isa);
        var descriptor = (BlockDescriptor*)NativeMemory.AllocZeroed((nuint)sizeof(BlockDescriptor));
        // The runtime reads the block's size from here.
        descriptor->Size = (nuint)sizeof(BlockLiteral);
        var block = (BlockLiteral*)NativeMemory.AllocZeroed((nuint)sizeof(BlockLiteral));
        block->Isa = isa;
        block->Flags = BlockIsGlobal;
        // Takes the address of the UnmanagedCallersOnly method, which native code can call
        // directly.
        block->Invoke = (nint)(delegate* unmanaged<nint, void>)&InvokeDoNothing;
        block->Descriptor = (nint)descriptor;
        return (nint)block;
    }

    public static nint FileUrl(string path) => ObjC.Send(
        ObjC.Class("NSURL"), "fileURLWithPath:", StringHelper.Create(path).NativePtr);

    /// <summary>The description in an error, if there is one to be had.</summary>
    public static string? Describe(nint error)
    {
        // Zero means no NSError was produced.
        if (error == nint.Zero)
            return null;

        var fault = new SharpMetal.Foundation.NSError(error);
        return StringHelper.Read(fault.LocalizedDescription);
    }

    public static unsafe nint NewMp4Writer(string path, out string? problem)
    {
        // Starts at zero so that Describe returns null when initialisation fails without setting
        // an error.
        nint error = nint.Zero;

        nint writer = IntPtr_objc_msgSend_IntPtr_IntPtr_Error(
            ObjC.Send(ObjC.Class("AVAssetWriter"), "alloc"),
            ObjC.Selector("initWithURL:fileType:error:"),
            FileUrl(path), Constant("AVFileTypeMPEG4"), &error);

        // problem is null exactly when a writer was returned.
        problem = writer != nint.Zero
            ? null
            : Describe(error) ?? "macOS gave no reason.";

        return writer;
    }

    /// <summary>
    /// Any nonzero BOOL counts as true.
    /// </summary>
    public static bool CanApply(nint writer, nint settings, nint mediaType) =>
        byte_objc_msgSend_IntPtr_IntPtr(
            writer, ObjC.Selector("canApplyOutputSettings:forMediaType:"),
            settings, mediaType) != 0;

    /// <summary>
    /// The factory returns an autoreleased object; the retain leaves the caller owning one
    /// reference.
    /// </summary>
    public static nint NewInput(nint mediaType, nint settings) => ObjC.Send(
        IntPtr_objc_msgSend_IntPtr_IntPtr(
            ObjC.Class("AVAssetWriterInput"),
            ObjC.Selector("assetWriterInputWithMediaType:outputSettings:"),
            mediaType, settings),
        "retain");

    /// <summary>
    /// Retained for the same reason as NewInput.
    /// </summary>
    public static nint NewPixelBufferAdaptor(nint input, nint attributes) => ObjC.Send(
        IntPtr_objc_msgSend_IntPtr_IntPtr(
            ObjC.Class("AVAssetWriterInputPixelBufferAdaptor"),
            ObjC.Selector("assetWriterInputPixelBufferAdaptorWithAssetWriterInput:" +
                "sourcePixelBufferAttributes:"),
            input, attributes),
        "retain");

    public static void StartSession(nint writer, CoreMedia.CMTime time) =>
        void_objc_msgSend_CMTime(
            writer, ObjC.Selector("startSessionAtSourceTime:"), time);

    public static void EndSession(nint writer, CoreMedia.CMTime time) =>
        void_objc_msgSend_CMTime(
            writer, ObjC.Selector("endSessionAtSourceTime:"), time);

    /// <summary>
    /// False means the frame was not appended.
    /// </summary>
    public static bool AppendPixelBuffer(
        nint adaptor, nint pixelBuffer, CoreMedia.CMTime time) =>
        byte_objc_msgSend_IntPtr_CMTime(
            adaptor, ObjC.Selector("appendPixelBuffer:withPresentationTime:"),
            pixelBuffer, time) != 0;

    /// <summary>
    /// The status comes back from ObjC.Send as a raw integer, compared with Writing and Completed.
    /// </summary>
    public static long Status(nint writer) => ObjC.Send(writer, "status");

    /// <summary>
    /// Returns before writing ends; callers must poll Status until it reaches Completed.
    /// </summary>
    public static void FinishWriting(nint writer) => ObjC.SendVoid(
        writer, "finishWritingWithCompletionHandler:", DoNothing.Value);

    // --- Opening what a file holds ---------------------------------------------------------

    public static nint OpenAsset(string path) => IntPtr_objc_msgSend_IntPtr_IntPtr(
        ObjC.Class("AVURLAsset"), ObjC.Selector("URLAssetWithURL:options:"),
        FileUrl(path), nint.Zero);

    /// <summary>Every track of a kind, and the first of them.</summary>
    public static (int Count, nint First) Tracks(nint asset, string mediaType)
    {
        // Constant throws if this macOS has no constant named mediaType.
        nint found = ObjC.Send(asset, "tracksWithMediaType:", Constant(mediaType));
        // A nil result gives (0, zero); an empty array also yields a zero First, because
        // firstObject returns nil.
        return found == nint.Zero
            ? (0, nint.Zero)
            : ((int)ObjC.Send(found, "count"), ObjC.Send(found, "firstObject"));
    }

    /// <summary>
    /// Seconds converts the CMTime, for example a value of 300 with a timescale of 100 gives 3.0.
    /// </summary>
    public static double AssetDuration(nint asset) =>
        ObjC.ReadValue<CoreMedia.CMTime>(asset, "duration").Seconds;

    public static double TrackDuration(nint track) =>
        ObjC.ReadValue<CoreMedia.CMTimeRange>(track, "timeRange").Duration.Seconds;

    /// <summary>A number read by key, NaN when there is none.</summary>
    public static double Number(nint receiver, string key)
    {
        // A nil lookup becomes NaN rather than 0, so a missing value can be told apart from a real
        // zero.
        var found = ObjC.Send(receiver, "valueForKey:", StringHelper.Create(key).NativePtr);
        return found == nint.Zero ? double.NaN : ObjC.SendDouble(found, "doubleValue");
    }

    /// <summary>A frame of the video, as a CGImageRef the caller releases.</summary>
    public static unsafe nint CopyPicture(nint asset, CoreMedia.CMTime time, out string? problem)
    {
        // The generator is autoreleased and used only within this call.
        nint generator = ObjC.Send(
            ObjC.Class("AVAssetImageGenerator"), "assetImageGeneratorWithAsset:", asset);

        // Receives the time the frame actually came from, which is not returned.
        var actual = new CoreMedia.CMTime();
        nint error = nint.Zero;

        nint image = IntPtr_objc_msgSend_CMTime_Time_Error(
            generator, ObjC.Selector("copyCGImageAtTime:actualTime:error:"),
            time, &actual, &error);

        // problem is null exactly when an image was produced; the copy prefix hands ownership of
        // the image to the caller.
        problem = image != nint.Zero ? null : Describe(error) ?? "macOS gave no reason.";
        return image;
    }
}
