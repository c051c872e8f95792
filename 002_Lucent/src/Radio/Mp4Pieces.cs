namespace Lucent.Radio;

using System.Buffers.Binary;
using System.Text;

/// <summary>An HLS stream sent as MP4 pieces. This takes the audio track's frames out of each piece and hands them over as a plain stream of AAC frames, each behind a seven-byte ADTS header, or as MP3 frames as they lie.</summary>
internal sealed class Mp4Pieces
{
    /// <summary>
    /// The track_ID this sound track has in tkhd; a traf whose tfhd names another track is skipped.
    /// </summary>
    private readonly uint _track;

    /// <summary>
    /// The trex default sample size, used when neither tfhd nor trun gives one. 0 when the moov has
    /// no trex for the track, and then such a run adds no frames.
    /// </summary>
    private readonly uint _defaultSize;

    /// <summary>
    /// Kind is the audio object type 1 to 4, Rate an index into SampleRates, Channels 1 to 7.
    /// Unused for MP3.
    /// </summary>
    private readonly (int Kind, int Rate, int Channels) _adts;

    private Mp4Pieces(RadioCodec codec, uint track, uint defaultSize, (int, int, int) adts, int kbps)
    {
        this.Codec = codec;
        this._track = track;
        this._defaultSize = defaultSize;
        this._adts = adts;
        this.Kbps = kbps;
    }

    /// <summary>What the frames are. With <c>aac</c>, each frame gets seven ADTS header bytes in front, which a raw-AAC reader needs. With <c>mp3</c>, the frames go through as they lie.</summary>
    public RadioCodec Codec { get; }

    /// <summary>The nominal bitrate from the stream's <c>esds</c>, or 0 when it says none. This one is only what the stream's header says.</summary>
    public int Kbps { get; }

    /// <summary>Reads the init segment's <c>moov</c> box for its sound track. It takes which track that is and the track's default sample size. For AAC it also takes the ADTS header fields, rebuilt from the decoder configuration in the <c>esds</c> box.</summary>
    public static Mp4Pieces Read(ReadOnlySpan<byte> init)
    {
        if (!TryFind(init, "moov", out var moov))
        {
            throw Unreadable("The station's HLS stream starts without saying what's in it.");
        }

        foreach (var range in All(moov, "trak"))
        {
            var trak = moov[range];
            if (!TryFind(trak, "mdia", out var mdia) || !TryFind(mdia, "hdlr", out var hdlr)
                || hdlr.Length < 12 || Encoding.ASCII.GetString(hdlr.Slice(8, 4)) != "soun")
            {
                continue;
            }

            // In tkhd, version 1 widens the two times to 64 bits, which moves track_ID from byte
            // 12 to byte 20. Without a readable tkhd the track is taken to be 1.
            var track = TryFind(trak, "tkhd", out var tkhd) && tkhd.Length >= 24
                ? BinaryPrimitives.ReadUInt32BigEndian(tkhd.Slice(tkhd[0] == 1 ? 20 : 12, 4)) : 1u;

            // Past the timing tables, to the box the sound is: its one entry says which pieces are in it, and how.
            if (!TryFind(mdia, "minf", out var minf) || !TryFind(minf, "stbl", out var stbl)
                || !TryFind(stbl, "stsd", out var stsd))
            {
                break;
            }

            if (stsd.Length < 16)
            {
                break;
            }

            var entry = stsd.Slice(8);
            // The first sample entry's size, capped at what is left, so a size claiming more than
            // the box holds can't slice past it.
            var size = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(entry), (uint)entry.Length);
            var format = Encoding.ASCII.GetString(entry.Slice(4, 4));
            if (format != "mp4a" && format != ".mp3")
            {
                throw Unreadable("The station's HLS stream is " + Describe(format) + " in MP4 pieces, which Lucent's own radio player doesn't read.");
            }

            var defaultSize = DefaultSize(moov, track);

            // MP3 needs no decoder configuration: its frames go through as they lie.
            if (format == ".mp3")
            {
                return new Mp4Pieces(RadioCodec.Mp3, track, defaultSize, default, 0);
            }

            // An audio sample entry has 36 bytes of fields before its child boxes; esds's first 4
            // bytes are its version and flags.
            if (size <= 36 || !TryFind(entry.Slice(36, size - 36), "esds", out var esds) || esds.Length <= 4
                || Decoder(esds.Slice(4)) is not { } decoder)
            {
                throw Unreadable("The station's HLS stream doesn't say what its AAC is.");
            }

            // The average bitrate is in bits per second, so 128000 becomes 128.
            var kbps = decoder.Average > 0 ? (int)Math.Round(decoder.Average / 1000.0) : 0;

            // MP3 through the same box: its frames already carry their own sync and header, so they go through as they lie.
            if (decoder.Object is 0x69 or 0x6B)
            {
                return new Mp4Pieces(RadioCodec.Mp3, track, defaultSize, default, kbps);
            }

            // Only 0x40 is MPEG-4 audio, the one kind ADTS can frame.
            if (decoder.Object != 0x40 || Adts(decoder.Configuration) is not { } adts)
            {
                throw Unreadable("The station's HLS stream is a kind of AAC Lucent's own radio player doesn't read.");
            }

            return new Mp4Pieces(RadioCodec.Aac, track, defaultSize, adts, kbps);
        }

        throw Unreadable("The station's HLS stream has no sound Lucent can find.");
    }

    /// <summary>
    /// The MPEG-4 sampling frequency table. Its position, 0 to 12, is what ADTS stores, so the
    /// order must not change.
    /// </summary>
    internal static readonly int[] SampleRates =
        [96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350];

    /// <summary>The audio frames in <paramref name="piece"/>, in the order the fragments lay them out. It also gives the title that the event boxes along the way last named, if any.</summary>
    public byte[] Audio(byte[] piece, out string title)
    {
        title = null;
        // Room for a seven-byte header per frame on top of the piece: a 64-byte frame grows by
        // about one sixty-fourth.
        using var audio = new MemoryStream(piece.Length + piece.Length / 64);
        var frames = new List<(long At, int Size, bool Absolute)>();
        var at = 0;
        while (Next(piece, at) is { } box)
        {
            var body = piece.AsSpan(box.Body, box.End - box.Body);
            switch (box.Name)
            {
                case "emsg":

                    // Read box by box rather than by scanning the piece for tags' names, because the sound between the boxes would read as random tags. The payload is checked for being ID3 first.
                    title = EventTitle(body) ?? title;
                    break;

                case "moof":
                    // A new moof replaces any frame list left by a moof that had no mdat after it.
                    frames.Clear();
                    Fragment(body, at, piece.Length, frames);
                    break;

                case "mdat":

                    // Each frame is where the fragment's tables put it, and as long as they say. A frame that doesn't stay inside this box is dropped rather than read past it.
                    foreach (var (offset, size, absolute) in frames)
                    {
                        // Frames from a run with no data offset are counted from this mdat's body.
                        // The rest are byte positions in the piece and are taken as they stand.
                        var frameAt = absolute ? box.Body + offset : offset;
                        if (frameAt >= box.Body && frameAt + size <= box.End)
                        {
                            Write(audio, piece.AsSpan((int)frameAt, size));
                        }
                    }

                    // Each moof's frames belong to the one mdat after it and are used only once.
                    frames.Clear();
                    break;
            }

            at = box.End;
        }

        return audio.ToArray();
    }

    /// <summary>Adds where each of this track's frames lies, and how long it is, from a <c>moof</c>'s <c>traf</c> and <c>trun</c> boxes. A run with no data offset of its own is counted from the start of the <c>mdat</c> that follows it.</summary>
    private void Fragment(ReadOnlySpan<byte> moof, int moofStart, int pieceLength, List<(long At, int Size, bool Absolute)> frames)
    {
        foreach (var range in All(moof, "traf"))
        {
            var traf = moof[range];
            if (!TryFind(traf, "tfhd", out var tfhd) || tfhd.Length < 8
                || BinaryPrimitives.ReadUInt32BigEndian(tfhd.Slice(4)) != this._track)
            {
                continue;
            }

            var flags = Flags(tfhd);
            var field = 8;
            // With no base offset in tfhd, offsets count from the moof's first byte, the usual
            // default-base-is-moof layout.
            long baseOffset = moofStart;
            if ((flags & 0x01) != 0 && tfhd.Length >= field + 8)
            {
                baseOffset = (long)BinaryPrimitives.ReadUInt64BigEndian(tfhd.Slice(field));
                field += 8;
            }

            // Flags 0x02 and 0x08 add sample-description index and default duration, skipped here,
            // before the default size under 0x10.
            field += (flags & 0x02) != 0 ? 4 : 0;
            field += (flags & 0x08) != 0 ? 4 : 0;
            var defaultSize = (flags & 0x10) != 0 && tfhd.Length >= field + 4
                ? BinaryPrimitives.ReadUInt32BigEndian(tfhd.Slice(field)) : this._defaultSize;

            long position = 0;
            // Stays true until a run gives its own data offset. After that, later runs carry on
            // from where the previous one ended.
            var fromData = true;
            foreach (var runRange in All(traf, "trun"))
            {
                var trun = traf[runRange];
                if (trun.Length < 8)
                {
                    continue;
                }

                var runFlags = Flags(trun);
                var count = BinaryPrimitives.ReadUInt32BigEndian(trun.Slice(4));
                var at = 8;
                if ((runFlags & 0x001) != 0 && trun.Length >= at + 4)
                {
                    position = baseOffset + BinaryPrimitives.ReadInt32BigEndian(trun.Slice(at));
                    fromData = false;
                    at += 4;
                }

                at += (runFlags & 0x004) != 0 ? 4 : 0;
                // Each sample entry holds up to four 4-byte fields, duration, size, flags and
                // composition offset, in that order. Only those flagged are there, so size sits 4
                // bytes in when a duration comes first.
                var stride = ((runFlags & 0x100) != 0 ? 4 : 0) + ((runFlags & 0x200) != 0 ? 4 : 0)
                    + ((runFlags & 0x400) != 0 ? 4 : 0) + ((runFlags & 0x800) != 0 ? 4 : 0);
                var sizeAt = (runFlags & 0x100) != 0 ? 4 : 0;
                for (var sample = 0; sample < count && at + stride <= trun.Length; sample++, at += stride)
                {
                    var size = (runFlags & 0x200) != 0
                        ? BinaryPrimitives.ReadUInt32BigEndian(trun.Slice(at + sizeAt)) : defaultSize;
                    // A size of 0, over 1 MiB, or past the end of the piece ends the run, so bad
                    // tables can't add frames that run wild.
                    if (size is 0 or > 1 << 20 || position + size > pieceLength)
                    {
                        break;
                    }

                    frames.Add((position, (int)size, fromData));
                    position += size;
                }
            }
        }
    }

    /// <summary>Writes one frame. An AAC frame goes behind a seven-byte ADTS header, and is dropped when it is too long for the header's 13-bit length.</summary>
    private void Write(MemoryStream audio, ReadOnlySpan<byte> frame)
    {
        if (this.Codec == RadioCodec.Aac)
        {
            var length = frame.Length + 7;
            // ADTS keeps the frame length, header included, in 13 bits, so 8191 is the most it can
            // hold.
            if (length >= 8192)
            {
                return;
            }

            Span<byte> header = stackalloc byte[7];
            header[0] = 0xFF;
            header[1] = 0xF1;
            // ID 0 for MPEG-4, layer 0, no CRC (hence 0xF1). Profile is the object type less one,
            // then the rate index, then the top bit of the 3-bit channel count.
            header[2] = (byte)((this._adts.Kind - 1) << 6 | this._adts.Rate << 2 | this._adts.Channels >> 2);
            header[3] = (byte)((this._adts.Channels & 3) << 6 | length >> 11);
            header[4] = (byte)(length >> 3 & 0xFF);
            // 0x1F and 0xFC that follow set the buffer fullness to 0x7FF, meaning variable rate,
            // with raw block count 0, one AAC frame per header.
            header[5] = (byte)((length & 7) << 5 | 0x1F);
            header[6] = 0xFC;
            audio.Write(header);
        }

        audio.Write(frame);
    }

    /// <summary>The title in an <c>emsg</c> box's ID3 payload. In version 0, the scheme and value come as two null-ended strings, followed by 16 bytes of times and id. In version 1, those strings come after 20 bytes of times and id.</summary>
    private static string EventTitle(ReadOnlySpan<byte> emsg)
    {
        if (emsg.Length < 4)
        {
            return null;
        }

        // Version 1 puts its 4+8+4+4 bytes of timescale, time, duration and id before the two
        // strings, so they start at byte 24. The 4 here is past the version and flags.
        var text = emsg[0] == 0 ? SkipString(emsg, SkipString(emsg, 4)) : SkipString(emsg, SkipString(emsg, 24));
        if (text > 0 && emsg[0] == 0)
        {
            // Version 0's timescale, delta, duration and id, 4 bytes each, come after the strings.
            text += 16;
        }

        if (text <= 0 || text >= emsg.Length)
        {
            return null;
        }

        var payload = emsg.Slice(text);
        return HlsStream.Id3.Length(payload) > 0 ? HlsStream.Id3.Title(payload) : null;
    }

    private static int SkipString(ReadOnlySpan<byte> data, int at)
    {
        if (at < 0 || at >= data.Length)
        {
            return -1;
        }

        // Returns -1 when no terminating zero is found, which makes the whole event give no title.
        var end = data.Slice(at).IndexOf((byte)0);
        return end >= 0 ? at + end + 1 : -1;
    }

    /// <summary>The default sample size that <c>trex</c> holds for the track. A <c>trun</c> with no sizes of its own counts each sample as this size.</summary>
    private static uint DefaultSize(ReadOnlySpan<byte> moov, uint track)
    {
        if (TryFind(moov, "mvex", out var mvex))
        {
            foreach (var range in All(mvex, "trex"))
            {
                var trex = mvex[range];
                if (trex.Length >= 24 && BinaryPrimitives.ReadUInt32BigEndian(trex.Slice(4)) == track)
                {
                    // trex is version and flags, track_ID, then default description index and
                    // duration, so the size is at byte 16.
                    return BinaryPrimitives.ReadUInt32BigEndian(trex.Slice(16));
                }
            }
        }

        return 0;
    }

    /// <summary>The ADTS header's three fields, out of the decoder configuration: which profile, which rate — by its place in the table the header keeps them as — and how many channels.</summary>
    internal static (int Kind, int Rate, int Channels)? Adts(ReadOnlySpan<byte> config)
    {
        var bits = new BitReader(config);
        var kind = ObjectType(ref bits);
        var rate = RateIndex(ref bits);
        var channels = bits.Read(4);
        if (kind is 5 or 29)
        {

            // SBR, or SBR with PS: the extension's rate comes next, then the object type underneath it, which is the one the header gives.
            RateIndex(ref bits);
            kind = ObjectType(ref bits);
        }

        // Only object types 1 to 4 (Main, LC, SSR, LTP) fit ADTS's 2-bit profile. An explicit rate
        // not in the table gives -1 and fails here.
        if (bits.Overrun || kind is < 1 or > 4 || rate is < 0 or >= 13 || channels is < 1 or > 7)
        {
            return null;
        }

        return (kind, rate, channels);
    }

    private static int ObjectType(ref BitReader bits)
    {
        var kind = bits.Read(5);
        // 31 is an escape: the type is 32 plus the next six bits.
        return kind == 31 ? 32 + bits.Read(6) : kind;
    }

    private static int RateIndex(ref BitReader bits)
    {
        var index = bits.Read(4);
        // Index 15 is an escape followed by a 24-bit rate, mapped back to its index so ADTS can
        // store it.
        return index == 15 ? Array.IndexOf(SampleRates, bits.Read(24)) : index;
    }

    /// <summary>Takes from <c>esds</c>'s <c>DecoderConfigDescriptor</c> the object type indication, the average bitrate and the decoder configuration inside it.</summary>
    private static (int Object, uint Average, byte[] Configuration)? Decoder(ReadOnlySpan<byte> descriptors)
    {
        var es = Descriptor(descriptors, 0x03);
        if (es.Length < 3)
        {
            return null;
        }

        var flags = es[2];
        var at = 3;
        // The ES descriptor's flags byte: 0x80 adds a 2-byte depends-on id, 0x40 a URL led by its
        // length, 0x20 a 2-byte OCR id.
        at += (flags & 0x80) != 0 ? 2 : 0;
        if ((flags & 0x40) != 0 && at < es.Length)
        {
            at += 1 + es[at];
        }

        at += (flags & 0x20) != 0 ? 2 : 0;
        var decoder = at < es.Length ? Descriptor(es.Slice(at), 0x04) : ReadOnlySpan<byte>.Empty;
        if (decoder.Length < 13)
        {
            return null;
        }

        // The decoder descriptor's fixed part is 13 bytes: object type, stream type, 3-byte buffer
        // size, max and average bitrate. The specific info follows it.
        var specific = Descriptor(decoder.Slice(13), 0x05).ToArray();
        return (decoder[0], BinaryPrimitives.ReadUInt32BigEndian(decoder.Slice(9)), specific);
    }

    private static ReadOnlySpan<byte> Descriptor(ReadOnlySpan<byte> data, byte tag)
    {
        if (data.Length < 2 || data[0] != tag)
        {
            return ReadOnlySpan<byte>.Empty;
        }

        var length = 0;
        var at = 1;
        // The length is up to four bytes of seven bits each, a set top bit meaning another
        // follows; 0x80 0x80 0x80 0x22 is 34.
        for (var count = 0; count < 4 && at < data.Length; count++)
        {
            var b = data[at++];
            length = length << 7 | (b & 0x7F);
            if ((b & 0x80) == 0)
            {
                break;
            }
        }

        return data.Slice(at, Math.Min(length, data.Length - at));
    }

    private static string Describe(string format) => format switch
    {
        "fLaC" => "FLAC",
        "Opus" => "Opus",
        "ac-3" => "Dolby Digital",
        "ec-3" => "Dolby Digital Plus",
        "alac" => "Apple Lossless",
        _ => "\"" + format.Trim() + "\"",
    };

    private static RadioProblem Unreadable(string message) => new(message) { Unreadable = true };

    /// <summary>
    /// The 24 flag bits after a full box's version byte.
    /// </summary>
    private static int Flags(ReadOnlySpan<byte> box) => box[1] << 16 | box[2] << 8 | box[3];

    private static bool TryFind(ReadOnlySpan<byte> data, string name, out ReadOnlySpan<byte> body)
    {
        var at = 0;
        while (Next(data, at) is { } box)
        {
            if (box.Name == name)
            {
                body = data.Slice(box.Body, box.End - box.Body);
                return true;
            }

            at = box.End;
        }

        body = ReadOnlySpan<byte>.Empty;
        return false;
    }

    private static List<Range> All(ReadOnlySpan<byte> data, string name)
    {
        var ranges = new List<Range>();
        var at = 0;
        while (Next(data, at) is { } box)
        {
            if (box.Name == name)
            {
                ranges.Add(box.Body..box.End);
            }

            at = box.End;
        }

        return ranges;
    }

    /// <summary>The box that starts at <paramref name="at"/>. A box that runs past the end of the data is cut short at the end.</summary>
    private static Box? Next(ReadOnlySpan<byte> data, int at)
    {
        if (at < 0 || at + 8 > data.Length)
        {
            return null;
        }

        long size = BinaryPrimitives.ReadUInt32BigEndian(data.Slice(at));
        var name = Encoding.ASCII.GetString(data.Slice(at + 4, 4));
        var header = 8;
        if (size == 1)
        {
            if (at + 16 > data.Length)
            {
                return null;
            }

            size = (long)BinaryPrimitives.ReadUInt64BigEndian(data.Slice(at + 8));
            header = 16;
        }
        else if (size == 0)
        {
            // Size 0 means the box runs to the end of the data.
            size = data.Length - at;
        }

        // A size smaller than its own header would not move the reader forward, so reading stops
        // there.
        if (size < header)
        {
            return null;
        }

        if (at + size > data.Length)
        {
            return new Box(name, at + header, data.Length);
        }

        return new Box(name, at + header, (int)(at + size));
    }

    private readonly record struct Box(string Name, int Body, int End);

    private ref struct BitReader
    {
        private readonly ReadOnlySpan<byte> _data;

        private int _bit;

        public BitReader(ReadOnlySpan<byte> data)
        {
            this._data = data;
            this._bit = 0;
        }

        public bool Overrun { readonly get; private set; }

        public int Read(int count)
        {
            var value = 0;
            for (var read = 0; read < count; read++, this._bit++)
            {
                var index = this._bit >> 3;
                if (index >= this._data.Length)
                {
                    this.Overrun = true;
                    // Bits past the end read as zero and set Overrun, so the caller can check once
                    // after all reads.
                    value <<= 1;
                }
                else
                {
                    value = value << 1 | (this._data[index] >> (7 - (this._bit & 7)) & 1);
                }
            }

            return value;
        }
    }
}
