namespace PixelShow;

/// <summary>
/// Vraagt één naam. De naam telt zonder spaties eromheen; zolang hij leeg is, kan de
/// OK-knop niet.
/// </summary>
internal sealed class PromptForm : Form
{
    private readonly TextBox _box;

    /// <summary>De ingevulde naam zonder spaties eromheen.</summary>
    public string Value => _box.Text.Trim();

    public PromptForm(string title, string label, string initial, string okText)
    {
        Ui.Dialog(this, title, 360, 118);
        var caption = new Label { Text = label, AutoSize = true, Location = new Point(12, 14) };
        _box = new TextBox { Text = initial, Location = new Point(12, 38), Width = 336 };
        var ok = Ui.DlgBtn(okText, DialogResult.OK, 148, 78);
        var cancel = Ui.DlgBtn("Annuleren", DialogResult.Cancel, 252, 78);
        AcceptButton = ok; CancelButton = cancel;
        // A blank name is no name: the callers treat it as no choice, so OK is not offered.
        ok.Enabled = Value.Length > 0;
        _box.TextChanged += (_, _) => ok.Enabled = Value.Length > 0;
        Controls.AddRange([caption, _box, ok, cancel]);
    }
}
