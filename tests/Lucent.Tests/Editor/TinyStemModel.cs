using System.Text;

namespace Lucent.Tests.Editor;

/// <summary>
/// Writes a tiny ONNX model with the stem splitter's inputs, outputs and metadata, so its loading and
/// splitting code runs without the real weights: "other" gives back the wave it was handed and
/// nothing from the spectrogram, "vocals" the spectrogram it was handed and nothing from the wave.
/// Both come out as the music itself when the splitter's transforms undo each other.
/// </summary>
internal static class TinyStemModel
{
    public static string Write(string path, int segment = 8192)
    {
        var graph = Cat(
            Node("Sub", ["mix", "mix"], "no_wave"),
            Node("Concat", ["mix", "no_wave"], "wave_out", axis: 1),
            Node("Sub", ["spec", "spec"], "no_spec"),
            Node("Concat", ["no_spec", "spec"], "spec_out", axis: 1),
            Text(2, "tiny"),
            Field(11, Value("mix")), Field(11, Value("spec")), Field(12, Value("wave_out")), Field(12, Value("spec_out")));
        var model = Cat(
            Varint(1, 8),
            Field(8, Cat(Text(1, ""), Varint(2, 13))),
            Field(7, graph),
            Meta("lucent.sources", "other,vocals"),
            Meta("lucent.sample_rate", "44100"),
            Meta("lucent.segment_length", segment.ToString()));
        File.WriteAllBytes(path, model);
        return path;
    }

    private static byte[] Node(string op, string[] inputs, string output, int? axis = null) => Field(1, Cat(
        [.. inputs.Select(i => Text(1, i)), Text(2, output), Text(4, op),
            axis is { } a ? Field(5, Cat(Text(1, "axis"), Varint(3, a), Varint(20, 2))) : []]));

    // A float tensor of any shape.
    private static byte[] Value(string name) => Cat(Text(1, name), Field(2, Field(1, Varint(1, 1))));

    private static byte[] Meta(string key, string value) => Field(14, Cat(Text(1, key), Text(2, value)));

    private static byte[] Text(int field, string text) => Field(field, Encoding.UTF8.GetBytes(text));

    private static byte[] Field(int field, byte[] body) => Cat(Raw((ulong)(field << 3 | 2)), Raw((ulong)body.Length), body);

    private static byte[] Varint(int field, long value) => Cat(Raw((ulong)(field << 3)), Raw((ulong)value));

    private static byte[] Raw(ulong value)
    {
        var bytes = new List<byte>();
        for (; value >= 0x80; value >>= 7) bytes.Add((byte)(value | 0x80));
        bytes.Add((byte)value);
        return [.. bytes];
    }

    private static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
}
