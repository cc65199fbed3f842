/*
 * Turns a stream of stereo samples into SpectrumFrame snapshots. Push and PushPcm fill two
 * 8192-sample ring buffers. Once they are full, Analyze runs every hop samples: it windows the
 * newest 8192 samples, transforms both channels, averages their power and derives bin levels, 128
 * log-spaced bands, a refined dominant frequency and level meters in a working frame. That frame
 * is copied under _snapshotLock into the published frame, which CopyLatest hands to readers; the
 * ring buffers and working frame use no lock.
 */
using System.Diagnostics;

namespace SpectrumAnalyzer.Core;

/// <summary>
/// Single analysis worker. Samples are pushed into a ring buffer and readers copy only a
/// published snapshot; no allocation happens per frame.
/// </summary>
public sealed class SpectrumProcessor
{
    public const int FftSize = 8192;

    public int SampleRate { get; }
    public double MaximumFrequency { get; }
    private readonly float[] _left = new float[FftSize];
    private readonly float[] _right = new float[FftSize];
    private readonly double[] _window = new double[FftSize];
    private readonly double[] _realL = new double[FftSize], _imagL = new double[FftSize];
    private readonly double[] _realR = new double[FftSize], _imagR = new double[FftSize];
    private readonly double[] _power = new double[FftSize / 2 + 1];
    private readonly SpectrumFrame _published = new(FftSize / 2 + 1);
    private readonly SpectrumFrame _working = new(FftSize / 2 + 1);
    private readonly Radix2Fft _fft = new(FftSize);
    private readonly double _normalization;
    private readonly int _hop;
    private readonly object _snapshotLock = new();
    private int _write, _count, _sinceFrame;
    private long _version;

    public SpectrumProcessor(int sampleRate)
    {
        if (sampleRate is < 8000 or > 384000)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));

        SampleRate = sampleRate;
        // At 44.1 kHz this is 20000 Hz; at 8 kHz it is 3920, keeping the top band below Nyquist.
        MaximumFrequency = Math.Min(20_000, sampleRate * 0.49);
        // About 60 analyses per second, e.g. 48 kHz gives 800 samples, but never fewer than 256
        // samples apart.
        _hop = Math.Max(256, sampleRate / 60);
        double windowSum = 0;
        for (int index = 0; index < FftSize; index++)
        {
            // Hann window over FftSize-1 intervals; the sum of its weights is the coherent gain.
            _window[index] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * index / (FftSize - 1));
            windowSum += _window[index];
        }
        // A bin-centred sine of amplitude A has a magnitude of about A × windowSum / 2, so this
        // factor maps its squared magnitude back to A².
        _normalization = 4.0 / (windowSum * windowSum); // 1 full-scale sine reads about 0 dBFS.
    }

    public void Push(float left, float right)
    {
        _left[_write] = float.IsFinite(left) ? left : 0;
        _right[_write] = float.IsFinite(right) ? right : 0;
        _write = (_write + 1) & (FftSize - 1);
        _count = Math.Min(_count + 1, FftSize);
        // No analysis runs until 8192 samples are held; at 48 kHz the first comes at sample 8192,
        // then one every 800.
        if (++_sinceFrame < _hop || _count < FftSize) return;
        _sinceFrame = 0;
        Analyze();
    }

    public void PushPcm(ReadOnlySpan<byte> bytes, AudioFormat format)
    {
        if (format.SampleRate != SampleRate)
            throw new ArgumentException("The sample rate changed.");
        // A trailing partial frame is dropped, not carried into the next call.
        for (int offset = 0; offset + format.BlockAlign <= bytes.Length;
             offset += format.BlockAlign)
        {
            var frame = PcmDecoder.ReadFrame(bytes[offset..], format);
            Push(frame.Left, frame.Right);
        }
    }

    /// <summary>
    /// Old samples stay in the arrays, but with the count at zero, no analysis runs until 8192 new
    /// samples arrive; the published frame is left as is.
    /// </summary>
    public void ResetWindow() => _write = _count = _sinceFrame = 0;

    private void Analyze()
    {
        long start = Stopwatch.GetTimestamp();
        double peakLeft = 0, peakRight = 0, sumLeft = 0, sumRight = 0;
        for (int index = 0; index < FftSize; index++)
        {
            // Starting at _write walks the ring from the oldest sample to the newest.
            int source = (_write + index) & (FftSize - 1);
            double left = _left[source], right = _right[source];
            peakLeft = Math.Max(peakLeft, Math.Abs(left));
            peakRight = Math.Max(peakRight, Math.Abs(right));
            sumLeft += left * left;
            sumRight += right * right;
            _realL[index] = left * _window[index];
            _realR[index] = right * _window[index];
            // The previous transform overwrote these in place.
            _imagL[index] = _imagR[index] = 0;
        }
        _fft.Transform(_realL, _imagL);
        _fft.Transform(_realR, _imagR);

        int dominant = 0;
        double dominantPower = 0;
        // Bins run from 0 to 4096 inclusive, about 5.86 Hz apart at 48 kHz. The strict comparison
        // keeps the lowest bin on ties, and dominant stays 0 when no bin between 20 Hz and
        // MaximumFrequency has power.
        for (int index = 0; index < _power.Length; index++)
        {
            double power =
                (_realL[index] * _realL[index] + _imagL[index] * _imagL[index] +
                  (_realR[index] * _realR[index] + _imagR[index] * _imagR[index])) * 0.5 *
                _normalization;
            _power[index] = power;
            _working.BinDb[index] = PowerDb(power);
            double frequency = index * SampleRate / (double)FftSize;
            if (frequency >= 20 && frequency <= MaximumFrequency && power > dominantPower)
            {
                dominantPower = power;
                dominant = index;
            }
        }

        for (int band = 0; band < SpectrumFrame.BandCapacity; band++)
        {
            // Band edges grow geometrically from 20 Hz; with a 20 kHz top, each edge is about
            // 1.055 times the previous, so band 0 spans 20–21.1 Hz.
            double lowRatio = Math.Pow(MaximumFrequency / 20, band /
                (double)SpectrumFrame.BandCapacity);
            double highRatio = Math.Pow(MaximumFrequency / 20, (band + 1) /
                (double)SpectrumFrame.BandCapacity);
            double lowHz = 20 * lowRatio, highHz = 20 * highRatio;
            double lowBin = lowHz * FftSize / SampleRate;
            double highBin = highHz * FftSize / SampleRate;
            double bandPower = 0;
            for (int bin = (int)Math.Ceiling(lowBin);
                 bin <= (int)Math.Floor(highBin) && bin < _power.Length;
                 bin++)
                bandPower = Math.Max(bandPower, _power[bin]);

            // Either no bin fell inside the band (band 0 at 48 kHz spans bins 3.41–3.60) or all
            // were silent, so power is linearly interpolated at the band's geometric centre. lower
            // is capped so that lower + 1 stays in range.
            if (bandPower == 0)
            {
                double geometric = Math.Sqrt(lowHz * highHz) * FftSize / SampleRate;
                int lower = Math.Min((int)geometric, _power.Length - 2);
                double t = geometric - lower;
                bandPower = _power[lower] + (_power[lower + 1] - _power[lower]) * t;
            }
            _working.Bands[band] = PowerDb(bandPower);
        }

        double offset = 0;
        if (dominant > 0 && dominant < _power.Length - 1)
        {
            double left = _working.BinDb[dominant - 1];
            double center = _working.BinDb[dominant];
            double right = _working.BinDb[dominant + 1];
            // A parabola through the three dB values places the peak between bins, e.g. −10, −6
            // and −8 give 0.5 × −2 / −6 ≈ +0.17 bin.
            double curvature = left - 2 * center + right;
            if (Math.Abs(curvature) > 1e-9)
                offset = Math.Clamp(0.5 * (left - right) / curvature, -0.5, 0.5);
        }

        _working.Version = ++_version;
        _working.Timestamp = Stopwatch.GetTimestamp();
        _working.SampleRate = SampleRate;
        _working.MaximumFrequency = MaximumFrequency;
        _working.DominantFrequency = dominantPower > 1e-12
            ? (dominant + offset) * SampleRate / (double)FftSize
            : 0;
        _working.DominantDb = PowerDb(dominantPower);
        _working.PeakLeft = AmplitudeDb(peakLeft);
        _working.PeakRight = AmplitudeDb(peakRight);
        _working.RmsLeft = PowerDb(sumLeft / FftSize);
        _working.RmsRight = PowerDb(sumRight / FftSize);
        _working.ProcessingMilliseconds =
            Stopwatch.GetElapsedTime(start).TotalMilliseconds;
        // Because CopyLatest takes the same lock, it never sees a half-copied frame.
        lock (_snapshotLock) Copy(_working, _published);
    }

    public bool CopyLatest(SpectrumFrame target)
    {
        lock (_snapshotLock)
        {
            // Version is 0 until the first analysis, so false means nothing has been published.
            if (_published.Version == 0) return false;
            Copy(_published, target);
            return true;
        }
    }

    private static void Copy(SpectrumFrame source, SpectrumFrame target)
    {
        source.Bands.CopyTo(target.Bands, 0);
        if (target.BinDb.Length > 0)
        {
            // A target with an empty BinDb gets everything except bins; otherwise its length must
            // equal the source's.
            if (target.BinDb.Length != source.BinDb.Length)
                throw new ArgumentException("Incorrect bin count.");
            source.BinDb.CopyTo(target.BinDb, 0);
        }
        target.Version = source.Version;
        target.Timestamp = source.Timestamp;
        target.SampleRate = source.SampleRate;
        target.MaximumFrequency = source.MaximumFrequency;
        target.DominantFrequency = source.DominantFrequency;
        target.DominantDb = source.DominantDb;
        target.PeakLeft = source.PeakLeft;
        target.PeakRight = source.PeakRight;
        target.RmsLeft = source.RmsLeft;
        target.RmsRight = source.RmsRight;
        target.ProcessingMilliseconds = source.ProcessingMilliseconds;
    }

    /// <summary>
    /// Values at or below 1e-12, NaN and infinities read −120, and 1e-6 gives −60 dB. AmplitudeDb
    /// squares first, so 0.5 gives about −6.02.
    /// </summary>
    public static double PowerDb(double power) =>
        power > 1e-12 && double.IsFinite(power) ? Math.Max(-120, 10 * Math.Log10(power)) : -120;
    public static double AmplitudeDb(double amplitude) => PowerDb(amplitude * amplitude);
}
