/*
 * Describes an interleaved stream's rate, channels and encoding, and derives bytes per sample and
 * per frame; Validate throws for values outside the accepted ranges.
 */
namespace SpectrumAnalyzer.Core;

public enum SampleEncoding
{
    Float32,
    Pcm8,
    Pcm16,
    Pcm24,
    Pcm32
}

public readonly record struct AudioFormat(
    int SampleRate,
    int Channels,
    SampleEncoding Encoding)
{
    public int BytesPerSample => Encoding switch
    {
        SampleEncoding.Pcm8 => 1,
        SampleEncoding.Pcm16 => 2,
        SampleEncoding.Pcm24 => 3,
        _ => 4
    };

    /// <summary>
    /// Stereo Pcm24 gives 2 × 3 = 6 bytes per frame.
    /// </summary>
    public int BlockAlign => Channels * BytesPerSample;

    public void Validate()
    {
        if (SampleRate is < 8000 or > 384000 ||
            Channels is < 1 or > 32 ||
            !Enum.IsDefined(Encoding))
            throw new ArgumentOutOfRangeException(nameof(AudioFormat), "Unsupported audio format.");
    }
}
