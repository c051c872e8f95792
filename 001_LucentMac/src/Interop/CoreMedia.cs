/*
 * Binds the Core Media and Core Video calls that wrap audio as sample buffers and hand out pixel
 * buffers from a pool, plus the CMTime and CMTimeRange records those calls take. Each call reports
 * a status as an int, with new handles coming back through out parameters. The signatures fix an
 * order: a format description and a block buffer must exist before a sample buffer can be made
 * from them. Nothing here holds state.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Lucent.Mac.Interop;

/// <summary>
/// The slice of Core Media and Core Video this host touches. Core Media is a
/// framework with a stable C surface, so it carries plain declarations:
/// everything it returns crosses the boundary as a number, which external
/// callers take the way they take any other OS handle.
/// </summary>
internal static partial class CoreMedia
{
    private const string Framework = "/System/Library/Frameworks/CoreMedia.framework/CoreMedia";
    private const string CoreVideo = "/System/Library/Frameworks/CoreVideo.framework/CoreVideo";

    /// <summary>
    /// Bit 0 of the flags for CMBlockBufferCreateWithMemoryBlock; it makes the block allocate its
    /// memory at creation instead of on first use.
    /// </summary>
    public const uint AssureMemoryNow = 1u << 0;

    /// <summary>
    /// Sequential layout keeps the C field order and size (8 + 4 + 4 + 8 = 24 bytes), which matters
    /// because CMTime crosses the boundary by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CMTime
    {
        private const uint Valid = 1u << 0;

        public long Value;
        public int Timescale;
        public uint Flags;
        public long Epoch;

        /// <summary>
        /// Sets only the valid flag and leaves Epoch at zero; Make(44100, 44100) is one second.
        /// </summary>
        public static CMTime Make(long value, int timescale) =>
            new()
            {
                Value = value,
                Timescale = timescale,
                Flags = Valid,
            };

        /// <summary>
        /// A default CMTime lacks the valid flag and reads as NaN, as does a timescale of zero or
        /// less, so there is never a division by zero; Make(22050, 44100) gives 0.5.
        /// </summary>
        public readonly double Seconds =>
            (Flags & Valid) is 0 || Timescale <= 0 ? double.NaN : Value / (double)Timescale;
    }

    [LibraryImport(Framework)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static unsafe partial int CMAudioFormatDescriptionCreate(IntPtr allocator, CoreAudio.AudioStreamBasicDescription* format, UIntPtr layoutSize, IntPtr layout, UIntPtr magicCookieSize, IntPtr magicCookie, IntPtr extensions, out IntPtr description);

    [LibraryImport(Framework)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static unsafe partial int CMBlockBufferCreateWithMemoryBlock(IntPtr structureAllocator, IntPtr memoryBlock, UIntPtr blockLength, IntPtr blockAllocator, IntPtr customBlockSource, UIntPtr offsetToData, UIntPtr dataLength, uint flags, out IntPtr blockBuffer);

    [LibraryImport(Framework)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static unsafe partial int CMBlockBufferReplaceDataBytes(void* source, IntPtr destination, UIntPtr offsetIntoDestination, UIntPtr dataLength);

    [LibraryImport(Framework)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static partial int CMAudioSampleBufferCreateReadyWithPacketDescriptions(IntPtr allocator, IntPtr dataBuffer, IntPtr formatDescription, IntPtr sampleCount, CMTime presentationTime, IntPtr packetDescriptions, out IntPtr sampleBuffer);

    [LibraryImport(CoreVideo)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static unsafe partial int CVPixelBufferPoolCreatePixelBuffer(IntPtr allocator, IntPtr pool, out IntPtr pixelBuffer);

    /// <summary>
    /// The base address is only usable between this lock and the matching unlock, which should be
    /// given the same flags.
    /// </summary>
    [LibraryImport(CoreVideo)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static partial int CVPixelBufferLockBaseAddress(IntPtr pixelBuffer, ulong lockFlags);

    [LibraryImport(CoreVideo)]
    [return: MarshalAs(UnmanagedType.I4)]
    public static partial int CVPixelBufferUnlockBaseAddress(IntPtr pixelBuffer, ulong unlockFlags);

    [LibraryImport(CoreVideo)]
    public static partial IntPtr CVPixelBufferGetBaseAddress(IntPtr pixelBuffer);

    /// <summary>
    /// Rows can be padded, so step through the pixels by this stride rather than by width times
    /// bytes per pixel.
    /// </summary>
    [LibraryImport(CoreVideo)]
    public static partial UIntPtr CVPixelBufferGetBytesPerRow(IntPtr pixelBuffer);

    [LibraryImport(CoreVideo)]
    public static partial void CVPixelBufferRelease(IntPtr pixelBuffer);

    [StructLayout(LayoutKind.Sequential)]
    public struct CMTimeRange
    {
        public CMTime Start;
        public CMTime Duration;
    }
}
