using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Lucent.Playlist;
using Lucent.Recording;
using System;
using System.Collections.Generic;
using System.IO;

namespace Lucent.Mac
{
    /// <summary>
    /// The recorder: this Mac's audio inputs, written to disk as a studio-quality file.
    /// </summary>
    public partial class RecordWindow : Window
    {
        private void ShowProgress()
        {
            LiveRecorder? r = _recorder;

            if (r == null)
            {
                ShowMeters(0, 0, false);
                return;
            }

            (float left, float right, bool clipped) = r.ReadMeters();
            ShowMeters(left, right, clipped);
            WatchForMono(left, right);

            if (r.IsRecording)
            {
                TimeText.Text = Clock(r.Elapsed);

                // The last mark is the song being recorded now.
                IReadOnlyList<TrackMarker> tracks = r.Tracks;

                // While stopping, the status line is left to the stop code.
                if (!_stopping)
                {
                    StatusText.Text = "Recording " + Path.GetFileName(r.CurrentPath)
                        + "  ·  " + Size(r.Bytes)
                        + "  ·  " + (tracks.Count > 0 ? tracks[^1].Title : "Track 1");
                }

                // The marker list is rebuilt only when its version changes, not on every tick.
                if (r.TracksVersion != _shownTracks)
                {
                    _shownTracks = r.TracksVersion;
                    ShowTracks(tracks);
                }

                // The dot blinks on the wall clock: on for the first half of each second, dimmed
                // for the second half.
                RecordDot.Opacity = DateTime.Now.Millisecond < 500 ? 1 : 0.35;
            }
            else
            {
                RecordDot.Opacity = 1;
            }

            // Lost sound is shown ahead of plugin or identification trouble, since only it means
            // the file has gaps.
            if (r.Dropped > TimeSpan.Zero)
            {
                ShowProblem($"The computer fell behind and {r.Dropped.TotalSeconds:0.0} seconds of sound were lost. Closing other apps or taking out a heavy plugin may help.");
            }
            else if (r.PluginProblem is string trouble)
            {
                ShowProblem(trouble);
            }
            else if (r.IdentifyProblem is string idTrouble)
            {
                ShowProblem("Songs can't be named: " + idTrouble);
            }
        }

        /// <summary>
        /// One meter: a bar at the level right now, and a notch where it has been loudest for a
        /// moment, which is what decides how far to pull the fader down.
        /// </summary>
        private void ShowMeters(float left, float right, bool clipped)
        {
            // The bar falls back by at most 0.02 of its length per update, but jumps straight up
            // to a louder level.
            _levelLeft = Math.Max(Fraction(left), _levelLeft - 0.02);
            _levelRight = Math.Max(Fraction(right), _levelRight - 0.02);

            DateTime now = DateTime.UtcNow;

            // The hold notch moves up at once, and only comes down after it has stood for 1.5
            // seconds.
            if (_levelLeft >= _holdLeft.Level || now - _holdLeft.At > TimeSpan.FromSeconds(1.5))
            {
                _holdLeft = (_levelLeft, now);
            }
            if (_levelRight >= _holdRight.Level || now - _holdRight.At > TimeSpan.FromSeconds(1.5))
            {
                _holdRight = (_levelRight, now);
            }

            double width = Math.Max(0, LeftTrack.Bounds.Width);
            LeftFill.Width = width * _levelLeft;
            RightFill.Width = width * _levelRight;

            LeftHold.Margin = new Thickness(Math.Max(0, width * _holdLeft.Level - 2), 0, 0, 0);
            RightHold.Margin = new Thickness(Math.Max(0, width * _holdRight.Level - 2), 0, 0, 0);

            // The number under both meters is the hotter of the two, which is the one to keep
            // out of the red.
            double loudest = Math.Max(_holdLeft.Level, _holdRight.Level);
            PeakText.Text = loudest <= 0
                ? "−∞ dB"
                : $"{(loudest - 1) * 60:0.0} dB".Replace('-', '−');

            if (clipped)
            {
                // The clip light stays lit until it is clicked, so a short overload isn't missed.
                _clipLit = true;
            }
            ClipLight.Opacity = _clipLit ? 1 : 0.25;
        }

        /// <summary>
        /// Maps an amplitude onto the bar: silence is empty, digital full scale is full, and
        /// everything in between is spread over the 60 dB there is to read, so quiet music
        /// still moves it.
        /// </summary>
        private static double Fraction(float peak)
        {
            if (peak <= 0)
            {
                return 0;
            }

            // 20·log10 gives dB, and dividing by 60 puts −60 dB at the empty end: a peak of 0.5 is
            // about −6 dB, or 0.9 of the bar.
            return Math.Clamp(1 + 20 * Math.Log10(peak) / 60, 0, 1);
        }

        private void OnClearClip(object sender, PointerPressedEventArgs e)
        {
            _clipLit = false;
        }

        private void ShowTracks(IReadOnlyList<TrackMarker> tracks)
        {
            TrackList.Children.Clear();

            foreach (TrackMarker t in tracks)
            {
                DockPanel row = new DockPanel { Margin = new Thickness(2, 0, 0, 2) };

                // The mark at frame 0 is the start of the recording and can't be taken out.
                if (t.Frame > 0)
                {
                    Button remove = new Button
                    {
                        Theme = FindTheme("IconButton"),
                        Content = new Avalonia.Controls.Shapes.Path
                        {
                            Theme = FindTheme("LineIcon"),
                            Data = ThemeIcon("CloseIcon")
                        },
                        Width = 22,
                        Height = 22
                    };
                    ToolTip.SetTip(remove, "Take this mark out");
                    long frame = t.Frame;
                    remove.Click += (_, _) =>
                    {
                        _recorder?.RemoveMarker(frame);
                        // Setting the shown version to -1 makes the next update rebuild the list.
                        _shownTracks = -1;
                    };
                    DockPanel.SetDock(remove, Dock.Right);
                    row.Children.Add(remove);
                }

                TimeSpan at = TimeSpan.FromSeconds((double)t.Frame
                    / Math.Max(1, _recorder?.SampleRate ?? 48000));

                row.Children.Add(new TextBlock
                {
                    Text = t.Title + "   " + Clock(at)
                        + (t.Automatic ? "   heard by Lucent" : string.Empty),
                    FontSize = 12,
                    VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    Foreground = ThemeBrush(t.Automatic ? "MutedTextBrush" : "TextBrush")
                });

                TrackList.Children.Add(row);
            }
        }

        /// <summary>
        /// Notices when one input of a stereo pair carries sound for more than a few seconds
        /// while the other stays silent, which is what a mono mic or instrument recorded in
        /// stereo looks like, and offers to record just the input that has sound in mono.
        /// </summary>
        private void WatchForMono(float left, float right)
        {
            int? side = null;

            if (_settings.Channels == 2)
            {
                // One side must be above 0.003 and the other below 0.0003, ten times quieter, so a
                // weak but real channel doesn't count as silent.
                if (left > 0.003f && right < 0.0003f)
                {
                    side = 1;
                }
                else if (right > 0.003f && left < 0.0003f)
                {
                    side = 0;
                }
            }

            bool bothSilent = left <= 0.003f && right <= 0.003f;

            // Both quiet, as between songs, says nothing either way, so whatever was being
            // watched is kept.
            if (side == null && bothSilent && _settings.Channels == 2)
            {
                return;
            }

            // Any change of the lopsided side restarts the three-second wait and hides the hint.
            if (side != _silentSide)
            {
                _silentSide = side;
                _lopsidedSince = DateTime.UtcNow;
                MonoHint.IsVisible = false;
                return;
            }

            if (side is not int s || DateTime.UtcNow - _lopsidedSince <= TimeSpan.FromSeconds(3))
            {
                return;
            }

            // Inputs are shown counting from 1: with first channel 0 and the right side silent (s
            // = 1), mic is input 1 and the silent one is input 2.
            int mic = _settings.FirstChannel + 1 + (1 - s);
            int played = _settings.FirstChannel + 1 + s;

            MonoHintText.Text = $"Only input {mic} has sound; input {played} is silent. A mono mic or instrument recorded in stereo plays in one ear.";

            MonoButton.Content = $"RECORD INPUT {mic} IN MONO";
            // The channel can't be changed while recording, so the offer is shown but disabled.
            MonoButton.IsEnabled = _recorder?.IsRecording != true;

            MonoHint.IsVisible = true;
        }

        private async void OnUseMono(object sender, RoutedEventArgs e)
        {
            if (_silentSide is not int s || _recorder?.IsRecording == true)
            {
                return;
            }

            MonoHint.IsVisible = false;
            // Channel numbers here count from 0, so the input with sound is the first channel plus
            // 1 − s.
            await UseChannelsAsync(_settings.FirstChannel + (1 - s), 1, false);
        }

        private SongIdentifier? MakeIdentifier()
        {
            // Without a complete key there is nothing to ask with, so no identifier is made.
            return _settings.IdentifySongs && _key is { IsComplete: true }
                ? new SongIdentifier(Http, _key)
                : null;
        }
    }
}
