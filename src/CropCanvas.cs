using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace PixelShow;

/// <summary>
/// Toont een afbeelding en laat een selectiekader zien waarvan de verhouding
/// vastgezet kan worden op die van het display. Wat binnen het kader valt, krijg je te zien
/// op het display; het kader mag buiten het beeld uitsteken. Alle coordinaten zijn in
/// bronpixels.
/// </summary>
internal sealed class CropCanvas : Control
{
    public event Action<bool>? CropChanged; // bool = definitief (loslaten) of tussentijds

    private const float MinSize = 4f;
    private const int GrabDistance = 9;
    private const int ViewMargin = 8;

    private Bitmap? _image;
    private double _aspect = 4.0;
    private bool _lockAspect = true;
    private RectangleF _view = new(0, 0, 1, 1); // pasteboard in bronpixels

    private RectangleF _crop = new(0, 0, 64, 16);

    private float _scale = 1; // beeldschermpixels per bronpixel
    private PointF _origin; // schermpositie van bronpixel (view.Left, view.Top)

    public CropCanvas()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        TabStop = true;
        BackColor = Color.FromArgb(30, 30, 34);
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Bitmap? Image { get => _image; set { _image = value; UpdateView(); Invalidate(); } }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public double Aspect { get => _aspect; set => _aspect = Math.Max(0.01, value); }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool LockAspect { get => _lockAspect; set => _lockAspect = value; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public RectangleF Crop { get => _crop; set { _crop = value; ClampCrop(); Invalidate(); } }

    /// <summary>Het gedeelte groter maken zodat het display helemaal gevuld raakt; de uitsteeksels vallen weg.</summary>
    public void SetFill()
    {
        if (_image is null) return;
        var iw = _image.Width;
        var ih = _image.Height;
        float w;
        float h;
        // If the picture is relatively wider than the display, height limits the frame. Example: a
        // 200x100 picture on a 4.0 display gives h 100, w 400 for Fit, but for Fill w 200, h 50.
        if ((float)iw / ih > _aspect) { h = ih; w = (float)(h * _aspect); } else { w = iw; h = (float)(w / _aspect); }
        SetCenteredRect(iw / 2f, ih / 2f, w, h);
    }

    /// <summary>De hele afbeelding laten zien, met zwarte balken waar de verhouding niet klopt.</summary>
    public void SetFit()
    {
        if (_image is null) return;
        var iw = _image.Width;
        var ih = _image.Height;
        float w;
        float h;
        // Mirror of SetFill: the side that doesn't fit is widened past the picture, so the frame
        // sticks out and that part turns black. Example: 200x100 at aspect 4 gives w 400, h 100.
        if ((float)iw / ih > _aspect) { w = iw; h = (float)(w / _aspect); } else { h = ih; w = (float)(h * _aspect); }
        SetCenteredRect(iw / 2f, ih / 2f, w, h);
    }

    /// <summary>
    /// De hele afbeelding gebruiken, verhouding of niet. Dit is de enige keuze waarbij het beeld
    /// helemaal getoond wordt, zonder zwart, en de enige die van de verhouding mag afwijken.
    /// </summary>
    public void SetWhole()
    {
        if (_image is null) return;
        _crop = new RectangleF(0, 0, _image.Width, _image.Height);
        ClampCrop();
        Invalidate();
        CropChanged?.Invoke(true);
    }

    /// <summary>De verhouding opnieuw aan de breedte opleggen, bijvoorbeeld na het inschakelen van de vergrendeling.</summary>
    public void ForceAspect()
    {
        var cx = _crop.X + _crop.Width / 2f;
        var cy = _crop.Y + _crop.Height / 2f;
        var w = _crop.Width;
        var h = (float)(w / _aspect);
        SetCenteredRect(cx, cy, w, h);
    }

    private void SetCenteredRect(float cx, float cy, float w, float h)
    {
        _crop = new RectangleF(cx - w / 2, cy - h / 2, w, h);
        ClampCrop();
        Invalidate();
        CropChanged?.Invoke(true);
    }

    private void UpdateView()
    {
        if (_image is null)
        {
            _view = new RectangleF(0, 0, 1, 1);
        }
        else
        {
            // The view reaches a quarter of the longest side past each edge, and at least as far as
            // the Fit frame at the display's aspect, so that frame can always be shown and dragged.
            // ClampCrop shrinks anything larger than this view.
            var margin = Math.Max(_image.Width, _image.Height) * 0.25f;
            var mx = Math.Max(margin, (float)(_image.Height * _aspect - _image.Width) / 2);
            var my = Math.Max(margin, (float)(_image.Width / _aspect - _image.Height) / 2);
            _view = new RectangleF(-mx, -my, _image.Width + 2 * mx, _image.Height + 2 * my);
        }
        LayoutView();
        ClampCrop();
    }

    private void LayoutView()
    {
        // Below twice the padding there is no room to draw; scale and origin keep their last
        // values instead of turning zero or negative.
        if (Width <= ViewMargin * 2 || Height <= ViewMargin * 2) return;
        // One scale for both axes so source pixels stay square; the view is centred on the axis
        // with room to spare.
        _scale = Math.Min((Width - ViewMargin * 2) / _view.Width, (Height - ViewMargin * 2) / _view.Height);
        _origin = new PointF((Width - _view.Width * _scale) / 2f, (Height - _view.Height * _scale) / 2f);
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); LayoutView(); Invalidate(); }

    private PointF ToScreen(float x, float y) => new(_origin.X + (x - _view.Left) * _scale, _origin.Y + (y - _view.Top) * _scale);

    private RectangleF RectToScreen(RectangleF r)
    {
        var p = ToScreen(r.X, r.Y);
        return new RectangleF(p.X, p.Y, r.Width * _scale, r.Height * _scale);
    }

    /// <summary>
    /// Inverse of ToScreen; if _scale is ever zero this divides by zero, so LayoutView must keep it
    /// positive.
    /// </summary>
    private PointF ToSource(int sx, int sy) => new((sx - _origin.X) / _scale + _view.Left, (sy - _origin.Y) / _scale + _view.Top);

    // --- Grenzen ---

    private void ClampCrop()
    {
        var r = _crop;
        // An empty or inverted rectangle is raised to MinSize on each bad side before the size and
        // position limits run.
        if (r.Width <= 0 || r.Height <= 0) r = new RectangleF(r.X, r.Y, Math.Max(MinSize, r.Width), Math.Max(MinSize, r.Height));

        if (r.Width > _view.Width || r.Height > _view.Height)
        {
            // With the lock on, both sides shrink by the same factor so the ratio survives;
            // without it each side is cut to the view on its own.
            var s = Math.Min(_view.Width / r.Width, _view.Height / r.Height);
            if (_lockAspect) { r.Width *= s; r.Height *= s; }
            else { r.Width = Math.Min(r.Width, _view.Width); r.Height = Math.Min(r.Height, _view.Height); }
        }
        // The upper limit is never below the lower one, so Math.Clamp cannot throw when the frame
        // is as wide as the view.
        r.X = Math.Clamp(r.X, _view.Left, Math.Max(_view.Left, _view.Right - r.Width));
        r.Y = Math.Clamp(r.Y, _view.Top, Math.Max(_view.Top, _view.Bottom - r.Height));
        _crop = r;
    }

    // --- Tekenen ---

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        if (_image is null) return;

        var viewScreen = RectToScreen(_view);
        using (var outside = new SolidBrush(Color.FromArgb(12, 12, 14))) g.FillRectangle(outside, viewScreen);

        var imgScreen = RectToScreen(new RectangleF(0, 0, _image.Width, _image.Height));
        // From 2 screen pixels per source pixel, nearest neighbour keeps the pixels sharp and
        // blocky; below that bilinear smooths the reduction.
        g.InterpolationMode = _scale >= 2 ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBilinear;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.DrawImage(_image, imgScreen);

        using (var frame = new Pen(Color.FromArgb(90, 90, 100))) g.DrawRectangle(frame, imgScreen.X, imgScreen.Y, imgScreen.Width, imgScreen.Height);

        var cropScreen = RectToScreen(_crop);

        // Buiten het gekozen kader donker maken.
        g.SetClip(cropScreen, CombineMode.Exclude);
        // The clip leaves the frame itself undimmed; ResetClip must follow or the border and
        // handles would be clipped away as well.
        using (var dim = new SolidBrush(Color.FromArgb(150, 0, 0, 0))) g.FillRectangle(dim, viewScreen);
        g.ResetClip();

        using var border = new Pen(Color.FromArgb(255, 160, 0), 2);
        g.DrawRectangle(border, cropScreen.X, cropScreen.Y, cropScreen.Width, cropScreen.Height);

        using var handle = new SolidBrush(Color.FromArgb(255, 160, 0));
        foreach (var c in ScreenCorners(cropScreen))
        {
            g.FillRectangle(handle, c.X - 4, c.Y - 4, 8, 8);
        }
    }

    /// <summary>
    /// The corner order (top-left, top-right, bottom-right, bottom-left) matters: (i + 2) % 4 is
    /// the opposite corner, and even indices get the NW-SE cursor.
    /// </summary>
    private static PointF[] ScreenCorners(RectangleF r) =>
        [new(r.Left, r.Top), new(r.Right, r.Top), new(r.Right, r.Bottom), new(r.Left, r.Bottom)];

    private PointF[] SourceCorners() =>
        [new(_crop.Left, _crop.Top), new(_crop.Right, _crop.Top), new(_crop.Right, _crop.Bottom), new(_crop.Left, _crop.Bottom)];

    // --- Muis ---

    private enum DragMode { None, Move, Resize }

    private DragMode _drag;
    private PointF _anchor; // vaste hoek tijdens het vergroten
    private PointF _grab; // waar in het kader de muis greep

    private int HitCorner(int x, int y)
    {
        var corners = ScreenCorners(RectToScreen(_crop));
        for (var i = 0; i < corners.Length; i++)
        {
            // A square hit area of GrabDistance screen pixels, so the handles stay just as easy to
            // grab at any zoom.
            if (Math.Abs(x - corners[i].X) <= GrabDistance && Math.Abs(y - corners[i].Y) <= GrabDistance) return i;
        }
        return -1;
    }

    /// <summary>
    /// Gets the focus on hover so the wheel reaches this control without a click first.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); if (!Focused) Focus(); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (_image is null || e.Button != MouseButtons.Left) return;

        var corner = HitCorner(e.X, e.Y);
        if (corner >= 0)
        {
            // De diagonaal-overkant mag niet verschuiven terwijl er getrokken wordt.
            _anchor = SourceCorners()[(corner + 2) % 4];
            _drag = DragMode.Resize;
            // Capture keeps mouse moves coming while the pointer leaves the control, so a drag
            // does not get stuck.
            Capture = true;
            return;
        }

        if (RectToScreen(_crop).Contains(e.X, e.Y))
        {
            var p = ToSource(e.X, e.Y);
            // Offset of the mouse inside the frame, so during the move the frame keeps its grab
            // point instead of jumping its corner to the cursor.
            _grab = new PointF(p.X - _crop.X, p.Y - _crop.Y);
            _drag = DragMode.Move;
            Capture = true;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_image is null) return;

        if (_drag == DragMode.None)
        {
            var corner = HitCorner(e.X, e.Y);
            if (corner >= 0) Cursor = (corner % 2 == 0) ? Cursors.SizeNWSE : Cursors.SizeNESW;
            else if (RectToScreen(_crop).Contains(e.X, e.Y)) Cursor = Cursors.SizeAll;
            else Cursor = Cursors.Default;
            return;
        }

        var m = ToSource(e.X, e.Y);
        if (_drag == DragMode.Move)
        {
            _crop = new RectangleF(m.X - _grab.X, m.Y - _grab.Y, _crop.Width, _crop.Height);
        }
        else
        {
            _crop = ResizeFrom(_anchor, m);
        }
        ClampCrop();
        Invalidate();
        // false: still dragging; the final event follows on mouse up.
        CropChanged?.Invoke(false);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_drag == DragMode.None) return;
        _drag = DragMode.None;
        Capture = false;
        CropChanged?.Invoke(true);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (_image is null) return;

        // Scrolling up (positive Delta) makes the frame smaller, meaning zooming in; each notch is
        // a factor of 1.1.
        var factor = e.Delta > 0 ? 1 / 1.1f : 1.1f;
        var cx = _crop.X + _crop.Width / 2f;
        var cy = _crop.Y + _crop.Height / 2f;
        var w = Math.Max(MinSize, _crop.Width * factor);
        // With the lock on only the width is held to MinSize, so a very wide aspect can give a
        // height under MinSize.
        var h = _lockAspect ? (float)(w / _aspect) : Math.Max(MinSize, _crop.Height * factor);
        _crop = new RectangleF(cx - w / 2, cy - h / 2, w, h);
        ClampCrop();
        Invalidate();
        CropChanged?.Invoke(true);
    }

    private RectangleF ResizeFrom(PointF anchor, PointF mouse)
    {
        var dx = mouse.X - anchor.X;
        var dy = mouse.Y - anchor.Y;

        float w;
        float h;
        if (_lockAspect)
        {
            // De verhouding vaststellen op de langste kant zodat het kader nooit kleiner wordt
            // dan de slepende muis aangeeft.
            w = Math.Max(Math.Abs(dx), Math.Abs(dy) * (float)_aspect);
            w = Math.Max(w, MinSize);
            h = (float)(w / _aspect);
        }
        else
        {
            w = Math.Max(Math.Abs(dx), MinSize);
            h = Math.Max(Math.Abs(dy), MinSize);
        }

        // When the mouse crosses the anchor the frame flips to the other side, so width and height
        // stay positive.
        var x = dx >= 0 ? anchor.X : anchor.X - w;
        var y = dy >= 0 ? anchor.Y : anchor.Y - h;
        return new RectangleF(x, y, w, h);
    }
}
