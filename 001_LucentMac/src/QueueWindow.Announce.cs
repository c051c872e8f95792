/*
 * Shows a message as a toast and in the remote note, then restores the remote list's own note
 * after four seconds.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Lucent.Playlist;
using Lucent.Streaming;

namespace Lucent.Mac;

public partial class QueueWindow : Windows.ToolWindow
{
    private async void Announce(string text)
    {
        // Each call bumps the shared counter, so if a newer announcement arrives within four
        // seconds, only that newer one restores the note.
        int token = ++_notice;
        ShowRemoteNote(text);
        Windows.Toast.Show(RemoteListView, text);
        await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(4));
        if (token == _notice) ShowRemoteNote(_remoteList?.Note);
    }
}
