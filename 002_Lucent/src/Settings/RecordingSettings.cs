/*
 * Holds the recorder window's options and persists them as indented JSON in the app data folder,
 * with enums written as names. Load and Save share one lock. Load reads the file, then pulls
 * sample rate, bit depth, channel count, first channel and mono summing back into supported
 * values. A missing, unreadable or invalid file yields defaults, and Save ignores any exception.
 * RememberPlugins flips one slot's bypass, then snapshots the whole chain into Plugins.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Lucent.Settings;

/// <summary>
/// Persisted configuration for the recorder window.
/// </summary>
public sealed class RecordingSettings
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
    /// <summary>
    /// Load and Save lock on this, so within the process a read never overlaps a write of the same
    /// file.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Load replaces any rate or depth not in these lists with 48000 or 24.
    /// </summary>
    public static readonly int[] SampleRates = [44100, 48000, 88200, 96000, 176400, 192000];
    public static readonly int[] BitDepths = [16, 24, 32];

    /// <summary>
    /// Default filename pattern.
    /// </summary>
    public const string DefaultTemplate = "{name} {date} {time}";

    /// <summary>The capture device's identifier.</summary>
    public string InputId { get; set; }

    public int Channels { get; set; } = 2;

    /// <summary>Where the captured channels start in the device's channels.</summary>
    public int FirstChannel { get; set; }

    /// <summary>Only kept for a mono capture.</summary>
    public bool SumToMono { get; set; }
    public int SampleRate { get; set; } = 48_000;
    public int BitDepth { get; set; } = 24;
    public string Folder { get; set; }

    /// <summary>Base filename.</summary>
    public string Name { get; set; } = "DJ set";

    /// <summary>Filename pattern; {name}, {date} and {time} substitute.</summary>
    public string Template { get; set; } = DefaultTemplate;

    public bool Listen { get; set; }
    public bool KeepDryCopy { get; set; }

    public bool DetectSongChanges { get; set; } = true;

    public bool IdentifySongs { get; set; } = true;
    public bool WriteCueSheet { get; set; } = true;
    public bool AddToLibrary { get; set; } = true;

    public Lucent.Editor.Plugins.ChainPreset Plugins { get; set; }

    /// <summary>
    /// Switches the slot on or off and keeps the chain as it now runs, so the next window opens
    /// with the same plugins, switched the same way.
    /// </summary>
    public void RememberPlugins(Lucent.Editor.Plugins.PluginChain chain, Lucent.Editor.Plugins.ChainSlot slot)
    {
        // The toggle comes before the snapshot so that the stored preset records the new bypass
        // state.
        slot.IsBypassed = !slot.IsBypassed;
        // An empty chain stores null rather than an empty preset.
        Plugins = chain.Count > 0 ? Lucent.Editor.Plugins.PluginChain.ToPreset("Record", chain.Slots) : null;
    }

    public static string DefaultFolder => System.IO.Path.Combine(DefaultMusicFolder(), "Lucent Recordings");

    static string DefaultMusicFolder()
    {
        string music = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
        // MyMusic can come back empty, so the user profile's Music folder is used instead.
        if (string.IsNullOrEmpty(music))
        {
            music = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Music");
        }

        return music;
    }

    static string FilePath => Path.Combine(AppDataFolder.Path, "recording.json");

    public static RecordingSettings Load()
    {
        lock (Gate)
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    // A file holding JSON null deserializes to null, which falls back to a fresh
                    // default instance.
                    RecordingSettings loaded = JsonSerializer.Deserialize<RecordingSettings>(File.ReadAllText(FilePath), JsonOptions) ?? new RecordingSettings();
                    if (!Array.Exists(SampleRates, r => r == loaded.SampleRate))
                    {
                        loaded.SampleRate = 48_000;
                    }

                    if (!Array.Exists(BitDepths, b => b == loaded.BitDepth))
                    {
                        loaded.BitDepth = 24;
                    }

                    // A stored 6 becomes 2 and a stored 0 becomes 1.
                    loaded.Channels = Math.Clamp(loaded.Channels, 1, 2);
                    loaded.FirstChannel = Math.Max(0, loaded.FirstChannel);
                    // Summing survives only for mono: true with Channels 2 becomes false.
                    loaded.SumToMono &= loaded.Channels == 1;
                    return loaded;
                }
            }
            catch (Exception)
            {
            }

            // Reached when the file is absent or any step above throws.
            return new RecordingSettings();
        }
    }

    public void Save()
    {
        lock (Gate)
        {
            try
            {
                // Every public property is written, including Plugins, even when it is null.
                AppSettings.SaveWhole(FilePath, JsonSerializer.Serialize(this, JsonOptions));
            }
            catch (Exception)
            {
            }
        }
    }
}
