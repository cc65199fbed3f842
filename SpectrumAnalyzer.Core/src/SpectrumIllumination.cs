/*
 * Keeps a glow value per band/row cell, ages each band's peak marker and tracks an overall
 * activity level from a PresentationState. Configure sets the grid size that Update iterates over.
 * Update lights the cells under each bar, fades the rest and eases Activity toward a mix of the
 * strongest and mean band levels.
 */
namespace SpectrumAnalyzer.Core;

/// <summary>Per-cell bloom retention and peak ages for a band and row grid.</summary>
public sealed class SpectrumIllumination
{
    private float[] _retention = Array.Empty<float>();
    private readonly double[] _previousPeaks = new double[SpectrumFrame.BandCapacity];

    public int Bands { get; private set; }
    public int Rows { get; private set; }
    public double Activity { get; private set; }
    public ReadOnlySpan<float> Retention => _retention;
    public double[] PeakAge { get; } = new double[SpectrumFrame.BandCapacity];

    public void Configure(int bands, int rows)
    {
        if (bands is < 1 or > SpectrumFrame.BandCapacity || rows < 1)
            throw new ArgumentOutOfRangeException(nameof(bands));
        // An unchanged size keeps the existing retention; any change reallocates and resets.
        if (Bands == bands && Rows == rows) return;

        Bands = bands;
        Rows = rows;
        _retention = new float[bands * rows];
        Reset();
    }

    public void Reset()
    {
        Array.Clear(_retention);
        Array.Fill(_previousPeaks, -72);
        Array.Fill(PeakAge, 3);
        Activity = 0;
    }

    public void Update(
        PresentationState state,
        double elapsedSeconds,
        double persistenceSeconds)
    {
        double dt = Math.Clamp(elapsedSeconds, 0, 0.25);
        // After persistenceSeconds, a fading cell keeps about e^−3 ≈ 5% of its glow; persistence
        // under 0.03 s is treated as 0.03.
        float decay = (float)Math.Exp(-dt * 3 / Math.Max(0.03, persistenceSeconds));
        double bandEnergy = 0;
        double strongest = 0;
        for (int band = 0; band < Bands; band++)
        {
            double normalized = state.IsSilent
                ? 0
                : Math.Clamp((state.Bars[band] + 72) / 72, 0, 1);
            // Cells are band-major; a bar at −36 dB normalizes to 0.5 and fully lights 8 of 16
            // rows.
            int lit = (int)Math.Round(normalized * Rows);
            bandEnergy += normalized;
            strongest = Math.Max(strongest, normalized);

            for (int row = 0; row < Rows; row++)
            {
                int cell = band * Rows + row;
                float next = row < lit ? 1 : _retention[cell] * decay;
                _retention[cell] = next < 0.012f ? 0 : next;
            }

            // Age restarts only when the peak rose by more than 0.08 dB; otherwise it grows,
            // capped at 8 s.
            if (state.Peaks[band] > _previousPeaks[band] + 0.08)
                PeakAge[band] = 0;
            else
                PeakAge[band] = Math.Min(8, PeakAge[band] + dt);
            _previousPeaks[band] = state.Peaks[band];
        }

        double target = state.IsSilent
            ? 0
            : 0.65 * strongest + 0.35 * bandEnergy / Bands;
        Activity += (target - Activity) *
            (1 - Math.Exp(-dt / (target > Activity ? 0.045 : 0.24)));
    }
}
