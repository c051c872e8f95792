using System.Buffers;
using NAudio.Dsp;

namespace Lucent.Editor.Dsp;

/// <summary>
/// An in-place complex transform of one power-of-two size over separate real and imaginary
/// arrays, handed on to NAudio's radix-2 transform. Neither direction is scaled: a forward then
/// inverse pass returns the input times the size, which callers divide out themselves. One
/// instance may be used from several threads at once: each transform borrows its own buffer.
/// </summary>
public sealed class Fft
{
    private readonly int _size;
    private readonly int _exponent;

    public Fft(int size)
    {
        if (size < 2 || (size & (size - 1)) != 0)
            throw new ArgumentException("The transform size must be a power of two.", nameof(size));
        _size = size;
        _exponent = System.Numerics.BitOperations.Log2((uint)size);
    }

    public void Transform(double[] re, double[] im, bool inverse = false)
    {
        var data = ArrayPool<Complex>.Shared.Rent(_size);
        for (int i = 0; i < _size; i++)
        {
            data[i].X = (float)re[i];
            data[i].Y = (float)im[i];
        }
        FastFourierTransform.FFT(!inverse, _exponent, data);
        // NAudio divides the forward pass by the size; that is undone so both directions match.
        double scale = inverse ? 1.0 : _size;
        for (int i = 0; i < _size; i++)
        {
            re[i] = data[i].X * scale;
            im[i] = data[i].Y * scale;
        }
        ArrayPool<Complex>.Shared.Return(data);
    }
}
