using System.Drawing;
using System.Windows.Forms;

namespace PixelShow;

// The changelog, shown in a window with a fixed size (built here, not in the designer, like the
// update dialog).
internal sealed class ChangelogForm : Form
{
    private readonly TextBox _box;
    public ChangelogForm(string text)
    {
        Ui.Dialog(this, "Changelog", 640, 460);
        _box = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Font = new Font("Consolas", 9.5f), Location = new Point(10, 10), Size = new Size(620, 400),
            Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"),
        };
        var ok = Ui.DlgBtn("Sluiten", DialogResult.Cancel, 534, 420);
        CancelButton = ok;
        Controls.AddRange(new Control[] { _box, ok });
        // Without this, a TextBox that gets focus selects all of its text.
        Shown += (_, _) => _box.Select(0, 0);   // do not preselect the text
    }
}
