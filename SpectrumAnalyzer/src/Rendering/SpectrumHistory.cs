using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SpectrumAnalyzer.Core;

namespace SpectrumAnalyzer.Rendering;

/// <summary>
/// The recent spectrum as a scrolling heat picture: each presented frame adds a line at the top
/// with a cell per band, older lines move down and the oldest drop off.
/// Buffers are reused, avoiding allocations on each rendered frame.
/// </summary>
public sealed class SpectrumHistory : FrameworkElement
{
    private const int Lines = 180;
    private WriteableBitmap? _bitmap;
    private uint[] _pixels = [];
    private string _palette = "";
    private int _bands;

    public SpectrumHistory()
    {
        SnapsToDevicePixels = true;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.Linear);
    }

    public void Present(PresentationState state, string palette)
    {
        // A new band count or palette changes every cell, so the picture starts afresh.
        if (_bitmap is null || _bands != state.BandCount || _palette != palette)
        {
            (_bands, _palette) = (state.BandCount, palette);
            _bitmap = new WriteableBitmap(_bands, Lines, 96, 96, PixelFormats.Pbgra32, null);
            _pixels = new uint[_bands * Lines];
            Array.Fill(_pixels, SpectrumPalette.Pack(SpectrumPalette.Background));
            InvalidateVisual();
        }
        // Array.Copy handles the overlap, moving every line down by one.
        Array.Copy(_pixels, 0, _pixels, _bands, _bands * (Lines - 1));
        for (int band = 0; band < _bands; band++)
        {
            // -72..0 dB map onto 0..1, as the LEDs do.
            double value = state.IsSilent ? 0 : Math.Clamp((state.Bars[band] + 72) / 72, 0, 1);
            _pixels[band] = SpectrumPalette.Heat(palette, value);
        }
        // A busy bitmap is skipped; the next frame uploads the lines gathered meanwhile.
        PixelSurface.TryUpload(_bitmap, _pixels, false);
    }

    protected override void OnRender(DrawingContext drawing)
    {
        drawing.DrawRectangle(SpectrumPalette.BackgroundBrush, null, new Rect(RenderSize));
        if (_bitmap is not null) drawing.DrawImage(_bitmap, new Rect(RenderSize));
    }
}
