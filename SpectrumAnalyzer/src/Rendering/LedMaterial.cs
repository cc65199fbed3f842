using System.Windows.Media;

namespace SpectrumAnalyzer.Rendering;

/// <summary>Beveled square LEDs as 8 by 4 pixel tiles of 32 packed BGRA values.</summary>
internal static class LedMaterial
{
    private const int TileWidth = 8, TileHeight = 4;

    /// <summary>
    /// One lit LED: the colour at the brightness, with a lighter top edge and darker bottom and
    /// sides; material is the bevel's strength.
    /// </summary>
    public static void WriteTile(Span<uint> tile, Color color, double material, double brightness)
    {
        for (int row = 0; row < TileHeight; row++)
            for (int column = 0; column < TileWidth; column++)
            {
                double shade = row == 0 ? 1 + material
                    : row == TileHeight - 1 || column == 0 || column == TileWidth - 1 ? 1 - material
                    : 1;
                double scale = brightness * shade;
                tile[row * TileWidth + column] = SpectrumPalette.Pack(Color.FromRgb(
                    (byte)Math.Min(255, color.R * scale),
                    (byte)Math.Min(255, color.G * scale),
                    (byte)Math.Min(255, color.B * scale)));
            }
    }

    /// <summary>Copies the tile at tiles[offset..offset+32] into the frame at (left, y).</summary>
    public static void Paint(uint[] pixels, uint[] tiles, int offset, int width, int left, int y)
    {
        for (int row = 0; row < TileHeight; row++)
            tiles.AsSpan(offset + row * TileWidth, TileWidth).CopyTo(pixels.AsSpan((y + row) * width + left, TileWidth));
    }

    /// <summary>The afterglow: the tile blended by amount over the unlit pixels already there.</summary>
    public static void PaintFading(uint[] pixels, uint[] tiles, int offset, int width, int left, int y, float amount)
    {
        for (int row = 0; row < TileHeight; row++)
            for (int column = 0; column < TileWidth; column++)
            {
                int target = (y + row) * width + left + column;
                uint under = pixels[target], over = tiles[offset + row * TileWidth + column], blended = 0xFF000000u;
                for (int shift = 0; shift < 24; shift += 8)
                {
                    float low = (under >> shift) & 0xFF, high = (over >> shift) & 0xFF;
                    blended |= (uint)(low + (high - low) * amount) << shift;
                }
                pixels[target] = blended;
            }
    }
}
