using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using SharpMetal.Foundation;

namespace Lucent.Mac.Interop;

/// <summary>
/// The Launch Services calls behind picking Lucent as the handler for an audio
/// or video file in Finder.
/// </summary>
/// <remarks>
/// Every answer below comes from reading the handler back from Launch Services
/// after the change rather than from the call's own status.
/// </remarks>
internal static partial class LaunchServices
{
    private const string CoreServices =
        "/System/Library/Frameworks/CoreServices.framework/CoreServices";

    /// <remarks><c>kLSRolesAll</c>: the viewer role and the editor role both.</remarks>
    private const uint AllRoles = 0xFFFFFFFF;

    /// <remarks>
    /// How long a failed change must have taken before it counts as a refusal
    /// that ends the sweep; a failure that came back sooner is passed over.
    /// </remarks>
    private static readonly TimeSpan Answered = TimeSpan.FromMilliseconds(300);

    /// <remarks>
    /// Each type carries the filename extension reported when its change is
    /// refused or when another application opens it.
    /// </remarks>
    private static readonly (string Uti, string Extension)[] Music =
    {
        ("public.mp3", ".mp3"),
        ("com.apple.m4a-audio", ".m4a"),
        ("org.xiph.flac", ".flac"),
        ("com.microsoft.waveform-audio", ".wav"),
        ("public.aac-audio", ".aac"),
        ("public.aiff-audio", ".aiff"),
        ("org.xiph.ogg-audio", ".ogg"),
        ("org.xiph.opus", ".opus"),
    };

    /// <remarks>
    /// The remaining audio types and the video types, asked for only when every
    /// type is wanted. Each carries its own filename extension, as in
    /// <see cref="Music"/>.
    /// </remarks>
    private static readonly (string Uti, string Extension)[] Others =
    {
        ("public.mpeg-4-audio", ".m4a"),
        ("com.microsoft.windows-media-wma", ".wma"),
        ("public.aifc-audio", ".aifc"),
        ("com.apple.coreaudio-format", ".caf"),
        ("public.ac3-audio", ".ac3"),
        ("public.enhanced-ac3-audio", ".eac3"),
        ("com.wavpack.audio", ".wv"),
        ("com.monkeysaudio.ape", ".ape"),
        ("public.mpeg-4", ".mp4"),
        ("com.apple.quicktime-movie", ".mov"),
        ("com.apple.m4v-video", ".m4v"),
        ("org.matroska.mkv", ".mkv"),
        ("org.webmproject.webm", ".webm"),
        ("public.avi", ".avi"),
        ("com.microsoft.windows-media-wmv", ".wmv"),
        ("public.mpeg", ".mpg"),
        ("public.mpeg-2-transport-stream", ".ts"),
        ("public.3gpp", ".3gp"),
    };

    /// <summary>
    /// Makes Lucent the handler for the <see cref="Music"/> types and, when
    /// <paramref name="everyType"/> is set, for <see cref="Others"/> as well.
    /// </summary>
    public static Change MakeDefault(bool everyType)
    {
        if (!OperatingSystem.IsMacOS()) return new(false, null);

        // Objective-C objects handed back autoreleased here are freed when this pool ends.
        using var pool = AutoreleasePool.Begin();

        var identifier = BundleIdentifier();
        // Without a bundle identifier, as when not run from a bundle, no handler can be set.
        if (identifier == 0) return new(false, null);
        var lucent = StringHelper.Read(new NSString(identifier));

        var anyAllowed = false;

        foreach (var (uti, extension) in TypesFor(everyType))
        {
            var type = StringHelper.Create(uti).NativePtr;

            // A type Lucent already opens needs no change at all.
            if (OpensIn(type, lucent))
            {
                anyAllowed = true;
                continue;
            }

            // Timing starts before the set call, so the elapsed time measures how long the system
            // took to answer.
            var clock = Stopwatch.StartNew();
            if (LSSetDefaultRoleHandlerForContentType(type, AllRoles, identifier) == 0 &&
                OpensIn(type, lucent))
            {
                anyAllowed = true;
                continue;
            }

            // A failure that came back quickly is passed over; one that took
            // long enough to have been answered is a refusal and ends the sweep.
            if (clock.Elapsed < Answered) continue;
            return new(anyAllowed, extension);
        }

        return new(anyAllowed, null);
    }

    /// <summary>
    /// Types another application is the handler for right now, excluding the
    /// ones Lucent already claims. Read before a change is made, in the running
    /// process, to name the applications the change replaces.
    /// </summary>
    public static IReadOnlyList<(string Extension, string? App)> TypesElsewhere(bool everyType)
    {
        var elsewhere = new List<(string Extension, string? App)>();
        if (!OperatingSystem.IsMacOS()) return elsewhere;

        using var pool = AutoreleasePool.Begin();

        var identifier = BundleIdentifier();
        // Without an identifier nothing matches Lucent, so every type with any handler is listed.
        var lucent = identifier == 0 ? null : StringHelper.Read(new NSString(identifier));

        foreach (var (uti, extension) in TypesFor(everyType))
        {
            var handlerId = LSCopyDefaultRoleHandlerForContentType(StringHelper.Create(uti).NativePtr, AllRoles);
            if (handlerId == 0) continue;
            try
            {
                var handler = StringHelper.Read(new NSString(handlerId));
                if (handler is null || string.Equals(handler, lucent, StringComparison.OrdinalIgnoreCase)) continue;
                // Types that share an extension, such as both .m4a types, are reported once, for
                // the first type in the list.
                if (elsewhere.All(other => other.Extension != extension))
                {
                    elsewhere.Add((extension, AppName(handlerId)));
                }
            }
            finally
            {
                // The copied handler is released whether or not the type is kept.
                CFRelease(handlerId);
            }
        }

        return elsewhere;
    }

    private static IEnumerable<(string Uti, string Extension)> TypesFor(bool everyType)
        => everyType ? Music.Concat(Others) : Music;

    /// <summary>
    /// Whether <paramref name="lucent"/> is what Launch Services would open
    /// <paramref name="contentType"/> with right now, read straight from the
    /// system.
    /// </summary>
    private static bool OpensIn(nint contentType, string lucent)
    {
        var handler = LSCopyDefaultRoleHandlerForContentType(contentType, AllRoles);
        if (handler == 0) return false;
        try
        {
            return string.Equals(StringHelper.Read(new NSString(handler)), lucent,
                StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            CFRelease(handler);
        }
    }

    private static nint BundleIdentifier()
    {
        var identifier =
            ObjC.Send(ObjC.Send(ObjC.Class("NSBundle"), "mainBundle"), "bundleIdentifier");
        // An identifier that cannot be read as a string is treated as no identifier.
        if (identifier == 0 || StringHelper.Read(new NSString(identifier)) is null) return 0;

        return identifier;
    }

    /// <summary>
    /// The display name of the application at <paramref name="bundleIdentifier"/>,
    /// or null when the running system cannot say.
    /// </summary>
    private static string? AppName(nint bundleIdentifier)
    {
        var url = ObjC.Send(ObjC.Send(ObjC.Class("NSWorkspace"), "sharedWorkspace"),
            "URLForApplicationWithBundleIdentifier:", bundleIdentifier);
        if (url == 0) return null;

        var path = StringHelper.Read(new NSString(ObjC.Send(url, "lastPathComponent")));
        // The application's folder name minus its .app ending stands in for the display name.
        return path is null ? null : Path.GetFileNameWithoutExtension(path);
    }

    [LibraryImport(CoreServices)]
    private static partial nint LSCopyDefaultRoleHandlerForContentType(nint contentType, uint role);

    [LibraryImport(CoreServices)]
    private static partial int LSSetDefaultRoleHandlerForContentType(nint contentType, uint role,
        nint handlerBundleId);

    [LibraryImport(CoreServices)]
    private static partial void CFRelease(nint item);

    /// <summary>The outcome of <see cref="MakeDefault(bool)"/>.</summary>
    /// <remarks>
    /// <see cref="Any"/> is whether at least one type now opens in Lucent;
    /// <see cref="Kept"/>, a filename extension, is the type whose change was
    /// refused when the sweep stopped there.
    /// </remarks>
    public readonly record struct Change(bool Any, string? Kept);
}
