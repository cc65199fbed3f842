/*
 * Exercises SpectrumIllumination, which reads a PresentationState's bars and peaks on each Update
 * and keeps per-cell retention, an activity figure and per-band peak ages on a grid set by
 * Configure. Each test builds its state through Audible, then configures the grid before the first
 * Update.
 */
using SpectrumAnalyzer.Core;

namespace SpectrumAnalyzer.Core.Tests;

public class IlluminationTests
{
    private static PresentationState Audible()
    {
        // AutoScale off keeps gain from shifting the bars and peaks that the tests set by hand.
        var state = new PresentationState { AutoScale = false };
        var frame = new SpectrumFrame { RmsLeft = -10, RmsRight = -10 };
        Array.Fill(frame.Bands, -72.0);
        state.Update(frame, 0.25, false);
        return state;
    }

    [Fact]
    public void LightsCellsToTheBarAndLetsThemDecay()
    {
        var state = Audible();
        var light = new SpectrumIllumination();
        light.Configure(4, 20);
        state.Bars[1] = -36;
        light.Update(state, 0.1, 0.3);
        // With 20 rows, offset 20 skips the first band's cells; a bar at -36 lights cell 9 but not
        // cell 10.
        Assert.Equal(1f, light.Retention[20 + 9]);
        Assert.Equal(0f, light.Retention[20 + 10]);
        Assert.True(light.Activity > 0);

        // Once the bar falls, the cells keep e^-3 per persistence time, then snap to zero.
        state.Bars[1] = -72;
        light.Update(state, 0.1, 0.3);
        // One 0.1 s step at 0.3 s persistence keeps e^(-3 × 0.1 / 0.3) = e^-1.
        Assert.Equal(Math.Exp(-1), light.Retention[20 + 9], 5);
        for (int step = 0; step < 10; step++) light.Update(state, 0.1, 0.3);
        // Ten more steps would leave e^-11, about 1.7e-5, yet exactly zero is expected.
        Assert.Equal(0f, light.Retention[20 + 9]);
    }

    [Fact]
    public void PeakAgeRestartsOnARiseAndIsCapped()
    {
        var state = Audible();
        var light = new SpectrumIllumination();
        light.Configure(2, 10);
        state.Peaks[0] = -20;
        light.Update(state, 0.1, 0.3);
        Assert.Equal(0, light.PeakAge[0]);
        // The second band's peak did not rise, and after one 0.1 s step its age reads 3.1.
        Assert.Equal(3.1, light.PeakAge[1], 6);

        state.Peaks[0] = -19.95;
        light.Update(state, 0.2, 0.3);
        Assert.Equal(0.2, light.PeakAge[0], 6);
        for (int step = 0; step < 40; step++) light.Update(state, 0.25, 0.3);
        // Forty 0.25 s steps add 10 s, yet the age stops at 8.
        Assert.Equal(8, light.PeakAge[0]);
    }

    [Theory]
    [InlineData(0, 10)]
    [InlineData(129, 10)]
    [InlineData(32, 0)]
    public void ConfigureRejectsGridsOutOfBounds(int bands, int rows) =>
        Assert.Throws<ArgumentOutOfRangeException>(() => new SpectrumIllumination().Configure(bands, rows));
}
