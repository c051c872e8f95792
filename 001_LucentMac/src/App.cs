/*
 * Sets up the desktop app once the framework is ready by making the player window the main window,
 * opening any existing files or folders passed as arguments, and sending files the system later
 * hands over to the same OpenFiles call.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using System.Linq;

namespace Lucent.Mac;

public sealed partial class App : Application
{
    public override void OnFrameworkInitializationCompleted()
    {
        ErrorLog.Watch();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Closing the player window ends the app even if other windows are still open.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;

            var player = new MainWindow();
            desktop.MainWindow = player;

            // Files named on the command line (Program hands its arguments to the lifetime) open
            // as the system's do.
            if (desktop.Args?.Where(arg => File.Exists(arg) || Directory.Exists(arg)).ToList() is { Count: > 0 } named)
                player.OpenFiles(named);

            // Where this feature is unavailable, only command-line paths are opened.
            if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime lt)
            {
                lt.Activated += (_, e) =>
                {
                    if (e is FileActivatedEventArgs fae)
                    {
                        // TryGetLocalPath yields null for items with no local path, and OfType
                        // drops them, so a batch of only such items opens nothing.
                        var paths = fae.Files
                            .Select(f => f.TryGetLocalPath())
                            .OfType<string>().ToList();
                        if (paths.Count > 0) player.OpenFiles(paths);
                    }
                };
            }
        }
        base.OnFrameworkInitializationCompleted();
    }
}
