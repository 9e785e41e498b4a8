/*
 * Draws a 16 by 16 grid of round LEDs coloured by one of five time-based patterns, or the supplied
 * bitmap while idle. Each click advances the pattern, restarts the clock and starts a 50 ms timer.
 * Every tick repaints, and 12 seconds after the last click the tick clears the active flag and
 * stops the timer, so the next paint shows the bitmap again. Pattern 3 first renders scrolling
 * text into a cached bitmap that Pixel samples.
 */
namespace PixelShow;

// The product symbol, but alive: a cell grid that draws a different pattern
// with every click - colour storm, beating heart, equalizer, scrolling LED
// text, plasma. After 12 seconds it returns to the static symbol.

internal sealed class LedIconBox : Control
{
    private const int Cells = 16;
    private readonly Bitmap? _icon;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 50 };
    private readonly Bitmap _frame = new(Cells, Cells); // cached text pattern
    private DateTime _start;
    private DateTime _last;
    /// <summary>
    /// -1 so that the first click selects pattern 0.
    /// </summary>
    private int _pattern = -1;
    private bool _active;

    public LedIconBox(Bitmap? icon)
    {
        _icon = icon;
        SetStyle(ControlStyles.OptimizedDoubleBuffer
                 | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.ResizeRedraw
                 | ControlStyles.UserPaint, true);

        _timer.Tick += (_, _) =>
        {
            if ((DateTime.Now - _last).TotalSeconds > 12)
            {
                _active = false;
                _timer.Stop();
            }

            Invalidate();
        };
    }

    protected override void OnClick(EventArgs e)
    {
        base.OnClick(e);
        _pattern = (_pattern + 1) % 5;
        _start = DateTime.Now;
        _last = _start;
        _active = true; // clicking starts the demo immediately
        _timer.Start();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(BackColor);

        if (!_active)
        {
            if (_icon != null)
            {
                // Highest-quality downsample of the 128px source.
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(_icon, ClientRectangle);
            }

            return;
        }

        double t = (DateTime.Now - _start).TotalSeconds;
        using (SolidBrush bg = new(Color.FromArgb(10, 10, 14)))
        {
            g.FillRectangle(bg, ClientRectangle);
        }

        // The cell size comes from the shorter side, so at 112 px each cell is 7 px. Each LED is
        // inset 12% per side with a 76% diameter, which leaves gaps between the dots.
        float cs = Math.Min(Width, Height) / (float)Cells;

        // LED text is precomputed into a frame
        if (_pattern == 3)
        {
            PrepareText(t);
        }

        using SolidBrush px = new(Color.Black);
        for (int y = 0; y < Cells; y++)
        {
            for (int x = 0; x < Cells; x++)
            {
                px.Color = Pixel(x, y, t);
                g.FillEllipse(px, x * cs + cs * 0.12f, y * cs + cs * 0.12f,
                    cs * 0.76f, cs * 0.76f);
            }
        }
    }

    /// <summary>
    /// Converts HSV to RGB with all inputs in 0..1. A negative hue wraps too: h = -0.25 gives -0.25
    /// % 1 = -0.25, and adding 1 gives 0.75. i picks the hue sector and f is the position within
    /// it.
    /// </summary>
    private static Color Hsv(double h, double s, double v)
    {
        h = (h % 1 + 1) % 1;
        int i = (int)(h * 6);
        double f = h * 6 - i;
        double p = v * (1 - s);
        double q = v * (1 - (f * s));
        double w = v * (1 - ((1 - f) * s));

        (double r, double gg, double b) = (i % 6) switch
        {
            0 => (v, w, p),
            1 => (q, v, p),
            2 => (p, v, w),
            3 => (p, q, v),
            4 => (w, p, v),
            _ => (v, p, q)
        };

        return Color.FromArgb((int)(r * 255), (int)(gg * 255), (int)(b * 255));
    }

    private void PrepareText(double t)
    {
        using (Graphics g = Graphics.FromImage(_frame))
        {
            g.Clear(Color.Black);
        }

        int width = LedFont.Measure("PIXELSHOW");
        // Scrolls at 14 cells per second: at t = 0 the offset is 16, just past the right edge, and
        // at t = 1 it is 16 - 14 = 2. The modulo over width + 16 restarts the text once it has
        // left the grid.
        int offset = Cells - (int)(t * 14) % (width + Cells);
        LedFont.Draw(_frame, "PIXELSHOW", offset, 4, Color.FromArgb(40, 220, 255));
    }

    private Color Pixel(int x, int y, double t)
    {
        switch (_pattern)
        {
            case 0:
                // Three sines sum to -3..3, and dividing by 6 limits the swing to half the hue
                // wheel. t * 0.12 drifts the whole field around the wheel.
                return Hsv(((Math.Sin((x * 0.55) + (t * 2.1))
                             + Math.Sin((y * 0.6) - (t * 1.7))
                             + Math.Sin(((x + y) * 0.35) + (t * 1.3))) / 6.0) + (t * 0.12), 1, 1);
            case 1: // beating heart
            {
                // The pulse ranges from 0.88 to 1.12, and dividing the coordinates by it enlarges
                // the heart. ny is negated because screen y grows downward.
                double pulse = 1 + (0.12 * Math.Sin(t * 7));
                double nx = (x - 7.5) / 6.3 / pulse,
                    ny = -(y - 8.2) / 6.3 / pulse;
                double f = (nx * nx) + (ny * ny) - 1;
                bool on = (f * f * f) - (nx * nx * ny * ny * ny) <= 0;
                return on
                    ? Color.FromArgb(255, 40 + (int)(40 * Math.Sin(t * 7)), 90)
                    : Color.FromArgb(25, 8, 12);
            }
            case 2: // fake VU bars
            {
                // Each bar lights between 2 and 14 cells: the sine is scaled to 0..1, multiplied
                // by 12, and 2 is added. rim counts rows up from the bottom, so a cell is lit when
                // rim < h.
                int h = (int)((Math.Sin((t * (3 + (x % 5))) + x) * 0.5 + 0.5)
                              * (Cells - 4)) + 2;
                int rim = (Cells - 1) - y;
                return rim >= h
                    ? Color.FromArgb(12, 14, 12)
                    : rim > (Cells - 6)
                        ? Color.Red
                        : rim > (Cells - 10)
                            ? Color.Gold
                            : Color.LimeGreen;
            }
            case 3: // LED text (precomputed frame)
            {
                Color c = _frame.GetPixel(x, y);
                // The threshold separates text from the black cleared frame; unlit cells get a dim
                // background instead.
                return c.GetBrightness() > .05f
                    ? c
                    : Color.FromArgb(8, 12, 16);
            }
            default: // plasma
            {
                double d = Math.Sqrt(((x - 7.5) * (x - 7.5)) + ((y - 7.5) * (y - 7.5)));
                // d is the distance from the grid centre at 7.5, and subtracting t * 6 moves the
                // rings outward over time.
                double w = (Math.Sin((d * 1.1) - (t * 6)) * 0.5) + 0.5;
                return Hsv((d * 0.05) + (t * 0.2), 0.9, 0.15 + (0.85 * w));
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
            _frame.Dispose();
            // Disposing the icon means the box owns the bitmap passed to its constructor.
            _icon?.Dispose();
        }

        base.Dispose(disposing);
    }
}
