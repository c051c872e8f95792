/*
 * Handles cover pictures, tempo and key detection, and saving for the track info window.
 * PictureItem decodes a tag picture once, at creation, into a large preview and a row-sized
 * thumbnail. OnDetectTempoAndKey loads and analyses the audio on a worker thread, then fills the
 * BPM and key boxes without writing the file. SaveAsync writes the built changes to each listed
 * track in turn. It then keeps only the files that failed, reloads when some fields had no place,
 * or closes. AddPictureAsync prepares an image off the UI thread and places it as the front cover,
 * marking the pictures as changed for the next save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Lucent.Editor;
using Lucent.Editor.Dsp;
using Lucent.Library;
using Lucent.Mac.Library;
using TagLib;

namespace Lucent.Mac
{
    public partial class TrackInfoWindow : Window
    {
        /// <summary>
        ///     A picture as the window holds it, already drawn. Drawing happens
        ///     once, when the picture is created.
        /// </summary>
        public sealed class PictureItem
        {
            /// <summary>
            /// Private so that every item comes through Create, which does the decoding.
            /// </summary>
            private PictureItem(TagPicture picture, Bitmap? preview, Bitmap? thumbnail,
                int width, int height)
            {
                Picture = picture;
                Preview = preview;
                Thumbnail = thumbnail;
                Width = width;
                Height = height;
            }

            public TagPicture Picture { get; }

            /// <summary>Shown large. <c>null</c> when the image can't be drawn.</summary>
            public Bitmap? Preview { get; }

            /// <summary>Drawn once, at row size, so the list doesn't redraw it every frame.</summary>
            public Bitmap? Thumbnail { get; }

            public int Width { get; }
            public int Height { get; }
            public string Label => Picture.TypeLabel;

            /// <summary>
            /// Width and Height are 0 when the preview couldn't be decoded, so that form leaves out
            /// the dimensions and shows only label, format and byte size.
            /// </summary>
            public string InfoText =>
                Preview is null
                    ? $"{Label}  ·  {ImageFormats.Name(Picture.MimeType)}  ·  {SizeText(Picture.Data.Length)}"
                    : $"{Label}  ·  {Width} × {Height}  ·  {ImageFormats.Name(Picture.MimeType)}  ·  {SizeText(Picture.Data.Length)}";

            public static PictureItem Create(TagPicture picture)
            {
                // The data is decoded twice, at two pixel sizes. The reported width and height
                // come from the preview decode alone, so they are 0 whenever the preview fails,
                // even if the thumbnail succeeded.
                CoverImage? preview = CoverArt.Decode(picture.Data, PreviewPixels);
                CoverImage? thumbnail = CoverArt.Decode(picture.Data, ThumbnailPixels);
                return new PictureItem(picture, preview?.Image, thumbnail?.Image,
                    preview?.PixelWidth ?? 0, preview?.PixelHeight ?? 0);
            }
        }

        /// <summary>
        ///     Listens to the whole track and writes down the tempo and the key
        ///     it hears. It fills the boxes rather than saving anything. A
        ///     single track only.
        /// </summary>
        private async void OnDetectTempoAndKey(object? sender, RoutedEventArgs e)
        {
            // A non-null _detecting marks a run in progress; because the handler is async void,
            // this check keeps a second click from starting an overlapping analysis.
            if (_tracks.Count != 1 || _detecting is not null) return;

            var path = _tracks[0].Path;
            var detecting = new CancellationTokenSource();
            _detecting = detecting;
            DetectButton.IsEnabled = false;
            DetectButton.Content = "Listening…";
            ShowStatus("Listening for the tempo and key…", false);

            try
            {
                // The same token is passed to loading, analysis and Task.Run, so a cancellation at
                // any stage surfaces as OperationCanceledException, which is swallowed below with
                // no status shown.
                var analysis = await Task.Run(() =>
                {
                    var (samples, _, _) = AudioFileLoader.Load(path, null, detecting.Token);
                    return MusicAnalysis.Analyze(samples, detecting.Token);
                }, detecting.Token);

                // The track list may have changed during the await; the result is dropped unless
                // the same single file is still shown.
                if (_tracks.Count != 1 || _tracks[0].Path != path) return;

                if (analysis.Grid is { } grid)
                    BpmBox.Text = TagFields.NumberText((uint)Math.Round(grid.Tempo));

                if (analysis.Key is { } key)
                    KeyBox.Text = key.TagText;

                var summary = analysis.Summary;
                ShowStatus(
                    summary is null ? "Lucent couldn't hear a steady beat or a key in this one."
                    : "Lucent hears " + summary + ". Save to keep them in the file.",
                    false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                ShowStatus("Lucent couldn't listen to this file.", true);
            }
            finally
            {
                _detecting = null;
                detecting.Dispose();
                DetectButton.Content = "Detect";
                // The button comes back enabled only when exactly one track is listed, matching
                // the guard at the top.
                DetectButton.IsEnabled = _tracks.Count == 1;
            }
        }

        /// <summary>
        ///     Writes the save through to every track still listed. A file that
        ///     fails is skipped rather than allowed to abandon the rest, and the
        ///     window stays open with the files that failed left listed, so the
        ///     next press of Save picks up where this one stopped.
        /// </summary>
        private async Task SaveAsync()
        {
            // Re-entry during a save or load is ignored, as is a window with no tracks.
            if (_isSaving || _isLoading || _tracks.Count == 0) return;
            var problems = Validate();
            if (problems.Count > 0)
            {
                ShowStatus(string.Join(" ", problems), true);
                return;
            }

            var changes = BuildChanges();
            if (changes.IsEmpty)
            {
                _closeConfirmed = true;
                Close();
                return;
            }

            // The keep-file-dates choice is persisted before any file is written, so it sticks
            // even if every write fails.
            _settings.KeepFileDatesWhenEditing = changes.KeepFileDates;
            _settings.Save();

            SetSaving(true);
            HideProblems();

            var savedPaths = new List<string>();
            var failed = new List<(string Path, string Message)>();
            var unsupported = new HashSet<TagField>();
            // Files are written one at a time, each awaited before the next; with five tracks the
            // button reads "Saving 2 of 5…" on the second.
            for (int i = 0; i < _tracks.Count; i++)
            {
                string path = _tracks[i].Path;
                SaveButton.Content = _tracks.Count == 1 ? "Saving…" : $"Saving {i + 1} of {_tracks.Count}…";
                try
                {
                    PreparedSave prepared = await SaveOneAsync(path, changes);
                    savedPaths.Add(path);
                    // Fields a file couldn't store are unioned across all saved files, so each is
                    // reported once.
                    unsupported.UnionWith(prepared.NotStored);
                }
                catch (Exception ex)
                {
                    // A failure is recorded with its explained message and the loop moves on to
                    // the next file.
                    failed.Add((path, TagWriter.Explain(ex)));
                }
            }
            SetSaving(false);

            // Listeners hear only about the files that were actually written, even when others
            // failed.
            if (savedPaths.Count > 0)
                TagsSaved?.Invoke(this, new TagsSavedEventArgs(savedPaths));

            if (failed.Count > 0)
            {
                // Paths are matched ignoring case. With five tracks where two fail, _tracks
                // shrinks to those two and the status reads "Saved 3 of 5".
                var failedPaths = new HashSet<string>(failed.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
                _tracks = _tracks.Where(track => failedPaths.Contains(track.Path)).ToList();
                SubtitleText.Text = _tracks.Count == 1
                    ? Path.GetFileName(_tracks[0].Path) + " (not saved yet)"
                    : $"{_tracks.Count} tracks not saved yet";

                ShowProblems(failed.Count == 1
                        ? "This file couldn't be saved. It hasn't been changed:"
                        : $"{failed.Count} files couldn't be saved. They haven't been changed:",
                    failed);
                ShowStatus(savedPaths.Count > 0
                        ? $"Saved {savedPaths.Count} of {savedPaths.Count + failed.Count}. Fix what's below, then press Save to try the rest again."
                        : "Fix what's below, then press Save to try again.",
                    true);
                return;
            }

            // Every file saved here, but some fields were dropped, so the window reloads the saved
            // files to show what they now hold and stays open with the warning.
            if (unsupported.Count > 0)
            {
                await LoadAsync(savedPaths);
                ShowStatus(
                    "Saved. This kind of file has no place for: "
                        + string.Join(", ", unsupported.Select(TagFields.Label)) + ".",
                    true);
                return;
            }

            _closeConfirmed = true;
            Close();
        }

        /// <summary>
        ///     Prepares the image for embedding on a worker thread, shrinking it
        ///     if it turns out to be big, and adds it as the front cover.
        /// </summary>
        private async Task AddPictureAsync(Func<byte[]> readImage)
        {
            // Nothing happens when artwork can't be edited.
            if (!CanEditArtwork()) return;

            EmbeddableImage image;
            PictureItem item;
            try
            {
                (image, item) = await Task.Run(() =>
                {
                    // readImage runs on the worker thread, so its exceptions land in the same
                    // catch as a failed preparation.
                    EmbeddableImage prepared = CoverArt.PrepareForEmbedding(readImage());
                    var picture = new TagPicture(PictureType.FrontCover, prepared.MimeType, string.Empty, prepared.Data);
                    return (prepared, PictureItem.Create(picture));
                });
            }
            catch (Exception)
            {
                ShowStatus("That picture couldn't be used. Try a JPEG or PNG file.", true);
                return;
            }

            // Preparation can succeed yet leave an image the window can't draw; that is refused
            // with the same message.
            if (item.Preview is null)
            {
                ShowStatus("That picture couldn't be used. Try a JPEG or PNG file.", true);
                return;
            }

            // When _picturesDiffer is set, the whole list is replaced by the new picture alone.
            if (_picturesDiffer)
            {
                _pictures.Clear();
                _pictures.Add(item);
            }
            else
            {
                // Otherwise the first front cover is replaced in place, or the new one goes to the
                // top; the copy to a list is only to use FindIndex.
                int existing = _pictures.ToList().FindIndex(p => p.Picture.Type == PictureType.FrontCover);
                if (existing >= 0) _pictures[existing] = item;
                else _pictures.Insert(0, item);
            }

            _picturesChanged = true;
            PictureList.SelectedItem = item;
            // The note names the original size only when the image was shrunk, and is cleared
            // otherwise.
            ArtworkNote.Text = image.WasShrunk
                ? $"Shrunk from {image.OriginalWidth} × {image.OriginalHeight} so the music files don't grow too much."
                : string.Empty;
            ShowStatus(string.Empty, false);
            ShowSelectedPicture();
        }
    }
}
