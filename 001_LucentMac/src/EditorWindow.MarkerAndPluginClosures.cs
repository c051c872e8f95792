/*
 * Nested helper classes of the editor window that hold state captured for click handlers, menu
 * actions and background jobs, and forward each call to the owning window. The job classes (loop
 * export, statistics, plugin host) follow one pattern: the caller sets the input fields, awaits
 * RunAsync with a progress sink and a cancellation token, then reads the result fields, which are
 * written only after the work on the thread pool has finished. The menu and row classes keep the
 * target marker, slot or plugin entry, so each handler knows which item it acts on without looking
 * it up again.
 */
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Lucent.Editor;
using Lucent.Editor.Dsp;
using Lucent.Editor.Plugins;
using Lucent.Export;

namespace Lucent.Mac;

public partial class EditorWindow : Window
{
    /// <summary>
    /// Inputs must all be set before RunAsync is called; files receives the list that
    /// LoopFiles.Save returns.
    /// </summary>
    private sealed class LoopExportJob
    {
        public AudioBuffer audio;

        public IReadOnlyList<FrameRange> loops;

        public string source;

        public string folder;

        public ExportOptions options;

        public MusicAnalysis music;

        public IReadOnlyList<string> files;

        internal async Task RunAsync(
            IProgress<double> progress,
            System.Threading.CancellationToken token
        )
        {
            // Saving runs on the thread pool. When music is null, both the grid and the key are
            // passed as null. The token goes to Task.Run as well, so a token cancelled before the
            // task starts means Save never runs.
            this.files = await Task.Run(
                () =>
                    LoopFiles.Save(
                        this.audio,
                        this.loops,
                        this.source,
                        this.folder,
                        this.options,
                        this.music?.Grid,
                        this.music?.Key,
                        progress.Report,
                        token
                    ),
                token
            );
        }
    }

    /// <summary>
    /// Predicates over (marker, index) pairs, measured from the frame in from.
    /// </summary>
    private sealed class MarkerSearch
    {
        public int from;

        public int slack;

        internal bool IsAfter((Marker, int) m)
        {
            return m.Item1.Frame > this.from;
        }

        internal bool IsBefore((Marker, int) m)
        {
            // Slack moves the cutoff back. With from = 48000 and slack = 4800, only markers before
            // frame 43200 count, so a marker up to slack frames behind from is not treated as
            // before it.
            return m.Item1.Frame < this.from - this.slack;
        }
    }

    private sealed partial class MarkerMenuContext
    {
        public EditorWindow owner;

        public int index;

        public Marker marker;

        public EditSession session;

        /// <summary>
        /// Frame where SelectToNext ends the selection.
        /// </summary>
        public int end;

        /// <summary>
        /// Wraps the action in a menu entry's Click handler and appends the entry to this menu, so
        /// each item runs its own captured action.
        /// </summary>
        internal void AddItem(string header, Action action, bool enabled = true)
        {
            MenuItem item = EditorWindow.MenuEntry(header, null, enabled);
            item.Click += (_, _) => action.Invoke();
            this.menu.Items.Add(item);
        }

        internal void GoTo()
        {
            this.owner.GoToMarker(this.index);
        }

        internal void PlayFromMarker()
        {
            // Plays from the marker's frame, with the audio's total frame count as the second
            // argument.
            this.owner.Play(this.marker.Frame, this.session.Audio.Frames);
        }

        internal void SelectToNext()
        {
            // Length is end minus the marker frame. A marker at 1000 with end 5000 selects 4000
            // frames starting at 1000.
            this.owner.Waveform.Selection = new FrameRange(this.marker.Frame, this.end - this.marker.Frame);
        }

        /// <summary>
        /// async void so it fits a plain Action; the menu does not wait for the rename to finish.
        /// </summary>
        internal async void Rename()
        {
            await this.owner.RenameMarkerAsync(this.index);
        }

        internal void Delete()
        {
            // The marker is removed from the session before the list is redrawn, so the redraw no
            // longer shows it. The status text uses the captured marker, so its name is still
            // available after removal.
            this.session.RemoveMarker(this.index);
            this.owner.ShowMarkers();
            this.owner.ShowStatus(
                "Deleted \"" + this.marker.Name + "\". ⌘Z brings it back."
            );
        }
    }

    /// <summary>
    /// Adapts a plain Action to the routed-event handler signature.
    /// </summary>
    private sealed class ClickAction
    {
        public Action action;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            this.action.Invoke();
        }
    }

    private sealed class MarkersMenuContext
    {
        public EditorWindow owner;

        public IReadOnlyList<Marker> markers;

        public EditSession session;

        internal void AddMarkerHere()
        {
            // The frame is chosen in this order: the playback position while playing, otherwise
            // the cursor when the selection is empty, otherwise the selection start.
            this.owner.AddMarker(
                this.owner._player.IsPlaying
                    ? this.owner._player.PositionFrame
                    : this.owner.Selection.IsEmpty
                        ? this.owner.Waveform.CursorFrame
                        : this.owner.Selection.Start
            );
        }

        internal void GoToNext()
        {
            this.owner.GoToNextMarker(previous: false);
        }

        internal void GoToPrevious()
        {
            this.owner.GoToNextMarker(previous: true);
        }

        internal void SplitAtMarkers()
        {
            // Splits at the frame of every marker in the captured list, in list order.
            this.owner.Split(this.markers.Select(m => m.Frame).ToArray());
        }

        internal void DeleteAll()
        {
            // The predicate accepts every marker, so all of them are removed. The count that comes
            // back drives the message: 1 gives "marker", any other count, including 0, gives
            // "markers".
            int removed = this.session.RemoveMarkers(_ => true, "Delete all markers");
            this.owner.ShowMarkers();
            this.owner.ShowStatus($"Deleted {removed} marker{(removed == 1 ? string.Empty : "s")}. ⌘Z brings them back.");
        }
    }

    private sealed class MenuClickAction
    {
        public Action action;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            this.action.Invoke();
        }
    }

    /// <summary>
    /// One instance per jump entry; it holds only the index and reaches the window through the
    /// shared context.
    /// </summary>
    private sealed class MarkerJump
    {
        public int index;

        public EditorWindow.MarkersMenuContext context;

        internal void GoTo()
        {
            this.context.owner.GoToMarker(this.index);
        }
    }

    private sealed class StatsJob
    {
        public AudioBuffer audio;

        public FrameRange range;

        public AudioStats stats;

        public double[] spectrum;

        internal async Task RunAsync(IProgress<double> progress, System.Threading.CancellationToken token)
        {
            var result = await Task.Run(
                () =>
                {
                    // Measure's progress is scaled into 0–0.9, so a reported 0.5 shows as 0.45.
                    // The spectrum step reports no progress of its own.
                    var stats = AudioAnalysis.Measure(this.audio, this.range, value => progress.Report(value * 0.9), token);
                    // Checked between the two steps, so a cancelled job never starts the spectrum
                    // pass.
                    token.ThrowIfCancellationRequested();
                    return (stats, spectrum: AudioAnalysis.AverageSpectrum(this.audio, this.range, 8192, 600));
                },
                token
            );
            // Both fields are set only after both steps succeed. If the job is cancelled or
            // throws, both keep their previous values.
            this.stats = result.stats;
            this.spectrum = result.spectrum;
        }
    }

    /// <summary>
    /// Builds a fixed-width text table: a label column followed by one column per channel.
    /// </summary>
    private sealed class StatsReport
    {
        public System.Globalization.CultureInfo culture;

        public StringBuilder text;

        public int channels;

        public AudioStats stats;

        internal string FormatDb(double value, string unit = "dB")
        {
            // Negative infinity prints as "silent". Otherwise the sections give an explicit sign:
            // 2.04 gives "+2.0 dB", and −6.02 gives "−6.0 dB" with the literal minus sign from the
            // format.
            return double.IsNegativeInfinity(value)
                ? "silent"
                : value.ToString("+0.0;−0.0;0.0", this.culture) + " " + unit;
        }

        internal string FormatLoudness(double? value)
        {
            // Null or either infinity prints a text note. Otherwise one decimal is shown using the
            // culture's own sign, so −14.03 gives "-14.0 LUFS".
            return value is not { } v || double.IsInfinity(v)
                ? "too quiet or short"
                : v.ToString("0.0", this.culture) + " LUFS";
        }

        internal void AppendRow(string label, Func<int, string> value)
        {
            // PadRight never truncates. A label longer than 20 characters, or a cell longer than
            // 16, pushes the later columns to the right.
            this.text.Append(label.PadRight(20));
            // channels must not exceed the length of the per-channel arrays that value reads from.
            for (int c = 0; c < this.channels; c++)
            {
                this.text.Append(value(c).PadRight(16));
            }

            this.text.AppendLine();
        }

        internal string PeakText(int c)
        {
            return this.FormatDb(this.stats.PeakDb[c]);
        }

        internal string TruePeakText(int c)
        {
            return this.FormatDb(this.stats.TruePeakDb[c], "dBTP");
        }

        internal string RmsText(int c)
        {
            return this.FormatDb(this.stats.RmsDb[c]);
        }

        internal string DcOffsetText(int c)
        {
            // The offset fraction is shown as a percent with three decimals: 0.00012 gives
            // "+0.012%".
            return (this.stats.DcOffset[c] * 100).ToString("+0.000;−0.000;0.000", this.culture) + "%";
        }
    }

    private sealed class SelectionSearch
    {
        public int from;

        /// <summary>
        /// s.Value throws for a null argument, so both predicates need a non-null range.
        /// </summary>
        internal bool StartsAtOrAfter(FrameRange? s)
        {
            return s.Value.Start >= this.from;
        }

        internal bool StartsBefore(FrameRange? s)
        {
            return s.Value.Start < this.from;
        }
    }

    private sealed class SectionClick
    {
        public EditorWindow owner;

        public string section;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            // The section is stored first, because both redraws read it. The list then scrolls
            // back to the top for the new section.
            this.owner._pluginSection = this.section;
            this.owner.ShowPluginSections();
            this.owner.ShowPluginList();
            this.owner.PluginScroller.ScrollToHome();
        }
    }

    private sealed class PluginFilter
    {
        public EditorWindow owner;

        public string search;

        internal bool Matches(PluginEntry e)
        {
            // An entry must pass both the section test and the search text.
            return PluginBrowser.InSection(e, this.owner._pluginSection) && PluginBrowser.Matches(e, this.search);
        }
    }

    private sealed class PluginRow
    {
        public EditorWindow owner;

        public PluginEntry entry;

        public PluginInfo plugin;

        public Button row;

        internal void OnFavoriteClick(object _, RoutedEventArgs e)
        {
            // Marks the event handled so it stops bubbling to ancestor elements.
            e.Handled = true;
            this.owner.SetPluginFavorite(this.entry, !this.entry.IsFavorite);
        }

        internal async void OnClick(object sender, RoutedEventArgs e)
        {
            await this.owner.AddFromBrowserAsync(this.plugin);
        }

        internal void OnContextRequested(object _, ContextRequestedEventArgs e)
        {
            ((RoutedEventArgs)e).Handled = true;
            // Suppresses the default context handling and opens this row's own menu, anchored to
            // the row.
            this.owner.ShowPluginRowMenu(this.entry, this.row);
        }
    }

    private sealed class PluginRowMenu
    {
        public EditorWindow owner;

        public PluginInfo plugin;

        public PluginEntry entry;

        internal async void OnAdd(object sender, RoutedEventArgs e)
        {
            await this.owner.AddFromBrowserAsync(this.plugin);
        }

        internal void OnToggleFavorite(object sender, RoutedEventArgs e)
        {
            this.owner.SetPluginFavorite(this.entry, !this.entry.IsFavorite);
        }

        internal void OnClearType(object sender, RoutedEventArgs e)
        {
            // Passing null clears the entry's type.
            this.owner.SetPluginType(this.entry, null);
        }

        internal void OnMenuClosed(object sender, RoutedEventArgs e)
        {
            // Turns light dismiss back on for the plugin popup once this menu closes.
            this.owner.PluginPopup.IsLightDismissEnabled = true;
        }
    }

    private sealed class PluginTypeChoice
    {
        public string choice;

        /// <summary>
        /// Shares the row menu's owner and entry, so each type item only needs to store its own
        /// choice.
        /// </summary>
        public EditorWindow.PluginRowMenu rowMenu;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            this.rowMenu.owner.SetPluginType(this.rowMenu.entry, this.choice);
        }
    }

    private sealed partial class PluginBrowserFooter
    {
        public EditorWindow owner;

        public IReadOnlyList<(string Type, string Path)> failures;

        internal void ShowChainMenu()
        {
            // The plugin popup is closed before the chain menu opens at the plugins button. The
            // second argument is true only when the chain has slots.
            this.owner.PluginPopup.IsOpen = false;
            ContextMenu menu = EditorWindow.MenuAbove();
            this.owner.AddChainItems(menu.Items, this.owner._chain.Count > 0);
            menu.Open(this.owner.PluginsButton);
        }

        internal async void Rescan()
        {
            this.owner.PluginPopup.IsOpen = false;
            // The browser is reopened only when the scan reports true. Before that, the closed
            // timestamp is reset to its earliest value.
            if (await this.owner.ScanPluginsAsync(showProgress: true))
            {
                this.owner._pluginPopupClosedAt = DateTime.MinValue;
                this.owner.ShowPluginBrowser(this.under);
            }
        }

        internal async void AddFolder()
        {
            this.owner.PluginPopup.IsOpen = false;
            await this.owner.AddPluginFolderAsync(this.under);
        }

        internal async void ShowFailures()
        {
            this.owner.PluginPopup.IsOpen = false;
            await this.owner.ShowPluginFailuresAsync(this.failures);
        }
    }

    private sealed class ButtonClick
    {
        public Action click;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            this.click.Invoke();
        }
    }

    private sealed class PluginHostJob
    {
        public PluginInfo plugin;

        public AudioBuffer audio;

        public PluginHost host;

        public Func<PluginHost> createHost;

        internal async Task RunAsync(IProgress<double> progress, System.Threading.CancellationToken token)
        {
            // The default factory is created once and stored in createHost. Later runs reuse it,
            // and so does any caller that set its own factory.
            Func<PluginHost> create = this.createHost;
            if (create == null)
            {
                create = this.createHost = () =>
                    EditorWindow.OpenHost(this.plugin, PluginCatalog.LoadSettings(this.plugin), this.audio, out _);
            }
            // Host creation, including loading the plugin's saved settings, runs on the thread
            // pool.
            this.host = await Task.Run(create);
            // After a cancellation that arrives during creation, host is left null, and the
            // finished host is disposed on the thread pool without waiting. The method then throws
            // OperationCanceledException.
            if (token.IsCancellationRequested)
            {
                var unwanted = this.host;
                this.host = null;
                _ = Task.Run(unwanted.Dispose);
                token.ThrowIfCancellationRequested();
            }
        }
    }

    private sealed class ChainSlotRow
    {
        public ChainSlot slot;

        public ToggleButton power;

        public EditorWindow owner;

        public int index;

        internal void OnPowerClick(object sender, RoutedEventArgs e)
        {
            // IsChecked of null counts as unchecked, so the slot is bypassed. Checked turns it on.
            this.slot.IsBypassed = !(this.power.IsChecked ?? false);
            this.owner.ShowChain();
            this.owner.ShowStatus(this.slot.IsBypassed ? this.slot.Host.Name + " is off." : this.slot.Host.Name + " is on.");
        }

        internal async void OnEditClick(object sender, RoutedEventArgs e)
        {
            await this.owner.ShowPluginWindowAsync(this.slot);
        }

        internal void MoveUp()
        {
            // Passes the neighbouring index as the target; the bounds are left to MoveInChain.
            this.owner.MoveInChain(this.index, this.index - 1);
        }

        internal void MoveDown()
        {
            this.owner.MoveInChain(this.index, this.index + 1);
        }

        internal async void Remove()
        {
            await this.owner.RemoveFromChainAsync(this.slot);
        }
    }

    private sealed partial class PresetButton
    {
        public EditorWindow owner;

        public Button button;

        internal async void OnClick(object sender, RoutedEventArgs e)
        {
            // A second click while a menu is attached closes and detaches it instead of building a
            // new one.
            if (this.button.ContextMenu is { } open)
            {
                open.Close();
                this.button.ContextMenu = null;
                return;
            }
            var menu = this.owner.BuildPresetMenu(this.button);
            this.button.ContextMenu = menu;
            // The open is queued on the UI thread at Loaded priority instead of running at once
            // after the menu is attached.
            await Dispatcher.UIThread.InvokeAsync(() => menu.Open(this.button), DispatcherPriority.Loaded);
        }
    }
}
