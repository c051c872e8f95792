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

__attribute__((constructor)) static void load(void)
{
    MPMediaItemPropertyTitle = cf_text("title");
    MPMediaItemPropertyArtist = cf_text("artist");
    MPMediaItemPropertyAlbumTitle = cf_text("albumTitle");
    MPMediaItemPropertyPlaybackDuration = cf_text("playbackDuration");
    MPMediaItemPropertyArtwork = cf_text("artwork");
    MPNowPlayingInfoPropertyElapsedPlaybackTime = cf_text("MPNowPlayingInfoPropertyElapsedPlaybackTime");
    MPNowPlayingInfoPropertyPlaybackRate = cf_text("MPNowPlayingInfoPropertyPlaybackRate");
    MPNowPlayingInfoPropertyDefaultPlaybackRate = cf_text("MPNowPlayingInfoPropertyDefaultPlaybackRate");
    MPNowPlayingInfoPropertyMediaType = cf_text("MPNowPlayingInfoPropertyMediaType");
}
