/*
 * Holds one analysis result: per-bin and per-band levels, dominant tone, peak and RMS levels and
 * timing, with the dB fields starting at the −120 floor.
 */
namespace SpectrumAnalyzer.Core;

public sealed class SpectrumFrame
{
    public const int BandCapacity = 128;
    public long Version { get; set; }
    public long Timestamp { get; set; }
    public int SampleRate { get; set; }
    public double MaximumFrequency { get; set; }
    public double[] BinDb { get; }
    public double[] Bands { get; } = new double[BandCapacity];
    public double DominantFrequency { get; set; }
    public double DominantDb { get; set; } = -120;
    public double PeakLeft { get; set; } = -120;
    public double PeakRight { get; set; } = -120;
    public double RmsLeft { get; set; } = -120;
    public double RmsRight { get; set; } = -120;
    public double ProcessingMilliseconds { get; set; }

    /// <summary>
    /// A binCount of 0 gives an empty BinDb, which Copy fills with everything except bins.
    /// </summary>
    public SpectrumFrame(int binCount = 0)
    {
        BinDb = new double[binCount];
        Array.Fill(Bands, -120);
        Array.Fill(BinDb, -120);
    }
}
