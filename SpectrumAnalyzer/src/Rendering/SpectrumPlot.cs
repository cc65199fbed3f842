/*
 * Renders the spectrum as a WPF element built from five stacked visuals: a stretched glow bitmap,
 * a rim outline, a device-pixel LED bitmap, a smoothed average curve and frozen axes. Present
 * stores each snapshot and calls BuildSurface when size, DPI, palette, intensity, band count or
 * top frequency has changed. It then repaints the LEDs into a reused pixel buffer, uploads it,
 * regenerates the curve geometry and passes the glow work to SpectrumGlow. Layout, bitmaps, tiles
 * and colours are computed in BuildSurface, so the per-frame path only copies and paints into
 * arrays that already exist.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SpectrumAnalyzer.Core;

namespace SpectrumAnalyzer.Rendering;

/// <summary>
/// Beveled square LEDs, glow and a smooth analog curve over the same snapshot.
/// Buffers are reused, avoiding allocations on each rendered frame.
/// </summary>
public sealed class SpectrumPlot : FrameworkElement
{
    private readonly VisualCollection _visuals;
    private readonly SpectrumIllumination _illumination = new();
    private readonly SpectrumGlow _lightSurface = new();
    private readonly DrawingVisual _haloVisual = new(), _rimVisual = new();
    private readonly DrawingVisual _ledVisual = new(), _curveVisual = new(), _axesVisual = new();
    private readonly Brush _background;
    private SpectrumEffectProfile _profile = SpectrumEffectProfile.Studio;
    private string _intensity = "Studio";
    /// <summary>
    /// Two bitmaps of the same size; when an upload to the current one fails, the spare is tried
    /// and the two are swapped.
    /// </summary>
    private WriteableBitmap? _bitmap;
    private WriteableBitmap? _spareBitmap;
    private bool _curveDrawingDirty = true;
    private DrawingGroup? _axes;
    /// <summary>
    /// Holds the grid with every LED off and is copied into _pixels at the start of each frame.
    /// </summary>
    private uint[] _base = [];
    private uint[] _pixels = [];
    /// <summary>
    /// One packed colour and one 32-pixel (8×4) tile per cell, both indexed column * _rows + row.
    /// </summary>
    private uint[] _ledColors = [];
    private uint[] _tiles = [];
    private PresentationState? _state;
    private string _palette = "Aurora";
    private int _width, _height, _rows, _bands, _columns;
    private double _maximumFrequency;
    private int[] _columnBands = [];
    private bool _glow = true, _hold = true, _rebuild = true;
    private readonly ToolTip _tooltip = new();
    private Rect _plotRect;
    public LedGridMetrics GridMetrics { get; private set; }
    public Rect PixelBounds => _plotRect;
    public Color AmbientColor => _lightSurface.AmbientColor;
    public double AmbientLevel => _glow
        ? Math.Min(0.65, _illumination.Activity * _profile.Ambient * 8)
        : 0;
    /// <summary>
    /// Counts frames whose pixels reached neither bitmap.
    /// </summary>
    public long SkippedUploads { get; private set; }

    public SpectrumPlot()
    {
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        // Children draw in this order, so the axes sit on top and the halo underneath.
        _visuals = new VisualCollection(this) { _haloVisual, _rimVisual, _ledVisual, _curveVisual, _axesVisual };
        _background = new LinearGradientBrush(Color.FromRgb(0x09, 0x10, 0x19), Color.FromRgb(0x06, 0x0A, 0x10), 90);
        _background.Freeze();
        ToolTip = _tooltip;
        // Nearest-neighbour keeps LED edges hard; the 160×72 halo bitmap is stretched, so it is
        // filtered linearly.
        RenderOptions.SetBitmapScalingMode(_ledVisual, BitmapScalingMode.NearestNeighbor);
        RenderOptions.SetBitmapScalingMode(_haloVisual, BitmapScalingMode.Linear);
        // A resize forces a rebuild and redraws the last snapshot straight away.
        SizeChanged += (_, _) => { _rebuild = true; if (_state is not null) Present(_state, _palette, _hold, _glow, _intensity); };
        MouseMove += OnMouseMove;
    }

    public void Present(PresentationState state, string palette, bool hold, bool glow, string intensity = "Studio", double elapsedSeconds = 0)
    {
        // A change of palette, intensity, band count, or top frequency by more than 1 invalidates
        // the cached grid and colours.
        if (_palette != palette || _intensity != intensity || _bands != state.BandCount ||
            Math.Abs(_maximumFrequency - state.MaximumFrequency) > 1) _rebuild = true;
        // The curve's halo pens are recorded only while glow is on, so toggling glow needs a new
        // recording.
        if (_glow != glow) _curveDrawingDirty = true;
        _intensity = intensity;
        _profile = SpectrumEffectProfile.FromName(intensity);
        _state = state;
        _palette = palette; _hold = hold; _glow = glow;
        // Settings and snapshot are stored before this size check, so a later resize can still
        // draw them.
        if (ActualWidth < 80 || ActualHeight < 60) return;
        if (_rebuild) BuildSurface();
        if (_bitmap is null) return;
        _illumination.Update(state, elapsedSeconds, _profile.PersistenceSeconds);
        Array.Copy(_base, _pixels, _base.Length);
        var retention = _illumination.Retention;
        Span<uint> tile = stackalloc uint[32];
        for (int column = 0; column < _columns; column++)
        {
            int band = _columnBands[column];
            // Each column is 10 device pixels wide, with an 8-pixel LED starting 2 pixels in; rows
            // are 6 pixels with 4-pixel LEDs.
            int left = column * 10 + 2, colorWidth = 8;
            // Maps the bar value from −72..0 to 0.._rows lit LEDs, e.g. −18 with 40 rows lights
            // 30.
            int lit = Math.Clamp((int)Math.Round((state.Bars[band] + 72) / 72 * _rows), 0, _rows);
            for (int row = 0; row < _rows; row++)
            {
                // Retention is kept per band and row, not per column, so columns that share a band
                // fade alike.
                float echo = retention[band * _rows + row];
                // Dark cells keep the off colour already copied from _base.
                if (row >= lit && echo == 0) continue;
                // Rows count up from the bottom: row 0 covers the last four pixel rows.
                int y = _height - (row + 1) * 6 + 2;
                int offset = (column * _rows + row) * 32;
                if (row < lit) LedMaterial.Paint(_pixels, _tiles, offset, _width, left, y);
                else LedMaterial.PaintFading(_pixels, _tiles, offset, _width, left, y, echo * (float)_profile.Afterglow);
            }
            if (hold && state.Peaks[band] > -71)
            {
                // The peak LED is the topmost row the peak value would light, e.g. −36 with 40
                // rows gives row 19.
                int row = Math.Clamp((int)Math.Round((state.Peaks[band] + 72) / 72 * _rows) - 1, 0, _rows - 1);
                int y = _height - (row + 1) * 6 + 2;
                uint ledColor = _ledColors[column * _rows + row];
                var litColor = Color.FromRgb((byte)(ledColor >> 16), (byte)(ledColor >> 8), (byte)ledColor);
                // The flash toward near-white decays with constant 0.24, while the tile brightness
                // falls from 1 toward 0.55 with constant 1.4.
                double age = Math.Exp(-_illumination.PeakAge[band] / 0.24) * _profile.PeakFlash;
                var peak = SpectrumPalette.Mix(litColor, Color.FromRgb(232, 250, 255), 0.24 + 0.7 * age);
                LedMaterial.WriteTile(tile, peak, _profile.Material, 0.55 + 0.45 * Math.Exp(-_illumination.PeakAge[band] / 1.4));
                // Copies the tile's four 8-pixel rows into place.
                for (int part = 0; part < 4; part++) tile.Slice(part * colorWidth, colorWidth).CopyTo(_pixels.AsSpan((y + part) * _width + left, colorWidth));
            }
        }
        // On failure the frame goes to the spare bitmap, which is then swapped in and drawn into
        // the LED visual; if that also fails, the frame is only counted.
        if (!PixelSurface.TryUpload(_bitmap, _pixels, elapsedSeconds == 0))
        {
            if (_spareBitmap is not null && PixelSurface.TryUpload(_spareBitmap, _pixels, false))
            {
                (_bitmap, _spareBitmap) = (_spareBitmap, _bitmap);
                using var drawing = _ledVisual.RenderOpen();
                drawing.DrawImage(_bitmap, _plotRect);
            }
            else SkippedUploads++;
        }
        // Maps an average of 0 dB to the plot top and −72 or lower to the bottom, e.g. −36 lands
        // at mid-height.
        for (int band = 0; band < _bands; band++)
            _averageY[band] = _plotRect.Top + Math.Clamp(-state.Average[band] / 72, 0, 1) * _plotRect.Height;
        MonotoneCurve.Tangents(_averageY.AsSpan(0, _bands), _tangents);
        double bandWidth = _plotRect.Width / _bands;
        // Each segment runs between neighbouring band centres; control points a third of the way
        // along, offset by a third of the tangent, turn it into a cubic Hermite curve.
        using (var curve = _average.Open())
        {
            curve.BeginFigure(new Point(_plotRect.Left + bandWidth / 2, _averageY[0]), false, false);
            for (int band = 0; band < _bands - 1; band++)
            {
                double x = _plotRect.Left + (band + 0.5) * bandWidth;
                curve.BezierTo(
                    new Point(x + bandWidth / 3, _averageY[band] + _tangents[band] / 3),
                    new Point(x + 2 * bandWidth / 3, _averageY[band + 1] - _tangents[band + 1] / 3),
                    new Point(x + bandWidth, _averageY[band + 1]), true, false);
            }
        }
        if (_curveDrawingDirty) DrawCurveLayer();
        // The curve is hidden for silent snapshots; the rim reaches full opacity once Activity ×
        // Ambient reaches 1/6.
        _curveVisual.Opacity = state.IsSilent ? 0 : 1;
        _haloVisual.Opacity = glow ? 1 : 0;
        _rimVisual.Opacity = glow ? Math.Min(1, _illumination.Activity * _profile.Ambient * 6) : 0;
        if (glow) _lightSurface.Update(state, _illumination, _palette, _profile, hold, elapsedSeconds == 0);
        InvalidateVisual();
    }

    private readonly StreamGeometry _average = new();
    private readonly double[] _averageY = new double[SpectrumFrame.BandCapacity], _tangents = new double[SpectrumFrame.BandCapacity];

    /// <summary>
    /// Fits the LED grid inside margins of 44, 12, 12 and 27 DIP (left, top, right, bottom),
    /// snapping each edge to whole device pixels so one bitmap pixel covers exactly one screen
    /// pixel.
    /// </summary>
    private void BuildSurface()
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        Point deviceOrigin = default;
        // The element's top-left in the window's device pixels; it stays at zero when no
        // presentation source is connected.
        if (PresentationSource.FromVisual(this) is { } source && source.RootVisual is { } root &&
            source.CompositionTarget is { } composition)
            deviceOrigin = composition.TransformToDevice.Transform(TransformToAncestor(root).Transform(default));
        // E.g. at 150% scale with origin 0 the left edge is ceil(66) = 66 device pixels; the small
        // epsilon keeps rounding error from pushing an exact value up a pixel.
        double logicalLeft = Math.Ceiling(deviceOrigin.X + 44 * dpi.DpiScaleX - 1e-6) - deviceOrigin.X;
        double logicalTop = Math.Ceiling(deviceOrigin.Y + 12 * dpi.DpiScaleY - 1e-6) - deviceOrigin.Y;
        double logicalRight = Math.Floor(deviceOrigin.X + (ActualWidth - 12) * dpi.DpiScaleX + 1e-6) - deviceOrigin.X;
        double logicalBottom = Math.Floor(deviceOrigin.Y + (ActualHeight - 27) * dpi.DpiScaleY + 1e-6) - deviceOrigin.Y;
        // Whole 10×6-pixel cells only, at least one each way; e.g. an 800 DIP width at 150% spans
        // 1116 pixels, giving 111 columns and a 1110-pixel bitmap.
        _columns = Math.Max(1, (int)((logicalRight - logicalLeft) / 10));
        _rows = Math.Max(1, (int)((logicalBottom - logicalTop) / 6));
        _width = _columns * 10; _height = _rows * 6;
        // The rectangle is in DIPs, while the bitmap is in device pixels.
        _plotRect = new Rect(logicalLeft / dpi.DpiScaleX, logicalTop / dpi.DpiScaleY,
            _width / dpi.DpiScaleX, _height / dpi.DpiScaleY);
        GridMetrics = new LedGridMetrics(_columns, _rows, _width, _height, 8, 4, 2, 2, dpi.DpiScaleX, dpi.DpiScaleY);
        // Called only from Present, after _state has been set.
        _bands = _state!.BandCount;
        _maximumFrequency = _state.MaximumFrequency;
        _bitmap = new(_width, _height, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32, null);
        _spareBitmap = new(_width, _height, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32, null);
        _base = new uint[_width * _height];
        _pixels = new uint[_width * _height];
        _ledColors = new uint[_columns * _rows];
        _tiles = new uint[_columns * _rows * 32];
        // Sizes the illumination buffers per band and row before they are read by Update.
        _illumination.Configure(_bands, _rows);
        _columnBands = new int[_columns];
        for (int column = 0; column < _columns; column++)
        {
            _columnBands[column] = LedGridLayout.CellBand(column, _columns, _bands);
            for (int row = 0; row < _rows; row++)
            {
                var color = SpectrumPalette.Led(_palette, (double)column / Math.Max(1, _columns - 1), (double)row / _rows);
                _ledColors[column * _rows + row] = SpectrumPalette.Pack(color);
                // Tile brightness rises from 0.76 on the bottom row to 1 on the top row.
                LedMaterial.WriteTile(_tiles.AsSpan((column * _rows + row) * 32, 32), color, _profile.Material,
                    0.76 + 0.24 * row / Math.Max(1.0, _rows - 1));
                // Off LEDs show the LED colour at 6.2% over the background.
                var offColor = SpectrumPalette.Pack(SpectrumPalette.Mix(SpectrumPalette.Background, color, 0.062));
                PixelSurface.Fill(_base, _width, _height, column * 10 + 2, _height - (row + 1) * 6 + 2, 8, 4, offColor);
            }
        }
        _axes = new DrawingGroup();
        using (var axes = _axes.Open())
        {
            // A width of 1/DpiScaleY DIP is one device pixel, and the 0.5 offset below centres the
            // line on a pixel row.
            var gridPen = new Pen(SpectrumPalette.Brush(SpectrumPalette.Grid), 1 / dpi.DpiScaleY); gridPen.Freeze();
            for (int tick = 0; tick <= 72; tick += 12)
            {
                // Gridlines every 12 dB from 0 to −72, each on a whole LED-row boundary.
                double tickY = _plotRect.Top + (Math.Round(tick / 72.0 * _rows) * 6 + 0.5) / dpi.DpiScaleY;
                axes.DrawLine(gridPen, new Point(_plotRect.Left, tickY), new Point(_plotRect.Right, tickY));
                var labelText = Text(tick == 0 ? "0" : $"−{tick}", dpi.PixelsPerDip);
                axes.DrawText(labelText, new Point(_plotRect.Left - labelText.Width - 10, tickY - labelText.Height / 2));
            }
            double[] ticks = _plotRect.Width < 550
                ? [20, 100, 500, 2000, 10000, _maximumFrequency]
                : [20, 50, 100, 200, 500, 1000, 2000, 5000, 10000, _maximumFrequency];
            double previousRight = -100;
            foreach (double frequency in ticks)
            {
                if (frequency > _maximumFrequency) continue;
                // Logarithmic from 20 Hz to the top frequency, e.g. 1000 Hz with a 20 kHz top sits
                // at log 50 / log 1000 ≈ 56.6% of the width.
                double xPosition = _plotRect.Left + Math.Log(frequency / 20) / Math.Log(_maximumFrequency / 20) * _plotRect.Width;
                var labelText = Text(frequency >= 1000 ? $"{frequency / 1000:0.#}k" : $"{frequency:0}", dpi.PixelsPerDip);
                xPosition = Math.Clamp(xPosition - labelText.Width / 2, _plotRect.Left, _plotRect.Right - labelText.Width);
                // Labels are centred, kept inside the plot, and dropped when they would start
                // within 5 DIP of the previous label.
                if (xPosition < previousRight + 5) continue;
                axes.DrawText(labelText, new Point(xPosition, _plotRect.Bottom + 8));
                previousRight = xPosition + labelText.Width;
            }
        }
        // The pens depend on palette and profile, so the curve layer is re-recorded later in the
        // same Present.
        _axes.Freeze(); _rebuild = false; _curveDrawingDirty = true;
        using (var drawing = _ledVisual.RenderOpen()) drawing.DrawImage(_bitmap, _plotRect);
        using (var drawing = _haloVisual.RenderOpen())
        {
            // The 160×72 glow is stretched over the plot plus 8 DIP on every side.
            var extent = _plotRect; extent.Inflate(8, 8);
            drawing.DrawImage(_lightSurface.Bitmap, extent);
        }
        using (var drawing = _axesVisual.RenderOpen()) drawing.DrawDrawing(_axes);
        using (var drawing = _rimVisual.RenderOpen())
        {
            var color = SpectrumPalette.Led(_palette, 0.55, 0.7);
            // A faint 7-DIP stroke beneath a 1-DIP one gives the rim a soft edge, drawn 6 by 5 DIP
            // outside the plot.
            var outer = new Pen(SpectrumPalette.Brush(Color.FromArgb(24, color.R, color.G, color.B)), 7); outer.Freeze();
            var inner = new Pen(SpectrumPalette.Brush(Color.FromArgb(125, color.R, color.G, color.B)), 1); inner.Freeze();
            var extent = _plotRect; extent.Inflate(6, 5);
            drawing.DrawRoundedRectangle(null, outer, extent, 5, 5);
            drawing.DrawRoundedRectangle(null, inner, extent, 5, 5);
        }
    }

    /// <summary>
    /// Records the curve's pens once; the shared geometry refreshes on each snapshot.
    /// </summary>
    private void DrawCurveLayer()
    {
        var color = SpectrumPalette.Led(_palette, 0.45, 0.7);
        using var drawing = _curveVisual.RenderOpen();
        if (_glow)
        {
            // CurveHaloOpacity is used directly as the inner pen's alpha, and the wider pen uses
            // half of it.
            var halo = new Pen(SpectrumPalette.Brush(Color.FromArgb((byte)(_profile.CurveHaloOpacity / 2), color.R, color.G, color.B)), 8); halo.Freeze();
            var inner = new Pen(SpectrumPalette.Brush(Color.FromArgb(_profile.CurveHaloOpacity, color.R, color.G, color.B)), 4); inner.Freeze();
            drawing.DrawGeometry(null, halo, _average);
            drawing.DrawGeometry(null, inner, _average);
        }
        var core = new Pen(SpectrumPalette.Brush(Color.FromArgb(170, 212, 240, 248)), 1.1);
        core.Freeze();
        drawing.DrawGeometry(null, core, _average);
        _curveDrawingDirty = false;
    }

    public void ResetEffects()
    {
        _illumination.Reset();
    }

    protected override int VisualChildrenCount => _visuals.Count;
    protected override Visual GetVisualChild(int index) => _visuals[index];

    /// <summary>
    /// An element's own content draws beneath its visual children, so this background sits under
    /// all five layers.
    /// </summary>
    protected override void OnRender(DrawingContext drawing) =>
        drawing.DrawRectangle(_background, null, new Rect(RenderSize));

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        // DPI changes both the pixel snapping and the bitmap size, so the grid is rebuilt.
        _rebuild = true;
        if (_state is not null) Present(_state, _palette, _hold, _glow, _intensity);
    }

    private static FormattedText Text(string value, double pixelsPerDip) => new(
        value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11,
        SpectrumPalette.Brush(SpectrumPalette.Muted), pixelsPerDip);

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (_state is null || _plotRect.Width <= 0) return;
        double fraction = Math.Clamp((e.GetPosition(this).X - _plotRect.Left) / _plotRect.Width, 0, 1);
        // Picks the band from the pointer's linear position across the plot, then reports that
        // band's centre on the 20 Hz to top log scale, e.g. band 32 of 64 with a 20 kHz top gives
        // about 667 Hz.
        int band = Math.Min(_bands - 1, (int)(fraction * _bands));
        double frequency = 20 * Math.Pow(_maximumFrequency / 20, (band + 0.5) / _bands);
        _tooltip.Content = $"{frequency:0.#} Hz  ·  {_state.Bars[band]:0.0} {(_state.AutoScale ? "relative dB" : "dBFS")}";
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);
}
