using System.Windows;
using System.Windows.Media.Imaging;

namespace SpectrumAnalyzer.Rendering;

/// <summary>Moves BGRA pixel buffers into WriteableBitmaps.</summary>
internal static class PixelSurface
{
    /// <summary>
    /// Without wait a busy bitmap is given up at once, so the render loop never blocks on the
    /// compositor; the caller may then try a spare bitmap.
    /// </summary>
    public static unsafe bool TryUpload(WriteableBitmap bitmap, uint[] pixels, bool wait)
    {
        if (wait) bitmap.Lock();
        else if (!bitmap.TryLock(new Duration(TimeSpan.Zero))) return false;
        try
        {
            // Back-buffer rows may be padded past the pixel width, so rows are copied one by one.
            int width = bitmap.PixelWidth, height = bitmap.PixelHeight, stride = bitmap.BackBufferStride / 4;
            var target = new Span<uint>((void*)bitmap.BackBuffer, stride * height);
            for (int row = 0; row < height; row++)
                pixels.AsSpan(row * width, width).CopyTo(target.Slice(row * stride, width));
            bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
            return true;
        }
        finally { bitmap.Unlock(); }
    }

    /// <summary>Fills a rectangle, clipped to the width by height buffer.</summary>
    public static void Fill(uint[] pixels, int width, int height, int x, int y, int w, int h, uint color)
    {
        int left = Math.Max(0, x), right = Math.Min(width, x + w);
        if (right <= left) return;
        for (int row = Math.Max(0, y); row < Math.Min(height, y + h); row++)
            pixels.AsSpan(row * width + left, right - left).Fill(color);
    }
}
