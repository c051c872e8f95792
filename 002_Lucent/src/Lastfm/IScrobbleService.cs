/*
 * Asynchronous scrobbling calls, each taking a cancellation token: report the song now playing,
 * submit scrobbles as a batch, and set or query whether a song is loved.
 */
namespace Lucent.Lastfm;

public interface IScrobbleService
{
    Task NowPlayingAsync(ScrobbleSong song, CancellationToken cancel);
    Task ScrobbleAsync(IReadOnlyList<Scrobble> scrobbles, CancellationToken cancel);
    Task LoveAsync(string artist, string title, bool love, CancellationToken cancel);
    Task<bool?> IsLovedAsync(string artist, string title, CancellationToken cancel);
}
