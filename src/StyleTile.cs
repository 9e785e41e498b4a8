/*
 * A clickable tile control that shows a preview bitmap scaled up with hard pixels on a dark area,
 * with its caption below. When Selected is true, the background turns light blue and the frame
 * becomes a thicker blue border. The tile owns the bitmap it is given and disposes of it along
 * with itself. Any change to Selected or Text triggers a repaint.
 */
using System.Drawing.Drawing2D;

namespace PixelShow;

/// <summary>
/// Een aanklikbare tegel met een voorbeeld (met harde pixels vergroot) en een onderschrift; de
/// gekozen tegel krijgt een gekleurde rand. De tegel wordt eigenaar van het plaatje.
/// </summary>
internal sealed class StyleTile : Control
{
    private readonly Bitmap _picture;
    private bool _selected;

    public StyleTile(Bitmap picture, string caption)
    {
        _picture = picture;
        Text = caption;
        // Double buffering with all painting in OnPaint prevents flicker, and ResizeRedraw
        // repaints the tile whenever its size changes.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Cursor = Cursors.Hand;
        Margin = new Padding(3);
        // The picture at twice its size, with room for the frame and the caption below it.
        Size = new Size(picture.Width * 2 + 12, picture.Height * 2 + 32);
    }

    public bool Selected
    {
        get => _selected;
        set
        {
            // Returning early on an unchanged value avoids a needless repaint.
            if (_selected == value) return;
            _selected = value;
            Invalidate();
        }
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(_selected ? Color.FromArgb(220, 235, 252) : BackColor);
        var area = new Rectangle(6, 6, Width - 12, Height - 32);
        using (var dark = new SolidBrush(Color.FromArgb(18, 18, 18))) g.FillRectangle(dark, area);
        // Taking the smaller ratio keeps the aspect ratio: for a 64x16 picture, the constructor
        // makes the tile 140x64, so the area is 128x32 and the scale is 2.
        float scale = Math.Min((float)area.Width / _picture.Width, (float)area.Height / _picture.Height);
        int w = (int)(_picture.Width * scale), h = (int)(_picture.Height * scale);
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        // Combined with nearest-neighbour interpolation, the half-pixel offset keeps each source
        // pixel a sharp square, including at the edges.
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.DrawImage(_picture, new Rectangle(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h));
        System.Windows.Forms.TextRenderer.DrawText(g, Text, Font, new Rectangle(0, Height - 24, Width, 20), ForeColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        using var pen = new Pen(_selected ? Color.FromArgb(0, 120, 215) : Color.FromArgb(200, 204, 210), _selected ? 3 : 1);
        // A 3-pixel pen is centred on its line, so an inset of 1 keeps the selected border
        // entirely inside the control.
        var inset = _selected ? 1 : 0;
        g.DrawRectangle(pen, inset, inset, Width - 1 - 2 * inset, Height - 1 - 2 * inset);
    }

    protected override void Dispose(bool disposing)
    {
        // The owned picture is released only on an explicit dispose, not during finalization.
        if (disposing) _picture.Dispose();
        base.Dispose(disposing);
    }
}
