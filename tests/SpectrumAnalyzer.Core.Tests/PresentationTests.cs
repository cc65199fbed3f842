/*
 * Drives PresentationState with synthetic frames and checks its smoothing: auto gain, bar attack
 * and release, peak hold and fall, the drop to a -72 dB floor on silence or stale input, and
 * regrouping bands into fewer bars. Settled runs 200 updates of 0.25 s, 50 s in all, so the
 * smoothed values reach their targets before a test measures a single step.
 */
using SpectrumAnalyzer.Core;

namespace SpectrumAnalyzer.Core.Tests;

public class PresentationTests
{
    /// <summary>A frame whose every band reads <paramref name="bands"/> dB, with audible RMS.</summary>
    private static SpectrumFrame Frame(double bands, double rms = -10)
    {
        var frame = new SpectrumFrame { RmsLeft = rms, RmsRight = rms, PeakLeft = -6, PeakRight = -12 };
        Array.Fill(frame.Bands, bands);
        return frame;
    }

    private static PresentationState Settled(double bands, bool autoScale = false)
    {
        var state = new PresentationState { AutoScale = autoScale };
        for (int step = 0; step < 200; step++) state.Update(Frame(bands), 0.25, false);
        return state;
    }

    [Fact]
    public void AutoGainLiftsTheLoudestBandTowardMinusEight()
    {
        var state = Settled(-30, autoScale: true);
        // The -30 dB bands need 22 dB to reach -8; the levels stay at the frame's -6 and -12 dB
        // peaks, untouched by gain.
        Assert.Equal(22, state.Gain, 3);
        Assert.Equal(-8, state.Bars[0], 3);
        Assert.Equal(-6, state.LeftLevel, 3);
        Assert.Equal(-12, state.RightLevel, 3);

        // The boost is limited to 36 dB however quiet the music.
        Assert.Equal(36, Settled(-70, autoScale: true).Gain, 3);
    }

    [Fact]
    public void GainRisesSlowlyAndFallsQuickly()
    {
        var state = new PresentationState();
        state.Update(Frame(-30), 0.25, false);
        // A default state raises gain toward 22 dB with a 0.85 s time constant, about 5.6 dB after
        // one 0.25 s step.
        Assert.Equal(22 * (1 - Math.Exp(-0.25 / 0.85)), state.Gain, 6);

        state = Settled(-30, autoScale: true);
        state.Update(Frame(-8), 0.25, false);
        // A -8 dB frame needs no gain, so the 22 dB falls with a 0.18 s time constant to about 5.5
        // dB.
        Assert.Equal(22 * Math.Exp(-0.25 / 0.18), state.Gain, 6);
    }

    [Fact]
    public void BarsAttackQuicklyAndReleaseSlowly()
    {
        var state = new PresentationState { AutoScale = false };
        state.Update(Frame(-12), 0.024, false);
        // 0.024 s is one attack time constant, so the bar covers 1 − e^-1 of the 60 dB gap from
        // the -72 floor.
        Assert.Equal(-72 + 60 * (1 - Math.Exp(-1)), state.Bars[0], 6);

        state = Settled(-12);
        state.Update(Frame(-60), 0.19, false);
        Assert.Equal(-12 - 48 * (1 - Math.Exp(-1)), state.Bars[0], 6);
        // Long stalls are capped at 0.25 s, so one late update doesn't snap the bar.
        state.Update(Frame(-60), 5, false);
        // Counted as 0.25 s, the step takes the bar from about -42.3 to about -55.3; the full 5 s
        // would leave it near -60.
        Assert.True(state.Bars[0] > -59);
    }

    [Fact]
    public void PeaksHoldThenFallButNeverBelowTheBar()
    {
        var state = Settled(-12);
        state.Update(Frame(-72), 0.25, false);
        state.Update(Frame(-72), 0.25, false);
        // Half a second after the bands drop, the peak is still held at -12 dB.
        Assert.Equal(-12, state.Peaks[0], 6);

        state.Update(Frame(-72), 0.25, false);
        state.Update(Frame(-72), 0.1, false);
        // The hold ends at 0.75 s and the peak then falls 19 dB per second, 1.9 dB over the last
        // 0.1 s.
        Assert.Equal(-12 - 0.1 * 19, state.Peaks[0], 6);

        for (int step = 0; step < 40; step++) state.Update(Frame(-72), 0.25, false);
        // Ten more seconds would fall 190 dB, but the peak stops at the bar.
        Assert.Equal(state.Bars[0], state.Peaks[0], 6);
    }

    [Fact]
    public void SilenceAndStaleFramesDropEverythingToTheFloor()
    {
        var state = Settled(-12);
        // An RMS of -90 dB makes the state silent although the bands read -12.
        for (int step = 0; step < 100; step++) state.Update(Frame(-12, rms: -90), 0.25, false);
        Assert.True(state.IsSilent);
        Assert.Equal(-72, state.Bars[0], 3);

        state = Settled(-12);
        for (int step = 0; step < 100; step++) state.Update(Frame(-12), 0.25, stale: true);
        Assert.True(state.IsSilent);
        // Stale frames drop the averages and levels to the floor even with audible content.
        Assert.Equal(-72, state.Average[0], 3);
        Assert.Equal(-72, state.LeftLevel, 3);
    }

    [Fact]
    public void BarsRegroupTheBandsByMaximum()
    {
        var state = new PresentationState { AutoScale = false, BandCount = 64 };
        var frame = Frame(-60);
        frame.Bands[3] = -10;
        for (int step = 0; step < 100; step++) state.Update(frame, 0.25, false);
        // With 64 bars, band 3 lands in bar 1, which takes the maximum, -10 dB, while its
        // neighbours stay at -60.
        Assert.Equal(-10, state.Bars[1], 3);
        Assert.Equal(-60, state.Bars[0], 3);
        Assert.Equal(-60, state.Bars[2], 3);
    }
}
