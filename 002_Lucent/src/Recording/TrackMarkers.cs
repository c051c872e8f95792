using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Lucent.Recording;

/// <summary>A point in a recording where one track ends and the next begins.</summary>
public sealed record TrackMark(TimeSpan Start, string Title, string? Performer = null);

/// <summary>
/// Reads the track points of a recording: from a cue sheet next to the file,
/// or else from the cue and adtl chunks inside a WAVE file.
/// </summary>
public static class TrackMarkers
{
    public static readonly TimeSpan MinimumLength = TimeSpan.FromMinutes(8);

    /// <summary>
    /// A sheet next to the file wins. A sheet that yields no tracks falls through to the WAVE
    /// chunks. Any other extension, or any exception, gives an empty list.
    /// </summary>
    public static IReadOnlyList<TrackMark> Read(string path)
    {
        try
        {
            var sheet = Path.ChangeExtension(path, ".cue");
            if (File.Exists(sheet)) { var tracks = CueSheet.Read(sheet); if (tracks.Count > 0) return tracks; }
            var extension = Path.GetExtension(path);
            if (extension.Equals(".wav", StringComparison.OrdinalIgnoreCase) || extension.Equals(".wave", StringComparison.OrdinalIgnoreCase)) return ReadWav(path);
        }
        catch (Exception)
        {
            // A sheet that will not open or parse is just no marks.
        }
        return [];
    }

    /// <summary>Where the next song starts, or no point when this is the last one.</summary>
    public static TimeSpan? Next(IReadOnlyList<TrackMark> marks, TimeSpan position)
    {
        // Half a second of slack, so a boundary just ahead is passed over.
        return marks.Select(m => (TimeSpan?)m.Start).FirstOrDefault(start => start > position + TimeSpan.FromSeconds(.5));
    }

    /// <summary>
    /// More than three seconds into a song goes back to its own start;
    /// within the first three seconds it goes to the one before.
    /// </summary>
    public static TimeSpan? Previous(IReadOnlyList<TrackMark> marks, TimeSpan position)
    {
        // Marks are expected in start order, as both readers return them.
        var starts = marks.Where(m => m.Start <= position).ToList();
        if (starts.Count == 0) return null;
        // With starts at 0 and 60 s, this gives 60 at 65 s and 0 at 62 s. Within 3 s of the first
        // start it gives null. Exactly 3 s in still counts as within the first three seconds.
        return position - starts[^1].Start > TimeSpan.FromSeconds(3) ? starts[^1].Start : starts.Count > 1 ? starts[^2].Start : null;
    }

    /// <summary>
    /// The mark in force at the position, or null before the first one.
    /// </summary>
    public static TrackMark? At(IReadOnlyList<TrackMark> marks, TimeSpan position)
        => marks.LastOrDefault(m => m.Start <= position);

    static IReadOnlyList<TrackMark> ReadWav(string path)
    {
        using var stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream, Encoding.ASCII);
        // RF64 files can pass 4 GiB, so the walk keeps 64-bit offsets and
        // takes the data size from the ds64 chunk.
        var tag = Encoding.ASCII.GetString(reader.ReadBytes(4));
        if (tag != "RIFF" && tag != "RF64") return [];
        // The RIFF size is skipped, and the walk is bounded by the stream length instead.
        reader.ReadUInt32();
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE") return [];
        var rate = 0;
        long real = -1;
        List<(int Id, long At)> cues = [];
        var labels = new Dictionary<int, string>();
        // Each pass needs a full 8-byte chunk header, so a shorter tail ends the walk.
        while (stream.Position + 8 <= stream.Length)
        {
            var id = Encoding.ASCII.GetString(reader.ReadBytes(4));
            long size = reader.ReadUInt32();
            var body = stream.Position;
            switch (id)
            {
                case "ds64":
                    // The ds64 body starts with the RIFF size, then the data size, which is kept.
                    reader.ReadInt64(); real = reader.ReadInt64();
                    break;
                case "fmt ":
                    reader.ReadInt16(); reader.ReadInt16(); rate = reader.ReadInt32();
                    break;
                // Only a data chunk that comes after ds64 gets its real size. Otherwise 0xFFFFFFFF
                // stays the size.
                case "data" when size == 0xFFFFFFFF && real >= 0:
                    size = real;
                    break;
                case "cue ":
                {
                    var count = reader.ReadInt32();
                    // Each cue point is 24 bytes. Reading stops at the stated count or at the
                    // chunk end, whichever comes first.
                    for (var i = 0; stream.Position + 24 <= body + size && i < count; i++)
                    {
                        var pointId = reader.ReadInt32();
                        reader.ReadUInt32();                 // play order
                        reader.ReadBytes(12);                // chunk id + chunk start + block start
                        cues.Add((pointId, reader.ReadUInt32())); // frame offset
                    }
                    break;
                }
                case "LIST":
                    if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "adtl") break;
                    ReadAdtl(reader, stream, body + size);
                    void ReadAdtl(BinaryReader reader, FileStream stream, long end)
                    {
                        while (stream.Position + 8 <= end)
                        {
                            var sub = Encoding.ASCII.GetString(reader.ReadBytes(4));
                            var length = reader.ReadUInt32();
                            var subEnd = stream.Position + length;
                            // Both labl and note give a name; a label wins
                            // over a note carrying the same id.
                            if ((sub == "labl" || sub == "note") && length >= 4)
                            {
                                var pointId = reader.ReadInt32();
                                var text = Encoding.UTF8.GetString(reader.ReadBytes((int)length - 4)).TrimEnd('\0');
                                if (sub == "labl" || !labels.ContainsKey(pointId)) labels[pointId] = text;
                            }
                            stream.Position = subEnd + length % 2;
                        }
                    }
                    break;
            }
            // Seeking from the chunk start skips whatever a case left unread. An odd-sized chunk
            // is followed by one pad byte.
            stream.Position = body + size + size % 2;
        }
        if (rate <= 0 || cues.Count == 0) return [];
        // Offsets are in frames: 1,323,000 at 44,100 Hz is 30 s. Unlabelled points are numbered by
        // their place after sorting.
        return cues.OrderBy(c => c.At).Select((c, index) => new TrackMark(TimeSpan.FromSeconds(c.At / (double)rate), labels.TryGetValue(c.Id, out var label) && !string.IsNullOrWhiteSpace(label) ? label : $"Track {index + 1}")).ToList();
    }
}
