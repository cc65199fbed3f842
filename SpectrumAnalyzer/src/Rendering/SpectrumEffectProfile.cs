namespace SpectrumAnalyzer.Rendering;

/// <summary>
/// The strength of every light effect for one visual intensity. Halo scales the bloom field,
/// Ambient the tint behind and around the plot, Afterglow the fading LEDs, PeakFlash the white
/// flash of a new peak, Material the LED bevel.
/// </summary>
internal sealed record SpectrumEffectProfile(
    double Halo,
    double Ambient,
    double PersistenceSeconds,
    double Afterglow,
    double PeakFlash,
    double Material,
    byte CurveHaloOpacity)
{
    public static readonly SpectrumEffectProfile Studio = new(0.9, 0.08, 0.3, 0.55, 0.75, 0.22, 60);
    private static readonly SpectrumEffectProfile Subtle = new(0.55, 0.05, 0.18, 0.35, 0.5, 0.14, 34);
    // PeakFlash stays at 1 or below: the plot mixes 0.24 + 0.7 × PeakFlash, which must not pass 1.
    private static readonly SpectrumEffectProfile Intense = new(1.3, 0.11, 0.45, 0.75, 1.0, 0.3, 90);

    public static SpectrumEffectProfile FromName(string name) => name switch
    {
        "Subtle" => Subtle,
        "Intense" => Intense,
        _ => Studio
    };
}
