// Stands in for the NLayer.NAudioSupport package, which no registry serves: an NAudio MP3 frame
// decompressor that hands each frame on to the served NLayer package's MpegFrameDecoder, giving
// 32-bit float samples as the package did.
using NAudio.Wave;
using NLayer;

namespace NLayer.NAudioSupport;

/// <summary>Decodes NAudio's MP3 frames with NLayer.</summary>
public sealed class Mp3FrameDecompressor : IMp3FrameDecompressor
{
    readonly MpegFrameDecoder _decoder = new();
    readonly FrameBits _frame = new();

    public Mp3FrameDecompressor(WaveFormat waveFormat)
    {
        OutputFormat = WaveFormat.CreateIeeeFloatWaveFormat(waveFormat.SampleRate, waveFormat.Channels);
    }

    public WaveFormat OutputFormat { get; }

    public StereoMode StereoMode { get => _decoder.StereoMode; set => _decoder.StereoMode = value; }

    public int DecompressFrame(Mp3Frame frame, byte[] dest, int destOffset)
    {
        _frame.Use(frame);
        return _decoder.DecodeFrame(_frame, dest, destOffset);
    }

    public void SetEQ(float[] eq) => _decoder.SetEQ(eq);

    public void Reset() => _decoder.Reset();

    public void Dispose() { }

    /// <summary>An NAudio frame as NLayer reads it: its header fields, and its bits after the
    /// header (and CRC).</summary>
    sealed class FrameBits : IMpegFrame
    {
        Mp3Frame _frame = null!;
        int _at, _held;
        ulong _bits;

        public void Use(Mp3Frame frame) { _frame = frame; Reset(); }

        public int SampleRate => _frame.SampleRate;
        public int SampleRateIndex => (_frame.RawData[2] >> 2) & 3;
        public int FrameLength => _frame.FrameLength;
        public int BitRate => _frame.BitRate;
        public NLayer.MpegVersion Version => _frame.MpegVersion switch
        {
            NAudio.Wave.MpegVersion.Version1 => NLayer.MpegVersion.Version1,
            NAudio.Wave.MpegVersion.Version2 => NLayer.MpegVersion.Version2,
            NAudio.Wave.MpegVersion.Version25 => NLayer.MpegVersion.Version25,
            _ => NLayer.MpegVersion.Unknown,
        };
        public MpegLayer Layer => _frame.MpegLayer switch
        {
            NAudio.Wave.MpegLayer.Layer1 => MpegLayer.LayerI,
            NAudio.Wave.MpegLayer.Layer2 => MpegLayer.LayerII,
            NAudio.Wave.MpegLayer.Layer3 => MpegLayer.LayerIII,
            _ => MpegLayer.Unknown,
        };
        public MpegChannelMode ChannelMode => _frame.ChannelMode switch
        {
            NAudio.Wave.ChannelMode.Stereo => MpegChannelMode.Stereo,
            NAudio.Wave.ChannelMode.JointStereo => MpegChannelMode.JointStereo,
            NAudio.Wave.ChannelMode.DualChannel => MpegChannelMode.DualChannel,
            _ => MpegChannelMode.Mono,
        };
        public int ChannelModeExtension => _frame.ChannelExtension;
        public int SampleCount => _frame.SampleCount;
        public int BitRateIndex => _frame.BitRateIndex;
        public bool IsCopyrighted => _frame.Copyright;
        public bool HasCrc => _frame.CrcPresent;
        public bool IsCorrupted => false;

        public void Reset()
        {
            _at = 4 + (_frame.CrcPresent ? 2 : 0);
            _bits = 0;
            _held = 0;
        }

        public int ReadBits(int count)
        {
            while (_held < count)
            {
                if (_at >= _frame.FrameLength) throw new EndOfStreamException();
                _bits = _bits << 8 | _frame.RawData[_at++];
                _held += 8;
            }
            _held -= count;
            return (int)(_bits >> _held & ((1UL << count) - 1));
        }
    }
}
