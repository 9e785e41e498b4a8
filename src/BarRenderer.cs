/*
 * Each override first checks whether the strip or item is one it styles, and otherwise passes the
 * event to the base professional renderer unchanged. Everything else is painted in the control's
 * own coordinates from the origin, using fixed colours.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PixelShow;

/// <summary>
/// Tekent werkbalken met een verloopachtergrond en een lichte rand, en knoppen met de
/// tag "frame" met een eigen verloop, rand en hoverstaat. Menu's, statusbalken en
/// uitklapvlakken gebruiken de standaardweergave.
/// </summary>
internal sealed class BarRenderer : ToolStripProfessionalRenderer
{
    private static readonly Color Top = Color.FromArgb(252, 253, 254);
    private static readonly Color Bottom = Color.FromArgb(222, 227, 235);
    private static readonly Color Edge = Color.FromArgb(190, 196, 206);

    public BarRenderer()
    {
        // Turns off the base renderer's rounded corners so the gradient and the rectangular frame
        // fill the strip up to its corners.
        RoundedEdges = false;
    }

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        if (e.ToolStrip is MenuStrip or StatusStrip or ToolStripDropDown)
        {
            base.OnRenderToolStripBackground(e);
            return;
        }

        var bounds = new Rectangle(Point.Empty, e.ToolStrip.Size);
        // LinearGradientBrush throws on an empty rectangle, so a strip with zero width or height
        // is left unpainted.
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return;

        using var brush = new LinearGradientBrush(bounds, Top, Bottom, LinearGradientMode.Vertical);
        e.Graphics.FillRectangle(brush, bounds);
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        if (e.ToolStrip is MenuStrip or StatusStrip or ToolStripDropDown)
        {
            base.OnRenderToolStripBorder(e);
            return;
        }

        using var pen = new Pen(Edge);
        // One is subtracted because DrawRectangle with a one-pixel pen covers width plus one
        // pixels; a 100 by 25 strip gets its frame on columns 0 and 99.
        var bounds = new Rectangle(0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        e.Graphics.DrawRectangle(pen, bounds);
    }

    protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
    {
        // A Tag that is not a string becomes null here and so also keeps the default look.
        if (e.Item.Tag as string != "frame")
        {
            base.OnRenderButtonBackground(e);
            return;
        }

        var bounds = new Rectangle(0, 0, e.Item.Width - 1, e.Item.Height - 1);
        bool active = e.Item.Selected || e.Item.Pressed;
        using var brush = new LinearGradientBrush(bounds,
            active ? Color.FromArgb(235, 245, 255) : Color.White,
            active ? Color.FromArgb(205, 228, 250) : Color.FromArgb(228, 231, 237),
            LinearGradientMode.Vertical);
        e.Graphics.FillRectangle(brush, bounds);
        using var pen = new Pen(active ? Color.FromArgb(0, 120, 215) : Color.FromArgb(130, 136, 148));
        e.Graphics.DrawRectangle(pen, bounds);
    }
}
