namespace Lucent.Mac.Audio;

/// <summary>
/// What the system's media controls ask the player to do: from Control Center, a media key, or
/// headphones.
/// </summary>
public enum MediaCommand
{
    PlayPause,
    Play,
    Pause,
    Stop,
    Next,
    Previous,
}

/// <summary>
/// How playback stands, as the system's now-playing display is told. Closed means nothing is
/// loaded, queued or tuned.
/// </summary>
public enum MediaState
{
    Closed,
    Stopped,
    Paused,
    Playing,
}
