using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Lucent.Editor;
using Lucent.Editor.Dsp;
using NAudio.Wave;

namespace Lucent.Library;

/// <summary>What the tempo and key filler does with a song that has neither, one that has a tempo, and one that has both.</summary>
public static class TempoKeySelfTest
{
    /// <param name="log">Called once per check that fails, or once on success.</param>
    /// <returns>0 on success.</returns>
    public static int Run(Action<string> log)
    {
        // A fresh folder for each run, so parallel runs and leftover files cannot collide.
        var folder = Path.Combine(Path.GetTempPath(), "lucent-tempo-key-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            return Check(folder, log);
        }
        catch (Exception ex)
        {
            log($"Tempo and key: {ex.GetType().Name}: {ex.Message}");
            return 1;
        }
        finally
        {
            try { Directory.Delete(folder, recursive: true); } catch (Exception) { /* a test's leftover folder harms nothing */ }
        }
    }

    private static int Check(string folder, Action<string> log)
    {
        int failures = 0;
        var path = Path.Combine(folder, "92 in D major.wav");

        // A synthetic piece in D major at 92 BPM, whose answers below are known in advance.
        var buffer = MusicSelfTest.MakeMusic(92, 0.05, 32, 2, minor: false);
        WaveFileWriter.CreateWaveFile16(path, new AudioBufferSampleProvider(buffer));

        // Untagged: both tempo and key are worked out.
        var changes = TempoKeyFiller.Listen(path, CancellationToken.None);
        if (changes == null || Field(changes, TagField.Bpm) != "92" || Field(changes, TagField.Key) != "D")
        {
            log($"Tempo and key: an untagged song in D major at 92 BPM would get {Describe(changes)}.");
            return 1;
        }

        // Tagged with a BPM: it is never overruled, but the key beside it is still filled in.
        SaveTags(path, new Dictionary<TagField, string> { [TagField.Bpm] = "184" });
        changes = TempoKeyFiller.Listen(path, CancellationToken.None);
        if (changes == null || changes.Fields.ContainsKey(TagField.Bpm) || Field(changes, TagField.Key) != "D")
        {
            log($"Tempo and key: a song tagged 184 BPM would get {Describe(changes)}, not just its key.");
            failures++;
        }
        // Writes the found key into the file, then reads it back to check that the BPM written
        // earlier is still there.
        SaveTags(path, changes?.Fields ?? new Dictionary<TagField, string>());
        var now = TrackTags.Read(path).Values;
        // TrackTags.Read gives the values as strings, so the comparisons are made on text.
        if (now[TagField.Bpm] != "184" || now[TagField.Key] != "D")
        {
            log($"Tempo and key: after filling in, the file says {now[TagField.Bpm]} BPM in \"{now[TagField.Key]}\".");
            failures++;
        }

        // With both tags, there is nothing left to decide.
        changes = TempoKeyFiller.Listen(path, CancellationToken.None);
        if (changes != null)
        {
            log($"Tempo and key: a song with both would still get {Describe(changes)}.");
            failures++;
        }

        if (failures == 0)
            log("Tempo and key: filled in 92 BPM and D, kept a BPM already there, and left a tagged song alone.");
        return failures;
    }

    private static void SaveTags(string path, IReadOnlyDictionary<TagField, string> fields)
    {
        var changes = new TagChanges();
        foreach (var (field, value) in fields) changes.Fields[field] = value;
        TagWriter.Commit(TagWriter.Prepare(path, changes));
    }

    private static string Field(TagChanges changes, TagField field) => changes.Fields.TryGetValue(field, out var value) ? value : null;

    private static string Describe(TagChanges changes) => changes == null ? "nothing" : string.Join(", ", changes.Fields.Select(pair => TagFields.Label(pair.Key) + " " + pair.Value));
}
