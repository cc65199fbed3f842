using NAudio.Wave;

namespace SpectrumAnalyzer.Services;

/// <summary>
/// The generator's float signal, the same sample on every channel. Phases accumulate from sample
/// to sample, so new options take effect while playing without a jump in phase.
/// </summary>
public sealed class TestSignal : ISampleProvider
{
    /// <summary>Twelve multitone frequencies spread logarithmically over 20 Hz to 20 kHz.</summary>
    private static readonly double[] Tones = Enumerable.Range(0, 12).Select(index => 20 * Math.Pow(1000, (index + 0.5) / 12)).ToArray();
    private readonly double[] _tonePhases = new double[Tones.Length];
    private volatile SignalOptions _options;
    private double _phase, _sweepSeconds;

    public TestSignal(int sampleRate, int channels, SignalOptions options)
    {
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels);
        _options = options;
        _phase = options.StartPhase;
        // Cosines that all start at their peak make the sum reach the level at the first sample.
        Array.Fill(_tonePhases, options.StartPhase + Math.PI / 2);
    }

    public WaveFormat WaveFormat { get; }

    /// <summary>The tone's frequency, or the sweep's at this moment; a multitone has no one frequency.</summary>
    public double CurrentFrequency => _options is { Kind: not SignalKind.Multitone } options ? Frequency(options) : 0;

    public void Configure(SignalOptions options) => _options = options;

    /// <summary>The sweep rises logarithmically from From to To over Duration, then starts again.</summary>
    private double Frequency(SignalOptions options) => options.Kind == SignalKind.Sweep
        ? options.From * Math.Pow(options.To / options.From, _sweepSeconds / options.Duration)
        : options.Frequency;

    public int Read(float[] buffer, int offset, int count)
    {
        var options = _options;
        int channels = WaveFormat.Channels, rate = WaveFormat.SampleRate;
        double amplitude = Math.Pow(10, options.Level / 20);
        for (int frame = 0; frame + channels <= count; frame += channels)
        {
            float sample = (float)(options.Kind == SignalKind.Multitone
                ? NextMultitone(amplitude, rate)
                : amplitude * Math.Sin(_phase));
            if (options.Kind != SignalKind.Multitone)
            {
                _phase = (_phase + 2 * Math.PI * Frequency(options) / rate) % (2 * Math.PI);
                if (options.Kind == SignalKind.Sweep) _sweepSeconds = (_sweepSeconds + 1.0 / rate) % options.Duration;
            }
            buffer.AsSpan(offset + frame, channels).Fill(sample);
        }
        return count - count % channels;
    }

    /// <summary>Each tone takes a twelfth of the amplitude, so the sum peaks at the level.</summary>
    private double NextMultitone(double amplitude, int rate)
    {
        double sum = 0;
        for (int tone = 0; tone < Tones.Length; tone++)
        {
            sum += Math.Sin(_tonePhases[tone]);
            _tonePhases[tone] = (_tonePhases[tone] + 2 * Math.PI * Tones[tone] / rate) % (2 * Math.PI);
        }
        return amplitude * sum / Tones.Length;
    }
}
