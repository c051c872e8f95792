using System.Buffers.Binary;

namespace Lucent.Video;

/// <summary>
/// An MP4/MOV file taken apart: its index (the `moov` box) read into tracks, and put back together
/// around the parts of it that are kept, without re-encoding anything.
/// </summary>
public sealed class Mp4Movie
{
    /// <summary>
    /// The boxes that hold other boxes, down to the sample tables the tracks are read from.
    /// </summary>
    private static readonly HashSet<string> Containers = ["moov", "trak", "mdia", "minf", "stbl", "edts"];

    private readonly Box _moov;
    private readonly byte[]? _ftyp;
    private readonly Dictionary<Mp4Track, Box> _boxes;
    /// <summary>The first picture track with samples, or null when there is none.</summary>
    private readonly Mp4Track? _video;

    private Mp4Movie(string path, Box moov, byte[]? ftyp, uint timescale, Dictionary<Mp4Track, Box> boxes, List<Mp4Track> tracks)
    {
        Path = path;
        _moov = moov;
        _ftyp = ftyp;
        Timescale = timescale;
        _boxes = boxes;
        Tracks = tracks;
        Duration = tracks.Count == 0 ? 0 : tracks.Max(track => track.End);
        var video = _video = tracks.FirstOrDefault(track => track.IsVideo && track.Samples.Length > 0);
        Keyframes = video == null
            ? []
            : video.CleanPoints.Where(point => point.Index < video.Samples.Length && video.Samples[point.Index].Sync)
                .Select(point => point.Time).ToArray();
        PictureTimes = video == null
            ? []
            : Enumerable.Range(0, video.Samples.Length).Select(video.Shown).Order().ToArray();
    }

    /// <summary>The file the movie was read from.</summary>
    public string Path { get; }

    /// <summary>Ticks in a second on the movie's own clock (its `mvhd`).</summary>
    public uint Timescale { get; }

    /// <summary>Every track, in the file's order.</summary>
    public IReadOnlyList<Mp4Track> Tracks { get; }

    /// <summary>When the last track ends, in seconds.</summary>
    public double Duration { get; }

    /// <summary>Whether there is a picture track with samples.</summary>
    public bool HasVideo => _video != null;

    /// <summary>
    /// The times a kept part can start at: the first picture track's clean points that are
    /// keyframes, so decoding from them needs nothing before. Rising.
    /// </summary>
    public IReadOnlyList<double> Keyframes { get; }

    /// <summary>When each picture of the first picture track is shown, in seconds. Rising.</summary>
    public IReadOnlyList<double> PictureTimes { get; }

    /// <summary>
    /// Reads the movie's index from the stream; the path is where its samples are read from later.
    /// </summary>
    public static Mp4Movie Read(Stream stream, string path)
    {
        Box? moov = null;
        byte[]? ftyp = null;
        foreach (var (name, start, size, header) in ReadHeaders(stream, 0, stream.Length))
        {
            if (name is not ("moov" or "ftyp")) continue;
            if (size - header > Array.MaxLength) throw new InvalidDataException("The video's index is too large.");
            var data = new byte[size - header];
            stream.Position = start + header;
            stream.ReadExactly(data);
            if (name == "ftyp") ftyp = data;
            else moov = Box.Parse(name, data, Containers);
        }
        if (moov == null) throw new InvalidDataException("The video has no index.");
        var mvhd = moov.Find("mvhd") ?? throw new InvalidDataException("The video has no movie header.");
        var timescale = BinaryPrimitives.ReadUInt32BigEndian(mvhd.Data.AsSpan(mvhd.Data[0] == 1 ? 20 : 12));
        if (timescale == 0) throw new InvalidDataException("The video has no clock.");
        var boxes = new Dictionary<Mp4Track, Box>();
        var tracks = new List<Mp4Track>();
        foreach (var trak in moov.Children.Where(child => child.Type == "trak"))
        {
            var track = Mp4Track.Read(trak, timescale);
            boxes[track] = trak;
            tracks.Add(track);
        }
        return new Mp4Movie(path, moov, ftyp, timescale, boxes, tracks);
    }

    /// <summary>
    /// The boxes between `start` and `end` in the stream: each one's type, where it starts, its
    /// whole size and the size of its header.
    /// </summary>
    internal static IEnumerable<(string Name, long Start, long Size, int Header)> ReadHeaders(Stream stream, long start, long end)
    {
        var header = new byte[16];
        for (var at = start; at + 8 <= end;)
        {
            stream.Position = at;
            stream.ReadExactly(header, 0, 8);
            long size = BinaryPrimitives.ReadUInt32BigEndian(header);
            var name = System.Text.Encoding.ASCII.GetString(header, 4, 4);
            int length = 8;
            if (size == 1)
            {
                if (at + 16 > end) throw new InvalidDataException("A box's size runs past its end.");
                stream.ReadExactly(header, 8, 8);
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(8));
                length = 16;
            }
            // Size 0: the box runs to the end.
            else if (size == 0) size = end - at;
            if (size < length || size > end - at) throw new InvalidDataException($"The '{name}' box's size doesn't fit.");
            yield return (name, at, size, length);
            at += size;
        }
    }

    /// <summary>
    /// The keyframe at or before a time, where a part that starts there can be decoded from; the
    /// first keyframe for a time before it, and the time itself when there are no pictures.
    /// </summary>
    public double SnapStart(double time)
    {
        if (Keyframes.Count == 0) return Math.Clamp(time, 0, Duration);
        return Keyframes.LastOrDefault(key => key <= time + 0.0005, Keyframes[0]);
    }

    /// <summary>
    /// The ranges moved to where they can be cut without re-encoding: each start to the keyframe
    /// at or before it, each end to the first clean point at or after it. Ranges left empty go,
    /// and ranges that come to overlap are joined.
    /// </summary>
    public IReadOnlyList<VideoRange> Snap(IReadOnlyList<VideoRange> ranges)
    {
        var snapped = new List<VideoRange>();
        foreach (var range in ranges)
        {
            double start, end;
            if (_video == null)
            {
                start = Math.Clamp(range.Start, 0, Duration);
                end = Math.Clamp(range.End, 0, Duration);
            }
            else
            {
                start = SnapStart(range.Start);
                end = _video.CleanPoints.FirstOrDefault(point => point.Time >= range.End - 0.0005, _video.CleanPoints[^1]).Time;
            }
            if (end - start <= 0.0005) continue;
            if (snapped.Count > 0 && start < snapped[^1].End - 0.0005 && start >= snapped[^1].Start)
                snapped[^1] = snapped[^1] with { End = Math.Max(end, snapped[^1].End) };
            else snapped.Add(new VideoRange(start, end));
        }
        return snapped;
    }

    /// <summary>
    /// Writes a new movie of the ranges, one after another, from the samples in `input`: every
    /// track, or `only` that one. The ranges are snapped first unless `exact` says they're to be
    /// taken as given (repeats and all).
    /// </summary>
    internal void WriteCut(Stream input, Stream output, IReadOnlyList<VideoRange> ranges, Mp4Track? only = null,
                           IProgress<double>? progress = null, CancellationToken cancellation = default, bool exact = false)
    {
        if (!exact && (only == null || only.IsVideo)) ranges = Snap(ranges);
        var starts = new double[ranges.Count];
        for (var r = 1; r < ranges.Count; r++) starts[r] = starts[r - 1] + ranges[r - 1].Length;
        var plans = new List<(Mp4Track Track, TrackPlan Plan)>();
        IEnumerable<Mp4Track> written = only != null ? [only] : Tracks;
        foreach (var track in written)
        {
            var plan = track.Plan(ranges, starts);
            if (plan.Samples.Count > 0) plans.Add((track, plan));
        }
        if (plans.Count == 0) throw new VideoCutException("Nothing of the video would be left.");

        // The index goes first, so its size has to be known to place the samples after it; the
        // chunk offsets are all 64-bit, so it doesn't change once they're filled in.
        var ftyp = new Box("ftyp", _ftyp ?? "isom\0\0\u0002\0isomiso2mp41"u8.ToArray());
        var moov = Index(plans, 0);
        long mdat = ftyp.ToBytes().Length + moov.ToBytes().Length + 16;
        moov = Index(plans, mdat);
        ftyp.Write(output);
        moov.Write(output);
        long total = plans.Sum(each => each.Plan.Samples.Sum(sample => sample.Size));
        var head = new byte[16];
        BinaryPrimitives.WriteUInt32BigEndian(head, 1);
        "mdat"u8.CopyTo(head.AsSpan(4));
        BinaryPrimitives.WriteUInt64BigEndian(head.AsSpan(8), (ulong)(total + 16));
        output.Write(head);
        var buffer = new byte[1 << 16];
        long copied = 0;
        foreach (var (_, plan) in plans)
        {
            foreach (var sample in plan.Samples)
            {
                cancellation.ThrowIfCancellationRequested();
                input.Position = sample.Offset;
                for (long left = sample.Size; left > 0;)
                {
                    int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                    if (read <= 0) throw new EndOfStreamException("The video ends before its samples do.");
                    output.Write(buffer, 0, read);
                    left -= read;
                }
                copied += sample.Size;
                progress?.Report(total == 0 ? 1 : (double)copied / total);
            }
        }
    }

    /// <summary>
    /// The new movie's index: each planned track's boxes, with its samples numbered from
    /// `offset` on, one chunk each, in the order they're written.
    /// </summary>
    private Box Index(List<(Mp4Track Track, TrackPlan Plan)> plans, long offset)
    {
        var children = new List<Box>();
        long longest = 0;
        foreach (var (track, plan) in plans)
        {
            var trak = _boxes[track];
            var media = trak.Find("mdia");
            long mediaLength = plan.Samples.Sum(sample => sample.Duration);
            long movieLength = (long)Math.Round((plan.Delay + plan.Length) * Timescale);
            longest = Math.Max(longest, movieLength);
            var edits = new BoxData().U32(0).U32(plan.Delay > 0 ? 2u : 1u);
            if (plan.Delay > 0) edits.U32((uint)Math.Round(plan.Delay * Timescale)).I32(-1).U32(0x10000);
            edits.U32((uint)Math.Round(plan.Length * Timescale)).I32((int)plan.Shift).U32(0x10000);
            var stbl = new List<Box> { media.Find("minf").Find("stbl").Find("stsd") };
            stbl.AddRange(SampleTables(plan.Samples, ref offset));
            var minf = media.Find("minf").Children.Where(child => child.Type != "stbl").Append(new Box("stbl", stbl)).ToList();
            var mdia = media.Children.Select(child => child.Type switch
            {
                "mdhd" => new Box("mdhd", WithDuration(child.Data, child.Data[0] == 1 ? 24 : 16, mediaLength)),
                "minf" => new Box("minf", minf),
                _ => child
            }).ToList();
            var parts = trak.Children.Where(child => child.Type is not ("edts" or "mdia")).Select(child =>
                child.Type == "tkhd" ? new Box("tkhd", WithDuration(child.Data, child.Data[0] == 1 ? 28 : 20, movieLength)) : child).ToList();
            parts.Add(new Box("edts", [new Box("elst", edits.ToArray())]));
            parts.Add(new Box("mdia", mdia));
            children.Add(new Box("trak", parts));
        }
        var mvhd = _moov.Find("mvhd");
        children.Insert(0, new Box("mvhd", WithDuration(mvhd.Data, mvhd.Data[0] == 1 ? 24 : 16, longest)));
        return new Box("moov", children);
    }

    /// <summary>The sample tables of the samples written from `offset` on; `offset` moves past them.</summary>
    private static IEnumerable<Box> SampleTables(List<Mp4Sample> samples, ref long offset)
    {
        var times = new List<(uint Count, uint Duration)>();
        var shifts = new List<(uint Count, int Offset)>();
        var chunks = new List<(uint First, uint Description)>();
        var sync = new List<uint>();
        var sizes = new BoxData().U32(0).U32(0).U32((uint)samples.Count);
        var places = new BoxData().U32(0).U32((uint)samples.Count);
        for (var i = 0; i < samples.Count; i++)
        {
            var sample = samples[i];
            if (times.Count > 0 && times[^1].Duration == sample.Duration) times[^1] = (times[^1].Count + 1, sample.Duration);
            else times.Add((1, sample.Duration));
            if (shifts.Count > 0 && shifts[^1].Offset == sample.CompositionOffset) shifts[^1] = (shifts[^1].Count + 1, sample.CompositionOffset);
            else shifts.Add((1, sample.CompositionOffset));
            if (chunks.Count == 0 || chunks[^1].Description != sample.Description) chunks.Add(((uint)i + 1, sample.Description));
            if (sample.Sync) sync.Add((uint)i + 1);
            sizes.U32((uint)sample.Size);
            places.U64((ulong)offset);
            offset += sample.Size;
        }
        var stts = new BoxData().U32(0).U32((uint)times.Count);
        foreach (var (count, duration) in times) stts.U32(count).U32(duration);
        var stsc = new BoxData().U32(0).U32((uint)chunks.Count);
        foreach (var (first, description) in chunks) stsc.U32(first).U32(1).U32(description);
        var tables = new List<Box> { new("stts", stts.ToArray()) };
        if (shifts.Any(each => each.Offset != 0))
        {
            var ctts = new BoxData().U32(shifts.Any(each => each.Offset < 0) ? 0x01000000u : 0).U32((uint)shifts.Count);
            foreach (var (count, shift) in shifts) ctts.U32(count).I32(shift);
            tables.Add(new Box("ctts", ctts.ToArray()));
        }
        if (sync.Count < samples.Count)
        {
            var stss = new BoxData().U32(0).U32((uint)sync.Count);
            foreach (var each in sync) stss.U32(each);
            tables.Add(new Box("stss", stss.ToArray()));
        }
        tables.Add(new Box("stsc", stsc.ToArray()));
        tables.Add(new Box("stsz", sizes.ToArray()));
        tables.Add(new Box("co64", places.ToArray()));
        return tables;
    }

    /// <summary>A header's bytes with the duration at `at` (32 or 64 bits, by the version) set.</summary>
    private static byte[] WithDuration(byte[] data, int at, long duration)
    {
        var copy = (byte[])data.Clone();
        if (data[0] == 1) BinaryPrimitives.WriteUInt64BigEndian(copy.AsSpan(at), (ulong)duration);
        else BinaryPrimitives.WriteUInt32BigEndian(copy.AsSpan(at), (uint)Math.Min(duration, uint.MaxValue));
        return copy;
    }
}

internal sealed partial class Box
{
    /// <summary>Writes the box, header and all: its children's bytes, or its own.</summary>
    public void Write(Stream stream)
    {
        byte[] body = Children == null ? Data : Children.SelectMany(child => child.ToBytes()).ToArray();
        var header = new byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(header, (uint)(body.Length + 8));
        System.Text.Encoding.ASCII.GetBytes(Type, header.AsSpan(4));
        stream.Write(header);
        stream.Write(body);
    }
}
