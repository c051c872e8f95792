/*
 * Asynchronous editing commands for the editor window. Each command reads the current session once
 * and runs the heavy work on a thread-pool task, usually through RunBusyAsync, which supplies
 * progress and a cancellation token. Only when RunBusyAsync returns true does the command refresh
 * the waveform, set the selection and post a status line. Cut and Delete copy the selection, then
 * silence the span or remove it, depending on whether a single channel is selected. Music analysis
 * stores its result in shared fields only if the analyzed audio is still the session's audio.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Lucent.Editor;
using Lucent.Editor.Dsp;
using Lucent.Editor.Effects;

namespace Lucent.Mac;

public partial class EditorWindow : Window {
    /// <summary>
    /// Adds a picked folder to the plugin catalog and saves it, then rescans; the browser opens at
    /// `under` only if the scan returns true.
    /// </summary>
    public async Task MixInAsync(Control under) {
        var catalog = _catalog;
        if (catalog == null)
            return;
        var picked = await StorageProvider.OpenFolderPickerAsync(new() { Title = "Choose a folder with VST3 plugins in it" });
        // A cancelled picker, or a folder with no local path, ends the command without touching
        // the catalog.
        if (picked.Count == 0 || picked[0].TryGetLocalPath() is not { } folder)
            return;
        catalog.AddFolder(folder);
        catalog.Save();
        if (await ScanPluginsAsync(false))
            ShowPluginBrowser(under);
    }

    async Task AnalyzeMusicAsync() {
            var session = _session;
            if (session == null) return;
            var audio = session.Audio;
            var work = new System.Threading.CancellationTokenSource();
            _musicWork = work;
            MusicAnalysis? music = null;
            try {
                music = await Task.Run(() => MusicAnalysis.Analyze(audio, work.Token), work.Token);
            } catch (OperationCanceledException) {
                return;
            } catch (Exception) {
            }
            // The result is dropped if this run was cancelled or the session's audio has changed
            // since it started, so a stale grid is never applied.
            if (work.IsCancellationRequested || _session?.Audio != audio) return;
            // A failure other than cancellation leaves music null, which falls back to
            // MusicAnalysis.Nothing.
            _music = music ?? MusicAnalysis.Nothing;
            _musicFor = audio;
            Waveform.Grid = _music.Grid;
            UpdateSnap();
            UpdateSelectionInfo();
            ShowMusic();
    }

    async Task ApplyAsync(IAudioEffect effect, FrameRange? range = null, FrameRange? selectAfter = null, bool bothChannels = false) {
            var session = _session;
            if (session == null || VideoRefuses(effect.Description)) return;
            var target = range ?? Selection;
            var hasRange = !target.IsEmpty;
            // Only one channel is affected when a range is selected and bothChannels is false; an
            // empty target always means both channels.
            int? channel = !bothChannels && hasRange ? Waveform.SelectedChannel : null;
            (FrameRange Range, string? Message) result = default;
            if (await RunBusyAsync(effect.Description + "…", async (progress, token) =>
                    result = await Task.Run(() => session.Apply(effect, target, progress, token, channel), token))) {
                ShowAudio();
                // An explicit selectAfter wins; otherwise the returned range replaces the
                // selection, because the effect may change the span's length.
                if (selectAfter is { } after)
                    Waveform.Selection = after;
                else if (hasRange)
                    Waveform.Selection = result.Range;
                ShowStatus(result.Message ?? effect.Description + ": done. ⌘Z undoes it.");
            }
    }

    async Task CutAsync() {
            var selection = Selection;
            if (_session == null || selection.IsEmpty) { ShowStatus("Select something to cut first."); return; }
            // The clipboard gets the selection even when the audio is only silenced, not removed.
            Copy();
            if (IsVideo) { await CutVideoAsync(selection, false); return; }
            if (Waveform.SelectedChannel is not null) { // one side of a stereo file: silence that side in this span
                // With no range given, ApplyAsync reuses Selection and the selected channel, so
                // exactly the selected part is silenced.
                await ApplyAsync(new SilenceEffect());
                ShowStatus("Copied. Only one channel is selected, so that part of it was silenced (both channels must stay the same length).");
            } else
                await EditAsync("Cut", s => s.Delete(selection), () => selection);
    }

    async Task DeleteAsync() {
            var selection = Selection;
            if (selection.IsEmpty) return;
            if (IsVideo) { await CutVideoAsync(selection, false); return; }
            if (Waveform.SelectedChannel is not null) { // one side of a stereo file
                await ApplyAsync(new SilenceEffect());
                ShowStatus("Only one channel is selected, so that part of it was silenced (both channels must stay the same length).");
            } else
                await EditAsync("Delete", s => s.Delete(selection), () => selection);
    }

    async Task ConvertChannelsAsync(int channels) {
            var session = _session;
            if (session == null) return;
            // The channel selection is cleared first, because the channel count is about to
            // change.
            Waveform.SelectedChannel = null;
            var name = channels == 1 ? "Convert to mono" : "Convert to stereo";
            await EditAsync(name, s => s.ConvertChannels(channels), () => new FrameRange(0, 0));
            // The count is checked afterwards, because EditAsync can be refused or fail and leave
            // the audio unchanged.
            if (session.Audio.ChannelCount == channels) {
                UpdateNoiseTexts();
                ShowStatus(channels == 1
                    ? "Converted to mono. Saving now writes a one-channel file. ⌘Z undoes it."
                    : "Converted to stereo. Saving now writes a two-channel file. ⌘Z undoes it.");
            }
    }

    async Task EditAsync(string description, Action<EditSession> edit, Func<FrameRange> selectionAfter, bool video = false) {
            var session = _session;
            // Passing video as true skips the VideoRefuses check.
            if (session == null || !video && VideoRefuses(description)) return;
            // The progress reporter and token are not passed on, so the edit itself cannot be
            // cancelled once it has started.
            if (await RunBusyAsync(description + "…", (progress, token) => Task.Run(() => edit(session)))) {
                ShowAudio();
                Waveform.Selection = selectionAfter();
                ShowStatus(description + ": done. ⌘Z undoes it.");
            }
    }

    /// <summary>
    /// Inserts the files one after another, starting at atFrame.
    /// </summary>
    async Task AddFilesAsync(IReadOnlyList<string> paths, int atFrame) {
            var session = _session;
            if (session == null || paths.Count == 0) return;
            var end = atFrame;
            var added = 0;
            var converted = false;
            var label = paths.Count == 1 ? $"Adding \"{System.IO.Path.GetFileName(paths[0])}\"…" : $"Adding {paths.Count} sounds…";
            await RunBusyAsync(label, async (progress, token) => await Task.Run(() => {
                foreach (var path in paths) {
                    try {
                        var frame = end;
                        var before = session.Audio.Frames;
                        var loaded = AudioFileLoader.Load(path, null, token).Audio;
                        bool differs = loaded.ChannelCount != session.Audio.ChannelCount || loaded.SampleRate != session.Audio.SampleRate;
                        // Each file is converted to the session's channel count and sample rate,
                        // then pasted into a zero-length range, which inserts it without replacing
                        // anything.
                        session.Paste(new FrameRange(frame, 0), ClipAudio.Bare(loaded).ConvertTo(session.Audio.ChannelCount, session.Audio.SampleRate, token));
                        // end moves by the actual growth. For example, with atFrame 1000 and a
                        // first file that adds 48000 frames, end becomes 49000, where the next
                        // file goes.
                        end += session.Audio.Frames - before;
                        added++;
                        converted |= differs;
                    } catch (AudioFileException caught) {
                        // A file that fails to load is reported, and the remaining files are still
                        // added.
                        ReportAudioFailure(caught.Message);
                    }
                }
            }));
            if (added == 0)
                return;
            Waveform.SelectedChannel = null;
            ShowAudio();
            // The new selection spans every inserted file.
            Waveform.Selection = new FrameRange(atFrame, end - atFrame);
            // The summary appears only when every file was added; after a partial failure, the
            // failure reports stand instead.
            if (added == paths.Count)
                ShowStatus($"{(added == 1 ? $"Added \"{System.IO.Path.GetFileName(paths[0])}\"" : $"Added {added} sounds")}" +
                    $"{(converted ? $", converted to {(session.Audio.ChannelCount == 1 ? "mono" : "stereo")} at {session.Audio.SampleRate / FrequencySteps:0.#} kHz" : "")}. ⌘Z takes it out again.");
    }
}
