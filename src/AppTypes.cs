using System.Text;

namespace PixelShow;

/// <summary>Instellingen van de RSS-ticker van één scherm of groep.</summary>
internal sealed class TickerSettings
{
    public bool Enabled { get; set; }
    public string Urls { get; set; } = "";          // één feed per regel
    public int IntervalMin { get; set; } = 15;
    public int MaxItems { get; set; } = 10;         // 0 = geen grens
    public int SlotFirst { get; set; } = 1;
    public int SlotCount { get; set; } = 1;
    public int Anim { get; set; } = 1;              // 0 = stilstaand, 1..5 = tekst-effect van het display
    public int Speed { get; set; } = 50;            // 0 = traag … 100 = snel
    public int Rainbow { get; set; }                // 0..8 = vaste kleur, 9 = regenboog
    public int Color { get; set; } = 0x00FFFFFF;    // COLORREF 0x00BBGGRR
    public string ExtraSlots { get; set; } = "";
    public string SeparatorText { get; set; } = " ";

    /// <summary>Dezelfde grenzen als AppSettings.Load voor de oude Rss-velden.</summary>
    public void Clamp()
    {
        Urls ??= "";
        IntervalMin = Math.Clamp(IntervalMin, 5, 1440);
        MaxItems = Math.Clamp(MaxItems, 0, 100);
        SlotFirst = Math.Clamp(SlotFirst, 1, DisplaySlots.Count);
        SlotCount = Math.Clamp(SlotCount, 1, DisplaySlots.Count);
        Anim = Math.Clamp(Anim, 0, 5);
        Speed = Math.Clamp(Speed, 0, 100);
        Rainbow = Math.Clamp(Rainbow, 0, 9);
        Color &= 0x00FFFFFF;
        ExtraSlots ??= "";
        if (string.IsNullOrEmpty(SeparatorText)) SeparatorText = " ";
    }
}

/// <summary>Een afbeelding van een script-URL op een timer.</summary>
internal sealed class ScriptSettings
{
    public bool Enabled { get; set; }
    public string Url { get; set; } = "";
    public int IntervalMin { get; set; } = 5;       // 1..1440 minuten
    public int Fit { get; set; }                    // 0 = passend, 1 = vullen, 2 = uitrekken
    public bool Smooth { get; set; }

    public void Clamp()
    {
        Url ??= "";
        IntervalMin = Math.Clamp(IntervalMin, 1, 1440);
        Fit = Math.Clamp(Fit, 0, 2);
    }
}

/// <summary>Een eigen teken voor de badge: 11 × 11 punten, per rij een tekst met X = aan.</summary>
internal sealed class BadgeIcon
{
    public const int Size = 11;

    public string Name { get; set; } = "";
    public string[] Rows { get; set; } = [];

    /// <summary>[x, y], zoals BadgeSamples.FromRows.</summary>
    public bool[,] ToPixels()
    {
        var px = new bool[Size, Size];
        for (int y = 0; y < Size && y < Rows.Length; y++)
            for (int x = 0; x < Size && x < (Rows[y]?.Length ?? 0); x++)
                px[x, y] = Rows[y][x] == 'X';
        return px;
    }

    public void SetPixels(bool[,] px)
    {
        var rows = new string[Size];
        for (int y = 0; y < Size; y++)
        {
            var sb = new StringBuilder(Size);
            for (int x = 0; x < Size; x++)
                sb.Append(x < px.GetLength(0) && y < px.GetLength(1) && px[x, y] ? 'X' : '.');
            rows[y] = sb.ToString();
        }
        Rows = rows;
    }

    /// <summary>Naam zonder blokhaken of spaties eromheen, de rijen op 11 × 11.</summary>
    public void Clamp()
    {
        Name = (Name ?? "").Replace("[", "").Replace("]", "").Trim();
        Rows ??= [];
        SetPixels(ToPixels());
    }
}

/// <summary>LedMatrix-scherm of badge.</summary>
internal enum ScreenKind { Funscreen, Badge }

/// <summary>Hoe een badge bereikt wordt.</summary>
internal enum BadgeTransport { Ble, Usb }

internal enum LinkState { Off, Connecting, On }

/// <summary>Welk slot het display toont na directe inhoud (DisplayEntry.SwitchMode).</summary>
internal enum SwitchMode { Last, FirstWithCopy, Fixed, All }

internal enum FitMode { Fit, Fill, Stretch }

/// <summary>Hoe het ritme naar het display gaat: gewoon schrijven of als tijdelijke gegevens.</summary>
internal enum TransportMode { Write, Temp }

internal static class BleAddress
{
    /// <summary>48-bits adres als "AA:BB:CC:DD:EE:FF".</summary>
    public static string Format(ulong address)
        => string.Join(":", Enumerable.Range(0, 6).Select(i => ((address >> (40 - 8 * i)) & 0xFF).ToString("X2")));
}

/// <summary>Een fout van de web-API met de HTTP-status die erbij hoort.</summary>
internal sealed class ApiException : Exception
{
    public int Status { get; }
    public ApiException(int status, string message) : base(message) => Status = status;
}

/// <summary>Een geheugenslot zoals de web-API het laat zien (uit SlotEntry).</summary>
internal sealed record SlotInfo(int Slot, string Name, string Kind, DateTime Saved, bool HasCopy, bool InPlaylist);

internal static class DisplaySlots
{
    /// <summary>Het display bewaart vier slots.</summary>
    public const int Count = LedProtocol.MaxSlot;
}

/// <summary>Een apparaat uit de laatste scan, voor het toevoegvenster.</summary>
internal sealed record FoundInfo(ulong Address, string Name, short Rssi, ScreenKind? Kind);

/// <summary>De gewone CRC-32 (zlib, PNG).</summary>
internal static class Crc32
{
    private static readonly uint[] Table = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    public static uint Compute(byte[] data)
    {
        uint crc = 0xFFFFFFFFu;
        foreach (byte b in data) crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }
}
