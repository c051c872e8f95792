using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lucent.Settings;

namespace Lucent.Library;

public sealed partial class TempoKeyFiller
{
    /// <summary>How long a file counts as being written by this filler at most.</summary>
    private static readonly TimeSpan LongestWrite = TimeSpan.FromMinutes(1);

    private readonly object _saving = new object();

    /// <summary>
    /// Writes the tempo and key found for each waiting song, each while the player has let go of
    /// its file. A song that is playing or queued waits for the next play; a write that fails is
    /// tried again after <see cref="RetryAfter"/>, up to <see cref="MostTries"/> times. Runs on
    /// the _post thread.
    /// </summary>
    private void WriteWaiting()
    {
        foreach (var found in _waiting.Where(found => !found.Saving).ToList())
        {
            if (_isBusy(found.Path))
                continue;
            found.Saving = true;
            _ = WriteAsync(found);
        }
    }

    private async Task WriteAsync(Found found)
    {
        var written = false;
        Writing[found.Path] = DateTime.UtcNow + LongestWrite;
        try
        {
            // The tags are prepared while the player still has the file, so the time it is
            // released is only the swap.
            var prepared = await Task.Run(() => TagWriter.Prepare(found.Path, found.Changes));
            try
            {
                await _runReleased(found.Path, () => Task.Run(() => TagWriter.Commit(prepared)));
                written = true;
            }
            catch
            {
                TagWriter.Discard(prepared);
                throw;
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            Writing.TryRemove(found.Path, out _);
        }

        _post(() =>
        {
            found.Saving = false;
            if (!written && ++found.Tries < MostTries)
            {
                // Tried again later from here, as well as at the next play.
                Task.Delay(RetryAfter, _stop.Token).ContinueWith(_ => _post(WriteWaiting),
                    TaskContinuationOptions.OnlyOnRanToCompletion);
                return;
            }
            // Written, or given up on: either way the song is not listened to again.
            _waiting.Remove(found);
            MarkChecked(found.Path);
            if (written)
            {
                Interlocked.Increment(ref _filled);
                Filled?.Invoke(this, new TagsSavedEventArgs([found.Path]));
            }
            StatusChanged?.Invoke(this, EventArgs.Empty);
        });
    }

    /// <summary>Writes the checked songs to _checkedPath, one path a line.</summary>
    private void SaveChecked()
    {
        string[] paths;
        lock (_gate)
        {
            paths = _checked.ToArray();
            _checkedSinceSave = 0;
        }
        lock (_saving)
        {
            try
            {
                AppSettings.SaveWhole(_checkedPath, string.Join("\n", paths));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
