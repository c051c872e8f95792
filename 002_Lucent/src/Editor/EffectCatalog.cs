using System;
using System.Collections.Generic;
using System.Linq;
using Lucent.Audio;

namespace Lucent.Editor;

/// <summary>One entry in the effects window: the list shows what the app can do, not the Effects menu's nesting.</summary>
public sealed record EffectItem(string Id, string Category, string Title, string Hint,
    string Keywords = "", EffectNeeds Needs = EffectNeeds.Nothing);

/// <summary>The effects the application has, so the effects window can list them all in one place and search across them.</summary>
/// <remarks>
/// The categories follow the menu's grouping of the same functions, with one addition: Recent.
/// It is empty until an effect has been used; an empty section is left out of
/// the list rather than shown as a heading over nothing.
/// </remarks>
public static class EffectCatalog
{
    /// <summary>The section of the effects the user has used, most recent first.</summary>
    public const string Recent = "Recent";

    /// <summary>How many effects Recent remembers: enough to keep several at hand without the section becoming a second list.</summary>
    public const int RecentCount = 8;

    public const string Level = "Level";
    public const string TimeAndPitch = "Time and pitch";
    public const string ToneAndDynamics = "Tone and dynamics";
    public const string Repair = "Repair";
    public const string Channels = "Channels";
    public const string Edit = "Edit";
    public const string Stems = "Stems";
    public const string Analysis = "Analysis";

    /// <summary>
    /// Recent is not in this list; it is a section only, never an item's Category.
    /// </summary>
    public static IReadOnlyList<string> Categories { get; } =
        [Level, TimeAndPitch, ToneAndDynamics, Repair, Channels, Edit, Stems, Analysis];

    /// <summary>
    /// Each Id must be unique: Find takes the first match and Recent stores ids. Categories here
    /// should be one of the constants above so that sections and searches line up.
    /// </summary>
    public static IReadOnlyList<EffectItem> All { get; } =
    [
        new("normalize-peak-0.1", Level, "Normalize to −0.1 dB peak", "As loud as it can be without distorting",
            "loud louder maximize maximise peak"),
        new("normalize-peak-1", Level, "Normalize to −1 dB peak", "Recommended: a little headroom, so it stays clean after converting to MP3",
            "loud louder peak headroom"),
        new("normalize-peak-3", Level, "Normalize to −3 dB peak", "More headroom, for mixing it with other sounds",
            "loud quieter peak headroom"),
        new("normalize-lufs-14", Level, "Normalize to −14 LUFS", "Spotify and YouTube loudness, with peaks kept below −1 dB",
            "loudness streaming spotify youtube tidal lufs bs1770"),
        new("normalize-lufs-16", Level, "Normalize to −16 LUFS", "Apple Music and podcast loudness, with peaks kept below −1 dB",
            "loudness streaming apple music podcast lufs"),
        new("normalize-lufs-23", Level, "Normalize to −23 LUFS", "TV and radio loudness (EBU R128), with peaks kept below −1 dB",
            "loudness broadcast tv radio ebu r128 lufs"),
        new("volume", Level, "Volume…", "Make it louder or quieter by a number of decibels",
            "gain amplify amplitude louder quieter boost cut db"),
        new("fade-in", Level, "Fade in", "Fade up from silence over the selection (or the first 3 seconds)",
            "fade in ramp"),
        new("fade-out", Level, "Fade out", "Fade down to silence over the selection (or the last 3 seconds)",
            "fade out ramp"),
        new("pitch", TimeAndPitch, "Pitch…", "Move the pitch up or down by up to an octave, keeping the tempo or not",
            "pitch shift transpose semitones key tune"),
        new("tempo", TimeAndPitch, "Tempo…", "Make it faster or slower, keeping the pitch (or not)",
            "tempo speed stretch time bpm faster slower"),
        new("reverse", TimeAndPitch, "Reverse", "Play the selection backwards", "reverse backwards backward"),
        new("eq", ToneAndDynamics, "EQ…", "A parametric equalizer drawn over the spectrum and heard live while you shape it",
            "eq equalizer equaliser filter bass treble tone frequency"),
        new("dynamics", ToneAndDynamics, "Dynamics…", "A compressor to even out the level, or a true-peak limiter to make it louder without clipping",
            "compressor compression limiter limit dynamics loudness"),
        new("hum-auto", Repair, "Remove hum", "Finds 50 or 60 Hz mains hum and notches it out, with its overtones",
            "hum buzz mains noise"),
        new("hum-50", Repair, "Remove 50 Hz hum", "Mains hum in Europe, Asia, and Africa", "hum buzz mains noise"),
        new("hum-60", Repair, "Remove 60 Hz hum", "Mains hum in the Americas", "hum buzz mains noise"),
        new("clicks", Repair, "Remove clicks and crackle…", "Finds short clicks, like vinyl crackle, and fills them in from the music around them",
            "declick decrackle vinyl pops crackle restore"),
        new("noise", Repair, "Reduce background noise…", "Learns the hiss or hum from a quiet part, then takes it out everywhere",
            "denoise noise reduction hiss restore"),
        new("dc-offset", Repair, "Remove DC offset", "Centres a waveform that sits above or below the middle line",
            "dc offset centre center"),
        new("swap-channels", Channels, "Swap left and right", "The left channel plays on the right, and the right on the left",
            "swap channels stereo", EffectNeeds.Stereo),
        new("mono-mix", Channels, "Mix to mono", "Both sides play the same mix (still a stereo file)",
            "mono mix sum", EffectNeeds.Stereo),
        new("width", Channels, "Stereo width…", "Make it narrower, towards mono, or wider",
            "stereo width wide narrow image imager", EffectNeeds.Stereo),
        new("invert", Channels, "Invert polarity", "Flips the waveform upside down, to fix a channel that cancels out the other",
            "invert polarity phase flip"),
        new("to-mono", Channels, "Convert to a mono file", "Mixes the channels into one; saving writes a one-channel file, half the size",
            "mono convert channels", EffectNeeds.Stereo),
        new("to-stereo", Channels, "Convert to a stereo file", "Copies the one channel to both sides",
            "stereo convert channels", EffectNeeds.Mono),
        new("scope-both", Channels, "Edit both channels", "Edits and effects change both channels",
            "channel scope both", EffectNeeds.Stereo),
        new("scope-left", Channels, "Edit only the left channel", "Edits and effects change only the left channel (Alt+drag does this too)",
            "channel scope left", EffectNeeds.Stereo),
        new("scope-right", Channels, "Edit only the right channel", "Edits and effects change only the right channel",
            "channel scope right", EffectNeeds.Stereo),
        new("silence", Edit, "Silence", "Replace the selection with silence", "silence mute zero quiet"),
        new("stems", Stems, "Split into stems…", "Separate the vocals, drums, bass, and other instruments with an AI model: remove the vocals, keep only them, or save each as a file",
            "stems vocals karaoke instrumental acapella a cappella drums bass demucs separate ai"),
        new("analyze", Analysis, "Analyze…", "Peak, true peak, loudness, loudness range, DC offset, clipping, and the spectrum",
            "analyze analyse analysis meter loudness lufs peak true spectrum clipping stats"),
    ];

    /// <summary>
    /// Ids are compared exactly, case included; an unknown id gives null.
    /// </summary>
    public static EffectItem? Find(string id) => All.FirstOrDefault(item => item.Id == id);

    /// <summary>Whether an effect belongs to a section: its category, or Recent; no section holds them all.</summary>
    public static bool InSection(EffectItem item, string section, IReadOnlyList<string> recent) => section switch
    {
        null => true,
        Recent => recent.Contains(item.Id),
        _ => item.Category == section,
    };

    /// <summary>Whether an effect matches what the user typed: every word of it must appear in the title, hint, category, or keywords.</summary>
    public static bool Matches(EffectItem item, string search)
    {
        // Only the title has its minus signs made plain, since only titles carry them; hint,
        // category and keywords are matched against the word as typed. An empty or all-space
        // search splits into no words, and All over nothing is true, so every effect matches.
        return search.Split(' ', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            .All(word => Plain(item.Title).Contains(Plain(word), System.StringComparison.CurrentCultureIgnoreCase)
                || item.Hint.Contains(word, System.StringComparison.CurrentCultureIgnoreCase)
                || item.Category.Contains(word, System.StringComparison.CurrentCultureIgnoreCase)
                || item.Keywords.Contains(word, System.StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>The sections to show and their effects, in order, for a section and a search.</summary>
    public static IReadOnlyList<(string Section, IReadOnlyList<EffectItem> Effects)> Shown(
        string section, string search, IReadOnlyList<string> recent)
    {
        // Recent keeps the user's order, most recent first, rather than catalog order, and is not
        // grouped by category, so it is built from the stored ids instead of from All.
        if (section == Recent)
        {
            // Find returns null for an id no longer in the catalog; OfType drops those nulls, so
            // an old setting never shows a blank entry.
            var effects = recent
                .Select(Find).OfType<EffectItem>()
                .Where(item => Matches(item, search))
                .ToList();
            // An empty Recent section, before any effect has been used or when the search hides
            // them all, yields no section at all rather than a heading over nothing.
            return effects.Count == 0 ? [] : [(Recent, effects)];
        }

        // GroupBy keeps groups in the order their first item appears in All, so sections follow
        // the catalog's order; a category with no matching effect makes no group and so no
        // heading.
        return All
            .Where(item => InSection(item, section, recent) && Matches(item, search))
            .GroupBy(item => item.Category)
            .Select(group => (group.Key, (IReadOnlyList<EffectItem>)group.ToList()))
            .ToList();
    }

    /// <summary>Remembers that an effect was used, most recent first, up to RecentCount.</summary>
    public static void Used(Lucent.Settings.EditorSettings settings, string id)
    {
        // Removing before inserting keeps an id from appearing twice, so using the same effect
        // again only moves it to the front.
        settings.RecentEffects.Remove(id);
        settings.RecentEffects.Insert(0, id);
        // Ids whose effect has left the catalog are dropped here, so stale settings stop taking
        // places in the list of RecentCount.
        settings.RecentEffects.RemoveAll(other => Find(other) is null);
        // Trimming after the insert means a ninth distinct effect pushes out the oldest: with
        // RecentCount 8, nine entries lose the one at index 8.
        if (settings.RecentEffects.Count > RecentCount)
            settings.RecentEffects.RemoveRange(RecentCount, settings.RecentEffects.Count - RecentCount);
    }

    /// <summary>Whether an effect fits a file with that many channels.</summary>
    public static bool Fits(EffectItem item, int channels) => item.Needs switch
    {
        EffectNeeds.Stereo => channels > 1,
        EffectNeeds.Mono => channels == 1,
        _ => true,
    };

    /// <summary>Titles keep the minus sign that reads as a minus; the search asks for the plain hyphen.</summary>
    private static string Plain(string text) => text.Replace('−', '-');
}
