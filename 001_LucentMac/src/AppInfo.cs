using System.Reflection;
using System.Runtime.InteropServices;

namespace Lucent.Mac;

/// <summary>
/// Version, commit and system information for the About page and bug
/// reports. Version is the assembly's informational version without its
/// "+&lt;sha&gt;" metadata suffix; commit is that suffix, null when there is
/// none. System text is the macOS version plus Apple Silicon vs. Intel, and
/// the graphics card is the name of Metal's default device.
/// </summary>
public static class AppInfo
{
    public static string Version { get; } = ReadVersion();
    public static string Commit { get; } = ReadCommit();

    /// <summary>The user's own Library folder, where macOS keeps what apps store, not music to add.</summary>
    public static string LibraryFolder { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library");

    private static string? ReadCommit() {
        string? informational = typeof(AppInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // For "1.4.2+abc123" the commit is "abc123". With no '+', or no attribute, the commit is
        // null.
        int plus = informational?.IndexOf('+') ?? -1;
        return plus < 0 ? null : informational![(plus + 1)..];
    }

    private static string ReadVersion() {
        Assembly asm = typeof(AppInfo).Assembly;
        // Falls back to the assembly version, then to "unknown". Everything before the first '+'
        // is kept.
        string informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? asm.GetName().Version?.ToString() ?? "unknown";
        int plus = informational.IndexOf('+');
        return plus < 0 ? informational : informational[..plus];
    }

    public static string SystemVersion {
        get {
            Version v = Environment.OSVersion.Version;

            string arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "Apple Silicon" : "Intel";

            // A zero build number is left out, so 14.5.0 on Arm64 gives "macOS 14.5 (Apple
            // Silicon)". Any architecture other than Arm64 is reported as Intel.
            return $"macOS {v.Major}.{v.Minor}{(v.Build > 0 ? $".{v.Build}" : string.Empty)} ({arch})";
        }
    }

    public static string GraphicsCards {
        get {
            try {
                SharpMetal.Metal.MTLDevice Device = SharpMetal.Metal.MTLDevice.CreateSystemDefaultDevice();
                // A zero native pointer means Metal has no default device. Any exception gives
                // "unknown", so the report still builds.
                return Device.NativePtr != IntPtr.Zero ? Interop.StringHelper.Read(Device.Name) ?? "unknown" : "none found";
            } catch (Exception) {
                return "unknown";
            }
        }
    }
}
