using Lucent.Visualizer.Avs;

namespace Lucent.Visualizer.Avs.Effects;

/// <summary>
/// Paints its .bmp over the composite, stretched to the screen. The picture is sampled either by nearest
/// neighbour or bilinearly, and blended with one of a list of formulas. Beat frames and the rest each have
/// their own sampling, blend and adjust settings. Only .bmp files are read here.
/// </summary>
/// <remarks>
/// <para>The image is kept one pixel larger on every side, with the border copied from its edges. That way the
/// bilinear sampling can always read the neighbouring pixel without a clamp.</para>
/// </remarks>
[AvsEffect("Picture II")]
public sealed class PictureII : AvsEffect
{
    /// <summary>
    /// This is the fixed byte length of the name field that comes before the settings.
    /// </summary>
    private const int NameLength = 260;
    private const int Ignore = 10;

    private bool _bilinear = true;
    private bool _beatBilinear = true;
    private int _adjust = 128;
    private int _beatAdjust = 128;

    private int[] _image;
    private int _imageWidth;
    private int _imageHeight;
    private int[] _plain;
    private int[] _smooth;
    private int _workWidth;
    private int _workHeight;
    private int _blend;
    private int _beatBlend;

    /// <summary>Keeps the bitmap folder to hand.</summary>
    public PictureII(AvsShared shared)
        : base(shared)
    {
    }

    /// <inheritdoc/>
    public override void Load(AvsConfigReader config)
    {
        // The name fills a fixed 260-byte field, and the settings follow it.
        string path = config.Slice(0, NameLength).ReadTerminatedString();
        // Skipping to the end of the fixed field keeps the settings aligned even when the name
        // ends early. On a truncated config the position is clamped to its length.
        config.Position = Math.Min(config.Length, NameLength);

        // Out-of-range blend values fall back on 0 here, so that Render's switch only ever sees
        // 0..10.
        _blend = LegacyBlend(config.ReadInt(0));
        _beatBlend = LegacyBlend(config.ReadInt(0));
        _bilinear = config.ReadInt(_bilinear ? 1 : 0) != 0;
        _beatBilinear = config.ReadInt(_beatBilinear ? 1 : 0) != 0;
        _adjust = config.ReadInt(_adjust);
        _beatAdjust = config.ReadInt(_beatAdjust);

        _image = null;
        _plain = _smooth = null;

        if (path.Length == 0)
        {
            return;
        }

        if (!path.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase))
        {
            Warn($"Picture II's picture \"{path}\" isn't a .bmp file, and Lucent only reads those here, so it's left out.");
            return;
        }

        AvsBitmap bitmap = AvsBitmap.Load(Shared.Folder, path, out string unreadable);
        if (bitmap == null)
        {
            Warn(unreadable);
            return;
        }

        // The border adds one pixel on each side. Clamp copies the nearest edge pixel into it, so
        // the corners take the corner pixels.
        _imageWidth = bitmap.Width + 2;
        _imageHeight = bitmap.Height + 2;
        _image = new int[_imageWidth * _imageHeight];
        for (int y = 0; y < _imageHeight; y++)
        {
            for (int x = 0; x < _imageWidth; x++)
            {
                int sourceX = Math.Clamp(x - 1, 0, bitmap.Width - 1);
                int sourceY = Math.Clamp(y - 1, 0, bitmap.Height - 1);
                _image[x + y * _imageWidth] = bitmap.Pixels[sourceX + sourceY * bitmap.Width];
            }
        }
    }

    /// <summary>
    /// Values outside 0..<see cref="Ignore"/> fall back on 0, which replaces the screen.
    /// <see cref="Ignore"/> itself leaves the screen untouched.
    /// </summary>
    private static int LegacyBlend(int value) => value is >= 0 and <= Ignore ? value : 0;

    /// <inheritdoc/>
    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (_image == null)
        {
            return 0;
        }

        int width = context.Width;
        int height = context.Height;

        // Both resampled planes are rebuilt whenever the frame size changes.
        if (_plain == null || _smooth == null || _workWidth != width || _workHeight != height)
        {
            Refresh(width, height);
        }

        bool beat = context.IsBeat;
        int[] source = (beat ? _beatBilinear : _bilinear) ? _smooth : _plain;
        int blend = beat ? _beatBlend : _blend;
        // Only the low byte is used as the adjust weight.
        int adjust = (beat ? _beatAdjust : _adjust) & 0xFF;

        // Ignore returns before any resampled plane is read, so the screen is left untouched.
        if (blend == Ignore)
        {
            return 0;
        }

        if (blend == 0)
        {
            Array.Copy(source, framebuffer, width * height);
            return 0;
        }

        context.ForEachRow(y =>
        {
            int row = y * width;
            for (int pixel = row, rowEnd = row + width; pixel < rowEnd; pixel++)
            {
                int picture = source[pixel];
                int screen = framebuffer[pixel];
                // 9 and every other value go through Adjust. Subtract is taken both ways: 5 takes
                // the screen minus the picture, and 6 the picture minus the screen.
                framebuffer[pixel] = blend switch
                {
                    1 => AvsBlend.Add(picture, screen),
                    2 => AvsBlend.Max(picture, screen),
                    3 => AvsBlend.Min(picture, screen),
                    4 => AvsBlend.Average(picture, screen),
                    5 => AvsBlend.Subtract(screen, picture),
                    6 => AvsBlend.Subtract(picture, screen),
                    7 => AvsBlend.Multiply(picture, screen),
                    8 => picture ^ screen,
                    _ => AvsBlend.Adjust(picture, screen, adjust),
                };
            }
        });

        return 0;
    }

    /// <summary>
    /// Resamples the bordered image onto the frame twice: nearest neighbour into the plain plane, and bilinear
    /// into the smooth plane.
    /// </summary>
    private void Refresh(int width, int height)
    {
        int[] image = _image;
        int imageWidth = _imageWidth;
        int imageHeight = _imageHeight;
        _workWidth = width;
        _workHeight = height;

        int[] plain = _plain = new int[width * height];
        int[] smooth = _smooth = new int[width * height];

        for (int row = 0; row < height; row++)
        {
            // The half-pixel bias offsets the inner picture by one pixel inside the border. The
            // integer part then indexes the bordered image directly, with border row 0 above it,
            // so sampling never goes out of range.
            double fy = 0.5 + (double)row * (imageHeight - 2) / height;
            int sourceRow = (int)fy;
            // This is the fraction scaled to 0..255, and it serves as the weight for the next row.
            byte rowFraction = (byte)(((fy - sourceRow) * 0x100));
            // The 1 + skips the top border row. The long product keeps row × height from
            // overflowing.
            int sourceStart = (1 + (int)((long)row * (imageHeight - 2) / height)) * imageWidth;

            for (int column = 0; column < width; column++)
            {
                double fx = 0.5 + (double)column * (imageWidth - 2) / width;
                int sourceColumn = (int)fx;
                byte columnFraction = (byte)(((fx - sourceColumn) * 0x100));

                smooth[row * width + column] = AvsBlend.Bilinear(image, sourceColumn + sourceRow * imageWidth, imageWidth, columnFraction, rowFraction);
                // The +1 skips the left border column.
                plain[row * width + column] = image[sourceStart + 1 + (int)((long)column * (imageWidth - 2) / width)];
            }
        }
    }
}
