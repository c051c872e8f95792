/*
 * Handles files dropped on the editor, the Effects browser flyout, the History panel and the Loops
 * settings. A drop keeps only the paths that are existing sounds or editable videos. It then opens
 * the first one, inserts them at the frame under the pointer, or refuses when a video is open. The
 * Effects browser rebuilds its category column and effect rows from EffectCatalog on each section
 * click or search change, sharing _effectSection, the search text and the recent-effects list. The
 * History list is rebuilt from the session's entries, and a new sound restarts a delayed music
 * analysis.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Lucent.Audio;
using Lucent.Editor;
using AvDock = Avalonia.Controls.Dock;

namespace Lucent.Mac;

public partial class EditorWindow
{
    private async void OnDropOnEditor(object? sender, DragEventArgs e)
    {
        // TryGetFiles may give null, and any file without a local path becomes null here and is
        // dropped by OfType<string>.
        IEnumerable<string>? files = e.DataTransfer.TryGetFiles()?
            .Select(file => file.TryGetLocalPath()).OfType<string>();
        var paths = files is null ? new List<string>() : files.ToList();
        // A path counts only if it exists and the audio reader or video editing accepts it, so a
        // dropped folder fails File.Exists and is ignored.
        var sounds = paths.Where(path => File.Exists(path)
            && (AudioReaderFactory.IsSupported(path) || VideoEdit.IsEditableVideo(path))).ToList();
        // Null when nothing is open or the drop landed off the waveform, which later decides
        // between inserting and opening.
        int? at = DropFrame(e);
        EndDragHint();
        // Any drop that carried files is accepted as a copy, even when none are usable or the
        // editor is busy.
        if (paths.Count > 0)
        {
            e.DragEffects = DragDropEffects.Copy;
            e.Handled = true;
        }
        // The busy check comes after the drop is accepted, so a drop during work is consumed but
        // does nothing.
        if (IsBusy) return;
        if (sounds.Count == 0)
        {
            if (paths.Count > 0) ShowStatus("That isn't a sound the editor can open.");
            return;
        }
        Activate();
        // Only sounds[0] is tested for being a video. With a sound open, a drop on the waveform
        // inserts everything there, a drop on an open video refuses, and any other drop opens the
        // first file alone.
        if (_session is null)
        {
            // The rest are added only if opening succeeded; inserting at opened.Audio.Frames puts
            // them after the last frame.
            if (await OpenAsync(sounds[0]) && sounds.Count > 1 && _session is { } opened)
                await InsertSoundsAsync(sounds.Skip(1).ToList(), opened.Audio.Frames);
        }
        else if (at is { } frame && !IsVideo && !VideoEdit.IsEditableVideo(sounds[0]))
            await InsertSoundsAsync(sounds, frame);
        else if (at is { } && IsVideo && !VideoEdit.IsEditableVideo(sounds[0])) VideoRefuses("Adding a sound");
        else await OpenAsync(sounds[0]);
    }

    // Where a drag is pointing, as a frame of the sound. Null away from the waveform.
    private int? DropFrame(DragEventArgs e)
    {
        if (_session is not { } session) return null;
        // The position is relative to the waveform, so anything outside its bounds returns null
        // below.
        var point = e.GetPosition(Waveform);
        if (point.X < 0 || point.Y < 0 || point.X > Waveform.Bounds.Width
            || point.Y > Waveform.Bounds.Height) return null;
        // Rounded, then clamped to 0..Frames so the end is a valid insert point; with 48000
        // frames, an X that maps to 48000.6 rounds to 48001 and clamps to 48000.
        return Math.Clamp((int)Math.Round(Waveform.XToFrame(point.X)), 0, session.Audio.Frames);
    }

    // Reads every sound back and lays them down one after another at `at`.
    private Task InsertSoundsAsync(IReadOnlyList<string> paths, int at) =>
        AddFilesAsync(paths, at);

    private void OnEffects(object? sender, RoutedEventArgs e)
        => ShowEffects();

    // Opens the flyout and puts the keys in its search box.
    private void ShowEffects()
    {
        // There is nothing to apply without a session, and effects wait while other work runs.
        if (_session is null || IsBusy) return;
        // A click on the button that closed the flyout reaches the button right
        // after the popup closed. Re-opening then would undo the close.
        if (DateTime.UtcNow - _effectsPopupClosedAt < TimeSpan.FromMilliseconds(250)) return;
        ShowEffectSections();
        ShowEffectList();
        // The scope line reflects the selection at the moment of opening and is not updated while
        // the flyout stays open.
        EffectScope.Text = Selection.IsEmpty ? "Changes the whole sound" : "Changes the selection";
        EffectScroller.ScrollToHome();
        EffectsPopup.IsOpen = true;
        // Focus is posted rather than set directly, so it runs on a later dispatcher pass once the
        // popup has been opened.
        Dispatcher.UIThread.Post(() =>
        {
            // The flyout may have closed before this runs.
            if (!EffectsPopup.IsOpen) return;
            EffectSearchBox.Focus(NavigationMethod.Unspecified);
            // Selecting the old search lets typing replace it at once.
            EffectSearchBox.SelectAll();
        }, DispatcherPriority.Input);
    }

    private void OnEffectsPopupClosed(object? sender, EventArgs e)
        // Remembered so the click that dismissed the flyout does not open it again.
        => _effectsPopupClosedAt = DateTime.UtcNow;

    // The Effects browser's content with its search box prefilled, taken out of the
    // flyout so it can be shown on its own.
    internal Control PreviewEffects(string search)
    {
        EffectSearchBox.Text = search;
        ShowEffectSections();
        ShowEffectList();
        EffectScope.Text = Selection.IsEmpty ? "Changes the whole sound" : "Changes the selection";
        // The child is detached because a control can have only one parent; afterwards the popup
        // has no content and the caller owns the returned control.
        var inline = EffectsPopup.Child!;
        EffectsPopup.Child = null;
        return inline;
    }

    // The column on the left: "All effects", then one row per category, with how many
    // effects are in each.
    private void ShowEffectSections()
    {
        // The column is rebuilt from scratch each time, so the highlight always follows
        // _effectSection.
        EffectSections.Children.Clear();
        // A null section means all effects; "Recent" serves as both label and section key, and
        // ShowEffectList compares against the same string.
        EffectSections.Children.Add(EffectSectionButton("All effects", null, EffectCatalog.All.Count));
        EffectSections.Children.Add(
            EffectSectionButton("Recent", "Recent", _settings.RecentEffects.Count));
        EffectSections.Children.Add(new TextBlock
        {
            Text = "CATEGORIES", FontSize = 10, FontWeight = FontWeight.SemiBold,
            Margin = new(8, 12, 0, 4), Foreground = ThemeBrush("MutedTextBrush")
        });
        // Each category's count scans the whole catalog, so a category with five items shows 5.
        foreach (var category in EffectCatalog.Categories)
            EffectSections.Children.Add(EffectSectionButton(category, category,
                EffectCatalog.All.Count(item => item.Category == category)));
    }

    private Button EffectSectionButton(string label, string? section, int count)
    {
        // The count is what tells you whether "Recent" is worth opening, so it gets a
        // proper width rather than being squeezed beside the label: DockPanel sizes a
        // Right-docked child to its own width, and the label trims into what is left.
        var name = new TextBlock
        {
            Text = label, FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ThemeBrush("TextBrush")
        };
        var tally = new TextBlock
        {
            Text = count.ToString(), FontSize = 11, Margin = new(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ThemeBrush("FaintTextBrush")
        };
        DockPanel.SetDock(tally, AvDock.Right);
        // The tally is added before the name because the DockPanel's last child fills the
        // remaining space.
        var text = new DockPanel { Children = { tally, name } };
        var row = new Button { Theme = FindTheme("PluginRow"), Content = text, Focusable = false };
        // Compares against the current section; null equals null, so "All effects" is highlighted
        // when no section is chosen.
        if (section == _effectSection) row.Background = ThemeBrush("AccentSoftBrush");
        // The section is stored before both rebuilds so the new row gets the highlight and the
        // list filters by it.
        row.Click += (_, _) =>
        {
            _effectSection = section;
            ShowEffectSections();
            ShowEffectList();
            EffectScroller.ScrollToHome();
        };
        return row;
    }

    private void ShowEffectList()
    {
        // Null text counts as empty, and trimming means spaces alone do not count as a search or
        // show the clear button.
        var search = (EffectSearchBox.Text ?? "").Trim();
        ClearEffectSearchButton.IsVisible = search.Length > 0;
        var shown = EffectCatalog.Shown(
            _effectSection, search, _settings.RecentEffects);
        // Shown gives heading and item-list pairs; the total counts items across every group.
        int shownCount = shown.Sum(group => group.Item2.Count);
        int total = EffectCatalog.All.Count;
        // With 12 of 80 effects matching it reads "12 of 80"; when all match it reads "80
        // effects".
        EffectCount.Text = shownCount == total ? $"{total} effects" : $"{shownCount} of {total}";
        EffectRows.Children.Clear();
        if (shownCount == 0)
        {
            // The hint about using effects appears only for an empty Recent list with no search;
            // every other empty result gets the no-match hint.
            EffectRows.Children.Add(new TextBlock
            {
                Theme = FindTheme("OptionHint"), TextWrapping = TextWrapping.Wrap,
                Margin = new(8, 6, 8, 0),
                Text = _effectSection == "Recent" && search.Length == 0
                    ? "Effects you use show up here, so they're quick to find again."
                    : "No effects match. Try fewer words, or look in All effects. Installed " +
                      "VST3 effects are under Plugins."
            });
            return;
        }
        foreach (var (heading, items) in shown)
        {
            // The last argument is true only for the first heading, since the row panel is still
            // empty then.
            EffectRows.Children.Add(PluginHeading(heading, items.Count, EffectRows.Children.Count == 0));
            foreach (var item in items) EffectRows.Children.Add(EffectRow(item));
        }
    }

    private Button EffectRow(EffectItem item)
    {
        // Without a session, two channels are assumed when deciding whether an effect fits.
        int channels = _session?.Audio.ChannelCount ?? 2;
        bool fits = EffectCatalog.Fits(item, channels);
        // Only the three channel-scope items can show a tick: null SelectedChannel means both, 0
        // left, 1 right.
        bool chosen = item.Id switch
        {
            "scope-both" => Waveform.SelectedChannel is null,
            "scope-left" => Waveform.SelectedChannel == 0,
            "scope-right" => Waveform.SelectedChannel == 1,
            _ => false
        };
        var tick = new Avalonia.Controls.Shapes.Path
        {
            Data = ThemeIcon("CheckIcon"),
            Stroke = ThemeBrush("AccentBrush"), StrokeThickness = 1.5,
            StrokeLineCap = PenLineCap.Round,
            Margin = new(8, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center,
            IsVisible = chosen
        };
        DockPanel.SetDock(tick, AvDock.Right);
        var body = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = item.Title, FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = ThemeBrush("TextBrush") },
                new TextBlock
                {
                    Text = fits ? item.Hint : item.Needs == EffectNeeds.Stereo
                        ? "Needs a stereo sound" : "Needs a mono sound",
                    FontSize = 11, Margin = new(0, 1, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = ThemeBrush("FaintTextBrush")
                }
            }
        };
        var content = new DockPanel { Children = { tick, body } };
        // Rows that don't fit are disabled and dimmed, and ShownEffectRows skips them; Tag carries
        // the item for the Enter key.
        var row = new Button
        {
            Theme = FindTheme("PluginRow"), Content = content, Tag = item,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            IsEnabled = fits, Opacity = fits ? 1 : 0.45
        };
        ToolTip.SetTip(row, item.Hint);
        row.Click += async (_, _) => await RunEffectAsync(item);
        return row;
    }

    private Task RunEffectAsync(EffectItem item) =>
        ApplyEffectItemAsync(item);

    // The channel rows in the Effects browser: which channel edits and effects change.
    private void SetChannelScope(int? channel)
    {
        Waveform.SelectedChannel = channel;
        // With channel 0 the status names the left channel; with null it says both channels
        // change.
        ShowStatus(channel is { } chosen
            ? "Select part of the sound, and effects will change only the " +
              $"{(chosen == 0 ? "left" : "right")} channel. ⌥-drag does this too."
            : "Edits and effects now change both channels.");
    }

    // Filters as you type.
    private void OnEffectSearchChanged(object? sender, Avalonia.Controls.TextChangedEventArgs e)
    {
        // Text set while the flyout is closed, as in PreviewEffects, does not rebuild here; that
        // caller rebuilds the list itself.
        if (!EffectsPopup.IsOpen) return;
        ShowEffectList();
        EffectScroller.ScrollToHome();
    }

    private void OnClearEffectSearch(object? sender, RoutedEventArgs e)
    {
        // Clearing changes the text, which refreshes the list through OnEffectSearchChanged while
        // the flyout is open.
        EffectSearchBox.Clear();
        EffectSearchBox.Focus(NavigationMethod.Unspecified);
    }

    // The rows that can be chosen, in order, for walking with the arrow keys.
    private IReadOnlyList<Button> ShownEffectRows =>
        EffectRows.Children.OfType<Button>().Where(row => row.IsEnabled).ToList();

    private async void OnEffectSearchKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter runs the first enabled row, but only when a search is typed, a row matches and a
        // sound is open.
        if (e.Key == Key.Enter && !string.IsNullOrEmpty(EffectSearchBox.Text)
            && ShownEffectRows is { Count: > 0 } rows && _session is not null)
        {
            e.Handled = true;
            // The cast relies on EffectRow storing the item in each row's Tag.
            await RunEffectAsync((EffectItem)rows[0].Tag!);
            return;
        }
        // Both Up and Down move from the search box to the first enabled row; any other key is
        // left alone.
        if (e.Key is not (Key.Down or Key.Up)) return;
        FocusEffectRow(ShownEffectRows.FirstOrDefault(), NavigationMethod.Unspecified);
        e.Handled = true;
    }

    // Escape closes the browser unless the search box has text in it; the arrows walk
    // the rows, and up from the first row goes back to the search box.
    private void OnEffectsKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape with text in the search box falls through instead of closing the browser.
        if (e.Key == Key.Escape && e.Source is not TextBox { Text.Length: > 0 })
        {
            EffectsPopup.IsOpen = false;
            e.Handled = true;
            return;
        }
        if (e.Source is not Button row || e.Key is not (Key.Up or Key.Down)) return;
        var rows = ShownEffectRows.ToList();
        var index = rows.IndexOf(row);
        // A focused button that is not an enabled effect row is not walked.
        if (index < 0) return;
        int next = index + (e.Key == Key.Down ? 1 : -1);
        // Up from the first row (next is -1) returns to the search box; Down from the last row
        // stays put but is still handled.
        if (next < 0) EffectSearchBox.Focus(NavigationMethod.Unspecified);
        else if (next < rows.Count) FocusEffectRow(rows[next], NavigationMethod.Directional);
        e.Handled = true;
    }

    // Enter the list from the keyboard, walking rows that may sit in a scrolled panel.
    private void FocusEffectRow(Button? row, NavigationMethod method)
    {
        if (row is null) return;
        row.Focus(method);
        // Brings the row into view so a row focused below the scrolled area becomes visible.
        row.BringIntoView();
    }

    private void OnHistoryToggle(object? sender, RoutedEventArgs e)
        => ShowHistoryPanel(!HistoryPanel.IsVisible);

    private void ShowHistoryPanel(bool show)
    {
        // The choice is saved as a setting, so the panel's visibility is kept.
        _settings.ShowHistory = show;
        _settings.Save();
        HistoryToggle.IsChecked = show;
        HistoryPanel.IsVisible = show;
        // Runs after the panel is made visible, because UpdateHistoryList does nothing while it is
        // hidden.
        UpdateHistoryList();
    }

    private void UpdateHistoryList()
    {
        // A hidden panel is not rebuilt; ShowHistoryPanel rebuilds it when shown.
        if (!HistoryPanel.IsVisible || _session is not { } session) return;
        var entries = session.History;
        HistoryList.Children.Clear();
        Button? current = null;
        for (int i = 0; i < entries.Count; i++)
        {
            // A copy is taken because the for loop's i is shared, so every click handler would
            // otherwise see the final count.
            int position = i;
            var row = new Button
            {
                Theme = FindTheme("HistoryRow"),
                Content = HistoryRow(entries[i], i, session.HistoryPosition)
            };
            // Only the row at HistoryPosition is marked, and it is scrolled into view after the
            // list is built.
            if (i == session.HistoryPosition) { row.Classes.Add("current"); current = row; }
            row.Click += async (_, _) => await JumpToHistoryAsync(position);
            HistoryList.Children.Add(row);
        }
        current?.BringIntoView();
    }

    // One past version: when, what was done, and its details when it has any.
    private Control HistoryRow(HistoryEntry entry, int index, int position)
    {
        var when = new TextBlock
        {
            Text = entry.Time.ToString("T", System.Globalization.CultureInfo.CurrentCulture),
            FontSize = 11, Margin = new(8, 1, 0, 0),
            Foreground = ThemeBrush("FaintTextBrush")
        };
        DockPanel.SetDock(when, AvDock.Right);
        var summary = new TextBlock
        {
            Text = index == 0 ? entry.Description : $"{index}. {entry.Description}",
            FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = ThemeBrush("TextBrush")
        };
        var header = new DockPanel { Children = { when, summary } };
        var body = new StackPanel { Opacity = entry.IsUndone ? 0.45 : 1, Children = { header } };
        if (entry.Details is { } details)
        {
            body.Children.Add(new TextBlock
            {
                Text = details, FontSize = 11, Margin = new(0, 2, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Foreground = ThemeBrush("MutedTextBrush")
            });
        }
        // The tooltip has three cases: an undone entry redoes, the current one is where the sound
        // is, and others go back.
        ToolTip.SetTip(body, entry.IsUndone ? "Undone. Click to redo up to here."
            : index == position ? "Where the sound is now" : "Click to go back to here");
        return body;
    }

    // Clicking any row travels to that version.
    private async Task JumpToHistoryAsync(int position)
    {
        // Clicking the version already current, or clicking while busy, does nothing.
        if (position == _session?.HistoryPosition || IsBusy) return;
        await MoveInTimeAsync(position);
    }

    private IBrush? ThemeBrush(string key)
        => this.TryFindResource(key, ActualThemeVariant, out var value) ? value as IBrush : null;

    // The Loops tool's settings line.
    private void InitLoops()
    {
        BeatsToggle.IsChecked = _settings.SnapToBeats;
        Waveform.ShowBeatGrid = _settings.SnapToBeats;
        // Each loop length becomes one radio button in the same group, checked when it matches the
        // saved length.
        foreach (var bars in LoopLengths)
        {
            var button = new RadioButton
            {
                Theme = (Avalonia.Styling.ControlTheme)this.FindResource("SegmentButton")!,
                GroupName = "LoopBars",
                Content = bars == 1 ? "1 bar" : $"{bars}", Tag = bars,
                IsChecked = bars == _settings.LoopBars
            };
            // foreach gives each handler its own bars value.
            button.Click += (_, _) =>
            {
                _settings.LoopBars = bars;
                _settings.Save();
                // Loops already found are found again at the new length.
                if (_foundLoops.Count > 0) FindLoops();
            };
            LoopBarsChoices.Children.Add(button);
        }
        // Any running analysis is cancelled when the window closes.
        Closed += (_, _) => _musicWork?.Cancel();
        ShowMusic();
    }

    // A new sound cancels the work for the old one and starts the analysis after a pause.
    private void RefreshMusic()
    {
        // Runs only when the session's audio object differs from the one last analysed, compared
        // by reference.
        if (_session is not { } session || ReferenceEquals(_musicOf, session.Audio)) return;
        _musicOf = session.Audio;
        _musicWork?.Cancel();
        Waveform.Grid = null;
        // The beat grid and found loops of the old sound are cleared at once, before the new
        // analysis.
        _foundLoops = Array.Empty<Lucent.Editor.Dsp.LoopCandidate>();
        // The timer is created once and reused across sounds.
        if (_musicTimer is null)
        {
            _musicTimer = new DispatcherTimer { Interval = MusicDelay };
            // The timer stops itself on each tick, so it fires once per restart.
            _musicTimer.Tick += async (_, _) => { _musicTimer.Stop(); await AnalyzeMusicAsync(); };
        }
        // Stopping and starting restarts the delay, so several changes in quick succession lead to
        // one analysis after MusicDelay.
        _musicTimer.Stop();
        _musicTimer.Start();
        ShowMusic();
    }

    // The analysis, only while it is of the sound on screen.
    private Lucent.Editor.Dsp.MusicAnalysis? CurrentMusic
        => _music is not null && ReferenceEquals(_musicFor, _session?.Audio) ? _music : null;
}
