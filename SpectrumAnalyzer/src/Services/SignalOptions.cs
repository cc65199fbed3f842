namespace SpectrumAnalyzer.Services;

/// <summary>
/// What the generator plays: the tone's frequency, the sweep's start, end (Hz) and length
/// (seconds), the level in dBFS and the phase in radians at which a new signal starts.
/// </summary>
public sealed record SignalOptions(
    SignalKind Kind,
    double Frequency,
    double From,
    double To,
    double Duration,
    double Level,
    double StartPhase);
