using static Lucent.Mac.Interop.ObjC;

using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Lucent.Mac.Interop;

/// <summary>
/// The handful of Core Graphics constants this host names. Core Graphics is
/// a plain framework with a stable C surface rather than a class library, so
/// plain declarations are enough; only the framework's colour space values
/// need looking up, because they are exported as pointers to constants.
/// </summary>
internal static partial class CoreGraphics
{
    private const string Framework = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";

    /// <summary>
    /// Created once on first use and never released, so the same colour space handle stays valid
    /// for the life of the process.
    /// </summary>
    private static readonly Lazy<nint> SrgbSpace = new(() => Create("kCGColorSpaceSRGB"));

    public static nint Srgb => SrgbSpace.Value;

    private static readonly Lazy<nint> ExtendedLinearSrgbSpace = new(() => Create("kCGColorSpaceExtendedLinearSRGB"));
    public static nint ExtendedLinearSrgb => ExtendedLinearSrgbSpace.Value;

    /// <summary>
    /// 32 bits per pixel in the default byte order: red, green and blue
    /// followed by a fourth byte that is ignored.
    /// </summary>
    public const uint RgbxBitmap = 5u;

    /// <summary>
    /// bytesPerRow must be at least width times 4 for the RGBX layout; the context writes into data
    /// and does not own it.
    /// </summary>
    [LibraryImport(Framework)]
    public static partial nint CGBitmapContextCreate(nint data, nuint width, nuint height, nuint bitsPerComponent, nuint bytesPerRow, nint colorSpace, uint bitmapInfo);

    [LibraryImport(Framework)]
    public static partial void CGContextDrawImage(nint context, CGRect rect, nint image);

    [LibraryImport(Framework)]
    public static partial void CGContextRelease(nint context);

    [LibraryImport(Framework)]
    public static partial nuint CGImageGetWidth(nint image);

    [LibraryImport(Framework)]
    public static partial nuint CGImageGetHeight(nint image);

    [LibraryImport(Framework)]
    public static partial void CGImageRelease(nint image);

    [LibraryImport(Framework)]
    private static partial nint CGColorSpaceCreateWithName(nint name);

    /// <summary>
    /// The exported symbol is a pointer to the name constant, so the value stored there is read
    /// before the colour space is created.
    /// </summary>
    private static nint Create(string constant) =>
        CGColorSpaceCreateWithName(Marshal.ReadIntPtr(NativeLibrary.GetExport(NativeLibrary.Load(Framework), constant)));
}
