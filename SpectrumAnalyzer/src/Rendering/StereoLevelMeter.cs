/*
 * Draws a two-channel LED-style level meter, keeping every cell on the device-pixel grid. Present
 * stores the latest peak state and RMS values and asks for a repaint. OnRender draws a cached,
 * frozen layer of unlit cells, then the lit cells up to each channel's level, a one-pixel RMS
 * marker and the L/R labels. BuildGrid recomputes the pixel geometry, the row count and the
 * per-row brushes whenever size, DPI or the element's sub-pixel offset changes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using SpectrumAnalyzer.Core;

namespace SpectrumAnalyzer.Rendering;

public sealed class StereoLevelMeter : FrameworkElement
{
    private const int MeterColumns = 3, MeterWidth = 30;
    private PresentationState? _state;
    private SolidColorBrush[] _brushes = [];
    private readonly SolidColorBrush _off = SpectrumPalette.Brush(Color.FromRgb(19, 31, 41));
    private readonly SolidColorBrush _rms = SpectrumPalette.Brush(Color.FromRgb(227, 250, 255));
    private FormattedText[]? _labels;
    public Rect LeftPixelBounds { get; private set; }
    public Rect RightPixelBounds { get; private set; }
    /// <summary>
    /// Levels are in dB with -72 as the floor, which lights no rows.
    /// </summary>
    private double _labelDpi, _rmsLeft = -72, _rmsRight = -72;
    private DrawingGroup? _inactive;
    private Size _cachedSize;
    private Point _cachedPhase;
    private DpiScale _cachedDpi;
    /// <summary>
    /// Device-pixel coordinates written by BuildGrid: the top and bottom of the cell column and the
    /// left edge of each meter.
    /// </summary>
    private double _topPixels, _bottomPixels, _leftPixels, _rightPixels;
    private int _rows;
    public int RowCount => _rows;

    public void Present(PresentationState state, double rmsLeft, double rmsRight)
    {
        (_state, _rmsLeft, _rmsRight) = (state, rmsLeft, rmsRight);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawing)
    {
        if (ActualHeight < 40 || ActualWidth < 45) return;
        var dpi = VisualTreeHelper.GetDpi(this);
        var origin = new Point();
        if (PresentationSource.FromVisual(this) is { RootVisual: Visual root } source
            && source.CompositionTarget is { } target)
            origin = target.TransformToDevice.Transform(TransformToAncestor(root).Transform(new Point()));
        // The fractional device-pixel position of the element's origin, e.g. an origin at 10.4
        // gives 0.4; geometry is rounded with it added and then subtracted, so edges land on whole
        // screen pixels.
        var phase = new Point(origin.X - Math.Floor(origin.X), origin.Y - Math.Floor(origin.Y));
        if (_inactive == null || _cachedSize != RenderSize || _cachedDpi.DpiScaleX != dpi.DpiScaleX
            || _cachedDpi.DpiScaleY != dpi.DpiScaleY || _cachedPhase != phase)
            BuildGrid(dpi, phase);
        if (_labels == null || dpi.PixelsPerDip != _labelDpi)
            _labels = [MakeLabel("L", _labelDpi = dpi.PixelsPerDip), MakeLabel("R", _labelDpi)];
        drawing.DrawDrawing(_inactive);
        var cellTravel = _bottomPixels - _topPixels;
        for (var channel = 0; channel < 2; channel++)
        {
            var level = _state is null ? -72 : channel == 0 ? _state.LeftLevel : _state.RightLevel;
            var x = channel == 0 ? _leftPixels : _rightPixels;
            // Maps -72..0 dB linearly onto the rows; e.g. -18 dB with 20 rows gives 54/72 = 0.75,
            // so 15 rows are lit.
            var lit = (int)Math.Round(Math.Clamp((level + 72) / 72, 0d, 1d) * _rows);
            for (var row = 0; row < lit; row++)
                for (var column = 0; column < MeterColumns; column++)
                    drawing.DrawRectangle(_brushes[row], null, CellRect(x, row, column, dpi));
            var rms = Math.Clamp(channel == 0 ? _rmsLeft : _rmsRight, -72d, 0d);
            // An RMS at or near the -72 floor draws no marker.
            if (rms > -71)
            {
                // On the device-pixel lattice, like the LED cells: _topPixels is already snapped, so
                // only the offset from it is rounded.
                var y = _topPixels - Math.Round(rms / 72 * cellTravel);
                // The marker is one device pixel tall and extends 3 px past each side of the
                // meter.
                drawing.DrawRectangle(_rms, null, new Rect((x - 3) / dpi.DpiScaleX,
                    y / dpi.DpiScaleY, (MeterWidth + 6) / dpi.DpiScaleX, 1 / dpi.DpiScaleY));
            }
            var label = _labels[channel];
            drawing.DrawText(label, new Point((x + MeterWidth / 2d) / dpi.DpiScaleX - label.Width / 2,
                _bottomPixels / dpi.DpiScaleY + 8));
        }
    }

    private void BuildGrid(DpiScale dpi, Point phase)
    {
        (_cachedSize, _cachedDpi, _cachedPhase) = (RenderSize, dpi, phase);
        // Cell bounds on the device-pixel lattice, rows on a 6 px pitch.
        _topPixels = Math.Ceiling(8 * dpi.DpiScaleY + phase.Y) - phase.Y;
        // Rows fill down to 26 DIP above the bottom, leaving room for labels, with at least one
        // row; e.g. height 200 at scale 1 and zero phase gives (174 - 8) / 6 = 27 rows, bottom at
        // 170.
        _rows = Math.Max(1, (int)((Math.Floor((ActualHeight - 26) * dpi.DpiScaleY + phase.Y) - phase.Y
            - _topPixels) / 6d));
        _bottomPixels = _topPixels + _rows * 6;
        // The snapped centre line; each meter sits 6 px to one side of it.
        var x = Math.Round(ActualWidth * dpi.DpiScaleX / 2 + phase.X) - phase.X;
        _leftPixels = x - MeterWidth - 6;
        _rightPixels = x + 6;
        LeftPixelBounds = new Rect(_leftPixels / dpi.DpiScaleX, _topPixels / dpi.DpiScaleY, MeterWidth / dpi.DpiScaleX, (_bottomPixels - _topPixels) / dpi.DpiScaleY);
        RightPixelBounds = new Rect(_rightPixels / dpi.DpiScaleX, _topPixels / dpi.DpiScaleY, MeterWidth / dpi.DpiScaleX, (_bottomPixels - _topPixels) / dpi.DpiScaleY);
        _brushes = new SolidColorBrush[_rows];
        _inactive = new DrawingGroup();
        using var group = _inactive.Open();
        for (var row = 0; row < _rows; row++)
        {
            // Row 0 is the bottom row, so the colour fraction rises from 0 toward 1 going up.
            _brushes[row] = SpectrumPalette.Brush(SpectrumPalette.Led("By level", 0, (double)row / _rows));
            for (var channel = 0; channel < 2; channel++)
                for (var column = 0; column < MeterColumns; column++)
                    group.DrawRectangle(_off, null, CellRect(channel == 0 ? _leftPixels : _rightPixels, row, column, dpi));
        }
        group.Close();
        _inactive.Freeze();
    }

    /// <summary>
    /// Each cell is 8 by 4 px inside a 10 by 6 px slot, so three columns span MeterWidth.
    /// </summary>
    private Rect CellRect(double x, int row, int column, DpiScale dpi)
        => new Rect((x + column * 10 + 2) / dpi.DpiScaleX, (_bottomPixels - (row + 1) * 6 + 2) / dpi.DpiScaleY, 8 / dpi.DpiScaleX, 4 / dpi.DpiScaleY);
    private FormattedText MakeLabel(string label, double dpi) => new(label, CultureInfo.CurrentCulture,
        FlowDirection.LeftToRight, new Typeface("Segoe UI Semibold"), 12, _rms, dpi);
}
