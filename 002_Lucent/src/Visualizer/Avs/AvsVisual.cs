using System.Threading.Tasks;
using Lucent.Visualizer.MilkDrop;

namespace Lucent.Visualizer.Avs;

/// <summary>
/// The shell's side of an AVS preset: one runner, the picture size and dot scale to render at, the notes the preset
/// left, and the frame turned into pixels ready to upload.
/// </summary>
public sealed class AvsVisual
{
    /// <summary>The look setting for AVS presets.</summary>
    public static bool ModernLook { get; set; } = true;

    /// <summary>The one manager's globals, carried across every AVS preset for the visualizer's whole life.</summary>
    private static readonly EelGlobals Globals = new();

    /// <summary>Whether <paramref name="source"/> is shown in the plain look.</summary>
    public static bool ShownPlain(PresetSource source) =>
        (source.IsMilkDrop && !MilkDropLook.Modern) || (source.IsAvs && !ModernLook);

    /// <summary>
    /// Only built through Load, so every visual shares the static Globals.
    /// </summary>
    private AvsVisual(AvsPresetRunner runner) => Runner = runner;

    public AvsPresetRunner Runner { get; }
    public IReadOnlyList<string> Notes => Runner.Warnings;
    public bool NotesLogged { get; set; }
    public bool Showing { get; private set; }

    private bool _modern;
    /// <summary>
    /// Minus one makes the first Draw always feed the analyzer, whatever frame number it is given.
    /// </summary>
    private int _audioFrame = -1;
    private uint[] _upload = [];

    public static AvsVisual Load(PresetSource source)
    {
        AvsPreset preset = AvsPreset.Parse(source.Code, source.Name);
        string? folder = Path.GetDirectoryName(source.FilePath);
        return new AvsVisual(new AvsPresetRunner(preset, Globals, folder));
    }

    /// <summary>
    /// The picture's pixel size for a view of the given (DPI-scaled) points, and the dot scale Effect List passes its
    /// children.
    /// </summary>
    public static (int Width, int Height, float DotScale) PictureSize(int width, int height, float quality, bool modern)
    {
        int pictureHeight;
        if (modern)
        {
            // The modern look renders at a taller picture for the same quality, so dot scale grows
            // with it.
            pictureHeight = quality switch
            {
                < 0.5f => 540,
                < 1.5f => 720,
                < 2.5f => 900,
                _ => 1080,
            };
        }
        else
        {
            pictureHeight = quality switch
            {
                < 0.5f => 360,
                < 1.5f => 480,
                < 2.5f => 600,
                _ => 720,
            };
        }

        // Never taller than the view, and held to 16..4096 rows even for a zero or huge view.
        pictureHeight = Math.Clamp(Math.Min(pictureHeight, height), 16, 4096);
        // Width follows the view's aspect; Math.Max stops a zero height dividing by zero. A
        // 1920x1080 view at 720 rows gives 1280 wide.
        int pictureWidth = Math.Clamp((int)Math.Round(pictureHeight * (double)width / Math.Max(height, 1)), 16, 8192);
        // At 1080 rows the dot scale is 2.25; the plain look always draws at 1.
        float dotScale = modern ? Math.Max(1f, pictureHeight / 480f) : 1f;
        return (pictureWidth, pictureHeight, dotScale);
    }

    /// <summary>Renders the frame at <paramref name="time"/> seconds; returns the <c>0xAARRGGBB</c> uploads.</summary>
    public uint[] Draw(AudioAnalyzer analyzer, int frame, int viewWidth, int viewHeight, double time, float quality, bool modern)
    {
        // Coming back into view starts the preset over instead of resuming a stale picture.
        if (!Showing)
        {
            Runner.Restart();
            Showing = true;
        }

        // Several draws for one audio frame update the analyzer state only once, so beat detection
        // is not fed twice.
        if (_audioFrame != frame)
        {
            _audioFrame = frame;
            Runner.Audio.Update(analyzer);
        }

        var (pictureWidth, pictureHeight, dotScale) = PictureSize(viewWidth, viewHeight, quality, modern);
        bool rendered = Runner.Render(pictureWidth, pictureHeight, time, dotScale);

        int[] picture = Runner.Picture;
        // A look change or a new size must rebuild the upload even when the runner skipped the
        // frame for pacing.
        bool lookChanged = modern != _modern || _upload.Length != picture.Length;
        if (rendered || lookChanged)
        {
            _modern = modern;
            if (_upload.Length != picture.Length) { _upload = new uint[picture.Length]; }

            // The plain look uploads with zero alpha, the modern one fully opaque.
            uint alpha = modern ? 0xFF000000u : 0;
            uint[] upload = _upload;
            // The same for every frame a preset renders, so splitting it across cores changes nothing on screen.
            Parallel.For(0, PictureParts, part =>
            {
                // Parts split by index range, so each element is written by exactly one part and
                // the last part ends at the array's length.
                int from = picture.Length * part / PictureParts;
                int to = picture.Length * (part + 1) / PictureParts;
                for (int i = from; i < to; i++)
                {
                    upload[i] = (uint)(picture[i] & 0xFFFFFF) | alpha;
                }
            });
        }

        return _upload;
    }

    public void Hide() => Showing = false;

    private const int PictureParts = 8;
}
