using System.Runtime.InteropServices;
using System.Text;

namespace Lucent.Mac.Visuals;

/// <summary>
/// HLSL to Metal Shading Language, through the DirectX Shader Compiler's
/// SPIR-V backend.
/// </summary>
public static partial class DxcCompiler
{
    /// <summary>
    /// DXC's encoding field takes a Windows code page number; this one marks the source bytes as
    /// UTF-8.
    /// </summary>
    private const uint Utf8CodePage = 65001;

    /// <summary>The compiler's object table: 3 IUnknown slots, then these.</summary>
    private const int FirstMethod = 3;

    /// <summary>
    /// COM class and interface identifiers the compiler is created and queried by; they must match
    /// the library's own exactly.
    /// </summary>
    private static readonly Guid CompilerClass = new("73e22d93-e6ce-47f3-b5bf-f0664f39c1b0");
    private static readonly Guid CompilerInterface = new("228b4687-5a6a-4730-900c-9702b2203f54");
    private static readonly Guid ResultInterface = new("58346cda-dde7-4497-9461-6f87af5e0659");

    private static readonly object Gate = new();
    /// <summary>
    /// Loaded once, on first use, so a Mac without the library only fails when a translation is
    /// actually asked for.
    /// </summary>
    private static readonly Lazy<IntPtr> CreateInstance = new(LoadLibrary);

    /// <summary>The native library DXC ships with, per platform.</summary>
    public static string LibraryName =>
        OperatingSystem.IsWindows() ? "dxcompiler.dll" :
        OperatingSystem.IsMacOS() ? "libdxcompiler.dylib" : "libdxcompiler.so";

    /// <summary>Whether the compiler is present at all.</summary>
    public static bool IsAvailable => FindLibrary() != null;

    /// <summary>
    /// Looks where a copy of the compiler can sensibly be: the one named in
    /// the environment, then the one shipped beside the app, then the one
    /// beside a built DXC.
    /// </summary>
    private static string? FindLibrary()
    {
        // Order matters: the first candidate that exists wins, so the environment override beats
        // the copy shipped with the app.
        var candidates = new List<string>();
        var environment = Environment.GetEnvironmentVariable("LUCENT_DXC_LIBRARY");
        if (environment is { Length: > 0 }) candidates.Add(environment);
        candidates.Add(Path.Combine(AppContext.BaseDirectory, LibraryName));

        // A built-from-source DXC sits under its bin folder, with the
        // library in the lib folder beside it or in the same folder.
        var dxc = Environment.GetEnvironmentVariable("DXC");
        // DXC is taken as the path of the executable, so its folder is where the library search
        // starts.
        if (dxc is { Length: > 0 }) Candidates(dxc);
        // Null when none of the candidates exists; callers treat that as the compiler being
        // absent.
        return candidates.FirstOrDefault(File.Exists);

        void Candidates(string executable)
        {
            var folder = Path.GetDirectoryName(executable);
            if (folder is null) return;
            candidates.Add(Path.Combine(folder, "..", "lib", LibraryName));
            candidates.Add(Path.Combine(folder, LibraryName));
        }
    }

    /// <summary>Loads the library and finds the one function exported from it.</summary>
    private static IntPtr LoadLibrary()
    {
        var path = FindLibrary()
            ?? throw new DllNotFoundException(
                $"Lucent's shader compiler ({LibraryName}) isn't beside the app, so your own visuals can't be translated for this Mac.");
        // The library is never unloaded; the export stays valid for the life of the process.
        return NativeLibrary.GetExport(NativeLibrary.Load(path), "DxcCreateInstance");
    }

    /// <summary>A COM method, by its slot in the object's table (after the three IUnknown slots).</summary>
    private static unsafe IntPtr Method(IntPtr instance, int index) =>
        ((IntPtr*)*(IntPtr*)instance)[FirstMethod + index];

    /// <summary>A COM string's text (IDxcBlobEncoding).</summary>
    private static string BlobText(IntPtr blob) =>
        Encoding.UTF8.GetString(BlobBytes(blob)).TrimEnd('\0');

    /// <summary>
    /// A wide string, whatever this platform's wide character is, kept where
    /// the compiler can read it until it's done.
    /// </summary>
    private static IntPtr WideString(string text)
    {
        // Windows wchar_t is 16 bits, so UTF-16 fits there; elsewhere wchar_t is 32 bits, hence
        // UTF-32 below.
        if (OperatingSystem.IsWindows())
            return Marshal.StringToHGlobalUni(text);

        // The terminator is encoded too, so it takes a full 4 bytes: "ab" becomes 12 bytes.
        var bytes = Encoding.UTF32.GetBytes(text + "\0");
        // Memory from AllocHGlobal, like StringToHGlobalUni's, is freed with FreeHGlobal.
        var pointer = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, pointer, bytes.Length);
        return pointer;
    }

    /// <summary>A compiler call's result code, checked or thrown.</summary>
    private static void Check(int result, string doing)
    {
        // HRESULTs mark failure with the sign bit, so any negative value is an error and S_FALSE
        // (1) still passes.
        if (result < 0)
            throw new InvalidOperationException($"Couldn't {doing} (0x{result:X8}).");
    }

    /// <summary>
    /// The source buffer DXC reads (DxcBuffer).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DxcBuffer
    {
        /// <summary>
        /// Field order and types follow the native DxcBuffer; Size is pointer-sized, so nuint and
        /// not int.
        /// </summary>
        public IntPtr Pointer;
        public nuint Size;
        public uint Encoding;
    }
}
