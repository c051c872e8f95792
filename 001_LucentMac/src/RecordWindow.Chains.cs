using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Lucent.Editor.Plugins;
using Lucent.Mac.Editor;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Lucent.Mac
{
    /// <summary>
    /// Chains saved in the editor, which the recorder takes over wholesale rather than building
    /// its own list: a chain is something you make once, in one place, and having to recreate it
    /// in every other would be the feature doing the opposite of its job.
    /// </summary>
    public partial class RecordWindow : Window
    {
        private void OnChains(object sender, RoutedEventArgs e)
        {
            ContextMenu menu = new ContextMenu { Placement = PlacementMode.BottomEdgeAlignedLeft };
            IReadOnlyList<(string Name, string Path)> chains = ChainPreset.Saved();

            // A disabled item stands in for an empty list, so the menu is never opened with only
            // the clear item.
            if (chains.Count == 0)
            {
                menu.Items.Add(new MenuItem
                {
                    Header = "No chains saved yet: save one in the editor's Inserts",
                    IsEnabled = false
                });
            }

            foreach ((string name, string path) in chains)
            {
                MenuItem item = new MenuItem { Header = name };
                item.Click += async (_, _) =>
                {
                    try
                    {
                        // A chain is loaded instead of any plugin already there, never alongside
                        // one: a second limiter has nothing to say about the level the first one
                        // left, because it never sees it.
                        await ClearPluginsAsync();
                        await LoadChainAsync(ChainPreset.Load(path));
                    }
                    catch (Exception ex)
                    {
                        // A chain that fails to load is reported in the hint, and the earlier
                        // plugins are already gone by then.
                        PluginHint.Text = "Couldn't open " + name + ": " + ex.Message;
                    }
                };
                menu.Items.Add(item);
            }

            menu.Items.Add(new Separator());

            MenuItem clear = new MenuItem
            {
                Header = "Take out every plugin",
                IsEnabled = _chain.Count > 0
            };
            clear.Click += async (_, _) => await ClearPluginsAsync();
            menu.Items.Add(clear);

            menu.Open(ChainsButton);
        }

        /// <summary>
        /// The plugins are taken out of the signal straight away and only freed afterwards, away
        /// from the window, since freeing a heavy one can take a while.
        /// </summary>
        private async Task ClearPluginsAsync()
        {
            // The chain is emptied and the recorder is told about it before any host is disposed,
            // so the recorder never holds a slot whose host has been freed.
            IReadOnlyList<ChainSlot> removed = _chain.Clear();
            _recorder?.SetPlugins(_chain.Slots);
            ShowPlugins();

            // Disposing runs on a worker thread; the window is already showing the empty chain by
            // then.
            await Task.Run(() =>
            {
                foreach (ChainSlot slot in removed)
                {
                    slot.Host.Dispose();
                }
            });
        }

        private void ShowPlugins()
        {
            PluginList.Children.Clear();

            var slots = _chain.Slots;

            for (int i = 0; i < slots.Count; i++)
            {
                PluginList.Children.Add(PluginRow(slots[i], i));
            }

            // While plugins are being loaded the hint holds other text, and it is left as it is.
            if (!_busyWithPlugins)
            {
                PluginHint.Text = slots.Count == 0
                    ? "VST3 effects the sound goes through on its way to the file, top to bottom: a limiter, an EQ, a compressor."
                    : "What's recorded is what comes out of the last one. Click a name to show its window; changes are heard straight away.";
            }
        }

        private Control PluginRow(ChainSlot slot, int index)
        {
            CheckBox power = new CheckBox
            {
                Theme = FindTheme("SwitchToggle"),
                IsChecked = !slot.IsBypassed,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
            };
            ToolTip.SetTip(power, "Switch it off and the sound goes past it");
            // Bypass is saved with the whole chain each time, so the settings always match what
            // the recorder runs.
            power.Click += (_, _) =>
            {
                _settings.RememberPlugins(_chain, slot);
                _settings.Save();
            };

            Button name = new Button
            {
                Theme = FindTheme("PickerButton"),
                Content = new TextBlock
                {
                    Text = $"{index + 1}.  {slot.Title}",
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    FontSize = 12
                },
                Opacity = slot.IsBypassed ? 0.5 : 1,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                Margin = new Thickness(8, 0, 6, 0)
            };
            ToolTip.SetTip(name, slot.Host.HasWindow ? "Show its window" : "It has no window of its own");
            name.Click += async (_, _) => await ShowPluginWindowAsync(slot);

            Button remove = new Button
            {
                Theme = FindTheme("IconButton"),
                Content = new Avalonia.Controls.Shapes.Path
                {
                    Theme = FindTheme("LineIcon"),
                    Data = ThemeIcon("CloseIcon")
                }
            };
            ToolTip.SetTip(remove, "Take it out");
            // Taken out of the signal first and freed afterwards, away from the window, as a
            // cleared chain is.
            remove.Click += async (_, _) =>
            {
                ChainSlot removed = _chain.RemoveAt(index);
                _recorder?.SetPlugins(_chain.Slots);
                ShowPlugins();
                await Task.Run(removed.Host.Dispose);
            };

            DockPanel.SetDock(power, Dock.Left);
            DockPanel.SetDock(remove, Dock.Right);

            return new DockPanel
            {
                Margin = new Thickness(0, 0, 0, 6),
                Children = { power, remove, name }
            };
        }
    }
}
