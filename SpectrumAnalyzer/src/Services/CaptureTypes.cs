namespace SpectrumAnalyzer.Services;

/// <summary>A render endpoint; Id "" stands for the system's default output.</summary>
public sealed record OutputDevice(string Id, string Name);

/// <summary>Recording of capture session SessionId stopped with an error.</summary>
public sealed record CaptureFailure(long SessionId, string Message);
