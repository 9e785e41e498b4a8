/*
 * Pixel editor for a multi-frame image at a fixed width and height. Frames are 32-bit bitmaps in
 * _frames with a parallel _delays list in milliseconds; _index picks the frame that PixelCanvas
 * shows and paints straight into. ShowFrame keeps the canvas, the delay box and the frame label in
 * step with _index, and adding or removing frames always finishes through it. The caller reads
 * ResultFrames and ResultDelays after the dialog closes.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace PixelShow;

/// <summary>
/// Zelf tekenen op de maat van het display: pixels zetten in een kleur, meer beelden met elk een
/// eigen tijd, en met Gebruiken de beelden aan de aanroeper geven. <see cref="ResultFrames"/> is de
/// lijst waarin getekend wordt; na het sluiten is die van de aanroeper, ook bij Annuleren.
/// </summary>
internal sealed class DrawEditorForm : Form
{
    /// <summary>
    /// Preset colours; each becomes a small button that sets the pen colour.
    /// </summary>
    private static readonly Color[] Palette =
    [
        Color.White, Color.Red, Color.FromArgb(255, 128, 0), Color.Yellow, Color.Lime, Color.FromArgb(0, 128, 0),
        Color.Cyan, Color.Blue, Color.Magenta, Color.FromArgb(128, 0, 255), Color.FromArgb(255, 128, 192), Color.Gray,
    ];

    private readonly int _w;
    private readonly int _h;
    /// <summary>
    /// Parallel to _delays: the same index is one frame and its time, so every insert or remove is
    /// done on both lists.
    /// </summary>
    private readonly List<Bitmap> _frames = [];
    private readonly List<int> _delays = [];
    private readonly PixelCanvas _canvas = new() { Size = new Size(700, 300) };
    private readonly Label _frameLabel = new() { AutoSize = true, Margin = new Padding(8, 7, 8, 0) };
    private readonly NumericUpDown _delay = new() { Minimum = 20, Maximum = 10000, Increment = 10, Value = 100, Width = 70 };
    private readonly Button _color = Ui.ColorButton(Color.White);
    private int _index;
    /// <summary>
    /// Set while ShowFrame loads a frame's delay into the box, so the box's ValueChanged does not
    /// write the clamped value back over a stored delay above 10000.
    /// </summary>
    private bool _showing;

    /// <summary>De getekende beelden, elk <c>w</c> × <c>h</c> pixels.</summary>
    public List<Bitmap> ResultFrames => _frames;
    public List<int> ResultDelays => _delays;

    /// <param name="start">Beelden om mee te beginnen (ze worden gekopieerd), of null voor een leeg beeld.</param>
    public DrawEditorForm(int w, int h, List<Bitmap>? start, List<int>? delays)
    {
        // Sizes below 1 become 1 so Blank can create a bitmap and Fit never divides by zero.
        _w = Math.Max(1, w);
        _h = Math.Max(1, h);
        Ui.Dialog(this, $"Tekeneditor ({_w} × {_h})", 740, 520);
        if (start is { Count: > 0 })
            for (int i = 0; i < start.Count; i++)
            {
                _frames.Add(Copy(start[i]));
                // A frame without a given delay gets 100 ms; shorter delays are raised to 20, e.g.
                // 5 becomes 20.
                _delays.Add(delays is not null && i < delays.Count ? Math.Max(20, delays[i]) : 100);
            }
        else
        {
            // The editor always holds at least one frame; RemoveFrame keeps it that way, and
            // ShowFrame relies on it.
            _frames.Add(Blank());
            _delays.Add(100);
        }

        var palette = Palette.Select(c =>
        {
            var b = new Button { BackColor = c, Size = new Size(24, 24), FlatStyle = FlatStyle.Flat, Margin = new Padding(1, 3, 1, 0) };
            b.Click += (_, _) => SetPen(c);
            return (Control)b;
        }).ToArray();
        _color.Click += (_, _) =>
        {
            using var dlg = new ColorDialog { Color = _canvas.PenColor, FullOpen = true };
            if (dlg.ShowDialog(this) == DialogResult.OK) SetPen(dlg.Color);
        };
        // Typing a time changes only the frame on screen.
        _delay.ValueChanged += (_, _) => { if (!_showing) _delays[_index] = (int)_delay.Value; };

        var page = Ui.Page(
            Ui.Line([_color, .. palette]),
            Ui.Hint("Linkermuisknop tekent, rechtermuisknop wist.", 700),
            _canvas,
            Ui.Line(Ui.Btn("Vorig beeld", () => ShowFrame(_index - 1)), _frameLabel, Ui.Btn("Volgend beeld", () => ShowFrame(_index + 1)),
                Ui.Lbl("Tijd per beeld (ms):", 12), _delay),
            Ui.Line(Ui.Btn("Nieuw beeld", AddFrame), Ui.Btn("Beeld verwijderen", RemoveFrame), Ui.Btn("Beeld leegmaken", ClearFrame)));
        // The two dialog buttons are placed from the right edge of the 740-pixel form, 104 pixels
        // apart.
        var use = Ui.DlgBtn("Gebruiken", DialogResult.OK, 740 - 2 * 104, 8);
        var cancel = Ui.DlgBtn("Annuleren", DialogResult.Cancel, 740 - 104, 8);
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 44 };
        bottom.Controls.AddRange([use, cancel]);
        Controls.Add(page);
        Controls.Add(bottom);
        CancelButton = cancel;
        // Shows the first frame and fills the frame label and delay box for it.
        ShowFrame(0);
    }

    /// <summary>
    /// An opaque black bitmap at the editor's size; black is also what the right mouse button
    /// paints.
    /// </summary>
    private Bitmap Blank()
    {
        var b = new Bitmap(_w, _h, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(b);
        g.Clear(Color.Black);
        return b;
    }

    /// <summary>Een kopie op de maat van de editor; een beeld van een andere maat komt linksboven.</summary>
    private Bitmap Copy(Bitmap src)
    {
        var b = Blank();
        using var g = Graphics.FromImage(b);
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        // Drawn at the source's own size, not scaled: a larger source is cut off at the right and
        // bottom, a smaller one leaves black around it.
        g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height));
        return b;
    }

    private void SetPen(Color c)
    {
        // Alpha is forced to 255 so the pen never paints translucent pixels and matches the opaque
        // colour that Plot compares with GetPixel.
        _canvas.PenColor = Color.FromArgb(255, c);
        _color.BackColor = _canvas.PenColor;
        _color.ForeColor = Ui.TextOn(_canvas.PenColor);
    }

    /// <summary>Toont beeld <paramref name="index"/> (begrensd tot de bestaande beelden) met zijn tijd.</summary>
    private void ShowFrame(int index)
    {
        // Clamping makes the previous/next buttons stop at the ends: previous on frame 0 asks for
        // -1 and stays at 0.
        _index = Math.Clamp(index, 0, _frames.Count - 1);
        _showing = true;
        _delay.Value = Math.Clamp(_delays[_index], (int)_delay.Minimum, (int)_delay.Maximum);
        _showing = false;
        _frameLabel.Text = Loc.T($"Beeld {_index + 1} van {_frames.Count}");
        // The canvas gets the frame bitmap itself, so pixels drawn on the canvas land directly in
        // _frames.
        _canvas.Image = _frames[_index];
        _canvas.Invalidate();
    }

    /// <summary>Voegt een leeg beeld toe achter dit beeld, met dezelfde tijd.</summary>
    private void AddFrame()
    {
        _frames.Insert(_index + 1, Blank());
        // The new frame goes right after the current one and takes over its delay.
        _delays.Insert(_index + 1, _delays[_index]);
        ShowFrame(_index + 1);
    }

    /// <summary>Haalt dit beeld weg; het laatste beeld wordt alleen leeggemaakt.</summary>
    private void RemoveFrame()
    {
        if (_frames.Count == 1) { ClearFrame(); return; }
        // The removed bitmap is disposed here; ShowFrame then hands the canvas another frame
        // before it paints again.
        _frames[_index].Dispose();
        _frames.RemoveAt(_index);
        _delays.RemoveAt(_index);
        // Showing the same index moves to the next frame, or to the new last frame: removing index
        // 2 of 3 leaves 2 frames and shows index 1.
        ShowFrame(_index);
    }

    private void ClearFrame()
    {
        // Clears the bitmap in place; the canvas holds the same bitmap, so only a repaint is
        // needed.
        using (var g = Graphics.FromImage(_frames[_index])) g.Clear(Color.Black);
        _canvas.Invalidate();
    }

    /// <summary>Het beeld vergroot met harde pixels; linkermuisknop zet de pen-kleur, rechtermuisknop zwart.</summary>
    private sealed class PixelCanvas : Control
    {
        /// <summary>
        /// Set by the editor: Image is the frame being drawn on, PenColor the colour for the left
        /// button.
        /// </summary>
        public Bitmap? Image;
        public Color PenColor = Color.White;

        public PixelCanvas()
        {
            // Double buffering avoids flicker from the many small invalidations while dragging.
            DoubleBuffered = true;
            BackColor = Color.FromArgb(40, 40, 40);
        }

        private (int scale, Rectangle area) Fit(Bitmap img)
        {
            // The largest whole scale at which the image fits inside the control with one pixel to
            // spare on each side, at least 1, centred. For a 700×300 control and a 32×16 image:
            // min(698/32, 298/16) = min(21, 18) = 18, giving a 576×288 area at (62, 6).
            int scale = Math.Max(1, Math.Min((Width - 2) / img.Width, (Height - 2) / img.Height));
            int w = img.Width * scale, h = img.Height * scale;
            return (scale, new Rectangle((Width - w) / 2, (Height - h) / 2, w, h));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Image is null) return;
            var (scale, area) = Fit(Image);
            e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            // Nearest-neighbour with a half-pixel offset makes each source pixel fill exactly its
            // scale×scale cell; the offset is reset below so the grid lines fall on cell edges.
            e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
            e.Graphics.DrawImage(Image, area);
            // The grid is drawn only when a cell is at least 5 screen pixels wide.
            if (scale < 5) return;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.Default;
            using var grid = new Pen(Color.FromArgb(60, 60, 60));
            // The loop runs to Width inclusive so the outer right and bottom borders are drawn as
            // well.
            for (int x = 0; x <= Image.Width; x++) e.Graphics.DrawLine(grid, area.X + x * scale, area.Y, area.X + x * scale, area.Bottom);
            for (int y = 0; y <= Image.Height; y++) e.Graphics.DrawLine(grid, area.X, area.Y + y * scale, area.Right, area.Y + y * scale);
        }

        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Plot(e); }
        /// <summary>
        /// Dragging draws because Plot runs on every move while a button is held.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); Plot(e); }

        private void Plot(MouseEventArgs e)
        {
            // With both buttons held the button value matches neither, so nothing is drawn.
            if (Image is null || e.Button is not (MouseButtons.Left or MouseButtons.Right)) return;
            var (scale, area) = Fit(Image);
            // Rectangle.Contains excludes the right and bottom edges, so x and y below stay inside
            // the bitmap.
            if (!area.Contains(e.Location)) return;
            int x = (e.X - area.X) / scale, y = (e.Y - area.Y) / scale;
            var color = e.Button == MouseButtons.Left ? PenColor : Color.Black;
            // Skipping unchanged pixels avoids repainting the same cell over and over during a
            // drag.
            if (Image.GetPixel(x, y).ToArgb() == color.ToArgb()) return;
            Image.SetPixel(x, y, color);
            // Repaints only the changed cell, plus one pixel for the grid line on its right and
            // bottom.
            Invalidate(new Rectangle(area.X + x * scale, area.Y + y * scale, scale + 1, scale + 1));
        }
    }
}
