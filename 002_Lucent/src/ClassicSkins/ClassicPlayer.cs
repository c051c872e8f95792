/*
 * Renders a classic-skin main player window into a 275-pixel-wide buffer and turns pointer input
 * into commands and slider events. The host sets the public state properties. It then calls Tick
 * with elapsed time to advance the title scroll and bar meter, and Render to repaint Pixels from
 * the skin's sprite sheets. PointerDown, PointerMove and PointerUp share _pressed, _pressedInside
 * and _dragValue, and Render reads these so that pressed buttons, drag readouts and the seek thumb
 * follow the pointer. Button commands fire on release, volume and balance change on every move of
 * their drag, and a seek is reported only on release.
 */
using Lucent.Settings;
using Lucent.Visualizer;
using System;
using System.Linq;

namespace Lucent.ClassicSkins;

/// <summary>The complete Winamp main window, with the active classic skin.</summary>
public sealed class ClassicPlayer
{
    /// <summary>
    /// Draw and Plot clip every write to this width and to ClassicSprites.WindowHeight rows.
    /// </summary>
    private const int Width = 275;
    /// <summary>
    /// Tick reads 13 analyzer values per bar, so the 19 bars use the first 247 entries of
    /// TextureData.
    /// </summary>
    private const int BarCount = 19;
    /// <summary>
    /// Seconds per title scroll step; each step moves the text by one glyph width.
    /// </summary>
    private const double ScrollStep = 0.15;

    /// <summary>
    /// The shaded strip backgrounds are cut from the titlebar sheet at the full window width; the
    /// active one is used while IsActive is set.
    /// </summary>
    private static readonly Sprite ShadeBackground = new("titlebar", 27, 42, Width, 14);
    private static readonly Sprite ShadeBackgroundActive = new("titlebar", 27, 29, Width, 14);
    /// <summary>
    /// These up and down sprites replace the shade button only while the window is shaded.
    /// </summary>
    private static readonly Sprite Unshade = new("titlebar", 0, 27, 9, 9);
    private static readonly Sprite UnshadeDown = new("titlebar", 9, 27, 9, 9);

    /// <summary>
    /// Created from the capture given to the constructor; Tick updates it only when the meter mode
    /// is not Off.
    /// </summary>
    private readonly AudioAnalyzer _analyzer;
    private ClassicSkin _skin;
    /// <summary>
    /// Accumulated Tick time, used only for the paused blink of the time digits.
    /// </summary>
    private double _clock;
    /// <summary>
    /// Seconds not yet spent on a scroll step; DrawText resets _scroll to 0 when the title changes.
    /// </summary>
    private double _scrollTimer;
    private int _scroll;

    /// <summary>
    /// Set by PointerDown to the control under the pointer, or None, and kept until PointerUp
    /// clears it.
    /// </summary>
    private Control _pressed;
    /// <summary>
    /// Tracks whether the pointer is still over the pressed button; sliders ignore it and count as
    /// down for the whole drag.
    /// </summary>
    private bool _pressedInside;
    /// <summary>
    /// The seek drag position as a 0..1 fraction of Duration; it is kept after release so PointerUp
    /// can report it.
    /// </summary>
    private double _dragValue;

    /// <summary>
    /// Meter state per bar, each in 0..1: the current height, the peak marker, and the seconds left
    /// before the peak starts to fall.
    /// </summary>
    private readonly float[] _bars = new float[BarCount];
    private readonly float[] _peaks = new float[BarCount];
    private readonly float[] _peakHold = new float[BarCount];

    /// <summary>
    /// Holds the last scrolling text seen by DrawText, so a new title restarts its scroll from the
    /// beginning.
    /// </summary>
    private string _shownTitle = string.Empty;

    public ClassicPlayer(ClassicSkin skin, Lucent.Audio.AudioCapture capture)
    {
        _skin = skin;
        _analyzer = new AudioAnalyzer(capture);
    }

    /// <summary>The frame to upload.</summary>
    public uint[] Pixels { get; } = new uint[Width * ClassicSprites.WindowHeight];

    /// <summary>
    /// A new skin shows on the next Render; Pixels keeps the old look until then.
    /// </summary>
    public ClassicSkin Skin { get => _skin; set => _skin = value; }

    /// <summary>The window is 116 pixels tall, or 14 when shaded.</summary>
    public int Height => IsShaded ? 14 : ClassicSprites.WindowHeight;

    /// <summary>
    /// Render reads these each frame and never changes them; only Volume and Balance are also
    /// written, by their slider drags.
    /// </summary>
    public ClassicPlayState PlayState { get; set; }
    public TimeSpan Position { get; set; }
    public TimeSpan Duration { get; set; }
    public bool ShowRemaining { get; set; }
    public int Kbps { get; set; }
    public int SampleRate { get; set; }
    public int Channels { get; set; }
    public string Title { get; set; } = string.Empty;
    public double Volume { get; set; }
    public double Balance { get; set; }
    public bool CanSeek { get; set; }
    public bool Shuffle { get; set; }
    public bool Repeat { get; set; }
    public bool EqualizerOpen { get; set; }
    public bool PlaylistOpen { get; set; }
    public bool AlwaysOnTop { get; set; }
    public bool DoubleSize { get; set; }
    public bool IsShaded { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Off skips the analyzer update in Tick and leaves only the grid in the meter area.
    /// </summary>
    public MeterMode Visualizer { get; set; }

    /// <summary>
    /// Raised on release over the same button that was pressed, or for a double click on the title
    /// bar.
    /// </summary>
    public event Action<ClassicCommand>? Command;
    /// <summary>
    /// SeekRequested receives the 0..1 fraction on release, while the volume and balance events
    /// fire on every move of their drags.
    /// </summary>
    public event Action<double>? SeekRequested;
    public event Action<double>? VolumeChanged;
    public event Action<double>? BalanceChanged;

    /// <summary>The main window rendered once, for the skin gallery.</summary>
    public static uint[] Preview(ClassicSkin skin)
    {
        // Builds a throwaway player with its own capture, the meter off and the skin name as
        // title, and renders one frame of it.
        var player = new ClassicPlayer(skin, new Lucent.Audio.AudioCapture())
        {
            Visualizer = MeterMode.Off,
            Volume = 0.8,
            Title = skin.Name,
        };
        player.Render();
        return player.Pixels;
    }

    // ---------------------------------------------------------------- animation

    public void Tick(double seconds)
    {
        // The clamp keeps a long stall or a negative step from jumping the scroll or draining the
        // meter in one frame.
        seconds = Math.Clamp(seconds, 0, 0.1);
        _clock += seconds;

        // The title scrolls a character every 150 milliseconds, the original timer.
        _scrollTimer += seconds;
        // Whole steps are spent from the accumulator. Because a step is at most 0.1 s and the
        // leftover stays below 0.15 s, at most one scroll step happens per call.
        while (_scrollTimer >= ScrollStep)
        {
            _scrollTimer -= ScrollStep;
            _scroll += ClassicSprites.GlyphWidth;
        }

        if (Visualizer == MeterMode.Off)
            return;

        // The spectrum is read here from index 0, while DrawVisualizer reads a waveform from index
        // 256 of the same data.
        _analyzer.Update((float)seconds);
        var texture = _analyzer.TextureData;
        int columns = 13;

        for (int bar = 0; bar < BarCount; bar++)
        {
            // Each bar is the strongest of the bands under it.
            float peak = 0;
            for (int i = 0; i < columns; i++)
                peak = Math.Max(peak, texture[bar * columns + i]);
            // Example of the fall: a bar at 1.0 with 0.05 s frames drops 0.11 per frame, but never
            // below the current band peak.
            peak = Math.Clamp(peak, 0f, 1f);

            // Bars attack instantly and fall steadily, as the original did each frame.
            _bars[bar] = peak > _bars[bar]
                ? peak
                : Math.Max(peak, _bars[bar] - (float)seconds * 2.2f);

            // The peak marker rises with the bar and then holds for 0.35 s. After that it falls
            // 0.9 per second, never below the bar, so from 0.8 with 0.05 s frames it sinks 0.045
            // per frame.
            if (_bars[bar] >= _peaks[bar])
            {
                _peaks[bar] = _bars[bar];
                _peakHold[bar] = 0.35f;
            }
            else if ((_peakHold[bar] -= (float)seconds) < 0)
            {
                _peaks[bar] = Math.Max(_bars[bar], _peaks[bar] - (float)seconds * 0.9f);
            }
        }
    }

    // ------------------------------------------------------------------- drawing

    public void Render()
    {
        // Shaded mode repaints only the strip. The rest of Pixels keeps what the last full render
        // left, and Height tells the host to show 14 rows.
        if (IsShaded)
        {
            RenderShade();
            return;
        }

        // Later draws overwrite earlier ones, so the background goes first and the title bar,
        // buttons and readouts go on top.
        Draw(ClassicSprites.Main, 0, 0);
        Draw(IsActive ? ClassicSprites.TitleBarActive : ClassicSprites.TitleBar, 0, 0);

        DrawButton(ClassicSprites.OptionsButton, Control.Options);
        DrawButton(ClassicSprites.MinimizeButton, Control.Minimize);
        DrawButton(ClassicSprites.ShadeButton, Control.Shade);
        DrawButton(ClassicSprites.CloseButton, Control.Close);

        // The clutter bar latches its toggles, so those draw down instead.
        Draw(ClassicSprites.ClutterBar, ClassicSprites.ClutterBarX, ClassicSprites.ClutterBarY);
        for (int i = 0; i < ClassicSprites.ClutterButtons.Length; i++)
        {
            // Clutter controls follow ClutterO in enum order, so index i matches
            // ClutterButtons[i], whose middle item is the height HitTest uses.
            Control control = Control.ClutterO + i;
            bool latched = control switch
            {
                Control.ClutterA => AlwaysOnTop,
                Control.ClutterD => DoubleSize,
                _ => false,
            };

            // Only the down sprite is drawn here; the up look comes from the clutter bar image
            // drawn just before.
            if (IsDown(control) || latched)
            {
                var (offset, _, down) = ClassicSprites.ClutterButtons[i];
                Draw(down, ClassicSprites.ClutterBarX, ClassicSprites.ClutterBarY + offset);
            }
        }

        DrawPlayState();
        DrawTime();
        DrawMonoStereo();

        // The title line scrolls when it is too long to fit.
        DrawText(TitleText(), ClassicSprites.TitleX, ClassicSprites.TitleY, ClassicSprites.TitleWidth, scroll: true);

        // The rate readouts show while playing or paused, or while stopped once a bitrate above
        // zero is known.
        if (PlayState != ClassicPlayState.Stopped || Kbps > 0)
        {
            // With right alignment, text narrower than its cell is padded with spaces on the left,
            // and wider text keeps its rightmost characters.
            DrawText(KbpsText(), ClassicSprites.KbpsX, ClassicSprites.RateY, 15, rightAlign: true);
            DrawText(KhzText(), ClassicSprites.KhzX, ClassicSprites.RateY, 10, rightAlign: true);
        }

        DrawVisualizer();
        DrawSliders();

        // Transport entries map to Previous through Eject by enum order.
        for (int i = 0; i < ClassicSprites.Transport.Length; i++)
            DrawButton(ClassicSprites.Transport[i], Control.Previous + i);

        DrawToggle(ClassicSprites.Shuffle, Shuffle, Control.Shuffle);
        DrawToggle(ClassicSprites.Repeat, Repeat, Control.Repeat);
        DrawToggle(ClassicSprites.Equalizer, EqualizerOpen, Control.Equalizer);
        DrawToggle(ClassicSprites.Playlist, PlaylistOpen, Control.Playlist);
    }

    private void RenderShade()
    {
        // The shaded view draws the strip, the four title buttons with shade swapped for unshade,
        // and the time while not stopped.
        Draw(IsActive ? ShadeBackgroundActive : ShadeBackground, 0, 0);

        DrawButton(ClassicSprites.OptionsButton, Control.Options);
        DrawButton(ClassicSprites.MinimizeButton, Control.Minimize);
        // Builds a new button tuple that places the unshade sprites at the shade button's
        // position.
        DrawButton(new(Unshade, UnshadeDown, ClassicSprites.ShadeButton.X,
            ClassicSprites.ShadeButton.Y), Control.Shade);
        DrawButton(ClassicSprites.CloseButton, Control.Close);

        // The 30-pixel cell at x=125 fits six 5-pixel glyphs, matching ShadeTime's sign, two
        // minute places, colon and two second digits.
        if (PlayState != ClassicPlayState.Stopped)
            DrawText(ShadeTime(), 125, 4, 30);
    }

    private void DrawPlayState()
    {
        // Playing also draws the Working sprite; any state other than Playing or Paused shows
        // Stopped.
        switch (PlayState)
        {
            case ClassicPlayState.Playing:
                Draw(ClassicSprites.Working, ClassicSprites.WorkingX, ClassicSprites.PlayStateY);
                Draw(ClassicSprites.Playing, ClassicSprites.PlayStateX, ClassicSprites.PlayStateY);
                break;
            case ClassicPlayState.Paused:
                Draw(ClassicSprites.Paused, ClassicSprites.PlayStateX, ClassicSprites.PlayStateY);
                break;
            default:
                Draw(ClassicSprites.Stopped, ClassicSprites.PlayStateX, ClassicSprites.PlayStateY);
                break;
        }
    }

    private void DrawTime()
    {
        // When stopped no digits are drawn, so the digit area shows the main background.
        if (PlayState == ClassicPlayState.Stopped)
            return;

        // The digits flash when paused, on a half second blink.
        if (PlayState == ClassicPlayState.Paused && (_clock % 1) >= 0.5)
            return;

        // Skins with extended numbers take the minus sign from the digit row instead of its own Y
        // position.
        bool extended = _skin.UsesExtendedNumbers;
        // While the seek thumb is dragged, the readout previews the drag position instead of the
        // playing position.
        var (remaining, minutes, seconds) = TimeParts(_pressed == Control.Seek ? DragPosition : Position);

        if (remaining)
            Draw(extended ? ClassicSprites.MinusExtended : ClassicSprites.Minus, ClassicSprites.MinusX,
                extended ? ClassicSprites.DigitY : ClassicSprites.MinusY);

        // TimeParts caps minutes at 99, so every digit stays in 0..9.
        int[] digits =
        [
            minutes / 10,
            minutes % 10,
            seconds / 10,
            seconds % 10,
        ];

        for (int i = 0; i < 4; i++)
            Draw(ClassicSprites.Digit(digits[i], extended), ClassicSprites.DigitX[i], ClassicSprites.DigitY);
    }

    /// <summary>
    /// Remaining mode needs a known duration, and the shown time is floored to whole seconds and
    /// never goes below zero. Example: with Duration 4:10 and Position 1:05.7, 184.3 s remain,
    /// which shows as 3 minutes 4 seconds.
    /// </summary>
    private (bool Remaining, int Minutes, int Seconds) TimeParts(TimeSpan position)
    {
        bool remaining = ShowRemaining && Duration > TimeSpan.Zero;
        TimeSpan shown = remaining ? Duration - position : position;
        int total = Math.Max(0, (int)shown.TotalSeconds);
        return (remaining, Math.Min(99, total / 60), total % 60);
    }

    /// <summary>The shaded time readout, with minutes and seconds side by side.</summary>
    private string ShadeTime()
    {
        var (remaining, minutes, seconds) = TimeParts(Position);
        return (remaining ? "-" : " ") + string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{minutes,2}:{seconds:00}");
    }

    private void DrawMonoStereo()
    {
        // Both indicators stay unlit when stopped; two or more channels light stereo, exactly one
        // lights mono, and zero lights neither.
        bool playing = PlayState != ClassicPlayState.Stopped;
        Draw(playing && Channels >= 2 ? ClassicSprites.StereoOn : ClassicSprites.Stereo, ClassicSprites.StereoX, ClassicSprites.MonoStereoY);
        Draw(playing && Channels == 1 ? ClassicSprites.MonoOn : ClassicSprites.Mono, ClassicSprites.MonoX, ClassicSprites.MonoStereoY);
    }

    /// <summary>
    /// During a drag the title line becomes a readout. Seek falls back to Title when Duration is
    /// unknown, and a balance under 1% reads Center, while -0.25 reads "Balance: 25% Left".
    /// </summary>
    private string TitleText() => _pressed switch
    {
        Control.Seek when Duration > TimeSpan.Zero =>
            string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"Seek to: {Clock(DragPosition)}/{Clock(Duration)} ({_dragValue * 100:0}%)"),
        Control.Volume => string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"Volume: {Volume * 100:0}%"),
        Control.Balance when Math.Abs(Balance) >= 0.01 =>
            string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"Balance: {Math.Abs(Balance) * 100:0}% {(Balance < 0 ? "Left" : "Right")}"),
        Control.Balance => "Balance: Center",
        _ => Title,
    };

    /// <summary>
    /// Minutes are not capped here, so 75 minutes and 3 seconds prints 75:03.
    /// </summary>
    private static string Clock(TimeSpan time) =>
        string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{(int)time.TotalMinutes}:{time.Seconds:00}");

    private string KbpsText()
    {
        // Examples: 128 prints as is, and 1411 gives 1k4. 12500 gives 9k5, because the thousands
        // place stops at 9.
        return Kbps switch
        {
            <= 0 => string.Empty,
            < 1000 => Kbps.ToString(System.Globalization.CultureInfo.InvariantCulture),

            // A thousand and more shows as thousands, a k and the hundreds, as 1k4,
            // which keeps the whole figure inside its small cell.
            _ => string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{Math.Min(9, Kbps / 1000)}k{(Kbps % 1000) / 100}"),
        };
    }

    private string KhzText()
    {
        // Rounds to whole kilohertz: 44100 gives 44 and 22050 gives 22, while 100 or more shows HI
        // and zero shows nothing.
        int khz = (int)Math.Round(SampleRate / 1000.0);
        return khz switch
        {
            <= 0 => string.Empty,
            < 100 => khz.ToString(System.Globalization.CultureInfo.InvariantCulture),
            _ => "HI",
        };
    }

    private void DrawVisualizer()
    {
        // Colour slots used: 0 and 1 for the grid, 2 plus the row for bar pixels, slots just below
        // 23 for the scope, and 23 for peak markers.
        var colors = _skin.VisColors;
        const int left = ClassicSprites.VisX;
        const int top = ClassicSprites.VisY;

        // Black backing, with the faint grid every other pixel, as the original had.
        for (int row = 0; row < ClassicSprites.VisHeight; row++)
            for (int column = 0; column < ClassicSprites.VisWidth; column++)
                Plot(left + column, top + row,
                    column % 2 == 1 && row % 2 == 1 ? colors[1] : colors[0]);

        // Any other mode, Off included, leaves only the grid.
        switch (Visualizer)
        {
            case MeterMode.Bars:
                // Each band is three wide with a one pixel gap, 19 in all.
                for (int bar = 0; bar < BarCount; bar++)
                {
                    // Bars light from the bottom up, and each pixel's colour depends on its row,
                    // so every bar shares the same gradient.
                    int lit = (int)Math.Round(_bars[bar] * ClassicSprites.VisHeight);
                    for (int row = ClassicSprites.VisHeight - lit; row < ClassicSprites.VisHeight; row++)
                        for (int x = 0; x < 3; x++)
                            Plot(left + bar * 4 + x, top + row, colors[2 + row]);

                    // The marker sits one row above the top of a bar of the same height, clamped
                    // into rows 0..15.
                    int peak = (int)Math.Round(_peaks[bar] * ClassicSprites.VisHeight);
                    if (peak > 0)
                    {
                        int row = Math.Clamp(ClassicSprites.VisHeight - peak - 1, 0, 15);
                        for (int x = 0; x < 3; x++)
                            Plot(left + bar * 4 + x, top + row, colors[23]);
                    }
                }
                break;

            case MeterMode.Scope:
                // The waveform, drawn as a vertical line between successive samples
                // so the trace stays continuous at this resolution.
                var waveform = _analyzer.TextureData.AsSpan(256);
                int previous = -1;
                for (int column = 0; column < ClassicSprites.VisWidth; column++)
                {
                    // Integer scaling spreads the samples over the columns: the first column takes
                    // the first sample and the last column takes the last.
                    float sample = waveform[column * (waveform.Length - 1) / (ClassicSprites.VisWidth - 1)];
                    // A sample of +1 maps to the top row and -1 to the bottom, while 0 lands on
                    // row 8 because Math.Round rounds 7.5 to even.
                    int row = Math.Clamp((int)Math.Round(7.5 - sample * 8), 0, 15);
                    // The first column plots a single point; each later column fills from the
                    // previous row to this one.
                    int from = previous < 0 ? row : Math.Min(previous, row);
                    int to = previous < 0 ? row : Math.Max(previous, row);
                    for (int fill = from; fill <= to; fill++)
                    {
                        // Brighter near the middle, as the original fades by distance.
                        int distance = Math.Min(4, (int)(Math.Abs(fill - 7.5) / 2));
                        // Rows 7 and 8 use slot 22, and the edge rows 0 and 15 get distance 3 and
                        // use slot 19.
                        Plot(left + column, top + fill, colors[22 - distance]);
                    }
                    previous = row;
                }
                break;
        }
    }

    private void DrawSliders()
    {
        // The seek bar and thumb appear only when seeking is allowed; while dragging, the thumb
        // shows the drag value.
        if (CanSeek)
        {
            Draw(ClassicSprites.SeekBar, ClassicSprites.SeekX, ClassicSprites.SeekY);
            double value = _pressed == Control.Seek
                ? _dragValue
                : Duration > TimeSpan.Zero
                    ? Math.Clamp(Position / Duration, 0, 1)
                    : 0;
            // The thumb's x runs from SeekX at 0 to SeekX plus the bar width minus the thumb width
            // at 1.
            int travel = ClassicSprites.SeekBar.Width - ClassicSprites.SeekThumb.Width;
            Draw(IsDown(Control.Seek) ? ClassicSprites.SeekThumbDown : ClassicSprites.SeekThumb,
                ClassicSprites.SeekX + (int)Math.Round(value * travel), ClassicSprites.SeekY);
        }

        // Volume, with 28 frames across its 68 pixel travel.
        double volume = Math.Clamp(Volume, 0, 1);
        // Frame index 0..27: volume 0.5 gives 13.5, which Math.Round takes to 14.
        Draw(ClassicSprites.VolumeFrame((int)Math.Round(volume * 27)), ClassicSprites.VolumeX, ClassicSprites.VolumeY);
        // The thumb's y is the fixed 58, not VolumeY.
        Draw(IsDown(Control.Volume) ? ClassicSprites.VolumeThumbDown : ClassicSprites.VolumeThumb,
            ClassicSprites.VolumeX + (int)Math.Round(volume * (ClassicSprites.VolumeWidth - ClassicSprites.ThumbWidth)), 58);

        // Balance, with 28 frames across 38 pixels, half of them per side.
        double balance = Math.Clamp(Balance, -1, 1);
        // The frame depends only on magnitude, so 0.5 left and 0.5 right share a frame. The thumb
        // maps -1..1 across its travel, with 0 at the middle.
        Draw(ClassicSprites.BalanceFrame((int)Math.Round(Math.Abs(balance) * 27)), ClassicSprites.BalanceX, ClassicSprites.BalanceY);
        Draw(IsDown(Control.Balance) ? ClassicSprites.BalanceThumbDown : ClassicSprites.BalanceThumb,
            ClassicSprites.BalanceX + (int)Math.Round((balance + 1) / 2 * (ClassicSprites.BalanceWidth - ClassicSprites.ThumbWidth)), 58);
    }

    private void DrawButton((Sprite Up, Sprite Down, int X, int Y) button, Control control)
    {
        // The down sprite shows only while IsDown holds, so a button released or dragged off
        // redraws as up.
        Draw(IsDown(control) ? button.Down : button.Up, button.X, button.Y);
    }

    private void DrawToggle(ClassicSprites.Toggle toggle, bool on, Control control)
    {
        bool pressed = IsDown(control);
        // Picks one of four looks: on or off, each either pressed or not.
        Draw(on ? (pressed ? toggle.OnDown : toggle.On) : (pressed ? toggle.OffDown : toggle.Off),
            toggle.X, toggle.Y);
    }

    // ------------------------------------------------------------------ drawing

    /// <summary>Draws text with the viewer's own glyphs from the text sheet.</summary>
    private void DrawText(string text, int left, int top, int width, bool scroll = false,
        bool rightAlign = false)
    {
        // Each glyph is 5 pixels wide and 6 tall in the text sheet; the text is passed through
        // SkinCanvas.Simplify first.
        text = SkinCanvas.Simplify(text);
        int natural = text.Length * 5;

        // Scrolling runs from right to left with a gap before the text wraps round.
        int offset = 0;
        // Only text wider than its cell scrolls; shorter text is drawn from the left edge unless
        // rightAlign is set.
        if (scroll && natural > width)
        {
            // A new line starts again from its beginning.
            if (!string.Equals(text, _shownTitle, StringComparison.Ordinal))
            {
                _shownTitle = text;
                _scroll = 0;
            }

            // The gap is appended and the whole is doubled, so a window starting anywhere in the
            // first copy reads on into the second. Example: 40 characters plus the 7-character gap
            // is 235 pixels, and _scroll 240 gives offset 5.
            text += "  ***  ";
            natural = text.Length * 5;
            offset = _scroll % natural;
            text += text;
        }
        else if (rightAlign)
        {
            // A negative offset pads the left with spaces.
            offset = natural - width;
        }

        var sheet = _skin.Sheet("text");
        // Characters with no glyph draw as a space.
        var fallback = ClassicSprites.Glyph(' ')!.Value;

        for (int column = 0; column < width; column++)
        {
            int sample = column + offset;
            char glyph = sample >= 0 && sample / 5 < text.Length
                ? text[sample / 5] : ' ';
            var (row, cell) = ClassicSprites.Glyph(glyph) ?? fallback;
            // Picks the column within the glyph cell; the double modulo keeps it in 0..4 even for
            // negative samples.
            int sourceColumn = cell * 5 + (sample % 5 + 5) % 5;

            for (int i = 0; i < 6; i++)
            {
                // Pixels that fall outside a missing or too-small sheet are skipped and keep what
                // was drawn before.
                if (sheet is null || sourceColumn >= sheet.Width || row * 6 + i >= sheet.Height)
                    continue;

                Plot(left + column, top + i, sheet[sourceColumn, row * 6 + i]);
            }
        }
    }

    /// <summary>
    /// Copies a sprite's rectangle from its named sheet, cut to the sheet's edges and clipped to
    /// the window, with no blending. A missing sheet draws nothing.
    /// </summary>
    private void Draw(Sprite sprite, int left, int top)
    {
        var sheet = _skin.Sheet(sprite.Sheet);
        if (sheet is null)
            return;

        int width = Math.Min(sprite.Width, sheet.Width - sprite.X);
        int height = Math.Min(sprite.Height, sheet.Height - sprite.Y);

        for (int row = 0; row < height; row++)
        {
            int y = top + row;
            if (y < 0 || y >= ClassicSprites.WindowHeight)
                continue;

            for (int column = 0; column < width; column++)
            {
                int x = left + column;
                if (x < 0 || x >= Width)
                    continue;

                Pixels[y * Width + x] = sheet.Pixels[(sprite.Y + row) * sheet.Width + sprite.X + column];
            }
        }
    }

    private void Plot(int x, int y, uint colour)
    {
        if (x < 0 || x >= Width || y < 0 || y >= ClassicSprites.WindowHeight)
            return;
        // Plotted colours are forced fully opaque by setting the top byte.
        Pixels[y * Width + x] = 0xFF000000 | colour;
    }

    /// <summary>
    /// A button looks down only while the pointer stays over it, and the three sliders look down
    /// for the whole drag.
    /// </summary>
    private bool IsDown(Control control) =>
        _pressed == control && (_pressedInside
            || control is Control.Volume or Control.Balance or Control.Seek);

    /// <summary>
    /// Converts the 0..1 drag fraction into a time within Duration.
    /// </summary>
    private TimeSpan DragPosition => Duration * _dragValue;

    // -------------------------------------------------------------------- input

    /// <param name="clicks">
    /// The running click count, so a double click on the title bar shades the
    /// window.
    /// </param>
    public bool PointerDown(double x, double y, int clicks = 1)
    {
        // Returns true when the press lands on no control and false when a control takes it. A
        // second click there above row 14 requests Shade.
        _pressed = HitTest(x, y);
        _pressedInside = true;

        if (_pressed == Control.None)
        {
            if (clicks == 2 && y < 14)
                Command?.Invoke(ClassicCommand.Shade);
            return true;
        }

        // The three sliders follow the pointer straight away.
        if (_pressed is Control.Volume or Control.Balance or Control.Seek)
            PointerMove(x, y);

        return false;
    }

    public void PointerMove(double x, double y)
    {
        // Moves before any press, or after release, do nothing.
        if (_pressed == Control.None)
            return;

        switch (_pressed)
        {
            case Control.Seek:
                int travel = ClassicSprites.SeekBar.Width - ClassicSprites.SeekThumb.Width;
                // Centres the thumb on the pointer: a pointer at SeekX plus half the thumb width
                // gives 0.
                _dragValue = Math.Clamp((x - ClassicSprites.SeekX - ClassicSprites.SeekThumb.Width / 2.0) / travel,
                    0, 1);
                break;

            case Control.Volume:
                // Uses the same centring, with 7 pixels taken as half the thumb.
                Volume = Math.Clamp((x - ClassicSprites.VolumeX - 7) / (ClassicSprites.VolumeWidth - ClassicSprites.ThumbWidth), 0, 1);
                VolumeChanged?.Invoke(Volume);
                break;

            case Control.Balance:
                // The original snaps back to the middle near its centre.
                double value = Math.Clamp((x - ClassicSprites.BalanceX - 7) / (ClassicSprites.BalanceWidth - ClassicSprites.ThumbWidth), 0, 1) * 2 - 1;
                // Values within 0.12 of the centre snap to 0, so a raw 0.55 gives 0.1 and then 0.
                Balance = Math.Abs(value) < 0.12 ? 0 : value;
                BalanceChanged?.Invoke(Balance);
                break;

            default:
                // For buttons, only whether the pointer is still over the pressed control is
                // tracked.
                _pressedInside = HitTest(x, y) == _pressed;
                break;
        }
    }

    public void PointerUp(double x, double y)
    {
        // The pressed control is saved before it is cleared; the final move updates the drag
        // value, volume or balance to the release point.
        Control pressed = _pressed;
        PointerMove(x, y);
        bool inside = _pressedInside;
        _pressed = Control.None;

        // A seek is reported even when released off the bar, since the drag value is clamped to
        // 0..1.
        if (pressed == Control.Seek)
        {
            SeekRequested?.Invoke(_dragValue);
            return;
        }

        // Buttons act on release over them, so dragging off cancels the press.
        if (inside && CommandFor(pressed) is { } command)
            Command?.Invoke(command);
    }

    /// <summary>
    /// Sliders and None map to null, so their release raises no command; Options and ClutterO both
    /// open the menu.
    /// </summary>
    private static ClassicCommand? CommandFor(Control control) => control switch
    {
        Control.Options => ClassicCommand.Menu,
        Control.Minimize => ClassicCommand.Minimize,
        Control.Shade => ClassicCommand.Shade,
        Control.Close => ClassicCommand.Close,
        Control.ClutterO => ClassicCommand.Menu,
        Control.ClutterA => ClassicCommand.AlwaysOnTop,
        Control.ClutterI => ClassicCommand.TrackInfo,
        Control.ClutterD => ClassicCommand.DoubleSize,
        Control.ClutterV => ClassicCommand.Visuals,
        Control.Previous => ClassicCommand.Previous,
        Control.Play => ClassicCommand.Play,
        Control.Pause => ClassicCommand.Pause,
        Control.Stop => ClassicCommand.Stop,
        Control.Next => ClassicCommand.Next,
        Control.Eject => ClassicCommand.Open,
        Control.Shuffle => ClassicCommand.Shuffle,
        Control.Repeat => ClassicCommand.Repeat,
        Control.Equalizer => ClassicCommand.Equalizer,
        Control.Playlist => ClassicCommand.Playlist,
        Control.Time => ClassicCommand.ToggleTimeMode,
        Control.Vis => ClassicCommand.CycleVisualizer,
        _ => null,
    };

    /// <summary>
    /// The first match wins. The title buttons are tested first and also work when shaded, and
    /// every other control is tested only unshaded.
    /// </summary>
    private Control HitTest(double x, double y)
    {
        if (Inside(x, y, ClassicSprites.OptionsButton.X, ClassicSprites.OptionsButton.Y, 9, 9))
            return Control.Options;
        if (Inside(x, y, ClassicSprites.MinimizeButton.X, ClassicSprites.MinimizeButton.Y, 9, 9))
            return Control.Minimize;
        if (Inside(x, y, ClassicSprites.ShadeButton.X, ClassicSprites.ShadeButton.Y, 9, 9))
            return Control.Shade;
        if (Inside(x, y, ClassicSprites.CloseButton.X, ClassicSprites.CloseButton.Y, 9, 9))
            return Control.Close;

        // When shaded, anything outside the four title buttons is None, which lets a double click
        // on the strip request Shade.
        if (IsShaded)
            return Control.None;

        // The clutter bar's toggles.
        for (int i = 0; i < ClassicSprites.ClutterButtons.Length; i++)
        {
            var (offset, height, _) = ClassicSprites.ClutterButtons[i];
            if (Inside(x, y, ClassicSprites.ClutterBarX, ClassicSprites.ClutterBarY + offset, 8, height))
                return Control.ClutterO + i;
        }

        for (int i = 0; i < ClassicSprites.Transport.Length; i++)
        {
            var (up, _, left, top) = ClassicSprites.Transport[i];
            if (Inside(x, y, left, top, up.Width, up.Height))
                return Control.Previous + i;
        }

        foreach (var (toggle, control) in new[]
        {
            (ClassicSprites.Shuffle, Control.Shuffle),
            (ClassicSprites.Repeat, Control.Repeat),
            (ClassicSprites.Equalizer, Control.Equalizer),
            (ClassicSprites.Playlist, Control.Playlist),
        })
        {
            if (Inside(x, y, toggle.X, toggle.Y, toggle.Off.Width, toggle.Off.Height))
                return control;
        }

        if (CanSeek && Inside(x, y, ClassicSprites.SeekX, ClassicSprites.SeekY, ClassicSprites.SeekBar.Width, ClassicSprites.SeekBar.Height))
            return Control.Seek;
        if (Inside(x, y, ClassicSprites.VolumeX, ClassicSprites.VolumeY, ClassicSprites.VolumeWidth, ClassicSprites.SliderHeight))
            return Control.Volume;
        if (Inside(x, y, ClassicSprites.BalanceX, ClassicSprites.BalanceY, ClassicSprites.BalanceWidth, ClassicSprites.SliderHeight))
            return Control.Balance;

        // The time readout is a fixed 64 by 13 region, and a click there toggles the time mode.
        if (Inside(x, y, 36, 26, 64, 13))
            return Control.Time;
        if (Inside(x, y, ClassicSprites.VisX, ClassicSprites.VisY, ClassicSprites.VisWidth, ClassicSprites.VisHeight))
            return Control.Vis;

        return Control.None;
    }

    /// <summary>
    /// The rectangle is half-open: the left and top edges are inside, the right and bottom edges
    /// are not.
    /// </summary>
    private static bool Inside(double x, double y, int left, int top, int width, int height) =>
        x >= left && x < left + width && y >= top && y < top + height;

    /// <summary>
    /// Render and HitTest add indexes to ClutterO and Previous, so these groups must stay
    /// contiguous and in the order of their sprite tables.
    /// </summary>
    private enum Control
    {
        None, Options, Minimize, Shade, Close,
        ClutterO, ClutterA, ClutterI, ClutterD, ClutterV,
        Previous, Play, Pause, Stop, Next, Eject,
        Shuffle, Repeat, Equalizer, Playlist,
        Seek, Volume, Balance,
        Time, Vis,
    }
}
