/*
 * Builds a 160×72 glow image from each spectrum snapshot and uploads it to a premultiplied BGRA
 * bitmap that the plot stretches behind its LEDs. Update paints contour, fill and peak-crest light
 * per column into _source and adds an edge-weighted ambient wash. It then blurs horizontally into
 * _scratch and vertically into _pixels before uploading. Column colours are recomputed only when
 * the palette name changes, and a silent snapshot with negligible activity clears the image once
 * instead of being blurred.
 */
using System.Numerics;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SpectrumAnalyzer.Core;

namespace SpectrumAnalyzer.Rendering;

/// <summary>
/// Separable bloom emitted as premultiplied BGRA: two 7-tap Gaussian passes over the glow field.
/// </summary>
internal sealed class SpectrumGlow
{
    private const int Width = 160, Height = 72, Radius = 3;
    private readonly Vector3[] _source = new Vector3[Width * Height];
    private readonly Vector3[] _scratch = new Vector3[Width * Height];
    private readonly Vector3[] _colors = new Vector3[Width];
    private readonly float[] _edge = new float[Width * Height];
    private readonly float[] _kernel = new float[2 * Radius + 1];
    private readonly uint[] _pixels = new uint[Width * Height];
    private string _palette = "";
    /// <summary>
    /// Tracks whether the uploaded bitmap is already blank, so repeated silent frames skip the
    /// upload.
    /// </summary>
    private bool _empty = true;

    public WriteableBitmap Bitmap { get; } = new(Width, Height, 96, 96, PixelFormats.Pbgra32, null);
    public Color AmbientColor { get; private set; } = Color.FromRgb(65, 210, 225);

    public SpectrumGlow()
    {
        float sum = 0;
        for (int offset = -Radius; offset <= Radius; offset++)
        {
            // Gaussian with sigma 1.5 (4.5 = 2σ²): raw weights 1, 0.80, 0.41 and 0.14 from the
            // centre outwards sum to about 3.70, so after normalising the centre tap is about
            // 0.27.
            _kernel[offset + Radius] = (float)Math.Exp(-offset * offset / 4.5);
            sum += _kernel[offset + Radius];
        }
        for (int index = 0; index < _kernel.Length; index++) _kernel[index] /= sum;
        for (int row = 0; row < Height; row++) for (int column = 0; column < Width; column++)
        {
            // Chebyshev distance from the centre, scaled to 0..1; the sixth power keeps the mask
            // near 0.22 over most of the image and ramps it to 1 at the border, e.g. 0.5 gives
            // 0.232.
            double normalized = Math.Max(Math.Abs(2.0 * column / (Width - 1) - 1), Math.Abs(2.0 * row / (Height - 1) - 1));
            _edge[row * Width + column] = (float)(0.22 + 0.78 * Math.Pow(normalized, 6));
        }
    }

    public void Update(
        PresentationState state,
        SpectrumIllumination light,
        string palette,
        SpectrumEffectProfile profile,
        bool hold,
        bool wait)
    {
        if (state.IsSilent && light.Activity < 0.0005)
        {
            if (!_empty)
            {
                Array.Clear(_pixels);
                // Stays false when the upload fails, so the clear is retried on the next silent
                // frame.
                _empty = PixelSurface.TryUpload(Bitmap, _pixels, wait);
            }
            return;
        }
        _empty = false;
        if (_palette != palette)
        {
            _palette = palette;
            for (int column = 0; column < Width; column++)
            {
                var color = SpectrumPalette.Led(palette, (double)column / (Width - 1), 0.7);
                _colors[column] = new Vector3(color.R, color.G, color.B) / 255f;
            }
        }
        var ambient = Vector3.Zero;
        float accumulated = 0;
        for (int column = 0; column < Width; column++)
        {
            // Spreads the bands evenly over the 160 columns, e.g. with 32 bands column 80 reads
            // band 16.
            int band = Math.Min(state.BandCount - 1, column * state.BandCount / Width);
            // Maps the bar value from −72..0 to 0..1, e.g. −36 gives 0.5.
            float level = state.IsSilent ? 0 : (float)Math.Clamp((state.Bars[band] + 72) / 72, 0, 1);
            float peak = (float)Math.Clamp((state.Peaks[band] + 72) / 72, 0, 1);
            float peakEnergy = hold && peak > 0 ? (float)Math.Exp(-light.PeakAge[band] / 0.22) : 0;
            ambient += _colors[column] * level;
            accumulated += level;
            for (int row = 0; row < Height; row++)
            {
                float height = row / (float)(Height - 1);
                // A bright line about two rows either side of the bar top (row 0 is the top edge),
                // with a faint fill at 11% of the level below it.
                float contour = Math.Max(0, 1 - Math.Abs(height - (1 - level)) * Height / 2) * level;
                float body = height >= 1 - level ? level * 0.11f : 0;
                float crest = Math.Max(0, 1 - Math.Abs(height - (1 - peak)) * Height / 1.7f) * peakEnergy * 0.45f;
                _source[row * Width + column] = _colors[column] * (float)profile.Halo * (contour + body + crest);
            }
        }
        // Level-weighted mean of the column colours; with no level at all it falls back to the
        // middle column's colour.
        ambient = accumulated > 0.001f ? ambient / accumulated : _colors[Width / 2];
        AmbientColor = Color.FromRgb((byte)(ambient.X * 255), (byte)(ambient.Y * 255), (byte)(ambient.Z * 255));
        // The ambient wash is weighted by the edge mask, so it pools at the borders.
        for (int index = 0; index < _source.Length; index++) _source[index] += ambient * (float)(profile.Ambient * light.Activity) * _edge[index];
        for (int row = 0; row < Height; row++) for (int column = 0; column < Width; column++)
        {
            var sum = Vector3.Zero;
            // Horizontal pass; indices are clamped so edge pixels repeat instead of reading
            // outside the row.
            for (int offset = -Radius; offset <= Radius; offset++) sum += _source[row * Width + Math.Clamp(column + offset, 0, Width - 1)] * _kernel[offset + Radius];
            _scratch[row * Width + column] = sum;
        }
        for (int row = 0; row < Height; row++) for (int column = 0; column < Width; column++)
        {
            var sum = Vector3.Zero;
            for (int offset = -Radius; offset <= Radius; offset++) sum += _scratch[Math.Clamp(row + offset, 0, Height - 1) * Width + column] * _kernel[offset + Radius];
            float energy = Math.Max(sum.X, Math.Max(sum.Y, sum.Z));
            // Caps the brightest channel at 0.32 and scales the others by the same factor to keep
            // the hue; alpha equals that maximum, so each channel stays within alpha as
            // premultiplied data needs, e.g. (0.64, 0.2, 0.1) becomes (0.32, 0.1, 0.05) with alpha
            // 81.
            if (energy > 0.32f) { sum *= 0.32f / energy; energy = 0.32f; }
            _pixels[row * Width + column] = ((uint)(energy * 255) << 24) | ((uint)(sum.X * 255) << 16) | ((uint)(sum.Y * 255) << 8) | (uint)(sum.Z * 255);
        }
        PixelSurface.TryUpload(Bitmap, _pixels, wait);
    }
}
