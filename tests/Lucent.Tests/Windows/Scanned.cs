using Lucent.Mac.Library;

namespace Lucent.Tests.Windows;

/// <summary>Libraries of made folders, for the window tests.</summary>
internal static class Scanned
{
    /// <summary>
    /// The library of one folder, once its songs are listed and their tags read (on the UI thread);
    /// attach is handed the library before it scans.
    /// </summary>
    public static async Task<MusicLibrary> Library(string folder, Action<MusicLibrary>? attach = null)
    {
        var library = new MusicLibrary();
        attach?.Invoke(library);
        var loaded = new TaskCompletionSource();
        library.TagsLoaded += (_, _) => loaded.TrySetResult();
        library.SetFolders([folder], [], [], []);
        await loaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return library;
    }
}
