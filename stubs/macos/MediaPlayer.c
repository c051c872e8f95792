/*
 * Stand-in for the macOS host: MediaPlayer.framework/MediaPlayer, its now-playing keys.
 * The classes (MPNowPlayingInfoCenter, MPRemoteCommandCenter) are Objective-C and absent, since
 * the libobjc stand-in knows no Cocoa class; only the key constants the app looks up are here.
 * Written for this project from the app's calls; not Apple's code.
 */
#include "cf.h"

#define EXPORT __attribute__((visibility("default")))

EXPORT const void *MPMediaItemPropertyTitle, *MPMediaItemPropertyArtist, *MPMediaItemPropertyAlbumTitle,
    *MPMediaItemPropertyPlaybackDuration, *MPMediaItemPropertyArtwork, *MPNowPlayingInfoPropertyElapsedPlaybackTime,
    *MPNowPlayingInfoPropertyPlaybackRate, *MPNowPlayingInfoPropertyDefaultPlaybackRate, *MPNowPlayingInfoPropertyMediaType;

static const void *make(const char *s) { return CFStringCreateWithCString(NULL, s, kCFStringEncodingUTF8); }

__attribute__((constructor)) static void load(void)
{
    MPMediaItemPropertyTitle = make("title");
    MPMediaItemPropertyArtist = make("artist");
    MPMediaItemPropertyAlbumTitle = make("albumTitle");
    MPMediaItemPropertyPlaybackDuration = make("playbackDuration");
    MPMediaItemPropertyArtwork = make("artwork");
    MPNowPlayingInfoPropertyElapsedPlaybackTime = make("MPNowPlayingInfoPropertyElapsedPlaybackTime");
    MPNowPlayingInfoPropertyPlaybackRate = make("MPNowPlayingInfoPropertyPlaybackRate");
    MPNowPlayingInfoPropertyDefaultPlaybackRate = make("MPNowPlayingInfoPropertyDefaultPlaybackRate");
    MPNowPlayingInfoPropertyMediaType = make("MPNowPlayingInfoPropertyMediaType");
}
