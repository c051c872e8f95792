/*
 * Runs the Record window's song-recognition key panel, its closing and teardown, its event
 * handlers and its formatting helpers. ShowSongId mirrors _key into the key button and hint, and
 * saving or removing a key ends by calling OnOptionSwitch so the identify switch reflects the
 * change. Closing while recording cancels the close, asks unless _closeAnyway is set, stops the
 * recording, then closes again. Once the window has closed, TearDown stops the timer, closes the
 * input, and saves settings and disposes plug-ins on a background task.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Lucent.Editor.Plugins;
using Lucent.Mac.Audio;
using Lucent.Mac.Identification;
using Lucent.Recording;
using Lucent.Settings;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Lucent.Mac.Identification;

namespace Lucent.Mac;

/// <summary>
/// The Record window: pick an input, channels and format, name the recording and where
/// it goes, then just record — marks along the way become tracks in one file.
/// </summary>
public partial class RecordWindow : Window
{
    /// <summary>
    /// Shared brush that ShowProblem paints error text with.
    /// </summary>
    static readonly IBrush ClipBrush = new SolidColorBrush(Color.FromRgb(0xE5, 0x48, 0x4D));
    static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    // ----- The key song recognition looks its marks up with ---------------------------

    void ShowSongId()
    {
        // The same button both creates and edits the key, so its label only changes with whether a
        // key exists.
        KeyButton.Content = _key == null ? "SET UP" : "KEY";
        RemoveKeyButton.IsEnabled = _key != null;
        // Only the last four characters of the access key are shown, through Tail.
        IdentifyHint.Text = _key == null
            ? "With your own ACRCloud key (SET UP), Lucent looks up each track's song about 25 seconds in and names its mark after it. ACRCloud has a free trial; after that lookups are paid on your account."
            : $"Each track is looked up about 25 seconds in, and again a minute later if it isn't known, with your key ending {Tail(_key.AccessKey)} ({_key.CleanHost}).";
    }

    void OnKeyButton(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        KeyPanel.IsVisible = !KeyPanel.IsVisible;
        if (KeyPanel.IsVisible)
        {
            // Fields are filled only when the panel opens, and the secret is never written back
            // into its box.
            HostInput.Text = _key?.CleanHost ?? string.Empty;
            AccessKeyInput.Text = _key?.AccessKey ?? string.Empty;
            SecretInput.Text = string.Empty;
            HostInput.Focus();
        }
    }

    void OnSaveKey(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // An empty secret means "leave it as it is", so a key can be corrected without
        // fishing the secret out of the browser again.
        var secret = string.IsNullOrWhiteSpace(SecretInput.Text) ? _key?.AccessSecret ?? string.Empty : SecretInput.Text!;
        // The access key and secret are trimmed here, so stray spaces from pasting don't fail the
        // lookup.
        var key = new AcrCloudKey(HostInput.Text ?? string.Empty, (AccessKeyInput.Text ?? string.Empty).Trim(), secret.Trim());
        // A host with no dot, such as a bare project name, is rejected along with any incomplete
        // key.
        if (!key.IsComplete || !key.CleanHost.Contains('.', StringComparison.Ordinal))
        {
            ShowProblem("Fill in the host (like identify-eu-west-1.acrcloud.com), the access key, and the access secret from your ACRCloud project.");
            return;
        }
        // When the keychain save fails, the key is still assigned below, so it works in memory for
        // this window only.
        if (!SongIdAccount.Save(key))
            ShowProblem("The key couldn't be saved in the keychain. It's used until the window closes.");
        else
            ProblemText.IsVisible = false;

        _key = key;
        SecretInput.Text = string.Empty;
        KeyPanel.IsVisible = false;
        // Saving a key turns identification on, and OnOptionSwitch applies that as if the user had
        // flipped the switch.
        IdentifySwitch.IsChecked = true;
        OnOptionSwitch(sender, e);
    }

    void OnRemoveKey(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Clears both the stored key and the in-memory one, so identification has no key until a
        // new one is saved.
        SongIdAccount.Clear();
        _key = null;
        HostInput.Text = AccessKeyInput.Text = SecretInput.Text = string.Empty;
        KeyPanel.IsVisible = false;
        OnOptionSwitch(sender, e);
    }

    void OnOpenConsole(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => OpenUrl(AcrCloudConsole);

    /// <summary>
    /// For example "abcdef12" gives "ef12"; a text of four characters or fewer is returned whole.
    /// </summary>
    static string Tail(string text) => text.Length <= 4 ? text : text[^4..];

    void ShowProblem(string text)
    {
        ProblemText.Text = text;
        ProblemText.Foreground = ClipBrush;
        ProblemText.IsVisible = true;
    }

    // ----- Closing ---------------------------------------------------------------------

    void OnCloseButton(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => Close();

    // Closing while writing stops the recording properly first, so what's been recorded
    // is saved. Unless told to close anyway, it asks before stopping.
    async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        var recorder = _recorder;
        // Not recording: the close goes ahead untouched.
        if (recorder is not { IsRecording: true })
            return;
        // The close is cancelled before any await, because the event's outcome is fixed once the
        // handler first yields; Close is called again after stopping.
        e.Cancel = true;
        // A second close attempt during a stop is simply refused while the first one finishes.
        if (_stopping)
            return; // Already stopping.

        // The dialog defaults to No, so dismissing it keeps recording.
        if (!_closeAnyway && await MessageWindow.ShowAsync(this,
                "Stop recording and close? What's been recorded is saved.",
                "Record", MessageButtons.YesNo, MessageResult.No) != MessageResult.Yes)
            return;

        await StopRecordingAsync();
        // The recorder is no longer recording now, so this second close passes the check above.
        Close();
    }

    void TearDown()
    {
        _timer.Stop();
        // A preview window opened no input or plug-ins, so there is nothing more to release.
        if (_preview)
            return;

        CloseInput();

        // Off the UI thread: saving the settings and closing the plug-ins can take a
        // moment and should not hold the record window up while it closes.
        var slots = _chain.Clear();
        // Captured into locals so the background task doesn't read the window's fields after it
        // has closed.
        var settings = _settings;
        _ = Task.Run(() =>
        {
            // With no plug-ins the stored preset is cleared to null rather than saved empty.
            settings.Plugins = slots.Count > 0 ? PluginChain.ToPreset("Record", slots) : null;
            settings.Save();
            foreach (var slot in slots)
                slot.Host.Dispose();
        });
    }

    // ----- Handlers --------------------------------------------------------------------

    void OnTimerTick(object? sender, EventArgs e) => ShowProgress();

    async void OnStartRequested(object? sender, EventArgs e) => await OnOpenedAsync();

    void OnWindowClosed(object? sender, EventArgs e) => TearDown();

    void OnRecorderFailed(object? sender, Exception ex) =>
        Dispatcher.UIThread.Post(() => OnRecordingFailed(ex));

    async void OnRefreshInputs(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // Inputs are listed on the thread pool; the current input is then found again by its id,
        // or by the saved one if none was chosen.
        var inputs = await Task.Run(() => LiveInputs.List());
        _inputs = inputs;
        _input = LiveInputs.Find(_input?.Id ?? _settings.InputId, _inputs);
        await OpenInputAsync();
    }

    async void OnRescan(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await ScanAsync(true);

    void ShowScanProgress(double fraction) =>
        PluginHint.Text = $"Looking for VST3 plugins… {fraction:P0}";

    async void OnClearPlugins(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => await ClearPluginsAsync();

    // ----- Helpers ---------------------------------------------------------------------

    static string Kilohertz(int rate) =>
        (rate / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + " kHz";

    /// <summary>
    /// Hours are not wrapped at a day, so 26.5 hours shows as "26:30:00".
    /// </summary>
    static string Clock(TimeSpan time) => $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}";

    /// <summary>
    /// Thresholds are binary: 1L &lt;&lt; 30 bytes shows as "1.0 GB", anything below is whole
    /// megabytes, and a negative count is shown as 0 MB.
    /// </summary>
    static string Size(long bytes) => bytes switch
    {
        >= 1L << 40 => $"{bytes / (1024.0 * 1024 * 1024 * 1024):0.0} TB",
        >= 1L << 30 => $"{bytes / (1024.0 * 1024 * 1024):0.0} GB",
        _ => $"{Math.Max(0, bytes) / (1024.0 * 1024):0} MB",
    };

    /// <summary>
    /// From two hours up the value is in hours, so 7200 s is "2 hours" while 5400 s is "90
    /// minutes".
    /// </summary>
    static string Hours(double seconds) => seconds >= 7200
        ? $"{seconds / 3600:N0} hours"
        : $"{seconds / 60:N0} minutes";

    static void OpenUrl(string target)
    {
        try
        {
            // Runs the macOS open command with the target as a single argument, without a shell;
            // any failure to start it is ignored.
            var startInfo = new ProcessStartInfo("open") { UseShellExecute = false };
            startInfo.ArgumentList.Add(target);
            Process.Start(startInfo)?.Dispose();
        }
        catch (Exception) { }
    }

    long WindowNumber()
    {
        try
        {
            // Off macOS, or without a native window, the method falls through and returns 0.
            if (OperatingSystem.IsMacOS() && TryGetPlatformHandle() is Avalonia.Platform.IMacOSTopLevelPlatformHandle handle)
            {
                var window = handle.NSWindow;
                if (window != IntPtr.Zero)
                    return Interop.ObjC.Send(window, "windowNumber");
            }
        }
        catch (Exception) { /* A window number is a nicety, not a requirement. */ }

        return 0;
    }

    /// <summary>
    /// These lookups honour the current light or dark variant and return null when the key is
    /// missing or holds another type.
    /// </summary>
    Avalonia.Styling.ControlTheme? FindTheme(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var resource) ? resource as Avalonia.Styling.ControlTheme : null;

    Geometry? ThemeIcon(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var resource) ? resource as Geometry : null;

    IBrush? ThemeBrush(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var resource) ? resource as IBrush : null;
}
