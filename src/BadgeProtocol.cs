using System.Text.RegularExpressions;

namespace PixelShow;

/// <summary>
/// Het frame voor de LED-badge (BLE en USB): kop "wang" met helderheid, knipper- en looplichtbits, snelheid en
/// modus, het aantal kolommen van 8 pixels per bericht, datum en tijd, en vanaf 0x40 de beelden, bericht na
/// bericht (per kolom van 8 pixels één byte per rij, hoogste bit links), aangevuld tot een blok van 16 bytes.
/// </summary>
internal static class BadgeProtocol
{
    private const int HeaderSize = 0x40;

    /// <summary>
    /// Bouwt het frame uit de berichten <paramref name="slots"/> (hoogstens 8) met de hoogte, helderheid en het
    /// lettertype van <paramref name="entry"/>. <paramref name="usefulLength"/> is de lengte zonder de opvulling.
    /// </summary>
    public static byte[] Build(DisplayEntry entry, List<BadgeSlot> slots, out string summary, out int usefulLength)
    {
        int height = entry.BadgeHeight;
        var messages = slots.Take(8).Select(s => Render(entry, s, height)).ToList();
        usefulLength = HeaderSize + messages.Sum(m => m.GetLength(0) / 8 * height);
        var frame = new byte[(usefulLength + 15) / 16 * 16];
        frame[0] = (byte)'w'; frame[1] = (byte)'a'; frame[2] = (byte)'n'; frame[3] = (byte)'g';
        // 100 % is 0x00; each dimmer step as the public tools use it.
        frame[5] = (byte)(entry.BadgeBrightness >= 100 ? 0x00 : entry.BadgeBrightness >= 75 ? 0x10 : entry.BadgeBrightness >= 50 ? 0x20 : 0x40);
        int at = HeaderSize;
        for (int i = 0; i < messages.Count; i++)
        {
            var s = slots[i];
            var px = messages[i];
            int columns = px.GetLength(0) / 8;
            if (s.Blink) frame[0x06] |= (byte)(1 << i);
            if (s.Ants) frame[0x07] |= (byte)(1 << i);
            // Speed 1..8 in the program, 0..7 on the badge.
            frame[0x08 + i] = (byte)((Math.Clamp(s.Speed - 1, 0, 7) << 4) | Math.Clamp(s.Mode, 0, 8));
            frame[0x10 + 2 * i] = (byte)(columns >> 8);
            frame[0x11 + 2 * i] = (byte)columns;
            for (int c = 0; c < columns; c++)
                for (int y = 0; y < height; y++, at++)
                    for (int b = 0; b < 8; b++)
                        if (px[c * 8 + b, y]) frame[at] |= (byte)(0x80 >> b);
        }
        var now = DateTime.Now;
        frame[0x26] = (byte)(now.Year % 256);
        frame[0x27] = (byte)now.Month;
        frame[0x28] = (byte)now.Day;
        frame[0x29] = (byte)now.Hour;
        frame[0x2A] = (byte)now.Minute;
        frame[0x2B] = (byte)now.Second;
        summary = $"badge {entry.BadgeWidth} × {height}: {messages.Count} bericht(en), "
            + $"{messages.Sum(m => m.GetLength(0) / 8)} kolommen van 8 pixels, {usefulLength} bytes, helderheid {entry.BadgeBrightness} %";
        return frame;
    }

    /// <summary>
    /// Het beeld van één bericht, [x, y], de breedte een veelvoud van 8 (minstens 8): een voorbeeld of een
    /// afbeelding, anders de tekst met [naam]-tekens erin; omgekeerd als het bericht dat vraagt.
    /// </summary>
    private static bool[,] Render(DisplayEntry entry, BadgeSlot slot, int height)
    {
        List<bool[,]> parts = [];
        if (slot.IsImage)
        {
            if (!string.IsNullOrEmpty(slot.SampleName) && BadgeSamples.Get(slot.SampleName, entry.BadgeWidth, height) is { } sample)
                parts.Add(sample);
            else if (!string.IsNullOrEmpty(slot.ImagePath))
                parts.Add(FromImage(slot.ImagePath, height));
        }
        else
        {
            // "[naam]" is an icon when the name is known; otherwise the brackets stay text.
            int start = 0;
            foreach (Match m in Regex.Matches(slot.Text, @"\[([^\[\]]+)\]"))
            {
                if (BadgeSamples.GetIcon(m.Groups[1].Value) is not { } icon) continue;
                if (m.Index > start) parts.Add(FromText(entry, slot.Text.Substring(start, m.Index - start), height));
                parts.Add(icon);
                start = m.Index + m.Length;
            }
            if (start < slot.Text.Length) parts.Add(FromText(entry, slot.Text.Substring(start), height));
        }
        // Parts side by side with one dark column between them, each centred in the height.
        int width = parts.Sum(p => p.GetLength(0)) + Math.Max(0, parts.Count - 1);
        var px = new bool[Math.Max(8, (width + 7) / 8 * 8), height];
        int x0 = 0;
        foreach (var p in parts)
        {
            int top = (height - p.GetLength(1)) / 2;
            for (int x = 0; x < p.GetLength(0); x++)
                for (int y = 0; y < p.GetLength(1); y++)
                    if (top + y >= 0 && top + y < height && p[x, y]) px[x0 + x, top + y] = true;
            x0 += p.GetLength(0) + 1;
        }
        return slot.Invert ? BadgeSamples.Inverted(px) : px;
    }

    /// <summary>Tekst in het lettertype van de badge; leeg is het ingebouwde pixelfont (LedFont).</summary>
    private static bool[,] FromText(DisplayEntry entry, string text, int height)
    {
        if (string.IsNullOrEmpty(entry.BadgeFont)) return LedFont.Mask(text);
        // Whole pixels only: a LED is on or off.
        using var strip = TextRenderer.RenderStrip(new TextOptions
        {
            Text = text, FontFamily = entry.BadgeFont, SizePx = entry.BadgeFontPx, Bold = entry.BadgeBold, Smooth = false,
        }, height, out _);
        return Lit(strip);
    }

    /// <summary>Een afbeelding geschaald naar de hoogte van de badge; lichte pixels gaan aan.</summary>
    private static bool[,] FromImage(string path, int height)
    {
        using var src = Image.FromFile(path);
        int width = Math.Max(1, (int)Math.Round(src.Width * (double)height / src.Height));
        using var bmp = ImageTools.Prepare(src, width, height, FitMode.Stretch, false);
        return Lit(bmp);
    }

    private static bool[,] Lit(Bitmap bmp)
    {
        var px = new bool[bmp.Width, bmp.Height];
        for (int x = 0; x < bmp.Width; x++)
            for (int y = 0; y < bmp.Height; y++)
                px[x, y] = bmp.GetPixel(x, y).GetBrightness() > 0.5f;
        return px;
    }
}
