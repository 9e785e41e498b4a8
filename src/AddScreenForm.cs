namespace PixelShow;

/// <summary>
/// Een scherm toevoegen: een Funscreen of badge uit de laatste Bluetooth-scan (de lijst ververst
/// zich zolang de dialoog open is; wat al in PixelShow staat, ontbreekt), of de badge aan de
/// USB-kabel. Daarbij de eigen naam, automatisch verbinden en de hoogte van de badge.
/// </summary>
internal sealed class AddScreenForm : Form
{
    private readonly Func<IReadOnlyList<FoundInfo>> _source;
    private readonly HashSet<ulong> _known;
    private readonly RadioButton _funscreen = new() { Text = "Funscreen (Bluetooth)", AutoSize = true, Checked = true };
    private readonly RadioButton _bleBadge = new() { Text = "LED-badge (Bluetooth)", AutoSize = true };
    private readonly RadioButton _usbBadge = new() { Text = "LED-badge (USB-kabel)", AutoSize = true };
    private readonly Label _hint = Ui.Hint("", 500);
    private readonly ListView _list = new()
    {
        View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Size = new Size(500, 170),
    };
    private readonly Label _nameLabel = Ui.Lbl("Naam in PixelShow:");
    private readonly TextBox _name = new() { Width = 300 };
    private readonly Label _nameHint = Ui.Hint("De naam geldt alleen in PixelShow. Laat je hem leeg, dan wordt de naam van het apparaat gebruikt.", 500);
    private readonly ComboBox _height = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly FlowLayoutPanel _heightLine;
    private readonly CheckBox _auto = new() { Text = "Automatisch verbinden", AutoSize = true, Checked = true };
    private readonly Button _ok = Ui.DlgBtn("Toevoegen", DialogResult.OK, 324, 10);
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private bool _refreshing;

    public ulong Address => _usbBadge.Checked ? DisplayEntry.UsbBadgeAddress : Selected?.Address ?? 0;
    public ScreenKind Kind => _funscreen.Checked ? ScreenKind.Funscreen : ScreenKind.Badge;
    public BadgeTransport Transport => _usbBadge.Checked ? BadgeTransport.Usb : BadgeTransport.Ble;
    /// <summary>De Bluetooth-naam van het gekozen apparaat; null bij de USB-badge.</summary>
    public string? DeviceName => _usbBadge.Checked ? null : Selected?.Name;
    /// <summary>De eigen naam, of null als het vak leeg is.</summary>
    public string? CustomName => _name.Text.Trim() is { Length: > 0 } name ? name : null;
    public bool AutoConnect => _auto.Checked;
    public int BadgeHeight => _height.SelectedIndex == 1 ? 12 : 11;

    private FoundInfo? Selected => _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as FoundInfo : null;

    /// <param name="found">De apparaten uit de laatste scan; wordt elke seconde opnieuw gevraagd.</param>
    /// <param name="known">Adressen die al in PixelShow staan.</param>
    public AddScreenForm(Func<IReadOnlyList<FoundInfo>> found, IEnumerable<ulong> known)
    {
        _source = found;
        _known = known.ToHashSet();
        Ui.Dialog(this, "Scherm toevoegen", 540, 470);
        _list.Columns.Add("Naam", 190);
        _list.Columns.Add("Type", 100);
        _list.Columns.Add("Signaal", 70);
        _list.Columns.Add("Adres", 130);
        _height.Items.AddRange(Loc.Many("11 pixels hoog (44 × 11)", "12 pixels hoog (48 × 12)"));
        _height.SelectedIndex = 0;
        _heightLine = Ui.Line(Ui.Lbl("Schermhoogte:"), _height);
        var page = Ui.Page(
            Ui.Lbl("Wat voor scherm wil je toevoegen?"),
            Ui.Line(_funscreen, _bleBadge, _usbBadge),
            _hint, _list,
            Ui.Line(_nameLabel, _name), _nameHint, _heightLine, _auto);
        var cancel = Ui.DlgBtn("Annuleren", DialogResult.Cancel, 428, 10);
        var buttons = new Panel { Dock = DockStyle.Bottom, Height = 48 };
        buttons.Controls.AddRange([_ok, cancel]);
        AcceptButton = _ok; CancelButton = cancel;
        // The filling page goes in first, so the button strip docks to the bottom before it.
        Controls.AddRange([page, buttons]);

        foreach (var radio in new[] { _funscreen, _bleBadge, _usbBadge })
            radio.CheckedChanged += (_, _) => { if (radio.Checked) ShowKind(); };
        _list.SelectedIndexChanged += (_, _) =>
        {
            // A device that tells its type picks the matching choice; a refresh does not, so it
            // never undoes the user's own choice.
            if (!_refreshing && Selected?.Kind is { } kind)
                (kind == ScreenKind.Badge ? _bleBadge : _funscreen).Checked = true;
            UpdateOk();
        };
        _list.DoubleClick += (_, _) => { if (_ok.Enabled) DialogResult = DialogResult.OK; };
        _timer.Tick += (_, _) => RefreshList();
        Shown += (_, _) => _timer.Start();
        FormClosed += (_, _) => _timer.Dispose();
        RefreshList();
        ShowKind();
    }

    /// <summary>Vult de lijst opnieuw uit de scan en houdt het gekozen apparaat vast.</summary>
    private void RefreshList()
    {
        ulong? chosen = Selected?.Address;
        var found = _source().Where(f => !_known.Contains(f.Address))
                             .OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(f => f.Address);
        _refreshing = true;
        _list.BeginUpdate();
        try
        {
            _list.Items.Clear();
            foreach (var f in found)
            {
                string kind = f.Kind switch { ScreenKind.Funscreen => "Funscreen", ScreenKind.Badge => "LED-badge", _ => "onbekend" };
                var item = new ListViewItem([f.Name, Loc.T(kind), $"{f.Rssi} dBm", BleAddress.Format(f.Address)]) { Tag = f };
                _list.Items.Add(item);
                if (f.Address == chosen) item.Selected = true;
            }
        }
        finally
        {
            _list.EndUpdate();
            _refreshing = false;
        }
        UpdateOk();
    }

    private void ShowKind()
    {
        bool usb = _usbBadge.Checked;
        _hint.Text = usb
            ? _known.Contains(DisplayEntry.UsbBadgeAddress)
                ? "Er staat al een USB-badge in de lijst. PixelShow ondersteunt één USB-badge tegelijk."
                : "Sluit de badge met de USB-kabel aan op de pc. PixelShow herkent hem vanzelf (USB 0416:5020)."
            : _bleBadge.Checked
                ? "Gevonden Bluetooth-apparaten (die nog niet in de lijst staan). Kies de badge; zijn naam verschilt per fabrikant. PixelShow herkent het type aan de diensten die het apparaat zelf meldt."
                : "Gevonden Bluetooth-apparaten (die nog niet in de lijst staan). Zet het display aan en houd het in de buurt van de pc.";
        _list.Visible = !usb;
        _nameLabel.Text = Kind == ScreenKind.Badge ? "Naam van de badge:" : "Naam in PixelShow:";
        // Only a Funscreen falls back to the device's name; an unnamed badge is called LED-badge.
        _nameHint.Visible = Kind == ScreenKind.Funscreen;
        _heightLine.Visible = Kind == ScreenKind.Badge;
        UpdateOk();
    }

    private void UpdateOk()
        => _ok.Enabled = _usbBadge.Checked ? !_known.Contains(DisplayEntry.UsbBadgeAddress) : Selected != null;
}
