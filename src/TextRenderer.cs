using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;

namespace PixelShow;

/// <summary>Hoe een tekst getekend wordt: lettertype, kleuren en het scrollen.</summary>
internal sealed class TextOptions
{
    public string Text { get; init; } = "";
    public string FontFamily { get; init; } = "Segoe UI";
    public float SizePx { get; init; } = 16;
    public bool Bold { get; init; }
    /// <summary>Uit: harde pixels zonder randvervaging, zoals het display ze toont.</summary>
    public bool Smooth { get; init; }
    public Color Fore { get; init; } = Color.White;
    public Color Back { get; init; } = Color.Black;
    /// <summary>Verschuift de tekst zoveel pixels omlaag (negatief: omhoog).</summary>
    public int OffsetY { get; init; }
    public bool Scroll { get; init; }
    public int StepPx { get; init; } = 1;
    public int FrameDelayMs { get; init; } = 50;
}

internal enum LineAlign { Left, Center, Right }

/// <summary>Eén regel van een tekst op twee regels, met zijn eigen uitlijning en scrollen.</summary>
internal sealed record LineSpec(string Text, LineAlign Align, bool Scroll);

/// <summary>De beelden met hun wachttijden, en hoe breed de tekst is (de breedste regel).</summary>
internal sealed class TextResult
{
    public List<Bitmap> Frames { get; } = [];
    public List<int> Delays { get; } = [];
    public int TextWidth { get; init; }
}

/// <summary>
/// Tekent tekst voor het display. Een tekst die breder is dan het display en mag scrollen,
/// schuift van rechts naar binnen tot hij links helemaal weg is, StepPx pixels per beeld.
/// </summary>
internal static class TextRenderer
{
    private const int StillDelayMs = 1000;

    public static TextResult Render(TextOptions o, int width, int height)
        => RenderLines(o, [new LineSpec(o.Text, LineAlign.Center, o.Scroll)], width, height);

    /// <summary>Elke regel krijgt een even hoge band; regel 1 boven.</summary>
    public static TextResult RenderLines(TextOptions o, IReadOnlyList<LineSpec> lines, int width, int height)
    {
        var step = Math.Max(1, o.StepPx);
        var strips = new List<(Bitmap Strip, int Width, LineSpec Line, int Top)>();
        try
        {
            var top = 0;
            for (var i = 0; i < lines.Count; i++)
            {
                // The last band takes the rounding rest: 15 rows give bands of 7 and 8.
                var band = i == lines.Count - 1 ? height - top : height / lines.Count;
                var strip = Strip(o, lines[i].Text, band, o.Fore, o.Back, out var w);
                strips.Add((strip, w, lines[i], top));
                top += band;
            }
            // A scrolling line runs from the right edge (x = width) until it has left on the left;
            // the longest one sets the count and the shorter ones stay away until the loop restarts.
            var frames = 1;
            foreach (var s in strips)
                if (s.Line.Scroll && s.Width > width)
                    frames = Math.Max(frames, (width + s.Width + step - 1) / step);
            var result = new TextResult { TextWidth = strips.Count == 0 ? 0 : strips.Max(s => s.Width) };
            for (var f = 0; f < frames; f++)
            {
                var frame = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(frame))
                {
                    g.Clear(o.Back);
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    foreach (var s in strips)
                    {
                        var x = s.Line.Scroll && s.Width > width
                            ? width - f * step
                            : s.Line.Align switch
                            {
                                LineAlign.Left => 0,
                                LineAlign.Right => width - s.Width,
                                _ => (width - s.Width) / 2,
                            };
                        g.DrawImage(s.Strip, new Rectangle(x, s.Top, s.Strip.Width, s.Strip.Height));
                    }
                }
                result.Frames.Add(frame);
                result.Delays.Add(frames > 1 ? Math.Max(1, o.FrameDelayMs) : StillDelayMs);
            }
            return result;
        }
        finally
        {
            foreach (var s in strips) s.Strip.Dispose();
        }
    }

    /// <summary>De hele tekst als één strook van <paramref name="height"/> hoog, wit op zwart.</summary>
    public static Bitmap RenderStrip(TextOptions o, int height, out int width)
        => Strip(o, o.Text, height, Color.White, Color.Black, out width);

    /// <summary>De breedte van elke tekst, zoals RenderStrip hem zou tekenen.</summary>
    public static Dictionary<string, float> MeasureAll(TextOptions o, IEnumerable<string> texts)
    {
        var widths = new Dictionary<string, float>();
        using var font = MakeFont(o);
        using var probe = new Bitmap(1, 1);
        using var g = Graphics.FromImage(probe);
        foreach (var t in texts)
            if (!widths.ContainsKey(t)) widths[t] = Measure(g, font, t);
        return widths;
    }

    private static int Measure(Graphics g, Font font, string text)
    {
        if (text.Length == 0) return 0;
        using var format = Format();
        return (int)Math.Ceiling(g.MeasureString(text, font, PointF.Empty, format).Width);
    }

    private static StringFormat Format()
    {
        var format = (StringFormat)StringFormat.GenericTypographic.Clone();
        format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
        return format;
    }

    /// <summary>
    /// Een lettertype dat hier niet bestaat, wordt het standaard schreefloze lettertype, zoals
    /// Windows Forms dat ook doet.
    /// </summary>
    private static Font MakeFont(TextOptions o)
    {
        FontFamily family;
        try { family = new FontFamily(o.FontFamily); }
        catch (ArgumentException) { family = new FontFamily(GenericFontFamilies.SansSerif); }
        var style = o.Bold && family.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold : FontStyle.Regular;
        return new Font(family, Math.Max(1f, o.SizePx), style, GraphicsUnit.Pixel);
    }

    /// <summary>
    /// Tekent de tekst eerst als dekking (wit op zwart) en kleurt die daarna in: zonder Smooth
    /// wordt elke pixel voor- of achtergrond, met Smooth een menging van beide.
    /// </summary>
    private static Bitmap Strip(TextOptions o, string text, int height, Color fore, Color back, out int width)
    {
        height = Math.Max(1, height);
        using var font = MakeFont(o);
        using var format = Format();
        var strip = new Bitmap(1, height, PixelFormat.Format32bppArgb);
        try
        {
            float lineHeight;
            using (var g = Graphics.FromImage(strip))
            {
                width = Measure(g, font, text);
                lineHeight = font.GetHeight(g);
            }
            strip.Dispose();
            strip = new Bitmap(Math.Max(1, width), height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(strip))
            {
                g.Clear(Color.Black);
                g.TextRenderingHint = o.Smooth ? TextRenderingHint.AntiAliasGridFit : TextRenderingHint.SingleBitPerPixelGridFit;
                g.SmoothingMode = o.Smooth ? SmoothingMode.AntiAlias : SmoothingMode.None;
                // The line box is centred on the band; OffsetY moves it from there.
                var y = (float)Math.Round((height - lineHeight) / 2) + o.OffsetY;
                using var brush = new SolidBrush(Color.White);
                g.DrawString(text, font, brush, new PointF(0, y), format);
            }
            Colour(strip, fore, back, o.Smooth);
            return strip;
        }
        catch
        {
            strip.Dispose();
            throw;
        }
    }

    private static void Colour(Bitmap strip, Color fore, Color back, bool smooth)
    {
        var rect = new Rectangle(0, 0, strip.Width, strip.Height);
        var data = strip.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try
        {
            var pixels = new int[data.Stride / 4 * strip.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            for (var i = 0; i < pixels.Length; i++)
            {
                // Coverage is the brightest channel of the white-on-black drawing.
                var c = pixels[i];
                var cover = Math.Max(c & 0xFF, Math.Max((c >> 8) & 0xFF, (c >> 16) & 0xFF));
                // Where the hint is not honoured (libgdiplus draws smoothed anyway), a pixel counts
                // as lit from about 40% coverage, which keeps thin strokes of small fonts.
                if (!smooth) cover = cover >= 96 ? 255 : 0;
                pixels[i] = Mix(back, fore, cover).ToArgb();
            }
            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
        }
        finally
        {
            strip.UnlockBits(data);
        }
    }

    private static Color Mix(Color a, Color b, int t) => Color.FromArgb(255,
        a.R + (b.R - a.R) * t / 255, a.G + (b.G - a.G) * t / 255, a.B + (b.B - a.B) * t / 255);
}
