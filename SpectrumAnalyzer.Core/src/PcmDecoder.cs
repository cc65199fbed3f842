/*
 * Turns little-endian interleaved PCM bytes into floats near the −1..1 range and reduces a frame
 * of any channel count to a left/right pair. ReadFrame reads each channel through ReadSample at
 * that channel's byte offset, so the span must hold at least Channels × BytesPerSample bytes.
 */
using System.Buffers.Binary;

namespace SpectrumAnalyzer.Core;

/// <summary>Decodes one interleaved PCM sample without endian-corrupting calls.</summary>
public static class PcmDecoder
{
    public static float ReadSample(ReadOnlySpan<byte> bytes, SampleEncoding encoding)
    {
        float value = encoding switch
        {
            SampleEncoding.Float32 => BitConverter.Int32BitsToSingle(
                BinaryPrimitives.ReadInt32LittleEndian(bytes)),
            SampleEncoding.Pcm8 => (bytes[0] - 128) / 128f,
            SampleEncoding.Pcm16 => BinaryPrimitives.ReadInt16LittleEndian(bytes) / 32768f,
            SampleEncoding.Pcm24 =>
                ((bytes[0] | (bytes[1] << 8) | (bytes[2] << 16)) << 8 >> 8) / (float)0x800000,
            SampleEncoding.Pcm32 =>
                BinaryPrimitives.ReadInt32LittleEndian(bytes) / (float)int.MaxValue,
            _ => throw new ArgumentOutOfRangeException(nameof(encoding))
        };

        // Non-finite floats become silence, and oversized float input is clamped to ±16.
        return float.IsFinite(value) ? Math.Clamp(value, -16f, 16f) : 0f;
    }

    public static (float Left, float Right) ReadFrame(ReadOnlySpan<byte> bytes,
        AudioFormat format)
    {
        int bytesPerSample = format.BytesPerSample;
        float left = ReadSample(bytes, format.Encoding);
        if (format.Channels == 1) return (left, left);

        float right = ReadSample(bytes[bytesPerSample..], format.Encoding);
        if (format.Channels == 2) return (left, right);

        // Beyond two channels, channels 2 and 3 feed both sides at fixed weights, and later even
        // or odd channels feed left or right at 0.5. Each sum is divided by its weight total, e.g.
        // six channels give 1 + 0.707 + 0.316 + 0.5 ≈ 2.52 per side.
        const double inverseSquareRootTwo = 0.70710678;
        const double lowFrequencyWeight = 0.31622777;
        double sumLeft = left, sumRight = right;
        double weightLeft = 1, weightRight = 1;
        for (int channel = 2; channel < format.Channels; channel++)
        {
            float sample = ReadSample(bytes[(channel * bytesPerSample)..], format.Encoding);
            if (channel is 2 or 3)
            {
                double weight = channel == 2 ? inverseSquareRootTwo : lowFrequencyWeight;
                sumLeft += sample * weight;
                sumRight += sample * weight;
                weightLeft += weight;
                weightRight += weight;
            }
            else if (channel % 2 == 0)
            {
                sumLeft += sample * 0.5;
                weightLeft += 0.5;
            }
            else
            {
                sumRight += sample * 0.5;
                weightRight += 0.5;
            }
        }

        return ((float)(sumLeft / weightLeft), (float)(sumRight / weightRight));
    }
}
