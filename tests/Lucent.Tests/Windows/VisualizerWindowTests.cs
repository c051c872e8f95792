using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Lucent.Audio;
using Lucent.Mac;
using Lucent.Mac.Visualizer;
using Lucent.Mac.Visuals;
using Lucent.Settings;
using Lucent.Tests.App;
using Lucent.Visualizer;
using Lucent.Visualizer.MilkDrop;
using Xunit;

namespace Lucent.Tests.Windows;

[Collection("App data")]
public class VisualizerWindowTests
{
    private const string Milk = "[preset00]\nMILKDROP_PRESET_VERSION=201\nzoom=1.01\nper_frame_1=q1 = bass;\n";

    /// <summary>Two MilkDrop presets and an AVS one in the user's presets folder, and the window opened on a host reading it.</summary>
    private static (VisualizerWindow Window, VisualizerHost Host, ListBox List) Open(AppSettings settings)
    {
        var files = new MetalShaderFiles();
        Directory.CreateDirectory(files.MilkDropFolder);
        File.WriteAllText(Path.Combine(files.MilkDropFolder, "Geiss - Aurora.milk"), Milk);
        File.WriteAllText(Path.Combine(files.MilkDropFolder, "Geiss - Tunnel.milk"), Milk);
        Directory.CreateDirectory(files.AvsFolder);
        File.WriteAllBytes(Path.Combine(files.AvsFolder, "Sparkle.avs"), [.. "Nullsoft AVS Preset 0.2\x1A"u8, 0]);
        var window = new VisualizerWindow();
        var host = new VisualizerHost(new AudioCapture());
        window.Attach(host, settings);
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return (window, host, window.FindControl<ListBox>("PresetList")!);
    }

    /// <summary>
    /// The window lists the folder's MilkDrop and AVS presets, and a visual picked in the list
    /// becomes the host's; with no Metal device the host says so.
    /// </summary>
    [Fact]
    public void OpensListsThePresetsAndSwitchesToOne()
    {
        HeadlessApp.Session.Dispatch(() =>
        {
            var (window, host, list) = Open(new AppSettings { GroupVisualsByFamily = false });
            // Other tests may have presets of their own in the folder meanwhile.
            var rows = list.Items.OfType<VisualChoice>().Where(row => row.Name is "Aurora" or "Sparkle" or "Tunnel").ToList();
            Assert.Equal(new[] { "Aurora", "Sparkle", "Tunnel" }, rows.Select(row => row.Name));
            Assert.True(rows[1].IsAvs);
            Assert.Contains("Metal", window.FindControl<TextBlock>("VisualizerStatus")!.Text);

            window.TogglePresetPicker();
            list.SelectedItem = rows[2];
            list.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
            Assert.Equal(rows[2].Index, host.PresetIndex);
            Assert.Equal("Tunnel by Geiss", window.FindControl<TextBlock>("PresetName")!.Text);

            // A right click on the visuals opens their menu, though nothing draws there.
            ContextMenu? opened = null;
            using (MenuBase.OpenedEvent.AddClassHandler<ContextMenu>((menu, _) => opened = menu))
                window.MouseDown(host.TranslatePoint(new Point(host.Bounds.Width / 2, host.Bounds.Height / 2), window)!.Value, MouseButton.Right);
            Assert.Equal("Fullscreen", opened!.Items.OfType<MenuItem>().First().Header);
            opened.Close();

            // A preset imported from its "Author - Name" file is the one shown after.
            var import = Path.Combine(Directory.CreateTempSubdirectory("lucent-milk-").FullName, "Geiss - Spiral.milk");
            File.WriteAllText(import, Milk);
            host.ReloadPresets(MilkDropImport.ImportFiles([import], new MetalShaderFiles().MilkDropFolder).First);
            Assert.Equal("Spiral", host.Presets[host.PresetIndex].Name);
            Directory.Delete(Path.GetDirectoryName(import)!, true);
            window.Close();
        }, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>Auto plays from what the picker shows: the favorites alone while that list is on, every visual again after.</summary>
    [Fact]
    public void AutoCyclesThroughTheListShown()
    {
        HeadlessApp.Session.Dispatch(() =>
        {
            var settings = new AppSettings { FavoriteVisuals = ["Tunnel", "Sparkle"] };
            var (window, host, _) = Open(settings);
            Assert.Null(host.AutoCycleNames);

            var favorites = window.FindControl<Button>("FavoritesOnlyButton")!;
            favorites.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal(new[] { "Sparkle", "Tunnel" }, host.AutoCycleNames!.Order());
            favorites.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Null(host.AutoCycleNames);
            window.Close();
        }, CancellationToken.None).GetAwaiter().GetResult();
    }
}
