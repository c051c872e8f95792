/*
 * Runs a caller's playlist action on a remote music app's player and returns whether a
 * playlist-capable player was found for it.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Lucent.Audio;
using Lucent.Export;
using Lucent.Settings;
using Lucent.Streaming;
using Lucent.Editor;
using Lucent.Mac.Audio;
using Lucent.Mac.Export;
using Lucent.Mac.Library;
using Lucent.Mac.Streaming;
using Velopack;
using Window = Avalonia.Controls.Window;

namespace Lucent.Mac;

public partial class MainWindow : Window
{
    private async Task<bool> WithRemotePlaylistsAsync(RemoteApp? app, Func<IRemotePlaylists, Task> ask)
    {
        if (Controls(app))
        {
            // When Controls(app) holds, the existing player is reused, and it gives false if it
            // lacks playlist support.
            if (_remote.Player is not IRemotePlaylists remotePlaylists)
            {
                return false;
            }
            await ask(remotePlaylists);
            return true;
        }

        switch (app)
        {
            case RemoteApp.Spotify:
                return await WithSpotifyAsync<object>(async spotify =>
                {
                    await ask(spotify);
                    return true;
                }) != null;
            case RemoteApp.AppleMusic:
                // This remote lives only for this call and is disposed after ask, even if ask
                // throws.
                using (var appleMusic = new AppleMusicRemote())
                {
                    await ask(appleMusic);
                }
                return true;
            // A null or any other app gives false without calling ask.
            default:
                return false;
        }
    }
}
