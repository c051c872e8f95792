/*
 * Stand-in for the macOS host: MediaPlayer.framework/MediaPlayer, its now-playing keys and classes.
 * Loading it registers its classes with the libobjc stand-in, as the framework does with the
 * runtime: MPNowPlayingInfoCenter (defaultCenter, nowPlayingInfo, setNowPlayingInfo:,
 * playbackState, setPlaybackState:), MPRemoteCommandCenter (sharedCommandCenter and its seven
 * commands the app asks for), MPRemoteCommand (addTarget:action:, removeTarget:, enabled,
 * setEnabled:), the position command's event (positionTime) and MPMediaItemArtwork
 * (initWithBoundsSize:requestHandler:, imageWithSize:, which calls the app's request block).
 * MPStandInSendRemoteCommand is the system's side: what a media key or Control Center does, it
 * calls each target of an enabled command with an event.
 * Written for this project from the app's calls; not Apple's code.
 */
#include "cf.h"
#include <pthread.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

EXPORT const void *MPMediaItemPropertyTitle, *MPMediaItemPropertyArtist, *MPMediaItemPropertyAlbumTitle,
    *MPMediaItemPropertyPlaybackDuration, *MPMediaItemPropertyArtwork, *MPNowPlayingInfoPropertyElapsedPlaybackTime,
    *MPNowPlayingInfoPropertyPlaybackRate, *MPNowPlayingInfoPropertyDefaultPlaybackRate, *MPNowPlayingInfoPropertyMediaType;

/* The runtime (the libobjc stand-in) this framework builds its classes with. */
typedef void *id;
extern id objc_getClass(const char *name);
extern id objc_allocateClassPair(id superclass, const char *name, size_t extraBytes);
extern void objc_registerClassPair(id type);
extern bool class_addMethod(id type, id selector, void *implementation, const char *types);
extern id object_getClass(id item);
extern id class_createInstance(id type, size_t extraBytes);
extern void *object_getIndexedIvars(id item);
extern id sel_registerName(const char *name);
extern char objc_msgSend[];
#define SEND(type, ...) ((type)(void *)objc_msgSend)(__VA_ARGS__)

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static id s_retain, s_release, s_autorelease;

/* The info center: one, holding the published dictionary and state. */
typedef struct { id info; unsigned long state; } info_center;
static id center;

static id default_center(id type, id cmd)
{
    (void)cmd;
    pthread_mutex_lock(&gate);
    if (center == NULL) center = class_createInstance(type, sizeof(info_center));
    pthread_mutex_unlock(&gate);
    return center;
}

static id now_playing_info(id self, id cmd)
{
    (void)cmd;
    info_center *state = object_getIndexedIvars(self);
    pthread_mutex_lock(&gate);
    id info = SEND(id (*)(id, id), state->info, s_retain);
    pthread_mutex_unlock(&gate);
    return SEND(id (*)(id, id), info, s_autorelease);
}

static void set_now_playing_info(id self, id cmd, id info)
{
    (void)cmd;
    info_center *state = object_getIndexedIvars(self);
    SEND(id (*)(id, id), info, s_retain);
    pthread_mutex_lock(&gate);
    id old = state->info;
    state->info = info;
    pthread_mutex_unlock(&gate);
    SEND(void (*)(id, id), old, s_release);
}

static unsigned long playback_state(id self, id cmd) { (void)cmd; return ((info_center *)object_getIndexedIvars(self))->state; }

static void set_playback_state(id self, id cmd, unsigned long value)
{
    (void)cmd;
    ((info_center *)object_getIndexedIvars(self))->state = value;
}

/* A remote command: whether it is enabled (as on macOS, it starts so) and its targets. */
#define MAX_TARGETS 16
typedef struct { bool enabled; int count; id targets[MAX_TARGETS], actions[MAX_TARGETS]; } remote_command;

static const char *const command_names[] = {
    "togglePlayPauseCommand", "playCommand", "pauseCommand", "stopCommand",
    "nextTrackCommand", "previousTrackCommand", "changePlaybackPositionCommand",
};
#define COMMANDS (sizeof command_names / sizeof *command_names)
static id commands[COMMANDS], command_center;

static id make_command(const char *type)
{
    id made = class_createInstance(objc_getClass(type), sizeof(remote_command));
    if (made != NULL) ((remote_command *)object_getIndexedIvars(made))->enabled = true;
    return made;
}

static id shared_command_center(id type, id cmd)
{
    (void)cmd;
    pthread_mutex_lock(&gate);
    if (command_center == NULL) {
        for (size_t i = 0; i < COMMANDS; i++)
            commands[i] = make_command(i + 1 == COMMANDS ? "MPChangePlaybackPositionCommand" : "MPRemoteCommand");
        command_center = class_createInstance(type, 0);
    }
    pthread_mutex_unlock(&gate);
    return command_center;
}

/* Each command property answers its command; the selector says which. */
static id command_named(const char *name)
{
    for (size_t i = 0; i < COMMANDS; i++)
        if (strcmp(command_names[i], name) == 0) return commands[i];
    return NULL;
}

static id command_for(id self, id cmd)
{
    (void)self;
    for (size_t i = 0; i < COMMANDS; i++)
        if (sel_registerName(command_names[i]) == cmd) return commands[i];
    return NULL;
}

static void add_target(id self, id cmd, id target, id action)
{
    (void)cmd;
    remote_command *state = object_getIndexedIvars(self);
    pthread_mutex_lock(&gate);
    if (target != NULL && action != NULL && state->count < MAX_TARGETS) {
        state->targets[state->count] = target;
        state->actions[state->count++] = action;
    }
    pthread_mutex_unlock(&gate);
}

static void remove_target(id self, id cmd, id target)
{
    (void)cmd;
    remote_command *state = object_getIndexedIvars(self);
    pthread_mutex_lock(&gate);
    int kept = 0;
    for (int i = 0; i < state->count; i++)
        if (state->targets[i] != target) {
            state->targets[kept] = state->targets[i];
            state->actions[kept++] = state->actions[i];
        }
    state->count = kept;
    pthread_mutex_unlock(&gate);
}

static bool is_enabled(id self, id cmd) { (void)cmd; return ((remote_command *)object_getIndexedIvars(self))->enabled; }

static void set_enabled(id self, id cmd, bool enabled)
{
    (void)cmd;
    ((remote_command *)object_getIndexedIvars(self))->enabled = enabled;
}

/* An event carries its command and, for the position command, where to go. */
typedef struct { id command; double position; } command_event;

static id event_command(id self, id cmd) { (void)cmd; return ((command_event *)object_getIndexedIvars(self))->command; }
static double position_time(id self, id cmd) { (void)cmd; return ((command_event *)object_getIndexedIvars(self))->position; }

/*
 * The system's side of a remote command (a media key, Control Center, headphones): each target of
 * the command the sharedCommandCenter property names ("nextTrackCommand", ...) gets its action with
 * an event; positionTime is what the position command's event carries. Answers how many handlers
 * answered success (0), or -1 for a command no one asked for or one that is disabled.
 */
EXPORT int MPStandInSendRemoteCommand(const char *name, double positionTime)
{
    pthread_mutex_lock(&gate);
    id command = name == NULL ? NULL : command_named(name);
    remote_command state = { 0 };
    if (command != NULL) state = *(remote_command *)object_getIndexedIvars(command);
    pthread_mutex_unlock(&gate);
    if (command == NULL || !state.enabled) return -1;
    bool position = strcmp(name, "changePlaybackPositionCommand") == 0;
    id event = class_createInstance(objc_getClass(position ? "MPChangePlaybackPositionCommandEvent" : "MPRemoteCommandEvent"),
                                    sizeof(command_event));
    if (event == NULL) return -1;
    *(command_event *)object_getIndexedIvars(event) = (command_event){ command, positionTime };
    int succeeded = 0;
    for (int i = 0; i < state.count; i++)
        succeeded += SEND(long (*)(id, id, id), state.targets[i], state.actions[i], event) == 0;
    SEND(void (*)(id, id), event, s_release);
    return succeeded;
}

/* Artwork: its bounds and the block that hands out the image for a size. */
typedef struct { double width, height; } CGSize;
typedef struct block { void *isa; int flags, reserved; id (*invoke)(struct block *, CGSize); void *descriptor; } block;
typedef struct { CGSize bounds; block *handler; } artwork;

static id artwork_alloc(id type, id cmd) { (void)cmd; return class_createInstance(type, sizeof(artwork)); }

static id artwork_init(id self, id cmd, CGSize bounds, block *handler)
{
    (void)cmd;
    *(artwork *)object_getIndexedIvars(self) = (artwork){ bounds, handler };
    return self;
}

static id image_with_size(id self, id cmd, CGSize size)
{
    (void)cmd;
    block *handler = ((artwork *)object_getIndexedIvars(self))->handler;
    return handler == NULL || handler->invoke == NULL ? NULL : handler->invoke(handler, size);
}

static id define(const char *name, const char *super)
{
    id made = objc_allocateClassPair(objc_getClass(super), name, 0);
    objc_registerClassPair(made);
    return made;
}

static void method_of(id type, bool onClass, const char *selector, void *implementation, const char *types)
{
    class_addMethod(onClass ? object_getClass(type) : type, sel_registerName(selector), implementation, types);
}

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

    s_retain = sel_registerName("retain");
    s_release = sel_registerName("release");
    s_autorelease = sel_registerName("autorelease");

    id infoCenter = define("MPNowPlayingInfoCenter", "NSObject");
    method_of(infoCenter, true, "defaultCenter", default_center, "@@:");
    method_of(infoCenter, false, "nowPlayingInfo", now_playing_info, "@@:");
    method_of(infoCenter, false, "setNowPlayingInfo:", set_now_playing_info, "v@:@");
    method_of(infoCenter, false, "playbackState", playback_state, "Q@:");
    method_of(infoCenter, false, "setPlaybackState:", set_playback_state, "v@:Q");

    id commandCenter = define("MPRemoteCommandCenter", "NSObject");
    method_of(commandCenter, true, "sharedCommandCenter", shared_command_center, "@@:");
    for (size_t i = 0; i < COMMANDS; i++) method_of(commandCenter, false, command_names[i], command_for, "@@:");

    id command = define("MPRemoteCommand", "NSObject");
    method_of(command, false, "addTarget:action:", add_target, "v@:@:");
    method_of(command, false, "removeTarget:", remove_target, "v@:@");
    method_of(command, false, "enabled", is_enabled, "B@:");
    method_of(command, false, "setEnabled:", set_enabled, "v@:B");
    define("MPChangePlaybackPositionCommand", "MPRemoteCommand");

    id event = define("MPRemoteCommandEvent", "NSObject");
    method_of(event, false, "command", event_command, "@@:");
    method_of(define("MPChangePlaybackPositionCommandEvent", "MPRemoteCommandEvent"), false, "positionTime", position_time, "d@:");

    id art = define("MPMediaItemArtwork", "NSObject");
    method_of(art, true, "alloc", artwork_alloc, "@@:");
    method_of(art, false, "initWithBoundsSize:requestHandler:", artwork_init, "@@:{CGSize=dd}@?");
    method_of(art, false, "imageWithSize:", image_with_size, "@@:{CGSize=dd}");
}
