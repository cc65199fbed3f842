/*
 * Checks Radix2Fft, which transforms separate real and imaginary arrays in place, against a
 * hand-worked result and a direct sum, and checks the sizes and span lengths it refuses.
 */
using SpectrumAnalyzer.Core;

namespace SpectrumAnalyzer.Core.Tests;

public class TransformTests
{
    [Fact]
    public void MatchesAKnownTransform()
    {
        double[] real = [1, 2, 3, 4], imaginary = new double[4];
        new Radix2Fft(4).Transform(real, imaginary);
        // Bin 0 is the sum 1 + 2 + 3 + 4 = 10; bin 1 is -2 + 2i and bin 3 its conjugate.
        double[] expectedReal = [10, -2, -2, -2], expectedImaginary = [0, 2, 0, -2];
        for (int index = 0; index < 4; index++)
        {
            Assert.Equal(expectedReal[index], real[index], 9);
            Assert.Equal(expectedImaginary[index], imaginary[index], 9);
        }
    }

    [Fact]
    public void MatchesTheDirectSumForEightPoints()
    {
        double[] input = [0.3, -1, 2.5, 0, 1, 4, -2, 0.7];
        double[] real = [.. input], imaginary = new double[8];
        new Radix2Fft(8).Transform(real, imaginary);
        for (int k = 0; k < 8; k++)
        {
            double sumReal = 0, sumImaginary = 0;
            for (int n = 0; n < 8; n++)
            {
                // The direct sum uses e^(-2πikn/8), so the transform must use the same negative
                // exponent.
                sumReal += input[n] * Math.Cos(-2 * Math.PI * k * n / 8);
                sumImaginary += input[n] * Math.Sin(-2 * Math.PI * k * n / 8);
            }
            Assert.Equal(sumReal, real[k], 9);
            Assert.Equal(sumImaginary, imaginary[k], 9);
        }
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(6)]
    public void SizeMustBeAPowerOfTwoOfAtLeastTwo(int size) =>
        Assert.Throws<ArgumentOutOfRangeException>(() => new Radix2Fft(size));

    [Fact]
    public void RejectsSpansOfTheWrongLength() =>
        Assert.Throws<ArgumentException>(() => new Radix2Fft(4).Transform(new double[4], new double[8]));
}
