/*
 * Pixelates the picture by sampling one framebuffer pixel per cell into fbout, with the number of
 * cells across set by a quality from 1 to 100. A beat can drop to a beat quality that then slides
 * back toward the base over a set number of frames. Render picks the quality and calls Draw when
 * it is below 100, returning 1 so fbout is taken as the result. At 100 it leaves the picture alone
 * and returns 0.
 */
namespace Lucent.Visualizer.Avs.Effects;

[AvsEffect(30)]
public sealed class Mosaic : AvsEffect
{
    private int _enabled = 1;
    private int _quality = 50;
    private int _beatQuality;
    private int _onBeat;
    private int _blend;
    private int _blendAverage;
    private int _beatFrames = 15;

    /// <summary>
    /// Counts the frames left in a beat's slide; while it is nonzero the base quality is not
    /// restored.
    /// </summary>
    private int _framesLeft;
    private int _thisQuality;
    /// <summary>
    /// Source column and row indices, rebuilt on each Draw and reallocated only when the size
    /// changes.
    /// </summary>
    private int[] _sourceColumn = Array.Empty<int>();
    private int[] _sourceRow = Array.Empty<int>();

    public Mosaic(AvsShared shared)
        : base(shared)
    {
    }

    public override void Load(AvsConfigReader config)
    {
        _enabled = config.ReadInt(_enabled);
        _quality = config.ReadInt(_quality);
        _beatQuality = config.ReadInt(_beatQuality);
        _blend = config.ReadInt(_blend);
        _blendAverage = config.ReadInt(_blendAverage);
        _onBeat = config.ReadInt(_onBeat);
        _beatFrames = config.ReadInt(_beatFrames);
    }

    public override void Restart() => _framesLeft = 0;

    public override int Render(AvsRenderContext context, int[] framebuffer, int[] fbout)
    {
        if (_enabled == 0)
        {
            return 0;
        }

        // A beat posts the beat quality, which then counts back to the base quality over the
        // beat's run.
        if (_onBeat != 0 && context.IsBeat)
        {
            _thisQuality = _beatQuality;
            _framesLeft = _beatFrames;
        }
        else if (_framesLeft == 0)
        {
            _thisQuality = _quality;
        }

        int returnValue = 0;

        // At full quality there is no visible difference, so the sampling is skipped.
        if (_thisQuality < 100)
        {
            // Quality is held at 1 or more because Draw divides by it.
            Draw(context, framebuffer, fbout, Math.Max(1, _thisQuality));
            returnValue = 1;
        }

        // The quality slides back toward the base quality over the beat's run.
        if (_framesLeft != 0)
        {
            _framesLeft--;
            if (_framesLeft != 0)
            {
                // Example: quality 50, beat quality 10 and 15 beat frames give a step of 2. The
                // quality climbs from 10 to 38 over the run and jumps to 50 once the count reaches
                // 0.
                int delta = Math.Abs(_quality - _beatQuality) / _beatFrames;
                _thisQuality += delta * (_beatQuality > _quality ? -1 : 1);
            }
        }

        return returnValue;
    }

    private void Draw(AvsRenderContext context, int[] framebuffer, int[] fbout, int quality)
    {
        int width = context.Width;
        int height = context.Height;

        if (_sourceColumn.Length != width)
        {
            _sourceColumn = new int[width];
        }

        if (_sourceRow.Length != height)
        {
            _sourceRow = new int[height];
        }

        // stepX is the cell width in 16.16 fixed point: 640 columns at quality 50 give 12.8
        // pixels. The first sample is taken half a cell in, column 6 here. Each time a cell's
        // width has gone by, the accumulator moves the read column on by the columns passed.
        int stepX = (int)(((long)width << 16) / quality);
        int stepY = (int)(((long)height << 16) / quality);

        int[] columns = _sourceColumn;
        int read = stepX >> 17;
        int accumulator = 0;
        for (int x = 0; x < width; x++)
        {
            // Clamped so the last cell's sample never passes the edge.
            columns[x] = Math.Min(read, width - 1);
            accumulator += 65536;
            if (accumulator >= stepX)
            {
                read += accumulator >> 16;
                accumulator -= stepX;
            }
        }

        int[] rows = _sourceRow;
        read = stepY >> 17;
        accumulator = 0;
        for (int y = 0; y < height; y++)
        {
            rows[y] = Math.Min(read, height - 1);
            accumulator += 65536;
            if (accumulator >= stepY)
            {
                read += accumulator >> 16;
                accumulator -= stepY;
            }
        }

        // The blend mode is read once per frame rather than once per painted pixel.
        int mode = _blend != 0 ? AvsBlendModes.Add : (_blendAverage != 0 ? AvsBlendModes.Average : 0);
        context.ForEachRow(y =>
        {
            int sourceRow = rows[y] * width;
            int destination = y * width;
            for (int x = 0; x < width; x++)
            {
                int value = framebuffer[sourceRow + columns[x]];
                // Every mode writes fbout, so the framebuffer itself is read but never changed.
                fbout[destination] = mode switch
                {
                    AvsBlendModes.Add => AvsBlend.Add(framebuffer[destination], value),
                    AvsBlendModes.Average => AvsBlend.Average(framebuffer[destination], value),
                    _ => value,
                };
                destination++;
            }
        });
    }
}
