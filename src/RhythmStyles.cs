namespace PixelShow;

/// <summary>
/// Voorbeelden van de zeven ritmestijlen die het display zelf tekent (64 x 16): vijf
/// spectrumgrafieken van 11 balkjes en twee volumestijlen. Alleen bij benadering.
/// </summary>
internal static class RhythmStyles
{
    public static readonly string[] Names = ["Spectrum 1", "Spectrum 2", "Spectrum 3", "Spectrum 4", "Spectrum 5", "Volume 1", "Volume 2"];

    private const int Bands = 11;
    private static readonly Color[] Heat = [Color.Lime, Color.Yellow, Color.Red];
    private static readonly Color[] Rainbow = [Color.Red, Color.Orange, Color.Yellow, Color.Lime, Color.Cyan, Color.Blue, Color.Magenta];

    /// <summary>Het plaatje op de stijltegel: een vast moment van het nagebootste geluid.</summary>
    public static Bitmap Tile(int style)
    {
        var (levels, volume) = Simulated(1.7);
        return Frame(style, levels, volume, 1.7);
    }

    /// <summary>
    /// Nagebootst geluid: 11 niveaus (0..1, lage tonen links) en een volume (0..1) die golven op een
    /// maat van 120 slagen per minuut.
    /// </summary>
    public static (float[] Levels, float Volume) Simulated(double seconds)
    {
        var beat = 0.55 + 0.45 * Math.Pow(Math.Abs(Math.Cos(seconds * Math.PI * 2)), 3);
        var levels = new float[Bands];
        for (var i = 0; i < Bands; i++)
        {
            // Lower bands are louder; each band wobbles at its own pace.
            var wobble = 0.5 + 0.5 * Math.Sin(seconds * (1.3 + i * 0.37) + i * 1.7);
            var value = beat * (1.0 - i * 0.045) * (0.45 + 0.55 * wobble);
            levels[i] = (float)Math.Clamp(value, 0, 1);
        }
        return (levels, (float)levels.Average());
    }

    /// <summary>Eén beeld van stijl <paramref name="style"/> (0..6); andere nummers tekenen stijl 0.</summary>
    public static Bitmap Frame(int style, float[] levels, float volume, double seconds)
    {
        var b = Dots.New();
        int Bar(int i) => Math.Clamp((int)Math.Round((i < levels.Length ? levels[i] : 0) * Dots.H), 1, Dots.H);
        switch (style)
        {
            case 1: // rainbow bars, one colour per band
                for (var i = 0; i < Bands; i++)
                    Dots.Rect(b, i * 6, Dots.H - Bar(i), 4, Bar(i), Dots.Ramp(Rainbow, i / (double)(Bands - 1)));
                break;
            case 2: // mirrored around the middle row
                for (var i = 0; i < Bands; i++)
                {
                    var half = Math.Max(1, Bar(i) / 2);
                    Dots.Rect(b, i * 6, Dots.H / 2 - half, 4, 2 * half, Dots.Ramp([Color.Cyan, Color.Blue], half / 8.0));
                }
                break;
            case 3: // dim bars with a bright cap
                for (var i = 0; i < Bands; i++)
                {
                    Dots.Rect(b, i * 6, Dots.H - Bar(i), 4, Bar(i), Color.FromArgb(40, 60, 160));
                    Dots.Rect(b, i * 6, Dots.H - Bar(i), 4, 1, Color.White);
                }
                break;
            case 4: // thin bars whose colours run along with time
                for (var i = 0; i < Bands; i++)
                    Dots.Rect(b, i * 6 + 1, Dots.H - Bar(i), 2, Bar(i), Dots.Ramp(Rainbow, (i / (double)Bands + seconds * 0.2) % 1));
                break;
            case 5: // one level bar over the width, in 8 steps as the display gets it
                {
                    var position = (int)Math.Round(Math.Clamp(volume, 0, 1) * 7);
                    for (var s = 0; s <= position; s++)
                        Dots.Rect(b, s * 8, 4, 7, 8, Dots.Ramp(Heat, s / 7.0));
                    break;
                }
            case 6: // rings that grow from the middle with the volume
                {
                    var position = (int)Math.Round(Math.Clamp(volume, 0, 1) * 7);
                    for (var s = position; s >= 0; s--)
                    {
                        var c = Dots.Ramp(Heat, s / 7.0);
                        Dots.Rect(b, 28 - s * 4, 7 - s, 8 + s * 8, 2 + s * 2, c);
                        if (s > 0) Dots.Rect(b, 29 - s * 4, 8 - s, 6 + s * 8, s * 2, Color.Black);
                    }
                    break;
                }
            default: // classic bars, green at the bottom to red at the top
                for (var i = 0; i < Bands; i++)
                    for (var y = 0; y < Bar(i); y++)
                        Dots.Rect(b, i * 6, Dots.H - 1 - y, 4, 1, Dots.Ramp(Heat, y / (double)(Dots.H - 1)));
                break;
        }
        return b;
    }
}
