using System.Buffers.Binary;

namespace Lucent.Video;

/// <summary>
/// One track's index: its presentation times and its bytes.
/// </summary>
public sealed class Mp4Track
{
    private Mp4Track(string handler, uint timescale, Mp4Sample[] samples, long shift, double delay, double end)
    {
        Handler = handler;
        Timescale = timescale;
        Samples = samples;
        Shift = shift;
        Delay = delay;
        End = end;
        // FindCleanPoints calls Shown, which reads Samples, Shift, Timescale and Delay, so it has
        // to run after they are assigned.
        CleanPoints = IsVideo ? FindCleanPoints() : [];
    }

    /// <summary>
    /// `vide` for video, `soun` for sound.
    /// </summary>
    public string Handler { get; }

    public bool IsVideo => Handler == "vide";
    public bool IsSound => Handler == "soun";

    /// <summary>
    /// Ticks in a second on the track's clock.
    /// </summary>
    public uint Timescale { get; }

    /// <summary>
    /// Where each sample is and when it belonged, in that clock's DTS order.
    /// </summary>
    public Mp4Sample[] Samples { get; }

    /// <summary>
    /// Subtracted from a sample's composition time: the media time the track's edit starts at.
    /// </summary>
    public long Shift { get; }

    /// <summary>
    /// Movie time the track waits out before it starts: an empty-edit claim.
    /// </summary>
    public double Delay { get; }

    /// <summary>
    /// When the track's last sample ends, in movie time.
    /// </summary>
    public double End { get; }

    /// <summary>
    /// Picture samples the cut can start on, each with the first sample's time once it's on.
    /// </summary>
    public IReadOnlyList<Mp4CutPoint> CleanPoints { get; }

    /// <summary>
    /// The first sample description, verbatim: what its bytes are.
    /// </summary>
    public byte[]? SampleEntry { get; private init; }

    /// <summary>
    /// The description's four-character code (`avc1`, `mp4a`, ...), empty if there is none.
    /// </summary>
    public string Format => SampleEntry is { Length: >= 8 } entry
        ? System.Text.Encoding.ASCII.GetString(entry, 4, 4)
        : string.Empty;

    /// <summary>
    /// When sample `i` is/was shown, in movie seconds.
    /// </summary>
    public double Shown(int i)
    {
        // Worked example: DTS 3000, offset 1500, shift 1500, timescale 1500 and delay 0.5 give
        // 3000 / 1500 + 0.5 = 2.5 s.
        return (double)(Samples[i].Dts + Samples[i].CompositionOffset - Shift) / Timescale + Delay;
    }

    internal static Mp4Track Read(Box trak, uint movieTimescale)
    {
        var media = trak.Find("mdia") ?? throw new InvalidDataException("A track has no media.");
        var mdhd = media.Find("mdhd") ?? throw new InvalidDataException("A track has no media header.");
        // Version 1 widens the creation and modification times to 64 bits, which moves the
        // timescale from byte 12 to byte 20.
        var timescale = BinaryPrimitives.ReadUInt32BigEndian(mdhd.Data.AsSpan(mdhd.Data[0] == 1 ? 20 : 12));
        // The handler type follows version/flags and a 4-byte pre_defined field. A short box gives
        // an empty handler, which is neither video nor sound.
        var handler = media.Find("hdlr") is { Data.Length: >= 12 } hdlr
            ? System.Text.Encoding.ASCII.GetString(hdlr.Data, 8, 4)
            : "";
        var stbl = media.Find("minf")?.Find("stbl")
            ?? throw new InvalidDataException("A track has no sample table.");
        // Every time conversion divides by this, so a zero clock would turn every time into
        // infinity or NaN.
        if (timescale == 0) throw new InvalidDataException("A track has no clock.");
        var samples = ReadSamples(stbl);
        // The `elst`: an initial empty edit says the media waits until then, and presentation
        // times are the composition times plus wherever the edit starts.
        long shift = 0;
        double delay = 0;
        var elst = trak.Find("edts")?.Find("elst");
        if (elst != null)
        {
            var data = elst.Data;
            bool v1 = data[0] == 1;
            var count = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(4));
            int at = 8;
            // A version 1 entry is 8 bytes of duration, 8 of media time and 4 of rate; version 0
            // uses 4 each. An entry that doesn't fit ends the loop.
            for (var e = 0; e < count && at + (v1 ? 20 : 12) <= data.Length; e++)
            {
                long length = v1 ? (long)BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(at)) : BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at));
                long mediaTime = v1 ? BinaryPrimitives.ReadInt64BigEndian(data.AsSpan(at + 8)) : BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(at + 4));
                at += v1 ? 20 : 12;
                // A media time of -1 is an empty edit, measured on the movie clock: 1200 at 600
                // ticks per second adds 2 s of delay. Only leading empty edits count. The first
                // real edit sets the shift, and any edits after it are ignored.
                if (mediaTime == -1) delay += (double)length / movieTimescale;
                else
                {
                    shift = mediaTime;
                    break;
                }
            }
        }
        double end = 0;
        foreach (var sample in samples)
            end = Math.Max(end, (double)(sample.Dts + sample.CompositionOffset + sample.Duration - shift) / timescale + delay);
        return new Mp4Track(handler, timescale, samples, shift, delay, end) { SampleEntry = FirstSampleEntry(stbl.Find("stsd")) };
    }

    /// <summary>
    /// The first description in a `stsd`, verbatim, or null if there is none or it doesn't fit.
    /// </summary>
    private static byte[]? FirstSampleEntry(Box? stsd)
    {
        // After version/flags and the entry count, the first entry begins with its own size,
        // header included, so anything under 8 bytes can't be an entry.
        if (stsd is not { Data.Length: >= 16 } || BinaryPrimitives.ReadUInt32BigEndian(stsd.Data.AsSpan(4)) == 0) return null;
        var length = BinaryPrimitives.ReadUInt32BigEndian(stsd.Data.AsSpan(8));
        if (length < 8 || 8 + length > stsd.Data.Length) return null;
        return stsd.Data.AsSpan(8, (int)length).ToArray();
    }

    /// <summary>
    /// The entry count stored at `at`, checked against the entries of `width` bytes that follow it.
    /// </summary>
    private static int EntryCount(byte[] data, int at, int width)
    {
        long count = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(at));
        // The product is taken in long so a huge count can't wrap. With width 0, used for a
        // uniform size, only Array.MaxLength bounds the count.
        if (count > Array.MaxLength || count * width > data.Length - (at + 4))
            throw new InvalidDataException("A sample table claims more entries than it holds.");
        return (int)count;
    }

    /// <summary>
    /// Every sample's location, duration, presentation time and keyframe flag.
    /// </summary>
    private static Mp4Sample[] ReadSamples(Box stbl)
    {
        long[] size;
        if (stbl.Find("stsz") is { } stsz)
        {
            // A nonzero uniform size means the box carries no per-sample table.
            var uniform = BinaryPrimitives.ReadUInt32BigEndian(stsz.Data.AsSpan(4));
            int count = EntryCount(stsz.Data, 8, uniform != 0 ? 0 : 4);
            size = new long[count];
            for (var i = 0; i < count; i++)
                size[i] = uniform != 0 ? uniform : BinaryPrimitives.ReadUInt32BigEndian(stsz.Data.AsSpan(12 + i * 4));
        }
        else if (stbl.Find("stz2") is { } stz2)
        {
            // Field size is in bits and the entries start at byte 12. Five 4-bit entries need (20
            // + 7) / 8 = 3 bytes.
            var width = stz2.Data[7];
            long claimed = BinaryPrimitives.ReadUInt32BigEndian(stz2.Data.AsSpan(8));
            if ((claimed * width + 7) / 8 > stz2.Data.Length - 12)
                throw new InvalidDataException("A sample table claims more entries than it holds.");
            int count = (int)claimed;
            size = new long[count];
            for (var i = 0; i < count; i++)
                size[i] = width switch
                {
                    4 => (stz2.Data[12 + i / 2] >> (i % 2 == 0 ? 4 : 0)) & 0xF,
                    8 => stz2.Data[12 + i],
                    16 => BinaryPrimitives.ReadUInt16BigEndian(stz2.Data.AsSpan(12 + i * 2)),
                    _ => throw new InvalidDataException("Unknown sample size width.")
                };
        }
        else throw new InvalidDataException("A track has no sample sizes.");
        int total = size.Length;
        // Where each chunk starts in the file.
        long[] offset;
        if (stbl.Find("stco") is { } stco)
        {
            int count = EntryCount(stco.Data, 4, 4);
            offset = new long[count];
            for (var i = 0; i < count; i++)
                offset[i] = BinaryPrimitives.ReadUInt32BigEndian(stco.Data.AsSpan(8 + i * 4));
        }
        else if (stbl.Find("co64") is { } co64)
        {
            int count = EntryCount(co64.Data, 4, 8);
            offset = new long[count];
            for (var i = 0; i < count; i++)
                offset[i] = (long)BinaryPrimitives.ReadUInt64BigEndian(co64.Data.AsSpan(8 + i * 8));
        }
        else throw new InvalidDataException("A track has no chunk offsets.");

        var location = new long[total];
        var sampleDescription = new uint[total];
        var stsc = stbl.Find("stsc") ?? throw new InvalidDataException("A track has no chunk table.");
        int sample = 0;
        {
            int count = (int)BinaryPrimitives.ReadUInt32BigEndian(stsc.Data.AsSpan(4));
            for (var i = 0; i < count && sample < total; i++)
            {
                // Chunk numbers are 1-based. A run covers chunks up to, but not including, the
                // next run's first chunk. The last run covers every remaining chunk.
                int firstChunk = (int)BinaryPrimitives.ReadUInt32BigEndian(stsc.Data.AsSpan(8 + i * 12)) - 1;
                int samplesPerChunk = (int)BinaryPrimitives.ReadUInt32BigEndian(stsc.Data.AsSpan(12 + i * 12));
                uint description = BinaryPrimitives.ReadUInt32BigEndian(stsc.Data.AsSpan(16 + i * 12));
                int lastChunk = i + 1 < count ? (int)BinaryPrimitives.ReadUInt32BigEndian(stsc.Data.AsSpan(8 + (i + 1) * 12)) - 1 : offset.Length;
                for (var chunk = firstChunk; chunk < lastChunk && chunk < offset.Length && sample < total; chunk++)
                {
                    // Samples in a chunk sit back to back: a chunk at 1000 with sizes 200 and 300
                    // puts them at 1000 and 1200.
                    long at = offset[chunk];
                    for (var within = 0; within < samplesPerChunk && sample < total; sample++, within++)
                    {
                        location[sample] = at;
                        sampleDescription[sample] = description;
                        at += size[sample];
                    }
                }
            }
        }
        // Every sample needs a location, or its bytes couldn't be found.
        if (sample < total) throw new InvalidDataException("The chunk table doesn't cover every sample.");

        // Presentation times, from the duration runs and the composition offsets.
        var duration = new uint[total];
        var stts = stbl.Find("stts") ?? throw new InvalidDataException("A track has no sample times.");
        {
            int count = (int)BinaryPrimitives.ReadUInt32BigEndian(stts.Data.AsSpan(4));
            sample = 0;
            for (var i = 0; i < count && sample < total; i++)
            {
                uint run = BinaryPrimitives.ReadUInt32BigEndian(stts.Data.AsSpan(8 + i * 8));
                uint length = BinaryPrimitives.ReadUInt32BigEndian(stts.Data.AsSpan(12 + i * 8));
                // Samples past the last run keep a duration of 0.
                for (var j = 0; j < run && sample < total; j++) duration[sample++] = length;
            }
        }
        var composition = new int[total];
        if (stbl.Find("ctts") is { } ctts)
        {
            int count = (int)BinaryPrimitives.ReadUInt32BigEndian(ctts.Data.AsSpan(4));
            sample = 0;
            for (var i = 0; i < count && sample < total; i++)
            {
                uint run = BinaryPrimitives.ReadUInt32BigEndian(ctts.Data.AsSpan(8 + i * 8));
                int offsetValue = BinaryPrimitives.ReadInt32BigEndian(ctts.Data.AsSpan(12 + i * 8));
                // Without a ctts box, or past its runs, the composition offset stays 0.
                for (var j = 0; j < run && sample < total; j++) composition[sample++] = offsetValue;
            }
        }
        var sync = new bool[total];
        if (stbl.Find("stss") is { } stss)
        {
            int count = (int)BinaryPrimitives.ReadUInt32BigEndian(stss.Data.AsSpan(4));
            for (var i = 0; i < count; i++)
            {
                // Sync numbers are 1-based, and numbers outside the table are skipped. With no
                // stss box, every sample counts as sync.
                int n = (int)BinaryPrimitives.ReadUInt32BigEndian(stss.Data.AsSpan(8 + i * 4)) - 1;
                if (n >= 0 && n < total) sync[n] = true;
            }
        }
        else Array.Fill(sync, true);

        var samples = new Mp4Sample[total];
        // DTS is the running sum of durations from 0: durations of 512 give 0, 512, 1024.
        long now = 0;
        for (var i = 0; i < total; i++)
        {
            samples[i] = new Mp4Sample(location[i], size[i], now, duration[i], composition[i], sync[i], sampleDescription[i]);
            now += duration[i];
        }
        return samples;
    }

    /// <summary>
    /// Where the picture samples end in presentation order, and when: the points the cut can
    /// bridge from.
    /// </summary>
    private Mp4CutPoint[] FindCleanPoints()
    {
        int total = Samples.Length;
        var points = new List<Mp4CutPoint>();
        var futureLowest = new double[total + 1];
        futureLowest[total] = double.PositiveInfinity;
        // futureLowest[i] is the earliest presentation time among samples i onward. The infinity
        // at total ends the scan.
        for (var i = total - 1; i >= 0; i--) futureLowest[i] = Math.Min(futureLowest[i + 1], Shown(i));
        double earliest = double.NegativeInfinity, latest = 0;
        for (var i = 0; i <= total; i++)
        {
            // A point where the first sample not yet shown is the lowest one still to come.
            if (i < total && earliest < futureLowest[i]) points.Add(new Mp4CutPoint(i, futureLowest[i]));
            if (i < total)
            {
                earliest = Math.Max(earliest, Shown(i));
                latest = Math.Max(latest, Shown(i) + (double)Samples[i].Duration / Timescale);
            }
        }
        // The closing point sits at the latest presentation end, so a range can always reach the
        // track's end.
        points.Add(new Mp4CutPoint(total, latest));
        return [.. points];
    }

    /// <summary>
    /// What to keep of this track, and how to number it: the samples in the new clock's DTS order,
    /// with the shift that puts them on it.
    /// </summary>
    internal TrackPlan Plan(IReadOnlyList<VideoRange> ranges, double[] starts)
    {
        var kept = new List<Mp4Sample>();
        // starts[r] is where range r lands in the output, so the output's length is the last start
        // plus the last length.
        double total = ranges.Count == 0 ? 0 : starts[^1] + ranges[^1].Length;
        if (Samples.Length == 0) return new TrackPlan(kept, 0, 0, 0);
        // Picture moves whole, from the clean point that matches a range's start to the one
        // matching its end: nothing is retimed, and everything in between is decoded anyway.
        if (IsVideo) return PlanPictures(ranges, starts, total, kept);
        // Silence pads the front where the first kept sample starts after the first range does.
        double mute = 0, claim = 0;
        long at = 0;
        for (var r = 0; r < ranges.Count; r++)
        {
            double first = ranges[r].Start, end = ranges[r].End;
            // Claim pushes the start later, so audio already carried over from the range before
            // isn't taken twice.
            double target = first + claim;
            int keptBefore = kept.Count;
            for (var i = 0; i < Samples.Length; i++)
            {
                double shown = Shown(i), length = (double)Samples[i].Duration / Timescale;
                double mid = shown + length / 2;
                if (IsSound)
                {
                    // An audio frame belongs to the range holding its midpoint.
                    if (mid < target || mid >= end) continue;
                    // A gap of over half a millisecond before the first kept frame becomes leading
                    // silence.
                    if (r == 0 && kept.Count == 0 && shown > first + 0.0005) mute = shown - first;
                    // Audio keeps its original durations, laid end to end from 0 with no
                    // reordering.
                    kept.Add(Samples[i] with { Dts = at, CompositionOffset = 0 });
                    at += Samples[i].Duration;
                }
                else
                {
                    // A picture belongs to every range it overlaps, by its share of it:
                    // a 30fps frame is no instant, and dropping either it or the frame
                    // before it would cost that range half a frame it was promised.
                    double overlap = Math.Min(end, shown + length) - Math.Max(first, shown);
                    if (overlap <= 0) continue;
                    if (r == 0 && kept.Count == 0 && shown > first + 0.0005) mute = shown - first;
                    // A frame's share is never under one tick: a 0.02 s overlap at 90000 becomes
                    // 1800 ticks.
                    uint ticks = (uint)Math.Max(1, Math.Round(overlap * Timescale));
                    kept.Add(Samples[i] with { Dts = at, Duration = ticks, CompositionOffset = 0 });
                    at += ticks;
                }
            }
            // A track keeps ending at the end of its last sample, which runs past a range
            // that ends inside it: the excess carries into the next range rather than
            // being padded away — what lines the audio up with the picture.
            claim = (double)at / Timescale + mute - (starts[r] + ranges[r].Length);
            // A range that kept nothing carries nothing over.
            if (kept.Count == keptBefore) claim = 0;
        }
        // The span is clamped to the output's length and is never negative.
        var span = Math.Max(0.0, Math.Min(total, (double)at / Timescale + mute) - mute);
        return new TrackPlan(kept, 0, mute, span);
    }

    /// <summary>
    /// The picture track's plan: each range takes its samples whole, from the clean point that
    /// matches its start to the one that matches its end, as a run one shift places.
    /// </summary>
    private TrackPlan PlanPictures(IReadOnlyList<VideoRange> ranges, double[] starts, double total, List<Mp4Sample> kept)
    {
        long at = 0;
        for (var r = 0; r < ranges.Count; r++)
        {
            // Both ends snap to the nearest clean point. On a tie, MinBy takes the earlier one.
            int from = CleanPoints.MinBy(point => Math.Abs(point.Time - ranges[r].Start)).Index;
            int through = CleanPoints.MinBy(point => Math.Abs(point.Time - ranges[r].End)).Index;
            // A range whose ends snap to the same point, or cross, is skipped.
            if (through <= from) continue;
            // The output start in ticks: 2.5 s at 90000 is 225000.
            long target = (long)Math.Round(starts[r] * Timescale);
            long now = Samples[from].Dts + Samples[from].CompositionOffset;
            for (var i = from; i < through; i++) now = Math.Min(now, Samples[i].Dts + Samples[i].CompositionOffset);
            // The first run fixes the offset so its first sample's DTS is 0. Every run is then
            // placed so that its earliest presentation time, minus that offset, lands on its
            // target.
            if (kept.Count == 0) at = now - Samples[from].Dts - target;
            long shown = target + at - (now - Samples[from].Dts);
            // The run before's last sample runs to this one's place, whatever that length was in
            // the original: a bridge's visible gap is the time between the ranges it joins.
            if (kept.Count > 0)
            {
                var previous = kept[^1];
                long up = shown - previous.Dts;
                // DTS must rise strictly, so a run that can't advance is placed one tick after the
                // previous sample.
                if (up <= 0) { shown = previous.Dts + 1; up = 1; }
                kept[^1] = previous with { Duration = (uint)up };
            }
            long shift = shown - Samples[from].Dts;
            // Composition offsets stay as they are, so the order in which pictures are shown
            // within the run is kept.
            for (var i = from; i < through; i++) kept.Add(Samples[i] with { Dts = Samples[i].Dts + shift });
        }
        return new TrackPlan(kept, at, 0, total);
    }
}
