using System.Runtime.InteropServices;
using Lucent.Export;
using NAudio.Wave;

namespace Lucent.Mac.Export;

/// <summary>
/// Writes MP3s through LAME. macOS ships no MP3 encoder, so this one is bundled with the app.
///
/// <para>
/// A real binding rather than a shelled-out command: the library is loaded into the process
/// and called from there.
/// </para>
/// </summary>
public static partial class Mp3Writer
{
    /// <summary>The one place the loader's name is written down.</summary>
    private const string LibraryName = "libmp3lame.dylib";

    /// <summary>One lock for the load state below, held while it changes.</summary>
    private static readonly object LoadLock = new();

    /// <summary>
    /// With _loadTried set, a null _lame means the load was tried and failed, not that it is still
    /// pending.
    /// </summary>
    private static Lame? _lame;
    private static bool _loadTried;

    /// <summary>Whether LAME is there to call.</summary>
    public static bool IsLameAvailable => Load() is not null;

    /// <summary>
    /// The bitrate a constant-bitrate MP3's quality level means, in kilobits.
    /// </summary>
    public static int? ConstantBitrate(Mp3Quality quality) => quality switch
    {
        Mp3Quality.Cbr128 => 128,
        Mp3Quality.Cbr192 => 192,
        Mp3Quality.Cbr256 => 256,
        Mp3Quality.Cbr320 => 320,
        _ => null
    };

    /// <summary>
    /// Runs the whole source through the encoder into <paramref name="path" />.
    ///
    /// <para>
    /// Returns null.
    /// </para>
    /// </summary>
    public static string? Encode(
        ISampleProvider source,
        string path,
        Mp3Quality quality,
        Action<long>? framesWritten,
        CancellationToken cancellation)
    {
        // A missing library throws here with a message for the user, while IsLameAvailable lets
        // the UI check first.
        var lame = Load() ?? throw new IOException(
            "MP3 files can't be made because Lucent's MP3 encoder (LAME) is missing. "
            + "Reinstalling Lucent puts it back; until then, FLAC, WAV, and AIFF work.");

        lame.Encode(source, path, quality, framesWritten, cancellation);
        // Every failure is thrown, so a successful encode always returns null.
        return null;
    }

    /// <summary>
    /// The library, loaded on first use and kept.
    ///
    /// <para>
    /// A library that isn't there is remembered as not being there rather than looked for
    /// again.
    /// </para>
    /// </summary>
    private static Lame? Load()
    {
        lock (LoadLock)
        {
            // The result is kept for good, so a library added after the first failed attempt needs
            // a restart to be found.
            if (_loadTried) return _lame;
            _loadTried = true;

            // Next to the app rather than on the system: the library ships inside the bundle.
            var path = Path.Combine(AppContext.BaseDirectory, LibraryName);
            _lame = Lame.TryLoad(path);
            return _lame;
        }
    }

    /// <summary>LAME's V0 and V2 presets — variable bitrate.</summary>
    private const int PresetV0 = 500;
    private const int PresetV2 = 480;

    /// <summary>Variable bitrate off, and LAME's default VBR mode.</summary>
    private const int VbrOff = 0;
    private const int VbrDefault = 4;

    private sealed partial class Lame
    {
        /// <summary>
        /// Loads the library and resolves every entry point the binding declares.
        /// </summary>
        public static Lame? TryLoad(string path)
        {
            // File.Exists comes first so a missing bundle file returns null; otherwise TryLoad
            // would also search by name elsewhere.
            if (!File.Exists(path) || !NativeLibrary.TryLoad(path, out var library))
                return null;

            try
            {
                // The constructor throws EntryPointNotFoundException when a symbol is missing, and
                // the library handle is then freed so it does not stay loaded half-bound.
                return new Lame(library);
            }
            catch (EntryPointNotFoundException)
            {
                NativeLibrary.Free(library);
                return null;
            }
        }

        private static void Check(int result)
        {
            // Negative codes are errors; -1 is reported as the output buffer being too small and
            // any other negative shows its number.
            if (result < 0)
                throw new IOException(result == -1
                    ? "The MP3 encoder ran out of room for its output."
                    : $"The MP3 encoder failed (LAME error {result}).");
        }
    }
}
