namespace Lucent.ClassicSkins;

/// <summary>
/// Where everything is in a classic skin: the atlas each element comes off, where it comes from on
/// it, and where it goes on the window. These are structural references, like a skin's file names — no image data of any
/// kind survives here, and a skin supplies all of it.
/// </summary>
public static class ClassicSprites {
    // The fixed window.
    public const int WindowWidth = 275;
    public const int WindowHeight = 116;
    public static readonly Sprite Main = new("main", 0, 0, WindowWidth, WindowHeight);

    // The clutter bar: five squares down the left edge.
    public const int ClutterBarX = 10;
    public const int ClutterBarY = 22;

    // The play state, as a small glyph.
    public const int PlayStateX = 26;
    public const int PlayStateY = 28;
    public const int WorkingX = 24;

    // The time readout: four digit positions at the top left.
    public const int DigitY = 26;
    /// <summary>
    /// One x per digit cell: minutes tens, minutes units, seconds tens, seconds units; the gap
    /// between 60 and 78 leaves room for the colon already in the background.
    /// </summary>
    public static readonly int[] DigitX = [48, 60, 78, 90];
    public static readonly Sprite Minus = new("numbers", 20, 6, 5, 1);
    public const int MinusX = 38;
    public const int MinusY = 32;

    /// <summary>
    /// Digits sit side by side nine pixels apart, so digit 7 starts at x 63 on its sheet; callers
    /// must pass 0 to 9, as 10 lands on the blank cell.
    /// </summary>
    public static Sprite Digit(int digit, bool extended) =>
        new(extended ? "nums_ex" : "numbers", digit * 9, 0, 9, 13);

    /// <summary>
    /// The blank cell follows the ten digits, at 10 × 9 = 90.
    /// </summary>
    public static Sprite BlankDigit(bool extended) =>
        new(extended ? "nums_ex" : "numbers", 90, 0, 9, 13);

    /// <summary>
    /// On the extended sheet the minus is a whole cell after the blank, at 11 × 9 = 99, and is
    /// drawn at the same x as the short minus.
    /// </summary>
    public static readonly Sprite MinusExtended = new("nums_ex", 99, 0, 9, 13);
    public const int MinusExtendedX = 38;

    // Stereo and mono.
    public static readonly Sprite Stereo = new("monoster", 0, 12, 29, 12);
    public static readonly Sprite StereoOn = new("monoster", 0, 0, 29, 12);
    public static readonly Sprite Mono = new("monoster", 29, 12, 27, 12);
    public static readonly Sprite MonoOn = new("monoster", 29, 0, 27, 12);
    public const int StereoX = 239, MonoX = 212, MonoStereoY = 41;

    // The title line.
    public const int TitleX = 111, TitleY = 27, TitleWidth = 154;

    // The visualiser.
    public const int VisX = 24, VisY = 43, VisWidth = 76, VisHeight = 16;
    public const int KbpsX = 111, KhzX = 156, RateY = 43;

    // The seek bar.
    public static readonly Sprite SeekBar = new("posbar", 0, 0, 248, 10);
    public static readonly Sprite SeekThumb = new("posbar", 248, 0, 29, 10);
    public static readonly Sprite SeekThumbDown = new("posbar", 278, 0, 29, 10);
    public const int SeekX = 16, SeekY = 72;

    // Volume and balance: two strips of frames, each fifteen pixels from the next.
    public static readonly Sprite VolumeThumb = new("volume", 15, 422, 14, 11);
    public static readonly Sprite VolumeThumbDown = new("volume", 0, 422, 14, 11);
    public static readonly Sprite BalanceThumb = new("balance", 15, 422, 14, 11);
    public static readonly Sprite BalanceThumbDown = new("balance", 0, 422, 14, 11);

    /// <summary>
    /// Each frame is one row of the strip, fifteen pixels below the last, so frame 3 starts at y
    /// 45; frames are drawn at the slider's height of 13, leaving a two-pixel gap unread.
    /// </summary>
    public static Sprite VolumeFrame(int frame) => new("volume", 0, frame * 15, VolumeWidth, SliderHeight);
    /// <summary>
    /// The balance strip is read from x 9, so it is narrower than its sheet and skips that sheet's
    /// left margin.
    /// </summary>
    public static Sprite BalanceFrame(int frame) => new("balance", 9, frame * 15, BalanceWidth, SliderHeight);

    public const int VolumeX = 107, VolumeY = 57, VolumeWidth = 68;
    public const int BalanceX = 177, BalanceY = 57, BalanceWidth = 38;
    public const int SliderHeight = 13;
    public const int ThumbWidth = 14;

    // The toggles.
    public readonly record struct Toggle(Sprite Off, Sprite OffDown, Sprite On, Sprite OnDown, int X, int Y) {
        public Sprite Off { get; init; } = Off;
        public Sprite OffDown { get; init; } = OffDown;
        public Sprite On { get; init; } = On;
        public Sprite OnDown { get; init; } = OnDown;
        public int X { get; init; } = X;
        public int Y { get; init; } = Y;
    }

    public static readonly Toggle Shuffle =
        new(new("shufrep", 28, 0, 47, 15), new("shufrep", 28, 15, 47, 15),
            new("shufrep", 28, 30, 47, 15), new("shufrep", 28, 45, 47, 15), 164, 89);
    public static readonly Toggle Repeat =
        new(new("shufrep", 0, 0, 28, 15), new("shufrep", 0, 15, 28, 15),
            new("shufrep", 0, 30, 28, 15), new("shufrep", 0, 45, 28, 15), 210, 89);
    public static readonly Toggle Equalizer =
        new(new("shufrep", 0, 61, 23, 12), new("shufrep", 46, 61, 23, 12),
            new("shufrep", 0, 73, 23, 12), new("shufrep", 46, 73, 23, 12), 219, 58);
    public static readonly Toggle Playlist =
        new(new("shufrep", 23, 61, 23, 12), new("shufrep", 69, 61, 23, 12),
            new("shufrep", 23, 73, 23, 12), new("shufrep", 69, 73, 23, 12), 242, 58);

    // The title bar and its buttons.
    public static readonly Sprite TitleBar = new("titlebar", 27, 15, 275, 14);
    /// <summary>
    /// The active bar is the top row of the sheet and the inactive one the row below it, both
    /// offset 27 pixels to the right of the button sprites.
    /// </summary>
    public static readonly Sprite TitleBarActive = new("titlebar", 27, 0, 275, 14);
    public static readonly (Sprite Normal, Sprite Pressed, int X, int Y) OptionsButton =
        (new("titlebar", 0, 0, 9, 9), new("titlebar", 0, 9, 9, 9), 6, 3);
    public static readonly (Sprite Normal, Sprite Pressed, int X, int Y) MinimizeButton =
        (new("titlebar", 9, 0, 9, 9), new("titlebar", 9, 9, 9, 9), 244, 3);
    public static readonly (Sprite Normal, Sprite Pressed, int X, int Y) ShadeButton =
        (new("titlebar", 0, 18, 9, 9), new("titlebar", 9, 18, 9, 9), 254, 3);
    public static readonly (Sprite Normal, Sprite Pressed, int X, int Y) CloseButton =
        (new("titlebar", 18, 0, 9, 9), new("titlebar", 18, 9, 9, 9), 264, 3);

    public static readonly Sprite ClutterBar = new("titlebar", 304, 0, 8, 43);
    /// <summary>
    /// Button offsets are relative to the clutter bar, not the window, and each button's pressed
    /// sprite sits lower in the same column.
    /// </summary>
    public static readonly (int Offset, int Height, Sprite Pressed)[] ClutterButtons = [
        (3, 8, new("titlebar", 304, 47, 8, 8)),
        (11, 7, new("titlebar", 312, 55, 8, 7)),
        (18, 7, new("titlebar", 320, 62, 8, 7)),
        (25, 8, new("titlebar", 328, 69, 8, 8)),
        (33, 7, new("titlebar", 336, 77, 8, 7)),
    ];

    // The transport row: five buttons of eighteen pixels and a sixth of sixteen.
    public static readonly (Sprite Normal, Sprite Pressed, int X, int Y)[] Transport = [
        (new("cbuttons", 0, 0, 23, 18), new("cbuttons", 0, 18, 23, 18), 16, 88),
        (new("cbuttons", 23, 0, 23, 18), new("cbuttons", 23, 18, 23, 18), 39, 88),
        (new("cbuttons", 46, 0, 23, 18), new("cbuttons", 46, 18, 23, 18), 62, 88),
        (new("cbuttons", 69, 0, 23, 18), new("cbuttons", 69, 18, 23, 18), 85, 88),
        (new("cbuttons", 92, 0, 22, 18), new("cbuttons", 92, 18, 22, 18), 108, 88),
        (new("cbuttons", 114, 0, 22, 16), new("cbuttons", 114, 16, 22, 16), 136, 89),
    ];

    // The play state squares.
    public static readonly Sprite Playing = new("playpaus", 0, 0, 9, 9);
    public static readonly Sprite Paused = new("playpaus", 9, 0, 9, 9);
    public static readonly Sprite Stopped = new("playpaus", 18, 0, 9, 9);
    public static readonly Sprite Working = new("playpaus", 39, 0, 3, 9);
    public static readonly Sprite NotWorking = new("playpaus", 36, 0, 3, 9);

    // The glyphs: five pixels wide and six high.
    public const int GlyphWidth = 5;
    public const int GlyphHeight = 6;

    /// <summary>The glyph for a character: its (row, column), or null when the text has none.</summary>
    public static (int Row, int Column)? Glyph(char c) {
        c = char.ToLowerInvariant(c);
        // Letters fill row 0 in order, so 'z' is column 25, which is why the punctuation on that
        // row starts at 26.
        if (c is >= 'a' and <= 'z') return (0, c - 'a');
        // Digits fill row 1 from column 0, so punctuation on row 1 starts at column 10.
        if (c is >= '0' and <= '9') return (1, c - '0');
        return c switch {
            '"' => (0, 26),
            '@' => (0, 27),
            ' ' => (0, 30),
            '…' => (1, 10),
            '.' => (1, 11),
            ':' => (1, 12),
            '(' => (1, 13),
            ')' => (1, 14),
            '-' or '–' or '—' => (1, 15),
            '\'' or '`' or '‘' or '’' => (1, 16),
            '!' => (1, 17),
            '_' => (1, 18),
            '+' => (1, 19),
            '\\' => (1, 20),
            '/' => (1, 21),
            '<' or '[' or '{' => (1, 22),
            '>' or ']' or '}' => (1, 23),
            '^' => (1, 24),
            '&' => (1, 25),
            '%' => (1, 26),
            ',' => (1, 27),
            '=' => (1, 28),
            '$' => (1, 29),
            '#' => (1, 30),
            'å' => (2, 0),
            'ö' => (2, 1),
            'ä' => (2, 2),
            '?' => (2, 3),
            '*' => (2, 4),
            _ => null,
        };
    }
}
