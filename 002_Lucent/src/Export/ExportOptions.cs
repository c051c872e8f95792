/*
 * Holds one set of export settings and derives from them the file extension, the output sample
 * rate and a short label for display. Encoders read Format, the depth fields and OutputSampleRate.
 * Clone copies every field, and since all of them are value types or strings the copy is
 * independent.
 */
using System.Text.Json.Serialization;

namespace Lucent.Export;

public sealed class ExportOptions
{
    public ExportFormat Format { get; set; } = ExportFormat.Mp3;
    public SampleRateChoice SampleRate { get; set; } = SampleRateChoice.Keep;
    public Mp3Quality Mp3Quality { get; set; } = Mp3Quality.Cbr320;
    public int FlacBitDepth { get; set; } = 16;
    public FlacCompression FlacCompression { get; set; } = FlacCompression.Normal;
    public PcmDepth WavDepth { get; set; } = PcmDepth.Int24;
    public bool Mono { get; set; }
    public string? OutputFolder { get; set; }

    public ExportOptions Clone() => (ExportOptions)MemberwiseClone();

    /// <summary>
    /// Derived values are left out of JSON so only the settings themselves are stored.
    /// </summary>
    [JsonIgnore]
    public string Extension => ExtensionFor(Format);

    /// <summary>
    /// Any format other than the first three falls to .aiff.
    /// </summary>
    public static string ExtensionFor(ExportFormat format) => format switch
    {
        ExportFormat.Mp3 => ".mp3",
        ExportFormat.Flac => ".flac",
        ExportFormat.Wav => ".wav",
        _ => ".aiff",
    };

    public int OutputSampleRate(int sourceRate)
    {
        // Keep, or any other choice, passes the source rate through.
        int rate = SampleRate switch
        {
            SampleRateChoice.Rate44100 => 44100,
            SampleRateChoice.Rate48000 => 48000,
            _ => sourceRate,
        };
        // MP3 only carries up to 48 kHz, so higher rates fall back to 44.1k or 48k.
        if (Format == ExportFormat.Mp3 && rate > 48000)
        {
            // A multiple of 44100 drops to 44100 and anything else to 48000: 88200 gives 44100,
            // while 96000 and 50000 give 48000.
            rate = rate % 44100 == 0 ? 44100 : 48000;
        }
        return rate;
    }

    [JsonIgnore]
    public string Summary
    {
        get
        {
            string text = Format switch
            {
                ExportFormat.Mp3 => $"MP3 · {Mp3Label(Mp3Quality)}",
                ExportFormat.Flac => $"FLAC · {FlacBitDepth}-bit",
                ExportFormat.Wav => $"WAV · {DepthLabel(WavDepth)}",
                _ => $"AIFF · {DepthLabel(WavDepth)}",
            };
            // A mono FLAC export at 24 bits, for instance, reads "FLAC · 24-bit · mono".
            return text + (Mono ? " · mono" : string.Empty);
        }
    }

    public static string Mp3Label(Mp3Quality quality) => quality switch
    {
        Mp3Quality.Cbr128 => "128 kbps",
        Mp3Quality.Cbr192 => "192 kbps",
        Mp3Quality.Cbr256 => "256 kbps",
        Mp3Quality.Cbr320 => "320 kbps",
        Mp3Quality.VbrV2 => "VBR V2",
        _ => "VBR V0",
    };

    public static string DepthLabel(PcmDepth depth) => depth switch
    {
        PcmDepth.Int16 => "16-bit",
        PcmDepth.Int24 => "24-bit",
        _ => "32-bit float",
    };

    /// <summary>What a chosen working path would be written as, judged by its extension.</summary>
    public static ExportFormat? WritableFormat(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".mp3" => ExportFormat.Mp3,
            ".flac" => ExportFormat.Flac,
            ".wav" => ExportFormat.Wav,
            ".aif" or ".aiff" => ExportFormat.Aiff,
            _ => null,
        };
}
