/*
 * Checks settings kept in the app data folder. Values survive a save and a load, a broken or null
 * file gives defaults, and a whole-file save replaces its target and leaves no other file beside
 * it.
 */
using Lucent.Settings;
using Xunit;

namespace Lucent.Tests.Library;

[Collection("App data")]
public class SettingsTests
{
    [Fact]
    public void SettingsAreKeptInTheDataFolder()
    {
        var settings = AppSettings.Load();
        settings.LibraryFolders.Add("/music/here");
        settings.Repeat = RepeatMode.One;
        settings.Equalizer.Gains[3] = 4.5;
        // Settings stay in the shared data folder between runs, so any earlier Mine preset is
        // removed first to avoid a duplicate.
        settings.Equalizer.CustomPresets.RemoveAll(preset => preset.Name == "Mine");
        settings.Equalizer.CustomPresets.Add(new SavedEqualizerPreset { Name = "Mine", Frequencies = [100, 1000], Gains = [1, -2] });
        settings.Windows["Player"] = new WindowBounds { Left = 10, Top = 20, Width = 300, Height = 150 };
        settings.Save();

        Assert.True(File.Exists(Path.Combine(AppDataFolder.Path, "settings.json")));
        var again = AppSettings.Load();
        Assert.Contains("/music/here", again.LibraryFolders);
        Assert.Equal(RepeatMode.One, again.Repeat);
        Assert.Equal(4.5, again.Equalizer.Gains[3]);
        // Comparing the counts shows a load neither pads nor trims the equalizer gains.
        Assert.Equal(settings.Equalizer.Gains.Count, again.Equalizer.Gains.Count);
        Assert.Equal([1.0, -2.0], again.Equalizer.CustomPresets.Single(preset => preset.Name == "Mine").Gains);
        Assert.Equal(300, again.Windows["Player"].Width);

        var editor = EditorSettings.Load();
        editor.RecentEffects.Insert(0, "gain");
        editor.Compressor.Ratio = 6;
        editor.Save();
        Assert.Equal("gain", EditorSettings.Load().RecentEffects[0]);
        Assert.Equal(6, EditorSettings.Load().Compressor.Ratio);
    }

    [Fact]
    public void ABrokenSettingsFileGivesTheDefaults()
    {
        string file = Path.Combine(AppDataFolder.Path, "settings.json");
        Directory.CreateDirectory(AppDataFolder.Path);
        // The existing file is kept and put back in finally, so other tests in the collection find
        // their settings unchanged.
        string? kept = File.Exists(file) ? File.ReadAllText(file) : null;
        try
        {
            File.WriteAllText(file, "{ not json");
            var settings = AppSettings.Load();
            Assert.Empty(settings.LibraryFolders);
            Assert.Equal(1.0, settings.PlayerScale);
            // A file holding JSON null still gives a settings object, not null.
            File.WriteAllText(file, "null");
            Assert.NotNull(AppSettings.Load());
        }
        finally
        {
            if (kept is null) File.Delete(file); else File.WriteAllText(file, kept);
        }
    }

    [Fact]
    public void AWholeSaveReplacesTheFileAndLeavesNothingBeside()
    {
        string folder = TestFiles.Folder("whole");
        string file = Path.Combine(folder, "deeper", "a.json");
        // The deeper folder does not exist yet. After two saves the folder holds one file with the
        // second text.
        AppSettings.SaveWhole(file, "one");
        AppSettings.SaveWhole(file, "two");
        Assert.Equal("two", File.ReadAllText(file));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)!));
    }
}
