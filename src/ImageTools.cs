/*
 * Decodes an image stream, which may be animated, into cloned per-frame bitmaps with millisecond
 * delays. It renders a frame into a fixed-size opaque 24-bit bitmap, either by fit, stretch or
 * fill or from a sub-rectangle crop, and picks a subset of frames with merged delays. It encodes
 * bitmaps to PNG through GDI+ or a small hand-written encoder. The caller owns the bitmaps that
 * Load returns and can release them with DisposeAll, which also empties the list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;

namespace PixelShow;

internal static class ImageTools
{
    public static (List<Bitmap> bitmaps, List<int> delaysMs) Load(Stream stream)
    {
        using MemoryStream ms = new();
        // GDI+ needs the stream behind an Image to stay open while the image is used. The copy
        // lives until after every frame is cloned, and rewinding it lets decoding start at the
        // first byte.
        stream.CopyTo(ms);
        ms.Position = 0;
        using Image img = Image.FromStream(ms);

        List<Bitmap> bitmaps = new();
        List<int> delays = new();

        // Uses the first dimension the image reports, such as time for GIFs, and falls back to
        // Page when none is listed.
        FrameDimension dim = img.FrameDimensionsList.Length > 0
            ? new FrameDimension(img.FrameDimensionsList[0])
            : FrameDimension.Page;
        // A single-frame image can report zero frames, so at least one frame is always read.
        int frames = Math.Max(1, img.GetFrameCount(dim));

        int[]? frameDelays = null;
        if (frames > 1)
        {
            try
            {
                // GetPropertyItem throws when the tag is absent, and the catch below then leaves
                // frameDelays null.
                PropertyItem? item = img.GetPropertyItem(0x5100); // PropertyTagFrameDelay
                if (item?.Value is { Length: > 0 } raw)
                {
                    // Holds one 32-bit value per frame, and trailing bytes ignored. For example,
                    // 12 bytes give three delays, and a stored 5 becomes 50 ms.
                    frameDelays = new int[raw.Length / 4];
                    for (int i = 0; i < frameDelays.Length; i++)
                        frameDelays[i] = BitConverter.ToInt32(raw, i * 4) * 10; // GIF delays are in 1/100 s
                }
            }
            catch { /* no usable delays -> default below */ }
        }

        for (int i = 0; i < frames; i++)
        {
            img.SelectActiveFrame(dim, i);
            // The clone stays independent of img, which is disposed when the method returns.
            bitmaps.Add(new Bitmap(img)); // clone
            int delayMs = frameDelays != null && i < frameDelays.Length ? frameDelays[i] : 100;
            // Frames with no stored delay get 100 ms. Delays under 20 ms, including 0, are also
            // raised to 100 ms, so a stored 1 (10 ms) plays at 100 ms.
            delays.Add(delayMs < 20 ? 100 : delayMs);
        }

        return (bitmaps, delays);
    }

    // Renders src into a width x height opaque bitmap on a black background
    public static Bitmap Prepare(Image src, int width, int height, FitMode mode, bool smooth)
    {
        Bitmap dst = new(width, height, PixelFormat.Format24bppRgb);
        using Graphics g = Graphics.FromImage(dst);
        g.Clear(Color.Black);

        g.InterpolationMode = smooth ? InterpolationMode.HighQualityBicubic : InterpolationMode.NearestNeighbor;
        // Half offset samples at pixel centers, so scaled output is not shifted by half a pixel.
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.SmoothingMode = SmoothingMode.None;

        // For a 200x100 source into 100x100, fx=0.5 and fy=1. Fit takes 0.5, giving rect
        // (0,25,100,50), while Fill takes 1, giving rect (-50,0,200,100), whose 50-pixel sides
        // fall outside dst and are cropped.
        double fx = (double)width / src.Width;
        double fy = (double)height / src.Height;
        Rectangle rect;
        switch (mode)
        {
            case FitMode.Fit:
                double f = Math.Min(fx, fy);
                int dw = Math.Max(1, (int)Math.Round(src.Width * f));
                int dh = Math.Max(1, (int)Math.Round(src.Height * f));
                rect = new Rectangle((width - dw) / 2, (height - dh) / 2, dw, dh);
                break;
            case FitMode.Stretch:
                rect = new Rectangle(0, 0, width, height);
                break;
            default: // Fill (crop overflow)
                double f2 = Math.Max(fx, fy);
                int dw2 = Math.Max(1, (int)Math.Round(src.Width * f2));
                int dh2 = Math.Max(1, (int)Math.Round(src.Height * f2));
                rect = new Rectangle((width - dw2) / 2, (height - dh2) / 2, dw2, dh2);
                break;
        }

        // When the target exactly matches the source there's nothing to resample
        if (rect.Width == src.Width && rect.Height == src.Height)
            g.InterpolationMode = InterpolationMode.NearestNeighbor;

        // Mirror at the edges so border pixels are not blended with transparency
        using ImageAttributes attrs = new();
        attrs.SetWrapMode(WrapMode.TileFlipXY);
        g.DrawImage(src, rect, 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, attrs);
        return dst;
    }

    // Renders the sub-rectangle of the full-size composite into a width x height frame.
    // A whole-pixel 1:1 source rectangle uses nearest neighbor so the frame is an exact copy.
    public static Bitmap PrepareCrop(Image src, RectangleF rect, int width, int height, bool smooth)
    {
        Bitmap dst = new(width, height, PixelFormat.Format24bppRgb);
        using Graphics g = Graphics.FromImage(dst);
        g.Clear(Color.Black);

        // A crop under one pixel wide or high returns the plain black frame.
        if (rect.Width < 1f || rect.Height < 1f)
            return dst;

        // The whole source is scaled so that rect lands exactly on the frame. With rect
        // (10,20,50,50) and a 100x100 frame, the scale is 2 and the source starts at (-20,-40).
        float scaleX = width / rect.Width;
        float scaleY = height / rect.Height;
        float left = -rect.X * scaleX;
        float top = -rect.Y * scaleY;
        float right = left + src.Width * scaleX;
        float bottom = top + src.Height * scaleY;

        // True when the scaled source covers every frame pixel, so no black edge shows.
        bool fullyInside = left <= 0f && top <= 0f && right >= width && bottom >= height;
        // A 1:1 scale at a whole-pixel offset, within 1e-3, counts as identity, and copying it
        // with nearest neighbor avoids bicubic softening.
        bool identity = Math.Abs(scaleX - 1f) < 1e-3f && Math.Abs(scaleY - 1f) < 1e-3f
            && Math.Abs(rect.X - MathF.Round(rect.X)) < 1e-3f && Math.Abs(rect.Y - MathF.Round(rect.Y)) < 1e-3f;

        g.InterpolationMode = smooth && !identity ? InterpolationMode.HighQualityBicubic : InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.SmoothingMode = SmoothingMode.None;

        // Parallelogram mapping the whole source onto its scaled position; mirror at the edges
        // only when the source covers the frame, otherwise clamp
        using ImageAttributes attrs = new();
        attrs.SetWrapMode(fullyInside ? WrapMode.TileFlipXY : WrapMode.Clamp);
        PointF[] map =
        {
            new(left, top), new(right, top), new(left, bottom)
        };
        // The three points are the destination's upper-left, upper-right and lower-left corners.
        g.DrawImage(src, map, new RectangleF(0, 0, src.Width, src.Height), GraphicsUnit.Pixel, attrs);
        return dst;
    }

    // Source-frame indices (into a cached 1:1 composite) and merged delays for a frame crop:
    // skip step-1 frames, fold skipped source delays into the kept frame, then apply the speed %
    public static (List<int> indices, List<int> delaysMs) SelectFrames(IReadOnlyList<int> sourceDelays, CropSettings? crop)
    {
        int count = sourceDelays.Count;
        List<int> indices = new();
        List<int> delays = new();
        if (count == 0)
            return (indices, delays);

        // Without crop settings, every frame is kept at step 1 and 100% speed.
        int first = 0, last = count - 1, step = 1, speed = 100;
        if (crop != null)
        {
            first = Math.Clamp(crop.FirstFrame, 0, count - 1);
            // last is clamped to at least first, so the range never runs backwards.
            last = Math.Clamp(crop.LastFrame, first, count - 1);
            step = Math.Max(1, crop.FrameStep);
            speed = Math.Clamp(crop.SpeedPercent, 10, 1000);
        }

        for (int i = first; i <= last; i += step)
        {
            int total = 0;
            // Sums the delays of the kept frame and the skipped frames after it, stopping at last.
            // For delays [100,100,100,100,100] with step 2, this gives frames 0, 2 and 4 with 200,
            // 200 and 100 ms.
            for (int j = i; j < Math.Min(i + step, last + 1); j++)
                total += sourceDelays[j];
            indices.Add(i);
            // Speed divides the time, so 200% turns 200 into 100. The result never falls below 20
            // ms.
            delays.Add(Math.Max(20, (int)Math.Round(total * 100.0 / speed)));
        }

        return (indices, delays);
    }

    public static byte[] ToPng(Bitmap bmp, int mode = 0)
    {
        // Only mode 1 uses the hand-written encoder, and every other value goes through GDI+.
        if (mode == 1) return ToSimplePng(bmp); // minimal hand-written encoder
        using MemoryStream ms = new();
        bmp.Save(ms, ImageFormat.Png);
        return ms.ToArray();
    }

    // Minimal PNG writer: 8-bit truecolor, filter none on every row, a single zlib-compressed IDAT.
    // Alpha is flattened onto black
    public static byte[] ToSimplePng(Bitmap bmp)
    {
        int width = bmp.Width, height = bmp.Height;
        // Each row is one filter-type byte followed by three bytes per pixel.
        byte[] raw = new byte[height * (1 + width * 3)];
        int p = 0;
        for (int y = 0; y < height; y++)
        {
            raw[p++] = 0;
            for (int x = 0; x < width; x++)
            {
                Color c = bmp.GetPixel(x, y);
                int a = c.A;
                // Multiplies each channel by alpha, so R=200 with A=128 becomes 200*128/255 = 100
                // after integer division.
                raw[p++] = (byte)(c.R * a / 255);
                raw[p++] = (byte)(c.G * a / 255);
                raw[p++] = (byte)(c.B * a / 255);
            }
        }

        using MemoryStream z = new();
        // Disposing the ZLibStream flushes the zlib header, data and checksum. leaveOpen keeps z
        // readable afterwards for the IDAT chunk.
        using (ZLibStream zs = new(z, CompressionLevel.Optimal, true)) zs.Write(raw, 0, raw.Length);

        using MemoryStream output = new();
        // Writes the fixed eight-byte PNG signature.
        output.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });

        byte[] ihdr = new byte[13];
        WriteBe(ihdr, 0, (uint)width);
        WriteBe(ihdr, 4, (uint)height);
        ihdr[8] = 8; // bit depth
        ihdr[9] = 2; // color type: truecolor
        // bytes 10-12 stay 0 (compression, filter, interlace methods)
        WriteChunk(output, "IHDR", ihdr);
        WriteChunk(output, "IDAT", z.ToArray());
        WriteChunk(output, "IEND", Array.Empty<byte>());

        return output.ToArray();
    }

    /// <summary>
    /// Writes value most-significant byte first, as PNG requires. For example, 300 becomes 00 00 01
    /// 2C.
    /// </summary>
    private static void WriteBe(byte[] buf, int offset, uint value)
    {
        buf[offset] = (byte)(value >> 24);
        buf[offset + 1] = (byte)(value >> 16);
        buf[offset + 2] = (byte)(value >> 8);
        buf[offset + 3] = (byte)value;
    }

    /// <summary>
    /// Writes a chunk as data length, four-byte type, data, and a CRC-32 taken over the type and
    /// data only.
    /// </summary>
    private static void WriteChunk(Stream s, string type, byte[] data)
    {
        byte[] lenType = new byte[8];
        WriteBe(lenType, 0, (uint)data.Length);
        // Each character is cast straight to a byte, so type must be four single-byte characters.
        for (int i = 0; i < 4; i++) lenType[4 + i] = (byte)type[i];
        s.Write(lenType);
        s.Write(data);

        byte[] crcInput = new byte[4 + data.Length];
        Array.Copy(lenType, 4, crcInput, 0, 4);
        Array.Copy(data, 0, crcInput, 4, data.Length);
        byte[] crc = new byte[4];
        WriteBe(crc, 0, Crc32.Compute(crcInput));
        s.Write(crc);
    }

    /// <summary>
    /// Disposes every bitmap and then clears the list, so the list holds no disposed bitmaps
    /// afterwards.
    /// </summary>
    public static void DisposeAll(List<Bitmap> bitmaps)
    {
        foreach (Bitmap b in bitmaps) b.Dispose();
        bitmaps.Clear();
    }
}
