/*
 * Undoes or redoes the session's latest step on a worker thread behind a busy indicator, then
 * refreshes the audio view, selects the changed frames and names the step in the status bar.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Lucent.Audio;
using Lucent.Editor;
using SkiaSharp;

namespace Lucent.Mac;

public partial class EditorWindow : Window
{
    async Task UndoRedoAsync(bool undo)
    {
        if (_session is not { } session || (undo ? !session.CanUndo : !session.CanRedo)) return;
        // Read before the step runs, so the message names the step acted on.
        string description = undo ? session.UndoDescription : session.RedoDescription;
        FrameRange? changed = null;
        if (!await RunBusyAsync(undo ? "Undoing…" : "Redoing…", (_, token) =>
                Task.Run(() => changed = undo ? session.Undo() : session.Redo(), token)))
            return;

        ShowAudio();
        // A null or empty range leaves the current selection unchanged.
        if (changed is { IsEmpty: false } range) Waveform.Selection = range;
        ShowStatus((undo ? "Undid" : "Redid") + ": " + description + ".");
    }
}
