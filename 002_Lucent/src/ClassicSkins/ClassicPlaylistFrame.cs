namespace Lucent.ClassicSkins;

/// <summary>
/// Winamp's playlist editor — a separate, resizable window. Like the classic
/// theme's frames, Winamp's playlist is a fixed arrangement of image tiles: the
/// top and bottom bars fill the width, the side edges fill the height, the list
/// sits between them, and its width and height step in 25- and 29-pixel blocks.
/// </summary>
/// <remarks>
/// The minimum is the stock window's 275×116; sizes then move in Winamp's own
/// steps - 25 pixels wide and 29 pixels high - so a bottom corner can pull the
/// window out to every classic size rather than only to two.
/// </remarks>
public sealed class ClassicPlaylistFrame : IClassicSurface
{
    /// <summary>The narrowest, shortest window Winamp will make.</summary>
    public const int MinWidth = 275, MinHeight = 116;
    /// <summary>Winamp's predefined widths step by 25 and heights by 29.</summary>
    public const int WidthStep = 25, HeightStep = 29;
    /// <summary>
    /// The list area lies inside these borders, so a 275×116 window leaves a 243×58 list.
    /// </summary>
    private const int TopHeight = 20, BottomHeight = 38, LeftWidth = 12, RightWidth = 20;

    /// <summary>
    /// Previous through Eject must stay consecutive and in button order, because HitTest picks a
    /// playback button by adding a 10-pixel column index to Previous.
    /// </summary>
    private enum Control
    {
        None, Close, Add, Remove, Select, Misc, List, Previous, Play, Pause, Stop,
        Next, Eject, ScrollUp, ScrollDown, Time, ScrollHandle, Resize
    }

    /// <summary>Whether the main window has Winamp focus; it selects the active title tiles.</summary>
    public bool IsActive { get; set; } = true;
    /// <summary>Running-time label shown beside the playback buttons.</summary>
    public string RunningTime { get; set; } = string.Empty;
    /// <summary>The host player's state, mirrored onto the small min:sec time display.</summary>
    public ClassicPlayState PlayState { get; set; }
    /// <summary>Playback position, drawn relative to Duration when ShowRemaining is set.</summary>
    public TimeSpan Position { get; set; }
    /// <summary>Track length; gates the remaining-time minus sign.</summary>
    public TimeSpan Duration { get; set; }
    /// <summary>Counts remaining time rather than elapsed time, as Winamp's small clock does.</summary>
    public bool ShowRemaining { get; set; }

    public ClassicPlaylistFrame(ClassicSkin skin) => Skin = skin;
    public ClassicSkin Skin { get; set; }

    /// <summary>
    /// The canvas starts at the minimum size until SetSize or Fill changes it.
    /// </summary>
    private readonly SkinCanvas _canvas = new(MinWidth, MinHeight);

    /// <summary>Fires for a click on one of the playlist's buttons.</summary>
    public event Action<ClassicPlaylistCommand>? Command;
    /// <summary>Fires while the scroll handle is dragged, with a position fraction 0–1.</summary>
    public event Action<double>? ScrollRequested;
    /// <summary>Fires while the bottom corner is dragged to a new snapped size.</summary>
    public event Action<int, int>? ResizeRequested;

    /// <summary>The current snapped content size.</summary>
    public uint[] Pixels => _canvas.Pixels;
    /// <summary>Snapped width.</summary>
    public int Width => _canvas.Width;
    /// <summary>Snapped height.</summary>
    public int Height => _canvas.Height;

    /// <summary>The list region between the borders, used by the host view.</summary>
    public (int Left, int Top, int Width, int Height) ListArea =>
        (LeftWidth, TopHeight, Width - LeftWidth - RightWidth, Height - TopHeight - BottomHeight);

    /// <summary>Snaps a requested size to the nearest Winamp increment at or above the minimum.</summary>
    public static (int Width, int Height) Snap(double width, double height) =>
        (MinWidth + Math.Max(0, (int)Math.Round((width - MinWidth) / WidthStep)) * WidthStep,
         MinHeight + Math.Max(0, (int)Math.Round((height - MinHeight) / HeightStep)) * HeightStep);

    /// <summary>Applies a stored size, snapping and flooring it at the minimum first.</summary>
    public void SetSize(int width, int height)
    {
        // Snap rounds to the nearest step, so a stored 290×130 becomes 275×116 and 290×140 becomes
        // 300×145.
        var (snappedWidth, snappedHeight) = Snap(width, height);
        _canvas.Resize(snappedWidth, snappedHeight);
    }

    /// <summary>
    /// Expands the frame to cover a larger content area, keeping the snapped
    /// floor size so the strips never collapse to zero-size frames.
    /// </summary>
    public void Fill(int width, int height) =>
        _canvas.Resize(Math.Max(MinWidth, width), Math.Max(MinHeight, height));

    /// <summary>Redraws the window from the skin's tiles.</summary>
    public void Render()
    {
        var skin = Skin;
        int width = Width, height = Height;

        // The top row is tiled first and the corners and title are drawn over it, so any tile
        // showing past them fills the rest of the width.
        _canvas.Tile(skin, IsActive ? TopTileActive : TopTile, 0, 0, width, TopHeight);
        _canvas.Draw(skin, IsActive ? TopLeftActive : TopLeft, 0, 0);
        // Title is centred using the inactive sprite's width; both title sprites are 100 wide, so
        // the active one lands in the same place.
        _canvas.Draw(skin, IsActive ? TitleActive : Title, (width - Title.Width) / 2, 0);
        _canvas.Draw(skin, IsActive ? TopRightActive : TopRight, width - TopRight.Width, 0);
        if (IsDown(Control.Close)) _canvas.Draw(skin, CloseDown, CloseRect.X, CloseRect.Y);

        int bodyHeight = height - TopHeight - BottomHeight;
        _canvas.Tile(skin, LeftTile, 0, TopHeight, LeftWidth, bodyHeight);
        _canvas.Tile(skin, RightTile, width - RightWidth, TopHeight, RightWidth, bodyHeight);
        ClassicPlaylistStyle styleColors = skin.Playlist;
        // Every list pixel is painted with the skin's background colour before the scroll handle
        // is drawn on top.
        for (int y = TopHeight; y < height - BottomHeight; y++)
            for (int x = LeftWidth; x < width - RightWidth; x++)
                _canvas.Plot(x, y, styleColors.NormalBackground);
        _canvas.Draw(skin,
            IsDown(Control.ScrollHandle) ? ScrollHandleDown : ScrollHandle,
            width - 15, HandleTop);

        int bottomTop = height - BottomHeight;
        _canvas.Tile(skin, BottomTile, 0, bottomTop, width, BottomHeight);
        _canvas.Draw(skin, BottomLeft, 0, bottomTop);
        // The visualizer strip is drawn only when the window is at least 75 pixels wider than the
        // minimum, since at 275 the two bottom corners already fill the bar.
        if (width >= MinWidth + VisualizerBackground.Width)
            _canvas.Draw(skin, VisualizerBackground, width - BottomRight.Width - VisualizerBackground.Width, bottomTop);
        int panelLeft = width - BottomRight.Width;
        _canvas.Draw(skin, BottomRight, panelLeft, bottomTop);
        // The running time sits in the bottom-right panel, padded to 18 glyphs.
        _canvas.Text(skin, RunningTime.PadRight(18), panelLeft + 7, bottomTop + 10, 90);
        DrawMiniTime(panelLeft + 66, bottomTop + 23);
    }

    // Winamp's small min:sec display below the running time: a leading minus
    // while counting remaining time, then the minute and second digit pairs.
    private void DrawMiniTime(int left, int top)
    {
        // While paused, the display is hidden for the second half of each second, so it blinks
        // once per second.
        if (PlayState == ClassicPlayState.Stopped ||
            (PlayState == ClassicPlayState.Paused && DateTime.UtcNow.Millisecond >= 500)) return;
        // Remaining time is shown only when a duration is known; with a zero duration the clock
        // falls back to elapsed time and shows no minus sign.
        bool counting = ShowRemaining && Duration > TimeSpan.Zero;
        TimeSpan time = counting ? Duration - Position : Position;
        // Negative time, such as a position past the duration, is clamped to 0:00.
        int seconds = Math.Max(0, (int)time.TotalSeconds);
        // Minutes stop at 99 so the display never needs a third digit; 125 minutes shows as 99.
        string minutes = Math.Min(99, seconds / 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        string secs = (seconds % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        // Winamp's min:sec digit columns (x 1, 7, 12, 20, 25).
        int[] columns = [1, 7, 12, 20, 25];
        char[] chars = [counting ? '-' : ' ', minutes[0], minutes[1], secs[0], secs[1]];
        for (int i = 0; i < chars.Length; i++)
            _canvas.Text(Skin, chars[i].ToString(), left + columns[i], top, width: 5);
    }

    private int HandleTravel => Math.Max(0, Height - TopHeight - BottomHeight - ScrollHandle.Height);
    /// <summary>
    /// The handle top moves from TopHeight down across HandleTravel; with a 58-high list and an
    /// 18-high handle, a fraction of 0.5 puts it 20 pixels below the top bar.
    /// </summary>
    private int HandleTop => TopHeight + (CanScroll ? (int)Math.Round(Math.Clamp(ScrollFraction, 0, 1) * HandleTravel) : 0);

    /// <summary>List scroll position as a 0–1 fraction; the host keeps it at the visible maximum.</summary>
    public double ScrollFraction { get; set; }
    /// <summary>Whether the list has more items than fit; false freezes the handle at the top.</summary>
    public bool CanScroll { get; set; }
    private Control _pressed;
    private bool _pressedInside;
    private double _grabOffset;

    /// <summary>
    /// The scroll handle keeps its pressed look even when the pointer leaves it, while buttons show
    /// as pressed only while the pointer is over them.
    /// </summary>
    private bool IsDown(Control control) =>
        _pressed == control && (_pressedInside || control == Control.ScrollHandle);
    private (int X, int Y, int Width, int Height) CloseRect => (Width - 11, 3, 9, 9);

    public (int X, int Y, int Width, int Height) ButtonRect(ClassicPlaylistCommand command) => command switch
    {
        ClassicPlaylistCommand.Add => (14, Height - 30, 22, 18),
        ClassicPlaylistCommand.Remove => (43, Height - 30, 22, 18),
        ClassicPlaylistCommand.Select => (72, Height - 30, 22, 18),
        ClassicPlaylistCommand.Misc => (101, Height - 30, 22, 18),
        ClassicPlaylistCommand.List => (Width - 44, Height - 30, 22, 18),
        _ => (0, 0, Width, Height)
    };

    /// <summary>Presses a playlist control; the title bar is draggable background.</summary>
    public bool PointerDown(double x, double y, int clicks)
    {
        _pressed = HitTest(x, y);
        _pressedInside = true;
        switch (_pressed)
        {
            case Control.None:
                return true;
            case Control.ScrollHandle:
                // The grab offset keeps the handle in the same place under the pointer while it is
                // dragged.
                _grabOffset = y - HandleTop;
                // A press on the scroll track outside the handle centres the handle on the pointer
                // and jumps there at once.
                if (_grabOffset < 0 || _grabOffset >= ScrollHandle.Height)
                {
                    _grabOffset = ScrollHandle.Height / 2.0;
                    PointerMove(x, y);
                }
                break;
            case Control.Resize:
                _grabOffset = 0;
                break;
        }
        // Returning true only for background presses lets the host drag the window from the title
        // bar and other empty areas.
        return false;
    }

    /// <summary>Scrubs the handle or resizes the window while its control is held.</summary>
    public void PointerMove(double x, double y)
    {
        switch (_pressed)
        {
            case Control.None:
                break;
            case Control.ScrollHandle:
                if (CanScroll && HandleTravel > 0)
                {
                    // Subtracting the grab offset and the top bar turns the pointer position into
                    // handle travel; for example, a pointer at y 60 with offset 9 and travel 40
                    // gives 31/40, about 0.78.
                    ScrollFraction = Math.Clamp((y - _grabOffset - TopHeight) / HandleTravel, 0, 1);
                    ScrollRequested?.Invoke(ScrollFraction);
                }
                break;
            case Control.Resize:
                // Offset so the press, at the old edge, does not jump the window by 10.
                var (width, height) = Snap(x + 10, y + 10);
                if (width != Width || height != Height) ResizeRequested?.Invoke(width, height);
                break;
            default:
                _pressedInside = HitTest(x, y) == _pressed;
                break;
        }
    }

    /// <summary>Releases the pressed control, firing its command while inside it.</summary>
    public void PointerUp(double x, double y)
    {
        Control pressed = _pressed;
        // The final move updates _pressedInside, so a release outside the button cancels its
        // command.
        PointerMove(x, y);
        bool inside = _pressedInside;
        // The press is cleared before the command fires, so a handler that triggers pointer input
        // sees no control held.
        _pressed = Control.None;
        if (inside && CommandFor(pressed) is { } command) Command?.Invoke(command);
    }

    private static ClassicPlaylistCommand? CommandFor(Control control) => control switch
    {
        Control.Close => ClassicPlaylistCommand.Close,
        Control.Add => ClassicPlaylistCommand.Add,
        Control.Remove => ClassicPlaylistCommand.Remove,
        Control.Select => ClassicPlaylistCommand.Select,
        Control.Misc => ClassicPlaylistCommand.Misc,
        Control.List => ClassicPlaylistCommand.List,
        Control.Previous => ClassicPlaylistCommand.Previous,
        Control.Play => ClassicPlaylistCommand.Play,
        Control.Pause => ClassicPlaylistCommand.Pause,
        Control.Stop => ClassicPlaylistCommand.Stop,
        Control.Next => ClassicPlaylistCommand.Next,
        Control.Eject => ClassicPlaylistCommand.Eject,
        Control.ScrollUp => ClassicPlaylistCommand.ScrollUp,
        Control.ScrollDown => ClassicPlaylistCommand.ScrollDown,
        Control.Time => ClassicPlaylistCommand.ToggleTimeMode,
        _ => null
    };

    private Control HitTest(double x, double y)
    {
        var close = CloseRect;
        if (Inside(x, y, close.X, close.Y, close.Width, close.Height)) return Control.Close;
        // Checking the close box first lets it win inside the top bar, which is otherwise
        // draggable background.
        if (y < TopHeight) return Control.None;
        int bottomTop = Height - BottomHeight;
        if (y < bottomTop)
        {
            // The scrollbar slides inset from the right edge (x = Width - 15).
            if (x >= Width - 15 && x < Width - 7) return Control.ScrollHandle;
            return Control.None;
        }
        foreach ((ClassicPlaylistCommand command, Control control) in new[]
        {
            (ClassicPlaylistCommand.Add, Control.Add), (ClassicPlaylistCommand.Remove, Control.Remove),
            (ClassicPlaylistCommand.Select, Control.Select), (ClassicPlaylistCommand.Misc, Control.Misc),
            (ClassicPlaylistCommand.List, Control.List)
        })
        {
            var rect = ButtonRect(command);
            if (Inside(x, y, rect.X, rect.Y, rect.Width, rect.Height)) return control;
        }
        int panelLeft = Width - BottomRight.Width;
        // The bottom-right 20×20 square is checked for resizing before the scroll arrows and
        // playback buttons.
        if (Inside(x, y, Width - RightWidth, Height - RightWidth, RightWidth, RightWidth)) return Control.Resize;
        if (Inside(x, y, Width - 15, bottomTop + 2, 8, 5)) return Control.ScrollUp;
        if (Inside(x, y, Width - 15, bottomTop + 8, 8, 5)) return Control.ScrollDown;
        // The playback buttons sit 10 pixels apart in the bottom-right panel.
        int transportLeft = panelLeft + 3;
        if (Inside(x, y, transportLeft, bottomTop + 22, 60, 10))
            return (Control)((int)Control.Previous + (int)((x - transportLeft) / 10));
        // The small min:sec display toggles between elapsed and remaining time.
        if (Inside(x, y, panelLeft + 66, bottomTop + 23, 30, 6)) return Control.Time;
        return Control.None;
    }

    private static bool Inside(double x, double y, int left, int top, int width, int height) =>
        x >= left && x < left + width && y >= top && y < top + height;

    // Winamp 5's pledit.bmp layout (Webamp's skinPlaylist.ts sections, relative
    // to the 275×116 minimum); every strip comes from the skin's own image.
    private static readonly Sprite TopLeft = new("pledit", 0, 21, 25, 20);
    private static readonly Sprite TopLeftActive = new("pledit", 0, 0, 25, 20);
    private static readonly Sprite Title = new("pledit", 26, 21, 100, 20);
    private static readonly Sprite TitleActive = new("pledit", 26, 0, 100, 20);
    private static readonly Sprite TopTile = new("pledit", 127, 21, 25, 20);
    private static readonly Sprite TopTileActive = new("pledit", 127, 0, 25, 20);
    private static readonly Sprite TopRight = new("pledit", 153, 21, 25, 20);
    private static readonly Sprite TopRightActive = new("pledit", 153, 0, 25, 20);
    private static readonly Sprite LeftTile = new("pledit", 0, 42, 12, 29);
    private static readonly Sprite RightTile = new("pledit", 31, 42, 20, 29);
    private static readonly Sprite BottomTile = new("pledit", 179, 0, 25, 38);
    private static readonly Sprite BottomLeft = new("pledit", 0, 72, 125, 38);
    private static readonly Sprite BottomRight = new("pledit", 126, 72, 150, 38);
    private static readonly Sprite VisualizerBackground = new("pledit", 205, 0, 75, 38);
    private static readonly Sprite CloseDown = new("pledit", 52, 42, 9, 9);
    private static readonly Sprite ScrollHandle = new("pledit", 52, 53, 8, 18);
    private static readonly Sprite ScrollHandleDown = new("pledit", 61, 53, 8, 18);
}
