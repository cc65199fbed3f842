/*
 * Computes cubic-curve tangents for unit-spaced values without overshoot: interior points take a
 * harmonic mean of neighbouring slopes, and the two ends take a three-point estimate clamped by
 * Limit.
 */
namespace SpectrumAnalyzer.Core;

public static class MonotoneCurve
{
    /// <summary>Calculates endpoint-aware, monotone cubic tangents.</summary>
    public static void Tangents(ReadOnlySpan<double> values, Span<double> tangents)
    {
        if (values.Length < 2 || tangents.Length < values.Length)
            throw new ArgumentException("The curve requires at least two values.");

        int last = values.Length - 1;
        for (int index = 1; index < last; index++)
        {
            double left = values[index] - values[index - 1];
            double right = values[index + 1] - values[index];
            // Zero at a local extremum; otherwise, e.g., slopes 1 and 3 give 2·1·3/4 = 1.5.
            tangents[index] = left * right <= 0
                ? 0
                : (2 * left * right) / (left + right);
        }

        double leftDelta = values[1] - values[0];
        double rightDelta = values[last] - values[last - 1];
        tangents[0] = leftDelta;
        tangents[last] = rightDelta;
        if (last == 1) return;

        tangents[0] = Limit((3 * leftDelta - (values[2] - values[1])) / 2, leftDelta);
        tangents[last] = Limit((3 * rightDelta - (values[last - 1] - values[last - 2])) / 2,
            rightDelta);
    }

    /// <summary>
    /// Zero when the estimate's sign opposes the end slope, else its magnitude capped at three
    /// times that slope.
    /// </summary>
    private static double Limit(double tangent, double delta)
    {
        return tangent * delta <= 0
            ? 0
            : Math.CopySign(Math.Min(Math.Abs(tangent), 3 * Math.Abs(delta)), delta);
    }
}
