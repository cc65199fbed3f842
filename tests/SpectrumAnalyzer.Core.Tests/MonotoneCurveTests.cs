/*
 * Checks MonotoneCurve.Tangents, which fills a caller-owned tangent array from a run of values so
 * that a Bezier plot through them keeps each segment between its end values.
 */
using SpectrumAnalyzer.Core;

namespace SpectrumAnalyzer.Core.Tests;

public class MonotoneCurveTests
{
    [Fact]
    public void ControlPointsNeverOvershootTheirSegment()
    {
        double[] values = [0, 1, 2, 10, 10.5, 40, 40, 41];
        var tangents = new double[values.Length];
        MonotoneCurve.Tangents(values, tangents);
        // The plot places Bezier control points a third of a tangent from each end.
        for (int index = 0; index < values.Length - 1; index++)
        {
            double low = Math.Min(values[index], values[index + 1]), high = Math.Max(values[index], values[index + 1]);
            // For the segment from 2 to 10, the leading tangent may be at most three times the
            // rise, 24, or the control point would pass 10.
            Assert.InRange(values[index] + tangents[index] / 3, low, high);
            Assert.InRange(values[index + 1] - tangents[index + 1] / 3, low, high);
        }
    }

    [Fact]
    public void AnExtremumHasAFlatTangent()
    {
        var tangents = new double[3];
        MonotoneCurve.Tangents([0, 5, 0], tangents);
        Assert.Equal(0, tangents[1]);
        // Each end tangent is twice its segment's slope of ±5.
        Assert.Equal(10, tangents[0]);
        Assert.Equal(-10, tangents[2]);
    }

    [Fact]
    public void TwoValuesShareTheirSlope()
    {
        var tangents = new double[2];
        MonotoneCurve.Tangents([1, 4], tangents);
        Assert.Equal([3.0, 3.0], tangents);
    }

    [Fact]
    public void TooFewValuesOrTangentsAreRejected()
    {
        Assert.Throws<ArgumentException>(() => MonotoneCurve.Tangents([1], new double[1]));
        // A single value is too few, and the tangent array must match the values' length.
        Assert.Throws<ArgumentException>(() => MonotoneCurve.Tangents([1, 2, 3], new double[2]));
    }
}
