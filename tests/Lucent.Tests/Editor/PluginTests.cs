using Lucent.Editor;
using Lucent.Editor.Plugins;
using Xunit;

namespace Lucent.Tests.Editor;

/// <summary>Through the plug-in host stand-in and its plug-in (stubs/plugins), installed by stubs/install.sh.</summary>
public class PluginTests
{
    [Fact]
    public void AChainIsFoundSavedLoadedAndRunWithItsSettings()
    {
        var catalog = new PluginCatalog();
        catalog.ScanAsync(everything: true, null, CancellationToken.None).GetAwaiter().GetResult();
        var plugin = Assert.Single(catalog.Plugins, p => p.Name == "Lucent Gain");

        var chain = new PluginChain();
        using (var host = PluginHost.Open(plugin, Made.Rate, 2))
        {
            host.SetSettings("0.25"u8.ToArray());
            chain.Add(new ChainSlot(plugin, host) { IsBypassed = true });
            var path = Path.Combine(Path.GetTempPath(), $"lucent-{Guid.NewGuid()}{ChainPreset.Extension}");
            PluginChain.ToPreset("Quieter", chain.Slots).Save(path);
            var preset = ChainPreset.Load(path);
            File.Delete(path);

            Assert.Equal("Quieter", preset.Name);
            Assert.True(preset.Plugins[0].Bypassed);
            var resolved = Assert.Single(preset.Resolve(catalog.Plugins));
            using var reopened = PluginHost.Open(resolved.Plugin, Made.Rate, 2);
            reopened.SetSettings(resolved.Wanted.SettingsBytes()!);

            var session = new EditSession(Made.Tone(440, 0.5));
            session.Apply(new PluginEffect(reopened, session.Audio.Frames), new FrameRange(0, 0), new Progress<double>(), CancellationToken.None);
            Assert.Equal(Made.Rate / 2, session.Audio.Frames);
            Assert.Equal(0.125, Made.Peak(session.Audio.Channels[1]), 3);
        }
    }
}
