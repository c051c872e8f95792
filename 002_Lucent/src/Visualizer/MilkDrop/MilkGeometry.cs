using System;
using System.Collections.Generic;

namespace Lucent.Visualizer.MilkDrop;

/// <summary>One (0..1) gamma coded sRGB straight alpha color, as an EEL program would assign it.</summary>
public readonly record struct MilkColor(float R, float G, float B, float A)
{
    /// <summary>A color from components, clamped into [0, 1], with non-finite components as zero.</summary>
    public static MilkColor From(double r, double g, double b, double a) =>
        new(Clamp(r), Clamp(g), Clamp(b), Clamp(a));

    /// <summary>
    /// NaN and infinities become zero instead of reaching the vertex data, and everything else is
    /// clamped into [0, 1].
    /// </summary>
    private static float Clamp(double value) =>
        double.IsFinite(value) ? (float)Math.Clamp(value, 0.0, 1.0) : 0f;
}

/// <summary>One contiguous draw call's range of vertices and its raster state.</summary>
public readonly record struct MilkDrawBatch(int FirstVertex, int VertexCount, bool Additive, bool Textured);

/// <summary>
/// The preset's waveform and custom shapes, as one growable vertex stream: signed vertex
/// units in [-1, 1], normalized texture coordinates in [0, 1], and four floats of straight
/// alpha gamma colour per vertex. Both engines emit into this, batch by batch.
/// </summary>
public sealed class MilkGeometry
{
    /// <summary>Eight floats per interleaved vertex: two position, two texture, four colour.</summary>
    public const int FloatsPerVertex = 8;

    /// <summary>A cap generous enough that no preset could reach it by accident, since a value that did is a script bug.</summary>
    public const int MaxVertices = 262144;

    private readonly List<MilkDrawBatch> _batches = [];
    private float[] _data = new float[4096 * FloatsPerVertex];
    private bool _additive;
    private bool _textured;
    private int _batchStart;
    /// <summary>
    /// These defaults assume a 1024 by 768 backbuffer until Clear supplies the real size.
    /// </summary>
    private float _pixelX = 2f / 1024;
    private float _pixelY = 2f / 768;

    /// <summary>The interleaved vertex buffer; only the first <see cref="VertexCount"/> are meaningful.</summary>
    public float[] Data => _data;

    /// <summary>The number of vertices currently in this geometry's buffer.</summary>
    public int VertexCount { get; private set; }

    /// <summary>The contiguous draw runs in the order they were emitted.</summary>
    public IReadOnlyList<MilkDrawBatch> Batches => _batches;

    /// <summary>The width a drawn stroke should have, in pixels, scaled with the backbuffer height.</summary>
    public float LineWidth { get; private set; } = 1f;

    /// <summary>Resets for a new frame at this backbuffer size, which fixes the size of a pixel in vertex units.</summary>
    public void Clear(int width, int height)
    {
        VertexCount = 0;
        _batches.Clear();
        _batchStart = 0;
        // Vertex space spans two units, so one pixel is 2 / width; at width 1920 that is about
        // 0.00104, and a size of zero is treated as one.
        _pixelX = 2f / Math.Max(1, width);
        _pixelY = 2f / Math.Max(1, height);
        // Below 800 pixels of height the width stays at one, and at 1600 it is two.
        LineWidth = Math.Max(1f, height / 800f);
    }

    /// <summary>
    /// Selects the raster state for everything emitted from this point, closing
    /// the previous batch first when the state actually changes.
    /// </summary>
    public void Use(bool additive, bool textured = false)
    {
        // Repeating the same state leaves the batch open, so consecutive draws with equal state
        // share one draw call.
        if (additive == _additive && textured == _textured)
        {
            return;
        }

        Flush();
        _additive = additive;
        _textured = textured;
    }

    /// <summary>
    /// Ends the current state batch if it drew anything, and the next batch carries on from
    /// where it left off in the vertex data.
    /// </summary>
    public void Flush()
    {
        // A batch is recorded only when it has vertices, so a state change with nothing drawn adds
        // no empty batch.
        if (VertexCount > _batchStart)
        {
            _batches.Add(new MilkDrawBatch(_batchStart, VertexCount - _batchStart, _additive, _textured));
        }

        _batchStart = VertexCount;
    }

    /// <summary>One triangle, colored per vertex exactly as an EEL program assigns them.</summary>
    public void Triangle(
        float x0, float y0, MilkColor c0,
        float x1, float y1, MilkColor c1,
        float x2, float y2, MilkColor c2)
    {
        // A triangle that would cross the cap is dropped whole, so the buffer always holds
        // complete triangles.
        if (VertexCount + 3 > MaxVertices) return;
        Vertex(x0, y0, 0, 0, c0);
        Vertex(x1, y1, 0, 0, c1);
        Vertex(x2, y2, 0, 0, c2);
    }

    /// <summary>
    /// One textured triangle. Shape textures are always clamped, and the graph from the
    /// back buffer can read outside [0, 1], so the shader clamps rather than wraps.
    /// </summary>
    public void TexturedTriangle(
        float x0, float y0, float u0, float v0, MilkColor c0,
        float x1, float y1, float u1, float v1, MilkColor c1,
        float x2, float y2, float u2, float v2, MilkColor c2)
    {
        if (VertexCount + 3 > MaxVertices) return;
        Vertex(x0, y0, u0, v0, c0);
        Vertex(x1, y1, u1, v1, c1);
        Vertex(x2, y2, u2, v2, c2);
    }

    /// <summary>An axis aligned rectangle from its four edges, as two triangles.</summary>
    public void Rectangle(float left, float bottom, float right, float top, MilkColor color)
    {
        Triangle(left, bottom, color, right, bottom, color, left, top, color);
        Triangle(left, top, color, right, bottom, color, right, top, color);
    }

    /// <summary>
    /// A line drawn as a quadrangle, with its colours blended along it. With no texture
    /// bound a one pixel line rasterises to nothing on either backend, so every line the
    /// engine emits goes through here at a positive width.
    /// </summary>
    public void Line(
        float x0, float y0, MilkColor c0,
        float x1, float y1, MilkColor c1,
        float width)
    {
        // Working in pixels makes the width uniform on non-square backbuffers, since one vertex
        // unit spans a different number of pixels on each axis.
        var dx = (x1 - x0) / _pixelX;
        var dy = (y1 - y0) / _pixelY;
        var length = MathF.Sqrt(dx * dx + dy * dy);
        // A zero length or non-finite segment has no direction for its perpendicular, so it draws
        // nothing rather than dividing by zero.
        if (length < 0.0001f || !float.IsFinite(length)) return;

        // The offset is the perpendicular scaled to half the width and then converted back to
        // vertex units on each axis.
        var half = width * 0.5f / length;
        var offX = -dy * half * _pixelX;
        var offY = dx * half * _pixelY;
        Triangle(x0 - offX, y0 - offY, c0, x1 - offX, y1 - offY, c1, x0 + offX, y0 + offY, c0);
        Triangle(x0 + offX, y0 + offY, c0, x1 - offX, y1 - offY, c1, x1 + offX, y1 + offY, c1);
    }

    /// <summary>A filled square point, <paramref name="size"/> pixels across, for waveforms drawn in dots mode.</summary>
    public void Dot(float x, float y, MilkColor color, float size)
    {
        if (!float.IsFinite(x) || !float.IsFinite(y)) return;
        // Half the size is converted separately per axis so the dot comes out square in pixels.
        var half = size * 0.5f * _pixelX;
        var halfY = size * 0.5f * _pixelY;
        Rectangle(x - half, y - halfY, x + half, y + halfY, color);
    }

    /// <summary>
    /// A polyline with per point <paramref name="colors"/>, closed off by joining the last point
    /// to the first when the preset asked for it, or drawn as separate dots.
    /// </summary>
    public void Strip(ReadOnlySpan<float> xs, ReadOnlySpan<float> ys, ReadOnlySpan<MilkColor> colors, int count, bool loop,
        bool dots, bool thick)
    {
        if (dots)
        {
            var size = LineWidth * (thick ? 3f : 1.5f);
            for (var i = 0; i < count; i++)
            {
                Dot(xs[i], ys[i], colors[i], size);
            }

            return;
        }

        var width = LineWidth * (thick ? 2.5f : 1.25f);
        // Lines join neighbours only, so fewer than two points draw nothing.
        for (var i = 0; i + 1 < count; i++)
        {
            Line(xs[i], ys[i], colors[i], xs[i + 1], ys[i + 1], colors[i + 1], width);
        }

        // Closing the loop needs at least three points; with two it would just draw the same
        // segment back again.
        if (loop && count > 2)
        {
            Line(xs[count - 1], ys[count - 1], colors[count - 1], xs[0], ys[0], colors[0], width);
        }
    }

    /// <summary>Appends one vertex, with non-finite positions as zero, growing the buffer when it is full.</summary>
    private void Vertex(float x, float y, float u, float v, MilkColor color)
    {
        var i = VertexCount * FloatsPerVertex;
        if (i + FloatsPerVertex > _data.Length)
        {
            // Growth stops at MaxVertices, and the callers' cap check guarantees no write goes
            // past that.
            Array.Resize(ref _data, Math.Min(_data.Length * 2, MaxVertices * FloatsPerVertex));
        }

        _data[i + 0] = float.IsFinite(x) ? x : 0f;
        _data[i + 1] = float.IsFinite(y) ? y : 0f;
        // Texture coordinates are stored as given, without the finite check applied to positions.
        _data[i + 2] = u;
        _data[i + 3] = v;
        _data[i + 4] = color.R;
        _data[i + 5] = color.G;
        _data[i + 6] = color.B;
        _data[i + 7] = color.A;
        VertexCount++;
    }
}
