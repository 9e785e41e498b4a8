/*
 * Builds and drives the two badge pages of the main window: a list of message slots with an editor
 * for the selected one, and settings for the whole badge. LoadBadgeControls and LoadBadgeSlot fill
 * the controls from the selected entry with _bdLoading set, so the handlers wired in
 * WireBadgeEvents ignore those updates. User edits go through EditBadgeSlot or EditBadge, which
 * change the entry, save the settings and redraw the preview. The preview decodes the packet
 * BadgeProtocol.Build makes for the selected slot alone into a red-on-black bitmap.
 */
namespace PixelShow;

// De badge-pagina's: de 8 berichten (tekst, afbeelding of voorbeeld, effect, snelheid, knipperen,
// looplicht, omkeren) en de instellingen (naam, hoogte, helderheid, lettertype). Het voorbeeld laat
// zien wat BadgeProtocol.Build van het gekozen bericht maakt.
internal sealed partial class MainForm
{
    /// <summary>
    /// The list position is the slot's Mode value; LoadBadgeSlot clamps Mode to this range, and the
    /// preview treats Mode 4 and up, starting at the standing effect, as not scrolling.
    /// </summary>
    private static readonly string[] BadgeModes =
    [
        "Scrollen naar links", "Scrollen naar rechts", "Scrollen omhoog", "Scrollen omlaag", "Stilstaand",
        "Animatie", "Neerdalen", "Gordijn", "Laser",
    ];

    /// <summary>
    /// Clicking only selects a slot for editing; the check box itself still toggles and is handled
    /// through ItemCheck.
    /// </summary>
    private readonly CheckedListBox _bdList = new() { Width = 600, Height = 150, IntegralHeight = false, CheckOnClick = false };
    private readonly ComboBox _bdKind = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
    private readonly TextBox _bdText = new() { Width = 420 };
    private readonly ComboBox _bdIcon = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly ComboBox _bdSample = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly Label _bdFile = new() { AutoSize = true, Margin = new Padding(6, 7, 0, 0) };
    private readonly ComboBox _bdMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
    private readonly NumericUpDown _bdSpeed = new() { Minimum = 1, Maximum = 8, Value = 4, Width = 45 };
    private readonly CheckBox _bdBlink = new() { Text = "Knipperen", AutoSize = true };
    private readonly CheckBox _bdAnts = new() { Text = "Marquee (rand met looplicht)", AutoSize = true };
    private readonly CheckBox _bdInvert = new() { Text = "Omkeren (donker op rood)", AutoSize = true };
    private readonly FlowLayoutPanel _bdTextLine = new() { AutoSize = true, WrapContents = false };
    private readonly FlowLayoutPanel _bdImageLine = new() { AutoSize = true, WrapContents = false };
    private readonly TextBox _bdName = new() { Width = 260 };
    private readonly Label _bdLink = new() { AutoSize = true, Margin = new Padding(0, 7, 0, 0) };
    private readonly ComboBox _bdHeight = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly ComboBox _bdBright = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
    private readonly ComboBox _bdFont = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly NumericUpDown _bdFontPx = new() { Minimum = 6, Maximum = 16, Value = 10, Width = 45 };
    private readonly CheckBox _bdBold = new() { Text = "Vet", AutoSize = true };
    private readonly Button _bdSend = new() { Text = "Naar badge sturen", AutoSize = true, Enabled = false };
    /// <summary>
    /// Bitmaps currently shown by the badge preview; UpdateBadgePreview replaces the list and
    /// disposes the previous one.
    /// </summary>
    private List<Bitmap> _bdFrames = new();

    /// <summary>
    /// The selected slot, but only when a badge entry is selected and the list index is 0 to 7;
    /// otherwise null, which makes every slot editor do nothing.
    /// </summary>
    private BadgeSlot? SelectedBadgeSlot =>
        _selCtx is { Entry.IsBadge: true } c && _bdList.SelectedIndex is >= 0 and < 8 ? c.Entry.BadgeSlots[_bdList.SelectedIndex] : null;

    private void BuildBadgePages()
    {
        // Index 0 is text and 1 is an image, matching IsImage at 468 and 571.
        _bdKind.Items.AddRange(Loc.Many("Tekst", "Afbeelding"));
        _bdMode.Items.AddRange(Loc.Many(BadgeModes));
        // Index 0 means 11 rows and 1 means 12, both when saving at 495 and when loading at 553.
        _bdHeight.Items.AddRange(Loc.Many("11 pixels hoog (44 × 11)", "12 pixels hoog (48 × 12)"));
        // Index i stands for (i + 1) × 25 percent brightness, e.g. index 2 is 75.
        _bdBright.Items.AddRange(["25 %", "50 %", "75 %", "100 %"]);
        // Entry 0 is the built-in pixel font, stored as an empty BadgeFont; system font families
        // follow by name.
        _bdFont.Items.Add(Loc.T("Pixelfont 5 × 7 (scherp)"));
        foreach (var ff in FontFamily.Families) _bdFont.Items.Add(ff.Name);
        FillBadgeIconChoices();
        _bdTextLine.Controls.AddRange([Ui.Lbl("Tekst:"), _bdText]);
        _bdImageLine.Controls.AddRange([Ui.Lbl("Voorbeeld:"), _bdSample, Ui.Btn("Kiezen...", PickBadgeImage), _bdFile]);

        var list = Ui.Card("De 8 berichten van de badge",
            _bdList,
            Ui.Hint("Alle berichten met een vinkje worden na het sturen achter elkaar afgespeeld. Kies een bericht om het hieronder te bewerken."));
        var message = Ui.Card("Gekozen bericht",
            Ui.Line(Ui.Lbl("Soort:"), _bdKind),
            _bdTextLine,
            Ui.Line(Ui.Lbl("Pictogram:"), _bdIcon, Ui.Btn("Eigen tekens...", EditBadgeIcons)),
            Ui.Hint("Een pictogram staat in de tekst tussen blokhaken, bijvoorbeeld [Hart]. Kies er een om het op de plek van de cursor in te voegen."),
            _bdImageLine,
            Ui.Line(Ui.Lbl("Effect:"), _bdMode, Ui.Lbl("Snelheid (1-8):", 12), _bdSpeed),
            Ui.Line(_bdBlink, _bdAnts, _bdInvert));
        _pgBadgeMsgs.Controls.Add(Ui.Page(list, message));

        var settings = Ui.Card("Badge in PixelShow",
            Ui.Line(Ui.Lbl("Naam:"), _bdName),
            Ui.Line(Ui.Lbl("Aansluiting:"), _bdLink),
            Ui.Line(Ui.Lbl("Schermhoogte:"), _bdHeight),
            Ui.Line(Ui.Lbl("Helderheid:"), _bdBright),
            Ui.Line(Ui.Lbl("Lettertype:"), _bdFont, Ui.Lbl("Grootte (px):", 8), _bdFontPx, _bdBold),
            Ui.Hint("Helderheid en lettertype gelden bij het volgende sturen: de badge krijgt ze samen met de berichten. Kies bij een systeemlettertype een grootte van ongeveer 9 tot 11 pixels."));
        _pgBadgeSet.Controls.Add(Ui.Page(settings));
        foreach (var tp in new[] { _pgBadgeMsgs, _pgBadgeSet })
        {
            tp.UseVisualStyleBackColor = false;
            tp.BackColor = SystemColors.Control;
        }
    }

    /// <summary>
    /// Both combos start with a placeholder at index 0, so real choices begin at 1, which the
    /// handlers test with &gt; 0 and &lt;= 0. Rebuilt from LoadBadgeSlot so newly edited custom
    /// signs appear.
    /// </summary>
    private void FillBadgeIconChoices()
    {
        _bdIcon.Items.Clear();
        _bdIcon.Items.Add(Loc.T("(pictogram invoegen...)"));
        foreach (var n in BadgeSamples.InlineNames) _bdIcon.Items.Add(n);
        _bdIcon.SelectedIndex = 0;
        _bdSample.Items.Clear();
        _bdSample.Items.Add(Loc.T("(geen)"));
        foreach (var n in BadgeSamples.Names.Concat(BadgeSamples.Custom.Select(c => c.Name))) _bdSample.Items.Add(n);
    }

    private void WireBadgeEvents()
    {
        _bdList.SelectedIndexChanged += (_, _) => { if (!_bdLoading) LoadBadgeSlot(); };
        _bdList.ItemCheck += (_, e) =>
        {
            if (_bdLoading || _selCtx is not { Entry.IsBadge: true } c) return;
            // ItemCheck fires before the item's state changes, so the new state comes from
            // e.NewValue.
            c.Entry.BadgeSlots[e.Index].Enabled = e.NewValue == CheckState.Checked;
            BadgeChanged();
        };
        _bdKind.SelectedIndexChanged += (_, _) => EditBadgeSlot(s => s.IsImage = _bdKind.SelectedIndex == 1);
        _bdText.TextChanged += (_, _) => EditBadgeSlot(s => s.Text = _bdText.Text);
        _bdSample.SelectedIndexChanged += (_, _) =>
            EditBadgeSlot(s => s.SampleName = _bdSample.SelectedIndex > 0 ? (string)_bdSample.SelectedItem! : "");
        // Max guards against -1 when no effect is selected.
        _bdMode.SelectedIndexChanged += (_, _) => EditBadgeSlot(s => s.Mode = Math.Max(0, _bdMode.SelectedIndex));
        _bdSpeed.ValueChanged += (_, _) => EditBadgeSlot(s => s.Speed = (int)_bdSpeed.Value);
        _bdBlink.CheckedChanged += (_, _) => EditBadgeSlot(s => s.Blink = _bdBlink.Checked);
        _bdAnts.CheckedChanged += (_, _) => EditBadgeSlot(s => s.Ants = _bdAnts.Checked);
        _bdInvert.CheckedChanged += (_, _) => EditBadgeSlot(s => s.Invert = _bdInvert.Checked);
        // SelectionChangeCommitted fires only on a user choice, so resetting the combo to its
        // placeholder below does not insert a second time.
        _bdIcon.SelectionChangeCommitted += (_, _) =>
        {
            if (_bdIcon.SelectedIndex <= 0) return;
            var insert = "[" + _bdIcon.SelectedItem + "]";
            int at = _bdText.SelectionStart;
            // Replaces the selected text with the bracketed name: "Hi you" with "you" selected and
            // Hart chosen becomes "Hi [Hart]". Setting Text fires TextChanged, which stores the
            // new text in the slot.
            _bdText.Text = _bdText.Text.Remove(at, _bdText.SelectionLength).Insert(at, insert);
            _bdText.SelectionStart = at + insert.Length;
            _bdIcon.SelectedIndex = 0;
            _bdText.Focus();
        };
        _bdName.TextChanged += (_, _) =>
        {
            if (_bdLoading || _selCtx is not { Entry.IsBadge: true } c) return;
            // Stored trimmed, so an empty box leaves an empty name rather than null; the device
            // list and header are redrawn to show it.
            c.Entry.CustomName = _bdName.Text.Trim();
            _settings.Save();
            _list.Invalidate();
            UpdateHeader();
        };
        _bdHeight.SelectedIndexChanged += (_, _) => EditBadge(e => e.BadgeHeight = _bdHeight.SelectedIndex == 1 ? 12 : 11);
        _bdBright.SelectedIndexChanged += (_, _) => EditBadge(e => e.BadgeBrightness = (_bdBright.SelectedIndex + 1) * 25);
        _bdFont.SelectedIndexChanged += (_, _) => EditBadge(e => e.BadgeFont = _bdFont.SelectedIndex > 0 ? (string)_bdFont.SelectedItem! : "");
        _bdFontPx.ValueChanged += (_, _) => EditBadge(e => e.BadgeFontPx = (int)_bdFontPx.Value);
        _bdBold.CheckedChanged += (_, _) => EditBadge(e => e.BadgeBold = _bdBold.Checked);
        _bdSend.Click += (_, _) =>
        {
            if (_selCtx is { Entry.IsBadge: true } c) RunUi(() => BusyAsync(() => SendBadgeAsync(c)));
        };
    }

    /// <summary>
    /// Applies a change to the selected slot, then rewrites its caption in the list with _bdLoading
    /// set so the list's own selection and check handlers do not reload or change slots while the
    /// item is replaced.
    /// </summary>
    private void EditBadgeSlot(Action<BadgeSlot> change)
    {
        if (_bdLoading || SelectedBadgeSlot is not { } slot) return;
        change(slot);
        UpdateBadgeKind();
        _bdLoading = true;
        try
        {
            _bdList.Items[_bdList.SelectedIndex] = BadgeSlotText(slot);
            // Replacing an item moves the check marks under Mono; they are set again from the slots.
            var slots = _selCtx!.Entry.BadgeSlots;
            for (int i = 0; i < slots.Count; i++) _bdList.SetItemChecked(i, slots[i].Enabled);
        }
        finally { _bdLoading = false; }
        BadgeChanged();
    }

    /// <summary>
    /// After the change, ClampBadge keeps the entry's badge values in range and the context takes
    /// over the resulting width and height, so the rest of the window works with the new screen
    /// size.
    /// </summary>
    private void EditBadge(Action<DisplayEntry> change)
    {
        if (_bdLoading || _selCtx is not { Entry.IsBadge: true } c) return;
        change(c.Entry);
        c.Entry.ClampBadge();
        c.Width = c.Entry.BadgeWidth;
        c.Height = c.Entry.BadgeHeight;
        BadgeChanged();
        UpdateStatusStrip();
    }

    private void BadgeChanged()
    {
        _settings.Save();
        UpdateBadgePreview();
    }

    /// <summary>
    /// Fills the badge pages from the selected entry, keeping the selected slot index across the
    /// rebuild; a missing selection (-1) becomes the first slot. LoadBadgeSlot runs after the flag
    /// is cleared because it sets the flag itself and ends by redrawing the preview.
    /// </summary>
    private void LoadBadgeControls()
    {
        if (_selCtx is not { Entry.IsBadge: true } c) return;
        var e = c.Entry;
        _bdLoading = true;
        try
        {
            int keep = Math.Max(0, _bdList.SelectedIndex);
            _bdList.Items.Clear();
            for (int i = 0; i < e.BadgeSlots.Count; i++) _bdList.Items.Add(BadgeSlotText(e.BadgeSlots[i]), e.BadgeSlots[i].Enabled);
            // With an empty slot list this gives -1, which clears the selection.
            _bdList.SelectedIndex = Math.Min(keep, _bdList.Items.Count - 1);
            _bdName.Text = c.Title;
            _bdLink.Text = e.IsUsb ? Loc.T("USB-kabel (0416:5020)") : Loc.T("Bluetooth, adres " + BleAddress.Format(e.Address));
            _bdHeight.SelectedIndex = e.BadgeHeight >= 12 ? 1 : 0;
            // Inverse of the mapping at 496, clamped: 60 percent gives 60 / 25 - 1 = 1, shown as
            // 50 %.
            _bdBright.SelectedIndex = Math.Clamp(e.BadgeBrightness / 25 - 1, 0, 3);
            int font = _bdFont.Items.IndexOf(e.BadgeFont);
            // A font name not in the list, including empty, selects the built-in pixel font at
            // index 0.
            _bdFont.SelectedIndex = font > 0 ? font : 0;
            _bdFontPx.Value = Math.Clamp(e.BadgeFontPx, 6, 16);
            _bdBold.Checked = e.BadgeBold;
        }
        finally { _bdLoading = false; }
        LoadBadgeSlot();
    }

    private void LoadBadgeSlot()
    {
        if (SelectedBadgeSlot is not { } s) return;
        _bdLoading = true;
        try
        {
            // The choices are rebuilt before the sample name is looked up, so a custom sign added
            // since the last load can be found.
            FillBadgeIconChoices();
            _bdKind.SelectedIndex = s.IsImage ? 1 : 0;
            _bdText.Text = s.Text;
            int sample = _bdSample.Items.IndexOf(s.SampleName);
            // An unknown sample name shows the placeholder; because _bdLoading is set, this does
            // not clear the name stored in the slot.
            _bdSample.SelectedIndex = sample > 0 ? sample : 0;
            _bdMode.SelectedIndex = Math.Clamp(s.Mode, 0, BadgeModes.Length - 1);
            _bdSpeed.Value = Math.Clamp(s.Speed, 1, 8);
            _bdBlink.Checked = s.Blink;
            _bdAnts.Checked = s.Ants;
            _bdInvert.Checked = s.Invert;
        }
        finally { _bdLoading = false; }
        UpdateBadgeKind();
        UpdateBadgePreview();
    }

    private void UpdateBadgeKind()
    {
        var s = SelectedBadgeSlot;
        bool image = s?.IsImage == true;
        _bdTextLine.Visible = !image;
        _bdImageLine.Visible = image;
        _bdIcon.Enabled = !image;
        _bdFile.Text = string.IsNullOrEmpty(s?.ImagePath) ? Loc.T("(geen bestand gekozen)") : Path.GetFileName(s!.ImagePath);
    }

    /// <summary>
    /// List caption for a slot: its text, or for an image slot the sample name before the file
    /// name.
    /// </summary>
    private static string BadgeSlotText(BadgeSlot s) =>
        !s.IsImage ? (s.Text.Length == 0 ? Loc.T("(leeg)") : s.Text)
        : s.SampleName.Length > 0 ? Loc.T("Voorbeeld: ") + Loc.T(s.SampleName)
        : s.ImagePath.Length > 0 ? Loc.T("Afbeelding: ") + Path.GetFileName(s.ImagePath)
        : Loc.T("(afbeelding, geen bestand)");

    private void PickBadgeImage()
    {
        if (SelectedBadgeSlot is null) return;
        using var dlg = new OpenFileDialog
        {
            Title = Loc.T("Afbeelding voor de badge kiezen"),
            Filter = Loc.T("Afbeeldingen") + "|*.png;*.jpg;*.jpeg;*.gif;*.bmp|" + Loc.T("Alle bestanden") + "|*.*",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Resetting the sample combo runs its handler and clears the sample name; the edit below
        // then stores the chosen file.
        _bdSample.SelectedIndex = 0;
        EditBadgeSlot(s => { s.ImagePath = dlg.FileName; s.SampleName = ""; });
    }

    private void EditBadgeIcons()
    {
        // The dialog works on the current custom signs; its Result is taken over only when it
        // closes with OK, and LoadBadgeSlot then refills the choices.
        using var dlg = new BadgeIconForm(BadgeSamples.Custom);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The list object is shared with the settings, so it is refilled rather than replaced.
        BadgeSamples.Custom.Clear();
        BadgeSamples.Custom.AddRange(dlg.Result);
        _settings.Save();
        LoadBadgeSlot();
    }

    /// <summary>Tekent het gekozen bericht zoals BadgeProtocol het naar de badge stuurt.</summary>
    private void UpdateBadgePreview()
    {
        if (_selCtx is not { Entry.IsBadge: true } c || SelectedBadgeSlot is not { } slot) return;
        // The old bitmaps are disposed only after the new ones, or an empty list, have been handed
        // to the preview, also when building fails.
        var old = _bdFrames;
        try
        {
            var packet = BadgeProtocol.Build(c.Entry, [slot], out _, out _);
            // Read from the built packet: a big-endian column count at 0x10 and 0x11, each column
            // 8 pixels wide, and from 0x40 the pixels column by column, h bytes per column,
            // leftmost pixel in the highest bit. With 6 columns and h = 11 the width is 48, and
            // row 3 of column 2 is the byte at 0x40 + 2 × 11 + 3 = 0x59.
            int h = c.Entry.BadgeHeight, columns = packet[0x10] << 8 | packet[0x11], width = columns * 8;
            // At least 1 wide, because a bitmap cannot be 0 pixels wide when the packet has no
            // columns.
            var bmp = new Bitmap(Math.Max(1, width), h);
            using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Black);
            for (int col = 0; col < columns; col++)
                for (int y = 0; y < h; y++)
                    for (int bit = 0; bit < 8; bit++)
                        if ((packet[0x40 + col * h + y] & (0x80 >> bit)) != 0) bmp.SetPixel(col * 8 + bit, y, Color.Red);
            _bdFrames = [bmp];
            _bdPreview.SetFrames(_bdFrames, [1000]);
            // Effects from index 4 on do not scroll, so a message wider than the screen gets a
            // warning that only its start will show.
            _bdInfo.Text = width > c.Entry.BadgeWidth && slot.Mode >= 4
                ? $"Het bericht is {width} pixels breed en past niet op het scherm ({c.Entry.BadgeWidth} pixels). Kies een scrollend effect, anders is alleen het begin te zien."
                : $"Het bericht is {width} pixels breed; het scherm van de badge is {c.Entry.BadgeWidth} × {h} pixels.";
        }
        catch (Exception ex)
        {
            // On failure the preview is emptied and the exception's message is shown instead.
            _bdFrames = [];
            _bdPreview.SetFrames(_bdFrames, []);
            _bdInfo.Text = "Voorbeeld maken mislukt: " + ex.Message;
        }
        ImageTools.DisposeAll(old);
    }
}
