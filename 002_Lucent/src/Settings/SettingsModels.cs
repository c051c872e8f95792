/*
 * Enums for settings: the analyzer modules and speed, visual detail, glow, editor view, meters,
 * power, render resolution, repeat and palettes. RepeatMode is also the type that
 * IRemoteModes.SetRepeatAsync takes.
 */
namespace Lucent.Settings;

/// <summary>
/// Each module has its own bit, so modules combine with |: All is 1+2+4+8+16 = 31, and Heatmap |
/// Loudness is 17.
/// </summary>
[Flags]
public enum AnalyzerModules
{
    None = 0,
    Heatmap = 1,
    Spectrum = 2,
    Waveform = 4,
    Stereo = 8,
    Loudness = 16,
    All = Heatmap | Spectrum | Waveform | Stereo | Loudness,
}

public enum AnalyzerSpeed { Slow, Normal, Fast }

public enum DetailLevel { Low, Normal, High, Ultra }

public enum EditorView { Waveform, Spectrogram }

public enum GlowLevel { Off, Soft, Normal, Strong }

public enum LibrarySubfolders { Ask, Separate, Together }

public enum MeterMode { Bars, Scope, Off }

public enum PowerMode { Auto, Smoothest, Balanced, PowerSaver }

public enum RenderResolution { Window, FullHd, QuadHd, UltraHd, Auto }

public enum RepeatMode { Off, All, One }

public enum SpectrogramPalette { Classic, Fire, Theme }

public enum TransitionSpeed { Quick, Smooth, Slow }
