namespace Lucent.ClassicSkins;

/// <summary>
/// The classic window's frame — the border, the title bar and its close button — drawn per<br/>
/// the skin, at any size down to a minimum. The inside is filled with the playlist's background
/// for each page to lay its own work over.
/// </summary>
public sealed class ClassicWindowFrame : IClassicSurface {
    /// <summary>The smallest the window can be.</summary>
    public const int MinWidth = 100, MinHeight = 60;

    // The title bar's height, the strips' own, the right edge's width, and the places where the
    // letters sit in both states.
    public const int TopHeight = 20, BottomHeight = 14;
    /// <summary>
    /// The top bar is 20 high, 6 more than the bottom, and the left side is 3 wider than the right.
    /// </summary>
    public const int LeftWidth = 11, RightWidth = 8;
    /// <summary>
    /// The letters are read off a line of the "gen" sheet; the active form's line sits 8 rows above
    /// the inactive one.
    /// </summary>
    const int ActiveLettersTop = 88, LettersTop = 96, LetterHeight = 7;
    const int SpaceWidth = 5;
    const int TitleTop = 4;

    // Where things come from on the skin's sheet.
    static readonly Sprite TopLeft = new("gen", 0, 21, 25, 20), TopLeftActive = new("gen", 0, 0, 25, 20);
    static readonly Sprite TopLeftEnd = new("gen", 26, 21, 25, 20), TopLeftEndActive = new("gen", 26, 0, 25, 20);
    static readonly Sprite TopCenter = new("gen", 52, 21, 25, 20), TopCenterActive = new("gen", 52, 0, 25, 20);
    static readonly Sprite TopRightEnd = new("gen", 78, 21, 25, 20), TopRightEndActive = new("gen", 78, 0, 25, 20);
    static readonly Sprite TopFill = new("gen", 104, 21, 25, 20), TopFillActive = new("gen", 104, 0, 25, 20);
    static readonly Sprite TopRight = new("gen", 130, 21, 25, 20), TopRightActive = new("gen", 130, 0, 25, 20);
    static readonly Sprite BottomLeft = new("gen", 0, 42, 125, 14), BottomRight = new("gen", 0, 57, 125, 14);
    static readonly Sprite BottomFill = new("gen", 127, 72, 25, 14);
    static readonly Sprite MiddleLeft = new("gen", 127, 42, 11, 29);
    static readonly Sprite MiddleLeftBottom = new("gen", 158, 42, 11, 24);
    static readonly Sprite MiddleRight = new("gen", 139, 42, 8, 29);
    static readonly Sprite MiddleRightBottom = new("gen", 170, 42, 8, 24);
    static readonly Sprite CloseDown = new("gen", 148, 42, 9, 9);

    readonly SkinCanvas _canvas = new(MinWidth, MinHeight);
    bool _closePressed, _closeInside;

    /// <summary>The title showing in the bar.</summary>
    public string Title { get; set; } = "";
    /// <summary>Whether the window is the focused one — the bar is then drawn in its active form.</summary>
    public bool IsActive { get; set; } = true;

    public ClassicWindowFrame(ClassicSkin skin) { Skin = skin; }

    public ClassicSkin Skin { get; set; }

    public uint[] Pixels => _canvas.Pixels;
    public int Width => _canvas.Width;
    public int Height => _canvas.Height;

    /// <summary>The window's content area: inside the frame, where the page lays itself out.</summary>
    public (int X, int Y, int Width, int Height) ContentArea =>
        (LeftWidth, TopHeight, Width - LeftWidth - RightWidth, Height - TopHeight - BottomHeight);

    /// <summary>The close button was released on.</summary>
    public event Action? CloseRequested;

    /// <summary>Asks for a new size, kept no smaller than the minimum.</summary>
    public void SetSize(int width, int height) =>
        _canvas.Resize(Math.Max(MinWidth, width), Math.Max(MinHeight, height));

    /// <summary>Draws the frame: the title bar with its centred title, the sides, the inside and the bottom.</summary>
    public void Render() {
        var skin = Skin;
        var width = Width;
        var height = Height;
        var active = IsActive;
        var letters = Letters(skin, active);

        // Seven extra pixels pad the title: four before the text and three after it, matching the
        // offset and width passed to DrawTitle.
        var title = TitleWidth(letters) + 7;
        // Centring against MinWidth rather than the full width leaves room for the fixed corner
        // pieces; a title too long for the window gives no offset rather than a negative one.
        var centre = Math.Max(0, width - MinWidth - title) / 2;

        var cursor = 0;
        // The fill is tiled across the whole bar first so anything the fixed pieces don't cover
        // still shows the bar's pattern.
        _canvas.Tile(skin, active ? TopFillActive : TopFill, 0, 0, width, TopHeight);
        _canvas.Draw(skin, active ? TopLeftActive : TopLeft, cursor, 0);
        cursor += 25 + centre;
        _canvas.Draw(skin, active ? TopLeftEndActive : TopLeftEnd, cursor, 0);
        cursor += 25;
        _canvas.Tile(skin, active ? TopCenterActive : TopCenter, cursor, 0, title, TopHeight);
        DrawTitle(skin, letters, cursor + 4, TitleTop, title - 7);
        cursor += title;
        _canvas.Draw(skin, active ? TopRightEndActive : TopRightEnd, cursor, 0);
        // The right corner is placed from the window's right edge, so on a narrow window it can
        // overlap the pieces placed before it.
        _canvas.Draw(skin, active ? TopRightActive : TopRight, width - 25, 0);
        // The pressed image only shows while the pointer is still over the button, so dragging off
        // it shows the button raised.
        if (_closePressed && _closeInside) {
            var (left, top, _, _) = CloseRect;
            _canvas.Draw(skin, CloseDown, left, top);
        }

        // The frame's two sides carry the window between the bars: the bottom's part beats the
        // top's whenever the height runs out.
        var middle = height - TopHeight - BottomHeight;
        // With the minimum height of 60 the middle is 26 pixels, so the 24-pixel bottom piece fits
        // and 2 pixels of the tiled side remain; a shorter middle cuts the bottom piece and leaves
        // no tiled side.
        var bottomOfMiddle = Math.Min(MiddleLeftBottom.Height, middle);
        _canvas.Tile(skin, MiddleLeft, 0, TopHeight, LeftWidth, middle - bottomOfMiddle);
        _canvas.Tile(skin, MiddleRight, width - RightWidth, TopHeight, RightWidth, middle - bottomOfMiddle);
        _canvas.Draw(skin, MiddleLeftBottom, 0, TopHeight + middle - bottomOfMiddle, LeftWidth, bottomOfMiddle);
        _canvas.Draw(skin, MiddleRightBottom, width - RightWidth, TopHeight + middle - bottomOfMiddle, RightWidth, bottomOfMiddle);

        // The inside, in the playlist's background colour.
        var fill = skin.Playlist.NormalBackground;
        // The inside is painted after the sides and before the bottom bar, covering exactly the
        // ContentArea rectangle.
        for (var y = TopHeight; y < height - BottomHeight; y++) {
            for (var x = LeftWidth; x < width - RightWidth; x++) _canvas.Plot(x, y, fill);
        }

        var lower = height - BottomHeight;
        _canvas.Tile(skin, BottomFill, 0, lower, width, BottomHeight);
        _canvas.Draw(skin, BottomLeft, 0, lower);
        _canvas.Draw(skin, BottomRight, width - BottomRight.Width, lower);
    }

    void DrawTitle(ClassicSkin skin, IReadOnlyDictionary<char, Sprite> letters, int left, int top, int width) {
        var cursor = left;
        var text = Title.ToUpperInvariant();
        for (var i = 0; i < text.Length; i++) {
            // Characters with no letter in the skin advance by a space's width so the text keeps
            // its spacing.
            if (!letters.TryGetValue(text[i], out var letter)) { cursor += SpaceWidth; continue; }
            // Letters that would run past the given width stop the title rather than being clipped
            // mid-letter.
            if (cursor + letter.Width > left + width) break;
            _canvas.Draw(skin, letter, cursor, top);
            cursor += letter.Width;
        }
    }

    /// <summary>
    /// This must measure the same way DrawTitle advances, or the centring and the bar's width won't
    /// match the text drawn.
    /// </summary>
    int TitleWidth(IReadOnlyDictionary<char, Sprite> letters) =>
        Title.ToUpperInvariant().Sum(c => letters.TryGetValue(c, out var letter) ? letter.Width : SpaceWidth);

    /// <summary>Where every capital is: the letters aren't a fixed grid, so the skin's own line supplies them.</summary>
    public static IReadOnlyDictionary<char, Sprite> Letters(ClassicSkin skin, bool active) {
        var result = new Dictionary<char, Sprite>();
        var top = active ? ActiveLettersTop : LettersTop;
        var sheet = skin.Sheet("gen");
        // A skin whose sheet is missing or too short for the line gives an empty map, so every
        // title character falls back to a space.
        if (sheet is null || sheet.Height < top + LetterHeight) return result;

        // The line's own background is at its start.
        var background = sheet[0, top];
        var x = 1;
        for (var letter = 'A'; letter <= 'Z' && x < sheet.Width; letter++) {
            var end = x;
            while (end < sheet.Width && sheet[end, top] != background) end++;
            // Two background pixels in a row give a zero-width run, and that letter is left out of
            // the map.
            if (end > x) result[letter] = new Sprite("gen", x, top, end - x, LetterHeight);
            // Skips the single separator pixel; letters are taken in order A to Z, so a missing
            // separator shifts every letter after it.
            x = end + 1;
        }
        return result;
    }

    // The close button's place, in the frame's own coordinates.
    (int X, int Y, int Width, int Height) CloseRect =>
        (Width - LeftWidth, 3, 9, 9);

    bool OnClose(double x, double y) {
        var (left, top, width, height) = CloseRect;
        return x >= left && x < left + width && y >= top && y < top + height;
    }

    public bool PointerDown(double x, double y, int clicks) {
        _closePressed = OnClose(x, y);
        _closeInside = _closePressed;
        // Returning false tells the caller the frame took the press; any other press passes
        // through.
        return !_closePressed;
    }

    public void PointerMove(double x, double y) {
        if (_closePressed) _closeInside = OnClose(x, y);
    }

    public void PointerUp(double x, double y) {
        // A close is requested only when the press began on the button and the release ends on it.
        var close = _closePressed && OnClose(x, y);
        // State is cleared before the event, so a handler that redraws shows the button raised.
        _closePressed = _closeInside = false;
        if (close) CloseRequested?.Invoke();
    }
}
