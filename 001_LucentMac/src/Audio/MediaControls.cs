using Avalonia.Threading;
using Lucent.Mac.Interop;
using Lucent.Playlist;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using static Lucent.Mac.Interop.ObjC;

namespace Lucent.Mac.Audio;

/// <summary>
/// System media controls — Control Center, media keys, Bluetooth headphones, AirPods.
/// </summary>
/// <remarks>
/// MediaPlayer is reached through the Objective-C runtime, and the command
/// target is an Objective-C object.
/// </remarks>
public sealed partial class MediaControls : IDisposable
{
    /// <summary>
    /// The side of the artwork, in pixels.
    /// </summary>
    private const int CoverPixels = 512;

    /// <summary>
    /// The Objective-C runtime's message send, bound once for each argument shape the calls below
    /// need.
    /// </summary>
    private const string Runtime = "/usr/lib/libobjc.A.dylib";

    private const string Framework =
        "/System/Library/Frameworks/MediaPlayer.framework/MediaPlayer";

    /// <summary>
    /// The values a command handler hands back to MediaPlayer: success, or a command that did not
    /// run.
    /// </summary>
    private const nint HandlerSuccess = 0;
    private const nint HandlerCommandFailed = 200;

    /// <summary>
    /// The playback states the info center takes; anything but playing or paused is published as
    /// stopped.
    /// </summary>
    private const ulong StatePlaying = 1;
    private const ulong StatePaused = 2;
    private const ulong StateStopped = 3;

    private const nint MediaTypeAudio = 1;
    /// <summary>
    /// The handler signature: returns a long and takes self, the selector and one object, the
    /// command event.
    /// </summary>
    private const string HandlerTypes = "q@:@";

    /// <summary>
    /// The one live client. Handlers are static methods, so they reach it
    /// through here.
    /// </summary>
    private static MediaControls current;

    /// <summary>
    /// The image the artwork hands out, read and replaced only under
    /// <see cref="CoverLock"/> — MediaPlayer asks for it from a thread of its own.
    /// </summary>
    private static nint coverImage;

    /// <summary>
    /// The block MediaPlayer calls for artwork at a given size; kept alongside coverImage so both
    /// change together.
    /// </summary>
    private static nint coverBlock;

    private static readonly object CoverLock = new();

    /// <summary>
    /// Zero when the now-playing center was not reached; every public member checks IsAvailable
    /// first.
    /// </summary>
    private readonly nint infoCenter;
    private readonly nint target;
    /// <summary>
    /// Every remote command that got a target, so Dispose can remove that target from each of them.
    /// </summary>
    private readonly List<nint> commands;
    private readonly Dictionary<MediaCommand, nint> commandFor;
    private readonly nint seekCommand;
    private readonly Keys keys;
    private Track track;
    private MediaState state;
    private TimeSpan position;
    private TimeSpan duration;
    /// <summary>
    /// When the position was last published; ShownPosition adds the time since then while playing.
    /// </summary>
    private DateTime publishedAt;
    /// <summary>
    /// The token source of the newest cover load; replacing it cancels the older load, so a late
    /// picture is dropped.
    /// </summary>
    private CancellationTokenSource loadingCover;

    private nint artwork;
    private bool loggedFailure;
    private bool disposed;

    /// <summary>
    /// Moves smaller than this are left to the system's own extrapolation.
    /// </summary>
    private static readonly TimeSpan PositionSlack = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Each binding's parameter types must match what the selector expects, because objc_msgSend is
    /// not type-checked.
    /// </summary>
    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial nint IntPtr_msgSend_Double(
        nint receiver, nint selector, double argument);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial nint IntPtr_msgSend_IntPtr_nuint(
        nint receiver, nint selector, nint bytes, nuint length);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial nint IntPtr_msgSend_CGSize_IntPtr(
        nint receiver, nint selector, CGSize size, nint block);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial nint IntPtr_msgSend_CGSize(
        nint receiver, nint selector, CGSize size);

    [LibraryImport(Runtime, EntryPoint = "objc_msgSend")]
    private static partial void void_msgSend_IntPtr_IntPtr(
        nint receiver, nint selector, nint first, nint second);

    /// <summary>
    /// Joins the system's now-playing center and remote commands, through MediaPlayer's classes.
    /// Where MediaPlayer or its classes are not there, the controls stay unavailable and every
    /// call does nothing.
    /// </summary>
    public unsafe MediaControls()
    {
        commands = new List<nint>();
        commandFor = new Dictionary<MediaCommand, nint>();
        if (!NativeLibrary.TryLoad(Framework, out var library))
        {
            return;
        }

        try
        {
            var commandCenter = Send(Class("MPRemoteCommandCenter"), "sharedCommandCenter");
            var center = Send(Class("MPNowPlayingInfoCenter"), "defaultCenter");
            if (center == 0 || commandCenter == 0)
            {
                return;
            }

            keys = new Keys(library);
            // The handlers are static; the target class only routes each selector to one of them.
            var targetClass = Subclass("LucentMediaTarget", "NSObject",
                ("lucentPlayPause:", (nint)(delegate* unmanaged<nint, nint, nint, nint>)&OnPlayPause, HandlerTypes),
                ("lucentPlay:", (nint)(delegate* unmanaged<nint, nint, nint, nint>)&OnPlay, HandlerTypes),
                ("lucentPause:", (nint)(delegate* unmanaged<nint, nint, nint, nint>)&OnPause, HandlerTypes),
                ("lucentStop:", (nint)(delegate* unmanaged<nint, nint, nint, nint>)&OnStop, HandlerTypes),
                ("lucentNext:", (nint)(delegate* unmanaged<nint, nint, nint, nint>)&OnNext, HandlerTypes),
                ("lucentPrevious:", (nint)(delegate* unmanaged<nint, nint, nint, nint>)&OnPrevious, HandlerTypes),
                ("lucentSeek:", (nint)(delegate* unmanaged<nint, nint, nint, nint>)&OnSeek, HandlerTypes));
            target = Send(Send(targetClass, "alloc"), "init");
            if (target == 0)
            {
                return;
            }

            current = this;
            AddCommand(commandCenter, "togglePlayPauseCommand", "lucentPlayPause:", MediaCommand.PlayPause);
            AddCommand(commandCenter, "playCommand", "lucentPlay:", MediaCommand.Play);
            AddCommand(commandCenter, "pauseCommand", "lucentPause:", MediaCommand.Pause);
            AddCommand(commandCenter, "stopCommand", "lucentStop:", MediaCommand.Stop);
            AddCommand(commandCenter, "nextTrackCommand", "lucentNext:", MediaCommand.Next);
            AddCommand(commandCenter, "previousTrackCommand", "lucentPrevious:", MediaCommand.Previous);
            seekCommand = AddCommand(commandCenter, "changePlaybackPositionCommand", "lucentSeek:", null);
            infoCenter = center;
        }
        catch (Exception failure)
        {
            ErrorLog.Write("Mac media controls", failure);
        }
    }

    /// <summary>
    /// A command is due — on the UI thread.
    /// </summary>
    public event EventHandler<MediaCommand> CommandReceived;

    /// <summary>
    /// The seek bar asked to move — on the UI thread.
    /// </summary>
    public event EventHandler<TimeSpan> SeekRequested;

    /// <summary>
    /// Whether the system's now-playing center was reached.
    /// </summary>
    public bool IsAvailable => infoCenter != 0;

    /// <summary>
    /// What is playing — its words, its seconds, and its artwork. The artwork
    /// is read off the disk only here.
    /// </summary>
    public void ShowTrack(Track track)
    {
        // Showing the same track again is skipped, so its cover is not reloaded and its position
        // is not reset.
        if (!IsAvailable || disposed || track == this.track)
        {
            return;
        }

        this.track = track;
        // The old track's cover load is cancelled and its artwork is cleared before publishing, so
        // it never appears under the new title.
        loadingCover?.Cancel();
        loadingCover = null;
        Try(() => SetCover(0, default));
        position = TimeSpan.Zero;
        duration = track?.Duration ?? TimeSpan.Zero;
        Try(Publish);
        if (track != null)
        {
            LoadCover(track);
        }
    }

    /// <summary>
    /// How playback is running.
    /// </summary>
    public void ShowState(MediaState state, bool canSkip)
    {
        if (!IsAvailable || disposed)
        {
            return;
        }

        // The extrapolated position is frozen before the state changes; otherwise a pause would
        // publish the position as it stood at the last publish.
        position = ShownPosition();
        this.state = state;
        Try(() =>
        {
            // Play and PlayPause stay usable while paused or stopped; only Pause needs playback to
            // be running.
            Enable(MediaCommand.PlayPause, state != MediaState.Closed);
            Enable(MediaCommand.Play, state != MediaState.Closed);
            Enable(MediaCommand.Pause, state == MediaState.Playing);
            Enable(MediaCommand.Stop,
                state is MediaState.Playing or MediaState.Paused);
            Enable(MediaCommand.Next, canSkip);
            Enable(MediaCommand.Previous, canSkip);

            if (seekCommand != 0)
            {
                SendVoid(
                    seekCommand,
                    "setEnabled:",
                    state is MediaState.Playing or MediaState.Paused);
            }

            Publish();
        });
    }

    /// <summary>How far along it is, for the system's own playback position.</summary>
    public void ShowPosition(TimeSpan position, TimeSpan duration)
    {
        if (!IsAvailable || disposed)
        {
            return;
        }

        // Negative durations count as unknown (zero). Position is then clamped into 0..duration,
        // so with a zero duration it is always zero.
        if (duration < TimeSpan.Zero)
        {
            duration = TimeSpan.Zero;
        }

        position =
            position < TimeSpan.Zero ? TimeSpan.Zero :
            position > duration ? duration : position;

        // Skipped when the duration is unchanged and the system's own extrapolation is within a
        // second. For example, with 62.4s shown, a report of 63.0s does not publish.
        if (duration == this.duration &&
            (position - ShownPosition()).Duration() < PositionSlack)
        {
            return;
        }

        this.position = position;
        this.duration = duration;
        Try(Publish);
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Set before the native teardown, so command callbacks already queued on the UI thread see
        // disposed and do nothing.
        disposed = true;
        loadingCover?.Cancel();
        if (!IsAvailable)
        {
            return;
        }

        Try(() =>
        {
            foreach (var command in commands)
            {
                // Targets are removed before the target object is released, so MediaPlayer never
                // calls into a freed object.
                SendVoid(command, "removeTarget:", target);
            }

            SendVoid(infoCenter, "setNowPlayingInfo:", 0);
            SendVoid(infoCenter, "setPlaybackState:", StateStopped);
            SetCover(0, default);
            Release(target);
        });
        commands.Clear();
        // A newer instance may already own current; only this instance's own entry is cleared.
        if (current == this)
        {
            current = null;
        }
    }

    internal unsafe void ShowCover(byte[] picture)
    {
        if (!IsAvailable || disposed)
        {
            return;
        }

        Try(() =>
        {
            // Drains the autoreleased data object.
            using var pool = AutoreleasePool.Begin();
            nint image;

            fixed (byte* bytes = picture)
            {
                var data = IntPtr_msgSend_IntPtr_nuint(
                    Class("NSData"),
                    Selector("dataWithBytes:length:"),
                    (nint)bytes,
                    (nuint)picture.Length);
                // MediaPlayer gets its own copy of the bytes from dataWithBytes, so the fixed pin
                // only has to last for this call.
                image = Send(Send(Class("NSImage"), "alloc"), "initWithData:", data);
            }

            if (image == 0)
            {
                return;
            }

            // An image without a size of its own gets the square the artwork
            // was loaded at.
            var square = ReadValue<CGSize>(image, "size");
            if (square.Width <= 0 || square.Height <= 0)
            {
                square = new CGSize { Width = CoverPixels, Height = CoverPixels };
            }

            SetCover(image, square);
            // SetCover is expected to keep its own reference, so the alloc/init reference is
            // dropped here.
            Release(image);
            Publish();
        });
    }

    /// <summary>
    /// Replaces the artwork: the image is kept for the request block, and a new artwork object
    /// that asks the block for it goes into the next publish. Zero clears both.
    /// </summary>
    private unsafe void SetCover(nint image, CGSize square)
    {
        nint old;
        lock (CoverLock)
        {
            old = coverImage;
            coverImage = image;
            if (image != 0)
            {
                Send(image, "retain");
                if (coverBlock == 0)
                {
                    coverBlock = WebKit.GlobalBlock(
                        (nint)(delegate* unmanaged<nint, CGSize, nint>)&OnCoverRequested, "@24@?0{CGSize=dd}8");
                }
            }
        }

        Release(old);
        Release(artwork);
        artwork = 0;
        if (image != 0)
        {
            artwork = IntPtr_msgSend_CGSize_IntPtr(
                Send(Class("MPMediaItemArtwork"), "alloc"),
                Selector("initWithBoundsSize:requestHandler:"),
                square,
                coverBlock);
        }
    }

    private nint AddCommand(
        nint commandCenter, string property, string action, MediaCommand? command)
    {
        // Zero when this command center has no such property; the command is then left out of
        // commands and commandFor.
        var remote = Send(commandCenter, property);
        if (remote == 0)
        {
            return 0;
        }

        void_msgSend_IntPtr_IntPtr(
            remote, Selector("addTarget:action:"), target, Selector(action));

        // Off until ShowState says what playback allows.
        SendVoid(remote, "setEnabled:", false);

        commands.Add(remote);
        if (command.HasValue)
        {
            // Commands with no MediaCommand, such as seeking, are tracked only for removal.
            commandFor[command.Value] = remote;
        }

        return remote;
    }

    private void Enable(MediaCommand command, bool enabled)
    {
        if (commandFor.TryGetValue(command, out var remote))
        {
            SendVoid(remote, "setEnabled:", enabled);
        }
    }

    /// <summary>
    /// Where the system's clock stands now — MediaPlayer extrapolates the
    /// position between publishes, so this remembers when it last published.
    /// </summary>
    private TimeSpan ShownPosition()
    {
        var shown = position;
        if (state == MediaState.Playing)
        {
            shown += DateTime.UtcNow - publishedAt;
        }

        // The position is capped at the duration only when the duration is known; with zero
        // duration the extrapolation runs on.
        return duration > TimeSpan.Zero && shown > duration
            ? duration
            : shown;
    }

    private void Publish()
    {
        // Keys is null when the framework symbols could not be loaded; nothing is published then.
        var keys = this.keys;
        if (keys == null)
        {
            return;
        }

        // Each publish makes a handful of autoreleased objects; the pool
        // drains them.
        using var pool = AutoreleasePool.Begin();
        // Stamped before anything is sent, so ShownPosition extrapolates from the same moment the
        // system does.
        publishedAt = DateTime.UtcNow;
        SendVoid(
            infoCenter,
            "setPlaybackState:",
            state switch
            {
                MediaState.Playing => StatePlaying,
                MediaState.Paused => StatePaused,
                _ => StateStopped,
            });

        // The playback state is still sent above, so a cleared track reports as stopped with no
        // info.
        if (track is not { } nowPlaying || state == MediaState.Closed)
        {
            SendVoid(infoCenter, "setNowPlayingInfo:", 0);
            return;
        }

        var info = Send(Class("NSMutableDictionary"), "dictionary");
        void Set(nint key, nint value)
        {
            // A missing key or value is a missing field.
            if (key != 0 && value != 0)
            {
                void_msgSend_IntPtr_IntPtr(
                    info, Selector("setObject:forKey:"), value, key);
            }
        }

        Set(keys.Title, WebKit.String(nowPlaying.Title));
        if (!string.IsNullOrEmpty(nowPlaying.Artist))
        {
            Set(keys.Artist, WebKit.String(nowPlaying.Artist));
        }

        if (!string.IsNullOrEmpty(nowPlaying.Album))
        {
            Set(keys.Album, WebKit.String(nowPlaying.Album));
        }

        if (duration > TimeSpan.Zero)
        {
            Set(keys.Duration, Number(duration.TotalSeconds));
        }

        Set(keys.Elapsed, Number(position.TotalSeconds));
        // A zero rate while paused stops the system's extrapolation of the elapsed time.
        Set(keys.Rate, Number(state == MediaState.Playing ? 1 : 0));
        Set(keys.DefaultRate, Number(1));
        Set(keys.MediaType,
            Send(Class("NSNumber"), "numberWithInteger:", MediaTypeAudio));
        Set(keys.Artwork, artwork);

        SendVoid(infoCenter, "setNowPlayingInfo:", info);
    }

    /// <summary>
    /// The artwork is read and encoded on a worker, and handed to MediaPlayer
    /// only if the track has not moved on.
    /// </summary>
    private async void LoadCover(Track track)
    {
        var loading = new CancellationTokenSource();
        loadingCover = loading;
        byte[] picture;
        try
        {
            picture = await Task.Run(
                () => CoverPicture(track.Path, loading.Token),
                loading.Token);
        }
        catch (Exception)
        {
            return;
        }

        // Cancellation is checked again after the await, because the token is only observed at
        // points inside the worker.
        if (picture is null || loading.IsCancellationRequested || disposed)
        {
            return;
        }

        ShowCover(picture);
    }

    /// <summary>
    /// The artwork a track shows, read by the library's own reader.
    /// </summary>
    private static byte[] CoverPicture(string path, CancellationToken token)
    {
        var loaded = Library.CoverArt.LoadForTrack(path, CoverPixels, token);
        if (loaded is null)
        {
            return null;
        }

        var picture = Library.CoverArt.EncodeJpeg(loaded.Image, 90);
        token.ThrowIfCancellationRequested();
        return picture;
    }

    private static nint Number(double value) =>
        IntPtr_msgSend_Double(
            Class("NSNumber"), Selector("numberWithDouble:"), value);

    /// <summary>
    /// Native failures are swallowed so media controls never take down playback; only the first one
    /// is logged, so a failure on every publish logs once.
    /// </summary>
    private void Try(Action action)
    {
        try
        {
            action();
        }
        catch (Exception failure)
        {
            if (!loggedFailure)
            {
                loggedFailure = true;
                ErrorLog.Write("Mac media controls", failure);
            }
        }
    }

    [UnmanagedCallersOnly]
    private static nint OnPlayPause(nint self, nint selector, nint commandEvent) =>
        Receive(MediaCommand.PlayPause);

    [UnmanagedCallersOnly]
    private static nint OnPlay(nint self, nint selector, nint commandEvent) =>
        Receive(MediaCommand.Play);

    [UnmanagedCallersOnly]
    private static nint OnPause(nint self, nint selector, nint commandEvent) =>
        Receive(MediaCommand.Pause);

    [UnmanagedCallersOnly]
    private static nint OnStop(nint self, nint selector, nint commandEvent) =>
        Receive(MediaCommand.Stop);

    [UnmanagedCallersOnly]
    private static nint OnNext(nint self, nint selector, nint commandEvent) =>
        Receive(MediaCommand.Next);

    [UnmanagedCallersOnly]
    private static nint OnPrevious(nint self, nint selector, nint commandEvent) =>
        Receive(MediaCommand.Previous);

    [UnmanagedCallersOnly]
    private static nint OnSeek(nint self, nint selector, nint commandEvent)
    {
        // Handlers run on MediaPlayer's thread; they read current once and hand the work to the UI
        // thread.
        var center = current;
        if (center == null)
        {
            return HandlerCommandFailed;
        }

        TimeSpan position;
        try
        {
            // Only seek events carry positionTime; any other event object fails the command
            // instead of crashing the handler.
            if (commandEvent == 0 ||
                !SendBool(commandEvent, "respondsToSelector:", Selector("positionTime")))
            {
                return HandlerCommandFailed;
            }

            var seconds = SendDouble(commandEvent, "positionTime");
            if (double.IsNaN(seconds) || double.IsInfinity(seconds))
            {
                return HandlerCommandFailed;
            }

            // Negative times clamp to the start.
            position = TimeSpan.FromSeconds(Math.Max(0, seconds));
            Dispatcher.UIThread.Post(() =>
            {
                if (!center.disposed)
                {
                    center.SeekRequested?.Invoke(center, position);
                }
            });
        }
        catch (Exception)
        {
            return HandlerCommandFailed;
        }

        return HandlerSuccess;
    }

    private static nint Receive(MediaCommand command)
    {
        var center = current;
        if (center == null)
        {
            return HandlerCommandFailed;
        }

        try
        {
            Dispatcher.UIThread.Post(() => center.Raise(command));
        }
        catch (Exception)
        {
            return HandlerCommandFailed;
        }

        return HandlerSuccess;
    }

    private void Raise(MediaCommand command)
    {
        if (!disposed)
        {
            CommandReceived?.Invoke(this, command);
        }
    }

    /// <summary>
    /// The artwork as MediaPlayer asks for it.
    /// </summary>
    [UnmanagedCallersOnly]
    private static nint OnCoverRequested(nint block, CGSize size)
    {
        try
        {
            nint image;
            // The image is retained under the lock, so a SetCover on another thread cannot release
            // it before it is handed back autoreleased.
            lock (CoverLock)
            {
                image = coverImage;
                if (image != 0)
                {
                    Send(image, "retain");
                }
            }

            // Nothing, for a track that has no artwork.
            return image == 0 ? 0 : Send(image, "autorelease");
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private sealed class Keys
    {
        public Keys(nint library)
        {
            Title = Read(library, "MPMediaItemPropertyTitle");
            Artist = Read(library, "MPMediaItemPropertyArtist");
            Album = Read(library, "MPMediaItemPropertyAlbumTitle");
            Duration = Read(library, "MPMediaItemPropertyPlaybackDuration");
            Artwork = Read(library, "MPMediaItemPropertyArtwork");
            Elapsed = Read(library, "MPNowPlayingInfoPropertyElapsedPlaybackTime");
            Rate = Read(library, "MPNowPlayingInfoPropertyPlaybackRate");
            DefaultRate = Read(library, "MPNowPlayingInfoPropertyDefaultPlaybackRate");
            MediaType = Read(library, "MPNowPlayingInfoPropertyMediaType");
        }

        public nint Title { get; }

        public nint Artist { get; }

        public nint Album { get; }

        public nint Duration { get; }

        public nint Artwork { get; }

        public nint Elapsed { get; }

        public nint Rate { get; }

        public nint DefaultRate { get; }

        public nint MediaType { get; }

        /// <summary>A data symbol is the address of a variable holding a string.</summary>
        private static nint Read(nint library, string name) =>
            NativeLibrary.TryGetExport(library, name, out var address)
                ? Marshal.ReadIntPtr(address)
                : 0;
    }

    /// <summary>
    /// What MediaPlayer can be asked to do right now, read back.
    /// </summary>
    internal (string Title, bool Registered, bool? HasArtwork) ReadBack()
    {
        if (!IsAvailable || keys is null)
        {
            return (null, false, null);
        }

        // The info center answers with autoreleased objects.
        using var pool = AutoreleasePool.Begin();
        var info = Send(infoCenter, "nowPlayingInfo");
        var title = info == 0 ? null : WebKit.ReadString(
            Send(info, "objectForKey:", keys.Title));

        // Seven: the six play commands plus seek, all of which must have been found.
        var registered = commands.Count == 7 &&
            commands.TrueForAll(command => command != 0);

        // Every handler has to be there and answer.
        foreach (var selector in new[]
        {
            "lucentPlayPause:", "lucentPlay:", "lucentPause:", "lucentStop:",
            "lucentNext:", "lucentPrevious:", "lucentSeek:",
        })
        {
            registered &= SendBool(target, "respondsToSelector:", Selector(selector));
        }

        // The artwork has to answer one request for a real size.
        bool? hasArtwork = null;
        var art = info == 0 || keys.Artwork == 0
            ? 0
            : Send(info, "objectForKey:", keys.Artwork);
        if (art != 0)
        {
            // Asks for a 64×64 image, which runs the artwork's request block the way MediaPlayer
            // would.
            var shown = IntPtr_msgSend_CGSize(
                art,
                Selector("imageWithSize:"),
                new CGSize { Width = 64, Height = 64 });
            hasArtwork = shown != 0;
        }

        return (title, registered, hasArtwork);
    }
}
