using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Lucent.Editor.Plugins;
using Lucent.Mac.Editor;
using Lucent.Playlist;
using Lucent.Recording;
using Lucent.Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Lucent.Mac
{
    /// <summary>
    /// The recorder: this Mac's audio inputs, written to disk as a studio-quality file.
    /// </summary>
    public partial class RecordWindow : Window
    {
        /// <summary>
        /// Loads the chain's plugins again when the recording format no longer matches the one
        /// their hosts were prepared for: a VST3 host's channel count and sample rate are fixed
        /// when it is created, so each plugin's state is kept and the plugin is loaded anew.
        /// </summary>
        private async Task FitPluginsAsync()
        {
            // The format is packed into one number so a single comparison tells whether either
            // part changed: 44100 Hz in stereo gives 441002, 48000 Hz in mono gives 480001.
            int wanted = _settings.SampleRate * 10 + _settings.Channels;

            // With nothing in the chain or the format unchanged, the recorder only needs the
            // current slots handed to it again.
            if (_chain.Count == 0 || wanted == _pluginFormat)
            {
                _recorder?.SetPlugins(_chain.Slots);
                return;
            }

            IReadOnlyList<ChainSlot> old = _chain.Clear();
            // The recorder is given an empty chain before the old hosts are asked for their state,
            // so no old host is processing sound while the chain is reloaded.
            _recorder?.SetPlugins(Array.Empty<ChainSlot>());
            ShowPlugins();

            // Each slot's state is saved off the window's thread, and the plugins are added back
            // one at a time in their original order, so signal order and bypass switches survive
            // the reload.
            List<(PluginInfo Plugin, byte[] State, bool BypassedState)> loads = await Task.Run(() => old
                .Select(slot => (slot.Plugin, slot.Host.GetSettings(), slot.IsBypassed))
                .ToList());

            // With their state read, the old hosts are freed off the window's thread.
            await Task.Run(() =>
            {
                foreach (ChainSlot slot in old)
                {
                    slot.Host.Dispose();
                }
            });

            foreach ((PluginInfo Plugin, byte[] State, bool BypassedState) load in loads)
            {
                await AddPluginAsync(load.Plugin, load.State, load.BypassedState);
            }
        }
    }
}
