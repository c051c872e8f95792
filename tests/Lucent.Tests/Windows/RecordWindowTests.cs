/*
 * Saves recording settings whose chain is a gain plug-in at a quarter, then drives the record
 * window on the headless UI thread. It checks the input and hint texts, inserts a token at the
 * caret, then records, splits and stops. It then switches the rate to check that the chain reloads
 * its plug-in. The settings go to disk before the window is built, and the returned status and the
 * WAV files are checked after the session ends.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Lucent.Editor.Plugins;
using Lucent.Mac;
using Lucent.Mac.Audio;
using Lucent.Settings;
using Lucent.Tests.App;
using Lucent.Tests.Editor;
using NAudio.Wave;
using Xunit;

namespace Lucent.Tests.Windows;

public class RecordWindowTests
{
    /// <summary>The record window's chain, saved as the stand-in gain plug-in at a quarter.</summary>
    static ChainPreset QuarterGain()
    {
        // The host is opened at 48000 Hz in stereo and disposed when the method returns, after
        // ToPreset has taken its settings into the preset.
        var plugin = PluginTests.Scanned().Plugins.Single(p => p.Name == "Lucent Gain");
        using var host = PluginHost.Open(plugin, 48000, 2);
        host.SetSettings(PluginTests.QuarterGain);
        return PluginChain.ToPreset("Record", [new ChainSlot(plugin, host)]);
    }

    [Fact]
    public void RecordsTheInputThroughItsChainAndCarriesOnInANewFile()
    {
        // A fresh folder holds only this run's files, so the count of two below holds; it is
        // deleted only if every assertion passes.
        string folder = Directory.CreateTempSubdirectory("lucent-record-").FullName;
        new RecordingSettings { Folder = folder, Name = "Set", IdentifySongs = false, AddToLibrary = false, Plugins = QuarterGain() }.Save();
        string status = HeadlessApp.Session.Dispatch(async () =>
        {
            var window = new RecordWindow(new AudioPlayer(), new AppSettings());
            window.Show();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            Dispatcher.UIThread.RunJobs();
            var plugins = window.FindControl<StackPanel>("PluginList")!;
            await Waiting.Until(() => plugins.Children.Count > 0, 500, 20);
            Assert.Equal("Stand-in Input", window.FindControl<TextBlock>("InputText")!.Text);
            Assert.StartsWith("What's recorded is what comes out of the last one.", window.FindControl<TextBlock>("PluginHint")!.Text);

            // The {take} button types its token in at the caret.
            var template = window.FindControl<TextBox>("TemplateInput")!;
            template.Text = "{name}";
            // Six is the end of "{name}", so the token lands after it with a space between.
            template.CaretIndex = 6;
            window.FindControl<WrapPanel>("TokenPanel")!.Children.OfType<Button>().Single(b => Equals(b.Content, "{take}")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal("{name} {take}", template.Text);

            void Press(string name) => window.FindControl<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Press("RecordButton");
            // Waiting for IsBusy makes sure recording has started before the two timed takes of
            // about 1.5 seconds each, which the 1 to 2.5 second range on each file allows.
            await Waiting.Until(() => window.IsBusy, 100, 20);
            await Task.Delay(1500);
            Press("SplitButton");
            await Task.Delay(1500);
            Press("RecordButton");
            await Waiting.Until(() => !window.IsBusy, 300, 20);
            string said = window.FindControl<TextBlock>("StatusText")!.Text!;

            // A new rate reloads the chain's plugin in a new host and lets the old one go.
            var chain = (PluginChain)typeof(RecordWindow).GetField("_chain", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(window)!;
            PluginHost old = chain.Slots.Single().Host;
            // The old host's settings are kept to show that the new host carries the same bytes.
            byte[] state = old.GetSettings();
            window.FindControl<Panel>("RatePanel")!.Children.OfType<RadioButton>().Single(b => Equals(b.Content, "44.1")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Waiting.Until(() => chain.Count == 1 && chain.Slots[0].Host != old, 300, 20);
            PluginHost fresh = chain.Slots.Single().Host;
            Assert.Equal(44100, fresh.SampleRate);
            Assert.False(fresh.IsGone);
            Assert.Equal(state, fresh.GetSettings());
            Assert.True(old.IsGone);
            window.Close();
            return said;
        }, CancellationToken.None).GetAwaiter().GetResult();

        var files = Directory.GetFiles(folder, "*.wav").Order().ToList();
        Assert.Equal(2, files.Count);
        Assert.StartsWith("Saved Set ", status);
        foreach (string file in files)
        {
            using var wav = new WaveFileReader(file);
            Assert.Equal(48000, wav.WaveFormat.SampleRate);
            Assert.InRange(wav.TotalTime.TotalSeconds, 1, 2.5);
            // The stand-in input's tone at a quarter of full scale, through the gain at a quarter.
            var samples = new float[48000];
            wav.ToSampleProvider().Read(samples, 0, samples.Length);
            // A quarter-scale tone through a quarter gain peaks near 0.25 × 0.25 = 0.0625, inside
            // the 0.05 to 0.075 range.
            Assert.InRange(samples.Max(), 0.05f, 0.075f);
        }
        Directory.Delete(folder, true);
    }
}
