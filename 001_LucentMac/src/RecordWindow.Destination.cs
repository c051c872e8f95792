/*
 * Decides where recordings go, what they are called and what happens once one is saved. The folder
 * comes from the settings, or a default when that setting is blank. RecordingNames.NextPath is
 * given the template and NameParts twice: once by ShowFolder, to preview the next file's name, and
 * once by NextTarget, to build the real target. Each switch, name or folder change is written to
 * _settings and saved at once, then the preview is redrawn. ShowRecording locks the format
 * controls while a file is being written, and ShowFinished keeps the saved recording for the Show
 * file and queue buttons.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Lucent.Mac.Editor;
using Lucent.Playlist;
using Lucent.Recording;
using Lucent.Settings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Lucent.Mac
{
    /// <summary>
    /// The recorder: this Mac's audio inputs, written to disk as a studio-quality file.
    /// </summary>
    public partial class RecordWindow : Window
    {
        /// <summary>
        /// A blank or whitespace-only folder setting means the built-in default, so an empty
        /// setting still gives a usable path.
        /// </summary>
        private string Folder
        {
            get
            {
                return string.IsNullOrWhiteSpace(_settings.Folder)
                    ? RecordingSettings.DefaultFolder
                    : _settings.Folder;
            }
        }

        /// <summary>
        /// An empty name box becomes "Recording", and a missing input becomes "Input", so the
        /// template always has every part to fill.
        /// </summary>
        private RecordingNameParts NameParts(DateTime started) => new RecordingNameParts(
            string.IsNullOrWhiteSpace(NameInput.Text) ? "Recording" : NameInput.Text,
            started,
            _settings.SampleRate,
            _settings.BitDepth,
            _input?.Name ?? "Input");
        private void InsertToken(string token)
        {
            int at = TemplateInput.CaretIndex;
            string text = TemplateInput.Text ?? string.Empty;
            // The caret is clamped into the text, so the Insert below can't go out of range.
            at = Math.Clamp(at, 0, text.Length);

            // A leading space keeps a token from running into the text typed before it.
            string insert = (at > 0 && text[at - 1] != ' ' ? " " : string.Empty) + token;

            // For example, with "Show" typed, the caret at 4 and the token "date", the text
            // becomes "Show date" and the caret moves to 9, just after the token.
            TemplateInput.Text = text.Insert(at, insert);
            TemplateInput.CaretIndex = at + insert.Length;
            TemplateInput.Focus();
        }

        private void OnNameChanged(object sender, TextChangedEventArgs e)
        {
            // Changes that arrive before the window is loaded and its timer exists are ignored, so
            // nothing is saved or previewed that early.
            if (!IsLoaded || _timer == null)
            {
                return;
            }

            _settings.Name = NameInput.Text ?? string.Empty;
            _settings.Template = TemplateInput.Text ?? string.Empty;
            _settings.Save();
            ShowFolder();
        }

        private void ShowFolder()
        {
            // Returns quietly when called before the named controls exist.
            if (FileNameText == null)
            {
                return;
            }

            FolderText.Text = Folder;
            ToolTip.SetTip(FolderText, Folder);

            // What the next file will be called, so what the template will give is visible
            // before anything is recorded.
            string next = RecordingNames.NextPath(
                Directory.Exists(Folder) ? Folder : Path.GetTempPath(),
                TemplateInput.Text ?? string.Empty,
                NameParts(DateTime.Now),
                ".wav");

            // While recording, the preview names the file that a split or the next take would get,
            // so it is marked "Next:".
            FileNameText.Text = (_recorder?.IsRecording == true ? "Next: " : string.Empty)
                + Path.GetFileName(next);

            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(Folder));
                // A path with no root gives -1, which leaves the hint empty.
                long free = root == null ? -1 : new DriveInfo(root).AvailableFreeSpace;

                // Math.Max keeps the divisor at least 1, so a zero byte rate can't divide by zero.
                SpaceHint.Text = free < 0
                    ? string.Empty
                    : Size(free) + " free there: room for about " + Hours(free / Math.Max(1.0, BytesPerSecond())) + " at this quality.";
            }
            catch (Exception)
            {
                // Any failure reading the drive just hides the hint rather than stopping the
                // preview.
                SpaceHint.Text = string.Empty;
            }
        }

        /// <summary>
        /// The Mac's own folder chooser, ending up as an ordinary path that the rest of Lucent
        /// already understands.
        /// </summary>
        private async void OnChooseFolder(object sender, RoutedEventArgs e)
        {
            try
            {
                IReadOnlyList<IStorageFolder> chosen = await StorageProvider.OpenFolderPickerAsync(
                    new FolderPickerOpenOptions
                    {
                        Title = "Choose where recordings are saved",
                        SuggestedStartLocation = Directory.Exists(Folder)
                            ? await StorageProvider.TryGetFolderFromPathAsync(Folder)
                            : null
                    });

                if (chosen.Count <= 0)
                {
                    return;
                }

                // A chosen folder with no local path is ignored, and the setting is left as it
                // was.
                string path = chosen[0].TryGetLocalPath();

                if (path != null)
                {
                    _settings.Folder = path;
                    _settings.Save();
                    ShowFolder();
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Write("Choosing where recordings go", ex);
            }
        }

        private void OnOptionSwitch(object sender, RoutedEventArgs e)
        {
            // All five switches are read and saved together on any one click, so the settings
            // always match every switch.
            _settings.KeepDryCopy = DrySwitch.IsChecked == true;
            _settings.DetectSongChanges = DetectSwitch.IsChecked == true;
            _settings.WriteCueSheet = CueSwitch.IsChecked == true;
            _settings.AddToLibrary = LibrarySwitch.IsChecked == true;
            _settings.IdentifySongs = IdentifySwitch.IsChecked == true;
            _settings.Save();

            // Song-change detection is only handed to a recorder that isn't recording, so a
            // running take keeps the detection it started with.
            if (_recorder is { IsRecording: false } r)
            {
                r.DetectSongChanges = _settings.DetectSongChanges;
            }
            if (_recorder is { } r2)
            {
                // The identifier is replaced even mid-recording; MakeIdentifier gives null when
                // identifying is off or the key is incomplete.
                r2.Identifier = MakeIdentifier();
            }
            ShowSongId();
            ShowFormat();
        }

        private async void OnRecord(object sender, RoutedEventArgs e)
        {
            await ToggleRecordingAsync();
        }

        private RecordingTarget NextTarget()
        {
            string path = RecordingNames.NextPath(
                Folder,
                TemplateInput.Text ?? string.Empty,
                NameParts(DateTime.Now),
                ".wav");

            // A dry-copy path is only made when that option is on; otherwise null is passed.
            return new RecordingTarget(
                path,
                Path.GetFileNameWithoutExtension(path),
                _settings.KeepDryCopy ? RecordingNames.DryPath(path) : null,
                _settings.WriteCueSheet);
        }

        private async void OnSplit(object sender, RoutedEventArgs e)
        {
            await SplitAsync();
        }

        private void OnMark(object sender, RoutedEventArgs e)
        {
            _recorder?.MarkTrack();
        }

        private void ShowRecording(bool recording)
        {
            RecordText.Text = recording ? "Stop" : "Record";
            ToolTip.SetTip(RecordButton, recording ? "Stop recording and save the file (R)" : "Start recording (R)");
            MarkButton.IsEnabled = recording;
            SplitButton.IsEnabled = recording;

            // The name, template, library and identify controls aren't in this list, so they stay
            // usable while recording.
            foreach (Control control in new Control[] { InputButton, ChannelsButton, RatePanel, BitsPanel, DrySwitch, FolderButton, DetectSwitch, CueSwitch })
            {
                control.IsEnabled = !recording;
            }

            // Stopping doesn't bring these buttons back; ShowFinished does, once there is a saved
            // file.
            if (recording)
            {
                ShowFileButton.IsVisible = false;
                QueueButton.IsVisible = false;
            }

            ShowFolder();
        }

        private void ShowFinished(FinishedRecording? finished)
        {
            // Stored even when null, so an earlier recording is forgotten and the buttons below
            // act on nothing.
            _finished = finished;

            if (finished == null)
            {
                return;
            }

            AddToLibrary(finished);

            int tracks = finished.Tracks.Count;
            // For example, three tracks end the line with ", 3 tracks.", while one track ends it
            // with ".".
            StatusText.Text = "Saved " + Path.GetFileName(finished.Path) + ": "
                + TimeFormat.Format(finished.Duration)
                + (tracks > 1 ? $", {tracks} tracks." : ".");

            ShowFileButton.IsVisible = true;
            QueueButton.IsVisible = true;
        }

        private void AddToLibrary(FinishedRecording finished)
        {
            if (!_settings.AddToLibrary)
            {
                return;
            }

            MainWindow? main = AudioTools.MainWindow;
            main?.AddRecordingToLibrary(finished.Path);
        }

        private void OnRecordingFailed(Exception ex)
        {
            // The controls are unlocked first, so the window is usable again after the error.
            ShowRecording(false);
            ShowProblem("Recording stopped: " + ex.Message + " What was recorded up to then is saved.");
        }

        private void OnShowFile(object sender, RoutedEventArgs e)
        {
            FinishedRecording? finished = _finished;

            if (finished == null)
            {
                return;
            }

            try
            {
                // The macOS open command with -R shows the file in Finder; ArgumentList passes the
                // path as one argument, spaces and all.
                ProcessStartInfo start = new ProcessStartInfo("open") { UseShellExecute = false };
                start.ArgumentList.Add("-R");
                start.ArgumentList.Add(finished.Path);
                Process.Start(start)?.Dispose();
            }
            catch (Exception)
            {
            }
        }

        private void OnAddToQueue(object sender, RoutedEventArgs e)
        {
            FinishedRecording? finished = _finished;

            if (finished == null)
            {
                return;
            }

            MainWindow? main = AudioTools.MainWindow;

            // The file is checked again, since it may have been moved or deleted after it was
            // saved.
            if (main != null && File.Exists(finished.Path))
            {
                main.AddToQueue(new Track[] { Track.FromFile(finished.Path) });
                StatusText.Text = Path.GetFileName(finished.Path) + " is in the queue.";
            }
        }
    }
}
