/*
 * Draws the words of a semicolon-separated text over the frame, one word at a time, with glyphs
 * from RenderFont. Load reads the settings and the font's height and weight, then calls Restart.
 * Each Render steps the word on a frame timer or on beats, optionally putting a blank between
 * words. It then places the text by alignment or at random, renders it into a private buffer only
 * when something it depends on has changed, and blends the buffer's non-empty pixels in the drawn
 * rows into the frame. GetWord fills register placeholders through FormatNumber.
 */
using System.Globalization;
using System.Text;

namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Text. Draws the preset's words in Lucent's own simple font rather than the Windows font the preset
/// chose. The song's position and length read as 0:00 and its title is left out, since presets are not
/// given them; register placeholders show the register's value.
/// </summary>
[AvsEffect(28)]
public sealed class RenderText(AvsShared shared) : AvsEffect(shared)
{
    /// <summary>
    /// Horizontal flags: DrawText tests right before centre, so a value with both bits
    /// right-aligns, and a value with neither bit left-aligns.
    /// </summary>
    private const int AlignCentre = 1;
    private const int AlignRight = 2;
    /// <summary>
    /// Vertical flags work the same way: bottom wins over middle, and neither bit puts the text at
    /// the top of the box.
    /// </summary>
    private const int AlignMiddle = 4;
    private const int AlignBottom = 8;
    /// <summary>
    /// Byte sizes of the two font records Load steps over; only the log-font record is read.
    /// </summary>
    private const int ChooseFontSize = 60;
    private const int LogFontSize = 60;
    /// <summary>
    /// Marks a transparent pixel in _buffer and seeds the old-value fields, so the first frame
    /// always counts as a change; drawn colours are masked to 24 bits, so they can never equal it.
    /// </summary>
    private const int Empty = -1;

    private int _blend;
    private int _blendAverage;
    private int _onBeat;
    private int _insertBlank;
    private int _randomPosition;
    private int _fontHeight;
    private int _fontWeight;
    private string? _text;
    private int _outline = 0;
    private int _outlineColour;
    private int _xShift = 0;
    private int _yShift = 0;
    private int _randomWord;
    private int _shadow = 0;
    private readonly StringBuilder _word = new();
    /// <summary>
    /// _currentWord indexes the semicolon-separated words; _oddEven flips between 0 and 1 at each
    /// step so blanks can alternate with words.
    /// </summary>
    private int _currentWord;
    private int _oddEven;
    /// <summary>
    /// _frames counts frames since the last step in timed mode; _beatFrames counts down the frames
    /// left in a beat-triggered display window.
    /// </summary>
    private int _frames;
    private int _beatFrames;
    /// <summary>
    /// What is drawn now: alignment flags, and shifts in percent of the frame, which random
    /// placement overrides.
    /// </summary>
    private int _shownHorizontal;
    private int _shownVertical;
    private int _shownXShift;
    private int _shownYShift;
    private bool _forceShift;
    /// <summary>
    /// The box the text is aligned within: the whole frame moved by the shown shift, in pixels.
    /// </summary>
    private int _left;
    private int _top;
    private int _right;
    private int _bottom;
    /// <summary>
    /// Frame size and dot scale that the box was last worked out for.
    /// </summary>
    private int _lastWidth;
    private int _lastHeight;
    private float _lastScale;
    /// <summary>
    /// Values the buffer was last drawn with; any mismatch in Render triggers a redraw.
    /// </summary>
    private int _oldHorizontal;
    private int _oldVertical;
    private int _oldXShift;
    private int _oldYShift;
    private bool _oldAdditive;
    private bool _oldAverage;
    private bool _oldShown;
    private bool _forceAlign = true;
    private bool _shiftInit = true;
    private bool _forceRedraw = true;
    private int _oldWord = Empty;
    private int _oldOutline = Empty;
    private int _oldShadow = Empty;
    private string _oldText = string.Empty;
    /// <summary>
    /// Row band, clamped to the frame, that holds the drawn glyphs; it is empty when top equals
    /// bottom.
    /// </summary>
    private int _drawnTop;
    private int _drawnBottom;
    /// <summary>
    /// Rendered text, one int per frame pixel and Empty where nothing was drawn; it is kept between
    /// frames and redrawn only on change.
    /// </summary>
    private int[] _buffer = [];
    private int _enabled = 1;
    private int _colour = 0xFFFFFF;
    private int _verticalAlign = AlignMiddle;
    private int _horizontalAlign = AlignCentre;
    private int _onBeatSpeed = 15;
    private int _normalSpeed = 15;
    private int _outlineSize = 1;

    public override void Load(AvsConfigReader config)
    {
        // Fields are read in the preset's stored order, so reordering these lines would misread
        // every later field.
        _enabled = config.ReadInt(_enabled);
        _colour = config.ReadInt(_colour);
        _blend = config.ReadInt(_blend);
        _blendAverage = config.ReadInt(_blendAverage);
        _onBeat = config.ReadInt(_onBeat);
        _insertBlank = config.ReadInt(_insertBlank);
        _randomPosition = config.ReadInt(_randomPosition);
        _verticalAlign = config.ReadInt(_verticalAlign);
        _horizontalAlign = config.ReadInt(_horizontalAlign);
        _onBeatSpeed = config.ReadInt(_onBeatSpeed);
        _normalSpeed = config.ReadInt(_normalSpeed);

        // A chosen-font record is skipped, then a log-font record of the same size gives the font's height
        // and weight; these are the only font fields read.
        if (config.Remaining >= ChooseFontSize)
        {
            config.Position += ChooseFontSize;
        }

        if (config.Remaining >= LogFontSize)
        {
            // The font fields are read from a slice, so the main reader moves only by the explicit
            // advance below: height from the record's start, weight from 16 bytes in.
            var font = config.Slice(config.Position, LogFontSize);
            _fontHeight = font.ReadInt(0);
            font.Position = 16;
            _fontWeight = font.ReadInt(0);
            config.Position += LogFontSize;
        }

        // An empty string is stored as null, which makes WordCount return 0 and GetWord return an
        // empty word.
        _text = config.ReadString() is { Length: > 0 } t ? t : null;
        _outline = config.ReadInt(_outline);
        _outlineColour = config.ReadInt(_outlineColour);
        _xShift = config.ReadInt(_xShift);
        _yShift = config.ReadInt(_yShift);
        _outlineSize = config.ReadInt(_outlineSize);
        _randomWord = config.ReadInt(_randomWord);
        _shadow = config.ReadInt(_shadow);
        // Restart resets the word, the blank toggle and both counters, and forces alignment, shift
        // and redraw, so a loaded preset begins on its first word.
        Restart();
        if (_text is not null)
        {
            Warn("Text is drawn in Lucent's own simple font rather than the Windows font the preset chose.");
        }
    }

    public override void Restart()
    {
        _forceAlign = true;
        _forceRedraw = true;
        _forceShift = true;
        _shiftInit = true;
        _currentWord = 0;
        _oddEven = 0;
        _frames = 0;
        _beatFrames = 0;
    }

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (_enabled == 0)
        {
            return 0;
        }

        int width = context.Width;
        int height = context.Height;
        bool isBeat = context.IsBeat;

        // The alignment and shift are taken afresh on the first frame after a restart.
        if (_forceAlign)
        {
            _forceAlign = false;
            _shownHorizontal = _horizontalAlign;
            _shownVertical = _verticalAlign;
        }

        if (_shiftInit)
        {
            _shiftInit = false;
            _shownXShift = _xShift;
            _shownYShift = _yShift;
        }

        // A step happens after _normalSpeed frames in timed mode, or in beat mode on a beat when
        // no beat window is running. This test must come before _frames is reset further down,
        // because that reset tests the same condition.
        if ((_onBeat == 0 && _frames >= _normalSpeed) || (_onBeat != 0 && isBeat && _beatFrames == 0))
        {
            // With blanks on, the word moves on only when _oddEven is 1, on the same step that
            // sets it to 0 and blanks the text; from a restart the sequence runs blank, word 0,
            // blank, word 1, and so on.
            if (_insertBlank == 0 || _oddEven % 2 != 0)
            {
                // There is one more word than there are semicolons; sequential order wraps to 0
                // after the last word, and a random pick may repeat the current word.
                int wordCount = WordCount() + 1;
                _currentWord = _randomWord != 0
                    ? Shared.Random.Next(wordCount)
                    : (_currentWord + 1) % wordCount;
            }

            _oddEven = (_oddEven + 1) % 2;
        }

        // The beat window opens only here, after the step test above has seen _beatFrames at 0;
        // Advance counts it back down.
        if (_onBeat != 0 && isBeat && _beatFrames == 0)
        {
            _beatFrames = _onBeatSpeed;
        }

        string text = GetWord(_currentWord);

        // While blanks are on, even toggle states show nothing.
        if (_insertBlank != 0 && _oddEven == 0)
        {
            text = string.Empty;
        }

        // The glyph height comes from the font, 16 pixels when left to its default, and the stroke swells
        // once the preset asks for a weight of 600 and over; the text is scaled with the backbuffer.
        int fontSize = _fontHeight == 0 ? 16 : Math.Abs(_fontHeight);
        // Worked: a default height gives 16, so at a dot scale of 1 scale is round(16 / 8) = 2,
        // and a weight of 700 gives bold = max(1, 2 / 3) = 1.
        int scale = Math.Max(1, (int)MathF.Round(fontSize * context.DotScale / 8f));
        int bold = _fontWeight >= 600 ? Math.Max(1, scale / 3) : 0;
        // Placement is redone on the same timed step, or on the first frame of a beat window,
        // where _beatFrames still equals _onBeatSpeed.
        if ((_onBeat == 0 && _frames >= _normalSpeed) || (_onBeat != 0 && isBeat && _beatFrames == _onBeatSpeed))
        {
            _frames = 0;
            // Random placement zeroes the alignment flags so the text sits at the box's top left,
            // then picks a shift within the space left over. For example, width 640 and text 160
            // wide give a fraction of 0.75, a shift of 0 to 74 percent and a left edge of at most
            // 473, so the text still fits. Text at least as wide as the frame keeps its previous
            // shift.
            if (_randomPosition != 0 && width != 0 && height != 0)
            {
                int textWidth = RenderFont.Width(text, scale, bold);
                int textHeight = RenderFont.Height(scale);
                _shownHorizontal = 0;
                if (textWidth < width)
                {
                    _shownXShift = RandomPercent((float)(width - textWidth) / width);
                }

                _shownVertical = 0;
                if (textHeight < height)
                {
                    _shownYShift = RandomPercent((float)(height - textHeight) / height);
                }

                // The new shift takes effect only through the box recalculation below.
                _forceShift = true;
            }
            else
            {
                _shownHorizontal = _horizontalAlign;
                _shownVertical = _verticalAlign;
                _shownXShift = _xShift;
                _shownYShift = _yShift;
            }
        }

        if (_lastWidth != width || _lastHeight != height || _forceShift || _lastScale != context.DotScale)
        {
            // The buffer is replaced only when the pixel count changes; DrawText refills it
            // anyway, because _forceRedraw is set here.
            if (_buffer.Length != width * height)
            {
                _buffer = new int[width * height];
            }

            _forceShift = false;
            _lastWidth = width;
            _lastHeight = height;
            _lastScale = context.DotScale;
            // The box is frame-sized and moved by the shift, so every alignment moves by the same
            // pixels; for example, shift 10 on width 640 gives left 64 and right 704.
            _left = (int)(_shownXShift * (float)width / 100);
            _right = width + _left;
            _top = (int)(_shownYShift * (float)height / 100);
            _bottom = height + _top;
            _forceRedraw = true;
        }

        // In beat mode the text is shown, and blends, only while the beat window is open.
        bool additive = _blend != 0 && (_onBeat == 0 || _beatFrames != 0);
        bool average = _blendAverage != 0 && (_onBeat == 0 || _beatFrames != 0);
        bool shown = _onBeat == 0 || _beatFrames != 0;

        // The buffer is redrawn only when one of the drawn-with values differs; otherwise last
        // frame's glyphs are blended again.
        if (_forceRedraw || _oldHorizontal != _shownHorizontal || _oldVertical != _shownVertical ||
            _oldWord != _currentWord || text != _oldText ||
            _oldAdditive != additive || _oldAverage != average || _oldShown != shown ||
            _oldOutline != _outline || _oldShadow != _shadow || _oldXShift != _shownXShift ||
            _oldYShift != _shownYShift)
        {
            _forceRedraw = false;
            _oldHorizontal = _shownHorizontal;
            _oldVertical = _shownVertical;
            _oldWord = _currentWord;
            _oldText = text;
            _oldAdditive = additive;
            _oldAverage = average;
            _oldShown = shown;
            _oldOutline = _outline;
            _oldShadow = _shadow;
            _oldXShift = _shownXShift;
            _oldYShift = _shownYShift;
            // The outline and shadow offset grows with the dot scale and is truncated to whole
            // pixels.
            DrawText(text, width, height, scale, bold, (int)(_outlineSize * context.DotScale));
        }

        // The timers still advance when nothing is blended, so hidden frames count towards the
        // next step.
        if (!shown || _drawnBottom <= _drawnTop)
        {
            Advance();
            return 0;
        }

        int[] buffer = _buffer;
        // Additive takes precedence over average when both are set.
        int mode = additive ? LineBlendModes.Add : average ? LineBlendModes.Avg : LineBlendModes.Replace;
        context.ForEachRow(_drawnTop, _drawnBottom, y =>
        {
            int start = y * width;
            for (int i = start, end = start + width; i < end; i++)
            {
                int colour = buffer[i];
                // Transparent pixels leave the frame untouched.
                if (colour != Empty)
                {
                    framebuffer[i] = AvsBlend.Line(framebuffer[i], colour, mode);
                }
            }
        });
        Advance();
        return 0;
    }

    /// <summary>
    /// Runs once at the end of every enabled frame: timed mode counts up towards _normalSpeed, and
    /// beat mode counts the window down to 0.
    /// </summary>
    private void Advance()
    {
        if (_onBeat == 0)
        {
            _frames++;
        }

        if (_onBeat != 0 && _beatFrames != 0)
        {
            _beatFrames--;
        }
    }

    /// <summary>
    /// Returns a whole percent below fraction × 100, or 0 when that is not positive; for example,
    /// 0.75 gives 0 to 74.
    /// </summary>
    private int RandomPercent(float fraction)
    {
        int range = (int)(fraction * 100);
        return range <= 0 ? 0 : Shared.Random.Next(range);
    }

    /// <summary>
    /// Clears the buffer and draws the text, with an outline or shadow under it, then records the
    /// row band it touched.
    /// </summary>
    private void DrawText(string text, int width, int height, int scale, int bold, int offset)
    {
        int[] buffer = _buffer;
        // Only the first width × height entries are cleared, which is the whole buffer after
        // Render's resize.
        Array.Fill(buffer, Empty, 0, width * height);
        _drawnTop = 0;
        _drawnBottom = 0;
        // An empty word leaves the band empty, so Render blends nothing.
        if (text.Length == 0)
        {
            return;
        }

        int textWidth = RenderFont.Width(text, scale, bold);
        int textHeight = RenderFont.Height(scale);

        // Centring splits the space left in the box, so text wider than the box starts to the left
        // of it.
        int x = (_shownHorizontal & AlignRight) != 0
            ? _right - textWidth
            : (_shownHorizontal & AlignCentre) != 0
                ? _left + ((_right - _left) - textWidth) / 2
                : _left;
        int y = (_shownVertical & AlignBottom) != 0
            ? _bottom - textHeight
            : (_shownVertical & AlignMiddle) != 0
                ? _top + ((_bottom - _top) - textHeight) / 2
                : _top;
        int extent = 0;

        // An outline stamps the text in its own colour at the eight neighbouring offsets; it is
        // used instead of the shadow when both are set.
        if (_outline != 0)
        {
            extent = Math.Abs(offset);
            for (int dy = -1; dy <= 1; dy++)
            {
                for (int dx = -1; dx <= 1; dx++)
                {
                    if (dx != 0 || dy != 0)
                    {
                        RenderFont.Draw(buffer, width, height, text,
                            x + (dx * offset), y + (dy * offset), scale, bold, _outlineColour & 0xFFFFFF);
                    }
                }
            }
        }
        else if (_shadow != 0)
        {
            // A shadow is a single copy moved down and right by the offset.
            extent = Math.Abs(offset);
            RenderFont.Draw(buffer, width, height, text, x + offset, y + offset, scale, bold,
                _outlineColour & 0xFFFFFF);
        }

        // The main colour is drawn last so it lies on top of the outline or shadow.
        RenderFont.Draw(buffer, width, height, text, x, y, scale, bold, _colour & 0xFFFFFF);
        // The band grows by the offset so outline and shadow rows are blended too, and is clamped
        // so text placed off the frame yields an empty band.
        _drawnTop = Math.Clamp(y - extent, 0, height);
        _drawnBottom = Math.Clamp(y + textHeight + extent, 0, height);
    }

    /// <summary>
    /// The number of semicolons in the text, one fewer than the words it holds.
    /// </summary>
    private int WordCount()
    {
        int count = 0;
        if (_text is not null)
        {
            foreach (char c in _text)
            {
                if (c == ';')
                {
                    count++;
                }
            }
        }

        return count;
    }

    /// <summary>
    /// The nth word of the text with its placeholders filled in, cut short at 255 characters.
    /// </summary>
    private string GetWord(int n)
    {
        const int MaximumLength = 255;
        string? text = _text;
        if (text is null)
        {
            return string.Empty;
        }

        // Skips past n semicolons; if the text has fewer, p ends at the text's end and the word
        // comes back empty.
        int p = 0;
        for (int skipped = 0; skipped < n && p < text.Length; p++)
        {
            if (text[p] == ';')
            {
                skipped++;
            }
        }

        var word = _word.Clear();
        int budget = MaximumLength;
        // A word ends at the next semicolon, at the end of the text, or when the 255-character
        // budget is spent.
        while (p < text.Length && text[p] != ';' && budget > 0)
        {
            string? insert = null;
            // A placeholder is replaced only when a closing parenthesis follows it; otherwise its
            // characters are copied literally by the fallback below.
            if (At(text, p, "$(playpos") || At(text, p, "$(playlen"))
            {
                int end = text.IndexOf(')', p + 9);
                if (end >= 0)
                {
                    // An optional .n asks for up to three digits of fraction.
                    int digits = p + 9 < text.Length && text[p + 9] == '.'
                        ? Math.Min(LeadingNumber(text, p + 10), 3)
                        : 0;
                    // Worked: $(playpos.2) gives 0:00.00, .7 is held to three digits as 0:00.000,
                    // and .0 or no suffix gives 0:00.
                    insert = digits > 0 ? "0:00." + new string('0', digits) : "0:00";
                    Warn("The song's position and length aren't available to presets in Lucent, so text shows them as 0:00.");
                    // Anything between the token and the closing parenthesis is dropped.
                    p = end + 1;
                }
            }

            if (insert is null && At(text, p, "$(title"))
            {
                int end = text.IndexOf(')', p + 7);
                if (end >= 0)
                {
                    insert = string.Empty;
                    Warn("The song's title isn't available to presets in Lucent, so text leaves it out.");
                    p = end + 1;
                }
            }

            // A register needs exactly two digits, so it ranges from 0 to 99; an optional colon
            // then takes up to 15 digits and dots as the format, as in $(reg07:5.2).
            if (insert is null && At(text, p, "$(reg") && p + 6 < text.Length &&
                char.IsAsciiDigit(text[p + 5]) && char.IsAsciiDigit(text[p + 6]))
            {
                int end = text.IndexOf(')', p + 7);
                if (end >= 0)
                {
                    int register = ((text[p + 5] - '0') * 10) + (text[p + 6] - '0');
                    p += 7;
                    var format = new StringBuilder();
                    if (p < text.Length && text[p] == ':')
                    {
                        p++;
                        while (format.Length < 15 && p < text.Length &&
                            (char.IsAsciiDigit(text[p]) || text[p] == '.'))
                        {
                            format.Append(text[p++]);
                        }
                    }

                    // The closing parenthesis was found before the format was read, so any other
                    // characters inside are skipped when p jumps past it.
                    insert = FormatNumber(Shared.Globals.Registers[register], format.ToString());
                    p = end + 1;
                }
            }

            // Each literal character costs one from the budget.
            if (insert is null)
            {
                word.Append(text[p++]);
                budget--;
                continue;
            }

            // A placeholder never outgrows what is left of the word's budget.
            if (insert.Length > budget)
            {
                insert = insert[..budget];
            }

            word.Append(insert);
            budget -= insert.Length;
        }

        return word.ToString();
    }

    /// <summary>
    /// Matches case-insensitively, and only when the whole token lies within the text.
    /// </summary>
    private static bool At(string text, int p, string token) =>
        string.Compare(text, p, token, 0, token.Length, StringComparison.OrdinalIgnoreCase) == 0 &&
        p + token.Length <= text.Length;

    /// <summary>
    /// Reads decimal digits from p, stopping at a non-digit or once the value reaches 1000, so it
    /// can't overflow; no digits give 0.
    /// </summary>
    private static int LeadingNumber(string text, int p)
    {
        int value = 0;
        while (p < text.Length && char.IsAsciiDigit(text[p]) && value < 1000)
        {
            value = (value * 10) + (text[p++] - '0');
        }

        return value;
    }

    /// <summary>
    /// Formats a register by a width.precision format: padded with blanks, or with zeros where the
    /// format starts with one. The precision defaults to six digits and is held to at most twenty, the
    /// width to at most 64.
    /// </summary>
    private static string FormatNumber(double value, string format)
    {
        // Worked: 3.14159 with 06.2 gives width 6 and two digits, so 3.14 becomes 003.14, and
        // -3.14 becomes -03.14. A format without a dot keeps six digits, and a dot with nothing
        // after it gives none.
        int dot = format.IndexOf('.');
        string integer = dot < 0 ? format : format[..dot];
        string? fraction = dot < 0 ? null : format[(dot + 1)..];
        int digits = fraction is null ? 6 : Math.Min(LeadingNumber(fraction, 0), 20);
        int width = Math.Min(LeadingNumber(integer, 0), 64);
        string invariant = value.ToString("F" + digits, CultureInfo.InvariantCulture);
        // A number already as wide as the width is returned unpadded, which covers a width of 0.
        if (invariant.Length >= width)
        {
            return invariant;
        }

        if (integer.StartsWith('0'))
        {
            // Zeros go between the sign and the digits, and the sign counts towards the width.
            bool negative = invariant.StartsWith('-');
            string magnitude = negative ? invariant[1..] : invariant;
            return (negative ? "-" : string.Empty) +
                magnitude.PadLeft(width - (negative ? 1 : 0), '0');
        }

        return invariant.PadLeft(width);
    }
}
