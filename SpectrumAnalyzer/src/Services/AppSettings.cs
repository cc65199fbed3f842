namespace SpectrumAnalyzer.Services;

/// <summary>The display and device choices kept between runs.</summary>
public sealed class AppSettings
{
    public int Bands { get; set; } = 96;
    public string Palette { get; set; } = "Aurora";
    public string VisualIntensity { get; set; } = "Studio";
    public int FramesPerSecond { get; set; } = 60;
    public bool AutoScale { get; set; } = true;
    public bool HoldPeaks { get; set; } = true;
    public bool Glow { get; set; } = true;
    public bool ShowHistory { get; set; }
    /// <summary>"" means the system's default output.</summary>
    public string DeviceId { get; set; } = "";
}
