/*
 * Edits a working copy of the badge's custom icons in a dialog. The list box selects an icon, and
 * its name and pixels are loaded into the name box and the grid editor. Changes in either of those
 * are written straight back into that icon. New icons start empty or from a built-in sample, and
 * they always get a name that is not yet taken. The _loading flag mutes the change handlers while
 * the code itself fills the list, name box or grid, so those updates are not taken for user edits.
 * On closing with OK, Normalize fixes every icon before the caller reads Result.
 */
namespace PixelShow;

/// <summary>Beheer van de eigen tekens: lijst, naamregel, het 11×11-raster en knoppen om een teken
/// te vullen uit een voorbeeld.</summary>
sealed class BadgeIconForm : Form
{
    readonly List<BadgeIcon> _icons;
    readonly ListBox _list = new() { IntegralHeight = false };
    readonly TextBox _name = new() { Width = 240 };
    readonly BadgeGridEditor _grid = new();
    readonly ComboBox _from = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    readonly Button _new = new() { Text = "Nieuw", AutoSize = false, Size = new Size(96, 28), UseVisualStyleBackColor = true };
    readonly Button _delete = new() { Text = "Verwijderen", AutoSize = false, Size = new Size(96, 28), UseVisualStyleBackColor = true };
    readonly Button _clear = new() { Text = "Wissen", AutoSize = false, Size = new Size(96, 28), UseVisualStyleBackColor = true };
    readonly Button _invert = new() { Text = "Omkeren", AutoSize = false, Size = new Size(96, 28), UseVisualStyleBackColor = true };
    readonly Label _usage = new() { AutoSize = true, MaximumSize = new Size(290, 0) };
    bool _loading;

    /// <summary>De tekenlijst na bewerken met OK; de aanroeper kopieert hem terug naar de instelling.</summary>
    public List<BadgeIcon> Result => _icons;

    public BadgeIconForm(IEnumerable<BadgeIcon> current)
    {
        // Each icon is copied with its rows array cloned, so edits here stay out of the caller's
        // objects until Result is copied back.
        _icons = current.Select(i => new BadgeIcon { Name = i.Name, Rows = (string[])i.Rows.Clone() }).ToList();
        Ui.Dialog(this, "Eigen tekens voor de badge", 580, 510);
        var title = new Label { Text = "Eigen tekens:", AutoSize = true, Location = new Point(16, 14) };
        _list.Location = new Point(16, 36); _list.Size = new Size(210, 250);
        _new.Location = new Point(16, 296);
        _delete.Location = new Point(122, 296);
        var sampleLabel = new Label { Text = "Nieuw teken uit een voorbeeld:", AutoSize = true, Location = new Point(16, 340) };
        _from.Location = new Point(16, 362);
        _from.Items.Add(Loc.T("(kies een voorbeeld)"));
        // Only samples that have an icon are offered, and index 0 is a placeholder, so combo index
        // k maps to entry k-1 of the same filtered list that the handler below rebuilds.
        foreach (string n in BadgeSamples.Names.Where(n => BadgeSamples.GetIcon(n) != null))
            _from.Items.Add(Loc.T(n));
        _from.SelectedIndex = 0;
        var nameLabel = new Label { Text = "Naam:", AutoSize = true, Location = new Point(250, 14) };
        _name.Location = new Point(310, 10);
        _grid.Location = new Point(250, 48);
        _clear.Location = new Point(250, 326);
        _invert.Location = new Point(356, 326);
        _usage.Location = new Point(250, 366);
        _usage.MaximumSize = new Size(310, 0);
        _usage.Text = "Klik of sleep op de punten om ze aan of uit te zetten (rechtermuisknop zet uit). In een bericht zet je het teken tussen blokhaken, bijvoorbeeld [naam].";
        var ok = Ui.DlgBtn("OK", DialogResult.OK, 360, 468, 96);
        var cancel = Ui.DlgBtn("Annuleren", DialogResult.Cancel, 464, 468, 96);
        AcceptButton = ok; CancelButton = cancel;
        Controls.AddRange(new Control[] { title, _list, _new, _delete, sampleLabel, _from, nameLabel, _name, _grid, _clear, _invert, _usage, ok, cancel });

        // RefreshList ends by calling LoadSelected, so the first icon is already in the name box
        // and grid when the dialog opens.
        RefreshList(_icons.Count > 0 ? 0 : -1);
        _list.SelectedIndexChanged += (_, _) => LoadSelected();
        _new.Click += (_, _) => AddIcon("Teken", null);
        _delete.Click += (_, _) => DeleteSelected();
        _clear.Click += (_, _) => _grid.Clear();
        _invert.Click += (_, _) => _grid.Invert();
        _from.SelectedIndexChanged += (_, _) =>
        {
            if (_from.SelectedIndex <= 0) return;
            string sample = BadgeSamples.Names.Where(n => BadgeSamples.GetIcon(n) != null).ToList()[_from.SelectedIndex - 1];
            AddIcon(sample, BadgeSamples.GetIcon(sample));
            // Going back to the placeholder lets the same sample be picked again; the handler
            // fires once more but returns at the index check.
            _from.SelectedIndex = 0;
        };
        _name.TextChanged += (_, _) =>
        {
            if (_loading || Selected is not { } icon) return;
            // Blokhaken hebben een betekenis in het bericht ([naam]); daarom niet in de naam toestaan.
            icon.Name = _name.Text.Replace("[", "").Replace("]", "");
            int i = _list.SelectedIndex;
            // If replacing the list item raises SelectedIndexChanged, the flag makes LoadSelected
            // return early instead of reloading the name box that is being typed in.
            _loading = true;
            try { _list.Items[i] = icon.Name.Length == 0 ? Loc.T("(naam ontbreekt)") : icon.Name; }
            finally { _loading = false; }
        };
        // While LoadSelected fills the grid, the flag stops the loaded pixels from being written
        // back into the icon.
        _grid.PixelsChanged += (_, _) => { if (!_loading && Selected is { } icon) icon.SetPixels(_grid.Get()); };
        // On Cancel the working copy is simply discarded, so names are only cleaned up when they
        // will be used.
        FormClosing += (_, e) => { if (DialogResult == DialogResult.OK) Normalize(); };
        UpdateButtons();
    }

    /// <summary>
    /// The index is checked against both bounds because the list box reports -1 when nothing is
    /// selected.
    /// </summary>
    BadgeIcon? Selected => _list.SelectedIndex >= 0 && _list.SelectedIndex < _icons.Count ? _icons[_list.SelectedIndex] : null;

    void RefreshList(int select)
    {
        // The flag holds while the items are cleared and the new selection is set, so those events
        // do not reach LoadSelected, which then runs once after the finally block.
        _loading = true;
        try
        {
            _list.Items.Clear();
            foreach (var icon in _icons)
                _list.Items.Add(icon.Name.Length == 0 ? Loc.T("(naam ontbreekt)") : icon.Name);
            if (select >= 0 && select < _list.Items.Count) _list.SelectedIndex = select;
        }
        finally { _loading = false; }
        LoadSelected();
    }

    void LoadSelected()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            if (Selected is { } icon)
            {
                _name.Text = icon.Name;
                _grid.Load(icon.ToPixels());
            }
            else
            {
                _name.Text = "";
                // With nothing selected the grid shows an empty square of BadgeIcon.Size by
                // BadgeIcon.Size, and UpdateButtons then disables it.
                _grid.Load(new bool[BadgeIcon.Size, BadgeIcon.Size]);
            }
        }
        finally { _loading = false; }
        UpdateButtons();
    }

    void UpdateButtons()
    {
        bool has = Selected != null;
        _name.Enabled = has; _grid.Enabled = has; _delete.Enabled = has; _clear.Enabled = has; _invert.Enabled = has;
    }

    /// <summary>Duidelijke naam die nog niet gebruikt wordt (ook niet door een ingebakken teken).</summary>
    string UniqueName(string wanted)
    {
        // Sample names count as taken, compared without case. For example, wanted "X" with "X" and
        // "x 2" taken gives "X 3".
        var taken = BadgeSamples.Names.Concat(_icons.Select(i => i.Name))
                                      .ToHashSet(StringComparer.OrdinalIgnoreCase);
        string name = wanted;
        int n = 2;
        while (taken.Contains(name)) { name = $"{wanted} {n}"; n++; }
        return name;
    }

    void AddIcon(string baseName, bool[,]? px)
    {
        // The New button keeps "Teken", while a sample name gets " eigen" appended so it never
        // equals the built-in name.
        var icon = new BadgeIcon { Name = UniqueName(baseName == "Teken" ? "Teken" : baseName + " eigen") };
        if (px != null) icon.SetPixels(px);
        _icons.Add(icon);
        RefreshList(_icons.Count - 1);
        _name.Focus();
        _name.SelectAll();
    }

    void DeleteSelected()
    {
        int i = _list.SelectedIndex;
        if (i < 0 || i >= _icons.Count) return;
        _icons.RemoveAt(i);
        // Selects the icon that moved into the removed slot, or the new last one; deleting the
        // only icon gives -1, which leaves nothing selected.
        RefreshList(Math.Min(i, _icons.Count - 1));
    }

    /// <summary>Bij OK: afmetingen vastzetten, lege namen vullen en alle namen uniek maken.</summary>
    void Normalize()
    {
        // Names are claimed in list order, so of two icons named "Abc" (when that is no sample
        // name) the first keeps it and the second becomes "Abc 2"; an empty name becomes "Teken",
        // or "Teken 2" if that is taken.
        var taken = new HashSet<string>(BadgeSamples.Names, StringComparer.OrdinalIgnoreCase);
        foreach (var icon in _icons)
        {
            icon.Clamp();
            string baseName = icon.Name.Length == 0 ? "Teken" : icon.Name;
            string name = baseName; int n = 2;
            while (taken.Contains(name)) { name = $"{baseName} {n}"; n++; }
            icon.Name = name;
            taken.Add(name);
        }
    }
}
