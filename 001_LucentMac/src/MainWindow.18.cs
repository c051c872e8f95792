using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Lucent.Audio;
using Lucent.Export;
using Lucent.Settings;
using Lucent.Streaming;
using Lucent.Editor;
using Lucent.Mac.Audio;
using Lucent.Mac.Export;
using Lucent.Mac.Library;
using Lucent.Mac.Streaming;
using Velopack;
using Window = Avalonia.Controls.Window;

namespace Lucent.Mac;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns false when nothing could be asked: the controlled player has no playlist support, or
    /// the app is not one handled here. For Spotify the result follows whether WithSpotifyAsync
    /// gives back a non-null value.
    /// </summary>
    private async Task<bool> WithRemotePlaylistsAsync(RemoteApp? app, Func<IRemotePlaylists, Task> ask)
    {
        if (Controls(app))
        {
            // A controlled player that lacks playlist support is reported as false rather than
            // falling through to the Spotify or Apple Music paths.
            if (_remote.Player is not IRemotePlaylists remotePlaylists)
            {
                return false;
            }
            await ask(remotePlaylists);
            return true;
        }

        switch (app)
        {
            case RemoteApp.Spotify:
                return await WithSpotifyAsync<object>(async spotify =>
                {
                    await ask(spotify);
                    return true;
                }) != null;
            case RemoteApp.AppleMusic:
                // The Apple Music remote is disposed as soon as the action finishes, so each call
                // opens a fresh one.
                using (var appleMusic = new AppleMusicRemote())
                {
                    await ask(appleMusic);
                }
                return true;
            default:
                return false;
        }
    }
}

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Velopack hook — must run before anything else so it can intercept
        // its own first/post-install launches.
        VelopackApp.Build()
            .SetAutoApplyOnStartup(AppSettings.Load().InstallUpdatesAutomatically)
            .Run();

        // ── Platform service wiring ───────────────────────────────────────

        AudioReaderFactory.OpenWithSystemDecoder = path => new MacAudioFileReader(path);

        // Encoders and the video writer are assigned before the self-test and screenshot branches
        // so those modes can use them too.
        AudioEncoder.Mp3Encoder = Mp3Writer.Encode;
        VideoExport.EncodeJpeg = CoverArt.EncodeJpeg;
        VideoCopy.CreateWriter = VideoCopyWriter.Create;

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

        // Data is copied from the old folder name before FreshStart and crash reporting touch the
        // app data folder.
        AppDataFolder.CopyFromOldName();
        FreshStart.Apply();

        CrashReports.Start();

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
        return 0;
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new MacOSPlatformOptions
            {
                DisableDefaultApplicationMenuItems = true
            })
            .LogToTrace();
}
