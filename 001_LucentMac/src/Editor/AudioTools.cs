using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Lucent.Audio;
using Lucent.Library;
using Lucent.Mac.Audio;
using Lucent.Mac.Interop;
using Lucent.Mac.Windows;
using Lucent.Settings;
using Lucent.Video;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Lucent.Mac.Editor;

// The editing, recording and converting tools: editor windows (one per file), the recorder,
// the converter windows, and the menu that opens them.
public static class AudioTools
{
    // One recorder at a time — a second Record click brings the first forward.
    private static RecordWindow? _recorder;

    // Set while closing waits for busy windows to stop; the last one to stop closes the owner.
    private static Window? _closeWhenIdle;
    /// <summary>
    /// Set just before the owner is closed from code, so the next Closing on that owner passes once
    /// without asking again.
    /// </summary>
    private static Window? _closeApproved;
    /// <summary>
    /// The player's Activated handler is attached on the first docked editor only; later editors
    /// are covered by the same handler.
    /// </summary>
    private static bool _keptInFront;

    /// <summary>
    /// A different file is now the one loaded into the main window.
    /// </summary>
    public static event EventHandler? MainPlayerChanged;

    /// <summary>
    /// Files were changed behind the editors' backs.
    /// </summary>
    public static event EventHandler<TagsSavedEventArgs>? FilesReplaced;

    /// <summary>
    /// Raised with a null sender because the class is static; handlers can't tell which window
    /// caused it.
    /// </summary>
    internal static void NotifyMainPlayerChanged() =>
        MainPlayerChanged?.Invoke(null, EventArgs.Empty);

    /// <summary>
    /// A start or a stop in any editor window — the menu's Play item asks again.
    /// </summary>
    public static event EventHandler? EditorPlayingChanged;

    /// <summary>
    /// The editor windows open right now, newest last.
    /// </summary>
    public static IReadOnlyList<EditorWindow> OpenEditors => Editors;

    /// <summary>
    /// Whether any editor is playing.
    /// </summary>
    public static bool IsEditorPlaying => Editors.Any(editor => editor.IsPlaying);

    internal static void NotifyEditorPlayingChanged() => EditorPlayingChanged?.Invoke(null, EventArgs.Empty);

    /// <summary>
    /// Stops playback in every open editor.
    /// </summary>
    public static void StopEditors()
    {
        // Iterates a copy, since stopping can raise events whose handlers may change the editor
        // list.
        foreach (var editor in Editors.ToList()) editor.StopPlaying();
    }

    /// <summary>
    /// Raises <see cref="FilesReplaced"/> for files changed behind some editors' backs.
    /// </summary>
    internal static void NotifyFilesReplaced(IReadOnlyList<string> paths)
    {
        // An empty list raises nothing, so listeners never see a change with no paths.
        if (paths.Count > 0) FilesReplaced?.Invoke(null, new TagsSavedEventArgs(paths));
    }

    internal static MainWindow? MainWindow =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
        ?.MainWindow as MainWindow;

    /// <summary>
    /// Open the editor on a file. A file already open brings its window forward; otherwise an
    /// editor that can open another file (an empty one first) takes it, or a new window opens.
    /// </summary>
    public static async void OpenEditor(Window owner, AudioPlayer player, string path)
    {
        if (!File.Exists(path))
        {
            _ = MessageWindow.ShowAsync(
                owner,
                "\"" + Path.GetFileName(path) + "\" can't be found. It may have been moved or deleted.",
                "Video and audio editor");
            return;
        }
        // Empty editors are skipped because their path is empty and would never match anyway.
        var existing = Editors.FirstOrDefault(editor => !editor.IsEmpty && SamePath(editor.FilePath, path));
        if (existing is not null)
        {
            BringForward(existing);
            return;
        }
        // An empty editor is preferred, so a file opened with nothing to replace doesn't take over
        // an editor already showing another file.
        var unused = Editors.FirstOrDefault(editor => editor.IsEmpty && editor.CanOpenAnother)
            ?? Editors.FirstOrDefault(editor => editor.CanOpenAnother);
        if (unused is not null)
        {
            // The window comes forward before the load starts, so it shows while the file is still
            // being read.
            BringForward(unused);
            await unused.OpenAsync(path);
            return;
        }
        NewEditor(owner, player, path);
    }

    /// <summary>
    /// Bring the newest editor forward, or open an empty one.
    /// </summary>
    public static void ShowEditor(Window owner, AudioPlayer player)
    {
        var open = Editors.LastOrDefault();
        if (open is not null)
        {
            BringForward(open);
        }
        else
        {
            NewEditor(owner, player, null);
        }
    }

    /// <summary>
    /// Opens an empty editor when none is open and the settings ask for one at start.
    /// </summary>
    public static void ReopenEditor(Window owner, AudioPlayer player)
    {
        if (Editors.Count == 0 && EditorSettings.Load().OpenAtStart)
        {
            NewEditor(owner, player, null);
        }
    }

    private static void BringForward(Window window)
    {
        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }
        window.Activate();
    }

    private static void NewEditor(Window owner, AudioPlayer player, string? path)
    {
        // Watched before the window exists, so closing the owner is guarded from the moment the
        // editor shows.
        Watch(owner);
        EditorWindow window = new(path ?? string.Empty, player);
        // Added before docking, because Dock counts the list to tell the first editor from later
        // ones.
        Editors.Add(window);
        Dock(window);
        // On close, the menu's Play state is refreshed and a pending close-when-idle may now
        // finish.
        window.Closed += (_, _) =>
        {
            Editors.Remove(window);
            NotifyEditorPlayingChanged();
            QuitIfIdle();
        };
        window.Show(owner);
    }

    /// <summary>
    /// Place a new editor window. A single editor takes its remembered size and position when
    /// that still shows on a screen; otherwise the first one docks beside the main window and
    /// later ones join its snapping.
    /// </summary>
    private static void Dock(EditorWindow window)
    {
        var main = MainWindow;
        if (main is null) return;
        KeepInFrontOfPlayer(main);
        var saved = EditorSettings.Load();
        // The saved offsets are relative to the main window's top-left, so a saved offset of (20,
        // 30) with the player at (100, 200) places the editor at (120, 230).
        if (Editors.Count == 1 && main.WindowState == WindowState.Normal && saved is not null &&
            saved.WindowOffsetX.HasValue && saved.WindowOffsetY.HasValue &&
            saved.WindowWidth is { } width && width >= window.MinWidth &&
            saved.WindowHeight is { } height && height >= window.MinHeight &&
            IsOnScreen(main, new Rect(
                Placement.Left(main) + saved.WindowOffsetX.Value,
                Placement.Top(main) + saved.WindowOffsetY.Value,
                width, height)))
        {
            // Joins snapping before placing, so the saved spot is kept rather than docked beside
            // the player.
            main.AddToSnapping(window);
            Placement.Place(
                window, Placement.Left(main) + saved.WindowOffsetX.Value,
                Placement.Top(main) + saved.WindowOffsetY.Value, width, height);
        }
        else if (Editors.Count == 1)
        {
            main.DockNewWindow(window);
        }
        else
        {
            main.AddToSnapping(window);
        }
    }

    // Whenever the player is activated, the visible, non-minimized editors are ordered in front
    // of it again so they don't end up buried behind it.
    private static void KeepInFrontOfPlayer(Window main)
    {
        // Guarded by a flag so one handler is attached in total, however many editors open.
        if (_keptInFront) return;
        _keptInFront = true;
        main.Activated += (_, _) =>
        {
            // Hidden or minimized editors are left alone so activating the player doesn't show
            // them again.
            foreach (var editor in Editors.Where(editor => editor.IsVisible && editor.WindowState != WindowState.Minimized))
            {
                if (editor.TryGetPlatformHandle() is IMacOSTopLevelPlatformHandle handle &&
                    handle.NSWindow != IntPtr.Zero)
                {
                    // Ordering each window front without activating it keeps keyboard focus on the
                    // player.
                    ObjC.SendVoid(handle.NSWindow, "orderFront:", IntPtr.Zero);
                }
            }
        };
    }

    // A saved spot counts as on screen only while enough of its title bar strip is visible.
    private static bool IsOnScreen(Window main, Rect bounds)
    {
        // Only a 40-pixel strip at the top is checked, so a window whose title bar is off screen
        // counts as lost even if its body shows.
        var overlap = Placement.VirtualScreen(main).Intersect(
            new Rect(bounds.X, bounds.Y, bounds.Width, 40));
        // For example, a strip overlapping the screen by 100 by 20 pixels or more counts as on
        // screen.
        return overlap.Width >= 100 && overlap.Height >= 20;
    }

    /// <summary>
    /// Opens the Record window; if it is already open, brings it forward.
    /// </summary>
    public static void OpenRecorder(Window owner, AudioPlayer player, AppSettings settings)
    {
        // Only one recorder exists at a time; it is cleared when that window closes.
        if (_recorder is RecordWindow open)
        {
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            open.Activate();
            return;
        }
        // Watched before showing, so the owner's close asks first while the recorder is busy.
        Watch(owner);
        RecordWindow recorder = new(player, settings);
        _recorder = recorder;
        MainWindow?.AddToSnapping(recorder);
        recorder.Closed += (_, _) =>
        {
            _recorder = null;
            QuitIfIdle();
        };
        recorder.Show(owner);
    }

    /// <summary>
    /// Drops a pending close-when-idle.
    /// </summary>
    internal static void CancelQuit() => _closeWhenIdle = null;

    /// <summary>
    /// Lets the user choose a sound or video file and opens it in the editor.
    /// </summary>
    public static async void ChooseFileToEdit(Window owner, AudioPlayer player)
    {
        var chosen = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose a sound or video to edit",
            FileTypeFilter = FileTypes(videos: true),
        });
        if (chosen.Count > 0 && chosen[0].TryGetLocalPath() is { } path)
        {
            OpenEditor(owner, player, path);
        }
    }

    /// <summary>
    /// Opens the converter on the given sounds that exist.
    /// </summary>
    public static void Convert(Window owner, AppSettings settings, IReadOnlyList<string> paths)
    {
        // Missing paths are dropped and duplicates differing only in case are merged before
        // opening.
        var files = paths.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (files.Count == 0)
        {
            _ = MessageWindow.ShowAsync(
                owner,
                paths.Count == 0
                    ? "Choose one or more sounds to convert first."
                    : "Those sounds can't be found. They may have been moved or deleted.",
                "Convert");
            return;
        }
        Watch(owner);

        var window = ExportWindow.ShowConverter(owner, files, settings);
        // Tracked so the owner's close can wait for a running conversion.
        Converters.Add(window);
        window.Closed += (_, _) =>
        {
            Converters.Remove(window);
            QuitIfIdle();
        };
    }

    /// <summary>
    /// Lets the user choose one or more sounds and opens the converter on them.
    /// </summary>
    public static async void ChooseFilesToConvert(Window owner, AppSettings settings)
    {
        var chosen = await owner.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Choose sounds to convert",
            AllowMultiple = true,
            FileTypeFilter = FileTypes(),
        });
        // Picks without a local path are skipped.
        var paths = chosen.Select(file => file.TryGetLocalPath()).OfType<string>().ToList();
        if (paths.Count > 0) Convert(owner, settings, paths);
    }

    /// <summary>
    /// The tools menu. The file playing now is named in the Edit item.
    /// </summary>
    /// <param name="target">The control for the menu to hang under.</param>
    public static void ShowMenu(Control target, Window owner, AudioPlayer player, AppSettings settings)
    {
        var currentPath = player.CurrentPath;
        // The edit and convert items are enabled only when the playing file still exists on disk.
        var editable = currentPath is not null && File.Exists(currentPath);
        var name = editable ? " (" + Path.GetFileNameWithoutExtension(currentPath) + ")" : string.Empty;
        var menu = new ContextMenu
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            Items =
            {
                Item("Record from an audio interface…", true, () => OpenRecorder(owner, player, settings)),
                new Separator(),
                Item("Open the video and audio editor", true, () => ShowEditor(owner, player)),
                Item("Edit what's playing" + name, editable,
                    () => OpenEditor(owner, player, currentPath!)),
                Item("Convert the sound that's playing…", editable,
                    () => Convert(owner, settings, [currentPath!])),
                new Separator(),
                Item("Choose a sound or video to edit…", true,
                    () => ChooseFileToEdit(owner, player)),
                Item("Choose sounds to convert…", true,
                    () => ChooseFilesToConvert(owner, settings)),
            },
        };
        menu.Closed += (_, _) =>
        {
            // A toggle button that opened the menu is unchecked again when the menu closes by any
            // means.
            if (target is ToggleButton toggle) toggle.IsChecked = false;
        };
        menu.Open(target);
    }

    private static MenuItem Item(string header, bool enabled, Action action)
    {
        var item = new MenuItem { Header = header, IsEnabled = enabled };
        item.Click += (_, _) => action();
        return item;
    }

    private static List<FilePickerFileType> FileTypes(bool videos = false)
    {
        return
        [
            new FilePickerFileType(videos ? "Music and video files" : "Music files")
            {
                // Extensions are merged without regard to case and turned into patterns, so ".mp3"
                // becomes "*.mp3".
                Patterns = AudioReaderFactory.SupportedExtensions
                    .Concat(videos ? Mp4Cutter.Extensions : Enumerable.Empty<string>())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(ext => "*" + ext).ToList(),
            },
            new FilePickerFileType("All files") { Patterns = ["*"] },
        ];
    }

    /// <summary>
    /// Paths are compared in full form and without regard to case; an empty path never matches
    /// anything.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        a.Length > 0 && b.Length > 0 &&
        string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    // Each owner window is watched once: closing it while editors have unsaved edits, or while
    // an editor, a converter or the recorder is busy, is held back and asked about first.
    private static readonly List<EditorWindow> Editors = [];
    private static readonly List<ExportWindow> Converters = [];
    private static readonly HashSet<Window> WatchedOwners = [];
    private static void Watch(Window owner)
    {
        if (WatchedOwners.Add(owner))
        {
            owner.Closing += OnOwnerClosing;
            // Forgetting the owner once it is closed lets it be watched again later.
            owner.Closed += (_, _) => WatchedOwners.Remove(owner);
        }
    }

    private static void OnOwnerClosing(object? sender, WindowClosingEventArgs e)
    {
        // A close another handler already cancelled is left alone.
        if (sender is not Window owner || e.Cancel) return;
        // A close this class approved itself passes once, and the approval is used up.
        if (ReferenceEquals(_closeApproved, owner))
        {
            _closeApproved = null;
            return;
        }
        // Busy editors are left out of the unsaved list; they are handled by the stop question
        // instead.
        var unsaved = Editors.Where(editor => !editor.IsBusy && editor.NeedsCloseConfirmation).ToList();
        var busyEditors = Editors.Where(editor => editor.IsBusy).ToList();
        var busyConverters = Converters.Where(converter => converter.IsRunning).ToList();
        if (unsaved.Count == 0 && busyEditors.Count == 0 && busyConverters.Count == 0 &&
            _recorder is not { IsBusy: true }) return;
        // The close is always held back here; the questions run later, after this handler returns.
        e.Cancel = true;
        // While waiting for busy work to stop, further close attempts are held back without asking
        // again.
        if (_closeWhenIdle is not null) return;
        Avalonia.Threading.Dispatcher.UIThread.Post(
            async () => await AskBeforeClosingAsync(owner, unsaved));
    }

    /// <summary>
    /// Each unsaved editor is asked in turn; a single refusal ends the whole close.
    /// </summary>
    private static async Task AskBeforeClosingAsync(Window owner, IReadOnlyList<EditorWindow> unsaved)
    {
        foreach (var editor in unsaved)
        {
            if (!await editor.ConfirmCloseAsync())
            {
                _closeWhenIdle = null;
                return;
            }
        }

        // Once every editor with unsaved edits has agreed, ask whether to stop whatever is
        // still busy; Yes stops everything and closes when idle.
        var busyEditors = Editors.Where(editor => editor.IsBusy).ToList();
        var busyConverters = Converters.Where(converter => converter.IsRunning).ToList();
        // Busy work is counted again because it can have finished while the questions were open.
        var recording = _recorder is { IsBusy: true };
        if (busyEditors.Count == 0 && busyConverters.Count == 0 && !recording)
        {
            _closeApproved = owner;
            owner.Close();
            return;
        }
        // Only one kind of work is named, recording first, then converting, then the editor.
        var work = recording ? "still recording" :
            busyConverters.Count > 0 ? "still converting" : "still working in the editor";
        if (await MessageWindow.ShowAsync(
                owner, "Lucent is " + work + ". Stop and close Lucent?",
                "Lucent", MessageButtons.YesNo, MessageResult.No) != MessageResult.Yes) return;
        // Set before stopping, so the windows closing below can finish the close from their
        // handlers.
        _closeWhenIdle = owner;
        foreach (var window in busyEditors.Cast<Window>().Concat(busyConverters)) window.Close();
        _recorder?.StopAndClose();
        // Called directly in case nothing was still busy, so no close handler will run.
        QuitIfIdle();
    }

    private static void QuitIfIdle()
    {
        if (_closeWhenIdle is { } owner &&
            !Editors.Any(editor => editor.IsBusy) &&
            !Converters.Any(converter => converter.IsRunning) &&
            _recorder is not { IsBusy: true })
        {
            _closeWhenIdle = null;
            // Posted rather than called, so the owner isn't closed from inside another window's
            // close handler.
            Avalonia.Threading.Dispatcher.UIThread.Post(owner.Close);
        }
    }
}
