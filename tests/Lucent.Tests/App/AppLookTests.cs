using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Xunit;

namespace Lucent.Tests.App;

public class AppLookTests
{
    /// <summary>
    /// The app's own App starts headless and its look resolves: every keyed entry of its resource
    /// dictionary builds, and the markup's theme file is reachable.
    /// </summary>
    [Fact]
    public void AppStartsAndEveryResourceBuilds()
    {
        var failures = HeadlessApp.Session.Dispatch(() =>
        {
            var app = Application.Current!;
            var bad = new List<string>();
            if (app.Resources.Count < 100) bad.Add($"only {app.Resources.Count} resources: the code-built look was not loaded");
            foreach (var key in app.Resources.Keys.ToList())
            {
                try
                {
                    if (!app.TryFindResource(key, out var value) || value is null) bad.Add($"{key}: missing");
                }
                catch (Exception e)
                {
                    bad.Add($"{key}: {e.GetType().Name} {e.Message}");
                }
            }
            if (app.FindResource("LucentSegmentButton") is not ControlTheme) bad.Add("LucentSegmentButton (theme.axaml) not found");
            if (app.FindResource("SegmentButton") is not ControlTheme) bad.Add("SegmentButton not a theme");
            return bad;
        }, CancellationToken.None).GetAwaiter().GetResult();
        Assert.Empty(failures);
    }

    /// <summary>A checked theme swatch rings itself in the accent, as Options > Look marks the chosen theme.</summary>
    [Fact]
    public void CheckedSwatchRingsInTheAccent()
    {
        var (ring, accent) = HeadlessApp.Session.Dispatch(() =>
        {
            var swatch = new RadioButton { Theme = (ControlTheme)Application.Current!.FindResource("ThemeSwatch")!, IsChecked = true };
            var window = new Window { Content = swatch };
            window.Show();
            var brush = swatch.GetVisualDescendants().OfType<Border>().First(b => b.Name == "Ring").BorderBrush;
            window.Close();
            return ((object?)brush, Application.Current.FindResource("AccentBrush"));
        }, CancellationToken.None).GetAwaiter().GetResult();
        Assert.Same(accent, ring);
    }
}

/// <summary>One headless session for the app's own App, shared by the app tests.</summary>
internal static class HeadlessApp
{
    private static readonly Lazy<HeadlessUnitTestSession> Lazy = new(() => HeadlessUnitTestSession.StartNew(typeof(HeadlessApp), AvaloniaTestIsolationLevel.PerAssembly));

    /// <summary>Drawn with Skia, as the app's screenshot mode does, so text is measured with real fonts.</summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<Lucent.Mac.App>().UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public static HeadlessUnitTestSession Session => Lazy.Value;
}
