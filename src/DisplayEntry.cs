using System.Text.Json.Serialization;

namespace PixelShow;

/// <summary>
/// Eén opgeslagen scherm: een LedMatrix-scherm of een badge over BLE of USB.
/// </summary>
internal sealed class DisplayEntry
{
    public const ulong UsbBadgeAddress = 0xB0D6E00001UL;

    /// <summary>
    /// Each new entry gets a 32-digit hex id without dashes; loading from JSON replaces it with the
    /// stored value.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public ulong Address { get; set; }
    public string? DeviceName { get; set; }
    public string? CustomName { get; set; }
    public bool AutoConnect { get; set; } = true;
    public bool UpsideDown { get; set; }
    public int Brightness { get; set; } = 50;

    public int SwitchMode { get; set; }

    public int TriggerSlot { get; set; } = 1;

    public bool PlayAfterSave { get; set; }

    /// <summary>Subwachtwoord van het display; 0 = geen.</summary>
    public int SubPassword { get; set; }

    /// <summary>LedMatrix of een badge.</summary>
    public ScreenKind Kind { get; set; }

    /// <summary>Hoe een badge bereikt wordt: over BLE of het in de badge gestoken USB-kabeltje.</summary>
    public BadgeTransport Transport { get; set; }

    public bool BadgeBold { get; set; }
    /// <summary>Hoogte 11 of 12 pixels; bepaalt ook de breedte (44 of 48).</summary>
    public int BadgeHeight { get; set; } = 11;
    public List<BadgeSlot> BadgeSlots { get; set; } = new();
    /// <summary>Helderheid 25/50/75/100 — eigen opslag, want de badge draait niet op de algemene.</summary>
    public int BadgeBrightness { get; set; } = 100;
    /// <summary>
    /// Eigen lettertype van de badge; leeg is het ingebouwde.
    /// </summary>
    public string BadgeFont { get; set; } = "";
    /// <summary>Hoogte van het lettertype, pixels.</summary>
    public int BadgeFontPx { get; set; } = 10;

    /// <summary>
    /// Derived from the height and not stored: below 12 gives 44, 12 or more gives 48, the same
    /// split ClampBadge uses to round the height.
    /// </summary>
    [JsonIgnore]
    public int BadgeWidth => BadgeHeight < 12 ? 44 : 48;

    /// <summary>
    /// Normalises badge settings after loading or editing; the badge context calls this before
    /// building its link and reading width and height.
    /// </summary>
    public void ClampBadge()
    {
        BadgeSlots ??= [];
        while (BadgeSlots.Count < 8) BadgeSlots.Add(new BadgeSlot());
        if (BadgeSlots.Count > 8) BadgeSlots.RemoveRange(8, BadgeSlots.Count - 8);
        for (int i = 0; i < BadgeSlots.Count; i++)
        {
            BadgeSlots[i] ??= new BadgeSlot();
            BadgeSlots[i].Clamp();
        }
        // When all eight slots are off and empty, slot 0 is switched on with a default text,
        // leaving the badge with something to show.
        if (BadgeSlots.All(s => !s.Enabled && s.Text.Length == 0 && string.IsNullOrEmpty(s.ImagePath)))
        {
            BadgeSlots[0].Enabled = true;
            BadgeSlots[0].Text = "PixelShow";
        }
        BadgeHeight = BadgeHeight < 12 ? 11 : 12;
        // Rounds up to the next step: 30 becomes 50, 76 becomes 100, and 25 or less becomes 25.
        BadgeBrightness = BadgeBrightness <= 25 ? 25 : BadgeBrightness <= 50 ? 50 : BadgeBrightness <= 75 ? 75 : 100;
        BadgeFont ??= "";
        BadgeFontPx = Math.Clamp(BadgeFontPx, 6, 16);
    }

    [JsonIgnore] public bool IsBadge => Kind == ScreenKind.Badge;
    [JsonIgnore] public bool IsUsb => Kind == ScreenKind.Badge && Transport == BadgeTransport.Usb;

    public TickerSettings Ticker { get; set; } = new();
    public ScriptSettings Script { get; set; } = new();

    [JsonIgnore]
    public string Title => !string.IsNullOrWhiteSpace(CustomName) ? CustomName!.Trim()
        : !string.IsNullOrWhiteSpace(DeviceName) ? DeviceName!.Trim()
        : BleAddress.Format(Address);
}
