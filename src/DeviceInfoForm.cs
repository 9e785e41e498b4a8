/*
 * Shows label/value pairs in a two-column list inside a dialog and copies them to the clipboard as
 * tab-separated lines. The copy button and Ctrl+C both call Copy, which takes the selected rows
 * or, when none are selected, every row. The button caption follows the selection so it names what
 * will be copied.
 */
namespace PixelShow;

/// <summary>Een tabel eigenschap/waarde die je kunt kopiëren (geselecteerde regels of alles).</summary>
internal sealed class DeviceInfoForm : Form
{
    private readonly ListView _list = new()
    {
        View = View.Details, FullRowSelect = true, MultiSelect = true, HideSelection = false,
        Location = new Point(12, 12), Size = new Size(536, 250),
    };

    public DeviceInfoForm(string title, IReadOnlyList<(string Label, string Value)> rows)
    {
        Ui.Dialog(this, title, 560, 352);
        _list.Columns.Add("Eigenschap", 200);
        _list.Columns.Add("Waarde", 312);
        foreach (var (label, value) in rows)
            _list.Items.Add(new ListViewItem([label, value]));
        var hint = Ui.Hint("Selecteer één of meer regels (Ctrl of Shift) en kopieer ze; zonder selectie kopieert de knop alles.", 536);
        hint.Location = new Point(9, 266);
        var copy = new Button { Text = "Alles kopiëren", AutoSize = true, Location = new Point(12, 312), UseVisualStyleBackColor = true };
        var close = Ui.DlgBtn("Sluiten", DialogResult.Cancel, 452, 312);
        CancelButton = close;
        copy.Click += (_, _) => Copy();
        // Runs on every selection change, so the caption always says whether Copy will take the
        // selection or everything.
        _list.SelectedIndexChanged += (_, _) => copy.Text = _list.SelectedItems.Count > 0 ? "Selectie kopiëren" : "Alles kopiëren";
        _list.KeyDown += (_, e) => { if (e.Control && e.KeyCode == Keys.C) Copy(); };
        Controls.AddRange([_list, hint, copy, close]);
    }

    /// <summary>De gekozen regels (of alle) als "eigenschap TAB waarde" per regel.</summary>
    private void Copy()
    {
        // Without a selection every row is copied, so an empty table gives an empty string here.
        var items = _list.SelectedItems.Count > 0 ? _list.SelectedItems.Cast<ListViewItem>() : _list.Items.Cast<ListViewItem>();
        var text = string.Join(Environment.NewLine, items.Select(i => i.SubItems[0].Text + "\t" + i.SubItems[1].Text));
        // Clipboard.SetText rejects an empty string, so nothing is copied when the table has no
        // rows.
        if (text.Length > 0) Clipboard.SetText(text);
    }
}
