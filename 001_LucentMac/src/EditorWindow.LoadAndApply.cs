/*
 * Moves through the edit history, opens a file into a new EditSession, measures the sound, and
 * applies effects chosen in popups. Undo, redo and measuring run their work on a background task
 * through RunBusyAsync, and they update the window only when it reports the work done. Loading
 * instead creates its own cancellation source in _busy and shows a loading panel. It replaces
 * _session, _path and _info only after decoding and session creation succeed, so a failed or
 * cancelled open leaves any earlier sound in place. The apply handlers close their popup, and some
 * first check that the effect would change anything, before handing the effect to ApplyAsync.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Lucent.Editor;
using Lucent.Editor.Dsp;
using Lucent.Editor.Effects;
using Lucent.Video;

namespace Lucent.Mac
{
    public partial class EditorWindow : Window
    {
        /*
         * HISTORY
         * -------
         * Every change to the sound is a step in _session.History. Undoing and redoing
         * move the cursor along that list.
         */

        /// <summary>
        /// Moves the history cursor to a step.
        /// </summary>
        private async Task MoveInTimeAsync(int position)
        {
            var session = _session;
            // Does nothing when no sound is open, when the cursor is already at the target, or
            // while another job is running.
            if (session is null || position == session.HistoryPosition || IsBusy)
                return;

            // The count is the distance from the cursor to the target: going from step 5 to step 2
            // gives "Undoing 3 steps…", and going to step 4 gives "Undoing 1 step…".
            var count = Math.Abs(position - session.HistoryPosition);
            var steps = position < session.HistoryPosition ? "Undoing" : "Redoing";
            var changed = (FrameRange?)null;
            var done = await RunBusyAsync($"{steps} {count} step{(count == 1 ? string.Empty : "s")}…", async (progress, cancel) =>
            {
                // JumpTo runs on the thread pool, and the range it returns is kept so it can be
                // selected after the await.
                changed = await Task.Run(() => session.JumpTo(position), cancel);
            });

            // If RunBusyAsync does not report the work as done, the window is left as it is.
            if (!done)
                return;

            // The sound changed either way, so it is shown again, with the part that
            // changed selected.
            ShowAudio();
            // A null or empty range leaves the current selection as it is.
            if (changed is { IsEmpty: false } was)
                Waveform.Selection = was;
            // After the jump, HistoryPosition indexes the step that is now current, so that step's
            // description is shown.
            ShowStatus($"Now at: {session.History[session.HistoryPosition].Description}.");
        }

        /*
         * Opening the sound the window edits.
         */
        private async Task LoadCoreAsync(string path)
        {
            // Both of these are read before _session is replaced. The earlier rate and channel
            // count are used only when fitChain is set, so the default value used for a first open
            // is never read.
            var hadSound = _session is not null;
            var previous = _session is { } old
                ? (SampleRate: old.Audio.SampleRate, Channels: old.Audio.ChannelCount)
                : default;
            var fitChain = false;

            // Loading manages _busy itself, not through RunBusyAsync, and the finally block
            // disposes it and clears it.
            _busy = new CancellationTokenSource();

            SetEditingEnabled(false);
            EmptyPanel.IsVisible = false;
            LoadingText.Text = "Opening the sound…";
            LoadingProgress.Value = 0;
            LoadingPanel.IsVisible = true;

            // The Progress is created on the UI thread, so reports from the background loader
            // update the progress bar there.
            var progress = new Progress<double>(value => LoadingProgress.Value = value);
            string? failure = null;
            var cancelled = false;
            try
            {
                var token = _busy.Token;
                // The background lambda sets this, and it is read after the await.
                VideoEdit? video = null;

                var (audio, info, mixedDown) = await Task.Run(() =>
                {
                    // A cancel requested before the task starts stops the load before any
                    // decoding.
                    token.ThrowIfCancellationRequested();
                    // The editable-video test runs before the general video test, so a file that
                    // passes both is loaded, not rejected.
                    if (VideoEdit.IsEditableVideo(path))
                    {
                        var decoded = VideoEdit.Load(path, progress, token);
                        video = decoded.Video;
                        return (decoded.Buffer, decoded.Info, decoded.WasStereo);
                    }
                    // A video that failed the editable test ends up here. Its AudioFileException
                    // message reaches the user through the catch below.
                    if (VideoFiles.IsVideo(path))
                        throw new AudioFileException("The editor cuts MP4, M4V and MOV videos. Other kinds of video can't be edited yet.");
                    return AudioFileLoader.Load(path, progress, token);
                });

                LoadingText.Text = "Drawing the waveform…";
                // The session is built off the UI thread.
                var session = await Task.Run(() => new EditSession(audio));
                // JoinFrames is worked out from the new sound's sample rate.
                session.JoinFrames = JoinFrames(audio.SampleRate);

                // Only a sound being swapped for another is forgotten.
                if (hadSound)
                    ForgetSound();

                // Window state changes only from here on, once decoding and session creation have
                // both succeeded.
                _path    = path;
                ShowFileName();
                _session = session;
                _info    = info;

                if (video is not null)
                    OpenVideo(video);

                if (hadSound)
                {
                    // The chain is refitted only when a sound is swapped for another, and only
                    // after editing is enabled again further down.
                    fitChain = true;
                    ShowAudio();
                }

                // The main waveform and the overview share the same peaks.
                Waveform.Peaks   = session.Peaks;
                Overview.Peaks   = session.Peaks;

                LoadingPanel.IsVisible = false;

                // A video gets the cutting hint first. Otherwise a mixed-down file gets the stereo
                // notice, and any other file gets the general hint.
                ShowStatus((video is not null)
                    ? "Select part of the video, then Delete cuts it out or Trim keeps only it. Saving copies the pictures and sound as they are, without re-encoding."
                    : mixedDown
                    ? $"This file has {info.Channels} channels; the editor mixes them down to stereo, so saving makes a stereo file."
                    : "Drag across the waveform to select part of it, or right-click it for what you can do. Scrolling zooms, Shift+scroll moves along.");
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
            }
            catch (Exception exception)
            {
                // AudioFileException messages are shown with only the platform name changed, and
                // any other exception is wrapped in a general sentence.
                string message = (exception is AudioFileException)
                    ? exception.Message.Replace("Windows can't decode", "macOS can't decode")
                    : $"The file couldn't be opened. ({exception.Message})";

                failure = message;
            }
            finally
            {
                _busy.Dispose();
                _busy = null;
            }

            // The message is awaited before the close decision, so it is seen before the window
            // can close.
            if (failure is not null)
                await MessageWindow.ShowAsync(this, failure, "Video and audio editor", MessageButtons.Ok, MessageResult.None);

            // The window closes if a close was asked for while busy. It also closes if a failed or
            // cancelled open leaves no sound in a window that did not start empty; a window that
            // started empty shows its empty panel instead.
            if (_closeWhenIdle || ((failure is not null || cancelled) && _session is null && !_startedEmpty))
            {
                Close();
                return;
            }

            LoadingPanel.IsVisible = false;

            // When a load fails over an existing sound, _session still holds that sound, so
            // editing is turned back on for it.
            if (_session is null)
                ShowEmpty();
            else
            {
                SetEditingEnabled(true);
                UpdateSelectionInfo();
                UpdateHistory();
                RefreshMusic();

                // The effect chain was set up for the sound that was swapped out.
                if (fitChain)
                    await FitChainToSoundAsync(previous.SampleRate, previous.Channels);
            }
        }

        private async void AnalyzeButtonClick(object? sender = null, RoutedEventArgs? e = null)
        {
            if (_session is not { } session)
                return;

            var audio = session.Audio;
            // With no selection, the whole sound from frame 0 is measured.
            var range = Selection.IsEmpty ? new FrameRange(0, audio.Frames) : Selection;

            AudioStats? stats    = null;
            double[]?   spectrum = null;

            var done = await RunBusyAsync("Measuring…", async (progress, cancel) =>
            {
                await Task.Run(() =>
                {
                    // Measuring is 0 to 0.9 of the progress; the rest covers the spectrum pass.
                    stats    = AudioAnalysis.Measure(audio, range, value => progress.Report(value * 0.9), cancel);
                    // Cancellation is checked between the two passes, so a cancel made during
                    // measuring skips the spectrum.
                    cancel.ThrowIfCancellationRequested();
                    spectrum = AudioAnalysis.AverageSpectrum(audio, range, 8192, 600);
                }, cancel);
            });

            // Nothing is shown unless the measuring pass produced figures.
            if (!done || stats is null)
                return;

            // The measured range is kept alongside the figures shown.
            _analysisRange = range;
            // The heading says "the whole sound" only when the range starts at frame 0 and covers
            // every frame.
            var whole = range.Start == 0 && range.Length == audio.Frames;
            AnalysisHeading.Text = whole
                ? "The whole sound  ·  " + Format(audio.Frames)
                : "The selection  ·  " + Format(range.Start) + " – " + Format(range.End);
            AnalysisText.Text = Describe(stats, audio.ChannelCount);
            AnalysisSpectrum.SampleRate = audio.SampleRate;
            AnalysisSpectrum.Spectrum   = spectrum;
            // The clipping button is enabled only when at least one sample clipped.
            ShowClippingButton.IsEnabled = stats.ClippedSamples > 0;
            ShowStatus("Measured. The figures are for the original audio, before the listening volume.");
            AnalysisPopup.IsOpen = true;
        }

        private async void ClickRemovalApplyButtonClick(object? sender = null, RoutedEventArgs? e = null)
        {
            ClickPopup.IsOpen = false;
            // The sensitivity is saved to the settings before the effect is applied.
            _settings.ClickSensitivity = ClickSlider.Value;
            _settings.Save();

            await ApplyAsync(new ClickRemovalEffect(ClickSlider.Value), null, null, false);
        }

        private async void DynamicsApplyButtonClick(object? sender = null, RoutedEventArgs? e = null)
        {
            DynamicsPopup.IsOpen = false;

            // The limiter is used unless DynamicsIsLimiter is false.
            IAudioEffect effect = _settings.DynamicsIsLimiter is false
                ? new CompressorEffect(_settings.Compressor)
                : new LimiterEffect(_settings.Limiter);

            await ApplyAsync(effect, null, null, false);
        }

        private async void EqualizerApplyButtonClick(object? sender = null, RoutedEventArgs? e = null)
        {
            EqPopup.IsOpen = false;
            // When no band is active, the handler stops with a status message, and the popup is
            // already closed.
            if (!_settings.EqBands.Any(band => band.IsActive))
            {
                ShowStatus("Every band is flat or off, so the equalizer wouldn't change anything.");
                return;
            }

            await ApplyAsync(new EqualizerEffect(_settings.EqBands), null, null, false);
        }

        private async void GainApplyButtonClick(object? sender = null, RoutedEventArgs? e = null)
        {
            GainPopup.IsOpen = false;
            // A gain within ±0.01 counts as no change, so it returns without any message. For
            // example, 0.005 is skipped.
            if (Math.Abs(GainSlider.Value) <= 0.01)
                return;

            await ApplyAsync(new GainEffect(GainSlider.Value), null, null, false);
        }

        private async void NoiseApplyButtonClick(object? sender = null, RoutedEventArgs? e = null)
        {
            // Without a noise profile, the handler returns before closing the popup.
            if (_noiseProfile is not { } profile)
                return;

            NoisePopup.IsOpen = false;
            _settings.NoiseReductionDb   = NoiseAmountSlider.Value;
            _settings.NoiseSensitivityDb = NoiseSensitivitySlider.Value;
            _settings.Save();

            await ApplyAsync(new NoiseReductionEffect(profile, NoiseAmountSlider.Value, NoiseSensitivitySlider.Value), null, null, false);
        }

        private async void PitchApplyButtonClick(object? sender = null, RoutedEventArgs? e = null)
        {
            PitchPopup.IsOpen = false;

            // The value is rounded to one decimal place, and only a result of 0.0 is skipped. For
            // example, 0.04 becomes 0.0 and does nothing, while 0.06 becomes 0.1 and is applied.
            var semitones = Math.Round(PitchSlider.Value, 1);
            if (Math.Abs(semitones) < 0.05)
                return;

            // Only a checked box keeps the speed; an unchecked box or a null value does not.
            await ApplyAsync(new PitchEffect(semitones, KeepSpeedChoice.IsChecked == true), null, null, false);
        }
    }
}
