/*
 * Turns each SpectrumFrame into display values: an automatic gain, BandCount smoothed bars, slower
 * averages, falling peak markers and level meters, with bars, peaks and levels floored at −72 dB.
 * Update takes the time since its previous call, because every value eases toward its target
 * through the elapsed-time exponential in Smooth. Reset returns everything to the floor.
 */
namespace SpectrumAnalyzer.Core;

/// <summary>Converts measured spectrum data into stable, musical visual state.</summary>
public sealed class PresentationState
{
    public int BandCount { get; set; } = 96;
    public bool AutoScale { get; set; } = true;
    public double Gain { get; private set; }
    public double LeftLevel { get; private set; } = -72;
    public double RightLevel { get; private set; } = -72;
    public bool IsSilent { get; private set; } = true;
    public double MaximumFrequency { get; private set; } = 20000;
    public double[] Bars { get; } = new double[SpectrumFrame.BandCapacity];
    public double[] Average { get; } = new double[SpectrumFrame.BandCapacity];
    public double[] Peaks { get; } = new double[SpectrumFrame.BandCapacity];
    private readonly double[] _hold = new double[SpectrumFrame.BandCapacity];

    public PresentationState()
    {
        Reset();
    }

    public void Reset()
    {
        Array.Fill(Bars, -72);
        Array.Fill(Average, -72);
        Array.Fill(Peaks, -72);
        Array.Clear(_hold);
        Gain = 0;
        LeftLevel = RightLevel = -72;
        IsSilent = true;
    }

    public void Update(SpectrumFrame frame, double elapsedSeconds, bool stale)
    {
        double dt = Math.Clamp(elapsedSeconds, 0, 0.25);
        double maximum = -120;
        foreach (double band in frame.Bands) maximum = Math.Max(maximum, band);
        IsSilent = stale || Math.Max(frame.RmsLeft, frame.RmsRight) < -80;
        MaximumFrequency = frame.MaximumFrequency > 20
            ? frame.MaximumFrequency
            : 20000;

        // Gain lifts the loudest band toward −8 dB, e.g. a −30 dB maximum gives +22. It rises with
        // tau 0.85 s and falls faster with 0.18 s.
        double targetGain = AutoScale && !IsSilent
            ? Math.Clamp(-8 - maximum, -18, 36)
            : 0;
        Gain = Smooth(Gain, targetGain, dt, targetGain < Gain ? 0.18 : 0.85);

        for (int index = 0; index < BandCount; index++)
        {
            // Each bar takes the loudest of the frame bands its share of the 128 overlaps, e.g.
            // with 96 bars, bar 1 spans 1.33..2.67 and reads bands 1 and 2.
            double startPosition = index * SpectrumFrame.BandCapacity / (double)BandCount;
            double endPosition = (index + 1) * SpectrumFrame.BandCapacity / (double)BandCount;
            double peak = -120;
            for (int band = (int)startPosition;
                 band < Math.Ceiling(endPosition) && band < frame.Bands.Length; band++)
                peak = Math.Max(peak, frame.Bands[band]);

            double target = IsSilent
                ? -72
                : Math.Clamp(peak + Gain, -72, 0);
            Bars[index] = Smooth(Bars[index], target, dt,
                target > Bars[index] ? 0.024 : 0.19);
            Average[index] = Smooth(Average[index], target, dt, 0.75);
            // A bar reaching its peak marker restarts a 0.65 s hold; after the hold, the marker
            // falls 19 dB per second but never below the bar.
            if (Bars[index] >= Peaks[index])
            {
                Peaks[index] = Bars[index];
                _hold[index] = 0.65;
            }
            else if (_hold[index] > 0)
            {
                _hold[index] -= dt;
            }
            else
            {
                Peaks[index] = Math.Max(Bars[index], Peaks[index] - dt * 19);
            }
        }

        LeftLevel = Smooth(LeftLevel, stale ? -72 : Math.Max(-72, frame.PeakLeft),
            dt, frame.PeakLeft > LeftLevel ? 0.018 : 0.24);
        RightLevel = Smooth(RightLevel, stale ? -72 : Math.Max(-72, frame.PeakRight),
            dt, frame.PeakRight > RightLevel ? 0.018 : 0.24);
    }

    /// <summary>
    /// Exponential approach: dt 0.0167 s with tau 0.19 covers about 8.4% of the gap, and dt 0
    /// leaves the value unchanged.
    /// </summary>
    private static double Smooth(double current, double target, double dt, double tau)
    {
        return current + (target - current) * (1 - Math.Exp(-dt / tau));
    }
}
