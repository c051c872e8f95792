/*
 * Lets the user choose a live audio input, which of its channels to take, the sample rate and bit
 * depth, whether to listen through the speakers, and which plugins to apply, saving each choice to
 * RecordingSettings as soon as it is made. Choices that change how the input is opened, such as
 * the input, channels or rate, save first and then await OpenInputAsync to reopen it. The bit
 * depth is handed only to a recorder that isn't writing yet. A DispatcherTimer drives the meters
 * and the clock, and CloseInput releases the speakers, the live input and the recorder together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Lucent.Editor.Plugins;
using Lucent.Mac.Audio;
using Lucent.Recording;
using Lucent.Settings;

namespace Lucent.Mac;

/// <summary>
/// Records a live input to a file.
/// </summary>
public partial class RecordWindow : Window
{
    private const string AcrCloudConsole = "https://console.acrcloud.com/";

    private readonly AudioPlayer _player;
    private readonly AppSettings _appSettings;
    private readonly RecordingSettings _settings;

    // The plugins applied to this input as it's recorded, and the catalog they're chosen from.
    private readonly PluginChain _chain = new();
    private readonly DispatcherTimer _timer;

    private IReadOnlyList<RecordingInput> _inputs;
    private RecordingInput? _input;
    private InputDetails? _details;
    private LiveRecorder? _recorder;
    private LiveInput? _live;

    // Everything heard after the plugins, when that's switched on.
    private AudioQueueOutput? _speakers;

    private PluginCatalog? _catalog;
    private FinishedRecording? _finished;

    // The format the chain last set up for, and how many tracks the list already shows.
    private int _pluginFormat;
    private int _shownTracks;

    /// <summary>Which side of a mono choice has gone quiet.</summary>
    private int? _silentSide;

    private DateTime _lopsidedSince;

    private AcrCloudKey? _key;

    // The meters: measured off what's heard, eased towards it so they do fall back,
    // and holds that stay where a peak was until it's been clear a while.
    private double _levelLeft;
    private double _levelRight;
    private (double Level, DateTime At) _holdLeft;
    private (double Level, DateTime At) _holdRight;
    private bool _clipLit;

    private bool _busyWithPlugins;

    private bool _closeAnyway;
    private bool _stopping;

    // Set for the design preview, filled with plausible values.
    private bool _preview;

    public RecordWindow() : this(new AudioPlayer(), new AppSettings())
    {
    }

    public RecordWindow(AudioPlayer player, AppSettings appSettings)
    {
        // Must run first, since every named control used below (NameInput, TokenPanel, the
        // switches) is created here.
        InitializeComponent();
        Windows.Chrome.UseLucentFrame(this);
        _player = player;
        _appSettings = appSettings;
        // Settings are read once here, and every handler below saves them straight after changing
        // them, so the stored copy follows the window.
        _settings = RecordingSettings.Load();
        // Empty until inputs are listed; until then the input menu offers only the rescan and
        // setup items.
        _inputs = Array.Empty<RecordingInput>();

        // The meters and the clock are read off the recorder about twenty times a second.
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        _timer.Tick += OnTimerTick;

        NameInput.Text = _settings.Name;
        TemplateInput.Text = _settings.Template;
        // A button per template token, typing it in at the caret.
        foreach ((string token, string explanation) in RecordingNames.Tokens)
        {
            var tokenButton = new Button { Theme = FindTheme("PillButton"), Content = token, Margin = new Thickness(0, 0, 6, 6), [ToolTip.TipProperty] = explanation };
            // Each loop pass has its own token variable, so each button inserts its own token
            // rather than the last one.
            tokenButton.Click += (_, _) => InsertToken(token);
            TokenPanel.Children.Add(tokenButton);
        }
        ListenSwitch.IsChecked = _settings.Listen;
        DrySwitch.IsChecked = _settings.KeepDryCopy;
        DetectSwitch.IsChecked = _settings.DetectSongChanges;
        CueSwitch.IsChecked = _settings.WriteCueSheet;
        LibrarySwitch.IsChecked = _settings.AddToLibrary;
        IdentifySwitch.IsChecked = _settings.IdentifySongs;

        KeyDown += keydownasync;
        Closing += OnClosing;
        Closed += OnWindowClosed;
        Opened += OnStartRequested;

        // Runs before any input is opened, so _details is still null: every rate counts as offered
        // and the hint has no input name in front.
        ShowFormat();
        ShowPlugins();
        ShowSongId();
    }

    /// <summary>Whether a recording is running or still being written out.</summary>
    public bool IsBusy => _recorder?.IsRecording == true || _stopping;

    /// <summary>Closes for good, writing out what's captured.</summary>
    public void StopAndClose()
    {
        // The flag is set before Close(), so it is already true when Close raises the Closing
        // event handled by OnClosing.
        _closeAnyway = true;
        Close();
    }

    /// <summary>
    /// Shows the window filled with plausible values, for laying it out.
    /// </summary>
    internal static RecordWindow PreparePreview()
    {
        // The initializer sets _preview only after the constructor has finished, so settings are
        // still loaded and the panels built as usual.
        var window = new RecordWindow(new AudioPlayer(), new AppSettings()) { _preview = true };

        window._input = new RecordingInput("preview", "DJM-A9");

        // A four-input interface at the formats it actually offers.
        window._details = new InputDetails(4, RecordingSettings.SampleRates.Take(4).ToList(), null);
        window.InputText.Text = "DJM-A9";

        window.NameInput.Text = "Friday at the Loft";
        window.ShowFormat();
        window.ShowPlugins();

        window.ShowRecording(true);
        window.TimeText.Text = "1:12:40";
        window.StatusText.Text = "Recording Friday at the Loft 2026-10-20 21-30.wav  ·  1.2 GB  ·  Track 4";

        // Song identification, with a key filled in.
        window._key = new AcrCloudKey("identify-eu-west-1.acrcloud.com", "preview-key-7f3a", "secret");
        window.ShowSongId();

        window.ShowTracks(new[]
        {
            new TrackMarker(0, "Lumen Avenue - Slow Tide", false, null),
            new TrackMarker(13_968_000, "Mara Velde - Afterhours (Club Mix)", false, null),
            new TrackMarker(53_280_000, "Track 3", true, null),
            new TrackMarker(185_952_000, "Track 4", false, null)
        });

        // Levels are set directly rather than measured, as no input is open in the preview.
        window._levelLeft = 0.82;
        window._levelRight = 0.78;
        // The holds are dated an hour ahead, so they read as recent for as long as the preview is
        // looked at.
        window._holdLeft = (0.9, DateTime.UtcNow.AddHours(1));
        window._holdRight = (0.88, DateTime.UtcNow.AddHours(1));
        return window;
    }

    // ------------------------------------------------------------ the input ---

    private void CloseInput()
    {
        // Each field is nulled after disposal, so calling this twice is harmless and later null
        // checks see the input as closed.
        _speakers?.Dispose();
        _speakers = null;
        _live?.Dispose();
        _live = null;
        _recorder?.Dispose();
        _recorder = null;
    }

    /// <summary>
    /// Falls back to the first inputs when the chosen ones are more than the interface has.
    /// </summary>
    private void FitFormat()
    {
        InputDetails? details = _details;
        if (details is null)
        {
            return;
        }

        // A summed mono choice reads two inputs, so it is counted as two. For example,
        // FirstChannel 2 with a stereo pair on a two-channel interface gives 2 + 2 > 2, which
        // resets to channel 0 and Math.Min(2, 2) = 2 channels; on a one-channel interface it
        // becomes a single mono channel.
        if (_settings.FirstChannel + InputsTaken(_settings.Channels, _settings.SumToMono) > details.Channels)
        {
            _settings.FirstChannel = 0;
            _settings.Channels = Math.Min(2, details.Channels);
            _settings.SumToMono = false;
        }
    }

    private void OnChooseInput(object? sender, RoutedEventArgs e)
    {
        ContextMenu menu = new()
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft
        };

        // Each input becomes a check item, ticked when it compares equal to the open input.
        foreach (RecordingInput input in _inputs)
        {
            MenuItem item = new()
            {
                Header = input.Name,
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = input == _input
            };

            // Copied to a local so the click handler keeps this item's input.
            RecordingInput chosen = input;
            item.Click += async (_, _) =>
            {
                _input = chosen;
                _settings.InputId = chosen.Id;
                // The previous channel choice may not exist on the new interface, so it goes back
                // to the first stereo pair, unsummed, and is saved before reopening.
                _settings.FirstChannel = 0;
                _settings.Channels = 2;
                _settings.SumToMono = false;
                _settings.Save();
                await OpenInputAsync();
            };

            menu.Items.Add(item);
        }

        menu.Items.Add(new Separator());

        MenuItem again = new()
        {
            Header = "Look for inputs again"
        };
        again.Click += async (_, _) =>
        {
            // Picks up an interface plugged in or taken away since.
            IReadOnlyList<RecordingInput> inputs = await Task.Run(LiveInputs.List);
            _inputs = inputs;
            // Looks up the open input's id, or the saved one if nothing is open, in the fresh
            // list, so an interface that has gone leaves _input to whatever Find returns.
            _input = LiveInputs.Find(_input?.Id ?? _settings.InputId, _inputs);
            await OpenInputAsync();
        };
        menu.Items.Add(again);

        MenuItem midi = new()
        {
            Header = "Audio MIDI Setup…"
        };
        midi.Click += (_, _) => OpenUrl("/System/Applications/Utilities/Audio MIDI Setup.app");
        menu.Items.Add(midi);

        menu.Open(InputButton);
    }

    private void OnChooseChannels(object? sender, RoutedEventArgs e)
    {
        // Without details about the input, two channels are assumed, which offers one stereo pair
        // and two single inputs.
        int available = _details?.Channels ?? 2;

        ContextMenu menu = new()
        {
            Placement = PlacementMode.BottomEdgeAlignedLeft
        };

        foreach ((int first, int channels, bool summed) in ChannelChoices(available))
        {
            MenuItem item = new()
            {
                Header = ChannelName(first, channels, summed),
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = first == _settings.FirstChannel
                            && channels == _settings.Channels
                            && summed == _settings.SumToMono
            };

            item.Click += async (_, _) => await UseChannelsAsync(first, channels, summed);
            menu.Items.Add(item);
        }

        menu.Open(ChannelsButton);
    }

    /// <summary>
    /// The choices the interface's own inputs offer: the pairs, each one alone, then the pairs mixed to mono.
    /// </summary>
    private static IEnumerable<(int First, int Channels, bool Summed)> ChannelChoices(int count)
    {
        // For a count of 3 this yields the pair (0, 2), then the singles 0, 1 and 2, then the
        // summed pair starting at 0; an odd last channel never gets a pair, and a count of 0
        // yields nothing.
        int first = 0;
        while (first + 1 < count)
        {
            yield return (first, 2, false);
            first += 2;
        }

        first = 0;
        while (first < count)
        {
            yield return (first, 1, false);
            first++;
        }

        first = 0;
        while (first + 1 < count)
        {
            yield return (first, 1, true);
            first += 2;
        }
    }

    /// <summary>
    /// The name a choice of inputs goes by in the menu.
    /// </summary>
    private static string ChannelName(int first, int channels, bool summed)
        => channels == 2 ? $"Inputs {first + 1} + {first + 2} (stereo)"
                         : summed ? $"Inputs {first + 1} + {first + 2} mixed to mono"
                                  : $"Input {first + 1} (mono)";

    /// <summary>
    /// How many interface inputs a choice reads, as against how many channels it writes.
    /// </summary>
    private static int InputsTaken(int channels, bool summed)
        => summed ? 2 : channels;

    private async Task UseChannelsAsync(int first, int channels, bool summed)
    {
        _settings.FirstChannel = first;
        _settings.Channels = channels;
        // Summing is kept only with one channel, so a stereo choice never carries it.
        _settings.SumToMono = channels == 1 && summed;
        _settings.Save();

        // The quiet-side reading belongs to the previous channel choice, so it is cleared.
        _silentSide = null;

        await OpenInputAsync();
    }

    /// <summary>Fills the format menu's panels for what the open input can do.</summary>
    private void ShowFormat()
    {
        ChannelsText.Text = ChannelName(_settings.FirstChannel, _settings.Channels, _settings.SumToMono);

        RatePanel.Children.Clear();

        foreach (int rate in RecordingSettings.SampleRates)
        {
            // With no details every rate counts as offered; rates the interface lacks are still
            // listed, with a tooltip about conversion.
            bool offered = _details is null || _details.SampleRates.Contains(rate);

            RadioButton button = new()
            {
                Theme = FindTheme("SegmentButton"),
                GroupName = "Rate",
                Content = (rate / 1000.0).ToString("0.#", CultureInfo.InvariantCulture),
                IsChecked = rate == _settings.SampleRate
            };

            ToolTip.SetTip(button, offered
                ? $"{rate:N0} samples a second"
                : "The interface can't run at this rate, so macOS converts to it.");

            button.Click += async (_, _) =>
            {
                _settings.SampleRate = rate;
                _settings.Save();
                await OpenInputAsync();
            };

            RatePanel.Children.Add(button);
        }

        BitsPanel.Children.Clear();

        foreach (int bits in RecordingSettings.BitDepths)
        {
            RadioButton option = new()
            {
                Theme = FindTheme("SegmentButton"),
                GroupName = "Bits",
                Content = bits == 32 ? "32-bit float" : $"{bits}-bit",
                IsChecked = bits == _settings.BitDepth
            };

            option.Click += (_, _) =>
            {
                _settings.BitDepth = bits;
                _settings.Save();

                // A file already being written keeps the depth it was started with.
                LiveRecorder? recorder = _recorder;
                // Matches a recorder that exists and isn't recording, so a file in progress keeps
                // its depth.
                if (recorder is { IsRecording: false })
                {
                    recorder.BitDepth = bits;
                }

                // Rebuilds both panels, including the one just clicked, so the hint and the size
                // an hour follow the new depth.
                ShowFormat();
            };

            BitsPanel.Children.Add(option);
        }

        string rateText = Kilohertz(_settings.SampleRate);

        string hint;
        switch (_settings.BitDepth)
        {
            case 16:
                hint = "16-bit is CD quality.";
                break;
            case 24:
                hint = "24-bit leaves room to record quieter without hiss: peaks around −6 dB are plenty.";
                break;
            default:
                hint = "32-bit float can't clip in the file, though the interface itself still can.";
                break;
        }

        InputDetails? details = _details;
        if (details != null && !details.SampleRates.Contains(_settings.SampleRate))
        {
            // With no native rate, the first listed rate is suggested; an empty list gives 0.
            int native = details.NativeRate ?? details.SampleRates.FirstOrDefault();
            hint = $"{_input?.Name} can't run at {rateText}, so macOS converts it. To record it untouched, choose {Kilohertz(native)}. " + hint;
        }
        else if (_details != null)
        {
            hint = _input?.Name + " is set to " + rateText + " while this window is open. " + hint;
        }

        // For 48 kHz stereo at 24 bits: 48000 × 2 × 3 = 288,000 bytes a second, times 3600 is
        // about 1.04 GB an hour, doubled when the dry copy is on.
        double perHour = BytesPerSecond() * 3600.0;
        FormatHint.Text = hint + " About " + Size((long)perHour) + " an hour.";
        ShowFolder();
    }

    /// <summary>
    /// Uses the written channel count, so summed mono counts as one channel; 16, 24 and 32 bits
    /// give 2, 3 and 4 bytes a sample.
    /// </summary>
    private long BytesPerSecond()
        => (long)_settings.SampleRate * _settings.Channels * (_settings.BitDepth / 8)
           * (DrySwitch.IsChecked == true ? 2 : 1);

    // -------------------------------------------------------- the listening ---

    private void OnListen(object? sender, RoutedEventArgs e)
    {
        // Saved before UpdateListening runs, which reads _settings.Listen.
        _settings.Listen = ListenSwitch.IsChecked == true;
        _settings.Save();
        UpdateListening();
    }

    private void UpdateListening()
    {
        // Any existing output is torn down first, so every call rebuilds listening from scratch.
        _speakers?.Dispose();
        _speakers = null;

        // The device is opened even when listening is off, since its name labels the switch.
        OutputDevice? speakers = OutputDevices.Open(_appSettings.OutputDevice);
        string speakersName = speakers?.Name ?? "the speakers";

        ListenSwitch.Content = "Hear it through " + speakersName;

        LiveRecorder? recorder = _recorder;
        if (recorder is null || !_settings.Listen)
        {
            // Turns listening off on the recorder when one exists; with no recorder only the hint
            // changes.
            _recorder?.ListenThrough(false);
            ListenHint.Text = "Off: listen on your mixer or interface, with no delay. On, you hear the plugins too, a moment late.";
            return;
        }

        try
        {
            if (speakers is null)
            {
                // Thrown so a missing output shares the catch below and its message.
                throw new IOException("There's no output to play through.");
            }

            AudioQueueOutput player = new AudioQueueOutput(40, speakers.Id);
            // ListenThrough(true) gives the source the player is initialised with.
            player.Init(recorder.ListenThrough(true));
            player.Play();

            // Stored only after Play succeeds, so on failure _speakers stays null.
            _speakers = player;
            ListenHint.Text = "After the plugins, as it's recorded. Turn it off if you hear an echo with your mixer's own monitoring.";
        }
        catch (Exception ex)
        {
            // Listening is switched back off on the recorder so it doesn't keep feeding an output
            // that never started.
            recorder.ListenThrough(false);
            ListenHint.Text = "Couldn't play through " + speakersName + ": " + ex.Message;
        }
    }

    // ------------------------------------------------------------ the plugins ---

    private MenuItem PluginItem(PluginEntry entry)
    {
        MenuItem item = new()
        {
            Header = entry.Plugin.Name
        };
        ToolTip.SetTip(item, entry.Type);
        // The plugin's saved settings are loaded each time it's chosen from the menu.
        item.Click += async (_, _) =>
            await AddPluginAsync(entry.Plugin, PluginCatalog.LoadSettings(entry.Plugin), false);
        return item;
    }

    private static PluginHost OpenHost(PluginInfo plugin, byte[]? settings, int rate, int channels)
    {
        // The host is opened at the input's rate and channel count; if that throws, there is no
        // host to dispose yet.
        PluginHost host = PluginHost.Open(plugin, rate, channels);
        try
        {
            if (settings != null)
            {
                try
                {
                    host.SetSettings(settings);
                }
                catch (PluginException) when (!host.IsGone)
                {
                    // Settings the plugin won't take are left out; it runs on its defaults.
                }
            }

            host.Start(false);
            return host;
        }
        catch
        {
            // Any failure after opening, including Start, disposes the host before rethrowing, so
            // callers get either a started host or an exception.
            host.Dispose();
            throw;
        }
    }
}
