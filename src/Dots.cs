/*
 * Creates small 64 x 16 canvases and draws on them. New returns a bitmap filled with a colour, and
 * Px sets one pixel. Rect and Sprite draw through Px, so shapes may hang partly off the edge. Ramp
 * blends colours along an evenly spaced gradient.
 */
using System.Drawing;

namespace PixelShow;

/// <summary>Hulpfuncties voor tekenen op een beeld van 64 x 16 pixels.</summary>
internal static class Dots
{
    public const int W = 64, H = 16;

    public static Bitmap New(Color? fill = null)
    {
        var b = new Bitmap(W, H);
        using var g = Graphics.FromImage(b);
        g.Clear(fill ?? Color.Black);
        return b;
    }

    public static void Px(Bitmap b, int x, int y, Color c)
    {
        // The check uses the bitmap's own size, not W and H. Coordinates outside the bitmap are
        // dropped quietly instead of throwing.
        if (x < 0 || y < 0 || x >= b.Width || y >= b.Height) return;
        b.SetPixel(x, y, c);
    }

    public static void Rect(Bitmap b, int x, int y, int w, int h, Color c)
    {
        for (int j = 0; j < h; j++)
            for (int i = 0; i < w; i++)
                Px(b, x + i, y + j, c);
    }

    /// <summary>Tekent elk '#'-teken uit <paramref name="rows"/> als pixel, vanaf (<paramref name="x0"/>, <paramref name="y0"/>).</summary>
    public static void Sprite(Bitmap b, string[] rows, int x0, int y0, Color c)
    {
        for (int y = 0; y < rows.Length; y++)
            for (int x = 0; x < rows[y].Length; x++)
                if (rows[y][x] == '#') Px(b, x0 + x, y0 + y, c);
    }

    public static Color Ramp(Color[] colors, double t)
    {
        t = Math.Clamp(t, 0, 1) * (colors.Length - 1);
        int i = (int)Math.Floor(t);
        // Example with three colours: t 0.75 scales to 1.5, so i is 1 and f is 0.5, halfway
        // between colors[1] and colors[2]. At t 1, i reaches the last index and returns early, so
        // colors[i + 1] is never read. The result always has alpha 255.
        if (i >= colors.Length - 1) return colors[^1];
        double f = t - i;
        var a = colors[i]; var c = colors[i + 1];
        return Color.FromArgb(255, (int)(a.R + (c.R - a.R) * f), (int)(a.G + (c.G - a.G) * f), (int)(a.B + (c.B - a.B) * f));
    }
}
