/*
 * Shows a connected app's playlist in place of the library and keeps adding songs as batches
 * arrive, each batch continuing from the one before. Opening a playlist cancels the token of the
 * one opened before it. An earlier load that is still waiting checks its own token after each
 * await and drops whatever arrives late. A counter lets only the newest passing notice restore the
 * playlist's note.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Lucent.Library;
using Lucent.Mac.Library;
using Lucent.Mac.Windows;
using Lucent.Playlist;
using Lucent.Streaming;
using Velopack;
using Velopack.Sources;
using MenuItem = Avalonia.Controls.MenuItem;
using Separator = Avalonia.Controls.Separator;
using Window = Avalonia.Controls.Window;

namespace Lucent.Mac
{
    public partial class LibraryWindow : ToolWindow
    {
        /// <summary>Opens a connected app's playlist in place of the library,
        /// filling in its songs as the app hands them over.</summary>
        async void OpenRemotePlaylist(LibraryItem row)
        {
            var playlist = row.RemotePlaylist;
            // Opening the row that is already shown does nothing, so a repeated click doesn't
            // restart the load.
            if (playlist == null || Player is not { } player || _openRemote == row) return;

            // Cancelling the previous token makes any earlier load stop once its pending await
            // returns.
            _openRemoteStop?.Cancel();
            // The local copy keeps this call's own token, even after a later open replaces the
            // field.
            var stop = _openRemoteStop = new CancellationTokenSource();
            _openRemote = row;
            _openRemoteList = null;
            _openedRemoteAt = DateTime.UtcNow;
            _remoteMarked = false;
            _remoteScroll.Forget();

            var app = AppName(row.RemoteApp.Value);
            RemotePlaylistName.Text = playlist.Name;
            RemotePlaylistDetails.Text = "Reading its songs…";
            ToolTip.SetTip(PlayRemotePlaylistButton, "Play the whole playlist in " + app);
            RemoteSongPlayItem.Header = "Play in " + app;
            // A fresh list for each open keeps the previous playlist's entries from showing.
            _openRemoteEntries = new List<RemoteListEntry>();
            RemotePlaylistView.ItemsSource = _openRemoteEntries;
            RemoteSortButton.IsVisible = PlaylistColumnHeader.IsVisible = false;
            ShowRemotePlaylistNote(null);
            SearchRow.IsVisible = FilterRow.IsVisible = LibraryView.IsVisible = EmptyLibraryHint.IsVisible = false;
            ColumnHeader.IsVisible = false;
            RemotePlaylistPanel.IsVisible = true;
            RemotePlaylistView.Focus();

            RemoteList? list;
            try
            {
                list = await player.RemotePlaylistSongsAsync(row.RemoteApp.Value, playlist);
            }
            catch (Exception e)
            {
                // An error is shown only while this open is still the current one; an open that
                // has been replaced fails silently.
                if (!stop.IsCancellationRequested)
                    ShowRemoteSongs(null, e is RemoteProblem
                        ? e.Message
                        : "Lucent couldn't reach " + app + " to read this playlist.");
                return;
            }
            if (stop.IsCancellationRequested) return;
            // A null list is read as the app not being signed in.
            ShowRemoteSongs(list, list == null
                ? "Sign in to " + app + " from the Add music menu to see this playlist's songs."
                : list.Note);

            // Each Rest gives the next batch, and the loop ends at a batch without one. A failed
            // batch stops quietly and leaves the songs already shown.
            while (list?.Rest is { } rest)
            {
                try
                {
                    list = await rest(stop.Token);
                }
                catch (Exception)
                {
                    return;
                }
                if (stop.IsCancellationRequested) return;
                ShowRemoteSongs(list, list.Note);
            }
        }

        /// <summary>Shows a passing notice over the open playlist for a few
        /// seconds, then puts the playlist's own note back — unless a newer
        /// notice has come along in the meantime.</summary>
        async void FlashRemotePlaylistNote(string text)
        {
            // The number identifies this call: a second flash at 2 seconds makes the first one
            // skip its restore at 4 seconds.
            var notice = ++_remoteSongNotice;
            ShowRemotePlaylistNote(text);
            Toast.Show(RemotePlaylistView, text);
            await Task.Delay(TimeSpan.FromSeconds(4));
            if (notice == _remoteSongNotice)
                ShowRemotePlaylistNote(_openRemoteList?.Note);
        }
    }
}
