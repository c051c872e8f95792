namespace Lucent.Radio;

using System.Buffers.Binary;
using NAudio.Wave;
using SharpJaad.AAC;

/// <summary>An AAC station: ADTS frames read off the stream one at a time, their headers giving
/// the decoder its configuration, decoded to 32-bit float samples as the MP3 decoder gives.</summary>
internal sealed class AacRadioDecoder : RadioDecoder
{
    private readonly IcyStream _audio;
    private readonly Decoder _decoder;
    private readonly SampleBuffer _decoded = new();

    /// <summary>The first frame, found by Open and decoded first.</summary>
    private byte[] _first;

    private AacRadioDecoder(IcyStream audio, Decoder decoder, byte[] first, WaveFormat format, int bitrate)
    {
        _audio = audio;
        _decoder = decoder;
        _first = first;
        _decoded.SetBigEndian(false);
        Format = format;
        Bitrate = bitrate;
    }

    public override WaveFormat Format { get; }

    public override int Bitrate { get; }

    public override string Codec => "AAC";

    /// <summary>Finds the first ADTS frame within <see cref="RadioDecoder.SearchLimit"/> bytes and
    /// makes a decoder from its header.</summary>
    public static AacRadioDecoder Open(IcyStream audio)
    {
        audio.Limit = SearchLimit;
        byte[] first;
        try
        {
            first = NextFrame(audio);
        }
        finally
        {
            audio.Limit = 0;
        }
        if (first == null)
            throw new RadioProblem("The station's stream isn't AAC audio Lucent can play.") { Unreadable = true };

        // The ADTS header's profile, rate index and channels are the AudioSpecificConfig's first
        // two bytes: object type (profile + 1), rate index, channel configuration.
        int objectType = (first[2] >> 6) + 1, rateIndex = (first[2] >> 2) & 0xF;
        int channels = (first[2] & 1) << 2 | first[3] >> 6;
        var config = new byte[2];
        BinaryPrimitives.WriteUInt16BigEndian(config, (ushort)(objectType << 11 | rateIndex << 7 | channels << 3));
        Decoder decoder;
        try
        {
            decoder = new Decoder(config);
        }
        catch (Exception ex) when (ex is not RadioProblem)
        {
            throw new RadioProblem("This station streams AAC, which Lucent's own radio player can't decode here.", ex)
                { Unreadable = true };
        }

        int rate = rateIndex < Mp4Pieces.SampleRates.Length ? Mp4Pieces.SampleRates[rateIndex] : 44100;
        // Frames of 1024 samples each: the frame's bytes times eight, per 1024 samples, per second.
        int bitrate = (int)Math.Round(first.Length * 8.0 * rate / 1024 / 1000);
        return new AacRadioDecoder(audio, decoder, first, WaveFormat.CreateIeeeFloatWaveFormat(rate, Math.Max(1, channels)), bitrate);
    }

    public override int Next(byte[] pcm)
    {
        var frame = _first ?? NextFrame(_audio);
        _first = null;
        if (frame == null) return -1;
        try
        {
            // The decoder takes the raw frame: past the header, and past its CRC when it has one.
            _decoder.DecodeFrame(frame[((frame[1] & 1) == 0 ? 9 : 7)..], _decoded);
        }
        catch (Exception)
        {
            // A frame that fails gives nothing; the next may decode.
            return 0;
        }

        // Decoded frames of another shape than the one the player was opened with are skipped.
        if (_decoded.SampleRate != Format.SampleRate || _decoded.Channels != Format.Channels) return 0;
        int samples = Math.Min(_decoded.Data.Length / 2, pcm.Length / 4);
        for (int i = 0; i < samples; i++)
            BinaryPrimitives.WriteSingleLittleEndian(pcm.AsSpan(i * 4),
                BinaryPrimitives.ReadInt16LittleEndian(_decoded.Data.AsSpan(i * 2)) / 32768f);
        return samples * 4;
    }

    /// <summary>The next whole ADTS frame, header and all, or null when the stream ends. Bytes
    /// before a header are skipped.</summary>
    private static byte[] NextFrame(Stream audio)
    {
        var header = new byte[7];
        if (audio.Read(header, 0, 7) < 7) return null;
        // Sync word 0xFFF with layer 00: a header; else move on a byte.
        while (!(header[0] == 0xFF && (header[1] & 0xF6) == 0xF0 && ((header[2] >> 2) & 0xF) < Mp4Pieces.SampleRates.Length))
        {
            Array.Copy(header, 1, header, 0, 6);
            if (audio.Read(header, 6, 1) < 1) return null;
        }

        int length = (header[3] & 3) << 11 | header[4] << 3 | header[5] >> 5;
        if (length < 7) return NextFrame(audio);
        var frame = new byte[length];
        header.CopyTo(frame, 0);
        return audio.Read(frame, 7, length - 7) < length - 7 ? null : frame;
    }
}
