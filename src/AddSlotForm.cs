namespace PixelShow;

/// <summary>Een slot dat al in het display staat in de lijst zetten: nummer en naam.</summary>
internal sealed class AddSlotForm : Form
{
    private readonly NumericUpDown _slot;
    private readonly TextBox _name;

    public int Slot => (int)_slot.Value;

    /// <summary>De ingevulde naam; leeg wordt "Slot n".</summary>
    public string SlotName => _name.Text.Trim() is { Length: > 0 } name ? name : $"Slot {Slot}";

    /// <param name="slot">Het voorgestelde slotnummer (het eerste vrije).</param>
    public AddSlotForm(int slot)
    {
        Ui.Dialog(this, "Slot toevoegen", 400, 176);
        var note = Ui.Note("Voeg een slot toe dat al in het display staat, zodat je het kunt afspelen. PixelShow heeft daar geen kopie van.", 376);
        note.Location = new Point(9, 10);
        var slotLabel = new Label { Text = "Slotnummer:", AutoSize = true, Location = new Point(12, 66) };
        _slot = new NumericUpDown
        {
            Minimum = 1, Maximum = DisplaySlots.Count, Value = Math.Clamp(slot, 1, DisplaySlots.Count),
            Location = new Point(130, 63), Width = 60,
        };
        var nameLabel = new Label { Text = "Naam:", AutoSize = true, Location = new Point(12, 100) };
        _name = new TextBox { Location = new Point(130, 97), Width = 258 };
        var ok = Ui.DlgBtn("Toevoegen", DialogResult.OK, 188, 136);
        var cancel = Ui.DlgBtn("Annuleren", DialogResult.Cancel, 292, 136);
        AcceptButton = ok; CancelButton = cancel;
        Controls.AddRange([note, slotLabel, _slot, nameLabel, _name, ok, cancel]);
    }
}
