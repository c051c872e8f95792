// Plain stand-in for the SharpJaad.AAC package, which no registry serves, and no served package
// decodes AAC packet by packet. The decoder refuses every stream, so Mp4Sound reports that it
// can't decode the sound and the editor copies the sound out and decodes it through libVLC, the
// path the code already takes for sound it can't decode directly.
namespace SharpJaad.AAC;

/// <summary>An AAC decoder that has no decoder behind it: making one throws.</summary>
public sealed class Decoder
{
    public Decoder(byte[] decoderSpecificInfo)
    {
        throw new NotSupportedException("There is no AAC packet decoder here.");
    }

    public void DecodeFrame(byte[] frame, SampleBuffer buffer)
    {
        throw new NotSupportedException("There is no AAC packet decoder here.");
    }
}

/// <summary>Where a decoded frame's 16-bit samples land.</summary>
public sealed class SampleBuffer
{
    public byte[] Data { get; private set; } = [];
    public int SampleRate { get; private set; }
    public int Channels { get; private set; }
    public bool BigEndian { get; private set; } = true;

    public void SetBigEndian(bool bigEndian) => BigEndian = bigEndian;
}
