using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Lucent.Audio;
using Lucent.Mac;
using Lucent.Mac.Audio;
using Lucent.Settings;
using Lucent.Tests.App;
using Xunit;

namespace Lucent.Tests.Windows;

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
            var slider = window.GetLogicalDescendants().OfType<Slider>().First(s => s.Tag is 2);
            slider.Value = -6;

            Assert.Equal(-6, settings.Equalizer.Gains[2]);
            Assert.Null(settings.Equalizer.PresetName);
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
}
