using System.Text.Json;
using System.Text.Json.Serialization;
using Lucent.Editor.Dsp;

namespace Lucent.Settings;

/// <summary>
/// Persisted configuration for the audio editor: its view, snapping, the last settings of its
/// effects, the plugin browser's choices and where its window stood.
/// </summary>
public sealed class EditorSettings
{
    /// <summary>
    /// Enums are written as names, so stored files keep their meaning if enum values are
    /// renumbered.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };
    private static readonly object Gate = new();

    static string FilePath => Path.Combine(AppDataFolder.Path, "editor.json");

    /// <summary>An empty editor opens at start when one was open at quit.</summary>
    public bool OpenAtStart { get; set; }

    /// <summary>The editor's place, from the player window's top-left, and its size.</summary>
    public double? WindowOffsetX { get; set; }
    public double? WindowOffsetY { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }

    public EditorView View { get; set; }
    public bool ShowHistory { get; set; }
    public bool ShowInserts { get; set; } = true;
    public bool SnapToBeats { get; set; }
    public bool SnapToZeroCrossings { get; set; }
    public bool DragMovesClips { get; set; }
    public bool Loop { get; set; }

    /// <summary>How many bars a loop is made of.</summary>
    public int LoopBars { get; set; } = 4;

    /// <summary>Tab moves to the next transient instead of the next marker.</summary>
    public bool TabToTransient { get; set; }

    /// <summary>From 0 to 100: how small a transient still counts.</summary>
    public double TransientSensitivity { get; set; } = 50;

    /// <summary>From 0 to 100: how small a click is still taken out.</summary>
    public double ClickSensitivity { get; set; } = 50;

    /// <summary>How far noise is brought down, in dB.</summary>
    public double NoiseReductionDb { get; set; } = 12;
    public double NoiseSensitivityDb { get; set; }

    /// <summary>1 keeps the stereo image as it is, 0 makes it mono.</summary>
    public double StereoWidth { get; set; } = 1;
    public List<EqBand> EqBands { get; set; } = EqBand.Defaults();
    public bool DynamicsIsLimiter { get; set; }
    public CompressorSettings Compressor { get; set; } = new();
    public LimiterSettings Limiter { get; set; } = new();

    /// <summary>The stems the last keep kept, by name.</summary>
    public List<string> StemsKept { get; set; } = new();

    /// <summary>Effect ids, the last used first.</summary>
    public List<string> RecentEffects { get; set; } = new();
    public bool PluginsByMaker { get; set; }

    /// <summary>Class ids of the plugins starred in the browser.</summary>
    public List<string> FavoritePlugins { get; set; } = new();

    /// <summary>The type the user chose for a plugin, under its class id.</summary>
    public Dictionary<string, string> PluginTypes { get; set; } = new();

    public static EditorSettings Load()
    {
        // Shares the lock with saving so a load never reads a file part-way through being written.
        lock (Gate)
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    // A JSON null document deserializes to null and is replaced by defaults.
                    return JsonSerializer.Deserialize<EditorSettings>(File.ReadAllText(FilePath), JsonOptions) ?? new EditorSettings();
                }
            }
            catch (Exception)
            {
            }

            return new EditorSettings();
        }
    }

    public void Save()
    {
        lock (Gate)
        {
            try
            {
                AppSettings.SaveWhole(FilePath, JsonSerializer.Serialize(this, JsonOptions));
            }
            catch (Exception)
            {
            }
        }
    }
}
