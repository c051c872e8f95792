/*
 * Checks the equalizer window against a real AudioPlayer and a fresh AppSettings. A change in the
 * window must show up in the settings' gains and preset name, and also in the response of the
 * player's equalizer preview. One test moves a slider and saves the result as a custom preset. The
 * other picks a built-in preset and deletes a saved one through popup menus. Those menus are found
 * by watching MenuItem headers being set across the whole app.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Lucent.Audio;
using Lucent.Mac;
using Lucent.Mac.Audio;
using Lucent.Settings;
using Lucent.Tests.App;
using Xunit;

namespace Lucent.Tests.Windows;

[Collection("App data")]
public class EqualizerWindowTests
{
    /// <summary>A band moved in the window reaches the player's equalizer and the settings, and the
    /// settings can be kept as a named preset.</summary>
    [Fact]
    public void BandMovesTheSoundAndSavesAsPreset()
    {
        var settings = new AppSettings();
        var player = new AudioPlayer();
        HeadlessApp.Session.Dispatch(() =>
        {
            var owner = new Window();
            owner.Show();
            var window = EqualizerWindow.Show(owner, player, settings);
            var bands = EqualizerBands.ForCount(settings.Equalizer.BandCount);
            // The slider tagged 2 is the third band, matching index 2 in the gains and in the band
            // centres.
            var slider = window.GetLogicalDescendants().OfType<Slider>().First(s => s.Tag is 2);
            slider.Value = -6;

            Assert.Equal(-6, settings.Equalizer.Gains[2]);
            // Moving a band by hand leaves no preset name selected.
            Assert.Null(settings.Equalizer.PresetName);
            // Measured at band 2's centre frequency, a −6 dB gain pulls the preview's response
            // below −3 dB. That shows the slider reached the player's equalizer and not only the
            // settings.
            Assert.True(player.Equalizer.Preview.ResponseDb(bands.Centres[2]) < -3);

            window.FindControl<TextBox>("PresetNameBox")!.Text = "Quiet mids";
            MessageWindowTests.Click(window, b => Equals(b.Content, "Save"));
            Assert.Equal("Quiet mids", settings.Equalizer.PresetName);
            Assert.Equal(-6, settings.Equalizer.CustomPresets.Single().Gains[2]);
            window.Close();
            owner.Close();
            Dispatcher.UIThread.RunJobs();
        }, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>A built-in preset picked from the presets menu reaches the player's equalizer, and a
    /// saved preset is deleted from the delete menu.</summary>
    [Fact]
    public void SwitchesPresetsAndDeletesASavedOne()
    {
        var settings = new AppSettings();
        // A saved preset is seeded so that the delete menu has an entry to remove.
        settings.Equalizer.CustomPresets.Add(new SavedEqualizerPreset { Name = "Quiet mids", Frequencies = [100, 1000, 10000], Gains = [0, -6, 0] });
        var player = new AudioPlayer();
        var items = new List<MenuItem>();
        // Every MenuItem whose header gets set is recorded, wherever it is built, so items created
        // when a popup opens can be found. Disposing the subscription at the end of the test
        // removes the class handler.
        using var watching = MenuItem.HeaderProperty.Changed.AddClassHandler<MenuItem>((item, _) => items.Add(item));
        HeadlessApp.Session.Dispatch(() =>
        {
            var owner = new Window();
            owner.Show();
            var window = EqualizerWindow.Show(owner, player, settings);
            void Pick(string header)
            {
                // The most recent item with the header is used, since an earlier opening of the
                // menu may have left older items with the same header in the list.
                items.Last(item => Equals(item.Header, header)).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                Dispatcher.UIThread.RunJobs();
            }
            // Clicking the presets button builds and opens the menu whose items Pick then finds.
            window.FindControl<Button>("PresetsButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Pick("Bass Boost");
            Assert.Equal("Bass Boost", settings.Equalizer.PresetName);
            // Bass Boost raises the response at 60 Hz by more than 4 dB.
            Assert.True(player.Equalizer.Preview.ResponseDb(60) > 4);

            window.FindControl<Button>("PresetsButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Pick("Delete a saved preset…");
            Pick("Delete “Quiet mids”");
            Assert.Empty(settings.Equalizer.CustomPresets);
            // Deleting a saved preset leaves the current built-in choice selected.
            Assert.Equal("Bass Boost", settings.Equalizer.PresetName);
            window.Close();
            owner.Close();
            Dispatcher.UIThread.RunJobs();
        }, CancellationToken.None).GetAwaiter().GetResult();
    }
}
