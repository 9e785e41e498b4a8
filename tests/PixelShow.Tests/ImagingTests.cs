/*
 * These tests check the imaging helpers. GIFs from GifEncoder are read back through
 * ImageTools.Load and inspected as raw bytes. The tests also check the Fit, Fill and Stretch modes
 * of the preparation code, the PNG writer and frame selection. Filled builds a solid test bitmap
 * and is also used by DialogTests.
 */
using System.Drawing.Imaging;

namespace PixelShow.Tests;

public class ImagingTests
{
    /// <summary>
    /// Returns a new bitmap that the caller must dispose.
    /// </summary>
    internal static Bitmap Filled(int w, int h, Color c)
    {
        var b = new Bitmap(w, h);
        using var g = Graphics.FromImage(b);
        g.Clear(c);
        return b;
    }

    [Fact]
    public void GifFromEncoderReadsBackWithFramesAndDelays()
    {
        var frames = new List<Bitmap> { Filled(16, 8, Color.Red), Filled(16, 8, Color.Lime), Filled(16, 8, Color.Blue) };
        // The delays are in milliseconds; 3 ms is below the GIF's 10 ms unit.
        var gif = GifEncoder.Encode(frames, [250, 120, 3]);

        var (read, delays) = ImageTools.Load(new MemoryStream(gif));
        Assert.Equal(3, read.Count);
        Assert.Equal(new Size(16, 8), read[0].Size);
        // libgdiplus reports the first frame's delay only; the others fall back to 100 ms.
        Assert.Equal(250, delays[0]);
        Assert.Equal(Color.Lime.ToArgb(), read[1].GetPixel(5, 5).ToArgb());
        // Every graphic control extension (21 F9 04 flags delay-lo delay-hi) in 10 ms units;
        // 3 ms is raised to one unit.
        var units = Enumerable.Range(0, gif.Length - 6)
            .Where(i => gif[i] == 0x21 && gif[i + 1] == 0xF9 && gif[i + 2] == 4)
            .Select(i => gif[i + 4] | gif[i + 5] << 8);
        Assert.Equal(new[] { 25, 12, 1 }, units);
    }

    [Fact]
    public void GifWithManyColoursFallsBackToTheFixedPalette()
    {
        var b = new Bitmap(20, 20);
        // 20 × 20 distinct colours are 400, more than a GIF palette holds.
        for (int y = 0; y < 20; y++) for (int x = 0; x < 20; x++) b.SetPixel(x, y, Color.FromArgb(x * 12, y * 12, 255));
        var (read, _) = ImageTools.Load(new MemoryStream(GifEncoder.Encode([b], [100])));
        Assert.Single(read);
        // (120, 120, 255) truncated to 3-3-2 bits: red and green 3 of 7 steps, blue 3 of 3.
        var px = read[0].GetPixel(10, 10);
        // 3 of 7 steps of 255 is about 109.3, which gives 109.
        Assert.Equal((109, 109, 255), ((int)px.R, (int)px.G, (int)px.B));
    }

    [Fact]
    public void PrepareFitsFillsAndStretches()
    {
        // A 20 x 10 white picture into 10 x 10.
        using var src = Filled(20, 10, Color.White);
        // Worked: 20 × 10 fitted into 10 × 10 scales by 0.5 to 10 × 5. Centred, that leaves black
        // rows above and below, so row 1 is black and row 5 is white.
        var (fit, name) = MediaPrep.PrepareImage(src, 10, 10, FitMode.Fit, smooth: false);
        using var _ = fit;
        Assert.Equal(new Size(10, 10), fit.Size);
        Assert.Contains("20x10", name);
        Assert.Equal(Color.Black.ToArgb(), fit.GetPixel(5, 1).ToArgb());   // letterbox above
        Assert.Equal(Color.White.ToArgb(), fit.GetPixel(5, 5).ToArgb());
        // Fill scales by 1 and crops the sides, so even the top row is white.
        using var fill = ImageTools.Prepare(src, 10, 10, FitMode.Fill, smooth: false);
        Assert.Equal(Color.White.ToArgb(), fill.GetPixel(5, 0).ToArgb());
        using var stretch = ImageTools.Prepare(src, 10, 10, FitMode.Stretch, smooth: false);
        Assert.Equal(Color.White.ToArgb(), stretch.GetPixel(0, 0).ToArgb());
        Assert.Equal(PixelFormat.Format24bppRgb, stretch.PixelFormat);
    }

    [Fact]
    public void SimplePngIsReadableAndCarriesTheRightCrc()
    {
        using var src = Filled(3, 2, Color.FromArgb(255, 10, 20, 30));
        var png = ImageTools.ToPng(src, 1);
        using var back = new Bitmap(new MemoryStream(png));
        Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), back.GetPixel(2, 1).ToArgb());
        // The CRC of "IEND" with no data is the well-known AE 42 60 82.
        Assert.Equal(new byte[] { 0xAE, 0x42, 0x60, 0x82 }, png.Skip(png.Length - 4));
    }

    [Fact]
    public void SelectFramesFoldsSkippedDelaysAndAppliesSpeed()
    {
        // Worked: step 2 keeps frames 0, 2 and 4. Frames 0 and 2 each absorb the skipped next
        // delay, giving 200 each, and frame 4 keeps 100. At 200 % speed these halve to 100, 100
        // and 50.
        var (idx, delays) = ImageTools.SelectFrames([100, 100, 100, 100, 100],
            new CropSettings { FirstFrame = 0, LastFrame = 4, FrameStep = 2, SpeedPercent = 200 });
        Assert.Equal(new[] { 0, 2, 4 }, idx);
        Assert.Equal(new[] { 100, 100, 50 }, delays);
    }
}
