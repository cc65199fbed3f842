namespace SpectrumAnalyzer.Rendering;

/// <summary>The LED grid as built for the current size and DPI, in device pixels.</summary>
public readonly record struct LedGridMetrics(
    int Columns,
    int Rows,
    int Width,
    int Height,
    int CellWidth,
    int CellHeight,
    int GapX,
    int GapY,
    double DpiScaleX,
    double DpiScaleY);

internal static class LedGridLayout
{
    /// <summary>
    /// Columns map linearly onto bands, as the glow field maps its columns: the first shows band
    /// 0 and, with at least as many columns as bands, the last shows the last band.
    /// </summary>
    public static int CellBand(int column, int columns, int bands) =>
        Math.Min(bands - 1, column * bands / columns);
}
