/*
 * Computes an unscaled forward discrete Fourier transform in place for a fixed power-of-two
 * length. The constructor precomputes the bit-reversal permutation and the e^(−2πik/N) twiddle
 * factors for k < N/2. Transform first reorders both spans by that permutation and then runs
 * iterative butterfly passes, leaving the spectrum in natural order.
 */
using System.Numerics;

namespace SpectrumAnalyzer.Core;

/// <summary>Small in-place, bit-reversed radix-2 FFT.</summary>
public sealed class Radix2Fft
{
    public int Size { get; }
    private readonly int[] _reverse;
    private readonly double[] _cos;
    private readonly double[] _sin;

    public Radix2Fft(int size)
    {
        if (size < 2 || (size & (size - 1)) != 0)
            throw new ArgumentOutOfRangeException(nameof(size));

        Size = size;
        _reverse = new int[size];
        _cos = new double[size / 2];
        _sin = new double[size / 2];
        int bits = BitOperations.Log2((uint)size);
        for (int index = 0; index < size; index++)
        {
            int value = 0, source = index;
            for (int bit = 0; bit < bits; bit++)
            {
                // Mirrors the index's low bits, e.g. for size 8, index 1 (001) maps to 4 (100).
                value = (value << 1) | (source & 1);
                source >>= 1;
            }
            _reverse[index] = value;
        }
        for (int index = 0; index < _cos.Length; index++)
        {
            (_sin[index], _cos[index]) =
                Math.SinCos(-2 * Math.PI * index / size);
        }
    }

    public void Transform(Span<double> real, Span<double> imaginary)
    {
        if (real.Length != Size || imaginary.Length != Size)
            throw new ArgumentException("Incorrect FFT length.");

        for (int index = 0; index < Size; index++)
        {
            int other = _reverse[index];
            // Swapping only when the partner is larger exchanges each pair once; a second swap
            // would undo the first.
            if (other <= index) continue;
            (real[index], real[other]) = (real[other], real[index]);
            (imaginary[index], imaginary[other]) =
                (imaginary[other], imaginary[index]);
        }

        for (int width = 2; width <= Size; width <<= 1)
        {
            // Pass width doubles from 2 to Size, and step strides the twiddle table so each pass
            // uses the angles for its own width, e.g. width 2 uses only index 0.
            int half = width / 2, step = Size / width;
            for (int offset = 0; offset < Size; offset += width)
            {
                for (int pair = 0, twiddle = 0; pair < half; pair++)
                {
                    int even = offset + pair, odd = even + half;
                    double xr = _cos[twiddle] * real[odd] - _sin[twiddle] * imaginary[odd];
                    double xi = _sin[twiddle] * real[odd] + _cos[twiddle] * imaginary[odd];
                    real[odd] = real[even] - xr;
                    imaginary[odd] = imaginary[even] - xi;
                    real[even] += xr;
                    imaginary[even] += xi;
                    twiddle += step;
                }
            }
        }
    }
}
