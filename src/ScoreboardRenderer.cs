namespace PixelShow;

/// <summary>Wat het scorebord toont en in welke kleuren.</summary>
internal sealed class ScoreOptions
{
    public int ScoreA { get; init; }
    public int ScoreB { get; init; }
    public string NameA { get; init; } = "";
    public string NameB { get; init; } = "";
    public string Separator { get; init; } = "-";
    public Color ColorA { get; init; } = Color.Red;
    public Color ColorB { get; init; } = Color.Blue;
    public Color SeparatorColor { get; init; } = Color.White;
    public Color NameColorA { get; init; } = Color.White;
    public Color NameColorB { get; init; } = Color.White;
    public bool ShowNames { get; init; }
    public bool NamesBelow { get; init; }
    /// <summary>Te lange namen: 0 afkappen met ..., 1 heen en weer scrollen, 2 verbergen (vallen buiten beeld).</summary>
    public int LongNames { get; init; }
    /// <summary>Beide namen achter elkaar op één regel over de hele breedte.</summary>
    public bool NamesOneLine { get; init; }
}

/// <summary>
/// Tekent het scorebord: vetgedrukte cijfers zo groot als past, de namen in het LED-lettertype
/// boven of onder de score. Een scrollende naam staat even stil aan het begin en aan het einde.
/// </summary>
internal static class ScoreboardRenderer
{
    private const int Hold = 6, FrameMs = 100, StillMs = 1000, NameGap = 6;

    /// <summary>Een stuk tekst in één kleur; een naamregel of score bestaat uit een of meer stukken.</summary>
    private sealed record Run(string Text, Color Color, bool Bold = false);

    /// <summary>Een naamregel binnen zijn eigen strook [X, X + Width).</summary>
    private sealed record NameLine(List<Run> Runs, int X, int Width, int Mode);

    public static (List<Bitmap> Frames, List<int> Delays) Render(ScoreOptions o, int w, int h)
    {
        var names = new List<NameLine>();
        if (ShowsNames(o))
        {
            if (o.NamesOneLine)
            {
                var runs = new List<Run>();
                if (o.NameA.Length > 0) runs.Add(new(o.NameA, o.NameColorA));
                if (o.NameB.Length > 0) runs.Add(new(o.NameB, o.NameColorB));
                // Names on one line ignore the long-name choice and scroll when they do not fit.
                names.Add(new(runs, 0, w, 1));
            }
            else
            {
                names.Add(new([new(o.NameA, o.NameColorA)], 0, w / 2, o.LongNames));
                names.Add(new([new(o.NameB, o.NameColorB)], w / 2, w - w / 2, o.LongNames));
            }
        }
        var score = new List<Run> { new(o.ScoreA.ToString(), o.ColorA, true) };
        var separator = (o.Separator ?? "").Trim();
        if (separator.Length > 0) score.Add(new(separator, o.SeparatorColor));
        score.Add(new(o.ScoreB.ToString(), o.ColorB, true));
        return Animate(o, w, h, names, (b, top, height) => DrawScores(b, score, top, height));
    }

    /// <summary>Elk team op zijn eigen scherm: score en naam, zonder scheidingsteken; evenveel beelden per team.</summary>
    public static (List<Bitmap> A, List<Bitmap> B, List<int> Delays) RenderTeams(ScoreOptions o, int w, int h)
    {
        var show = ShowsNames(o);
        var nameA = new NameLine([new(o.NameA, o.NameColorA)], 0, w, o.LongNames);
        var nameB = new NameLine([new(o.NameB, o.NameColorB)], 0, w, o.LongNames);
        // Both teams follow the longer scroll, so their frames stay in step.
        var count = FrameCount(show ? [nameA, nameB] : [], out var n);
        var teamA = Animate(o, w, h, show ? [nameA] : [], (bmp, top, height) => DrawScores(bmp, [new(o.ScoreA.ToString(), o.ColorA, true)], top, height), count, n);
        var teamB = Animate(o, w, h, show ? [nameB] : [], (bmp, top, height) => DrawScores(bmp, [new(o.ScoreB.ToString(), o.ColorB, true)], top, height), count, n);
        return (teamA.Frames, teamB.Frames, teamA.Delays);
    }

    private static bool ShowsNames(ScoreOptions o) => o.ShowNames && (o.NameA.Length > 0 || o.NameB.Length > 0);

    private static (List<Bitmap> Frames, List<int> Delays) Animate(ScoreOptions o, int w, int h, List<NameLine> names,
        Action<Bitmap, int, int> scores, int count = 0, int n = 0)
    {
        if (count == 0) count = FrameCount(names, out n);
        // The name row is 7 pixels with one empty row towards the score.
        var nameRows = names.Count > 0 ? LedFont.Height + 1 : 0;
        var scoreTop = names.Count > 0 && !o.NamesBelow ? nameRows : 0;
        var nameY = o.NamesBelow ? h - LedFont.Height : 0;
        var frames = new List<Bitmap>();
        var delays = new List<int>();
        for (var k = 0; k < count; k++)
        {
            var b = new Bitmap(w, h);
            using (var g = Graphics.FromImage(b)) g.Clear(Color.Black);
            scores(b, scoreTop, h - nameRows);
            foreach (var line in names) DrawName(b, line, nameY, Progress(k, n), n);
            frames.Add(b);
            delays.Add(count > 1 ? FrameMs : StillMs);
        }
        return (frames, delays);
    }

    /// <summary>
    /// Hoeveel beelden het scrollen kost: stilstand, heen, stilstand, terug. Normaal 2 pixels per
    /// beeld; bij een heel lange naam grotere stappen, zodat het aantal beelden beperkt blijft.
    /// </summary>
    private static int FrameCount(List<NameLine> names, out int n)
    {
        var margin = names.Where(Scrolls).Select(l => Width(l.Runs) - l.Width).DefaultIfEmpty(0).Max();
        var step = Math.Max(2, (margin + 99) / 100);
        n = (margin + step - 1) / step;
        return n == 0 ? 1 : 2 * Hold + 2 * n;
    }

    private static bool Scrolls(NameLine l) => l.Mode == 1 && Width(l.Runs) > l.Width;

    /// <summary>Hoe ver het scrollen is (0..n) in beeld k: Hold stil bij 0, heen naar n, Hold stil, terug.</summary>
    private static int Progress(int k, int n)
    {
        if (k < Hold) return 0;
        if (k < Hold + n) return k - Hold + 1;
        if (k < 2 * Hold + n) return n;
        return 2 * Hold + 2 * n - 1 - k;
    }

    private static void DrawName(Bitmap b, NameLine line, int y, int progress, int n)
    {
        var runs = line.Runs;
        var width = Width(runs);
        int x;
        if (width <= line.Width) x = line.X + (line.Width - width) / 2;
        else if (line.Mode == 1) x = line.X - (n == 0 ? 0 : (int)Math.Round((width - line.Width) * (double)progress / n));
        else if (line.Mode == 0)
        {
            runs = [runs[0] with { Text = Cut(runs[0].Text, line.Width) }];
            x = line.X + (line.Width - Width(runs)) / 2;
        }
        else x = line.X + (line.Width - width) / 2;
        foreach (var run in runs)
        {
            DrawRun(b, run, x, y, 1, line.X, line.X + line.Width);
            x += RunWidth(run, 1) + NameGap;
        }
    }

    /// <summary>Het langste begin van de naam dat met "..." erachter past.</summary>
    private static string Cut(string name, int width)
    {
        for (var len = name.Length - 1; len > 0; len--)
        {
            var text = name[..len].TrimEnd() + "...";
            if (LedFont.Measure(text) <= width) return text;
        }
        return "";
    }

    /// <summary>
    /// De scores zo groot als in de ruimte past (hele vergrotingen). Met een scheidingsteken staat
    /// dat in het midden; de eerste score links en de laatste rechts daarvan, elk in zijn helft.
    /// </summary>
    private static void DrawScores(Bitmap b, List<Run> runs, int top, int height)
    {
        var w = b.Width;
        var scale = Math.Max(1, height / LedFont.Height);
        while (scale > 1 && Place(runs, w, scale, false) is null) scale--;
        var xs = Place(runs, w, scale, true)!;
        var y = top + (height - LedFont.Height * scale) / 2;
        for (var i = 0; i < runs.Count; i++) DrawRun(b, runs[i], xs[i], y, scale, 0, w);
    }

    /// <summary>Waar elk stuk begint, of null als het niet past (met <paramref name="force"/> toch, over de randen heen).</summary>
    private static int[]? Place(List<Run> runs, int w, int s, bool force)
    {
        var widths = runs.Select(r => RunWidth(r, s)).ToArray();
        if (runs.Count == 1)
            return widths[0] <= w || force ? [(w - widths[0]) / 2] : null;
        var gap = 2 * s;
        int leftEnd, rightStart;
        int? sepX = null;
        if (runs.Count == 3)
        {
            sepX = (w - widths[1]) / 2;
            leftEnd = sepX.Value - gap;
            rightStart = sepX.Value + widths[1] + gap;
        }
        else
        {
            leftEnd = w / 2 - s;
            rightStart = w / 2 + s;
        }
        var last = widths[^1];
        if (!force && (widths[0] > leftEnd || last > w - rightStart)) return null;
        var first = (leftEnd - widths[0]) / 2;
        var end = rightStart + (w - rightStart - last) / 2;
        return sepX is { } x ? [first, x, end] : [first, end];
    }

    private static int Width(List<Run> runs) => runs.Sum(r => RunWidth(r, 1)) + NameGap * Math.Max(0, runs.Count - 1);

    private static int Bold(Run run, int s) => run.Bold ? Math.Max(1, s / 2) : 0;

    /// <summary>Vet maakt elk teken wat breder, met de gewone tussenruimte erachter.</summary>
    private static int RunWidth(Run run, int s)
    {
        var w = 0;
        foreach (var ch in run.Text) w += LedFont.Measure(ch.ToString()) * s + Bold(run, s) + s;
        return Math.Max(0, w - s);
    }

    private static void DrawRun(Bitmap b, Run run, int x, int y, int s, int clipLeft, int clipRight)
    {
        var bold = Bold(run, s);
        foreach (var ch in run.Text)
        {
            var mask = LedFont.Mask(ch.ToString());
            for (var c = 0; c < mask.GetLength(0); c++)
                for (var r = 0; r < LedFont.Height; r++)
                {
                    if (!mask[c, r]) continue;
                    for (var dx = 0; dx < s + bold; dx++)
                    {
                        var px = x + c * s + dx;
                        if (px >= clipLeft && px < clipRight) Dots.Rect(b, px, y + r * s, 1, s, run.Color);
                    }
                }
            x += mask.GetLength(0) * s + bold + s;
        }
    }
}
