using System.Buffers.Binary;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Lucent.Editor;
using Lucent.Editor.Plugins;
using Lucent.Mac;
using Lucent.Mac.Audio;
using Lucent.Mac.Editor;
using Lucent.Settings;
using Lucent.Tests.App;
using Lucent.Tests.Video;
using NAudio.Wave;
using Xunit;

namespace Lucent.Tests.Windows;

/// <summary>The editor's jobs, each through the window's own keys, buttons and browsers on a made file.</summary>
[Collection("App data")]
public class EditorJobsTests : IDisposable
{
    private const int Rate = 44_100;
    private readonly string _folder = Directory.CreateTempSubdirectory("lucent-editor-jobs-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>A stereo float WAV of one second whose every sample is its frame over the length: a ramp that shows where a piece went.</summary>
    private string Ramp(Func<int, float>? sample = null, int frames = Rate)
    {
        var path = Path.Combine(_folder, "ramp.wav");
        sample ??= i => (float)i / Rate;
        using var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(Rate, 2));
        writer.WriteSamples(Enumerable.Range(0, frames * 2).Select(i => sample(i / 2)).ToArray(), 0, frames * 2);
        return path;
    }

    private static T Run<T>(string path, Func<EditorWindow, WaveformView, Task<T>> job) => HeadlessApp.Session.Dispatch(async () =>
    {
        var editor = new EditorWindow(path, new AudioPlayer());
        editor.Show();
        var waveform = editor.FindControl<WaveformView>("Waveform")!;
        await Waiting.Until(() => waveform.Peaks is not null && !editor.IsBusy, 1000, 10);
        try { return await job(editor, waveform); }
        finally
        {
            editor.StopPlaying();
            editor.Close();
            // Unsaved edits are asked about; the answer drops them.
            if (editor.OwnedWindows.OfType<MessageWindow>().FirstOrDefault() is { } asked)
                MessageWindowTests.Click(asked, b => Equals(b.Content, "No"));
        }
    }, CancellationToken.None).GetAwaiter().GetResult();

    private static void Press(EditorWindow editor, Key key, RawInputModifiers modifiers = RawInputModifiers.None) =>
        editor.KeyPress(key, modifiers, PhysicalKey.None, null);

    private static AudioBuffer Audio(WaveformView waveform) => waveform.Peaks!.Audio;

    /// <summary>⌘C and ⌘V put a copy of the first quarter at the end, ⌘Z and ⌘⇧Z take it back and again, ⌘X lifts the first quarter out, Delete the next.</summary>
    [Fact]
    public void CopiesPastesUndoesRedoesCutsAndDeletes()
    {
        var lengths = Run(Ramp(), async (editor, waveform) =>
        {
            var seen = new List<(int Frames, float First, float Last)>();
            async Task Step(Key key, RawInputModifiers modifiers, int frames)
            {
                Press(editor, key, modifiers);
                await Waiting.Until(() => Audio(waveform).Frames == frames && !editor.IsBusy, 1000, 10);
                var audio = Audio(waveform);
                seen.Add((audio.Frames, audio.Channels[0][0], audio.Channels[1][audio.Frames - 1]));
            }
            waveform.Selection = new FrameRange(0, Rate / 4);
            Press(editor, Key.C, RawInputModifiers.Meta);
            waveform.Selection = default;
            waveform.CursorFrame = Rate;
            await Step(Key.V, RawInputModifiers.Meta, Rate * 5 / 4);
            await Step(Key.Z, RawInputModifiers.Meta, Rate);
            await Step(Key.Z, RawInputModifiers.Meta | RawInputModifiers.Shift, Rate * 5 / 4);
            waveform.Selection = new FrameRange(0, Rate / 4);
            await Step(Key.X, RawInputModifiers.Meta, Rate);
            waveform.Selection = new FrameRange(0, Rate / 4);
            await Step(Key.Delete, RawInputModifiers.None, Rate * 3 / 4);
            return seen;
        });

        Assert.Equal([Rate * 5 / 4, Rate, Rate * 5 / 4, Rate, Rate * 3 / 4], lengths.Select(s => s.Frames));
        Assert.Equal((Rate / 4 - 1) / (float)Rate, lengths[0].Last, 4);
        Assert.Equal((Rate - 1) / (float)Rate, lengths[1].Last, 4);
        Assert.Equal(0.25f, lengths[3].First, 4);
        Assert.Equal(0.5f, lengths[4].First, 4);
    }

    /// <summary>Reverse from the Effects browser turns the selected first half of a ramp round, so it starts at 0.5; the rack's Volume at −6 dB then lowers it; the plug-in
    /// browser's stand-in gain, added to the inserts and applied, halves it again.</summary>
    [Fact]
    public void AppliesAnEffectTheRackAndAPluginChain()
    {
        var steps = Run(Ramp(), async (editor, waveform) =>
        {
            var seen = new List<float>();
            async Task Changed(Action act)
            {
                var status = editor.FindControl<TextBlock>("StatusText")!;
                var before = status.Text;
                act();
                await Waiting.Until(() => status.Text != before && !editor.IsBusy, 1000, 10);
                seen.Add(Audio(waveform).Channels[0][0]);
            }
            waveform.Selection = new FrameRange(0, Rate / 2);
            MessageWindowTests.Click(editor, b => Equals(b.Content, "Effects…"));
            await Changed(() => MessageWindowTests.Click(editor, b => b.Tag is EffectItem { Id: "reverse" }));
            MessageWindowTests.Click(editor, b => Equals(b.Content, "Volume"));
            editor.FindControl<Slider>("GainSlider")!.Value = -6;
            var gain = editor.FindControl<Avalonia.Controls.Primitives.Popup>("GainPopup")!.Child!;
            await Changed(() => gain.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, "Apply"))
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent)));
            MessageWindowTests.Click(editor, b => b.Name == "PluginsButton");
            await Waiting.Until(() => editor.FindControl<StackPanel>("PluginRows")!.Children.OfType<Button>().Any(), 1000, 10);
            MessageWindowTests.Click(editor, b => b.Tag is PluginEntry { Plugin.Name: "Lucent Gain" });
            await Waiting.Until(() => editor.FindControl<Border>("PluginBar")!.IsVisible && !editor.IsBusy, 1000, 10);
            await Changed(() => MessageWindowTests.Click(editor, b => b.Name == "PluginApplyButton"));
            return seen;
        });

        Assert.Equal(0.5f, steps[0], 3);
        Assert.InRange(steps[1], 0.245f, 0.255f);
        Assert.InRange(steps[2], 0.122f, 0.128f);
    }

    /// <summary>Pitch opens reading 0 semitones; its Apply moves the selection by the semitones on its slider: +12 without keeping the tempo plays the
    /// first half twice as fast, so it takes a quarter second.</summary>
    [Fact]
    public void PitchMovesTheSelectionByItsSemitones()
    {
        var frames = Run(Ramp(), async (editor, waveform) =>
        {
            waveform.Selection = new FrameRange(0, Rate / 2);
            MessageWindowTests.Click(editor, b => Equals(b.Content, "Pitch"));
            Assert.Equal("0 semitones", editor.FindControl<TextBlock>("PitchValue")!.Text);
            editor.FindControl<Slider>("PitchSlider")!.Value = 12;
            editor.FindControl<CheckBox>("KeepSpeedChoice")!.IsChecked = false;
            var status = editor.FindControl<TextBlock>("StatusText")!;
            var before = status.Text;
            editor.FindControl<Avalonia.Controls.Primitives.Popup>("PitchPopup")!.Child!.GetLogicalDescendants().OfType<Button>()
                .First(b => Equals(b.Content, "Apply")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Waiting.Until(() => status.Text != before && !editor.IsBusy, 1000, 10);
            return Audio(waveform).Frames;
        });

        Assert.InRange(frames, Rate * 3 / 4 - 100, Rate * 3 / 4 + 100);
    }

    /// <summary>M sets a marker at the cursor and ] goes back to it; V shows the spectrogram.</summary>
    [Fact]
    public void MarksAPlaceAndShowsTheSpectrogram()
    {
        var (markers, cursor, view) = Run(Ramp(), async (editor, waveform) =>
        {
            waveform.CursorFrame = Rate / 2;
            Press(editor, Key.M);
            waveform.CursorFrame = 0;
            Press(editor, Key.OemCloseBrackets);
            Press(editor, Key.V);
            await Waiting.Until(() => waveform.View == EditorView.Spectrogram, 1000, 10);
            waveform.RenderSpectrogramNow();
            return (waveform.Markers.Select(m => m.Frame).ToList(), waveform.CursorFrame, waveform.View);
        });

        Assert.Equal([Rate / 2], markers);
        Assert.Equal(Rate / 2, cursor);
        Assert.Equal(EditorView.Spectrogram, view);
    }

    /// <summary>Zoomed in, Tab to Transient jumps from the start to a quiet hit a quarter in, before a loud one, at the
    /// sensitivity a new user has; the waveform scrolls there and the overview's view box follows, as it does the wheel,
    /// the hand tool's drag and 0, which shows the whole file as on opening.</summary>
    [Fact]
    public void TabJumpsToTheNextHitAndTheOverviewFollows()
    {
        var path = Ramp(i => (i >= Rate / 4 && i < Rate / 2 ? 0.01f : i >= Rate * 3 / 4 ? 0.8f : 0) * MathF.Sin(i * 2000 * MathF.Tau / Rate));
        var (cursor, before, after, wheeled, dragged, opened, fitted) = Run(path, async (editor, waveform) =>
        {
            var overview = editor.FindControl<OverviewView>("Overview")!;
            int[] Strip()
            {
                // One render before the capture's own, as ClassicLookTests does: now and then the capture showed the frame before.
                AvaloniaHeadlessPlatform.ForceRenderTimerTick();
                using var buffer = editor.CaptureRenderedFrame()!.Lock();
                var at = overview.TranslatePoint(new Point(0, overview.Bounds.Height / 2), editor)!.Value;
                return Enumerable.Range(0, (int)overview.Bounds.Width).Select(x => System.Runtime.InteropServices.Marshal.ReadInt32(buffer.Address, (int)at.Y * buffer.RowBytes + ((int)at.X + x) * 4)).ToArray();
            }
            var opened = Strip();
            var toggle = editor.FindControl<Avalonia.Controls.Primitives.ToggleButton>("TransientToggle")!;
            toggle.IsChecked = true;
            toggle.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            for (var i = 0; i < 3; i++) Press(editor, Key.OemPlus);
            var before = Strip();
            Press(editor, Key.Tab);
            await Waiting.Until(() => waveform.CursorFrame != 0, 1000, 10);
            toggle.IsChecked = false;
            toggle.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var (after, middle) = (Strip(), waveform.TranslatePoint(new Point(waveform.Bounds.Width / 2, 60), editor)!.Value);
            editor.MouseWheel(middle, new Vector(0, -1));
            var wheeled = Strip();
            Press(editor, Key.G);
            editor.MouseDown(middle, MouseButton.Left);
            editor.MouseMove(middle - new Vector(100, 0));
            editor.MouseUp(middle - new Vector(100, 0), MouseButton.Left);
            Press(editor, Key.G);
            var dragged = Strip();
            Press(editor, Key.D0);
            return (waveform.CursorFrame, before, after, wheeled, dragged, opened, Strip());
        });

        Assert.InRange(cursor, Rate / 4 - 300, Rate / 4 + 300);
        Assert.NotEqual(before, after);
        Assert.NotEqual(after, wheeled);
        Assert.NotEqual(wheeled, dragged);
        Assert.Equal(opened, fitted);
    }

    /// <summary>S splits the ramp in half. Dragging the split, a marker and the first clip's edge in its tab moves each; the second clip's
    /// right-click menu reverses only that clip and joins it to the one before; a marker's menu selects up to the next marker.</summary>
    [Fact]
    public void DragsAndRightClicksClipsAndMarkers()
    {
        var (split, marker, history, reversed, joined, selection) = Run(Ramp(), async (editor, waveform) =>
        {
            Point At(int frame, double y) => waveform.TranslatePoint(new Point((frame - waveform.ViewStart) / waveform.ViewLength * waveform.Bounds.Width, y), editor)!.Value;
            void Drag(int from, int to, double y)
            {
                editor.MouseDown(At(from, y), MouseButton.Left);
                editor.MouseMove(At(to, y));
                editor.MouseUp(At(to, y), MouseButton.Left);
            }
            async Task Choose(int frame, string header)
            {
                ContextMenu? opened = null;
                using (MenuBase.OpenedEvent.AddClassHandler<ContextMenu>((menu, _) => opened = menu))
                {
                    editor.MouseDown(At(frame, 60), MouseButton.Right);
                    editor.MouseUp(At(frame, 60), MouseButton.Right);
                }
                opened!.Items.OfType<MenuItem>().First(item => Equals(item.Header, header)).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                opened.Close();
                await Waiting.Until(() => !editor.IsBusy, 1000, 10);
            }
            waveform.CursorFrame = Rate / 2;
            Press(editor, Key.S);
            Drag(Rate / 2, Rate * 5 / 8, 60);
            var split = waveform.Splits.Single();
            waveform.CursorFrame = Rate / 4;
            Press(editor, Key.M);
            Drag(Rate / 4, Rate / 8, 60);
            var marker = waveform.Markers.Single().Frame;
            Drag(Rate / 1000, Rate / 16, 6);
            await Waiting.Until(() => !editor.IsBusy, 1000, 10);
            var history = editor.FindControl<TextBlock>("HistoryInfoText")!.Text;
            await Choose(Rate * 7 / 8, "Reverse");
            var reversed = Audio(waveform).Channels[0][Rate - 1] - split / (float)Rate;
            Press(editor, Key.Escape);
            await Choose(Rate * 7 / 8, "Join with previous clip");
            var joined = !waveform.Splits.Contains(split);
            waveform.CursorFrame = Rate * 3 / 4;
            Press(editor, Key.M);
            await Choose(marker, "Select to the next marker");
            return (split, marker, history, reversed, joined, waveform.Selection);
        });

        Assert.InRange(split, Rate * 5 / 8 - 100, Rate * 5 / 8 + 100);
        Assert.InRange(marker, Rate / 8 - 100, Rate / 8 + 100);
        Assert.StartsWith("Undo: Trim clip", history);
        Assert.Equal(0, reversed, 3);
        Assert.True(joined);
        Assert.Equal(new FrameRange(marker, Rate * 3 / 4 - marker), selection);
    }

    /// <summary>Closing with an unsaved edit asks first: Cancel keeps the window open with the edit.</summary>
    [Fact]
    public void ClosingAsksAboutUnsavedEdits()
    {
        var (asked, open) = Run(Ramp(), async (editor, waveform) =>
        {
            waveform.Selection = new FrameRange(0, Rate / 4);
            Press(editor, Key.Delete);
            await Waiting.Until(() => editor.HasUnsavedChanges && !editor.IsBusy, 1000, 10);
            editor.Close();
            var box = editor.OwnedWindows.OfType<MessageWindow>().Single();
            MessageWindowTests.Click(box, b => Equals(b.Content, "Cancel"));
            await Waiting.Until(() => !box.IsVisible, 1000, 10);
            return (box.Title, editor.IsVisible && editor.HasUnsavedChanges);
        });

        Assert.Equal("Video and audio editor", asked);
        Assert.True(open);
    }

    /// <summary>Save as… with half the sound selected writes only that half, as the FLAC chosen in the save dialog.</summary>
    [Fact]
    public void SavesTheSelectionAsFlac()
    {
        var status = Run(Ramp(), async (editor, waveform) =>
        {
            waveform.Selection = new FrameRange(0, Rate / 2);
            MessageWindowTests.Click(editor, b => Equals(b.Content, "Save as…"));
            await Waiting.Until(() => editor.OwnedWindows.Count > 0, 1000, 10);
            var dialog = editor.OwnedWindows[0];
            MessageWindowTests.Click(dialog, b => b is RadioButton { GroupName: "Format", Tag: "Flac" });
            dialog.FindControl<TextBox>("NameInput")!.Text = "half";
            MessageWindowTests.Click(dialog, b => b.Name == "PrimaryButton");
            var text = editor.FindControl<TextBlock>("StatusText")!;
            await Waiting.Until(() => text.Text == "Saved \"half.flac\".", 1000, 10);
            return text.Text;
        });

        Assert.Equal("Saved \"half.flac\".", status);
        var flac = File.ReadAllBytes(Path.Combine(_folder, "half.flac"));
        Assert.True(flac.AsSpan(0, 4).SequenceEqual("fLaC"u8));
        // STREAMINFO's last 36 bits of these eight bytes are the frames written.
        Assert.Equal(Rate / 2, (long)(BinaryPrimitives.ReadUInt64BigEndian(flac.AsSpan(18)) & 0xF_FFFF_FFFF));
    }

    /// <summary>On a 120 BPM click track the loop maker hears 120 BPM and finds bars to loop.</summary>
    [Fact]
    public void FindsLoopsOnAClickTrack()
    {
        var beat = Rate / 2;
        // Clicks over a held note: spans of silence between them would count as mostly quiet.
        var path = Ramp(i => (i % beat < 200 ? 0.8f * (1 - i % beat / 200f) * (i % 7 - 3) / 3 : 0) + 0.1f * MathF.Sin(i * 220 * MathF.Tau / Rate), Rate * 20);
        var (music, found) = Run(path, async (editor, waveform) =>
        {
            var find = editor.FindControl<Button>("FindLoopsButton")!;
            MessageWindowTests.Click(editor, b => Equals(b.Content, "Loops"));
            await Waiting.Until(() => find.IsEnabled, 1000, 10);
            find.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            return (editor.FindControl<TextBlock>("MusicText")!.Text, editor.FindControl<StackPanel>("LoopList")!.Children.OfType<Button>().Count());
        });

        Assert.StartsWith("120 BPM", music);
        Assert.True(found > 0);
    }

    /// <summary>A made MP4 is cut from 1 s to 2 s (both keyframes) with Delete and saved with ⌘S: the sound packets after the cut follow
    /// straight on, copied as they were.</summary>
    [Fact]
    public void CutsAVideoAtKeyframesAndSavesItWithoutReencoding()
    {
        var path = Path.Combine(_folder, "movie.mp4");
        Mp4Maker.Write(path, seconds: 4);
        var status = Run(path, async (editor, waveform) =>
        {
            var rate = Audio(waveform).SampleRate;
            waveform.Selection = new FrameRange(rate, rate);
            Press(editor, Key.Delete);
            await Waiting.Until(() => editor.HasUnsavedChanges && !editor.IsBusy, 1000, 10);
            Press(editor, Key.S, RawInputModifiers.Meta);
            await Waiting.Until(() => !editor.HasUnsavedChanges && !editor.IsBusy && waveform.Peaks is not null, 1000, 10);
            return editor.FindControl<TextBlock>("StatusText")!.Text;
        });

        Assert.StartsWith("Saved \"movie.mp4\", without re-encoding", status);
        var (_, audio, _, _) = VideoEdit.Load(path, null, CancellationToken.None);
        Assert.Equal(3 * Mp4Maker.Rate, audio.Frames);
        // Packets of 800 frames hold their number × 100: the one after the cut is packet 20.
        Assert.Equal(2000 / 32768f, audio.Channels[0][Mp4Maker.Rate], 3);
    }

    /// <summary>⌘X on a made MP4 cuts the selected second out, pictures and sound, as Delete does.</summary>
    [Fact]
    public void CutsAVideoWithCommandX()
    {
        var path = Path.Combine(_folder, "movie.mp4");
        Mp4Maker.Write(path, seconds: 4);
        var frames = Run(path, async (editor, waveform) =>
        {
            var rate = Audio(waveform).SampleRate;
            waveform.Selection = new FrameRange(rate, rate);
            Press(editor, Key.X, RawInputModifiers.Meta);
            await Waiting.Until(() => editor.HasUnsavedChanges && !editor.IsBusy, 1000, 10);
            return Audio(waveform).Frames;
        });

        Assert.Equal(3 * Mp4Maker.Rate, frames);
    }
}
