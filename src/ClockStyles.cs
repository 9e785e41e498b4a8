/*
 * Renders eight numbered clock styles as 64x16 panel bitmaps through the Dots drawing helpers.
 * Render computes the time text once and asks Big for 66 frames with a rising step, so the icon
 * animates while the digits stay fixed; a DateFrame can be appended. Big clamps the style to 1..8,
 * draws an animated icon on the left and large segment digits on the right, and hands style 7 to
 * RainbowFrame, which draws a rainbow border around small digits. Frame, which Tile uses, gives a
 * static layout with small digits and the Icons sprites. Styles are 1-based in public calls and
 * 0-based (s) inside.
 */
namespace PixelShow;

/// <summary>
/// De 8 klokstijlen uit clocks8-square, geport naar 64x16 (uurglas was eerst 8x16).
/// </summary>
internal static class ClockStyles
{
    /// <summary>
    /// Display labels in style order; their count matches Count.
    /// </summary>
    public static readonly string[] Names = ["1 Poppetje","2 Zandloper","3 Kikker","4 Wekker",
        "5 Dino","6 Hoedje","7 Regenboogkader","8 Klokje"];

    // mini-cijfer 3x5 (rijen gescheiden door '/'), als masker
    private static readonly string[] Digits =
    [
        "###/#.#/#.#/#.#/###", ".#./##./.#./.#./###", "###/..#/###/#../###", "###/..#/###/..#/###",
        "#.#/#.#/###/..#/..#", "###/#../###/..#/###", "###/#../###/#.#/###", "###/..#/..#/..#/..#",
        "###/#.#/###/#.#/###", "###/#.#/###/..#/###",
    ];
    // Icoontjes per stijl (11 hoog); 7 wordt gemaakt (kader), 8 is altijd getekend.
    private static readonly string[][] Icons =
    [
        // 1: poppetje
        ["....###....", "...#####...", "...#####...", "....###....", ".....#.....", "..#######..", ".#..###..#.", ".#..###..#.", "....###....", "....#.#....", "...##.##..."],
        // 2: zandloper
        ["###########", ".#########.", "..#######..", "...#####...", "....###....", ".....#.....", "....###....", "...#####...", "..#######..", ".#########.", "###########"],
        // 3: kikker
        [".##.....##.", "#..#...#..#", "#.#######.#", ".#########.", "###.###.###", "###########", ".#########.", "..#######..", ".##.....##.", "##.......##"],
        // 4: wekker
        [".##.....##.", "##..###..##", "...#####...", "..#######..", ".#########.", ".#########.", ".#########.", ".#########.", "..#######..", "..##...##.."],
        // 5: dino
        [".....#####.", "....#######", "....##.####", "....#######", "....####...", "#...#####..", "##.#######..", "#########...", ".#######....", "..#####.....", "..##..##...."],
        // 6: hoedje
        ["....###....", "....###....", "...#####...", "...#####...", "..#######..", ".#########.", "###########"],
        // 7: made from the animated borders.
        [],
        // 8: klokje
        ["...#####...", ".##.....##.", ".#...#...#.", "#....#....#", "#....#....#", "#....###..#", "#.........#", ".#.......#.", ".##.....##.", "...#####..."],
    ];
    /// <summary>
    /// Sprite colour per 0-based style s, read by Frame.
    /// </summary>
    private static readonly Color[] IconColors =
    [
        Color.FromArgb(255,220,120), Color.FromArgb(255,150,20), Color.FromArgb(40,220,200), Color.FromArgb(255,60,60),
        Color.FromArgb(60,255,90), Color.FromArgb(80,120,255), Color.White, Color.White,
    ];
    /// <summary>
    /// Small-digit colour per 0-based style; Frame reads entry s and RainbowFrame always reads
    /// entry 6.
    /// </summary>
    private static readonly Color[] TimeColors =
    [
        Color.FromArgb(60,255,90), Color.FromArgb(255,150,20), Color.FromArgb(40,220,200), Color.FromArgb(255,60,60),
        Color.FromArgb(60,255,90), Color.FromArgb(80,120,255), Color.FromArgb(70,130,255), Color.White,
    ];
    /// <summary>
    /// Colour key for Pic; any character not in the map, such as '.', is skipped and leaves the
    /// pixel as it was. The icon methods also index it directly for named colours.
    /// </summary>
    private static readonly Dictionary<char, Color> Pal = new()
    {
        ['W'] = Color.White, ['G'] = Color.FromArgb(150,255,150), ['B'] = Color.FromArgb(40,80,255),
        ['c'] = Color.FromArgb(0,220,255), ['R'] = Color.FromArgb(255,30,30), ['P'] = Color.FromArgb(255,130,200),
        ['O'] = Color.FromArgb(255,140,0), ['Y'] = Color.FromArgb(255,230,0), ['g'] = Color.FromArgb(30,200,60),
        ['N'] = Color.FromArgb(190,130,70), ['K'] = Color.FromArgb(0,0,60), ['p'] = Color.FromArgb(170,60,230),
        ['L'] = Color.FromArgb(120,200,255), ['D'] = Color.FromArgb(0,0,170),
    };
    /// <summary>
    /// Upper bound used when Frame and Big clamp the style number.
    /// </summary>
    public const int Count = 8;

    /// <summary>
    /// Matches DrawText's advance: a colon is 2 px wide and a digit or '-' 6 px, each followed by a
    /// 1 px gap, and the final gap is dropped. "10:08" gives 4*7 + 3 - 1 = 30; an empty string
    /// gives 0.
    /// </summary>
    private static int TextWidth(string text)
    {
        var w = 0;
        foreach (var ch in text) w += (ch == ':' ? 2 : 6) + 1;
        return Math.Max(0, w - 1);
    }

    /// <summary>
    /// Draws at double scale: each cell of a 3x5 mask becomes a 2x2 block, so a digit covers 6x10
    /// pixels from (x, y). Colon dots sit at y+2 and y+6; other characters draw nothing and leave x
    /// unchanged.
    /// </summary>
    private static void DrawText(Bitmap b, string text, int x, int y, Color c)
    {
        foreach (var ch in text)
        {
            if (ch == ':')
            {
                Dots.Rect(b, x, y+2, 2, 2, c);
                Dots.Rect(b, x, y+6, 2, 2, c);
                x += 3;
            }
            else if (ch == '-')
            {
                Dots.Rect(b, x, y+4, 6, 2, c);
                x += 7;
            }
            else if (ch is >= '0' and <= '9')
            {
                // ch - '0' selects the digit's mask, and splitting on '/' yields 5 rows of 3
                // cells.
                var rows = Digits[ch - '0'].Split('/');
                for (var r = 0; r < 5; r++)
                {
                    for (var cc = 0; cc < 3; cc++)
                    {
                        if (rows[r][cc] == '#') Dots.Rect(b, x + cc*2, y + r*2, 2, 2, c);
                    }
                }
                x += 7;
            }
        }
    }

    /// <summary>
    /// Static layout: an icon sprite on the left, or a rainbow border for style 7, then the
    /// small-digit text centred in the remaining width at y = 3, so 10-pixel digits fill rows
    /// 3..12.
    /// </summary>
    public static Bitmap Frame(int style, string text, int step = 0)
    {
        // Style 0 or below acts as 1 and anything above 8 as 8; s is the 0-based index used for
        // every table.
        var s = Math.Clamp(style, 1, Count) - 1;
        // Only the last style gets a filled background.
        var b = Dots.New(s == 7 ? Color.FromArgb(0, 40, 150) : null);
        var px = 2;
        if (s != 6)
        {
            var icon = Icons[s];
            // Centres the sprite vertically: 11 rows give iy = 2, and the 7-row hat gives 4.
            var iy = (16 - icon.Length) / 2;
            Dots.Sprite(b, icon, 2, iy, IconColors[s]);
            px = 15;
        }
        else
        {
            var colors = new Color[] {Color.Red,Color.Orange,Color.Yellow,Color.Lime,Color.Cyan,Color.Blue,Color.Magenta,Color.Red};
            // Lists each border pixel once, clockwise from the top-left corner: 64 + 15 + 63 + 14
            // = 156 points.
            var pts = new List<Point>();
            for (var x = 0; x < 64; x++) pts.Add(new Point(x, 0));
            for (var y = 1; y < 16; y++) pts.Add(new Point(63, y));
            for (var x = 62; x >= 0; x--) pts.Add(new Point(x, 15));
            for (var y = 14; y >= 1; y--) pts.Add(new Point(0, y));
            for (var i = 0; i < pts.Count; i++)
                Dots.Px(b, pts[i].X, pts[i].Y, Dots.Ramp(colors, ((i + step*6) % pts.Count) / (double)pts.Count));
            px = 3;
        }
        // Free width right of px minus a right margin of 3 for the border style and 2 otherwise;
        // with an icon that is 64 - 15 - 2 = 47.
        var room = 64 - px - (s == 6 ? 3 : 2);
        var w = TextWidth(text);
        // For "10:08" next to an icon, (47 - 30) / 2 = 8, so text starts at x = 23; Math.Max keeps
        // text wider than the room anchored at px.
        DrawText(b, text, px + Math.Max(0, (room - w) / 2), 3, TimeColors[s]);
        return b;
    }

    public static string TimeText(DateTime t, bool h24)
    {
        // In 12-hour mode hours 0 and 12 both show as 12 and 13..23 become 1..11.
        var h = h24 ? t.Hour : (t.Hour % 12 == 0 ? 12 : t.Hour % 12);
        // Only 24-hour mode pads the hour, so 12-hour text can have a one-digit hour such as
        // "7:05"; Big places the digits according to that hour length.
        return (h24 ? h.ToString("00") : h.ToString()) + ":" + t.Minute.ToString("00");
    }

    /// <summary>Animatie + optioneel datumframe, precies wat het paneel moet tonen.</summary>
    public static (List<Bitmap> Frames, List<int> Ms) Render(int style, DateTime now, bool h24, bool date)
    {
        var bmps = new List<Bitmap>();
        var ms = new List<int>();
        var txt = TimeText(now, h24);
        // 66 animation frames at 150 ms each, about 9.9 s.
        for (var step = 0; step < 66; step++) { bmps.Add(Big(style, txt, step)); ms.Add(150); }
        // The date frame is always the last entry and is held for 5000 ms.
        if (date)
        {
            bmps.Add(DateFrame(now));
            ms.Add(5000);
        }
        return (bmps, ms);
    }

    // ---- sprite-renderer + stippen-rand ----
    private static void Pic(Bitmap b, string[] rows, int x0, int y0)
    {
        // Rows may differ in length; each character is placed at (x0 + column, y0 + row).
        for (var r = 0; r < rows.Length; r++)
            for (var c = 0; c < rows[r].Length; c++)
                if (Pal.TryGetValue(rows[r][c], out var col)) Dots.Px(b, x0 + c, y0 + r, col);
    }

    /// <summary>
    /// Turns a square grid 90 degrees clockwise: output[i][j] = input[n-1-j][i]. Every row must
    /// hold at least n characters, which is why DinoIcon pads its sprite to 17x17 first.
    /// </summary>
    private static string[] Rot90(string[] r)
    {
        var n = r.Length; var o = new string[n];
        for (var i = 0; i < n; i++)
        {
            var row = new char[n];
            for (var j = 0; j < n; j++) row[j] = r[n - 1 - j][i];
            o[i] = new string(row);
        }
        return o;
    }

    private static string[] Rot180(string[] r) => Rot90(Rot90(r));

    /// <summary>
    /// Horizontal line one pixel high and w wide.
    /// </summary>
    private static void Ln(Bitmap b, int x, int y, int w, Color c) => Dots.Rect(b, x, y, w, 1, c);

    /// <summary>
    /// Plus-shaped 3x3 mark whose bounding box starts at (x, y).
    /// </summary>
    private static void Diamond(Bitmap b, int x, int y, Color c)
    {
        Dots.Px(b, x+1, y, c);
        Dots.Px(b, x, y+1, c); Dots.Px(b, x+1, y+1, c); Dots.Px(b, x+2, y+1, c);
        Dots.Px(b, x+1, y+2, c);
    }
    /// <summary>
    /// 4x4 block with its corner pixels left out.
    /// </summary>
    private static void Disc(Bitmap b, int x, int y, Color c)
    {
        Dots.Rect(b, x+1, y, 2, 4, c);
        Dots.Rect(b, x, y+1, 4, 2, c);
    }

    // ---- pic-iconen (15x16) ----
    private static void ManIcon(Bitmap b, int f)
    {
        // f runs 0..5; frames 4 and 5 draw the figure one row higher (yo = -1 rather than 1).
        var p3 = f >= 4;
        // eps moves only the hat sideways through 0, 1, 0, -1, 0, 1, which is why the hat is drawn
        // by hand instead of through Pic.
        int[] xs = [0, 1, 0, -1, 0, 1]; var eps = xs[f % 6];
        var yo = p3 ? -1 : 1;
        string[] hat = ["...BBBBBBBB...", "...BBBBBBBBB..", "BBBBBBBBBBBB..", "BBBBBBBBBBBB.."];
        for (var r = 0; r < 4; r++)
            for (var c = 0; c < hat[r].Length; c++)
                if (hat[r][c] == 'B') Dots.Px(b, 3 + c + eps, yo + r, Pal['B']);
        Pic(b, [
            "...WWWWWWWW...", "...WWDWWDWW...", "...WWWRRWWW...", "...GGGGGGGG...", "..GGGGGGGGGG..",
            "..GGGGGGGGGG..", "..GBBBBBBBBG..", "...BBBBBBBB...", "...BBB..BBB...", "...BBB..BBB..."], 3, yo + 4);
        // The two arm rows swap between 8 and 6 so one arm is up while the other is down, and both
        // sit at 7 in frames 4 and 5.
        var el = new[] {8,6,8,6,7,7}[f % 6];
        Dots.Rect(b, 3, yo+el, 2, 1, Pal['W']);
        Dots.Rect(b, 15, yo+(el==8?6:(el==6?8:7)), 2, 1, Pal['W']);
        // In the raised frames the feet shift one pixel left or right on alternate frames.
        var mo = p3 ? (f % 2 == 0 ? -1 : 1) : 0;
        Dots.Rect(b, 6+mo, yo+14, 2, 1, Pal['R']);
        Dots.Rect(b, 12+mo, yo+14, 2, 1, Pal['R']);
    }

    /// <summary>
    /// hw holds the half-width of the glass for rows y = 2..14 around centre x = 8; the two-pixel
    /// white walls are drawn at 8 +/- hw, and the sand fill spans hw - 2 on each side.
    /// </summary>
    private static void HourglassIcon(Bitmap b, int f)
    {
        int[] hw = [6,6,5,4,3,3,2,2,2,3,4,5,5];
        Ln(b, 3, 1, 11, Pal['N']); Ln(b, 3, 15, 11, Pal['N']);
        // fi runs 0..7: as it rises the top half empties from the top and the bottom half fills
        // from its base. With fi = 2 top rows 2..5 and bottom rows 11..12 are full; at fi 6 and 7
        // the top is empty.
        var fi = f % 8;
        for (var i = 0; i < 13; i++)
        {
            var full = i < 6 ? i >= Math.Min(6, fi) : i >= 13 - Math.Min(6, fi);
            // Rows 6..8, the neck, are always filled.
            if (i is >= 6 and <= 8) full = true;
            var y = 2 + i;
            for (var d = -hw[i] + 2; d <= hw[i] - 2; d++) if (full) Dots.Px(b, 8 + d, y, Pal['O']);
            for (var w = 0; w < 2; w++) { Dots.Px(b, 8 - hw[i] + w, y, Pal['W']); Dots.Px(b, 8 + hw[i] - w, y, Pal['W']); }
        }
    }

    private static void FrogIcon(Bitmap b, int f)
    {
        // Hop height per frame; the body is drawn yo rows higher, at y = 3 - yo.
        var yo = new[] {0, 1, 3, 1}[f % 4];
        // The bottom row shows feet only on the ground frame (yo == 0) and legs when airborne.
        string[] body = [
            "..ccccc......ccccc..", ".cccWWccc..cccWWcccc", "cccccccccccccccccccc", "ccRRggggggggggggRRcc",
            "ccRRggggggggggggRRcc", "cggggggggggggggggggc", "cgggggKKKKKKKKgggggc", "cggggggggggggggggggc",
            ".BBBBBBBBBBBBBBBBBB.", ".BBBBBBBBBBBBBBBBBB.", "..BBBBBBBBBBBBBBBB..", "...BBBBBBBBBBBBBB...",
            yo == 0 ? "..BB............BB.." : "...gg..........gg..."];
        Pic(b, body, 2, 3 - yo);
    }

    private static void BellIcon(Bitmap b, int step)
    {
        // Takes the raw step: on flips every 4 steps and swaps the colours of the outline, the
        // corner blocks and the side marks.
        var on = (step / 4) % 2 == 0;
        var red = Color.FromArgb(255,40,60); var blue = Color.FromArgb(40,70,255);
        var flash = Color.FromArgb(255,120,120); var bell = on ? flash : Color.White;
        var up = on ? Color.White : flash;
        var teal = Color.FromArgb(40,220,200);
        // body weiderand
        Dots.Rect(b, 4, 2, 12, 11, teal);
        // Black pixels cut back corners of the teal body after it is filled, so this call has to
        // follow the Rect.
        foreach (var (x, y) in new[] {(15,2),(14,2),(4,12),(15,12),(4,2)}) Dots.Px(b, x, y, Color.Black);
        for (var x = 5; x <= 14; x++) Dots.Px(b, x, 0, bell);
        for (var x = 4; x <= 17; x++) Dots.Px(b, x, 15, bell);
        for (var y = 2; y <= 14; y++) { Dots.Px(b, 2, y, bell); Dots.Px(b, 17, y, bell); }
        Dots.Rect(b, 2, 0, 2, 2, up); Dots.Rect(b, 16, 0, 2, 2, up);
        // klepel met trilling
        var cx = new[] {6, 8, 10, 8}[(step / 3) % 4];
        Dots.Rect(b, cx, 13, 2, 1, red);
        Diamond(b, 0, 13, on ? blue : Pal['O']);
        var matOn = Color.FromArgb(255,235,120);
        Diamond(b, 19, 1, on ? Pal['O'] : matOn);
        var spiro = on ? Pal['O'] : Pal['g'];
        foreach (var (x, y) in new[] {(20,8),(21,8),(19,9),(22,9),(19,10),(22,10),(20,11),(21,11)}) Dots.Px(b, x, y, spiro);
    }

    /// <summary>
    /// 13 rows of 17 cells; c, g and W pick colours in DinoIcon and any other non-dot character is
    /// drawn red.
    /// </summary>
    private static readonly string[] DinoRows =
    [
        "............cc...", ".........ccRccc..", "......cccccccccc.", ".....ccccccWWWWWW", "....ccccccccWWWc.",
        "....cccccgggc....", "...ccccccgggg....", "c.ccccccgggg.....", "cccccccgggg......", "cccccccccc.cc....",
        "..ccccccccc.c....", "..gcccccc..g.....", "...gg......gg....",
    ];

    private static void DinoIcon(Bitmap b, int f)
    {
        // p is a 12-phase cycle: phases 0..4 walk, 5..7 rotate, 8..11 stand.
        var p = f % 12;
        var body = new string[17];
        // Pads to a 17x17 square, a blank top row, then the 13 sprite rows, then blank rows, so
        // Rot90 can be applied.
        for (var i = 0; i < 17; i++) body[i] = i >= 1 && i - 1 < DinoRows.Length ? DinoRows[i - 1] : new string('.', 17);
        // Phases 1 and 3 replace the two leg rows to give the alternate step.
        if (p < 5 && p % 2 == 1) { body[12] = "..cgcccc...g....."; body[13] = "..gg......gg....."; } // poten wisselen
        var flipped = p is >= 5 and <= 7;
        // Phases 5, 6 and 7 show the sprite turned 90, 180 and 270 degrees clockwise, and the cyan
        // parts turn green for those phases.
        string[] src = p switch { 5 => Rot90(body), 6 => Rot180(body), 7 => Rot90(Rot180(body)), _ => body };
        var cyan = flipped ? Color.FromArgb(40,220,100) : Color.FromArgb(0,200,255);
        for (var r = 0; r < 17; r++)
            for (var c = 0; c < 17; c++)
            {
                var ch = src[r][c];
                if (ch == '.') continue;
                var col = ch == 'c' ? cyan : ch == 'g' ? Color.FromArgb(40,220,100)
                    : ch == 'W' ? Color.White : Color.FromArgb(255,30,30);
                // The 17-row body is drawn from y = 1, so its last row lands on y = 17, off the
                // 16-row panel.
                Dots.Px(b, 5 + c, 1 + r, col);
            }
        if (p is >= 6 and <= 8)
        {
            // A small red and purple spark for phases 6..8 that moves 4 px left and 1 px up each
            // phase: (12, 5), (8, 4), then (4, 3).
            var sx = 12 - (p - 6)*4; var sy = 5 - (p - 6);
            var mg = Pal['p']; var mg2 = Pal['R'];
            Dots.Px(b, sx, sy, mg); Dots.Px(b, sx+1, sy, mg2);
            Dots.Px(b, sx, sy+1, mg2); Dots.Px(b, sx+1, sy+1, mg);
            Dots.Px(b, sx-1, sy-1, mg2);
        }
    }

    /// <summary>
    /// Outlined rectangle with a filled face; P skips any pixel at x &gt;= 22, so blocks never
    /// reach into the digit area.
    /// </summary>
    private static void Block(Bitmap b, int x, int y, int w, int h, Color edge, Color face)
    {
        void P(int px, int py, Color g) { if (px < 22) Dots.Px(b, px, py, g); } // rand rechts
        for (var r = 0; r < h; r++)
            for (var c = 0; c < w; c++)
                P(x + c, y + r, (c == 0 || r == 0 || c == w-1 || r == h-1) ? edge : face);
        // Blocks at least 8x6 get two 2x2 eyes two cells in from each side and a 2-pixel mouth
        // centred on row y + 5.
        if (w >= 8 && h >= 6)
        {
            for (var dy = 0; dy < 2; dy++)
                for (var dx = 0; dx < 2; dx++)
                {
                    P(x + 2 + dx, y + 2 + dy, edge);
                    P(x + w - 4 + dx, y + 2 + dy, edge);
                }
            P(x + w/2 - 1, y + 5, edge); P(x + w/2, y + 5, edge);
        }
    }

    private static void BlocksIcon(Bitmap b, int f)
    {
        var red = Pal['R']; var pink = Color.FromArgb(255,140,190);
        var outline = Pal['D']; var bg = Pal['c'];
        var white = Color.White;
        // 14 phases. In 0..8 the blue block drops from y = -6 to y = 2 while the red block slides
        // left along starts from x = 21 to 8. In 9..10 both rest, and in 11..12 they leave upward
        // and left. Phase 13 shows both almost fully off the panel.
        var ph = f % 14;
        int[] starts = [21,19,18,16,14,13,11,10,8];
        if (ph <= 8)
        {
            var x = starts[ph]; var ty = -6 + ph;
            Block(b, 5, ty, 10, 7, outline, bg);
            Block(b, x, 9, 10, 7, red, pink);
            // The two short white lines start at the red block's right edge and stop at the same x
            // = 22 limit that P enforces.
            if (ph < 8) { Ln(b, Math.Min(21, x + 10), 11, 2, white); Ln(b, Math.Min(21, x + 10), 13, 2, white); }
        }
        else if (ph <= 10)
        {
            Block(b, 5, 2, 10, 7, outline, bg);
            Block(b, 8, 9, 10, 7, red, pink);
            Dots.Px(b, 4, 8, outline); Dots.Px(b, 15, 8, outline);
            Dots.Px(b, 7, 9, red); Dots.Px(b, 18, 9, red);
        }
        else if (ph <= 12)
        {
            var k = ph - 10;
            Block(b, 5, 2 - k*3, 10, 7, outline, bg);
            Ln(b, 7, 9 - k*3, 1, white); Ln(b, 10, 10 - k*3, 1, white);
            Ln(b, 12, 9 - k*3, 1, white);
            // With k = 1 and 2 the red block sits at x = 2 and -4, moving 6 px per phase while the
            // blue block rises 3 px.
            Block(b, 8 - k*6, 9, 10, 7, red, pink);
            Ln(b, 18 - k*6, 11, 3, white); Ln(b, 18 - k*6, 13, 2, white);
        }
        else
        {
            Block(b, 5, -5, 10, 7, outline, bg);
            Block(b, -5, 9, 10, 7, red, pink);
        }
    }

    private static void ClockIcon(Bitmap b, int step)
    {
        var red = Color.FromArgb(255,40,20);
        // Pixels within 7.4 of (7, 7) form the dial and those beyond 5.3 the red rim; x is shifted
        // 3 right on the panel.
        for (var y = 0; y < 15; y++)
            for (var x = 0; x < 15; x++)
            {
                var r = Math.Sqrt((x-7.0)*(x-7.0) + (y-7.0)*(y-7.0));
                if (r > 7.4) continue;
                Dots.Px(b, 3 + x, y, r > 5.3 ? red : Color.White);
            }
        // The hand turns a quarter every 5 steps (up, right, down, left), which gives a 20-step
        // cycle, and it is drawn 5 pixels long from (10, 7).
        var dir = (step/5) % 4;
        var (dx, dy) = dir switch { 0 => (0,-1), 1 => (1,0), 2 => (0,1), _ => (-1,0) };
        for (var s = 0; s <= 4; s++) Dots.Px(b, 10 + dx*s, 7 + dy*s, Color.Black);
        Dots.Rect(b, 6, 15, 2, 1, red);
        Dots.Rect(b, 13, 15, 2, 1, red);
    }

    /// <summary>
    /// Draws a triangle in each panel corner whose colour alternates every 4 steps; in Tri, sx and
    /// sy point toward the panel interior.
    /// </summary>
    private static void Corners(Bitmap b, int step)
    {
        var bright = (step/4) % 2 == 0;
        var color = bright ? Pal['D'] : Pal['R'];
        void Tri(int x, int y, int sx, int sy, Color c)
        {
            Dots.Px(b, x, y, c); Dots.Px(b, x+sx, y, c); Dots.Px(b, x, y+sy, c);
            // A diagonal of three black pixels just past the triangle separates it from what lies
            // inward.
            Dots.Px(b, x+2*sx, y, Color.Black); Dots.Px(b, x+sx, y+sy, Color.Black); Dots.Px(b, x, y+2*sy, Color.Black);
        }
        Tri(0, 0, 1, 1, color);
        Tri(63, 0, -1, 1, color);
        Tri(0, 15, 1, -1, color);
        Tri(63, 15, -1, -1, color);
    }

    // ---- clocks8 grote 8-segmentcijfers ----
    private static readonly int[] SegMask = [0b111111, 0b000110, 0b1011011, 0b1001111, 0b1100110,
        0b1101101, 0b1111101, 0b0000111, 0b1111111, 0b1101111];

    /// <summary>
    /// Builds one 8x13 digit in a boolean mask first, so segments can overlap and corners can be
    /// cleared before anything is drawn. Bits 0..6 of SegMask are top, upper right, lower right,
    /// bottom, lower left, upper left and middle. d must be 0..9. color(j) chooses the colour per
    /// row.
    /// </summary>
    private static void BigDigit(Bitmap b, int d, int x, int y, Func<int, Color> color, int t, bool rounded, bool ornament)
    {
        var m = new bool[8, 13];
        void R(int rx, int ry, int rw, int rh)
        {
            for (var j = 0; j < rh; j++) for (var i = 0; i < rw; i++) m[rx + i, ry + j] = true;
        }
        // With t = 2, mid = 5: the middle bar fills rows 5..6, the upper verticals rows 0..6 and
        // the lower ones rows 5..12.
        var mid = (13 - t) / 2;
        var s = SegMask[d];
        if ((s & 0b000001) != 0) R(0, 0, 8, t);
        if ((s & 0b000010) != 0) R(8 - t, 0, t, mid + t);
        if ((s & 0b000100) != 0) R(8 - t, mid, t, 13 - mid);
        if ((s & 0b001000) != 0) R(0, 13 - t, 8, t);
        if ((s & 0b010000) != 0) R(0, mid, t, 13 - mid);
        if ((s & 0b100000) != 0) R(0, 0, t, mid + t);
        if ((s & 0b1000000) != 0) R(0, mid, 8, t);
        // Clears the four outer corner pixels for a rounded look.
        if (rounded) { m[0,0]=false; m[7,0]=false; m[0,12]=false; m[7,12]=false; }
        if (ornament)
        {
            // Adds a two-pixel serif at the left column under a top bar that has no upper-left
            // segment, as in 7. The next line does the same above a bottom bar without a
            // lower-left segment, as in 3 or 5.
            if ((s & 0b000001) != 0 && (s & 0b100000) == 0) { m[0, t] = true; m[0, t + 1] = true; }
            if ((s & 0b001000) != 0 && (s & 0b010000) == 0) { m[0, 13 - t - 1] = true; m[0, 13 - t - 2] = true; }
        }
        for (var j = 0; j < 13; j++)
            for (var i = 0; i < 8; i++)
                if (m[i, j]) Dots.Px(b, x + i, y + j, color(j));
    }

    private static int BigWidth(string text)
    {
        // Each digit takes 8 px and each colon 6, with the final gap removed.
        var w = 0; foreach (var ch in text) w += ch == ':' ? 6 : 8; return Math.Max(0, w - 1);
    }

    /// <summary>clocks8: digits vullen de 64x16 helemaal, robotkop schaalt mee.</summary>
    public static Bitmap Big(int style, string text, int step)
    {
        var s = Math.Clamp(style, 1, Count) - 1;
        // Style 7 is drawn completely by RainbowFrame, with no icon and no large digits.
        if (s == 6) return RainbowFrame(text, step);
        var b = Dots.New(s == 7 ? Color.FromArgb(0, 35, 130) : null);
        if (s == 7) Corners(b, step);
        // Icons that take a frame index advance every 2 steps; the bell and clock take step
        // directly.
        var i = step / 2;
        switch (s)
        {
            case 0: ManIcon(b, i % 6); break;
            case 1: HourglassIcon(b, i); break;
            case 2: FrogIcon(b, i); break;
            case 3: BellIcon(b, step); break;     // krijgt steps i.p.v. frames
            case 4: DinoIcon(b, i); break;
            case 5: BlocksIcon(b, i); break;
            case 7: ClockIcon(b, step); break;    // krijgt steps i.p.v. frames
        }
        Color[] cols = [
            Color.FromArgb(0,230,210), Color.FromArgb(255,140,0), Color.FromArgb(60,110,255),
            Color.FromArgb(255,70,120), Color.FromArgb(60,255,90), Color.FromArgb(70,120,255),
            Color.White, Color.White];
        var col = cols[s];
        // All rows get one colour, but get still supplies the per-row colour BigDigit and the
        // colon expect.
        Func<int, Color> get = _ => col;
        const int t = 2;
        // Rounded digit corners for styles 2, 4 and 8; serifs only for style 6.
        var round = s is 1 or 3 or 7;
        var ornament = s == 5;
        // The colon is shown for 7 steps, then hidden for 7.
        var blink = (step/7) % 2 == 0;
        // text must contain ':'; the parts before and after it are drawn as hours and minutes.
        var first = text.IndexOf(':');
        var h = text[..first];
        var mStr = text[(first + 1)..];
        // Two hour digits sit at x = 24 and 33; a single hour digit starts at 33, taking the place
        // of the second one. Minutes always start at 47, so the second minute digit ends on column
        // 63.
        var x = h.Length == 2 ? 24 : 33;
        foreach (var ch in h) { BigDigit(b, ch - '0', x, 1, get, t, round, ornament); x += 9; }
        x = 47;
        foreach (var ch in mStr) { BigDigit(b, ch - '0', x, 1, get, t, round, ornament); x += 9; }
        // Colon blocks at x = 42..43 fill the gap between the hour digits, which end at 40, and
        // the minutes.
        if (blink) { Dots.Rect(b, 42, 4, 2, 2, get(2)); Dots.Rect(b, 42, 9, 2, 2, get(8)); }
        return b;
    }

    // ---- clocks8 regenboogkaders 3 (aflopende punten) ----
    private static Bitmap RainbowFrame(string text, int step)
    {
        var b = Dots.New();
        Color[] rainbow = [Color.Red, Color.Orange, Color.Yellow, Color.Lime, Color.Cyan, Color.Blue, Color.Magenta, Color.Red];
        // Dots the rectangle perimeter inset by the given amount, clockwise, and lights only
        // pixels whose x + y is even. Ring 0 has 156 positions and ring 1 has 148.
        void Ring(int inset)
        {
            int x0 = inset, y0 = inset, x1 = 63 - inset, y1 = 15 - inset;
            var perim = new List<Point>();
            for (var x = x0; x <= x1; x++) perim.Add(new Point(x, y0));
            for (var y = y0 + 1; y <= y1; y++) perim.Add(new Point(x1, y));
            for (var x = x1 - 1; x >= x0; x--) perim.Add(new Point(x, y1));
            for (var y = y1 - 1; y > y0; y--) perim.Add(new Point(x0, y));
            for (var i = 0; i < perim.Count; i++)
            {
                if ((perim[i].X + perim[i].Y) % 2 != 0) continue;
                // C# % can return a negative value, so k is brought back into 0..Count-1.
                // Subtracting step*4 shifts the colours four positions along the ring per step.
                var k = (i - step*4) % perim.Count; if (k < 0) k += perim.Count;
                Dots.Px(b, perim[i].X, perim[i].Y, Dots.Ramp(rainbow, k / (double)perim.Count));
            }
        }
        Ring(0); Ring(1);
        var textW = 56;
        // Centres the small digits in a 56-pixel band from x = 4; "10:08" (30 px) starts at x =
        // 17.
        DrawText(b, text, 4 + Math.Max(0, (textW - TextWidth(text)) / 2), 3, TimeColors[6]);
        return b;
    }

    // ---- datumframe (clocks8) 8x11 blokletter mask ----
    public static Bitmap DateFrame(DateTime now)
    {
        var b = Dots.New();
        // The invariant culture gives an English abbreviated weekday, upper-cased, and the date is
        // month and day zero-padded with a dot between them.
        var dayTxt = now.ToString("ddd", System.Globalization.CultureInfo.InvariantCulture).ToUpperInvariant();
        var dateTxt = now.ToString("MM.dd", System.Globalization.CultureInfo.InvariantCulture);
        var dayW = LedFont.Measure(dayTxt);
        var dateW = LedFont.Measure(dateTxt);
        // Centres weekday and date together with a 5-pixel gap; Math.Max keeps an over-wide pair
        // starting at column 0.
        var x = Math.Max(0, (64 - (dayW + 5 + dateW)) / 2);
        DrawTall(b, LedFont.Mask(dayTxt), x, Color.White);
        DrawTall(b, LedFont.Mask(dateTxt), x + dayW + 5, Color.FromArgb(0, 220, 220));
        return b;
    }

    /// <summary>
    /// The mask is indexed [x, row] and must have at least 7 rows; they are stretched to 11 panel
    /// rows from y = 2.
    /// </summary>
    private static void DrawTall(Bitmap b, bool[,] mask, int x0, Color color)
    {
        var n = mask.GetLength(0);
        var yOff = 2;
        for (var ry = 0; ry < 11; ry++)
        {
            // Maps panel row to source row with ry*7/11: rows 0 and 1 both come from row 0, row 2
            // from row 1, and row 10 from row 6.
            var src = Math.Min(6, ry * 7 / 11);
            for (var x = 0; x < n; x++) if (mask[x, src]) Dots.Px(b, x0 + x, yOff + ry, color);
        }
    }

    /// <summary>Preview van één stijl (klok + icoon).</summary>
    public static Bitmap Tile(int style) => Frame(style, "10:08");
}
