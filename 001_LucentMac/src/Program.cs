/*
 * Starts the Mac build of Lucent. It records launch diagnostics, runs the Velopack startup hook,
 * and plugs the Mac audio, MP3, JPEG and video-copy implementations into shared static hooks. A
 * first argument of --self-test or --screenshots runs that mode and returns its exit code.
 * Otherwise it migrates the data folder, applies the fresh-start step and starts crash reporting,
 * then runs the Avalonia desktop lifetime. Any exception is logged to diagnostics and rethrown.
 */
using Avalonia;
using Lucent.Audio;
using Lucent.Editor;
using Lucent.Export;
using Lucent.Mac.Audio;
using Lucent.Mac.Export;
using Lucent.Mac.Library;
using Lucent.Settings;
using Velopack;

namespace Lucent.Mac;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Falls back to the base directory itself when GetDirectoryName returns null.
        var bundleDir = Path.GetDirectoryName(AppContext.BaseDirectory) ?? AppContext.BaseDirectory;
        var dataDir = AppDataFolder.Path;
        LaunchDiagnostics.Begin(bundleDir, dataDir);
        try
        {
            var arches = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture;
            Console.WriteLine($"  Lucent.Mac (bundle) v{MainWindow.Version} {arches}{Environment.NewLine}  .NET {System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription}{Environment.NewLine}");
            // Velopack hook — must run before anything else so it can intercept
            // its own first/post-install launches. It may handle install or update hooks and exit
            // here, so it runs before any window exists.
            VelopackApp.Build()
                .SetAutoApplyOnStartup(AppSettings.Load().InstallUpdatesAutomatically)
                .Run();
            LaunchDiagnostics.Record("velopack_passed", null, dataDir: dataDir);

            // ── Platform service wiring ───────────────────────────────────────

            AudioReaderFactory.OpenWithSystemDecoder = path => new MacAudioFileReader(path);

            // These hooks are set before the mode checks, so self-test and screenshot runs use the
            // Mac implementations too.
            AudioEncoder.Mp3Encoder = Mp3Writer.Encode;
            VideoExport.EncodeJpeg = CoverArt.EncodeJpeg;
            VideoCopy.CreateWriter = VideoCopyWriter.Create;

            // Only an exact first argument triggers a mode; args[1..] passes the remaining
            // arguments, and is empty when there are none.
            if (args.Length > 0 && args[0] == "--self-test")
            {
                // Self-test runs before Avalonia is built. Args after
                // --self-test are forwarded untouched.
                return SelfTest.Run(args[1..]);
            }

            if (args.Length > 0 && args[0] == "--screenshots")
            {
                // Headless UI-screenshot mode.
                return Screenshots.Run(args[1..]);
            }

            // Data migration, fresh start and crash reporting run only for a normal launch, never
            // in the test modes.
            AppDataFolder.CopyFromOldName();
            FreshStart.Apply();

            CrashReports.Start();

            // StartWithClassicDesktopLifetime blocks until the desktop lifetime ends; the record
            // and return 0 follow.
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
            LaunchDiagnostics.Record("avalonia_lifetime_returned", dataDir, dataDir);
            return 0;
        } catch (Exception ex)
        {
            LaunchDiagnostics.WriteException("program_main_failed", ex, dataDir);
            // A bare throw rethrows the exception with its original stack after it is logged.
            throw;
        }
    }

    /// <summary>
    /// The GPU limit is 8096 × 8096 × 4 × 10 = 2,621,808,640 bytes. The L suffix keeps that product
    /// in long arithmetic, since it exceeds int range.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026", Justification = "see comment")]
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect()
        .With(new MacOSPlatformOptions
        {
            DisableDefaultApplicationMenuItems = true
        })
        .With(new SkiaOptions { MaxGpuResourceSizeBytes = 8096L * 8096 * 4 * 10 })
        .LogToTrace();
}
