/*
 * Names the apps, services and file kinds a library import can read from.
 */
namespace Lucent.Import;

public enum ImportSource
{
    AppleMusic, MusicBee, Foobar2000, PlaylistFiles, FileTags, Plex, YouTubeMusic,
}
