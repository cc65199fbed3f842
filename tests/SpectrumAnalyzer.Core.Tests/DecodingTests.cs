/*
 * Checks the Core's PcmDecoder and AudioFormat.Validate: one sample read little-endian in each
 * encoding, how non-finite and large floats are handled, how mono, stereo and six-channel frames
 * become a stereo pair, and the sample-rate and channel-count limits that Validate enforces.
 */
using SpectrumAnalyzer.Core;

namespace SpectrumAnalyzer.Core.Tests;

public class DecodingTests
{
    /// <summary>
    /// Worked values: Pcm16 bytes 00 40 are 0x4000 = 16384, and 16384 / 32768 = 0.5. Pcm8 is offset
    /// by 128, so 0xC0 gives (192 - 128) / 128 = 0.5. Pcm24 C0 00 00 stored as 00 00 C0 is
    /// negative, giving -0.5.
    /// </summary>
    [Theory]
    [InlineData(SampleEncoding.Float32, new byte[] { 0, 0, 0, 0x3F }, 0.5f)]
    [InlineData(SampleEncoding.Pcm8, new byte[] { 0xC0 }, 0.5f)]
    [InlineData(SampleEncoding.Pcm8, new byte[] { 0x00 }, -1f)]
    [InlineData(SampleEncoding.Pcm16, new byte[] { 0x00, 0x40 }, 0.5f)]
    [InlineData(SampleEncoding.Pcm16, new byte[] { 0x00, 0x80 }, -1f)]
    [InlineData(SampleEncoding.Pcm24, new byte[] { 0x00, 0x00, 0xC0 }, -0.5f)]
    [InlineData(SampleEncoding.Pcm24, new byte[] { 0x00, 0x00, 0x40 }, 0.5f)]
    [InlineData(SampleEncoding.Pcm32, new byte[] { 0x00, 0x00, 0x00, 0x40 }, 0.5f)]
    public void ReadsEachEncodingLittleEndian(SampleEncoding encoding, byte[] bytes, float expected) =>
        Assert.Equal(expected, PcmDecoder.ReadSample(bytes, encoding), 5);

    /// <summary>
    /// NaN and infinity read as silence, and finite floats are clamped to ±16.
    /// </summary>
    [Theory]
    [InlineData(float.NaN, 0f)]
    [InlineData(float.PositiveInfinity, 0f)]
    [InlineData(100f, 16f)]
    [InlineData(-100f, -16f)]
    public void NonFiniteFloatsAreSilenceAndLargeOnesAreClamped(float value, float expected) =>
        Assert.Equal(expected, PcmDecoder.ReadSample(BitConverter.GetBytes(value), SampleEncoding.Float32));

    [Fact]
    public void MonoIsDuplicatedAndStereoPassesThrough()
    {
        Assert.Equal((0.5f, 0.5f), PcmDecoder.ReadFrame([0x00, 0x40], new AudioFormat(48000, 1, SampleEncoding.Pcm16)));
        Assert.Equal((0.5f, -1f), PcmDecoder.ReadFrame([0x00, 0x40, 0x00, 0x80], new AudioFormat(48000, 2, SampleEncoding.Pcm16)));
    }

    [Fact]
    public void SixChannelsAreDownmixedByWeight()
    {
        var format = new AudioFormat(48000, 6, SampleEncoding.Float32);
        var full = new byte[24];
        for (int channel = 0; channel < 6; channel++) BitConverter.TryWriteBytes(full.AsSpan(channel * 4), 1f);
        Assert.Equal((1f, 1f), PcmDecoder.ReadFrame(full, format));

        // Only the fifth channel (surround left) sounds: it reaches the left side at 0.5 alone.
        var surround = new byte[24];
        BitConverter.TryWriteBytes(surround.AsSpan(16), 1f);
        var (left, right) = PcmDecoder.ReadFrame(surround, format);
        // The expected value divides 0.5 by the sum of the four weights, 2.52333455, which is why
        // all six channels at full scale come out at exactly 1 in the assertion above.
        Assert.Equal(0.5 / (1 + 0.70710678 + 0.31622777 + 0.5), left, 5);
        Assert.Equal(0f, right);
    }

    /// <summary>
    /// Each row sits just outside the limits that the next test accepts (8000 to 384000 Hz, 1 to 32
    /// channels), or casts 9 to SampleEncoding.
    /// </summary>
    [Theory]
    [InlineData(7999, 2, SampleEncoding.Float32)]
    [InlineData(384001, 2, SampleEncoding.Float32)]
    [InlineData(48000, 0, SampleEncoding.Pcm16)]
    [InlineData(48000, 33, SampleEncoding.Pcm16)]
    [InlineData(48000, 2, (SampleEncoding)9)]
    public void ValidateRejectsUnsupportedFormats(int rate, int channels, SampleEncoding encoding) =>
        Assert.Throws<ArgumentOutOfRangeException>(() => new AudioFormat(rate, channels, encoding).Validate());

    [Fact]
    public void ValidateAcceptsTheSupportedRange()
    {
        new AudioFormat(8000, 1, SampleEncoding.Pcm8).Validate();
        new AudioFormat(384000, 32, SampleEncoding.Pcm24).Validate();
    }
}
