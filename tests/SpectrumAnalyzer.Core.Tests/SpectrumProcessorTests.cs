/*
 * Feeds SpectrumProcessor raw PCM bytes and checks what CopyLatest publishes: dominant frequency
 * and level, per-channel peak and RMS in dB, per-band levels and bin levels. A frame appears only
 * once FftSize sample frames have arrived since construction or ResetWindow, and a later
 * publication raises the frame's Version. The processor is built for one sample rate and refuses
 * pushes at another.
 */
using SpectrumAnalyzer.Core;

namespace SpectrumAnalyzer.Core.Tests;

public class SpectrumProcessorTests
{
    /// <summary>
    /// Two float channels make 8-byte blocks, the stride Sine writes at.
    /// </summary>
    private static readonly AudioFormat Stereo = new(48000, 2, SampleEncoding.Float32);

    /// <summary>Interleaved float stereo bytes, as the loopback capture delivers them.</summary>
    private static byte[] Sine(int frames, double frequency, double left, double right, int start = 0)
    {
        var bytes = new byte[frames * Stereo.BlockAlign];
        for (int index = 0; index < frames; index++)
        {
            // The start offset would let a later push continue the same phase.
            double value = Math.Sin(2 * Math.PI * frequency * (start + index) / Stereo.SampleRate);
            BitConverter.TryWriteBytes(bytes.AsSpan(index * 8), (float)(value * left));
            BitConverter.TryWriteBytes(bytes.AsSpan(index * 8 + 4), (float)(value * right));
        }
        return bytes;
    }

    [Fact]
    public void AnalysesAStereoSineFromPcmBytes()
    {
        var processor = new SpectrumProcessor(48000);
        // Bin 171 of the 8192-point transform, so no scalloping loss blurs the level.
        double frequency = 171 * 48000.0 / SpectrumProcessor.FftSize;
        processor.PushPcm(Sine(SpectrumProcessor.FftSize, frequency, 0.5, 0.25), Stereo);

        var frame = new SpectrumFrame();
        Assert.True(processor.CopyLatest(frame));
        Assert.InRange(frame.DominantFrequency, frequency - 2.93, frequency + 2.93);
        // Left and right power are averaged: (0.5² + 0.25²) / 2.
        Assert.Equal(10 * Math.Log10((0.25 + 0.0625) / 2), frame.DominantDb, 0.2);
        Assert.Equal(20 * Math.Log10(0.5), frame.PeakLeft, 0.05);
        Assert.Equal(20 * Math.Log10(0.25), frame.PeakRight, 0.05);
        // A sine's RMS is its amplitude over √2: about -9.03 dB for 0.5 and -15.05 dB for 0.25.
        Assert.Equal(20 * Math.Log10(0.5 / Math.Sqrt(2)), frame.RmsLeft, 0.05);
        Assert.Equal(20 * Math.Log10(0.25 / Math.Sqrt(2)), frame.RmsRight, 0.05);
        Assert.Equal(48000, frame.SampleRate);
        Assert.Equal(20000, frame.MaximumFrequency);

        int loudest = Array.IndexOf(frame.Bands, frame.Bands.Max());
        // Band i spans 20 × 1000^(i/128) to 20 × 1000^((i+1)/128) Hz, 20 Hz to 20 kHz in 128
        // steps; 1001.95 Hz falls in band 72.
        double low = 20 * Math.Pow(1000, loudest / 128.0), high = 20 * Math.Pow(1000, (loudest + 1) / 128.0);
        Assert.InRange(frequency, low, high);
    }

    [Fact]
    public void PublishesNothingBeforeAFullWindow()
    {
        var processor = new SpectrumProcessor(48000);
        var frame = new SpectrumFrame();
        // A trailing partial block is ignored rather than decoded.
        var bytes = Sine(SpectrumProcessor.FftSize - 1, 1000, 0.5, 0.5);
        // The three bytes are less than one 8-byte block, so the total stays one frame short of a
        // window.
        processor.PushPcm([.. bytes, 1, 2, 3], Stereo);
        Assert.False(processor.CopyLatest(frame));

        processor.PushPcm(Sine(1, 1000, 0.5, 0.5), Stereo);
        Assert.True(processor.CopyLatest(frame));
    }

    [Fact]
    public void ResetWindowNeedsAFullNewWindow()
    {
        var processor = new SpectrumProcessor(48000);
        var frame = new SpectrumFrame();
        processor.PushPcm(Sine(SpectrumProcessor.FftSize, 1000, 0.5, 0.5), Stereo);
        processor.CopyLatest(frame);
        long first = frame.Version;

        processor.ResetWindow();
        processor.PushPcm(Sine(SpectrumProcessor.FftSize - 1, 1000, 0.5, 0.5), Stereo);
        processor.CopyLatest(frame);
        // After ResetWindow, FftSize − 1 new frames publish nothing, so Version is unchanged.
        Assert.Equal(first, frame.Version);

        processor.PushPcm(Sine(1, 1000, 0.5, 0.5), Stereo);
        processor.CopyLatest(frame);
        Assert.True(frame.Version > first);
    }

    [Fact]
    public void RejectsAChangedSampleRate()
    {
        var processor = new SpectrumProcessor(48000);
        Assert.Throws<ArgumentException>(() =>
            processor.PushPcm(new byte[8], Stereo with { SampleRate = 44100 }));
        // A rate of 400000 Hz is refused at construction.
        Assert.Throws<ArgumentOutOfRangeException>(() => new SpectrumProcessor(400000));
    }

    [Fact]
    public void SilenceReadsAtTheFloorWithNoDominantFrequency()
    {
        var processor = new SpectrumProcessor(44100);
        // FftSize × 4 bytes of 16-bit mono hold 2 × FftSize zero samples.
        processor.PushPcm(new byte[SpectrumProcessor.FftSize * 4], new AudioFormat(44100, 1, SampleEncoding.Pcm16));
        // The bins must number FftSize / 2 + 1, here 4097, to match the processor.
        var frame = new SpectrumFrame(SpectrumProcessor.FftSize / 2 + 1);
        Assert.True(processor.CopyLatest(frame));
        Assert.Equal(0, frame.DominantFrequency);
        // Zero input reports the -120 dB floor in every measure.
        Assert.Equal(-120, frame.PeakLeft);
        Assert.Equal(-120, frame.RmsRight);
        Assert.All(frame.BinDb, value => Assert.Equal(-120, value));
        // A frame with bins of another length can't take a copy.
        Assert.Throws<ArgumentException>(() => processor.CopyLatest(new SpectrumFrame(16)));
    }
}
