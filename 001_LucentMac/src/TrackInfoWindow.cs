/*
 * Holds the info window's artwork pane, genre suggestions, checks, saving and keyboard shortcuts.
 * Pictures from the file picker, the clipboard or a drop all reach AddPictureAsync as a delegate
 * that returns the bytes. FillPictures and OnRemoveImage keep _pictures, _picturesDiffer and
 * _picturesChanged. ShowSelectedPicture turns that state into the pane's text and buttons, and
 * BuildChanges turns it into an ArtworkEdit. Validate flags bad number fields before a save.
 * SaveOneAsync prepares a track's tags on a worker thread and commits them while the player has
 * released the file.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Lucent.Library;
using Lucent.Mac.Library;
using System.Diagnostics;
using Button = Avalonia.Controls.Button;

namespace Lucent.Mac;

/// <summary>
/// The window for reading and editing a sound's tags. A sound keeps its tags in the file itself
/// (like MP3s), so this is where they are written there.
/// </summary>
public partial class TrackInfoWindow : Window
{
    /// <summary>
    /// The overall bit rate as text, or "—" when there is no way to tell.
    /// </summary>
    private static string BitrateText(FileDetails details)
    {
        // A bit rate reported by the file wins. Otherwise it is estimated from size and duration:
        // 4,000,000 bytes over 200 s gives 32,000,000 bits / 200 = 160,000 bits per second, shown
        // as "About 160 kbps".
        if (details.BitrateKbps > 0)
            return $"{details.BitrateKbps:N0} kbps";
        // A duration of a second or less gives "—", so the estimate below never divides by zero or
        // by a tiny length.
        if (details.Duration.TotalSeconds <= 1)
            return "—";

        // The 8L keeps the bit count a long, so it doesn't overflow for large files, before the
        // division turns it into a double.
        double bitsPerSecond = details.SizeBytes * 8L / details.Duration.TotalSeconds;
        return $"About {bitsPerSecond / 1000:N0} kbps";
    }

    /// <summary>
    /// Picks the largest unit the size reaches: 3,500,000 bytes is at least 1 MB but below 1 GB, so
    /// it shows as 3,500,000 / 1,048,576 ≈ "3.3 MB".
    /// </summary>
    private static string SizeText(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024 * 1024):0.00} GB",
        >= 1024L * 1024 => $"{bytes / (1024.0 * 1024):0.0} MB",
        >= 1024 => $"{bytes / 1024.0:0} KB",
        _ => $"{bytes} bytes"
    };

    /// <summary>
    /// Loads a fresh set of pictures as the unedited starting point, so nothing counts as changed
    /// yet; differ tells whether the edited tracks carry different artwork.
    /// </summary>
    private void FillPictures(IReadOnlyList<PictureItem> pictures, bool differ)
    {
        _picturesDiffer = differ;
        _picturesChanged = false;
        _pictures.Clear();
        foreach (PictureItem item in pictures)
            _pictures.Add(item);

        ArtworkNote.Text = string.Empty;
        // The front cover is shown first when there is one, otherwise the first picture, and null
        // when the list is empty.
        PictureList.SelectedItem = _pictures.FirstOrDefault(
                                       item => item.Picture.Type == TagLib.PictureType.FrontCover)
                                   ?? _pictures.FirstOrDefault();
        ShowSelectedPicture();
    }

    private void OnPictureSelected(object? sender, SelectionChangedEventArgs e) => ShowSelectedPicture();

    /// <summary>
    /// Puts the selected picture, its details and a remove button in place, and writes an
    /// explanation when there is nothing to show.
    /// </summary>
    private void ShowSelectedPicture()
    {
        // With nothing selected in the list, the first picture is used, so a single picture still
        // shows while the list itself is hidden.
        PictureItem? item = PictureList.SelectedItem as PictureItem ?? _pictures.FirstOrDefault();
        ArtworkImage.Source = item?.Preview;
        // The empty panel also covers a picture whose Preview is null, which is why a present item
        // gets the "Can't show this picture" wording below.
        ArtworkEmpty.IsVisible = item?.Preview == null;
        ArtworkInfo.Text = item?.InfoText ?? string.Empty;
        // The picture list only appears when there is more than one picture to choose between.
        PictureList.IsVisible = _pictures.Count > 1;

        if (item != null)
        {
            ArtworkEmptyTitle.Text = "Can't show this picture";
            ArtworkEmptyText.Text = "It's kept in the file as it is.";
        }
        else if (_picturesDiffer && _picturesChanged)
        {
            ArtworkEmptyTitle.Text = "Artwork will be removed";
            ArtworkEmptyText.Text = $"Saving takes the pictures out of all {_tracks.Count} tracks.";
        }
        else if (_picturesDiffer)
        {
            ArtworkEmptyTitle.Text = "Different artwork";
            ArtworkEmptyText.Text = "These tracks have different pictures. A picture added here "
                                    + "becomes the front cover of all of them.";
        }
        else
        {
            ArtworkEmptyTitle.Text = _picturesChanged ? "Artwork will be removed" : "No artwork";
            ArtworkEmptyText.Text = "Drop a picture here, or copy one and press ⌘V.";
        }

        // With no picture left and tracks that differ, Remove no longer targets one picture; it
        // clears the artwork of every track on save.
        bool removeChangesSeveral = _picturesDiffer && item == null;
        RemoveImageButton.Content = removeChangesSeveral ? "Remove all" : "Remove";
        ToolTip.SetTip(RemoveImageButton, removeChangesSeveral
            ? $"Take the pictures out of all {_tracks.Count} tracks"
            : "Take this picture out of the file");
        // "Remove all" stays enabled only until it has been pressed once; after that,
        // _picturesChanged already records the removal.
        RemoveImageButton.IsEnabled = item != null || (removeChangesSeveral && !_picturesChanged);
        SaveImageButton.IsEnabled = item != null;
    }

    private async void OnChooseImage(object? sender, RoutedEventArgs e)
    {
        IReadOnlyList<IStorageFile> files;
        try
        {
            // Any failure to open the picker is shown as a warning instead of escaping this async
            // void handler.
            files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Choose a cover picture",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("Pictures")
                    {
                        // Each known image extension becomes a "*" pattern for the filter, next to
                        // the Apple type and MIME filters for the same pictures.
                        Patterns = CoverArt.ImageExtensions.Select(extension => "*" + extension).ToList(),
                        AppleUniformTypeIdentifiers = ["public.image"],
                        MimeTypes = ["image/*"]
                    },
                    FilePickerFileTypes.All
                ]
            });
        }
        catch (Exception ex)
        {
            ShowStatus($"Couldn't open the file picker ({ex.Message}).", warning: true);
            return;
        }

        IStorageFile? file = files.FirstOrDefault();
        if (file == null)
            return;

        // A file with a local path is read lazily inside the delegate, so read errors surface in
        // AddPictureAsync.
        string? path = file.TryGetLocalPath();
        if (path != null)
        {
            await AddPictureAsync(() => File.ReadAllBytes(path));
            return;
        }

        try
        {
            // The whole picture is copied into memory first, so AddPictureAsync gets the same bytes
            // from its delegate however often it calls it.
            await using Stream source = await file.OpenReadAsync();
            using var copy = new MemoryStream();
            await source.CopyToAsync(copy);
            byte[] bytes = copy.ToArray();
            await AddPictureAsync(() => bytes);
        }
        catch (Exception)
        {
            // Covers both a stream that can't be opened or copied and a failure raised by
            // AddPictureAsync itself.
            ShowStatus("That picture couldn't be used. Try a JPEG or PNG file.", warning: true);
        }
    }

    private async void OnPasteImage(object? sender, RoutedEventArgs e)
    {
        // A false result also comes back when editing is blocked, so the same hint is shown then.
        if (!await TryPasteImageAsync())
            ShowStatus("There's no picture on the clipboard. Copy one first, for example by "
                       + "right-clicking a picture in your browser and choosing Copy Image.",
                warning: true);
    }

    /// <summary>
    /// Puts a picture from the clipboard into the file: ⌘C on a file, the PNG of a screenshot or
    /// the "Copy Image" of a browser. Returns whether there was a picture to take.
    /// </summary>
    private async Task<bool> TryPasteImageAsync()
    {
        // Returns false while loading or saving, with no tracks, or when the window has no
        // clipboard.
        if (!CanEditArtwork() || TopLevel.GetTopLevel(this)?.Clipboard is not IClipboard clipboard)
            return false;

        try
        {
            // Sources are tried in order, copied image files first, then raw PNG data, then a
            // bitmap. The first one that yields a picture ends the search.
            IStorageItem[]? items = await clipboard.TryGetFilesAsync();
            string? file = items?.Select(item => item.TryGetLocalPath())
                .OfType<string>().FirstOrDefault(CoverArt.IsImageFile);
            if (file != null)
            {
                // The picture is used without waiting, so the caller learns at once that something
                // was taken; reading errors are handled inside AddPictureAsync.
                _ = AddPictureAsync(() => File.ReadAllBytes(file));
                return true;
            }

            // PNG bytes are handed on unchanged, so the stored picture keeps its original
            // encoding.
            byte[]? png = await clipboard.TryGetValueAsync(PngClipboardFormat);
            if (png is { Length: > 0 })
            {
                _ = AddPictureAsync(() => png);
                return true;
            }

            // A bitmap has no file form, so it is re-encoded through CoverArt.EncodeJpeg before
            // being added.
            Bitmap? bitmap = await clipboard.TryGetBitmapAsync();
            if (bitmap != null)
            {
                byte[] jpeg = CoverArt.EncodeJpeg(bitmap, 92);
                _ = AddPictureAsync(() => jpeg);
                return true;
            }
        }
        catch (Exception)
        {
        }

        // Reached when no source held a picture, and also when any clipboard call threw, since the
        // catch above swallows it.
        return false;
    }

    private void OnArtworkDragOver(object? sender, DragEventArgs e)
    {
        // Offers a Copy effect and shows the drop hint only when artwork can be edited and the
        // drag carries an image file; otherwise the drop is refused.
        bool canUse = CanEditArtwork() && DroppedImage(e) != null;
        e.DragEffects = canUse ? DragDropEffects.Copy : DragDropEffects.None;
        DropHint.IsVisible = canUse;
        e.Handled = true;
    }

    /// <summary>
    /// Hides the hint again when the drag leaves the artwork area without dropping.
    /// </summary>
    private void OnArtworkDragLeave(object? sender, DragEventArgs e) => DropHint.IsVisible = false;

    private async void OnArtworkDrop(object? sender, DragEventArgs e)
    {
        DropHint.IsVisible = false;
        // The checks are repeated on drop because loading or saving may have started since the
        // last drag-over.
        if (!CanEditArtwork() || DroppedImage(e) is not { } file)
            return;

        e.Handled = true;
        await AddPictureAsync(() => File.ReadAllBytes(file));
    }

    /// <summary>
    /// The first image file dragged in, by its path.
    /// </summary>
    private static string? DroppedImage(DragEventArgs e)
    {
        // Items without a local path give null and are dropped by OfType<string>; only the first
        // file that CoverArt accepts as an image is returned.
        IStorageItem[]? items = e.DataTransfer.TryGetFiles();
        return items?.Select(item => item.TryGetLocalPath()).OfType<string>().FirstOrDefault(CoverArt.IsImageFile);
    }

    /// <summary>
    /// Artwork edits need loaded tracks and no load or save in progress.
    /// </summary>
    private bool CanEditArtwork() => !_isLoading && !_isSaving && _tracks.Count > 0;

    private void OnRemoveImage(object? sender, RoutedEventArgs e)
    {
        if (!CanEditArtwork())
            return;

        // Acts on the selected picture, or the first one when nothing is selected, matching what
        // ShowSelectedPicture displays.
        PictureItem? item = PictureList.SelectedItem as PictureItem ?? _pictures.FirstOrDefault();
        if (item != null)
        {
            _pictures.Remove(item);
            // When the tracks share artwork, any removal is a change. When they differ, the change
            // is cleared once the list is empty again. So adding and then removing a picture
            // leaves each track's own artwork untouched.
            _picturesChanged = !_picturesDiffer || _pictures.Count > 0;
            ArtworkNote.Text = string.Empty;
        }
        else if (_picturesDiffer)
        {
            _picturesChanged = true; // Saving takes the pictures out of every track
        }

        // Moves the selection to the first picture left, or null when none remain.
        PictureList.SelectedItem = _pictures.FirstOrDefault();
        ShowSelectedPicture();
    }

    private async void OnSaveImage(object? sender, RoutedEventArgs e)
    {
        PictureItem? item = PictureList.SelectedItem as PictureItem ?? _pictures.FirstOrDefault();
        if (item == null)
            return;

        // The extension and the file type label both follow the picture's MIME type, so the saved
        // file matches its bytes.
        string extension = ImageFormats.ExtensionFor(item.Picture.MimeType);
        // A blank title is passed to SafeFileName as null.
        string title = TextOf(_boxes[TagField.Title]);

        IStorageFile? destination;
        try
        {
            destination = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Save the picture",
                SuggestedFileName = ArtworkWindow.SafeFileName(string.IsNullOrWhiteSpace(title) ? null : title)
                                    + extension,
                DefaultExtension = extension,
                ShowOverwritePrompt = true,
                FileTypeChoices =
                [
                    new FilePickerFileType(ImageFormats.Name(item.Picture.MimeType) + " image")
                    {
                        Patterns = ["*" + extension]
                    },
                    FilePickerFileTypes.All
                ]
            });
        }
        catch (Exception ex)
        {
            ShowStatus($"Couldn't open the save panel ({ex.Message}).", warning: true);
            return;
        }

        if (destination == null)
            return;

        try
        {
            await using Stream target = await destination.OpenWriteAsync();
            // Truncates an existing file first, so a shorter picture doesn't leave the old file's
            // trailing bytes behind.
            target.SetLength(0);
            await target.WriteAsync(item.Picture.Data.AsMemory());
        }
        catch (Exception ex)
        {
            // TagWriter.Explain turns the exception into the text of the warning.
            ShowStatus($"Couldn't save the picture there: {TagWriter.Explain(ex)}", warning: true);
        }
    }

    /// <summary>
    /// Adds one pill button for each entry in CommonGenres; each button's handler captures its own
    /// genre from the foreach variable.
    /// </summary>
    private void BuildGenreChips()
    {
        foreach (string genre in CommonGenres)
        {
            var chip = new Button
            {
                Content = genre,
                Theme = (ControlTheme?)this.FindResource("PillButton"),
                Margin = new Thickness(0, 0, 6, 6)
            };
            chip.Click += (_, _) =>
            {
                GenreBox.Text = genre;
                GenrePopup.IsOpen = false;
                GenreBox.Focus();
                // Puts the caret after the chosen genre so typing continues at its end.
                GenreBox.CaretIndex = TextOf(GenreBox).Length;
            };
            GenreChips.Children.Add(chip);
        }
    }

    private void OnGenreSuggestions(object? sender, RoutedEventArgs e)
    {
        // Clicking the button that is already open closes it: the click first closes the popup
        // (because the press outside it dismisses it), then would open it again.
        if (GenrePopup.IsOpen || (DateTime.UtcNow - _genrePopupClosedAt).TotalMilliseconds < 250)
            GenrePopup.IsOpen = false;
        else
            GenrePopup.IsOpen = true;
    }

    private void OnGenrePopupOpened(object? sender, EventArgs e)
        => ArtworkWindow.FadeIn(GenrePanel, TimeSpan.FromMilliseconds(150));

    /// <summary>
    /// Records the closing time that OnGenreSuggestions compares against its 250 ms window.
    /// </summary>
    private void OnGenrePopupClosed(object? sender, EventArgs e)
        => _genrePopupClosedAt = DateTime.UtcNow;

    private async void OnSave(object? sender, RoutedEventArgs e) => await SaveAsync();

    /// <summary>
    /// Writes one track's changes, with the file released by the player while it is written.
    /// </summary>
    private async Task<PreparedSave> SaveOneAsync(string path, TagChanges changes)
    {
        // The first Prepare runs off the UI thread without releasing the file, so playback is only
        // interrupted for the commit.
        PreparedSave prepared;
        try
        {
            prepared = await Task.Run(() => TagWriter.Prepare(path, changes));
        }
        catch (IOException) when (_player.IsCurrentFile(path))
        {
            // The playing file couldn't be read: read and write it in one go while it's released.
            PreparedSave? whole = null;
            await _player.RunWithFileReleasedAsync(path,
                () => Task.Run(() => { whole = TagWriter.Prepare(path, changes); TagWriter.Commit(whole); }));
            // whole is assigned inside the delegate. If RunWithFileReleasedAsync throws, the
            // exception propagates and this line is never reached.
            return whole!;
        }

        try
        {
            // Only the commit happens while the player has released the file, which keeps the
            // pause short.
            await _player.RunWithFileReleasedAsync(path, () => Task.Run(() => TagWriter.Commit(prepared)));
            return prepared;
        }
        catch
        {
            // A failed commit discards the prepared save before the exception is rethrown to the
            // caller.
            TagWriter.Discard(prepared);
            throw;
        }
    }

    /// <summary>
    /// Clears earlier warnings, checks every changed number field, then checks the track and disc
    /// order. It returns one message per problem and marks each failing box with the "warning"
    /// class.
    /// </summary>
    private List<string> Validate()
    {
        var problems = new List<string>();

        void Problem(TagField field, string message)
        {
            _boxes[field].Classes.Add("warning");
            problems.Add(message);
        }

        void CheckOrder(TagField numberField, TagField totalField, string message)
        {
            // Only runs when the user changed either field of the pair, so existing inconsistent
            // tags don't block an unrelated edit.
            if (!IsChanged(numberField) && !IsChanged(totalField))
                return;
            if (KnownNumber(numberField) is not { } number || KnownNumber(totalField) is not { } total)
                return;

            // Zero counts as unset. For example, track 13 with 12 tracks fails, and the warning
            // goes on the track box if it changed, otherwise on the count box.
            if (number > 0 && total > 0 && number > total)
                Problem(IsChanged(numberField) ? numberField : totalField, message);
        }

        foreach (TextBox box in _boxes.Values)
            box.Classes.Remove("warning");

        // Only number fields the user changed are parsed; untouched ones are never reported.
        foreach (TagField field in _boxes.Keys.Where(TagFields.IsNumber).Where(IsChanged))
        {
            string label = TagFields.Label(field);
            if (!TagFields.TryParseNumber(TextOf(_boxes[field]), out uint number))
            {
                string example = field switch
                {
                    TagField.Year => "like 1997",
                    TagField.Bpm => "like 120",
                    TagField.TrackCount => "like 12",
                    _ => "like 3"
                };
                Problem(field, $"{label} should be a whole number, {example}.");
                continue;
            }

            // Zero passes as an empty year, but 97 fails because it is below 1000.
            if (field == TagField.Year && number != 0 && (number < 1000 || number > 9999))
                Problem(field, "Year should have four digits, like 1997.");
        }

        CheckOrder(TagField.Track, TagField.TrackCount, "The track number is bigger than the number of tracks.");
        CheckOrder(TagField.Disc, TagField.DiscCount, "The disc number is bigger than the number of discs.");

        return problems;
    }

    /// <summary>
    /// The number in a field for rules that involve another field, or null when it can't be read
    /// (the numbers of several files, with no new one typed).
    /// </summary>
    private uint? KnownNumber(TagField field)
    {
        TextBox box = _boxes[field];
        // The several-values watermark with no new entry means each file keeps its own number, so
        // there is no single value to compare.
        if (box.Watermark == SeveralValues && !IsChanged(field))
            return null; // The numbers are the files' own and can't be compared as one

        return TagFields.TryParseNumber(TextOf(box), out uint number) ? number : null;
    }

    /// <summary>
    /// The changed fields and, when the pictures were edited, the new artwork.
    /// </summary>
    private TagChanges BuildChanges()
    {
        // Only fields the user changed are written, each as its box's current text.
        var changes = new TagChanges { KeepFileDates = KeepDatesSwitch.IsChecked == true };
        foreach (TagField field in _boxes.Keys.Where(IsChanged))
            changes.Fields[field] = TextOf(_boxes[field]);

        // When the tracks differ, the first picture becomes every track's front cover, or an empty
        // replace clears them all. Otherwise the whole shown list replaces the artwork.
        if (_picturesChanged)
            changes.Artwork = _picturesDiffer
                ? _pictures.FirstOrDefault() is { } front
                    ? ArtworkEdit.SetFrontCover(front.Picture)
                    : ArtworkEdit.Replace([])
                : ArtworkEdit.Replace(_pictures.Select(item => item.Picture));
        return changes;
    }

    /// <summary>
    /// Locks the content, the dates switch and both buttons during a save; _isSaving also blocks
    /// artwork edits through CanEditArtwork.
    /// </summary>
    private void SetSaving(bool saving)
    {
        _isSaving = saving;
        ContentGrid.IsEnabled = !saving;
        KeepDatesSwitch.IsEnabled = !saving;
        SaveButton.IsEnabled = !saving;
        CancelButton.IsEnabled = !saving;
        SaveButton.Content = saving ? "Saving…" : "Save";
        if (saving)
            ShowStatus("Saving. If a sound is playing it may pause for a moment.");
    }

    private void UpdateKeepDatesHint()
    {
        // Describes how the choice of keeping file dates affects where edited sounds appear in the
        // newest-first order.
        KeepDatesHint.Text = KeepDatesSwitch.IsChecked == true
            ? "Sounds stay where they are in the library's newest-first order."
            : "Edited sounds will count as new and move to the top of the library's newest-first order.";
    }

    private void ShowStatus(string text, bool warning = false)
    {
        StatusText.Text = text;
        // Toggles the "warning" class, so a plain status after a warning loses the warning style.
        StatusText.Classes.Set("warning", warning);
    }

    private void ShowProblems(string title, IEnumerable<(string File, string Reason)> files)
    {
        ProblemTitle.Text = title;
        // Only file names are listed, each with its reason, not full paths.
        ProblemList.ItemsSource = files.Select(file => $"{Path.GetFileName(file.File)}: {file.Reason}").ToList();
        ProblemPanel.IsVisible = true;
    }

    private void HideProblems() => ProblemPanel.IsVisible = false;

    /// <summary>
    /// The brush of the warning's caption, chosen for whether the window behind it is light or dark.
    /// </summary>
    private static IBrush CreateWarningBrush()
    {
        // Assumes a dark window when the theme's BackgroundBrush can't be found or isn't a solid
        // color.
        bool dark = true;
        if (Application.Current is { } app
            && app.TryGetResource("BackgroundBrush", app.ActualThemeVariant, out object? background)
            && background is ISolidColorBrush { Color: var color })
        {
            // Uses the Rec. 709 luminance weights: white gives 255, above 128, so the window
            // counts as light and gets the darker orange.
            dark = 0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B <= 128;
        }

        // A darker orange is used on a pale window, so the caption stays readable there too
        return new ImmutableSolidColorBrush(dark ? Color.FromRgb(240, 160, 75) : Color.FromRgb(180, 83, 9));
    }

    /// <summary>
    /// The tab name comes from the clicked RadioButton's Tag; any unknown value hides all three
    /// tabs.
    /// </summary>
    private void OnTab(object? sender, RoutedEventArgs e) => ShowTab((sender as RadioButton)?.Tag as string);

    private void ShowTab(string? tab)
    {
        SongTab.IsVisible = tab == "Song";
        LyricsTab.IsVisible = tab == "Lyrics";
        FileTab.IsVisible = tab == "File";
        if (tab == "Lyrics")
            LyricsBox.Focus();
    }

    private void OnOpenFolder(object? sender, RoutedEventArgs e)
    {
        TrackTags? track = _tracks.FirstOrDefault();
        if (track == null)
            return;

        try
        {
            // "open -R" reveals the first track in Finder. ArgumentList passes the path as one
            // argument, so spaces in it need no quoting.
            var startInfo = new ProcessStartInfo("open") { UseShellExecute = false };
            startInfo.ArgumentList.Add("-R");
            startInfo.ArgumentList.Add(track.Path);
            // The Process object is disposed at once; nothing waits for the command to finish.
            Process.Start(startInfo)?.Dispose();
        }
        catch (Exception ex)
        {
            ShowStatus($"Couldn't open Finder ({ex.Message}).", warning: true);
        }
    }

    /// <summary>
    /// Escape closes the genre suggestions or the window, ⌘S saves and ⌘V pastes.
    /// </summary>
    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Command on its own counts, so a shortcut such as ⌘⇧S falls through.
        bool command = e.KeyModifiers == KeyModifiers.Meta;
        if (e.Key == Key.Escape)
        {
            // Escape first closes the genre popup, and only closes the window when the popup is
            // already closed.
            if (GenrePopup.IsOpen)
                GenrePopup.IsOpen = false;
            else
                Close();
            e.Handled = true;
        }
        else if (e.Key == Key.S && command)
        {
            // The save runs without being awaited, so the key handler returns at once.
            _ = SaveAsync();
            e.Handled = true;
        }
        else if (e.Key == Key.V && command)
        {
            e.Handled = true;
            // The focused text box, or null, goes to PasteAsync, so it can choose between text and
            // a picture.
            _ = PasteAsync(FocusManager?.GetFocusedElement() as TextBox);
        }
    }
}
