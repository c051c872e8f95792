/*
 * Option enums for exporting audio: the kind of a processing step, a target sample rate, the
 * container format, the MP3 bitrate mode, the PCM sample depth and the video quality.
 */
namespace Lucent.Export;

public enum ProcessingKind
{
    NormalizePeak, NormalizeLoudness, Limit, Volume, Equalizer, Compress,
    RemoveDcOffset, RemoveHum, RemoveClicks, TrimSilence, FadeIn, FadeOut, MixToMono,
}

public enum SampleRateChoice { Keep, Rate44100, Rate48000 }

public enum ExportFormat { Mp3, Flac, Wav, Aiff }

public enum Mp3Quality { Cbr128, Cbr192, Cbr256, Cbr320, VbrV2, VbrV0 }

public enum PcmDepth { Int16, Int24, Float32 }

public enum VideoQuality { Good, High, Best }
