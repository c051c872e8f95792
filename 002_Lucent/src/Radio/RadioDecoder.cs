namespace Lucent.Radio;

using NAudio.Wave;
using NLayer.NAudioSupport;

/// <summary>A radio station's stream, decoded to PCM a frame at a time.</summary>
internal abstract class RadioDecoder : IDisposable
{
    /// <summary>The most of the stream that is held back while looking for its first frames.</summary>
    protected const int SearchLimit = 262_144;

    /// <summary>One 1152-sample MPEG-1 layer-III frame at 320 kbps is about 1,045 bytes at 44.1 kHz; nothing above ~2 KB is a real frame. 32 KB keeps clear.</summary>
    public const int MaxFrameBytes = 1 << 15;

    public abstract WaveFormat Format { get; }

    public abstract int Bitrate { get; }

    public abstract string Codec { get; }

    /// <summary>Decodes the next frame into <paramref name="pcm"/> and returns how many bytes it wrote. Returns 0 for a frame that gave nothing, and -1 when the stream has ended.</summary>
    public abstract int Next(byte[] pcm);

    /// <summary>Opens the decoder for the station's codec. That decoder reads the rest of the stream a frame at a time.</summary>
    /// <exception cref="RadioProblem"><c>Unreadable</c> — it isn't something Lucent can play.</exception>
    public static RadioDecoder Open(IcyStream audio, RadioCodec codec) =>
        codec == RadioCodec.Aac ? AacRadioDecoder.Open(audio) : Mp3RadioDecoder.Open(audio);

    public virtual void Dispose()
    {
    }
}

internal sealed class Mp3RadioDecoder : RadioDecoder
{
    private readonly IcyStream _audio;

    /// <summary>
    /// The two frames found by Open, decoded before anything more is read from the stream.
    /// </summary>
    private readonly Queue<Mp3Frame> _first;

    private readonly WaveFormat _format;

    private Mp3FrameDecompressor _decompressor;

    private Mp3RadioDecoder(IcyStream audio, Queue<Mp3Frame> first)
    {
        this._audio = audio;
        this._first = first;
        var frame = first.Peek();
        this._decompressor = Decompressor(frame);
        this._format = this._decompressor.OutputFormat;
        // Bitrate is only what the first frame says; a variable-rate stream may differ later.
        this.Bitrate = frame.BitRate / 1000;
    }

    public override WaveFormat Format => this._format;

    public override int Bitrate { get; }

    public override string Codec => "MP3";

    /// <summary>Reads frames from the front until two frames, back to back, agree on sample rate and channels. Holds at most <see cref="SearchLimit"/> bytes back while looking, so a stream that isn't MP3 ends in the one MP3 problem rather than running on.</summary>
    public static Mp3RadioDecoder Open(IcyStream audio)
    {
        // Without this cap, a stream that never holds two matching frames could be read on without
        // end.
        audio.Limit = SearchLimit;
        try
        {
            var first = Mp3Frame.LoadFromStream(audio);
            while (first is not null)
            {
                var second = Mp3Frame.LoadFromStream(audio);
                if (second is null)
                {
                    break;
                }

                if (second.SampleRate == first.SampleRate && Channels(second) == Channels(first)
                    && second.FileOffset == first.FileOffset + first.FrameLength)
                {
                    return new Mp3RadioDecoder(audio, new Queue<Mp3Frame>([first, second]));
                }

                // No match, so the second frame is tried as the first of a new pair.
                first = second;
            }
        }
        catch (EndOfStreamException)
        {
        }
        finally
        {

            // No limit once the search is over, whichever way it ended.
            audio.Limit = 0;
        }

        throw new RadioProblem("The station's stream isn't MP3 audio Lucent can play.") { Unreadable = true };
    }

    /// <summary>Decodes the next frame into <paramref name="pcm"/>. Returns -1 when the stream has run out of frames, and 0 for a frame that is skipped or fails to decode.</summary>
    public override int Next(byte[] pcm)
    {
        Mp3Frame frame;
        try
        {
            frame = this._first.Count > 0 ? this._first.Dequeue() : Mp3Frame.LoadFromStream(this._audio);
        }
        catch (EndOfStreamException)
        {
            return -1;
        }
        if (frame == null)
        {
            return -1;
        }

        // A change of rate or channels partway through would not fit the format the player was
        // opened with.
        if (frame.SampleRate != this._format.SampleRate || Channels(frame) != this._format.Channels)
        {

            // Skipped rather than decoded into a format other than the one the player was given.
            return 0;
        }

        try
        {
            return this._decompressor.DecompressFrame(frame, pcm, 0);
        }
        catch (Exception)
        {

            // The decompressor keeps state between frames, so when a frame fails it is rebuilt rather than left halfway through one.
            this._decompressor.Dispose();
            this._decompressor = Decompressor(frame);
            return 0;
        }
    }

    public override void Dispose()
    {
        this._decompressor.Dispose();
    }

    private static Mp3FrameDecompressor Decompressor(Mp3Frame frame) =>
        new(new Mp3WaveFormat(frame.SampleRate, Channels(frame), frame.FrameLength, frame.BitRate));

    /// <summary>
    /// Stereo, joint stereo and dual channel all give two channels.
    /// </summary>
    private static int Channels(Mp3Frame frame) =>
        frame.ChannelMode != ChannelMode.Mono ? 2 : 1;
}
