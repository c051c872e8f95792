namespace Lucent.Lastfm;

/// <summary>One listen Lucent reports to Last.fm, heard for long enough to count.</summary>
/// <remarks>
/// <para>The fields are lifted out of the <see cref="ScrobbleSong"/> a song was played as on the spot,
/// because a listen left waiting for the network outlives the screen it was taken from, and may be
/// waiting for longer than a week.</para>
/// <para>Its place in the list of waiting ones is the order it was played in, and it is written down with
/// everything else still waiting, so a failure closing Lucent cannot lose one.</para>
/// </remarks>
public sealed record Scrobble(
    string Artist,
    string Title,
    string Album,
    string AlbumArtist,
    int DurationSeconds,
    long StartedAt,
    bool ChosenByUser);
