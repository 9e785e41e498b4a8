/*
 * Renders text, scoreboards, clocks and rhythm frames into bitmaps, then checks them by counting
 * which pixels are not black. Pixels reads a frame row by row, and InkColumns reduces a band of
 * rows to the sorted distinct x values that hold ink. This turns alignment, scrolling and layout
 * into plain column and row bounds. The NativeText tests check that Validate and Windows refuse
 * the same input with the same message.
 */
namespace PixelShow.Tests;

public class RenderingTests
{
    // A family that exists here (fc-list); Segoe UI does not, and falls back.
    private static TextOptions Text(string text, bool scroll = false, float size = 12) => new()
    {
        Text = text, FontFamily = "DejaVu Sans", SizePx = size, Fore = Color.Red, Back = Color.Black,
        Scroll = scroll, StepPx = 3, FrameDelayMs = 40,
    };

    /// <summary>
    /// Yields every pixel, top row first and left to right within a row.
    /// </summary>
    private static IEnumerable<(int X, int Y, Color C)> Pixels(Bitmap b)
    {
        for (int y = 0; y < b.Height; y++)
            for (int x = 0; x < b.Width; x++)
                yield return (x, y, b.GetPixel(x, y));
    }

    /// <summary>
    /// Gives the sorted, distinct columns that hold a non-black pixel in rows top up to, but not
    /// including, bottom.
    /// </summary>
    private static int[] InkColumns(Bitmap b, int top, int bottom)
        => Pixels(b).Where(p => p.Y >= top && p.Y < bottom && p.C.ToArgb() != Color.Black.ToArgb())
            .Select(p => p.X).Distinct().OrderBy(x => x).ToArray();

    [Fact]
    public void WideScrollingTextGivesOneFramePerStepAndAShortTextOneStillFrame()
    {
        var wide = TextRenderer.Render(Text("Een tekst die niet past", scroll: true), 32, 16);
        // Scrolling starts only once the measured width exceeds 32; a width of 101, for example,
        // gives (32 + 101 + 2) / 3 = 45 frames.
        Assert.True(wide.TextWidth > 32);
        // From the right edge until the text has left: (32 + width) / 3, rounded up.
        Assert.Equal((32 + wide.TextWidth + 2) / 3, wide.Frames.Count);
        // Every frame carries FrameDelayMs, not just the first one.
        Assert.All(wide.Delays, d => Assert.Equal(40, d));
        // Frames keep the display size, however wide the text is.
        Assert.All(wide.Frames, f => Assert.Equal(new Size(32, 16), f.Size));

        // "Hi" fits in 32 columns, so it gives one frame even though Scroll is on.
        var still = TextRenderer.Render(Text("Hi", scroll: true), 32, 16);
        Assert.Single(still.Frames);
        // Smooth off: every pixel is the text colour or the background, nothing in between.
        var colours = Pixels(still.Frames[0]).Select(p => p.C.ToArgb()).Distinct().ToList();
        // Both lists are sorted because Distinct keeps the scan order, which depends on where the
        // glyphs fall.
        Assert.Equal(new[] { Color.Black.ToArgb(), Color.Red.ToArgb() }.OrderBy(c => c), colours.OrderBy(c => c));

        // A wide text without scrolling stays one frame; its width feeds the "does not fit" warning.
        var noScroll = TextRenderer.Render(Text("Een tekst die niet past"), 32, 16);
        Assert.Single(noScroll.Frames);
        // The measured width does not depend on Scroll.
        Assert.Equal(wide.TextWidth, noScroll.TextWidth);
    }

    [Fact]
    public void MissingFontFamilyFallsBackAndStillDraws()
    {
        // No Fore or Back is set here, so the check only asks that the fallback font leaves some
        // non-black pixel.
        var r = TextRenderer.Render(new TextOptions { Text = "Hallo", FontFamily = "Segoe UI", SizePx = 12 }, 64, 16);
        Assert.NotEmpty(InkColumns(r.Frames[0], 0, 16));
    }

    [Fact]
    public void TwoLinesKeepTheirOwnAlignment()
    {
        // An empty text at size 8 gives two 8-pixel lines: rows 0–7 for the first and rows 8–15
        // for the second.
        var o = Text("", size: 8);
        var lr = TextRenderer.RenderLines(o, [new("ab", LineAlign.Left, false), new("ab", LineAlign.Right, false)], 64, 16);
        var top = InkColumns(lr.Frames[0], 0, 8);
        var bottom = InkColumns(lr.Frames[0], 8, 16);
        // The left line starts within 2 pixels of the edge and stays in the left half; the right
        // line ends at column 61 or later out of 64.
        Assert.True(top[0] <= 2 && top[^1] < 32, "line 1 left");
        Assert.True(bottom[0] > 32 && bottom[^1] >= 61, "line 2 right");

        var cc = TextRenderer.RenderLines(o, [new("ab", LineAlign.Center, false), new("ab", LineAlign.Center, false)], 64, 16);
        var centre = InkColumns(cc.Frames[0], 0, 8);
        // Centred ink has its first and last columns summing to about 63 (0 + 63); the 60–66 range
        // allows for glyph rounding.
        Assert.InRange(centre[0] + centre[^1], 60, 66);

        // A scrolling line next to a still one: the still line stays put in every frame.
        var mixed = TextRenderer.RenderLines(o, [new("ab", LineAlign.Left, false), new("een lange regel die scrolt", LineAlign.Left, true)], 64, 16);
        // The scrolling second line alone is enough to produce more than one frame.
        Assert.True(mixed.Frames.Count > 1);
        // The still line is compared with top from the left-aligned render above, so it must be
        // drawn exactly as it would be without the scrolling line.
        Assert.All(mixed.Frames, f => Assert.Equal(top, InkColumns(f, 0, 8)));
    }

    [Fact]
    public void StripWidthMatchesTheMeasuredWidth()
    {
        var o = Text("Nieuws");
        // The strip is a disposable bitmap sized to the measured text; width comes back through
        // the out parameter.
        using var strip = TextRenderer.RenderStrip(o, 16, out var width);
        var widths = TextRenderer.MeasureAll(o, ["Nieuws", " ", "Nieuws"]);
        Assert.Equal(widths["Nieuws"], width);
        Assert.Equal(width, strip.Width);
        // A lone space still measures wider than zero.
        Assert.True(widths[" "] > 0);
    }

    [Fact]
    public void ValidateRefusesWhatNativeTextRefuses()
    {
        var longText = string.Concat(Enumerable.Repeat("Heel lang nieuws ", 60));
        // Sixty repeats of the phrase at size 16 are too long for Windows, which throws an
        // ApiException whose message contains "te lang".
        var tooLong = Assert.Throws<ApiException>(() => NativeText.Windows(Text(longText, size: 16), new NativeTextOptions(), 16, 1, out _));
        // One too-long text makes the whole list fail, even though the first entry is short.
        Assert.False(NativeText.Validate(16, new NativeTextOptions(), [Text("kort"), Text(longText, size: 16)], out var error));
        Assert.Contains("te lang", error);
        Assert.Contains("te lang", tooLong.Message);

        var effect3 = new NativeTextOptions { Animation = 3 };
        // Animation 3 is refused by both methods, and Validate's error must match the thrown
        // message word for word.
        var hang = Assert.Throws<ApiException>(() => NativeText.Windows(Text("kort"), effect3, 16, 1, out _));
        Assert.False(NativeText.Validate(16, effect3, [Text("kort")], out error));
        Assert.Equal(hang.Message, error);

        Assert.True(NativeText.Validate(32, new NativeTextOptions(), [Text("kort"), Text("ook kort")], out error));
        // With the first argument at 20, even a short text fails, while 16 and 32 pass.
        Assert.False(NativeText.Validate(20, new NativeTextOptions(), [Text("kort")], out error));
    }

    [Fact]
    public void ScoreboardDrawsScoreALeftAndScoreBRight()
    {
        // Scores and names each get their own colour, so every element can be found by an exact
        // colour match.
        var (frames, delays) = ScoreboardRenderer.Render(new ScoreOptions
        {
            ScoreA = 12, ScoreB = 7, ColorA = Color.Red, ColorB = Color.Blue, SeparatorColor = Color.White,
            NameA = "Thuis", NameB = "Uit", ShowNames = true, NameColorA = Color.Yellow, NameColorB = Color.Lime,
        }, 64, 32);
        // A still scoreboard is one frame with one delay.
        Assert.Single(frames);
        Assert.Single(delays);
        var px = Pixels(frames[0]).ToList();
        var red = px.Where(p => p.C.ToArgb() == Color.Red.ToArgb()).ToList();
        var blue = px.Where(p => p.C.ToArgb() == Color.Blue.ToArgb()).ToList();
        Assert.NotEmpty(red);
        Assert.NotEmpty(blue);
        // Team A's red stays in columns 0–31 and team B's blue in columns 32–63.
        Assert.True(red.Max(p => p.X) < 32 && blue.Min(p => p.X) >= 32);
        // Names above: the name row is on top, the scores below it.
        Assert.True(px.Where(p => p.C.ToArgb() == Color.Yellow.ToArgb()).Max(p => p.Y) < red.Min(p => p.Y));
    }

    [Fact]
    public void LongNamesFollowTheChosenMode()
    {
        // Mode 1 scrolls long names and mode 0 cuts them; below moves the names under the scores.
        ScoreOptions Options(int mode, bool below = false) => new()
        {
            ScoreA = 1, ScoreB = 2, NameA = "Een hele lange teamnaam", NameB = "Kort", ShowNames = true,
            LongNames = mode, NamesBelow = below, NameColorA = Color.Yellow, NameColorB = Color.Lime,
        };
        // Scrolling: both teams get the same number of frames, with holds at the ends.
        var (a, b, delays) = ScoreboardRenderer.RenderTeams(Options(1), 32, 16);
        // Equal frame and delay counts for both teams keep the two halves in step.
        Assert.True(a.Count > 12);
        Assert.Equal(a.Count, b.Count);
        Assert.Equal(a.Count, delays.Count);
        // Frames 0 and 5 match in rows 0–6, which is the hold at the start, while the middle frame
        // differs because the name has moved.
        Assert.Equal(InkColumns(a[0], 0, 7), InkColumns(a[5], 0, 7));
        Assert.NotEqual(InkColumns(a[0], 0, 7), InkColumns(a[a.Count / 2], 0, 7));

        // Cut with "...": one frame, the name stays inside its own half.
        var (cut, _) = ScoreboardRenderer.Render(Options(0, below: true), 64, 16);
        Assert.Single(cut);
        var yellow = Pixels(cut[0]).Where(p => p.C.ToArgb() == Color.Yellow.ToArgb()).ToList();
        // With the names below, the cut yellow name starts at row 9 or lower and stays inside the
        // left half.
        Assert.True(yellow.Max(p => p.X) < 32 && yellow.Min(p => p.Y) >= 9);

        // One line: both names share the full width and scroll together.
        var (oneLine, _) = ScoreboardRenderer.Render(new ScoreOptions
        {
            NameA = "Een hele lange teamnaam", NameB = "Kort", ShowNames = true, NamesOneLine = true,
        }, 64, 16);
        // More than one frame means the shared name line scrolls.
        Assert.True(oneLine.Count > 1);
    }

    [Fact]
    public void EveryClockStyleRendersDisplaySizedFrames()
    {
        // A fixed time makes every style draw the same picture on each run.
        var now = new DateTime(2024, 5, 6, 9, 7, 0);
        // Styles are numbered from 1 to ClockStyles.Count inclusive.
        for (int style = 1; style <= ClockStyles.Count; style++)
        {
            // Even styles get true as the third argument and odd styles false, so both settings
            // are covered.
            var (frames, delays) = ClockStyles.Render(style, now, style % 2 == 0, date: true);
            // No size is passed, yet every frame comes out 64 by 16.
            Assert.All(frames, f => Assert.Equal(new Size(64, 16), f.Size));
            Assert.Equal(frames.Count, delays.Count);
            // The last frame holds for 5000 ms.
            Assert.Equal(5000, delays[^1]);
            Assert.NotEmpty(InkColumns(frames[^1], 0, 16));
        }
    }

    [Fact]
    public void RhythmStylesDrawTheLevels()
    {
        // The loop below draws styles 0–6, one for each name.
        Assert.Equal(7, RhythmStyles.Names.Length);
        // Simulated levels at 2.5 give 11 bands and a volume within 0 to 1.
        var (levels, volume) = RhythmStyles.Simulated(2.5);
        Assert.Equal(11, levels.Length);
        Assert.InRange(volume, 0f, 1f);
        for (int style = 0; style < 7; style++)
        {
            using var f = RhythmStyles.Frame(style, levels, volume, 2.5);
            Assert.Equal(new Size(64, 16), f.Size);
            Assert.NotEmpty(InkColumns(f, 0, 16));
        }
        // Louder is more: the volume bar and the spectrum grow.
        int Lit(Bitmap b) => Pixels(b).Count(p => p.C.ToArgb() != Color.Black.ToArgb());
        // Style 5 is drawn with the same levels at volumes 0.1 and 0.9, so only the volume
        // changes.
        using var quiet = RhythmStyles.Frame(5, levels, 0.1f, 0);
        using var loud = RhythmStyles.Frame(5, levels, 0.9f, 0);
        Assert.True(Lit(loud) > Lit(quiet));
        // Style 0 compares all-zero levels with all-one levels at zero volume, so only the
        // spectrum changes.
        using var low = RhythmStyles.Frame(0, new float[11], 0, 0);
        using var high = RhythmStyles.Frame(0, Enumerable.Repeat(1f, 11).ToArray(), 0, 0);
        Assert.True(Lit(high) > Lit(low));
    }
}
