/*
 * Handles pasting into the track info window and guards how it closes. PasteAsync pastes clipboard
 * text into the given text box when there is any, and otherwise falls back to TryPasteImageAsync.
 * OnClosing refuses to close while a save runs, and holds back a close with unsaved changes until
 * ConfirmCloseAsync gets a Yes. That Yes sets _closeConfirmed and calls Close again, which
 * OnClosing then lets through. OnClosed cancels detection, clears the shared _open reference and
 * reactivates the owner.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Platform;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Lucent.Mac;

public partial class TrackInfoWindow : Window
{
    private static readonly string[] CommonGenres =
    {
        "Alternative", "Ambient", "Blues", "Classical", "Country", "Dance", "Disco", "Drum & Bass",
        "Dubstep", "Electronic", "Folk", "Funk", "Hip-Hop", "House", "Indie", "Jazz", "Latin",
        "Lo-Fi", "Metal", "Pop", "Punk", "R&B", "Reggae", "Rock", "Singer-Songwriter", "Soul",
        "Soundtrack", "Synthwave", "Techno", "Trance", "World"
    };

    /// <summary>
    /// Raw PNG bytes under the macOS type identifier for PNG images.
    /// </summary>
    private static readonly DataFormat<byte[]> PngClipboardFormat =
        DataFormat.CreateBytesPlatformFormat("public.png");

    private async Task PasteAsync(TextBox? textBox)
    {
        if (textBox != null)
        {
            bool hasText;
            try
            {
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                // An empty clipboard text counts as no text, so a clipboard holding only an image
                // goes on to the image paste.
                hasText = clipboard != null && !string.IsNullOrEmpty(await clipboard.TryGetTextAsync());
            }
            catch (Exception)
            {
                // A clipboard failure is treated as no text, so the image attempt still runs.
                hasText = false;
            }

            if (hasText)
            {
                textBox.Paste();
                return;
            }
        }

        await TryPasteImageAsync();
    }

    // ---------------------------------------------------------------- closing

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnCloseWindow(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);

        if (e.Cancel)
        {
            return;
        }

        if (_isSaving)
        {
            e.Cancel = true;
            ShowStatus("Saving… the window closes by itself when it's done.", false);
            return;
        }

        // OnClosing cannot await the dialog, so the close is cancelled and the prompt runs on its
        // own.
        if (!_closeConfirmed && HasChanges)
        {
            e.Cancel = true;
            _ = ConfirmCloseAsync();
        }
    }

    private async Task ConfirmCloseAsync()
    {
        // Stops a second prompt from opening if the user tries to close again while one is
        // showing.
        if (_askingToClose)
        {
            return;
        }

        _askingToClose = true;
        try
        {
            var answer = await MessageWindow.ShowAsync(
                this,
                "Close without saving your changes?",
                "Lucent",
                MessageButtons.YesNo,
                MessageResult.No);

            if (answer == MessageResult.Yes)
            {
                _closeConfirmed = true;
                Close();
            }
        }
        finally
        {
            _askingToClose = false;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);

        _detecting?.Cancel();

        // Clears the shared reference only if it still points at this window, so a newer window
        // keeps its entry.
        if (ReferenceEquals(_open, this))
        {
            _open = null;
        }

        if (Owner is Window owner)
        {
            owner.Activate();
        }
    }

    private void OnKeepDatesChanged(object? sender, RoutedEventArgs e)
    {
        UpdateKeepDatesHint();
    }

    // Values the selection agrees on.
    private static string Joined(Func<Lucent.Library.FileDetails, string> describe, ref TrackWork track)
    {
        // For example, "Rock" and "Pop" give two distinct values and so SeveralValues, while an
        // empty selection gives zero values and also SeveralValues.
        var values = track.details.Select(describe).Distinct().ToList();
        return values.Count == 1 ? values[0] : SeveralValues;
    }
}
