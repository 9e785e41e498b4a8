using System.Drawing.Drawing2D;

namespace PixelShow;

/// <summary>
/// Toont beelden zoals het display ze krijgt: met harde pixels vergroot, zo groot als past, en
/// bij meer beelden afgespeeld met hun eigen wachttijden. De beelden blijven van de aanroeper.
/// </summary>
internal sealed class PreviewBox : Control
{
    private readonly System.Windows.Forms.Timer _timer = new();
    private IReadOnlyList<Bitmap> _frames = [];
    private IReadOnlyList<int> _delays = [];
    private int _index;

    public PreviewBox()
    {
        DoubleBuffered = true;
        BackColor = Color.FromArgb(24, 24, 24);
        Size = new Size(260, 132);
        _timer.Tick += (_, _) => Next();
    }

    public void SetFrames(IReadOnlyList<Bitmap> frames, IReadOnlyList<int> delays)
    {
        _timer.Stop();
        _frames = frames ?? [];
        _delays = delays ?? [];
        _index = 0;
        if (_frames.Count > 1) Schedule();
        Invalidate();
    }

    private void Schedule()
    {
        _timer.Interval = Math.Max(20, _index < _delays.Count ? _delays[_index] : 100);
        _timer.Start();
    }

    private void Next()
    {
        _timer.Stop();
        if (_frames.Count < 2) return;
        _index = (_index + 1) % _frames.Count;
        Invalidate();
        Schedule();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_index >= _frames.Count) return;
        var bmp = _frames[_index];
        float scale = Math.Min((float)(Width - 4) / bmp.Width, (float)(Height - 4) / bmp.Height);
        // Gehele vergroting waar het past, zodat alle pixels even groot zijn.
        if (scale >= 1) scale = (float)Math.Floor(scale);
        int w = Math.Max(1, (int)(bmp.Width * scale)), h = Math.Max(1, (int)(bmp.Height * scale));
        e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
        e.Graphics.DrawImage(bmp, new Rectangle((Width - w) / 2, (Height - h) / 2, w, h));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _timer.Dispose();
        base.Dispose(disposing);
    }
}
