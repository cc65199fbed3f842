/*
 * Colour helpers shared by the renderers: fixed interface colours, per-LED palette colours, a
 * heat-map ramp, linear mixing, packing into opaque 32-bit pixels and frozen brushes.
 */
using System.Windows.Media;

namespace SpectrumAnalyzer.Rendering;

internal static class SpectrumPalette
{
    public static readonly Color Background = Color.FromRgb(0x08, 0x0D, 0x14);
    public static readonly SolidColorBrush BackgroundBrush = Brush(Background);
    public static readonly Color Muted = Color.FromRgb(0x8F, 0xA3, 0xB7);
    public static readonly Color Grid = Color.FromRgb(0x1D, 0x2B, 0x39);

    private static readonly Color[] AuroraStops =
    [
        Color.FromRgb(0x30, 0xD2, 0xFF),
        Color.FromRgb(0x41, 0xE8, 0xBB),
        Color.FromRgb(0x6E, 0x8B, 0xFF),
        Color.FromRgb(0xE8, 0x99, 0xFF),
    ];

    public static Color Led(string palette, double band, double height)
    {
        switch (palette)
        {
            case "By level":
                // This palette ignores band and switches between three fixed colours at 68% and
                // 86% of height.
                return height > 0.86 ? Color.FromRgb(0xFF, 0x68, 0x85) :
                    height > 0.68 ? Color.FromRgb(0xFF, 0xCA, 0x62) : Color.FromRgb(0x3E, 0xEF, 0xAB);
            case "Amber":
                return Mix(Color.FromRgb(0xF1, 0x90, 0x27), Color.FromRgb(0xFF, 0xE1, 0x8D), height);
            case "Violet":
                return Mix(Color.FromRgb(0x72, 0x70, 0xFE), Color.FromRgb(0xF2, 0x86, 0xF2), band);
        }
        // Any other name uses the four Aurora stops as three equal segments; band 0.5 gives
        // position 1.5, halfway from stop 1 to stop 2, and the Min keeps band 1 at the end of the
        // last segment.
        double position = Math.Clamp(band, 0, 1) * 3;
        int stop = Math.Min((int)position, 2);
        return Mix(AuroraStops[stop], AuroraStops[stop + 1], position - stop);
    }

    public static uint Heat(string palette, double value)
    {
        value = Math.Clamp(value, 0, 1);
        Color low = palette == "Amber" ? Color.FromRgb(0x36, 0x1C, 0x0F) : Color.FromRgb(0x14, 0x1A, 0x3F);
        Color middle = palette == "Violet" ? Color.FromRgb(0x83, 0x4C, 0xE4) : Color.FromRgb(0x23, 0xBF, 0xD0);
        Color high = palette == "Amber" ? Color.FromRgb(0xFF, 0xCB, 0x5C) : Color.FromRgb(0xBD, 0xFF, 0xCE);
        // Two ramps joined at 0.55; the result is then blended over the background by value^0.65,
        // so a value of 0.1 keeps only about 22% of its colour.
        Color color = value < 0.55 ? Mix(low, middle, value / 0.55) : Mix(middle, high, (value - 0.55) / 0.45);
        double alpha = Math.Pow(value, 0.65);
        return Pack(Mix(Background, color, alpha));
    }

    /// <summary>
    /// Per-channel linear interpolation truncated to bytes: amount 0 gives a and amount 1 gives b.
    /// </summary>
    public static Color Mix(Color a, Color b, double amount) =>
        Color.FromRgb(
            (byte)(a.R + (b.R - a.R) * amount),
            (byte)(a.G + (b.G - a.G) * amount),
            (byte)(a.B + (b.B - a.B) * amount));

    /// <summary>
    /// Alpha is always 0xFF, so every packed colour is opaque.
    /// </summary>
    public static uint Pack(Color color) => 0xFF000000u | (uint)color.R << 16 | (uint)color.G << 8 | color.B;

    public static SolidColorBrush Brush(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush can no longer change and can be shared across threads.
        brush.Freeze();
        return brush;
    }
}
