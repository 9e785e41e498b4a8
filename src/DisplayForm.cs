/*
 * Dialog that shows a saved display's device name and Bluetooth address read-only, and lets the
 * user edit a name used only inside PixelShow plus the auto-connect flag. The form does not change
 * the entry: the caller reads CustomName and AutoConnect after the dialog closes with OK and
 * stores them itself.
 */
namespace PixelShow;

/// <summary>Naam in PixelShow en automatisch verbinden van een opgeslagen display.</summary>
internal sealed class DisplayForm : Form
{
    private readonly TextBox _name;
    private readonly CheckBox _auto;

    /// <summary>De eigen naam, of null als het vak leeg is (dan geldt de naam van het apparaat).</summary>
    public string? CustomName => _name.Text.Trim() is { Length: > 0 } name ? name : null;
    public bool AutoConnect => _auto.Checked;

    /// <summary>
    /// Copies the entry's values into the controls once; later edits live only in the text box and
    /// check box until the caller reads them.
    /// </summary>
    public DisplayForm(DisplayEntry entry)
    {
        Ui.Dialog(this, "Display wijzigen", 440, 214);
        var device = new Label { Text = "Apparaat:", AutoSize = true, Location = new Point(12, 14) };
        // UseMnemonic is off so an ampersand in the device's own name is shown literally instead
        // of being turned into an access-key underline.
        var deviceName = new Label
        {
            Text = string.IsNullOrWhiteSpace(entry.DeviceName) ? "(naam nog onbekend)" : entry.DeviceName!.Trim(),
            AutoSize = true, UseMnemonic = false, Location = new Point(150, 14),
        };
        var address = new Label { Text = "Bluetooth-adres:", AutoSize = true, Location = new Point(12, 38) };
        var addressText = new Label { Text = BleAddress.Format(entry.Address), AutoSize = true, Location = new Point(150, 38) };
        var nameLabel = new Label { Text = "Naam in PixelShow:", AutoSize = true, Location = new Point(12, 68) };
        // A null custom name shows as an empty box; an empty or all-space box reads back as null
        // through CustomName, so the device name applies again.
        _name = new TextBox { Text = entry.CustomName ?? "", Location = new Point(150, 65), Width = 278 };
        var hint = Ui.Hint("De naam geldt alleen in PixelShow. Laat je hem leeg, dan wordt de naam van het apparaat gebruikt.", 416);
        hint.Location = new Point(12, 94);
        _auto = new CheckBox { Text = "Automatisch verbinden", AutoSize = true, Checked = entry.AutoConnect, Location = new Point(12, 136) };
        var ok = Ui.DlgBtn("OK", DialogResult.OK, 228, 174);
        var cancel = Ui.DlgBtn("Annuleren", DialogResult.Cancel, 332, 174);
        AcceptButton = ok; CancelButton = cancel;
        Controls.AddRange([device, deviceName, address, addressText, nameLabel, _name, hint, _auto, ok, cancel]);
    }
}
