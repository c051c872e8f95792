using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Lucent.Editor.Plugins;

namespace Lucent.Mac;

/// <summary>The recording desk: arm a track, preview through its plugins, tap in mono or stereo.</summary>
public partial class RecordWindow : Window
{
    /// <summary>
    /// Opens a plugin away from the UI thread at the desk's current rate and channel count and appends it
    /// to the chain. A plugin that opens without saved settings shows its own window straight away.
    /// </summary>
    private async Task AddPluginAsync(PluginInfo plugin, byte[]? settings, bool bypassed)
    {
        // Only one plugin opens at a time. A second request while one is opening is dropped, not
        // queued.
        if (_busyWithPlugins) return;
        _busyWithPlugins = true;
        PluginHint.Text = $"Opening {plugin.Name}…";

        try
        {
            // Rate and channels are read here on the UI thread so the background open never
            // touches _settings.
            var rate = _settings.SampleRate;
            var channels = _settings.Channels;
            var host = await Task.Run(() => OpenHost(plugin, settings, rate, channels));

            _chain.Add(new ChainSlot(plugin, host) { IsBypassed = bypassed });
            // Rate and channel count are packed into one number, e.g. 48000 Hz stereo gives
            // 480002.
            _pluginFormat = rate * 10 + channels;
            _recorder?.SetPlugins(_chain.Slots);
            // Open now, so the list's own hint replaces "Opening…".
            _busyWithPlugins = false;
            ShowPlugins();

            if (host.HasWindow && !bypassed && settings is null)
                await ShowPluginWindowAsync(_chain.Slots[_chain.Slots.Count - 1]);
        }
        catch (Exception ex)
        {
            PluginHint.Text = ex is PluginException
                ? ex.Message
                : $"{plugin.Name} couldn't be opened: {ex.Message}";
        }
        finally
        {
            // This runs even when the open fails, so a failure never leaves the desk locked.
            _busyWithPlugins = false;
        }
    }
}
