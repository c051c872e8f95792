/*
 * Sets up the Avalonia application on macOS. It creates the app data folder and loads settings
 * from it, installs the language controller and native audio runtime, and works out the mod core
 * status. Core status depends on whether the Core resource file is present and whether an update
 * target is embedded. It then starts the engine and loads the XAML. After the framework finishes,
 * a desktop lifetime gets the main window. The nested classes adapt localization, fonts, theme and
 * language-file discovery to Avalonia.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Lucent.Audio.Runtime;
using Lucent.Controls;
using Lucent.Core;
using Lucent.Core.Services;
using Lucent.Services;
using Lucent.Views;
using System;
using System.Collections.Generic;
using System.IO;

namespace Lucent.Mac;

public sealed partial class App : Application
{
    public override void Initialize()
    {
        _ = typeof(Lucent.Mac.AotPreserve);
        var appDataDir = ApplicationDataDirectory.Discover();
        // Create the folder before loading settings so the settings.json path under it exists;
        // CreateDirectory does nothing when the folder is already there.
        Directory.CreateDirectory(appDataDir);
        SettingsStore.Instance.Load(Path.Combine(appDataDir, "settings.json"));

        LanguageController.Shared = new AvaloniaLanguageController();
        AudioRuntime.Instance = new NativeAudioRuntime();

        var coreDir = Path.Combine(AppContext.BaseDirectory, "Core");
        // Core counts as Loaded only if the resource file sits in the Core folder under the app
        // base directory; the current directory is not checked.
        var coreState = File.Exists(Path.Combine(coreDir, CaqResources.FileName))
            ? ModCoreResourceState.Loaded
            : ModCoreResourceState.Missing;
        var target = ModCoreUpdater.FindEmbeddedTarget();
        // The update state is Ready whenever an embedded target is found, whether or not the core
        // itself is present.
        var update = target is null ? ModCoreUpdateState.Idle : ModCoreUpdateState.Ready;
        var message = coreState == ModCoreResourceState.Loaded
            ? "Mod core loaded for game data, modding, and Channel Closet."
            : "Mod core is missing from the app bundle.";
        CaqResources.Initialize(coreDir, new ModCoreStatus(
            coreState, message, target?.Version, update,
            target is null ? "Semantic update manifest is not embedded in this app." : $"Ready to update to {target.Version}.", target));
        Engine.Init(new HeadlessUi(), Path.Combine(appDataDir, "cache"));
        // XAML is loaded last, after settings, language, audio and engine are in place.
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }

    private sealed class AvaloniaLanguageController : LanguageController
    {
        public override void LoadLanguages() => LanguageLoader.Instance = new AvaloniaLanguageLoader();

        public override Localized Localize(string? key, string? id = null)
        {
            ArgumentNullException.ThrowIfNull(key);
            // When no id is given, the key doubles as the id.
            id ??= key;
            // Keys are case-insensitive, so language codes differing only in case share one entry.
            // The extra "str" entry uses the current setting's language, or "en" when it is null.
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var language in UiServices.Localizer.GetLanguages(UiServices.Sink))
                values[language.Code] = UiServices.Localizer.Text(key, language.Code, id);
            values["str"] = UiServices.Localizer.Text(key, Lucent.UI.Bootstrap.Runtime.Settings.Language ?? "en", id);
            return new Localized(values);
        }

        public override void ApplyFont(App app)
        {
            ArgumentNullException.ThrowIfNull(app);
            app.Resources["UiFont"] = ResolveFont(Selected.Code);
        }

        public override void ApplyAppTheme(App app)
        {
            ArgumentNullException.ThrowIfNull(app);
            // The base theme is skipped when the primary color is #5865F2 in any letter case; any
            // other color falls through to it.
            if (!string.Equals(UsingTheme.PrimaryColor, "#5865F2", StringComparison.OrdinalIgnoreCase))
                base.ApplyAppTheme(app);
        }
    }

    private sealed class AvaloniaLanguageLoader : LanguageLoader
    {
        public override string[] GetLanguageFiles()
        {
            // A home path starting with the directory separator is used as is; any other is
            // resolved against the current working directory.
            var root = GetHome().StartsWith(Path.DirectorySeparatorChar) ? GetHome() : Path.Combine(Directory.GetCurrentDirectory(), GetHome());
            // Only .json files directly in that folder are returned, not subfolders.
            return Directory.GetFiles(root, "*.json");
        }
    }
}
