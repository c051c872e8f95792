/*
 * Decodes Monkey's Audio files into float samples, one frame at a time. Open finds the "MAC "
 * descriptor, skipping any leading ID3 tag, and reads either the 3.98+ header layout or the older
 * one. It checks the header, turns the seek table into absolute frame offsets, and finds where the
 * audio ends ahead of trailing tags. DecodeBlock reads one frame's bytes and runs a Frame over
 * them: a RangeDecoder yields residuals, one Predictor per channel (with NnFilter stages chosen by
 * compression level) turns them into samples, and PcmWriter packs those into PCM bytes, which are
 * then scaled to floats. Every Frame builds fresh decoder and predictor state, so frames decode
 * independently of each other.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace Lucent.Audio;

/// <summary>
/// Reads Monkey's Audio (.ape) files from version 3.95 on: the range decoder, predictors and filters of each frame.
/// </summary>
public sealed class ApeReader : BlockAudioReader
{
    /// <summary>
    /// Header flag bits; only the pre-3.98 layout uses them, to locate the seek table and to pick
    /// the sample width.
    /// </summary>
    private const int FlagCreateWavHeader = 32;
    private const int Flag8Bit = 1;
    private const int Flag24Bit = 8;
    private const int FlagHasPeakLevel = 4;
    private const int FlagHasSeekElements = 16;
    /// <summary>
    /// Caps blocksPerFrame in the header check, which bounds the per-frame PCM and output buffers
    /// DecodeBlock allocates.
    /// </summary>
    private const int MaxBlocksPerFrame = 2097152;

    /// <summary>
    /// Absolute stream position of each frame, one entry per frame, so its length is the frame
    /// count.
    /// </summary>
    private readonly long[] _seek;
    private readonly int _version;
    private readonly int _level;
    private readonly int _bits;
    private readonly int _channels;
    private readonly int _blocksPerFrame;
    /// <summary>
    /// Block count of the last frame only; every earlier frame holds _blocksPerFrame blocks.
    /// </summary>
    private readonly int _finalFrameBlocks;
    /// <summary>
    /// Stream position where the last frame's bytes stop, ahead of trailing tags and the
    /// terminating bytes the header declares.
    /// </summary>
    private readonly long _audioEnd;

    private ApeReader(Stream stream, int sampleRate, int channels, long frames, long[] seek, int version, int level, int bits, int blocksPerFrame, int finalFrameBlocks, long audioEnd) :
        base(stream, sampleRate, channels, frames)
    {
        _seek = seek; _version = version; _level = level; _bits = bits; _channels = channels;
        _blocksPerFrame = blocksPerFrame; _finalFrameBlocks = finalFrameBlocks; _audioEnd = audioEnd;
        // Reports the header's sample width (8, 16, 24 or 32) as the source depth.
        SourceBits = bits;
    }

    /// <summary>Returns null when the file isn't Monkey's Audio.</summary>
    public static ApeReader? TryOpen(string path)
    {
        // The sharing flags let other handles read, write or delete the file while it is open
        // here; 1 << 16 gives a 64 KiB buffer.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 16);
        try
        {
            // Open returns null when no descriptor is found, and then the stream is closed here;
            // on success the returned reader keeps the stream.
            var reader = Open(stream);
            if (reader == null) stream.Dispose();
            return reader;
        }
        catch { stream.Dispose(); throw; }
    }

    private static ApeReader? Open(Stream stream)
    {
        // Position of the "MAC " bytes; every header offset below is relative to it.
        var head = FindDescriptor(stream);
        if (head < 0) return null;

        // The version sits two bytes after the tag, stored as thousandths, so 3990 means 3.99.
        int version = BinaryPrimitives.ReadUInt16LittleEndian(ReadAt(stream, head, 6).AsSpan(4));
        if (version < 3950)
            throw new NotSupportedException($"Monkey's Audio files from before version 3.95 can't be decoded (this one is {version / 1000.0:0.00}).");

        // Version 3.98 moved the header behind a descriptor of its own.
        int level, flags, channels, sampleRate, bits, blocksPerFrame, finalFrameBlocks, totalFrames, seekElements;
        uint terminatingBytes;
        long seekStart;
        // In this layout the descriptor records its own length plus the header, seek table and
        // terminating lengths, and the header follows the descriptor.
        if (version >= 3980)
        {
            var d = ReadAt(stream, head, 52);
            uint descriptorBytes = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(8));
            uint headerBytes = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(12));
            uint seekTableBytes = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(16));
            terminatingBytes = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(32));

            // Reads the 24-byte header found right after the descriptor.
            var h = ReadAt(stream, head + descriptorBytes, 24);
            level = BinaryPrimitives.ReadUInt16LittleEndian(h.AsSpan(0));
            flags = BinaryPrimitives.ReadUInt16LittleEndian(h.AsSpan(2));
            blocksPerFrame = (int)BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(4));
            finalFrameBlocks = (int)BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(8));
            totalFrames = (int)BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(12));
            bits = BinaryPrimitives.ReadUInt16LittleEndian(h.AsSpan(16));
            channels = BinaryPrimitives.ReadUInt16LittleEndian(h.AsSpan(18));
            sampleRate = (int)BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(20));

            // Each seek entry is 4 bytes, so the byte length divided by 4 gives the entry count.
            seekElements = (int)(seekTableBytes / 4);
            // The seek table follows the header directly.
            seekStart = head + descriptorBytes + headerBytes;
        }
        else
        {
            // The older layout keeps all fixed fields in the 32 bytes that start at the tag.
            var d = ReadAt(stream, head, 32);
            level = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(6));
            flags = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(8));
            channels = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(10));
            sampleRate = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(12));
            uint wavHeaderBytes = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(16));
            terminatingBytes = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(20));
            totalFrames = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(24));
            finalFrameBlocks = (int)BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(28));
            // Optional fields follow the 32 bytes in this order: a 4-byte peak level, a 4-byte
            // seek element count, then the stored WAV header unless FlagCreateWavHeader is set.
            long p = head + 32;
            if ((flags & FlagHasPeakLevel) != 0) p += 4;
            if ((flags & FlagHasSeekElements) != 0)
            {
                seekElements = (int)BinaryPrimitives.ReadUInt32LittleEndian(ReadAt(stream, p, 4)); p += 4;
            }
            else seekElements = totalFrames;
            if ((flags & FlagCreateWavHeader) == 0) p += wavHeaderBytes;
            // Older files carry no frame-size field, so this fixed block count is used for them.
            blocksPerFrame = 294912;
            // The 8-bit flag wins over the 24-bit flag, and with neither set the width is 16.
            bits = (flags & Flag8Bit) != 0 ? 8 : (flags & Flag24Bit) != 0 ? 24 : 16;
            seekStart = p;
        }

        // Capping totalFrames at 536870911 keeps totalFrames * 4 within an int (536870911 * 4 =
        // 2147483644) for the seek table read; requiring seekElements >= totalFrames gives every
        // frame an entry.
        if (totalFrames <= 0 || totalFrames > 536870911 || channels is < 1 or > 32 || sampleRate <= 0 ||
            bits is not (8 or 16 or 24 or 32) || blocksPerFrame <= 0 || blocksPerFrame > MaxBlocksPerFrame ||
            finalFrameBlocks < 0 || finalFrameBlocks > blocksPerFrame ||
            level is not (1000 or 2000 or 3000 or 4000 or 5000) ||
            seekElements < totalFrames || seekElements * 4L > stream.Length)
            throw new InvalidDataException("The Monkey's Audio file's header doesn't make sense.");

        // Each seek table entry is a frame's byte offset from the descriptor.
        var seekBytes = ReadAt(stream, seekStart, totalFrames * 4);
        // The table is sized by totalFrames, so any extra seek elements are never read.
        var seek = new long[totalFrames];
        // Carries the 2^32 multiples. Example: a previous entry of 0xFFFFFF00 followed by
        // 0x00000100 is a smaller low word, so high becomes 0x100000000 and the frame lands at
        // head + 0x100000100.
        long high = 0;
        for (int i = 0; i < totalFrames; i++)
        {
            uint low = BinaryPrimitives.ReadUInt32LittleEndian(seekBytes.AsSpan(i * 4));
            if (i > 0 && low < (uint)(seek[i - 1] - high - head)) high += 0x1_0000_0000L; // wrapped - the entries are only 32 bits wide
            seek[i] = high + low + head;
        }

        // Audio runs up to the trailing tags and the terminating bytes; frame reads are clamped to
        // this.
        long audioEnd = stream.Length - TagBytes(stream) - terminatingBytes;
        // Every frame but the last is full, e.g. 3 frames of 73728 blocks with a final frame of
        // 1000 give 2 * 73728 + 1000 = 148456; the long cast keeps the product from overflowing.
        long frames = (long)(totalFrames - 1) * blocksPerFrame + finalFrameBlocks;
        return new ApeReader(stream, sampleRate, channels, frames, seek, version, level, bits, blocksPerFrame, finalFrameBlocks, audioEnd);
    }

    /// <summary>Where the "MAC " descriptor starts, or -1 when there is none.</summary>
    private static long FindDescriptor(Stream stream)
    {
        // A stream under 32 bytes can't hold even the older fixed header.
        if (stream.Length < 32) return -1;
        long start = 0;

        // An ID3 tag stretching ahead of the descriptor moves the start - and its size is spelled out in syncsafe bytes.
        var id3 = ReadAt(stream, 0, 10);
        // The size is four 7-bit bytes; the 10-byte header is added, plus 10 more when the footer
        // bit (0x10) is set. Example: size bytes 00 00 02 01 give 2 << 7 | 1 = 257, so start is
        // 267.
        if (id3[0] == 'I' && id3[1] == 'D' && id3[2] == '3')
            start = ((id3[6] & 0x7F) << 21 | (id3[7] & 0x7F) << 14 | (id3[8] & 0x7F) << 7 | id3[9] & 0x7F) + ((id3[5] & 0x10) != 0 ? 20 : 10);

        // The descriptor is looked for in the first megabyte from there.
        var near = ReadAt(stream, start, (int)Math.Min(1 << 20, stream.Length - start));
        // Scans byte by byte and returns the first match.
        for (int i = 0; i + 4 <= near.Length; i++)
            if (near[i] == 'M' && near[i + 1] == 'A' && near[i + 2] == 'C' && near[i + 3] == ' ')
                return start + i;
        return -1;
    }

    /// <summary>How many bytes of tags trail the audio - an APEv2 tag, sometimes with an ID3 one written over its old foot.</summary>
    private static long TagBytes(Stream stream)
    {
        long tags = 0;
        // An ID3v1 tag is the last 128 bytes of the file and starts with "TAG".
        if (stream.Length >= 128)
        {
            var id3 = ReadAt(stream, stream.Length - 128, 3);
            if (id3[0] == 'T' && id3[1] == 'A' && id3[2] == 'G') tags += 128;
        }
        if (stream.Length - tags >= 32)
        {
            // The 32-byte APEv2 footer is looked for just ahead of any ID3v1 tag.
            var foot = ReadAt(stream, stream.Length - tags - 32, 32);
            if (Encoding.ASCII.GetString(foot, 0, 8) == "APETAGEX")
            {
                // The size field covers the items and the footer; flag bit 31 marks a 32-byte
                // header in front, which is then added.
                uint size = BinaryPrimitives.ReadUInt32LittleEndian(foot.AsSpan(12));
                uint flags = BinaryPrimitives.ReadUInt32LittleEndian(foot.AsSpan(20));
                tags += size + ((flags & 0x8000_0000) != 0 ? 32 : 0);
            }
        }
        // Clamped so a bad size field can't claim more bytes than the file holds.
        return Math.Min(tags, stream.Length);
    }

    /// <summary>
    /// One block here is one frame.
    /// </summary>
    protected override int BlockCount => _seek.Length;

    /// <summary>
    /// Only the last frame is short, so a frame's first sample is its index times the full frame
    /// size.
    /// </summary>
    protected override long BlockStart(int block) => (long)block * _blocksPerFrame;

    protected override int DecodeBlock(int block, Func<long, int, byte[]> read, ref float[] output)
    {
        // Only the last frame uses the shorter block count.
        int blocks = block == _seek.Length - 1 ? _finalFrameBlocks : _blocksPerFrame;

        // A frame may start inside a 32-bit word; reading begins at that word and skips the bytes ahead of the frame.
        int remainder = (int)((_seek[block] - _seek[0]) % 4);
        long byteStart = _seek[block] - remainder;
        // Reaches 64 bytes past the next frame's start, clamped to the audio end; the last frame
        // reads up to the audio end.
        long byteEnd = block + 1 < _seek.Length ? Math.Min(_seek[block + 1] + 64, _audioEnd) : _audioEnd;
        // Negative spans become 0, and the length is capped at 8 bytes per sample plus 4096, e.g.
        // 4096 stereo blocks allow 65536 + 4096 = 69632 bytes.
        int byteCount = (int)Math.Clamp(byteEnd - byteStart, 0, blocks * _channels * 8L + 4096);

        // Rounded up to whole words, with zeros past the end for the decoder to read into.
        var frameBytes = new byte[((byteCount + 3) & ~3) + 64];
        Array.Copy(read(byteStart, byteCount), frameBytes, byteCount);

        // One sample per channel per block at the file's width, e.g. 4096 stereo 16-bit blocks
        // need 16384 bytes.
        var pcm = new byte[blocks * _channels * (_bits / 8)];
        var frame = new Frame(this, frameBytes, remainder);

        // A frame is decoded the current way first; if its CRC doesn't match or the range decoder runs out of input,
        // the legacy arithmetic has a go, and a frame that fails both is silence - it costs its own samples, not the rest of the track.
        bool legacy = !frame.Decode(blocks, pcm, false);
        // The retry needs a new Frame because the first one's range decoder has already used up
        // its input position; the new PcmWriter writes from offset 0 again, overwriting the failed
        // output.
        if (legacy && !new Frame(this, frameBytes, remainder).Decode(blocks, pcm, true)) Array.Clear(pcm);

        // The buffer is replaced only when too small, so through ref a caller keeps reusing one
        // array.
        if (output.Length < blocks * _channels) output = new float[blocks * _channels];
        int samples = blocks * _channels;
        switch (_bits)
        {
            case 8:
                // 8-bit PCM is unsigned around 128: byte 0 maps to -1.0, 128 to 0 and 255 to about
                // 0.992.
                for (int i = 0; i < samples; i++) output[i] = (pcm[i] - 128) / 128.0f;
                break;
            case 16:
                for (int i = 0; i < samples; i++) output[i] = BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(i * 2)) / 32768.0f;
                break;
            case 24:
                // The three bytes are shifted into the top of an int so the sign comes from the
                // high byte; e.g. bytes 00 00 80 give int.MinValue, which maps to -1.0.
                for (int i = 0; i < samples; i++) output[i] = ((pcm[i * 3] << 8) | (pcm[i * 3 + 1] << 16) | (pcm[i * 3 + 2] << 24)) / 2147483648.0f;
                break;
            default:
                for (int i = 0; i < samples; i++) output[i] = BinaryPrimitives.ReadInt32LittleEndian(pcm.AsSpan(i * 4)) / 2147483648.0f;
                break;
        }
        // The block count tells the caller how many samples per channel are in output.
        return blocks;
    }

    /// <summary>
    /// Table for the reflected CRC-32 with polynomial 0xEDB88320, built once for the whole class.
    /// </summary>
    private static readonly uint[] CrcTable = MakeCrcTable();

    private static uint[] MakeCrcTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint value = i;
            for (int bit = 0; bit < 8; bit++) value = (value & 1) != 0 ? 0xEDB88320 ^ (value >> 1) : value >> 1;
            table[i] = value;
        }
        return table;
    }

    /// <summary>
    /// Returns the register without the final inversion; Decode applies that XOR itself.
    /// </summary>
    private static uint Crc32(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    // A frame is decoded by its own range decoder over its own bytes, with one predictor per channel.
    private sealed class Frame
    {
        /// <summary>
        /// Bits of a frame's special word; the mono-silence and left-silence flags share the value
        /// 1.
        /// </summary>
        private const int SpecialMonoSilenceFlag = 1;
        private const int SpecialLeftSilenceFlag = 1;
        private const int SpecialRightSilenceFlag = 2;
        private const int SpecialPseudoStereoFlag = 4;
        private readonly ApeReader _file;
        private readonly RangeDecoder _range;

        /// <summary>
        /// The range decoder starts at the frame's byte offset inside its first word.
        /// </summary>
        public Frame(ApeReader file, byte[] bytes, int remainder)
        {
            _file = file;
            _range = new RangeDecoder(bytes, remainder, file._version);
        }

        /// <summary>Returns whether the frame's CRC checks out; <paramref name="legacy"/> picks the older encoder's way of writing it.</summary>
        public bool Decode(int blocks, byte[] pcm, bool legacy)
        {
            int channels = _file._channels, bits = _file._bits;
            // The CRC is read raw before range decoding starts; its top bit says a special word
            // follows.
            uint storedCrc = _range.ReadUInt32();
            int special = 0;
            if ((storedCrc & 0x8000_0000) != 0)
            {
                special = (int)_range.ReadUInt32();
                storedCrc &= 0x7FFF_FFFF;
            }

            // Predictors and adaptive Rice states start fresh in every frame, so no state is
            // carried across frames.
            var predictors = new Predictor[channels];
            var states = new RangeDecoder.State[channels];
            for (int c = 0; c < channels; c++)
            {
                predictors[c] = new Predictor(_file._level, _file._version, bits, legacy);
                states[c] = RangeDecoder.State.Fresh;
            }

            // Starts range decoding only after the raw CRC and special words have been read.
            _range.Start();
            var values = new int[channels];
            var writer = new PcmWriter(pcm, channels, bits);
            try
            {
                // With more than two channels each one is decoded alone, with no cross-channel
                // input.
                if (channels > 2)
                {
                    for (int block = 0; block < blocks; block++)
                    {
                        for (int c = 0; c < channels; c++)
                            values[c] = predictors[c].Decompress(_range.DecodeValue(ref states[c]), 0);
                        writer.Write(values);
                    }
                }
                else if (channels == 2)
                {
                    // All three silence bits together mean both channels are zero, and no
                    // range-coded input is read.
                    if ((special & (SpecialMonoSilenceFlag | SpecialLeftSilenceFlag | SpecialRightSilenceFlag)) == (SpecialMonoSilenceFlag | SpecialLeftSilenceFlag | SpecialRightSilenceFlag))
                    {
                        for (int block = 0; block < blocks; block++) { values[0] = values[1] = 0; writer.Write(values); }
                    }
                    else if ((special & SpecialPseudoStereoFlag) != 0)
                    {
                        // Only the first channel is decoded; with a second value of 0 the writer's
                        // pair rebuild gives both outputs the same sample.
                        for (int block = 0; block < blocks; block++)
                        {
                            values[0] = predictors[0].Decompress(_range.DecodeValue(ref states[0]), 0);
                            values[1] = 0;
                            writer.Write(values);
                        }
                    }
                    else
                    {
                        // Each block is decoded off the previous block's decoded left sample.
                        int lastX = 0;
                        for (int block = 0; block < blocks; block++)
                        {
                            // The stream holds channel 1's residual before channel 0's, so the
                            // DecodeValue calls must stay in this order; each predictor takes the
                            // other channel's value as cross input.
                            long counterY = _range.DecodeValue(ref states[1]);
                            long counterX = _range.DecodeValue(ref states[0]);
                            int y = predictors[1].Decompress(counterY, lastX);
                            int x = predictors[0].Decompress(counterX, y);
                            lastX = x;
                            values[0] = x;
                            values[1] = y;
                            writer.Write(values);
                        }
                    }
                }
                else
                {
                    // With mono silence set, every block is 0 and nothing is read.
                    for (int block = 0; block < blocks; block++)
                    {
                        values[0] = (special & SpecialMonoSilenceFlag) != 0 ? 0
                            : predictors[0].Decompress(_range.DecodeValue(ref states[0]), 0);
                        writer.Write(values);
                    }
                }
            }
            catch (InvalidDataException) { return false; }

            // After the final inversion the CRC is shifted right by one, matching the 31 bits left
            // in storedCrc once its top bit was cleared.
            return (Crc32(pcm) ^ 0xFFFFFFFF) >> 1 == storedCrc;
        }
    }

    /// <summary>Turns decoded samples into the output PCM - an 8-bit file's samples have a zero level of 128, and the wider ones are two's complement.</summary>
    private sealed class PcmWriter
    {
        private readonly byte[] _pcm;
        private readonly int _channels, _bits;
        /// <summary>
        /// Next byte to write in _pcm; it advances by the sample width on each write.
        /// </summary>
        private int _at;

        public PcmWriter(byte[] pcm, int channels, int bits) { _pcm = pcm; _channels = channels; _bits = bits; }

        public void Write(int[] v)
        {
            if (_bits == 32)
            {
                // 32-bit stereo is rebuilt the same way as in Pair but with no range check.
                // Example: v = (10, 4) gives 8 and then 12.
                if (_channels == 2) { int x = v[0] - v[1] / 2; Put(x); Put(x + v[1]); }
                else for (int c = 0; c < _channels; c++) Put(v[c]);
                return;
            }
            if (_channels > 2)
            {
                if (_bits == 8)
                {
                    // 8-bit multichannel samples are only offset to unsigned, with no pair
                    // rebuild.
                    for (int c = 0; c < _channels; c++) _pcm[_at++] = (byte)(v[c] + 128);
                    return;
                }
                // By multichannel layout - quad and the 5.x/7.x ones have their own orders, front pairs first, and the centre and LFE sitting between them.
                if (_channels == 4) { Pair(v[0], v[1]); Pair(v[2], v[3]); }
                else if (_channels >= 6)
                {
                    // Channels 2 and 3 are written alone with the 16-bit range check, between the
                    // rebuilt pairs 0-1 and 4-5.
                    Pair(v[0], v[1]); Put(v[2], true); Put(v[3], true); Pair(v[4], v[5]);
                    if (_channels >= 8) Pair(v[6], v[7]);
                    // For 6 and 8 channels tail is 8, so the loop writes nothing; for 7 it writes
                    // channel 6, and past 8 it writes the rest as decoded.
                    int tail = _channels == 7 ? 6 : 8; // 6.1's surround centre comes straight after the two pairs
                    for (int c = tail; c < _channels; c++) Put(v[c]);
                }
                else for (int c = 0; c < _channels; c++) Put(v[c]);
            }
            else if (_channels == 2)
            {
                // The pair rebuild happens before the 128 offset, and the second byte is worked
                // out in byte arithmetic. Example: v = (0, 10) gives first = 0 - 5 + 128 = 123 and
                // second = 133.
                if (_bits == 8) { byte first = (byte)((v[0] - v[1] / 2) + 128); _pcm[_at++] = first; _pcm[_at++] = (byte)(first + v[1]); }
                else Pair(v[0], v[1]);
            }
            else
            {
                if (_bits == 8) _pcm[_at++] = (byte)(v[0] + 128);
                else Put(v[0]);
            }
        }

        /// <summary>
        /// b / 2 truncates toward zero. Example: a = 100 and b = -7 give first = 100 - (-3) = 103
        /// and second = 96.
        /// </summary>
        private void Pair(int a, int b) { int first = a - b / 2; Put(first, true); Put(first + b, true); }

        private void Put(int value, bool check = false)
        {
            switch (_bits)
            {
                case 16:
                    // A 16-bit file's sample that overflows means a frame came out wrong, so the writer treats it as one and the frame gets its legacy retry.
                    if (check && (value < short.MinValue || value > short.MaxValue)) throw new InvalidDataException();
                    // Little-endian, low byte first.
                    _pcm[_at++] = (byte)value; _pcm[_at++] = (byte)(value >> 8); break;
                // Keeps the low three bytes with no range check.
                case 24: _pcm[_at++] = (byte)value; _pcm[_at++] = (byte)(value >> 8); _pcm[_at++] = (byte)(value >> 16); break;
                default: BinaryPrimitives.WriteInt32LittleEndian(_pcm.AsSpan(_at), value); _at += 4; break;
            }
        }
    }

    /// <summary>Monkey's Audio's arithmetic coder: each symbol takes up a slice of a shared range, with a Rice-coded magnitude making up the low bits.</summary>
    private sealed class RangeDecoder
    {
        /// <summary>
        /// Normalize pulls bytes in until the range is above 2^23.
        /// </summary>
        private const uint BottomValue = 1 << 23;
        private const int ExtraBits = 7;
        private const int ModelElements = 64;

        private readonly byte[] _data;
        private readonly int _version;
        private int _byte;
        private uint _low, _range, _buffer;

        /// <summary>
        /// startByte is the frame's offset inside its first word, so reading begins partway into
        /// that word.
        /// </summary>
        public RangeDecoder(byte[] data, int startByte, int version) { _data = data; _byte = startByte; _version = version; }

        /// <summary>Bytes are read a word at a time, byte-reversed within it.</summary>
        private uint NextByte()
        {
            int source = _byte++;
            // Within each 4-byte group the byte order is reversed: 0 reads 3, 1 reads 2, 3 reads
            // 0, and 5 reads 6. Positions past the data read as zero.
            int swapped = (source & ~3) + (3 - (source & 3));
            return swapped < _data.Length ? _data[swapped] : 0u;
        }

        public uint ReadUInt32()
        {
            uint value = 0;
            // Builds the value big-endian from the swapped bytes, so when reading starts on a word
            // boundary it equals the little-endian word stored there.
            for (int i = 0; i < 4; i++) value = (value << 8) | NextByte();
            return value;
        }

        public void Start()
        {
            // The second byte primes the buffer; low takes its top 7 bits and the range starts at
            // 2^7.
            NextByte(); // the first is a placeholder
            _buffer = NextByte();
            _low = _buffer >> 1;
            _range = 1 << 7;
        }

        /// <summary>Pulls bytes in until the range is wide enough again.</summary>
        private void Normalize()
        {
            // Each pass widens the range by 8 bits and shifts 8 more bits into low, taken one bit
            // down from the buffer to match the 7-bit start.
            while (_range <= BottomValue)
            {
                _buffer = (_buffer << 8) | NextByte();
                _low = (_low << 8) | ((_buffer >> 1) & 0xFF);
                _range <<= 8;
                // A range that reaches zero means corrupt input, and the frame is treated as
                // failed.
                if (_range == 0) throw new InvalidDataException();
            }
        }

        /// <summary>
        /// Returns the slot index without reducing low; callers then subtract the slot's start
        /// themselves.
        /// </summary>
        private uint DecodeFast(int shift)
        {
            Normalize();
            _range >>= shift;
            return _low / _range;
        }

        /// <summary>
        /// Used for raw bit fields: the range splits into 2^shift equal slots, and low keeps its
        /// offset inside the chosen one.
        /// </summary>
        private uint DecodeFastWithUpdate(int shift)
        {
            Normalize();
            _range >>= shift;
            if (_range == 0) throw new InvalidDataException();
            uint value = _low / _range;
            _low %= _range;
            return value;
        }

        /// <summary>
        /// Like DecodeFastWithUpdate, but the slot count is any divisor rather than a power of two.
        /// </summary>
        private uint DecodeDivided(uint divisor)
        {
            Normalize();
            _range /= divisor;
            if (_range == 0) throw new InvalidDataException();
            uint value = _low / _range;
            _low %= _range;
            return value;
        }

        /// <summary>An adaptive Rice code: the running average of recent magnitudes picks the split size, and the symbol is the part up high plus the part low.</summary>
        public long DecodeValue(ref State state)
        {
            ulong value;
            if (_version >= 3990)
            {
                // Example: a fresh KSum of 16384 gives a divisor of 512.
                uint modelSum = Math.Max(state.KSum / 32, 1); // the running average of recent magnitudes
                // A 16-bit slot picks the overflow count k; 65536 or more would run past the
                // tables.
                uint shift = DecodeFast(16);
                if (shift >= 1 << 16) throw new InvalidDataException();

                uint k = 0;
                while (shift >= RangeTotalTable2[k + 1]) k++;
                // Takes out the chosen slot's start and narrows the range to its width.
                _low -= _range * RangeTotalTable2[k];
                _range *= RangeWidthTable2[k];

                // k = 63 is the escape: the real count follows as two 16-bit halves, high half
                // first.
                if (k == 63) { k = DecodeFastWithUpdate(16) << 16; k |= DecodeFastWithUpdate(16); }

                uint lowBits;
                // Large divisors are split so that neither division leaves the range at zero.
                // Example: modelSum 0x30000 needs 18 bits, so bottomMask is 3, the top part is
                // divided by 49153 and the bottom part by 4.
                if (modelSum >= 1 << 16)
                {
                    int bitsNeeded = 32 - BitOperations.LeadingZeroCount(modelSum);
                    uint bottomMask = (1u << (bitsNeeded - 16)) - 1;
                    uint topPart = DecodeDivided(modelSum / (bottomMask + 1) + 1);
                    uint bottomPart = DecodeDivided(bottomMask + 1);
                    lowBits = (topPart * (bottomMask + 1)) + bottomPart;
                }
                else
                    lowBits = DecodeDivided(modelSum);

                // The symbol is k whole multiples of the divisor plus the remainder.
                value = lowBits + ((ulong)k * modelSum);
            }
            else
            {
                // The older model has its own slot tables, and K sets the raw bit count directly.
                uint shift = DecodeFast(16);
                if (shift >= 1 << 16) throw new InvalidDataException();

                uint k = 0;
                while (shift >= RangeTotalTable1[k + 1]) k++;
                _low -= _range * RangeTotalTable1[k];
                _range *= RangeWidthTable1[k];

                uint bits;
                // On escape, 5 raw bits give the bit count and k becomes 0.
                if (k == 63) { bits = DecodeFastWithUpdate(5); k = 0; }
                else bits = state.K < 1 ? 0 : state.K - 1;

                // Fields over 16 bits are read in two parts, and the first 16 bits read become the
                // low half.
                if (bits <= 16 || _version < 3910)
                    value = DecodeFastWithUpdate((int)bits);
                else
                {
                    uint topPart = DecodeFastWithUpdate(16);
                    uint bottomPart = DecodeFastWithUpdate((int)bits - 16);
                    value = topPart | (bottomPart << 16);
                }
                // The overflow count sits above the raw bits, e.g. k = 2 with 5 bits adds 64.
                value += k << (int)bits;
            }

            // A running sum that adds about half the new value and drops about 1/32 of itself.
            // Example: KSum 16384 with value 100 gives 16384 + 50 - 512 = 15922.
            state.KSum = state.KSum + (uint)(((long)value + 1) / 2 - ((state.KSum + 16) >> 5));
            // K moves one step per symbol. Example: K = 10 has a floor of 16384, so KSum 15922
            // drops K to 9.
            if (state.KSum < KSumMinBoundary[state.K]) state.K--;
            else if (KSumMinBoundary[state.K + 1] != 0 && state.KSum >= KSumMinBoundary[state.K + 1]) state.K++;

            // Unfolds the unsigned value: 0 gives 0, 1 gives 1, 2 gives -1, 3 gives 2 and 4 gives
            // -2.
            return (value & 1) == 0 ? -(long)(value >> 1) : (long)(value >> 1) + 1;
        }

        /// <summary>
        /// For K from 1 to 27 the floor is 2^(K + 4); the zeros from index 28 on stop K from rising
        /// further.
        /// </summary>
        private static readonly uint[] KSumMinBoundary = { 0, 32, 64, 128, 256, 512, 1024, 2048, 4096, 8192, 16384, 32768, 65536, 131072, 262144, 524288, 1048576, 2097152,
            4194304, 8388608, 16777216, 33554432, 67108864, 134217728, 268435456, 536870912, 1073741824, 2147483648, 0, 0, 0, 0 };

        /// <summary>
        /// Slot starts for the older model; each entry equals the one before plus that slot's width
        /// in RangeWidthTable1.
        /// </summary>
        private static readonly uint[] RangeTotalTable1 = { 0, 14824, 28224, 39348, 47855, 53994, 58171, 60926, 62682, 63786, 64463, 64878, 65126, 65276, 65365, 65419,
            65450, 65469, 65480, 65487, 65491, 65493, 65494, 65495, 65496, 65497, 65498, 65499, 65500, 65501, 65502, 65503, 65504, 65505, 65506, 65507, 65508,
            65509, 65510, 65511, 65512, 65513, 65514, 65515, 65516, 65517, 65518, 65519, 65520, 65521, 65522, 65523, 65524, 65525, 65526, 65527, 65528, 65529,
            65530, 65531, 65532, 65533, 65534, 65535, 65536 };
        private static readonly uint[] RangeWidthTable1 = { 14824, 13400, 11124, 8507, 6139, 4177, 2755, 1756, 1104, 677, 415, 248, 150, 89, 54, 31, 19, 11, 7, 4, 2,
            1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };
        /// <summary>
        /// Slot starts for the 3.99+ model, paired with RangeWidthTable2 the same way.
        /// </summary>
        private static readonly uint[] RangeTotalTable2 = { 0, 19578, 36160, 48417, 56323, 60899, 63265, 64435, 64971, 65232, 65351, 65416, 65447, 65466, 65476, 65482,
            65485, 65488, 65490, 65491, 65492, 65493, 65494, 65495, 65496, 65497, 65498, 65499, 65500, 65501, 65502, 65503, 65504, 65505, 65506, 65507, 65508,
            65509, 65510, 65511, 65512, 65513, 65514, 65515, 65516, 65517, 65518, 65519, 65520, 65521, 65522, 65523, 65524, 65525, 65526, 65527, 65528, 65529,
            65530, 65531, 65532, 65533, 65534, 65535, 65536 };
        private static readonly uint[] RangeWidthTable2 = { 19578, 16582, 12257, 7906, 4576, 2366, 1170, 536, 261, 119, 65, 31, 19, 10, 6, 3, 3, 2, 1, 1, 1,
            1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1 };

        /// <summary>
        /// Per-channel adaptive state: K for the older model's bit count and KSum for the running
        /// magnitude sum.
        /// </summary>
        public struct State
        {
            public uint K, KSum;
            public static State Fresh => new() { K = 10, KSum = 0x4000 };
        }
    }

    /// <summary>The adaptive elements that turn decoded residuals back into samples: level 1000 is the plain predictor, 2000 and 3000 put one neural-network filter ahead of it, 4000 two and 5000 three.</summary>
    private sealed class Predictor
    {
        /// <summary>
        /// History buffers fill for 4096 samples, then their last 8 entries slide back to the
        /// front.
        /// </summary>
        private const int WindowBlocks = 4096;
        private const int HistoryElements = 8;
        private readonly bool _wide, _legacy;
        private readonly int _bits;
        private readonly NnFilter? _filter0, _filter1, _filter2;
        /// <summary>
        /// _index counts samples in the current window, and _at is the write slot in the history
        /// buffers.
        /// </summary>
        private int _index, _at;
        private long _lastA;
        private int _stage1A;
        private int _stage1B;
        private readonly long[] _ma = new long[8];
        private readonly long[] _mb = new long[8];
        /// <summary>
        /// Eight slots of history ahead of the window, so the taps at _at - 4 stay in bounds after
        /// a roll.
        /// </summary>
        private readonly long[] _predA = new long[HistoryElements + WindowBlocks];
        private readonly long[] _predB = new long[HistoryElements + WindowBlocks];
        private readonly long[] _adaptA = new long[HistoryElements + WindowBlocks];
        private readonly long[] _adaptB = new long[HistoryElements + WindowBlocks];

        public Predictor(int level, int version, int bits, bool legacy)
        {
            _bits = bits;
            _wide = bits >= 32;
            _legacy = legacy;
            switch (level)
            {
                // The arguments are the filter order and the output shift; a bigger level adds
                // larger filters.
                case 2000: _filter0 = new NnFilter(16, 11, version, _wide, legacy); break; // level 1000 has no filters
                case 3000: _filter0 = new NnFilter(64, 11, version, _wide, legacy); break;
                case 4000: _filter0 = new NnFilter(256, 13, version, _wide, legacy); _filter1 = new NnFilter(32, 10, version, _wide, legacy); break;
                case 5000: _filter0 = new NnFilter(1280, 15, version, _wide, legacy); _filter1 = new NnFilter(256, 13, version, _wide, legacy); _filter2 = new NnFilter(16, 11, version, _wide, legacy); break;
            }
            // Only the first stage's four weights start nonzero; all of _mb starts at zero.
            _ma[0] = 360; _ma[1] = 317; _ma[2] = -109; _ma[3] = 98; // the starting weights
            _at = HistoryElements;
        }

        /// <summary>Below 32 bits, values wrap like 32-bit ints.</summary>
        private long W(long value) => _wide ? value : (int)value;

        public int Decompress(long inputA, long inputB)
        {
            if (_index == WindowBlocks)
            {
                Roll(_predA); Roll(_predB); Roll(_adaptA); Roll(_adaptB);
                _at = HistoryElements; _index = 0;
            }

            long a = W(inputA), b = W(inputB);
            // Filters run from the smallest to the largest, e.g. 16, then 256, then 1280 at level
            // 5000.
            if (_filter2 != null) a = _filter2.Decompress(a);
            if (_filter1 != null) a = _filter1.Decompress(a);
            if (_filter0 != null) a = _filter0.Decompress(a);

            int at = _at;
            var predA = _predA; var predB = _predB;
            // Slot at holds the previous counter, and slot at - 1 turns into its change from the
            // one before.
            predA[at] = _lastA;
            predA[at - 1] = W(predA[at] - predA[at - 1]);
            // The cross input is reduced by 31/32 of the previous cross input, and slot at - 1
            // holds its first difference.
            predB[at] = W((int)b - W(_stage1B * 31L >> 5));
            _stage1B = (int)b;
            predB[at - 1] = W(predB[at] - predB[at - 1]);

            long counter;
            // 16-bit and 32-bit files wrap through W at every step; 24-bit files take the other
            // branch.
            if (_bits <= 16 || _wide)
            {
                long ma = W(predA[at] * _ma[0] + predA[at - 1] * _ma[1] + predA[at - 2] * _ma[2] + predA[at - 3] * _ma[3]);
                long mb = W(predB[at] * _mb[0] + predB[at - 1] * _mb[1] + predB[at - 2] * _mb[2] + predB[at - 3] * _mb[3] + predB[at - 4] * _mb[4]);
                // counter = residual + (ma + mb / 2) >> 10; the weights work in units of 1/1024.
                counter = W(a + (W(ma + (mb >> 1)) >> 10));
            }
            else
            {
                // A 24-bit file's sums are taken in 64 bits; the legacy way cuts each back to 32 bits before the shift.
                long ma = predA[at] * _ma[0] + predA[at - 1] * _ma[1] + predA[at - 2] * _ma[2] + predA[at - 3] * _ma[3];
                long mb = predB[at] * _mb[0] + predB[at - 1] * _mb[1] + predB[at - 2] * _mb[2] + predB[at - 3] * _mb[3] + predB[at - 4] * _mb[4];
                counter = _legacy ? W(a + ((int)ma + ((int)mb >> 1) >> 10))
                    : W(a + W(ma + (mb >> 1) >> 10));
            }

            // For values inside int range this gives -1 for positive, +1 for negative and 0 for
            // zero.
            _adaptA[at] = predA[at] != 0 ? ((predA[at] >> 30) & 2) - 1 : 0;
            _adaptA[at - 1] = predA[at - 1] != 0 ? ((predA[at - 1] >> 30) & 2) - 1 : 0;
            _adaptB[at] = predB[at] != 0 ? ((predB[at] >> 30) & 2) - 1 : 0;
            _adaptB[at - 1] = predB[at - 1] != 0 ? ((predB[at - 1] >> 30) & 2) - 1 : 0;

            // Sign-sign update: with a positive residual, a positive history value raises its
            // weight by 1, and a zero residual leaves every weight as it is.
            if (a > 0)
            {
                for (int i = 0; i < 4; i++) _ma[i] = W(_ma[i] - _adaptA[at - i]);
                for (int i = 0; i < 5; i++) _mb[i] = W(_mb[i] - _adaptB[at - i]);
            }
            else if (a < 0)
            {
                for (int i = 0; i < 4; i++) _ma[i] = W(_ma[i] + _adaptA[at - i]);
                for (int i = 0; i < 5; i++) _mb[i] = W(_mb[i] + _adaptB[at - i]);
            }

            // Adds 31/32 of the previous output, e.g. a previous 320 plus counter 10 gives 310 +
            // 10 = 320.
            _stage1A = (int)(counter + (_stage1A * 31L >> 5));
            _lastA = counter;
            _at++; _index++;
            return _stage1A;
        }

        /// <summary>The last eight elements slide back to the head of each buffer at the window's end.</summary>
        private void Roll(long[] buffer) => Array.Copy(buffer, _at - HistoryElements, buffer, 0, HistoryElements);
    }

    /// <summary>An adaptive filter used from level 2000 up: a sign-sign LMS whose recent steps are larger and shrink as they age.</summary>
    private sealed class NnFilter
    {
        private const int WindowElements = 4096;
        private readonly int _order, _shift, _round, _version;
        private readonly bool _wide, _legacy;
        /// <summary>
        /// Weights, saturated past outputs and adaptation steps for the 16-bit path; 32-bit files
        /// add wider weights and steps.
        /// </summary>
        private readonly short[] _m, _input, _delta;
        private readonly int[]? _m32, _delta32;
        private int _at;
        private long _average;

        public NnFilter(int order, int shift, int version, bool wide, bool legacy)
        {
            // Half of 2^shift, so the shift rounds to nearest, e.g. 1024 for shift 11.
            _order = order; _shift = shift; _round = 1 << (shift - 1); _version = version; _wide = wide; _legacy = legacy;
            _m = new short[order];
            _input = new short[WindowElements + order]; // the order's worth of head slack
            _delta = new short[WindowElements + order];
            if (wide) { _m32 = new int[order]; _delta32 = new int[WindowElements + order]; }
            // Starts one order in, so the window at _at - _order is always in bounds.
            _at = order;
        }

        /// <summary>
        /// Clamps to the short range: (value &gt;&gt; 63) is 0 or -1, which XOR 32767 turns into
        /// 32767 or -32768, e.g. 40000 gives 32767.
        /// </summary>
        private static short Saturate(long value) => (short)value != value ? (short)((value >> 63) ^ Int16.MaxValue) : (short)value;

        public long Decompress(long input)
        {
            int at = _at - _order;
            long value;
            if (!_wide)
            {
                // The prediction uses the weights before this call's adaptation.
                int dot = Dot(_input.AsSpan(at, _order), _m);
                // Adapts by the sign of the incoming residual, using the step values stored with
                // past outputs.
                Adapt(_m, _delta.AsSpan(at, _order), input);

                // Example: input 5, dot 4096 and shift 11 give 5 + (4096 + 1024 >> 11) = 7.
                value = (int)(input + ((dot + (long)_round) >> _shift));

                _input[_at] = Saturate((int)value);
                if (_version >= 3980)
                {
                    // The step's size comes from how |value| compares with the running average,
                    // and its sign is opposite to the value's; e.g. 1000 against an average of 100
                    // is over 3x, so the step is -32.
                    long average = Math.Abs((int)value);
                    int level = (int)value;
                    if (average > _average * 3) _delta[_at] = (short)(((level >> 25) & 64) - 32);
                    else if (average > _average * 4 / 3) _delta[_at] = (short)(((level >> 26) & 32) - 16);
                    else if (average > 0) _delta[_at] = (short)(((level >> 27) & 16) - 8);
                    else _delta[_at] = 0;
                    // Moves the average 1/16 of the way toward |value|, e.g. from 100 to 100 + 900
                    // / 16 = 156.
                    _average = (int)(_average + (average - _average) / 16);
                    // Halves the steps stored 1, 2 and 8 samples back, so older steps count for
                    // less.
                    _delta[_at - 1] >>= 1; _delta[_at - 2] >>= 1; _delta[_at - 8] >>= 1;
                }
                else
                {
                    // Older files use a fixed step of ±4, halved 4 and 8 samples back.
                    _delta[_at] = value == 0 ? (short)0 : (short)(((int)(value >> 28) & 8) - 4);
                    _delta[_at - 4] >>= 1; _delta[_at - 8] >>= 1;
                }
            }
            else
            {
                // Wide path: the same algorithm in scalar loops with int weights and steps and a
                // long sum; the input history is still saturated to shorts.
                int[] m = _m32!, delta = _delta32!;
                long product = 0;
                for (int i = 0; i < _order; i++) product += _input[at + i] * m[i];

                if (input < 0) { for (int i = 0; i < _order; i++) m[i] += delta[at + i]; }
                else if (input > 0) { for (int i = 0; i < _order; i++) m[i] -= delta[at + i]; }

                value = input + ((product + _round) >> _shift);
                _input[_at] = Saturate(value);

                if (_version >= 3980)
                {
                    long average = Math.Abs(value);
                    if (average > _average * 3) delta[_at] = (int)(((value >> 25) & 64) - 32);
                    else if (average > _average * 4 / 3) delta[_at] = (int)(((value >> 26) & 32) - 16);
                    else if (average > 0) delta[_at] = (int)(((value >> 27) & 16) - 8);
                    else delta[_at] = 0;
                    _average += (average - _average) / 16;
                    delta[_at - 1] >>= 1; delta[_at - 2] >>= 1; delta[_at - 8] >>= 1;
                }
                else
                {
                    delta[_at] = value == 0 ? 0 : (int)(((value >> 28) & 8) - 4);
                    delta[_at - 4] >>= 1; delta[_at - 8] >>= 1;
                }
            }

            _at++;
            // At the window's end the last _order inputs and steps slide to the front.
            if (_at == WindowElements + _order)
            {
                Array.Copy(_input, _at - _order, _input, 0, _order);
                Array.Copy(_delta, _at - _order, _delta, 0, _order);
                if (_delta32 != null) Array.Copy(_delta32, _at - _order, _delta32, 0, _order);
                _at = _order;
            }
            return value;
        }

        /// <summary>
        /// Widens shorts to ints lane by lane and sums in int, so the sum wraps rather than growing
        /// wider; leftover elements are summed one at a time.
        /// </summary>
        private static int Dot(System.ReadOnlySpan<short> a, System.ReadOnlySpan<short> b)
        {
            var accumulator = Vector<int>.Zero;
            int i = 0, lanes = Vector<short>.Count;
            for (; i + lanes <= a.Length; i += lanes)
            {
                Vector.Widen(new Vector<short>(a.Slice(i)), out var aLow, out var aHigh);
                Vector.Widen(new Vector<short>(b.Slice(i)), out var bLow, out var bHigh);
                accumulator += aLow * bLow + aHigh * bHigh;
            }
            int sum = Vector.Sum(accumulator);
            for (; i < a.Length; i++) sum += a[i] * b[i];
            return sum;
        }

        /// <summary>
        /// Adds the steps when direction is negative and subtracts them when it is positive, in
        /// short arithmetic that wraps, with a scalar loop for the leftover elements.
        /// </summary>
        private static void Adapt(short[] m, System.ReadOnlySpan<short> delta, long direction)
        {
            if (direction == 0) return; // a zero input leaves the weights as they are
            var target = m.AsSpan();
            int lanes = Vector<short>.Count;
            int i = 0;
            for (; i + lanes <= target.Length; i += lanes)
            {
                var mv = new Vector<short>(target.Slice(i));
                var dv = new Vector<short>(delta.Slice(i));
                (direction < 0 ? mv + dv : mv - dv).CopyTo(target.Slice(i));
            }
            for (; i < target.Length; i++) target[i] = (short)(direction < 0 ? target[i] + delta[i] : target[i] - delta[i]);
        }
    }
}
