namespace PixelShow;

/// <summary>
/// Configuratie van één badge-slot: tekst of afbeelding met mode/kleur/effect/snelheid.
/// </summary>
internal sealed class BadgeSlot
{
    public bool Enabled { get; set; }
    public string Text { get; set; } = "";
    /// <summary>Tekst-modus (false) of afbeelding-modus (true).</summary>
    public bool IsImage { get; set; }
    public string ImagePath { get; set; } = "";
    public string SampleName { get; set; } = "";
    /// <summary>Beeld invert per slot.</summary>
    public bool Invert { get; set; }
    /// <summary>Modus 0–8.</summary>
    public int Mode { get; set; }
    public bool Blink { get; set; }
    public bool Ants { get; set; }
    /// <summary>Snelheid 1–8 (firmware).</summary>
    public int Speed { get; set; } = 4;

    /// <summary>
    /// Brings a loaded slot back in range: null text becomes empty, Mode is pinned to 0–8 and Speed
    /// to 1–8, so a stored 0 becomes 1 and 12 becomes 8.
    /// </summary>
    public void Clamp()
    {
        Text ??= "";
        Mode = Math.Clamp(Mode, 0, 8);
        Speed = Math.Clamp(Speed, 1, 8);
    }
}
