/*
 * Encode keeps the source bitmap when it fits within maxWidth. Otherwise it draws the source into
 * a new bitmap that is maxWidth wide, with a proportional height, and saves whichever bitmap it
 * used as PNG. Only the scaled copy is disposed; src stays owned by the caller.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace VALNOTRA.Mcp;

/// Downsizes a captured frame to at most the given width and encodes it as PNG.
public static class PngEncoder
{
    public const int DefaultMaxWidth = 1280;

    public static (byte[] Png, int Width, int Height) Encode(Bitmap src, int maxWidth)
    {
        // A zero or negative maxWidth falls back to 1280.
        if (maxWidth <= 0) maxWidth = DefaultMaxWidth;
        Bitmap? scaled = null;
        try
        {
            var dst = src;
            if (src.Width > maxWidth)
            {
                // The height keeps the aspect ratio, rounded and at least 1: a 1920x1080 frame at
                // 1280 becomes 1280x720.
                int h = Math.Max(1, (int)Math.Round(src.Height * (double)maxWidth / src.Width));
                scaled = new Bitmap(maxWidth, h);
                using (var g = Graphics.FromImage(scaled))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                    g.DrawImage(src, 0, 0, maxWidth, h);
                }
                dst = scaled;
            }
            using var ms = new MemoryStream();
            dst.Save(ms, ImageFormat.Png);
            return (ms.ToArray(), dst.Width, dst.Height);
        }
        finally { scaled?.Dispose(); }
    }
}
