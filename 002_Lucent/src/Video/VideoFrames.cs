using System.Runtime.InteropServices;
using LibVLCSharp.Shared;

namespace Lucent.Video;


/// <summary>
/// The newest picture of a video, held for apps to paint. The decoder draws each new picture straight into
/// shared memory, so playing a movie never makes a picture per frame; the memory is two pictures (one being
/// drawn, one just finished), sized again whenever the picture size changes.
/// </summary>
public sealed class VideoFrames : IDisposable
{
	// The largest picture shown (4K); bigger videos are scaled down to fit it.
	public const int MaxWidth = 3840;
	/// <summary>
	/// Callers that size pictures through SizeFor never get a side past these; SetSize itself takes
	/// any size it's given.
	/// </summary>
	public const int MaxHeight = 2160;

	private readonly object _gate = new();
	private nint _drawing;
	private nint _finished;
	/// <summary>
	/// Width * Height * 4 for the current size, so both buffers hold exactly one unpadded picture;
	/// 0 while nothing is allocated.
	/// </summary>
	private int _bytes;
	private bool _disposed;

	public int Width { get; private set; }
	public int Height { get; private set; }

	// Pictures are drawn 4 bytes a pixel, top line first, and never padded.
	public int Stride => Width * 4;

	// How many pictures have arrived since the memory was last sized.
	public long Count { get; private set; }

	/// <summary>Called in the lock when a picture arrives, with its pixels, width, height and stride: the
	/// pixels are read but not copied, and are only valid until this returns.</summary>
	internal Action<nint, int, int, int>? Shown { get; set; }

	/// <summary>How big a picture is once it's shown, given its own size and shape: at most
	/// <see cref="MaxWidth"/> by <see cref="MaxHeight"/> (bigger pictures are scaled down, never stretched),
	/// with both sides even for the decoder. A picture with no shape of its own counts as square
	/// pixels; a side it doesn't know is 0.</summary>
	public static (int Width, int Height) SizeFor(int width, int height, uint aspectNum, uint aspectDen)
	{
		if (width <= 0 || height <= 0)
			return (0, 0);
		// The width in square pixels: with a sample shape of 4:3, a 720-wide picture counts as 960
		// wide.
		double shape = width;
		if (aspectNum > 0 && aspectDen > 0 && aspectNum != aspectDen)
			shape = width * (double)aspectNum / aspectDen;
		// Never bigger than the maximum: a small video plays at its own size, a big one scales down.
		double scale = Math.Min(1.0, Math.Min(MaxWidth / shape, MaxHeight / (double)height));
		// Rounding half the side, then doubling, makes it even; Math.Max keeps a tiny picture at 2
		// rather than 0.
		int w = Math.Max(2, (int)Math.Round(shape * scale / 2) * 2);
		int h = Math.Max(2, (int)Math.Round(height * scale / 2) * 2);
		return (w, h);
	}

	// Called on the decoding thread when the picture size is set: prepares the memory for that size.
	internal void SetSize(int width, int height)
	{
		lock (_gate)
		{
			// The same size with memory already in place keeps the buffers, so the newest picture
			// and Count survive a repeated format call.
			if (width == Width && height == Height && _drawing != 0)
				return;
			// Free resets Count, so a picture of the old size is never offered as the newest at
			// the new size.
			Free();
			Width = width;
			Height = height;
			_bytes = width * height * 4;
			_drawing = Allocate(_bytes);
			_finished = Allocate(_bytes);
		}
	}

	// Where the next picture is drawn, before the player decodes it. 0 while nothing is allocated.
	internal nint BeginPicture()
	{
		lock (_gate)
			return _drawing;
	}

	// The decoder has drawn the picture it was given: it becomes the newest one and is offered to Shown,
	// still in the lock.
	internal void FinishPicture()
	{
		lock (_gate)
		{
			// Swapping rather than copying: the decoder's next picture goes into the old finished
			// buffer, which nobody reads outside the lock.
			var finished = _finished;
			var drawn = _drawing;
			_drawing = finished;
			_finished = drawn;
			Count++;
			if (_finished != 0)
				Shown?.Invoke(_finished, Width, Height, Stride);
		}
	}

	/// <summary>Calls <paramref name="copy"/> with the newest picture's memory, still in the lock: no picture arrives
	/// until it returns, and the memory isn't freed while this runs.</summary>
	public bool CopyLatest(Action<nint, int, int, int> copy)
	{
		lock (_gate)
		{
			// Count guards the buffer that is still only filled with black right after sizing.
			if (Count == 0 || _finished == 0)
				return false;
			copy(_finished, Width, Height, Stride);
			return true;
		}
	}

	// A private copy of the newest picture, for an app that keeps pixels rather than taking them as they
	// come (a recording taking screenshots). Null until a picture has arrived.
	public byte[]? Snapshot()
	{
		byte[]? pixels = null;
		CopyLatest((source, _, _, _) =>
		{
			// _bytes is read inside the lock CopyLatest holds, so it matches the buffer being
			// copied.
			pixels = new byte[_bytes];
			Marshal.Copy(source, pixels, 0, _bytes);
		});
		return pixels;
	}

	// After this there are no pictures and Count is 0.
	public void Dispose()
	{
		lock (_gate)
		{
			_disposed = true;
			Free();
		}
	}

	// A little extra past the end for the reads the drawing makes near its edge; filled with opaque black.
	private unsafe nint Allocate(int bytes)
	{
		// After Dispose nothing is allocated again, so a late SetSize from the decoding thread
		// leaves both buffers at 0.
		if (_disposed || bytes <= 0)
			return 0;
		var start = Marshal.AllocHGlobal(bytes + AlignTail);
		// Only whole pixels are filled; the tail past bytes stays as allocated.
		new Span<uint>((void*)start, bytes / 4).Fill(0xFF000000);
		return start;
	}

	private const int AlignTail = 32;

	private void Free()
	{
		if (_drawing != 0)
			Marshal.FreeHGlobal(_drawing);
		if (_finished != 0)
			Marshal.FreeHGlobal(_finished);
		_drawing = _finished = 0;
		Width = Height = 0;
		_bytes = 0;
		Count = 0;
	}
}
