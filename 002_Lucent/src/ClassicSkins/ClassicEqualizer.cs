/*
 * Draws a classic-style equalizer window into a 275 by 116 pixel canvas from skin sprites, and
 * turns pointer input into gain changes and button commands. Render paints the background, title
 * bar, buttons, a preamp slider and ten band sliders, then a cubic spline through the band gains
 * on the small graph. The pointer methods share three fields: the pressed button, whether the
 * pointer is still over it, and the slider being dragged. A gesture only takes effect after
 * PointerDown sets one of them. Drags write PreampDb or Gains and raise an event only when the
 * value differs, and a button release over the pressed button raises Command.
 */
namespace Lucent.ClassicSkins;

public sealed class ClassicEqualizer : IClassicSurface
{
	public const int BandCount = 10;

	/// <summary>
	/// Gains from -12 to +12 dB map onto a level from 0 to 1 through Level, and values beyond that
	/// range are clamped for drawing only.
	/// </summary>
	private const double MaxDb = 12;

	private const int CloseX = 264, CloseY = 3;
	private const int OnX = 14, AutoX = 40, ButtonY = 18;
	private const int PresetsX = 217;
	private const int GraphX = 86, GraphY = 17;
	private const int PreampX = 21, FirstBandX = 78, BandSpacing = 18;
	private const int SliderY = 38, SliderWidth = 14, SliderHeight = 63, ThumbTravel = 51;

	/// <summary>
	/// These sentinels share _dragging with band indices 0 to 9, so they must stay negative and
	/// distinct.
	/// </summary>
	private const int PreampSlider = -1, NoSlider = -2;

	private static readonly Sprite Background = new("eqmain", 0, 0, 275, 116);
	private static readonly Sprite TitleBar = new("eqmain", 0, 149, 275, 14);
	private static readonly Sprite TitleBarActive = new("eqmain", 0, 134, 275, 14);

	private static readonly Sprite Close = new("eqmain", 0, 116, 9, 9);
	private static readonly Sprite CloseDown = new("eqmain", 0, 125, 9, 9);

	/// <summary>
	/// Indexed by (Enabled ? 2 : 0) + (pressed ? 1 : 0), so the order is off, off pressed, on, on
	/// pressed.
	/// </summary>
	private static readonly Sprite[] On =
	[
		new("eqmain", 10, 119, 26, 12),
		new("eqmain", 128, 119, 26, 12),
		new("eqmain", 69, 119, 26, 12),
		new("eqmain", 187, 119, 26, 12)
	];

	private static readonly Sprite Auto = new("eqmain", 36, 119, 32, 12);
	private static readonly Sprite Presets = new("eqmain", 224, 164, 44, 12);
	private static readonly Sprite PresetsDown = new("eqmain", 224, 176, 44, 12);

	private static readonly Sprite Graph = new("eqmain", 0, 294, 113, 19);
	private static readonly Sprite GraphColours = new("eqmain", 115, 294, 1, 19);
	private static readonly Sprite PreampLine = new("eqmain", 0, 314, 113, 1);

	// Slider frames sit in rows of 14 starting at y = 164.
	private static Sprite SliderFrame(int frame) =>
		new("eqmain",
			13 + (frame % 14) * (SliderWidth + 1),
			164 + (frame / 14) * (SliderHeight + 2),
			SliderWidth, SliderHeight);

	private static readonly Sprite Thumb = new("eqmain", 0, 164, 11, 11);
	private static readonly Sprite ThumbDown = new("eqmain", 0, 176, 11, 11);

	private enum Button { None, Close, On, Presets }

	private readonly SkinCanvas _canvas = new(275, 116);

	private Button _pressed = Button.None;
	private bool _pressedInside;
	/// <summary>
	/// While this holds anything but NoSlider, pointer moves drive that slider and button tracking
	/// is skipped.
	/// </summary>
	private int _dragging = NoSlider;

	public ClassicEqualizer(ClassicSkin skin) => Skin = skin;

	/// <summary>
	/// The gain of each band in decibels.
	/// </summary>
	public double[] Gains { get; } = new double[BandCount];

	public ClassicSkin Skin { get; set; }

	public uint[] Pixels => _canvas.Pixels;
	public int Width => _canvas.Width;
	public int Height => _canvas.Height;

	public bool Enabled { get; set; }

	/// <summary>
	/// The gain applied in addition to every band.
	/// </summary>
	public double PreampDb { get; set; }

	/// <summary>
	/// Whether the title bar is drawn in its active state.
	/// </summary>
	public bool IsActive { get; set; } = true;

	public event Action<ClassicEqualizerCommand>? Command;

	/// <summary>
	/// Raised when the gain of a band changes, with its index from 0 upwards.
	/// </summary>
	public event Action<int, double>? BandChanged;

	/// <summary>
	/// Raised in the same way as <see cref="BandChanged"/> for the preamp.
	/// </summary>
	public event Action<double>? PreampChanged;

	public static uint[] Preview(ClassicSkin skin)
	{
		var surface = new ClassicEqualizer(skin) { Enabled = true };
		surface.Render();
		return surface.Pixels;
	}

	public void Render()
	{
		var skin = Skin;
		_canvas.Draw(skin, Background, 0, 0);
		_canvas.Draw(skin, IsActive ? TitleBarActive : TitleBar, 0, 0);
		_canvas.Draw(skin, IsDown(Button.Close) ? CloseDown : Close, CloseX, CloseY);

		int on = (Enabled ? 2 : 0) + (IsDown(Button.On) ? 1 : 0);
		_canvas.Draw(skin, On[on], OnX, ButtonY);
		_canvas.Draw(skin, Auto, AutoX, ButtonY);
		_canvas.Draw(skin, IsDown(Button.Presets) ? PresetsDown : Presets, PresetsX, ButtonY);

		DrawSlider(PreampX, PreampDb, held: _dragging == PreampSlider);
		for (int i = 0; i < BandCount; i++)
		{
			DrawSlider(BandX(i), Gains[i], held: _dragging == i);
		}

		DrawGraph();
	}

	private void DrawSlider(int left, double db, bool held)
	{
		var skin = Skin;
		double level = Level(db);
		// Level times 27 picks one of 28 frames, so 0 dB gives level 0.5 and frame 14, the first
		// frame of the second row.
		_canvas.Draw(skin, SliderFrame((int)Math.Round(level * 27)), left, SliderY);
		// At +12 dB the thumb offset is 0, the top of the slider, and at -12 dB it is 51.
		_canvas.Draw(skin, held ? ThumbDown : Thumb, left + 1, SliderY + (int)Math.Round((1 - level) * ThumbTravel));
	}

	private void DrawGraph()
	{
		var skin = Skin;
		_canvas.Draw(skin, Graph, GraphX, GraphY);

		// The graph is 19 rows tall, so curve rows run from 0 to 18.
		int scaleY = Graph.Height - 1;
		// The preamp line sits Level(PreampDb) times 18 rows below the graph top, which is row 9
		// at 0 dB.
		_canvas.Draw(skin, PreampLine, GraphX, GraphY + (int)Math.Round(Level(PreampDb) * scaleY));

		var band = new double[BandCount];
		var y = new double[BandCount];
		for (int i = 0; i < BandCount; i++)
		{
			// Bands are 12 columns apart, so the spline yields 109 samples for columns 0 to 108,
			// plotted from GraphX + 2.
			band[i] = i * 12;
			// A row of 0 is the top: +12 dB gives row 0, 0 dB gives row 9 and -12 dB gives row 18.
			y[i] = (1 - Level(Gains[i])) * scaleY;
		}

		var path = Spline(band, y);
		// Starting at the first band's row means the first column fills only its own row.
		int previous = (int)Math.Round(y[0]);
		for (int x = 0; x < path.Length; x++)
		{
			// The spline can overshoot between points, so rows are clamped to the graph.
			int point = Math.Clamp((int)Math.Round(path[x]), 0, scaleY);

			// Fill between this point and the last so steep stretches of the curve do not tear into a
			// dashed line.
			for (int row = Math.Min(point, previous); row <= Math.Max(point, previous); row++)
			{
				// Each row takes its colour from the same row of the one-pixel-wide colour strip,
				// and a null pixel is simply not plotted.
				var shade = SkinCanvas.PixelOf(skin, GraphColours, 0, row);
				if (shade is { } colour)
				{
					_canvas.Plot(GraphX + 2 + x, GraphY + row, colour);
				}
			}

			previous = point;
		}
	}

	/// <summary>
	/// A natural cubic spline through points no two of which share a column.
	/// </summary>
	private static double[] Spline(double[] x, double[] y)
	{
		int count = x.Length;
		var second = new double[count];
		var scratch = new double[count];

		// Solve the tridiagonal system with the end curvatures held at zero.
		for (int i = 1; i < count - 1; i++)
		{
			// During the forward sweep, second holds the decomposition factors, which the
			// back-substitution below turns into second derivatives.
			double sig = (x[i] - x[i - 1]) / (x[i + 1] - x[i - 1]);
			double p = sig * second[i - 1] + 2;
			second[i] = (sig - 1) / p;
			scratch[i] = (y[i + 1] - y[i]) / (x[i + 1] - x[i]) - (y[i] - y[i - 1]) / (x[i] - x[i - 1]);
			scratch[i] = (6 * scratch[i] / (x[i + 1] - x[i - 1]) - sig * scratch[i - 1]) / p;
		}

		// A zero second derivative at the last point is the natural end condition.
		second[count - 1] = 0;
		for (int i = count - 2; i >= 0; i--)
		{
			second[i] = second[i] * second[i + 1] + scratch[i];
		}

		// Walk the segments forwards producing one sample per column.
		var path = new double[(int)x[count - 1] + 1];
		int interval = 0;
		for (int column = 0; column < path.Length; column++)
		{
			// The interval stops at count - 2, so the final column still uses the last segment;
			// with spacing 12, column 13 moves past x[1] = 12 into interval 1.
			while (interval < count - 2 && column > x[interval + 1])
			{
				interval++;
			}

			double span = x[interval + 1] - x[interval];
			// The weights run from 1 to 0 and from 0 to 1 across the segment, and the cubic terms
			// vanish at both ends, so the path meets every point exactly.
			double before = (x[interval + 1] - column) / span;
			double after = (column - x[interval]) / span;
			path[column] = before * y[interval] + after * y[interval + 1]
				+ ((before * before * before - before) * second[interval]
					+ (after * after * after - after) * second[interval + 1]) * span * span / 6;
		}

		return path;
	}

	/// <summary>
	/// For example, -12 dB gives 0, 0 dB gives 0.5 and +6 dB gives 0.75.
	/// </summary>
	private static double Level(double db) => Math.Clamp((db + MaxDb) / (2 * MaxDb), 0, 1);

	/// <summary>
	/// Band 0 sits at x = 78 and band 9 at x = 240.
	/// </summary>
	private static int BandX(int band) => FirstBandX + band * BandSpacing;

	private bool IsDown(Button button) => _pressed == button && _pressedInside;

	/// <summary>
	/// Returns true only when the press hits neither a slider nor a button. A double click resets
	/// the slider to 0 dB but still leaves it dragged, so later moves keep adjusting it.
	/// </summary>
	public bool PointerDown(double x, double y, int clicks)
	{
		if (SliderAt(x, y) is { } slider)
		{
			_dragging = slider;
			if (clicks == 2)
			{
				// A double click resets the slider to flat.
				SetSlider(slider, 0);
				return false;
			}

			// A single press jumps the slider straight to the pointer.
			PointerMove(x, y);
			return false;
		}

		_pressed = ButtonAt(x, y);
		_pressedInside = _pressed != Button.None;
		return _pressed == Button.None;
	}

	public void PointerMove(double x, double y)
	{
		if (_dragging != NoSlider)
		{
			// The travel between the first and last position of the thumb is the whole range, and the
			// thumb is centred on the bar rather than hanging down from it.
			double fraction = Math.Clamp(1 - (y - SliderY - Thumb.Height / 2.0) / ThumbTravel, 0, 1);

			// Gains snap to half-decibel steps.
			double db = Math.Round((fraction * 2 - 1) * MaxDb * 2) / 2;
			SetSlider(_dragging, db);
		}
		else if (_pressed != Button.None)
		{
			// Moving off the button only clears its pressed look; the button stays captured until
			// release.
			_pressedInside = ButtonAt(x, y) == _pressed;
		}
	}

	public void PointerUp(double x, double y)
	{
		if (_dragging != NoSlider)
		{
			// The value already changed during the moves, so ending a drag raises nothing more.
			_dragging = NoSlider;
			return;
		}

		// The button is saved here because it is cleared before the switch below.
		var pressed = _pressed;
		// This re-checks the release position, so releasing away from the button cancels it.
		PointerMove(x, y);
		bool activated = _pressedInside;
		_pressed = Button.None;

		if (!activated)
		{
			return;
		}

		switch (pressed)
		{
			case Button.Close:
				Command?.Invoke(ClassicEqualizerCommand.Close);
				break;
			case Button.On:
				Command?.Invoke(ClassicEqualizerCommand.ToggleOn);
				break;
			case Button.Presets:
				Command?.Invoke(ClassicEqualizerCommand.Presets);
				break;
		}
	}

	/// <summary>
	/// Gives the presets button rectangle in canvas pixels: 217, 18, 44 by 12.
	/// </summary>
	public static (int X, int Y, int Width, int Height) PresetsButton =>
		(PresetsX, ButtonY, Presets.Width, Presets.Height);

	private void SetSlider(int slider, double db)
	{
		if (slider == PreampSlider)
		{
			// Exact comparison keeps repeated moves within one half-decibel step from raising
			// duplicate events.
			if (PreampDb != db)
			{
				PreampDb = db;
				PreampChanged?.Invoke(db);
			}

			return;
		}

		if (Gains[slider] != db)
		{
			Gains[slider] = db;
			BandChanged?.Invoke(slider, db);
		}
	}

	private static int? SliderAt(double x, double y)
	{
		// Hits cover the full 63 pixel frame height from y = 38, and the 4 pixel gaps between
		// bands return null.
		if (y < SliderY || y >= SliderY + SliderHeight)
		{
			return null;
		}

		if (x >= PreampX && x < PreampX + SliderWidth)
		{
			return PreampSlider;
		}

		for (int i = 0; i < BandCount; i++)
		{
			if (x >= BandX(i) && x < BandX(i) + SliderWidth)
			{
				return i;
			}
		}

		return null;
	}

	private static Button ButtonAt(double x, double y)
	{
		if (Inside(x, y, CloseX, CloseY, Close.Width, Close.Height))
		{
			return Button.Close;
		}

		if (Inside(x, y, OnX, ButtonY, On[0].Width, On[0].Height))
		{
			return Button.On;
		}

		if (Inside(x, y, PresetsX, ButtonY, Presets.Width, Presets.Height))
		{
			return Button.Presets;
		}

		return Button.None;
	}

	/// <summary>
	/// Ranges are half-open, so the right and bottom edges lie outside.
	/// </summary>
	private static bool Inside(double x, double y, int left, int top, int width, int height) =>
		x >= left && x < left + width && y >= top && y < top + height;
}
