using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Styling;
using Lucent.Mac.Audio;
using Lucent.Mac.Identification;

namespace Lucent.Mac;

public partial class RecordWindow : Window
{
    /// Loads the song-recognition key and the inputs, opens the chosen input and restores the plugin chain.
    private async Task OnOpenedAsync()
    {
        if (_preview)
        {
            // Previewed from System Settings: the meters, with nothing to record from.
            ShowMeters(0, 0, false);
            return;
        }

        InputText.Text = "Looking for inputs…";
        _key = await Task.Run(SongIdAccount.Load);
        ShowSongId();

        _inputs = await Task.Run(LiveInputs.List);
        _input = LiveInputs.Find(_settings.InputId, _inputs);

        await OpenInputAsync();
        // Started only after the input is open, so each tick finds an input to read.
        _timer.Start();

        // The plugin chain's restored once there's an input for the plugins to run through --
        // they take the recording's rate and channels, which aren't known until it's open.
        if (_settings.Plugins is { Plugins.Count: > 0 } chain) await LoadChainAsync(chain);
    }

    /// Finishes the recording in progress, if any, and shows the file it made.
    private async Task StopRecordingAsync()
    {
        // Copied to a local so the whole stop works on one recorder even if _recorder is replaced
        // while awaiting.
        var recorder = _recorder;
        if (recorder is null || !recorder.IsRecording) return;

        // Set before the first await so a second toggle during the stop returns early instead of
        // stopping or starting again.
        _stopping = true;
        StatusText.Text = "Finishing the file…";
        try
        {
            ShowFinished(await recorder.StopAsync());
        }
        catch (Exception e)
        {
            ShowProblem($"Couldn't finish the file: {e.Message}");
        }
        finally
        {
            // Cleared in finally so a failed StopAsync doesn't leave the toggle ignoring every
            // later press.
            _stopping = false;
            ShowRecording(false);
        }
    }

    /// Stops the recording in progress, or starts a new one in the recordings folder.
    private async Task ToggleRecordingAsync()
    {
        var recorder = _recorder;
        if (recorder is null || _stopping) return;

        if (recorder.IsRecording)
        {
            await StopRecordingAsync();
            return;
        }

        try
        {
            // CreateDirectory does nothing if the folder already exists; a failure here stops the
            // start before the recorder is touched.
            Directory.CreateDirectory(Folder);
        }
        catch (Exception e)
        {
            ShowProblem($"Couldn't make the folder {Folder}: {e.Message}");
            return;
        }

        // Settings are copied on each start, so changes made while a recording runs take effect on
        // the next one.
        recorder.BitDepth = _settings.BitDepth;
        recorder.DetectSongChanges = _settings.DetectSongChanges;
        recorder.Identifier = MakeIdentifier();
        recorder.Start(NextTarget());
        // Cleared so the previous recording's file isn't shown as the result of this one.
        _finished = null;
        // -1 matches no real track count, so the next refresh redraws the track list.
        _shownTracks = -1;
        ProblemText.IsVisible = false;
        ShowRecording(true);
    }

    /// The look of the window's buttons: a smaller pill that fades when disabled.
    private ControlTheme ButtonTheme() => new(typeof(Button))
    {
        BasedOn = (ControlTheme?)this.FindResource("PillButton"),
        Setters =
        {
            new Setter(Layoutable.HeightProperty, 32d),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(16, 0, 16, 0)),
            new Setter(TemplatedControl.FontSizeProperty, 12d),
            new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("TextBrush")),
        },
        Children =
        {
            new Style(x => x.Nesting().Class(":disabled"))
            {
                Setters = { new Setter(Visual.OpacityProperty, 0.4) }
            }
        }
    };

    /// The look of a level meter's track.
    private static ControlTheme MeterTheme() => new(typeof(Border))
    {
        Setters =
        {
            new Setter(Layoutable.HeightProperty, 8d),
            new Setter(Border.CornerRadiusProperty, new CornerRadius(2)),
            new Setter(Border.BackgroundProperty, new DynamicResourceExtension("HairlineBrush")),
            new Setter(Visual.ClipToBoundsProperty, true),
        }
    };
}
