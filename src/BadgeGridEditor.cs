namespace PixelShow;

/// <summary>
/// Het raster van een eigen badgeteken (11 × 11): klik of sleep met de linkermuisknop om punten
/// aan of uit te zetten, de rechtermuisknop zet ze uit. De punten zijn [x, y], zoals
/// BadgeIcon.ToPixels.
/// </summary>
internal sealed class BadgeGridEditor : Control
{
    private const int Cell = 24;
    private const int N = BadgeIcon.Size;
    private readonly bool[,] _px = new bool[N, N];
    private bool _dragging;
    private bool _paintValue;

    /// <summary>Na elke wijziging door de gebruiker, Clear of Invert; niet na Load.</summary>
    public event EventHandler? PixelsChanged;

    public BadgeGridEditor()
    {
        DoubleBuffered = true;
        Size = new Size(N * Cell + 1, N * Cell + 1);
        BackColor = Color.FromArgb(20, 20, 20);
        Cursor = Cursors.Hand;
    }

    /// <summary>Zet de punten zonder PixelsChanged; wat buiten het raster valt, telt niet.</summary>
    public void Load(bool[,] px)
    {
        for (int x = 0; x < N; x++)
            for (int y = 0; y < N; y++)
                _px[x, y] = x < px.GetLength(0) && y < px.GetLength(1) && px[x, y];
        Invalidate();
    }

    /// <summary>Een kopie van de punten, [x, y].</summary>
    public bool[,] Get() => (bool[,])_px.Clone();

    public void Clear() => SetAll(_ => false);

    public void Invert() => SetAll(on => !on);

    private void SetAll(Func<bool, bool> f)
    {
        for (int x = 0; x < N; x++)
            for (int y = 0; y < N; y++)
                _px[x, y] = f(_px[x, y]);
        Invalidate();
        PixelsChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button is not (MouseButtons.Left or MouseButtons.Right) || !CellAt(e.Location, out int x, out int y)) return;
        // The first dot decides for the whole drag: left turns it over and paints that value on,
        // right always paints off.
        _paintValue = e.Button == MouseButtons.Left && !_px[x, y];
        _dragging = true;
        SetDot(x, y);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragging && CellAt(e.Location, out int x, out int y)) SetDot(x, y);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _dragging = false;
    }

    private static bool CellAt(Point p, out int x, out int y)
    {
        x = p.X / Cell; y = p.Y / Cell;
        return p.X >= 0 && p.Y >= 0 && x < N && y < N;
    }

    private void SetDot(int x, int y)
    {
        if (_px[x, y] == _paintValue) return;
        _px[x, y] = _paintValue;
        Invalidate(new Rectangle(x * Cell, y * Cell, Cell, Cell));
        PixelsChanged?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var on = new SolidBrush(Enabled ? Color.FromArgb(255, 40, 30) : Color.FromArgb(110, 110, 110));
        using var off = new SolidBrush(Enabled ? Color.FromArgb(70, 14, 12) : Color.FromArgb(50, 50, 50));
        for (int x = 0; x < N; x++)
            for (int y = 0; y < N; y++)
                g.FillEllipse(_px[x, y] ? on : off, x * Cell + 3, y * Cell + 3, Cell - 6, Cell - 6);
    }
}
