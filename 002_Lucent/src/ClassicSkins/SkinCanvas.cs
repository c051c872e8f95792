namespace Lucent.ClassicSkins;

/// <summary>
/// A small software framebuffer for skin views. It draws a skin's rectangles and text into<br/>
/// an ARGB pixel buffer, which the host draws in one go.
/// </summary>
public sealed class SkinCanvas {
    /// <summary>The pixels, ARGB and row by row.</summary>
    public uint[] Pixels { get; private set; } = [];

    public SkinCanvas(int width, int height) { Resize(width, height); }

    public int Width { get; private set; }
    public int Height { get; private set; }

    public void Resize(int width, int height) {
        // An unchanged size keeps the buffer and its pixels; any other size gives a fresh, fully
        // transparent buffer.
        if (width == Width && height == Height) return;
        Width = width;
        Height = height;
        Pixels = new uint[width * height];
    }

    /// <summary>Draws a sprite from a skin at its reference size.</summary>
    public void Draw(ClassicSkin skin, Sprite sprite, int left, int top) =>
        Draw(skin, sprite, left, top, sprite.Width, sprite.Height);

    /// <summary>Draws a sprite at a given size, clipped to the sprite itself and to its sheet.</summary>
    public void Draw(ClassicSkin skin, Sprite sprite, int left, int top, int width, int height) {
        var sheet = skin.Sheet(sprite.Sheet);
        if (sheet is null) return;

        // The size is cut to the sprite and to what the sheet actually holds, so a skin with a
        // small sheet draws only the part it has.
        width = Math.Min(Math.Min(width, sprite.Width), sheet.Width - sprite.X);
        height = Math.Min(Math.Min(height, sprite.Height), sheet.Height - sprite.Y);

        for (var row = 0; row < height; row++) {
            var y = top + row;
            // Rows and columns outside the canvas are skipped one by one, so a sprite can be
            // placed partly off the edge.
            if (y < 0 || y >= Height) continue;
            for (var column = 0; column < width; column++) {
                var x = left + column;
                if (x < 0 || x >= Width) continue;
                Pixels[y * Width + x] = sheet.Pixels[(sprite.Y + row) * sheet.Width + sprite.X + column];
            }
        }
    }

    /// <summary>
    /// Draws a sprite repeated to fill an area — how a skin's title bar, frame edges and bars<br/>
    /// are laid out, since they repeat to whatever size the window is rather than stretching.
    /// </summary>
    public void Tile(ClassicSkin skin, Sprite sprite, int left, int top, int width, int height) {
        // The last tile in each direction is cut short, so a 30-wide area with a 25-wide sprite
        // draws 25 then 5 pixels.
        for (var y = 0; y < height; y += sprite.Height)
            for (var x = 0; x < width; x += sprite.Width)
                Draw(skin, sprite, left + x, top + y,
                    Math.Min(sprite.Width, width - x), Math.Min(sprite.Height, height - y));
    }

    /// <summary>Draws one pixel.</summary>
    public void Plot(int x, int y, uint colour) {
        if (x < 0 || x >= Width || y < 0 || y >= Height) return;
        // The alpha byte is forced to opaque, so callers can pass a plain RGB colour.
        Pixels[y * Width + x] = 0xFF000000 | colour;
    }

    /// <summary>
    /// One pixel of a skin's own elements: the window's own colours (the bitmap font's, above<br/>
    /// all, carries all its colour from there), so they're read from the skin rather than kept.
    /// Null when the skin has no such pixel.
    /// </summary>
    public static uint? PixelOf(ClassicSkin skin, Sprite sprite, int x, int y) {
        var sheet = skin.Sheet(sprite.Sheet);
        // Only the far edges are checked, so x and y are expected to be non-negative.
        if (sheet is null || sprite.X + x >= sheet.Width || sprite.Y + y >= sheet.Height) return null;
        return sheet[sprite.X + x, sprite.Y + y];
    }

    /// <summary>
    /// Draws text with a skin's bitmap font. The glyphs come from the skin's text sheet and carry
    /// its own colours, so no colour is kept here for them.
    /// </summary>
    public void Text(ClassicSkin skin, string text, int left, int top, int width) {
        text = Simplify(text);
        for (var i = 0; i < text.Length; i++) {
            // Each character takes five pixels, so a width of 12 fits two whole glyphs and two
            // columns of a third.
            if (i * ClassicSprites.GlyphWidth >= width) break;
            var position = ClassicSprites.Glyph(text[i])
                ?? ClassicSprites.Glyph(' ')!.Value;

            var sprite = new Sprite("text", position.Column * ClassicSprites.GlyphWidth,
                position.Row * ClassicSprites.GlyphHeight, ClassicSprites.GlyphWidth, ClassicSprites.GlyphHeight);
            Draw(skin, sprite, left + i * ClassicSprites.GlyphWidth, top,
                Math.Min(ClassicSprites.GlyphWidth, width - i * ClassicSprites.GlyphWidth), ClassicSprites.GlyphHeight);
        }
    }

    /// <summary>
    /// The text as the font can set it: characters with a glyph stay, the others lose their<br/>
    /// accents where that leaves one with a glyph, and the rest become spaces.
    /// </summary>
    public static string Simplify(string text) {
        var simplified = new System.Text.StringBuilder(text.Length);
        foreach (var c in text) {
            if (ClassicSprites.Glyph(c) is not null) { simplified.Append(c); continue; }
            // Decomposing splits an accented letter into its base and its marks, so 'é' becomes
            // 'e' followed by a combining accent, and the first part with a glyph is kept.
            var plain = c.ToString().Normalize(System.Text.NormalizationForm.FormD)
                              .FirstOrDefault(d => ClassicSprites.Glyph(d) is not null);
            // When no part has a glyph, the default char comes back and the character becomes a
            // space.
            simplified.Append(plain == default ? ' ' : plain);
        }
        return simplified.ToString();
    }
}
