/*
 * Turns a text into byte packets for a display's own text command. Windows checks the options,
 * draws the text into a strip bitmap with TextRenderer.RenderStrip and cuts it into column chunks
 * 8 or 16 pixels wide. Each chunk is packed as one-bit rows after a header of settings and
 * colours, and the bytes go to ContentPackets.TextWindows. Validate runs the same path with slot 0
 * and turns an ApiException into an error message.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace PixelShow;

internal sealed class NativeTextOptions
{
    public int Animation { get; init; } = 1;
    public int Speed { get; init; } = 80;
    public int Rainbow { get; init; }
    public Color Color { get; init; } = Color.White;
    public Color? Background { get; init; }
}

internal static class NativeText
{
    public const int MaxChunks = 255;

    /// <summary>
    /// Height 16 gives 255 * 8 - 4 = 2036 pixels; any other height uses 16-pixel chunks, so 32
    /// gives 4076.
    /// </summary>
    public static int MaxTextWidth(int displayHeight) => MaxChunks * (displayHeight is 16 ? 8 : 16) - 4;

    /// <summary>
    /// Controleert wat <see cref="Windows"/> zou weigeren: de instellingen en de breedte van elk deel, getekend
    /// zoals <see cref="Windows"/> het doet. Geeft de reden in <paramref name="error"/>.
    /// </summary>
    public static bool Validate(int height, NativeTextOptions o, List<TextOptions> parts, out string error)
    {
        try
        {
            // Renders and packs each part in full and discards the packets; the first part that
            // throws stops the check.
            foreach (var part in parts) Windows(part, o, height, 0, out _);
            error = "";
            return true;
        }
        catch (ApiException ex)
        {
            error = ex.Message;
            return false;
        }
    }

    public static List<byte[]> Windows(TextOptions text, NativeTextOptions o, int displayHeight, byte slot,
        out int chunkCount)
    {
        if (displayHeight is not (16 or 32))
            throw new ApiException(400, $"De eigen tekstopdracht is alleen bekend voor schermen van 16 of 32 pixels hoog (dit scherm: {displayHeight}).");
        if (o.Animation is < 0 or > 7)
            throw new ApiException(400, "Het effect moet 0 tot en met 7 zijn.");
        // Effects 3 and 4 are rejected on their own, even though they lie inside the allowed range
        // of 0 to 7.
        if (o.Animation is 3 or 4)
            throw new ApiException(400, "Effect 3 en 4 laten dit type display hangen en zijn daarom uitgezet.");
        if (o.Speed is < 0 or > 100)
            throw new ApiException(400, "De snelheid moet 0 tot en met 100 zijn.");
        if (o.Rainbow is < 0 or > 9)
            throw new ApiException(400, "De regenboogstand moet 0 tot en met 9 zijn.");

        // A chunk is 8 columns wide on a 16-high display and 16 columns wide on a 32-high one,
        // which is 1 or 2 bytes per pixel row.
        var chunk = displayHeight == 16 ? 8 : 16;
        var bytesPerRow = chunk / 8;
        using var bitmap = TextRenderer.RenderStrip(text, displayHeight, out _);
        // Rounds up: a strip 100 pixels wide with 16-column chunks gives 7 chunks, and the columns
        // past the edge stay unlit.
        var count = (bitmap.Width + chunk - 1) / chunk;
        if (count > MaxChunks)
            throw new ApiException(400, $"De tekst is te lang voor de eigen tekstopdracht (maximaal ongeveer {MaxChunks * chunk} pixels breed; deze tekst is {bitmap.Width}).");
        chunkCount = count;
        // The count fits in a byte because of the check above; after the fixed bytes come the
        // effect, speed, rainbow value and the text colour as RGB.
        var transfer = new List<byte>
        {
            (byte)count, 0, 1, 1, (byte)o.Animation, (byte)o.Speed, (byte)o.Rainbow,
            o.Color.R, o.Color.G, o.Color.B
        };
        // A background adds a flag of 1 followed by its RGB; with no background, four zero bytes
        // take its place.
        if (o.Background is { } background) transfer.AddRange([1, background.R, background.G, background.B]);
        else transfer.AddRange([0, 0, 0, 0]);
        for (var index = 0; index < count; index++)
        {
            // Each chunk begins with a byte that depends on the height (0 for 16, 2 for 32),
            // followed by the text colour.
            transfer.Add((byte)(displayHeight == 16 ? 0 : 2));
            transfer.AddRange([o.Color.R, o.Color.G, o.Color.B]);
            for (var row = 0; row < displayHeight; row++)
                for (var segment = 0; segment < bytesPerRow; segment++)
                {
                    byte value = 0;
                    // Packs rows top to bottom with the leftmost column in the lowest bit. A pixel
                    // counts as lit when its red value is above 127, so lit columns 0 and 2 give
                    // the value 5.
                    for (var bit = 0; bit < 8; bit++)
                    {
                        var column = index * chunk + segment * 8 + bit;
                        if (column < bitmap.Width && bitmap.GetPixel(column, row).R > 127)
                            value |= (byte)(1 << bit);
                    }
                    transfer.Add(value);
                }
        }
        return ContentPackets.TextWindows([.. transfer], slot);
    }
}
