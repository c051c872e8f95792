/*
 * Checks Fft against a direct sum of the discrete Fourier transform over 64 random samples in [-1,
 * 1), then runs the inverse in place on the result and expects the input back multiplied by the
 * size, because the inverse does not divide by it.
 */
using Lucent.Editor.Dsp;
using Xunit;

namespace Lucent.Tests.Editor;

public class FftTests
{
    [Fact]
    public void ForwardMatchesTheDefinitionAndInverseReturnsSizeTimesInput()
    {
        const int size = 64;
        var rng = new Random(5);
        var x = Enumerable.Range(0, size).Select(_ => rng.NextDouble() * 2 - 1).ToArray();
        var re = (double[])x.Clone();
        var im = new double[size];

        new Fft(size).Transform(re, im, inverse: false);

        for (int k = 0; k < size; k++)
        {
            double sr = 0, si = 0;
            for (int n = 0; n < size; n++)
            {
                // This is the forward kernel e^(-2πi·kn/N): the real part sums the cosines and the
                // imaginary part sums the sines of this negative angle.
                double a = -2 * Math.PI * k * n / size;
                sr += x[n] * Math.Cos(a);
                si += x[n] * Math.Sin(a);
            }
            Assert.Equal(sr, re[k], 1e-3);
            Assert.Equal(si, im[k], 1e-3);
        }

        new Fft(size).Transform(re, im, inverse: true);
        for (int n = 0; n < size; n++)
            Assert.Equal(x[n], re[n] / size, 1e-4);
    }
}
