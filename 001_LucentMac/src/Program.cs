using Avalonia;
using Velopack;

namespace Lucent.Mac;

public static class Program
{
    public static int Main(string[] args)
    {
        var bundleDir = Path.GetDirectoryName(AppContext.BaseDirectory) ?? AppContext.BaseDirectory;
        var dataDir = ApplicationDataDirectory.Discover();
        LaunchDiagnostics.Begin(bundleDir, dataDir);
        try
        {
            var arches = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture;
            Console.WriteLine($"  Lucent.Mac (bundle) v{Lucent.MainWindow.Version} {arches}{Environment.NewLine}  .NET {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}{Environment.NewLine}");
            // Velopack may handle install or update hooks and exit here, so it runs before any
            // window exists.
            VelopackApp.Build().Run();
            LaunchDiagnostics.Record("velopack_passed", null, dataDir: dataDir);
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            LaunchDiagnostics.Record("avalonia_lifetime_returned", dataDir, dataDir);
            return 0;
        } catch (Exception ex)
        {
            LaunchDiagnostics.WriteException("program_main_failed", ex, dataDir);
            // Rethrown after logging so a startup failure still ends the process.
            throw;
        }
    }

    /// <summary>
    /// The L suffix keeps the product in long: 8096*8096*4*10 = 2,621,808,640 bytes, past int
    /// range.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "see comment")]
    private static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect()
        .With(new SkiaOptions { MaxGpuResourceSizeBytes = 8096L * 8096 * 4 * 10 })
        .LogToTrace();
}
