using System.Drawing;
using System.Windows.Forms;

namespace PixelShow;

/// <summary>
/// Een lijstvak dat niet knippert: het tekent de achtergrond en alle zichtbare regels zelf in één
/// dubbel gebufferde keer, en laat Windows de achtergrond niet apart wissen.
/// </summary>
internal sealed class SmoothListBox : ListBox
{
    private const int WM_ERASEBKGND = 0x0014;

    public SmoothListBox()
    {
        // UserPaint with AllPaintingInWmPaint lets OnPaint draw everything into one double buffer.
        // OwnerDrawFixed lets OnDrawItem draw each row.
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        DrawMode = DrawMode.OwnerDrawFixed;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // De achtergrond leeg maken en daarna zelf alle zichtbare regels tekenen.
        using var back = new SolidBrush(BackColor);
        e.Graphics.FillRectangle(back, e.ClipRectangle);
        // Rows are drawn from the first visible one. The loop stops at the first row below the
        // client area.
        for (int i = TopIndex; i < Items.Count; i++)
        {
            var rect = GetItemRectangle(i);
            if (rect.Top > ClientRectangle.Bottom) break;
            if (!rect.IntersectsWith(e.ClipRectangle)) continue;
            // Only Selected or None is passed on, so handlers never see focus or other states.
            var state = SelectedIndices.Contains(i)
                ? DrawItemState.Selected
                : DrawItemState.None;
            OnDrawItem(new DrawItemEventArgs(e.Graphics, Font, rect, i, state, ForeColor, BackColor));
        }
    }

    protected override void OnSelectedIndexChanged(EventArgs e)
    {
        base.OnSelectedIndexChanged(e);
        // The whole list is repainted, because custom painting does not redraw the rows whose
        // selection changed by itself.
        Invalidate();
    }

    /// <summary>
    /// Answering WM_ERASEBKGND with 1 tells Windows the background is already erased, which stops
    /// the flash before each paint.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        // Windows de achtergrond niet laten wissen; dat gebeurt al in OnPaint.
        if (m.Msg == WM_ERASEBKGND) { m.Result = (IntPtr)1; return; }
        base.WndProc(ref m);
    }
}
