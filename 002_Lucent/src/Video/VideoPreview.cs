using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using LibVLCSharp.Shared;
using IoPath = System.IO.Path;

namespace Lucent.Video;

/// <summary>
/// A video folded down so it plays the way a track does: on its own thread there's one video's player,
/// doing whatever the last request asked - showing a picture of one moment, playing from one, or holding
/// still - while the pictures it draws land in <see cref="Frames"/> for apps to paint. Opening a file only
/// reads its size, so a list of videos doesn't start a decode each; stopping is a request too, which a
/// host makes by throwing the preview away.
/// </summary>
public sealed class VideoPreview : IDisposable
{
    public VideoFrames Frames { get; } = new();

    private readonly LibVLC _libVlc;
    private readonly string _path;
    private readonly MediaPlayer _player;
    private readonly (int Width, int Height) _pictureSize;
    private readonly bool _rotated;
    private readonly Thread _worker;
    private readonly object _gate = new();
    private readonly ManualResetEventSlim _pictureCame = new();

    private Media? _media;
    private (Want Kind, double Seconds)? _request;
    private bool _quit, _disposed;
    private volatile bool _finding;
    private volatile bool _playing;
    private volatile bool _pauseOnPicture;
    private volatile bool _holding;

    public VideoPreview(string path)
    {
        // The media is parsed only for its size here; nothing is decoded until a request comes.
        _libVlc = VideoEngine.Get();
        _path = IoPath.GetFullPath(path);
        _media = new Media(_libVlc, _path);
        if (Task.Run(() => _media.Parse(timeout: 10000)).GetAwaiter().GetResult() == MediaParsedStatus.Failed)
        {
            _media.Dispose();
            throw new InvalidDataException("This file can't be played: it may be damaged, or not a video.");
        }
        var track = _media.Tracks.Where(track => track.TrackType == TrackType.Video)
            .Select(track => track.Data.Video).FirstOrDefault();
        _pictureSize = VideoFrames.SizeFor((int)track.Width, (int)track.Height, track.SarNum, track.SarDen);
        // Orientation values from 4 upward are the sideways ones; their sides are swapped in
        // OnPictureFormat.
        _rotated = (int)track.Orientation >= 4;
        _player = new MediaPlayer(_libVlc);
        _player.SetVideoFormatCallbacks(OnPictureFormat, OnPictureCleanup);
        _player.SetVideoCallbacks(OnPictureLock, null, OnPictureShown);
        _worker = new Thread(Work) { IsBackground = true, Name = "Video preview" };
        _worker.Start();
    }

    /// <summary>True while play() has something to do: picturing one moment and holding is false.</summary>
    public bool IsPlaying => _playing && _player.IsPlaying;

    /// <summary>True while showing one moment's picture is in hand (between asking and that moment's picture coming).</summary>
    public bool IsFinding => _finding;

    /// <summary>Where the player is, in seconds.</summary>
    public double Time => Math.Max(0, _player.Time) / 1000.0;

    /// <summary>Show the moment <paramref name="seconds"/>'s picture, hold still there - for a seek while not playing.</summary>
    public void Show(double seconds) => Ask(Want.Show, seconds);

    /// <summary>Start - or keep - playing: from the moment asked when stopped, jumping there when already playing or held.</summary>
    public void Play(double seconds) => Ask(Want.Play, seconds);

    /// <summary>Hold the decode where it is.</summary>
    public void Pause() => Ask(Want.Pause, 0);

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            _quit = true;
            Monitor.Pulse(_gate);
        }
        // Set outside the lock so a ShowNow waiting on a picture wakes at once instead of after
        // its 3 seconds.
        _pictureCame.Set(); // and the worker out of showing one moment's picture
        _worker.Join();
        // Stopped only after the worker has ended, so no request can start the player again.
        _player.Stop();
        _player.Dispose();
        _media.Dispose();
        _pictureCame.Dispose();
        Frames.Dispose();
    }

    private void Ask(Want kind, double seconds)
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _request = (kind, seconds);
            // Set at once under the lock, so IsPlaying and IsFinding reflect the newest request
            // before the worker picks it up.
            _playing = kind == Want.Play;
            _finding = kind == Want.Show;
            Monitor.Pulse(_gate);
        }
    }

    private void Work()
    {
        while (true)
        {
            (Want Kind, double Seconds) wish;
            lock (_gate)
            {
                // Only the newest request is kept: requests that arrive while one runs replace
                // each other, so a burst of seeks plays only the last.
                while (_request is null && !_quit)
                    Monitor.Wait(_gate);
                if (_quit)
                    return;
                wish = _request!.Value;
                _request = null;
            }
            try
            {
                switch (wish.Kind)
                {
                    case Want.Show: ShowNow(wish.Seconds); break;
                    case Want.Play: PlayNow(wish.Seconds); break;
                    default:
                        // Cleared so a pending show doesn't later freeze on its picture after this
                        // pause.
                        _pauseOnPicture = false;
                        if (_player.State == VLCState.Playing)
                            _player.SetPause(true);
                        break;
                }
            }
            catch { } // a format libVLC won't decode: nothing to show, and the thread survives it
            // The moment has been found: but not over a wish that has come in while this one resolved.
            lock (_gate)
            {
                // A newer request is already queued, and Ask set _finding for it, so this one
                // mustn't clear it.
                if (_request is null && wish.Kind == Want.Show)
                    _finding = false;
            }
        }
    }

    // Paused on a picture: start the video just long enough to see that picture of this moment, then
    // freeze on it, so play can carry on from there.
    private void ShowNow(double seconds)
    {
        _pictureCame.Reset();
        StartAt(seconds, showOne: true);
        // At most 3 seconds: a moment that never yields a picture still pauses, with the old
        // picture kept.
        _pictureCame.Wait(TimeSpan.FromSeconds(3));
        if (!_quit)
            _player.SetPause(true);
    }

    private void PlayNow(double seconds)
    {
        _pauseOnPicture = false;
        _holding = false;
        // Seeking within a running player avoids reopening the file; only a stopped player is
        // restarted.
        if (_player.State is VLCState.Playing or VLCState.Paused)
        {
            _player.Time = (long)(seconds * 1000);
            _player.SetPause(false);
        }
        else
            StartAt(seconds, showOne: false);
    }

    private void StartAt(double seconds, bool showOne)
    {
        // The player is stopped before its media is replaced and the old one disposed.
        _player.Stop();
        var media = new Media(_libVlc, _path); // a media can be in only one player at a time
        media.AddOption(":no-audio"); // a preview plays silently
        // Formatted with the current culture, so a decimal comma is turned into the point libVLC's
        // option expects.
        media.AddOption($":start-time={seconds:0.###}".Replace(',', '.'));
        // libVLC reads a first stretch of the file before it seeks to the start time, and a picture
        // from it can come out first; started paused, it seeks before reading, and is then let go.
        media.AddOption(":start-paused");
        _player.Media = media;
        _media!.Dispose();
        _media = media;
        _holding = false;
        // The first picture then sets _holding, after which OnPictureShown drops pictures until
        // PlayNow clears it.
        _pauseOnPicture = showOne;
        _player.Play();
        _player.SetPause(false);
    }

    private uint OnPictureFormat(ref nint opaque, nint chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines)
    {
        var (outWidth, outHeight) = _pictureSize;
        // A 0 side means parsing found no size, so the decoder's own size is capped as square
        // pixels.
        if (outWidth == 0 || outHeight == 0)
            // The size wasn't known in advance (nothing parsed it): use the decoded picture, capped.
            (outWidth, outHeight) = VideoFrames.SizeFor((int)width, (int)height, 1, 1);
        else if (_rotated)
            (outWidth, outHeight) = (outHeight, outWidth);
        // Pictures come as 32-bit RGB, one unpadded plane.
        Marshal.Copy("RV32"u8.ToArray(), 0, chroma, 4);
        width = (uint)outWidth;
        height = (uint)outHeight;
        pitches = (uint)(outWidth * 4);
        lines = (uint)outHeight;
        Frames.SetSize(outWidth, outHeight);
        // 1 tells libVLC one plane is in use.
        return 1;
    }

    private void OnPictureCleanup(ref nint opaque)
    {
    }

    private nint OnPictureLock(nint opaque, nint planes)
    {
        // While no memory is allocated this hands the decoder 0 as its plane.
        Marshal.WriteIntPtr(planes, Frames.BeginPicture());
        return 0;
    }

    private void OnPictureShown(nint opaque, nint picture)
    {
        // While held on a shown moment, further decoded pictures don't replace it.
        if (_holding)
            return;
        Frames.FinishPicture();
        if (_pauseOnPicture)
        {
            _pauseOnPicture = false;
            _holding = true;
            _pictureCame.Set();
        }
    }

    private enum Want { Show, Play, Pause }
}
