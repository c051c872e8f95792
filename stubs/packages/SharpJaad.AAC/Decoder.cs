// Replacement for the SharpJaad.AAC package, which no registry serves. It hands each AAC frame on to
// libfaad (FAAD2, libfaad.so.2 as Debian serves it) through P/Invoke: the decoder is set up from the
// AudioSpecificConfig and gives 16-bit samples. Only the members Lucent calls are here.
using System.Runtime.InteropServices;

namespace SharpJaad.AAC;

/// <summary>An AAC decoder for raw frames, set up from a decoder-specific info (an AudioSpecificConfig).</summary>
public sealed class Decoder
{
    private readonly IntPtr _handle;

    public Decoder(byte[] decoderSpecificInfo)
    {
        _handle = Faad.NeAACDecOpen();
        if (_handle == IntPtr.Zero)
        {
            GC.SuppressFinalize(this);
            throw new InvalidOperationException("libfaad didn't open a decoder.");
        }
        var configuration = Marshal.PtrToStructure<Faad.Configuration>(Faad.NeAACDecGetCurrentConfiguration(_handle));
        configuration.OutputFormat = Faad.Output16Bit;
        Faad.NeAACDecSetConfiguration(_handle, ref configuration);
        if (Faad.NeAACDecInit2(_handle, decoderSpecificInfo, new CULong((nuint)decoderSpecificInfo.Length), out _, out _) < 0)
        {
            Faad.NeAACDecClose(_handle);
            GC.SuppressFinalize(this);
            throw new ArgumentException("libfaad can't decode AAC of this configuration.", nameof(decoderSpecificInfo));
        }
    }

    ~Decoder() => Faad.NeAACDecClose(_handle);

    /// <summary>Decodes one raw frame into <paramref name="buffer"/>.</summary>
    public void DecodeFrame(byte[] frame, SampleBuffer buffer)
    {
        var samples = Faad.NeAACDecDecode(_handle, out var info, frame, new CULong((nuint)frame.Length));
        if (info.Error != 0) throw new InvalidDataException("AAC frame didn't decode: " + Marshal.PtrToStringAnsi(Faad.NeAACDecGetErrorMessage(info.Error)));
        buffer.Set(samples, (int)info.Samples.Value, (int)info.SampleRate.Value, info.Channels);
    }
}

/// <summary>Where a decoded frame's 16-bit samples land, interleaved.</summary>
public sealed class SampleBuffer
{
    public byte[] Data { get; private set; } = [];
    public int SampleRate { get; private set; }
    public int Channels { get; private set; }
    public bool BigEndian { get; private set; } = true;

    public void SetBigEndian(bool bigEndian) => BigEndian = bigEndian;

    internal void Set(IntPtr samples, int count, int rate, int channels)
    {
        if (Data.Length != count * 2) Data = new byte[count * 2];
        if (count > 0) Marshal.Copy(samples, Data, 0, count * 2);
        // libfaad gives the machine's order, little endian here.
        if (BigEndian)
            for (var at = 0; at < Data.Length; at += 2) (Data[at], Data[at + 1]) = (Data[at + 1], Data[at]);
        (SampleRate, Channels) = (rate, channels);
    }
}

/// <summary>The calls of neaacdec.h used here.</summary>
internal static class Faad
{
    private const string Library = "libfaad.so.2";

    /// <summary>FAAD_FMT_16BIT.</summary>
    public const byte Output16Bit = 1;

    [StructLayout(LayoutKind.Sequential)]
    public struct Configuration
    {
        public byte DefaultObjectType;
        public CULong DefaultSampleRate;
        public byte OutputFormat;
        public byte DownMatrix;
        public byte UseOldAdtsFormat;
        public byte DontUpSampleImplicitSbr;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct FrameInfo
    {
        public CULong BytesConsumed;
        public CULong Samples;
        public byte Channels;
        public byte Error;
        public CULong SampleRate;
        public byte Sbr, ObjectType, HeaderType, FrontChannels, SideChannels, BackChannels, LfeChannels;
        public fixed byte ChannelPosition[64];
        public byte Ps;
    }

    [DllImport(Library)] public static extern IntPtr NeAACDecOpen();
    [DllImport(Library)] public static extern IntPtr NeAACDecGetCurrentConfiguration(IntPtr decoder);
    [DllImport(Library)] public static extern byte NeAACDecSetConfiguration(IntPtr decoder, ref Configuration configuration);
    [DllImport(Library)] public static extern sbyte NeAACDecInit2(IntPtr decoder, byte[] config, CULong size, out CULong rate, out byte channels);
    [DllImport(Library)] public static extern IntPtr NeAACDecDecode(IntPtr decoder, out FrameInfo info, byte[] frame, CULong size);
    [DllImport(Library)] public static extern IntPtr NeAACDecGetErrorMessage(byte error);
    [DllImport(Library)] public static extern void NeAACDecClose(IntPtr decoder);
}
