using Lucent.Editor;
using Lucent.Editor.Plugins;
using Xunit;

namespace Lucent.Tests.Editor;

/// <summary>Through the plug-in host stand-in and its plug-in (stubs/plugins), installed by stubs/install.sh.</summary>
public class PluginTests
{
    /// <summary>The stand-in's settings: its component (the gain, as text) and no controller, as the helper frames them.</summary>
    internal static readonly byte[] QuarterGain = [4, 0, 0, 0, .. "0.25"u8, 0, 0, 0, 0];

    /// <summary>The catalog once it has looked everywhere, the stand-in plug-in among what it found.</summary>
    internal static PluginCatalog Scanned()
    {
        var catalog = new PluginCatalog();
        catalog.ScanAsync(everything: true, null, CancellationToken.None).GetAwaiter().GetResult();
        return catalog;
    }

    private static float PeakAfter(PluginHost host)
    {
        var session = new EditSession(Made.Tone(440, 0.5));
        session.Apply(new PluginEffect(host, session.Audio.Frames), new FrameRange(0, 0), new Progress<double>(), CancellationToken.None);
        Assert.Equal(Made.Rate / 2, session.Audio.Frames);
        return Made.Peak(session.Audio.Channels[1]);
    }

    [Fact]
    public void AChainIsFoundSavedLoadedAndRunWithItsSettings()
    {
        var catalog = Scanned();
        var plugin = Assert.Single(catalog.Plugins, p => p.Name == "Lucent Gain");

        var chain = new PluginChain();
        using (var host = PluginHost.Open(plugin, Made.Rate, 2))
        {
            host.SetSettings(QuarterGain);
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
            Assert.Equal(0.125, PeakAfter(reopened), 3);
        }
    }

    [Fact]
    public void AReaperChainBringsItsVst3SettingsOverAndLeavesTheRestOut()
    {
        // REAPER's header (8 bytes, no channel sets or chunks, the state's length, 8 bytes), then the
        // plug-in's state: the component's length, a word, the component, the controller's length.
        byte[] state = [4, 0, 0, 0, 0, 0, 0, 0, .. "0.25"u8, 0, 0, 0, 0];
        byte[] saved = [.. new byte[8], 0, 0, 0, 0, 0, 0, 0, 0, (byte)state.Length, 0, 0, 0, .. new byte[8], .. state];
        var text = Convert.ToBase64String(saved);
        var path = Path.Combine(Path.GetTempPath(), $"lucent-{Guid.NewGuid()}{ReaperChain.Extension}");
        // Found by its class id, given in its COM byte order, under an old name; the base 64 runs over
        // lines that don't end on a group.
        File.WriteAllText(path, $$"""
            <CONTAINER Container "Rack" ""
              BYPASS 1 0 0
              <VST "VST3: Gain v1 (Lucent stand-in) (2ch)" "Lucent Gain.vst3" 0 "" 1279607630{4E43554C475449414E30303030303031} ""
                {{text[..6]}}
                {{text[6..]}}
              >
            >
            BYPASS 0 0 0
            <JS loser/3BandEQ ""
            >
            """);
        var preset = ChainPreset.Load(path);
        File.Delete(path);

        Assert.Equal("Left out, because Lucent runs only VST3 plugins: loser/3BandEQ (JS).", preset.Note);
        var wanted = Assert.Single(preset.Plugins);
        Assert.Equal(("Gain v1", "Lucent stand-in", true), (wanted.Name, wanted.Vendor, wanted.Bypassed));
        Assert.Equal(QuarterGain, wanted.SettingsBytes());

        var resolved = Assert.Single(preset.Resolve(Scanned().Plugins));
        Assert.Equal("Lucent Gain", resolved.Plugin.Name);
        using var host = PluginHost.Open(resolved.Plugin, Made.Rate, 2);
        host.SetSettings(wanted.SettingsBytes()!);
        Assert.Equal(0.125, PeakAfter(host), 3);
    }
}
