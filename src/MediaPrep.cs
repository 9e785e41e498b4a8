namespace PixelShow;

/// <summary>Maakt een los plaatje klaar voor het display, met de schaler van ImageTools.</summary>
internal static class MediaPrep
{
    /// <summary>
    /// Het plaatje op de maat van het display volgens <paramref name="mode"/>, en een korte naam
    /// voor het logboek en de lijst van het laatst getoonde ("plaatje 640x480").
    /// </summary>
    public static (Bitmap Prepared, string Name) PrepareImage(Bitmap source, int width, int height, FitMode mode, bool smooth)
        => (ImageTools.Prepare(source, width, height, mode, smooth), $"plaatje {source.Width}x{source.Height}");
}
