/*
 * A disposable live audio stream that exposes an NAudio WaveStream, its title, buffering state,
 * bitrate and codec, with events for a title change and for a lost stream.
 */
using NAudio.Wave;

namespace Lucent.Radio;

public interface ILiveStream : IDisposable
{
    WaveStream Sound { get; }
    string NowPlaying { get; }
    bool IsBuffering { get; }
    int Bitrate { get; }
    string Codec { get; }

    event Action<string> TitleChanged;
    event Action<Exception> Lost;
}
