/*
 * Turns built-in pixel templates (strings with 'X' for a lit LED) and user-defined BadgeIcon
 * entries into bool[width, height] bitmaps. Lookups by name go through GetIcon or Get. GetIcon
 * resolves the name case-insensitively, checks Custom first and rejects the full-screen patterns.
 * Get switches on the exact built-in spelling, draws the full-screen patterns at the requested
 * screen size, and falls back to Custom afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PixelShow;

/// <summary>
/// Voorbeeld-iconen voor de badge, getekend als pixel-art (aan/uit); X = ledje aan.
/// </summary>
internal static class BadgeSamples
{
    /// <summary>Zet een pixel-mal met strings om naar een 2-D-bitmap (true = aan).</summary>
    public static bool[,] FromRows(string[] rows, bool mirror = false)
    {
        // The width is the longest row, so shorter rows leave their trailing pixels off. An empty
        // rows array makes Max throw. Only 'X' counts as on, and every other character is off.
        int h = rows.Length, w = Math.Max(1, rows.Max(r => r.Length));
        var px = new bool[w, h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < rows[y].Length; x++)
                if (rows[y][x] == 'X') px[mirror ? (w - 1 - x) : x, y] = true;
        return px;
    }

    /// <summary>Velden die het hele led-scherm gebruiken.</summary>
    private static readonly string[] FullScreen = { "Kader", "Schaakbord", "Golf" };

    /// <summary>Omgekeerd-variant: elke pixel omgedraaid.</summary>
    internal static bool[,] Inverted(bool[,] px)
    {
        int w = px.GetLength(0), h = px.GetLength(1);
        // Writes into a new array and leaves the input untouched. For the 11×11 logo, the empty
        // border rows become fully lit.
        var o = new bool[w, h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++) o[x, y] = !px[x, y];
        return o;
    }

    /// <summary>Het icoon met deze naam (eigen of ingebouwd) — of null als de naam onbekend is
    /// of een heel-scherm-veld betreft.</summary>
    public static bool[,]? GetIcon(string name)
    {
        // A null name is treated as empty, and surrounding spaces are ignored.
        name = (name ?? "").Trim();
        // Custom icons are checked first, so a custom icon named like a built-in one hides it
        // here.
        foreach (var c in Custom)
            if (string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) return c.ToPixels();
        // The case-insensitive match yields the canonical spelling, which the case-sensitive
        // switch in Get needs. For example, "hart" becomes "Hart".
        var n = Names.FirstOrDefault(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
        if (n is null || FullScreen.Contains(n)) return null;
        // The zero screen size is harmless because the full-screen patterns, the only ones that
        // use it, were excluded above.
        return Get(n, 0, 0);
    }

    /// <summary>Namen van de ingebouwde iconen, inclusief de heel-scherm-vullende.</summary>
    public static readonly string[] Names = { "Hart", "Smiley", "Pijl naar rechts", "Pijl naar links", "Ster",
                                          "Kader", "Schaakbord", "Golf", "PixelShow", "PixelShow omgekeerd", "Huis", "Envelop", "Zon", "Klok", "Bliksem" };

    /// <summary>Namen die in tekst als icoon te gebruiken zijn: de ingebouwde zonder de
    /// heel-scherm-vullende, gevolgd door de eigen.</summary>
    public static IEnumerable<string> InlineNames =>
        Names.Where(n => !FullScreen.Contains(n)).Concat(Custom.Select(c => c.Name));

    /// <summary>Eigen badge-iconen; de lijst wordt van buitenaf gezet.</summary>
    public static List<BadgeIcon> Custom { get; set; } = new();

    /// <summary>Bitmap voor het icoon met deze naam — of null als de naam niets kent. De
    /// heel-scherm-velden vullen `screenWidth` × `height` pixels.</summary>
    public static bool[,]? Get(string name, int screenWidth, int height)
    {
        // The match is exact and case-sensitive, and built-ins win over a custom icon with the
        // same name. This is the reverse of the order GetIcon uses.
        switch (name)
        {
            case "Hart": return FromRows(Heart);
            case "Smiley": return FromRows(Smiley);
            case "Pijl naar rechts": return FromRows(ArrowRight);
            case "Pijl naar links": return FromRows(ArrowRight, mirror: true);
            case "Ster": return FromRows(Star);
            case "PixelShow": return FromRows(Logo);
            case "PixelShow omgekeerd": return Inverted(FromRows(Logo));
            case "Huis": return FromRows(House);
            case "Envelop": return FromRows(Envelope);
            case "Zon": return FromRows(Sun);
            case "Klok": return FromRows(Clock);
            case "Bliksem": return FromRows(Bolt);
            case "Kader":
            {
                // Een rand rond het hele led-scherm.
                var c = new bool[screenWidth, height];
                // Lights the top and bottom rows. Both this loop and the next one index height-1
                // and screenWidth-1, so each dimension must be at least 1.
                for (int x = 0; x < screenWidth; x++) { c[x, 0] = true; c[x, height - 1] = true; }
                for (int y = 0; y < height; y++) { c[0, y] = true; c[screenWidth - 1, y] = true; }
                return c;
            }
            case "Schaakbord":
            {
                // Een schaakbord van 2×2-vlakken over het hele led-scherm.
                var s = new bool[screenWidth, height];
                for (int x = 0; x < screenWidth; x++)
                    for (int y = 0; y < height; y++)
                        s[x, y] = (x / 2 + y / 2) % 2 == 0;
                return s;
            }
            case "Golf":
            {
                // Een sinusgolf over het hele scherm, twee pixels dik.
                var g = new bool[screenWidth, height];
                for (int x = 0; x < screenWidth; x++)
                {
                    // The centre is (height-1)/2 and the amplitude (height-3)/2, and one period
                    // spans 2π·3.5 ≈ 22 columns. With height 11, x=0 gives y=5, and the peak gives
                    // y=9 so that y+1=10 still fits.
                    int y = (int)Math.Round((height - 1) / 2.0 + (height - 3) / 2.0 * Math.Sin(x / 3.5));
                    // Clamping keeps small heights in range. At the bottom edge both pixels land
                    // on the same row.
                    g[x, Math.Clamp(y, 0, height - 1)] = true;
                    g[x, Math.Clamp(y + 1, 0, height - 1)] = true;   // en z'n maatje er net naast
                }
                return g;
            }
        }
        // een eigen (gebruikers-)icoon
        foreach (var c in Custom)
            if (string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)) return c.ToPixels();
        // Reached for any name that neither the switch nor Custom matched, including a full-screen
        // name spelled with different case.
        return null;   // onbekende naam
    }

    /// <summary>
    /// 13 columns by 11 rows, so FromRows returns bool[13, 11]. Icons therefore differ in width.
    /// </summary>
    private static readonly string[] Heart = {
        "..XXX...XXX..",
        ".XXXXX.XXXXX.",
        "XXXXXXXXXXXXX",
        "XXXXXXXXXXXXX",
        "XXXXXXXXXXXXX",
        ".XXXXXXXXXXX.",
        "..XXXXXXXXX..",
        "...XXXXXXX...",
        "....XXXXX....",
        ".....XXX.....",
        "......X......",
    };

    private static readonly string[] Smiley = {
        "...XXXXX...",
        "..X.....X..",
        ".X..X.X..X.",
        "X.........X",
        "X.........X",
        "X.X.....X.X",
        "X..X...X..X",
        ".X..XXX..X.",
        "..X.....X..",
        "...XXXXX...",
        "...........",
    };

    /// <summary>
    /// Also serves as the left arrow through the mirror option of FromRows, so only one arrow is
    /// stored.
    /// </summary>
    private static readonly string[] ArrowRight = {
        "........X.....",
        ".........X....",
        "..........X...",
        "XXXXXXXXXXXX..",
        "XXXXXXXXXXXXX.",
        "XXXXXXXXXXXXXX",
        "XXXXXXXXXXXXX.",
        "XXXXXXXXXXXX..",
        "..........X...",
        ".........X....",
        "........X.....",
    };

    private static readonly string[] Star = {
        ".....X.....",
        ".....X.....",
        "....XXX....",
        "XXXXXXXXXXX",
        ".XXXXXXXXX.",
        "..XXXXXXX..",
        "..XXXXXXX..",
        ".XXXX.XXXX.",
        ".XXX...XXX.",
        ".XX.....XX.",
        "X.........X",
    };

    /// <summary>
    /// Used both as drawn and inverted through Inverted.
    /// </summary>
    private static readonly string[] Logo = {       // een "P" in pixel-letters
        "...........",
        "..XXXXX....",
        "..XXXXXX...",
        "..XX..XX...",
        "..XX..XX...",
        "..XXXXXX...",
        "..XXXXX....",
        "..XX.......",
        "..XX.......",
        "..XX.......",
        "...........",
    };

    private static readonly string[] House = {
        ".....X.....",
        "....XXX....",
        "...XXXXX...",
        "..XXXXXXX..",
        ".XXXXXXXXX.",
        "XXXXXXXXXXX",
        ".XXXXXXXXX.",
        ".XXXXXXXXX.",
        ".XXX...XXX.",
        ".XXX...XXX.",
        ".XXX...XXX.",
    };

    /// <summary>
    /// Only 7 rows high, so its bitmap is shorter than the 11-row icons.
    /// </summary>
    private static readonly string[] Envelope = {
        "XXXXXXXXXXX",
        "XX.......XX",
        "X.X.....X.X",
        "X..X...X..X",
        "X...X.X...X",
        "X....X....X",
        "XXXXXXXXXXX",
    };

    private static readonly string[] Sun = {
        ".....X.....",
        ".X...X...X.",
        "..X.....X..",
        "....XXX....",
        "...XXXXX...",
        "XX.XXXXX.XX",
        "...XXXXX...",
        "....XXX....",
        "..X.....X..",
        ".X...X...X.",
        ".....X.....",
    };

    private static readonly string[] Clock = {
        "...XXXXX...",
        "..X.....X..",
        ".X...X...X.",
        "X....X....X",
        "X....X....X",
        "X....XXX..X",
        "X.........X",
        "X.........X",
        ".X.......X.",
        "..X.....X..",
        "...XXXXX...",
    };

    /// <summary>
    /// 10 rows high, one fewer than most icons.
    /// </summary>
    private static readonly string[] Bolt = {
        ".....XXXX..",
        "....XXXX...",
        "...XXXX....",
        "..XXXXXX...",
        ".....XXX...",
        "....XXX....",
        "...XXX.....",
        "..XXX......",
        ".XX........",
        "X..........",
    };
}
