/*
 * Fills the owner-drawn list with displays first, then groups, and draws each row with an icon, a
 * status dot, a bold title and a subtitle. RebuildList restores the selection from an object or an
 * id string, falls back to the first row, and runs selection handling once after the rebuild.
 * DrawListItem works out a group's status from how many of its members are connected.
 * DisplayStateText supplies a standalone display's subtitle.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PixelShow;

internal sealed partial class MainForm
{
    private void RebuildList(object? select)
    {
        // _updatingList stays set for the whole rebuild and is cleared in finally, even on an
        // exception. Afterwards OnListSelectionChanged runs exactly once.
        _updatingList = true;
        _list.BeginUpdate();
        try
        {
            // An explicit select wins over the current selection. A string is matched as an id
            // against display Entry.Id and group Id, while an object must still be in the rebuilt
            // list. Anything unmatched falls back to the first row; an empty list selects nothing.
            var target = select ?? _list.SelectedItem;
            _list.Items.Clear();
            foreach (var c in _displays) _list.Items.Add(c);
            foreach (var g in _settings.Groups) _list.Items.Add(g);
            object? m = null;
            if (target is string key)
                m = _list.Items.Cast<object>().FirstOrDefault(o =>
                    o is DisplayContext c && c.Entry.Id == key || o is GroupEntry g && g.Id == key);
            else if (target != null && _list.Items.Contains(target)) m = target;
            m ??= _list.Items.Count > 0 ? _list.Items[0] : null;
            if (m != null) _list.SelectedItem = m;
        }
        finally { _list.EndUpdate(); _updatingList = false; }
        OnListSelectionChanged();
    }

    private void DrawListItem(object? sender, DrawItemEventArgs e)
    {
        // Guards against an index of -1 (empty list) and stale indices during a rebuild.
        if (e.Index < 0 || e.Index >= _list.Items.Count) return;
        var item = _list.Items[e.Index]!;
        var selected = (e.State & DrawItemState.Selected) != 0;
        var g = e.Graphics;
        var b = e.Bounds;
        var bg = selected ? SystemColors.Highlight : SystemColors.Window;
        var textColor = selected ? SystemColors.HighlightText : SystemColors.WindowText;
        var subColor = selected ? SystemColors.HighlightText : SystemColors.GrayText;
        using (var bgBrush = new SolidBrush(bg))
            g.FillRectangle(bgBrush, b);

        string title, sub;
        Color dot = Color.Gray;
        bool group = false;
        if (item is DisplayContext c)
        {
            title = c.Title;
            sub = c.InActiveGroup ? "Onderdeel van groep " + c.Group.Name : DisplayStateText(c);
            dot = c.State switch
            {
                LinkState.Connecting => Color.Orange,
                LinkState.On => Color.FromArgb(46, 170, 70),
                _ => Color.FromArgb(150, 150, 150)
            };
        }
        else if (item is GroupEntry grp)
        {
            group = true;
            title = grp.Name;
            var members = GroupContexts(grp);
            var online = members.Count(m => m.IsConnected);
            sub = $"Groep · {ShapeText(grp)} · {online} van {members.Count} verbonden";
            // The group dot is green only when every member is connected, orange when some are,
            // and gray otherwise. For example, 2 of 3 connected gives orange, and an empty group
            // (0 of 0) gives gray.
            dot = members.Count > 0 && online == members.Count ? Color.FromArgb(46, 170, 70)
                : online > 0 ? Color.Orange : Color.FromArgb(150, 150, 150);
        }
        else return;

        g.SmoothingMode = SmoothingMode.AntiAlias;
        var cy = b.Y + b.Height / 2;
        // With the glyph font, a monitor or grid glyph is drawn with a small status dot on its
        // lower right. The dot's outline in the background color cuts a ring that separates it
        // from the glyph.
        if (_listIconFont != null)
        {
            var iconRect = new Rectangle(b.X + 4, cy - 15, 30, 30);
            System.Windows.Forms.TextRenderer.DrawText(g, group ? Icons.GridGlyph : Icons.MonitorGlyph, _listIconFont, iconRect,
                selected ? Color.White : Color.FromArgb(70, 80, 100),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            var sr = new Rectangle(b.X + 24, cy + 3, 11, 11);
            using var db = new SolidBrush(dot);
            using var bd = new Pen(bg, 2f);
            g.FillEllipse(db, sr);
            g.DrawEllipse(bd, sr);
        }
        else
        {
            // Without the glyph font, a group is drawn as a 2x2 grid of 7 px squares at an 8 px
            // pitch, and a display as a 12 px outlined circle.
            if (group)
            {
                using var gb = new SolidBrush(dot);
                for (int row = 0; row < 2; row++)
                    for (int col = 0; col < 2; col++)
                        g.FillRectangle(gb, b.X + 12 + col * 8, cy - 8 + row * 8, 7, 7);
            }
            else
            {
                using var db = new SolidBrush(dot);
                g.FillEllipse(db, b.X + 12, cy - 6, 12, 12);
                using var p = new Pen(selected ? Color.White : Color.FromArgb(110, 110, 110));
                g.DrawEllipse(p, b.X + 12, cy - 6, 12, 12);
            }
        }

        // Text starts 36 px in, past the icon. Long titles and subtitles end in an ellipsis
        // instead of wrapping.
        var textX = b.X + 36;
        const TextFormatFlags listFlags =
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix;
        System.Windows.Forms.TextRenderer.DrawText(g, title, _listBold, new Rectangle(textX, b.Y + 4, b.Width - textX - 8, 20),
            textColor, listFlags);
        System.Windows.Forms.TextRenderer.DrawText(g, Loc.T(sub), _list.Font, new Rectangle(textX, b.Y + 24, b.Width - textX - 8, 18),
            subColor, listFlags);

        // A bottom rule separates each row from the next.
        using var line = new Pen(SystemColors.ControlLight);
        g.DrawLine(line, b.X, b.Bottom - 1, b.Right, b.Bottom - 1);
    }

    /// <summary>
    /// Every state other than Connecting and On falls to the last branch. There, a manual
    /// disconnect takes priority, then USB presence for USB entries, or radio range for the others.
    /// </summary>
    private static string DisplayStateText(DisplayContext c) => c.State switch
    {
        LinkState.Connecting => "Verbinden...",
        LinkState.On => "Verbonden · " + c.SizeText,
        _ => c.ManualOff ? "Verbroken"
            : c.Entry.IsUsb ? (c.UsbPresent ? "Aangesloten, niet verbonden" : "Niet aangesloten")
            : (c.InRange ? "In bereik, niet verbonden" : "Niet in bereik")
    };
}
