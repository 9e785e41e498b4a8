/*
 * Builds the main window's tab pages (image, text, slots, clock, tools and screen) from Ui cards,
 * and wires their controls to the entry of the selected display. It also renders the
 * identification tiles and group tiles for display groups. Handlers read the selected display
 * (`_selCtx`) at the time they run, write the new value into its entry, save the settings and,
 * where the display is connected, send the matching command. Every handler that writes settings
 * returns early while `_updatingUi` is set, so controls can be filled from an entry without
 * writing back or resending. The Build methods add items and handlers, so each is meant to run
 * once. For groups, a per-member render or a cut from a shared canvas becomes one tile, and
 * `EncodeGroupTile` turns it into a PNG or a GIF payload.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PixelShow;

/// <summary>Het hoofdvenster. Formulieren die <see cref="IDisplayController"/> tonen krijgen
/// zo toegang tot de displays zonder de hele klasse te hoeven kennen.</summary>
internal sealed partial class MainForm : Form, IDisplayController
{
    /// <summary>Toont op elk display van de groep zijn naam en zijn plaats in de groep.</summary>
    private async Task IdentifyGroupAsync(GroupEntry g)
    {
        // The group is checked before its tile size is read. The render callback receives each
        // member's row and column and the context title, so every display in the group gets its
        // own frames showing its name and its place.
        CheckGroupReady(g);
        var tile = GroupTileSize(g);
        await SendGroupAsync(g, [], [1000], "identificatie", (m, ctx) => RenderIdentify(ctx.Title, m.Row, m.Column, tile));
    }

    /// <summary>
    /// Returns one still frame of 1000 ms when the name fits the tile width, otherwise a
    /// back-and-forth scroll of 110 ms frames. The place line never scrolls; instead it is
    /// shortened in up to two steps.
    /// </summary>
    private static (List<Bitmap> Frames, List<int> Delays) RenderIdentify(string name, int row, int col, (int W, int H) tile)
    {
        // "Row 1, col 1" past vaak niet naast/onder de naam: dan een kortere vorm.
        var place = Loc.English ? $"Row {row + 1}, col {col + 1}" : $"Rij {row + 1}, kolom {col + 1}";
        // Each shorter form is tried only when the previous one is wider than the tile. The last
        // form is kept even if it is still too wide, and `placeX` then clamps it to the left edge.
        if (LedFont.Measure(place) > tile.W)
            place = Loc.English ? $"Row {row + 1} col {col + 1}" : $"Rij {row + 1} kol {col + 1}";
        if (LedFont.Measure(place) > tile.W)
            place = Loc.English ? $"R{row + 1} C{col + 1}" : $"R{row + 1} K{col + 1}";

        int totaal = 15, y1 = Math.Max(0, (tile.H - totaal) / 2), y2 = y1 + 8;
        int breed = LedFont.Measure(name);
        // Clamping to 0 keeps a place line wider than the tile starting at the left edge instead
        // of at a negative x.
        int placeX = Math.Max(0, (tile.W - LedFont.Measure(place)) / 2);

        // Each call creates a new ARGB bitmap that the returned list then owns. Only the name's x
        // position changes between frames, so the place line stays still while the name scrolls.
        Bitmap Frame(int nameX)
        {
            var frame = new Bitmap(tile.W, tile.H, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var gr = Graphics.FromImage(frame)) gr.Clear(Color.Black);
            LedFont.Draw(frame, name, nameX, y1, Color.White);
            LedFont.Draw(frame, place, placeX, y2, Color.Yellow);
            return frame;
        }

        var frames = new List<Bitmap>();
        var delays = new List<int>();
        if (breed <= tile.W)
        {
            // The name is centred. For example, a tile 64 px wide with a name of 40 px draws the
            // name at x = 12.
            frames.Add(Frame((tile.W - breed) / 2));
            delays.Add(1000);
            return (frames, delays);
        }

        // te breed: scrollen met stilstand aan beide uiteinden.
        int marge = breed - tile.W;
        // The name moves 2 px per frame between a 6-frame hold at x = 0 and a hold at x = -marge.
        // For example, a name of 69 px on a 64 px tile gives marge 5 and the positions 0 six
        // times, then 0, -2, -4, then -5 six times, then -5, -3, -1. That is 21 frames in total,
        // and the loop plays the animation from there.
        var nameXs = new List<int>();
        for (int i = 0; i < 6; i++) nameXs.Add(0);                                 // stil aan het begin
        for (int x = 0; x < marge; x += 2) nameXs.Add(-x);                         // tot de overloop weg is
        for (int i = 0; i < 6; i++) nameXs.Add(-marge);                            // stil aan het einde
        for (int x = marge; x > 0; x -= 2) nameXs.Add(-x);                         // terug naar het begin
        foreach (var nameX in nameXs) { frames.Add(Frame(nameX)); delays.Add(110); }
        return (frames, delays);
    }

    /// <summary>Knipt het deel van het groepsbeeld dat bij dit display hoort en levert het als los beeld.
    /// Gespiegeld (zie <see cref="GroupEntry.Mirror"/>) krijgt elk display een kopie van het hele beeld.</summary>
    private static Bitmap CutTile(GroupEntry g, Bitmap canvas, GroupSlotRef member, (int W, int H) tile)
    {
        // In mirror mode the tile position is ignored. Every member gets its own full-size copy of
        // the canvas.
        if (g.Mirror) return new Bitmap(canvas);
        // Each step to the next column or row skips one tile plus the gap, so the pixels in the
        // gaps between displays are never shown. For example, a tile width of 64 with GapX 4 puts
        // column 2 at x = 2 * 68 = 136.
        int x = member.Column * (tile.W + g.GapX), y = member.Row * (tile.H + g.GapY);
        return canvas.Clone(new Rectangle(x, y, tile.W, tile.H), System.Drawing.Imaging.PixelFormat.Format32bppArgb);
    }

    /// <summary>Een los beeld als PNG als het klein genoeg is, anders een GIF.</summary>
    private byte[] EncodeGroupTile(List<Bitmap> tiles, List<int> delays, out bool isGif)
    {
        // A PNG is tried only for a single frame with the "still as GIF" option off. It is used
        // only if it stays within MaxPngBytes; otherwise the code falls through to a GIF.
        if (tiles.Count == 1 && !_stillAsGif.Checked)
        {
            var png = ImageTools.ToPng(tiles[0], _settings.PngMode);
            if (png.Length <= MaxPngBytes) { isGif = false; return png; }
        }
        isGif = true;
        // A single-frame GIF always gets a 1000 ms delay, whatever delays were passed in. `isGif`
        // tells the caller which format the bytes are in.
        return GifEncoder.Encode(tiles, tiles.Count == 1 ? [1000] : delays);
    }

    // -- pagina's ------------------------------------------------------------

    private Control BuildImagePage()
    {
        _fitBox.Items.AddRange(Loc.Many(
            "Passend (met zwarte randen)", "Vullen (bijsnijden)", "Uitrekken"));
        // The first entry, fit with black borders, is the default.
        _fitBox.SelectedIndex = 0;

        var card = Ui.Card("Afbeelding of animatie",
            Ui.Line(Ui.Lbl("Ingebouwd:"), _demoBox),
            Ui.Line(Ui.Btn("Eigen bestand kiezen...", PickImageFile),
                    Ui.Btn("Zelf tekenen...", OpenDrawEditor),
                    Ui.Btn("Video importeren...", ImportVideo)),
            Ui.Line(Ui.Lbl("Passen:"), _fitBox, _smoothImg),
            Ui.Line(_cropBtn, _cropReset));
        return Ui.Page(card, BuildScriptCard());
    }

    private Control BuildTextPage()
    {
        // Every installed font family is listed. Segoe UI is preferred, and the first family in
        // the list is used when it is absent.
        foreach (var ff in FontFamily.Families) _fontBox.Items.Add(ff.Name);
        int i = _fontBox.Items.IndexOf("Segoe UI");
        _fontBox.SelectedIndex = i >= 0 ? i : 0;
        InitTextExtras();

        var card = Ui.Card("Tekst",
            Ui.Line(Ui.Lbl("Tekst:"), _textBox),
            Ui.Line(_twoLines, Ui.Lbl("Regel 1 uitlijnen:", 12), _align1),
            Ui.Line(Ui.Lbl("Regel 2:"), _text2Box, _align2, _scroll2),
            Ui.Hint("Kies bij twee regels een lettergrootte van ongeveer 8 px."));
        var style = Ui.Card("Opmaak",
            Ui.Line(Ui.Lbl("Lettertype:"), _fontBox, Ui.Lbl("Grootte (px):", 8), _sizeNum, _boldChk, _smoothText),
            Ui.Line(_foreBtn, _backBtn, Ui.Lbl("Hoogte bijstellen:", 12), _offsetNum));
        var scroll = Ui.Card("Scrollen",
            Ui.Line(_scrollChk, Ui.Lbl("Stap (px):", 8), _stepNum, Ui.Lbl("Tijd per beeld (ms):", 8), _speedNum));
        var native = Ui.Card("Eigen tekstopdracht van het display",
            Ui.Line(_nativeChk),
            Ui.Line(Ui.Lbl("Effect:"), _nativeAnim, Ui.Lbl("Snelheid (0-100):", 8), _nativeSpeed,
                    Ui.Lbl("Regenboog (0-9):", 8), _nativeRainbow),
            Ui.Hint("Het display tekent, scrolt en kleurt de tekst dan zelf. Voor een groep kan dat niet: daar gebruikt PixelShow altijd de eigen tekening."));

        return Ui.Page(card, style, scroll, native);
    }

    private Control BuildSlotsPage()
    {
        // Column widths are in pixels.
        _slotList.Columns.Add("Slot", 50);
        _slotList.Columns.Add("Naam", 200);
        _slotList.Columns.Add("Soort", 90);
        _slotList.Columns.Add("Kopie", 55);
        _slotList.Columns.Add("Opgeslagen", 150);

        // The order of these entries must match the `SwitchMode` values. The selected index is
        // stored as the switch mode and compared with `SwitchMode.Fixed` and `SwitchMode.All`.
        _switchBox.Items.AddRange(Loc.Many(
            "Laatst verstuurde slot", "Eerste gekozen slot met kopie",
            "Vast triggerslot", "Alle slots met kopie opnieuw sturen"));
        _switchBox.SelectedIndex = 0;

        var administration = Ui.Card("Geheugenslots van dit display",
            Ui.Note("Het display kan niet melden wat erin staat; PixelShow houdt dat zelf bij "
                + "en bewaart een kopie van wat je in een slot zet. "
                + "Markeer een of meer rijen (Ctrl of Shift ingedrukt voor meer), speel ze af "
                + "en zet ze met Omhoog en Omlaag in de gewenste volgorde."),
            _slotList,
            Ui.Line(SlotBtn("Geselecteerde afspelen", () => RunUi(() => PlaySlotsCoreAsync(SelectedOrPlaylistSlots()))),
                    SlotBtn("Alles afspelen", () => RunUi(() => PlaySlotsCoreAsync(AllSlots())))),
            Ui.Line(Ui.Btn("Omhoog", () => MoveSelectedSlots(-1)),
                    Ui.Btn("Omlaag", () => MoveSelectedSlots(1)),
                    Ui.Btn("Slot toevoegen...", AddSlotManually)),
            Ui.Line(SlotBtn("Geselecteerde wissen...", ConfirmDeleteSelectedSlots),
                    Ui.Btn("Administratie leegmaken...", ConfirmClearSlotAdministration)));

        var save = Ui.Card("Opslaan en terugschakelen (per display)",
            Ui.Line(_playAfterSave),
            Ui.Line(Ui.Lbl("Terug naar slotstand met:"), _switchBox,
                    Ui.Lbl("Triggerslot:", 8), _triggerNum),
            Ui.Hint("Na een los plaatje negeert het display de afspeelopdracht voor slots. "
                + "PixelShow herstelt de slotstand dan door een slot opnieuw te sturen."));
        var preview = Ui.Card("Inhoud van het gekozen slot", _slotPreview);
        return Ui.Page(administration, save, preview);
    }

    /// <summary>Vult de opslagbesturing met de waarden van het gekozen display.</summary>
    private void LoadMemoryControls()
    {
        // The selection is read once into a local, and nothing happens when no display is
        // selected. Stored values are clamped before they are assigned, because a ComboBox index
        // or a NumericUpDown value outside its range throws.
        var c = _selCtx;
        if (c is null) return;
        _switchBox.SelectedIndex = Math.Clamp(c.Entry.SwitchMode, 0, (int)SwitchMode.All);
        _triggerNum.Value = Math.Clamp(c.Entry.TriggerSlot, 1, DisplaySlots.Count);
        // The trigger slot can be edited only in fixed mode. This is the same rule the
        // `_switchBox` handler applies.
        _triggerNum.Enabled = c.Entry.SwitchMode == (int)SwitchMode.Fixed;
        _playAfterSave.Checked = c.Entry.PlayAfterSave;
    }

    private Button SlotBtn(string text, Action onClick)
    {
        // The `onClick` action is passed through unchanged; `SlotBtn` only adds the initial
        // disabled state and the registration.
        var b = Ui.Btn(text, onClick);
        b.Enabled = false;
        _slotButtons.Add(b);
        return b;
    }

    private Control BuildClockPage()
    {
        var clock = Ui.Card("Klok op het display",
            Ui.Lbl("Klokstijl (klik een voorbeeld aan):"),
            BuildClockTiles(),
            Ui.Line(Ui.Lbl("Stijlnummer:"), _clockStyle, _clock24, _clockDate),
            Ui.Line(Ui.Btn("Klok tonen", () => Send(LedProtocol.ClockMode((int)_clockStyle.Value, !_clock24.Checked, _clockDate.Checked, DateTime.Now)))),
            Ui.Hint("Het display tekent de klok zelf; de voorbeelden zijn door PixelShow nagetekend en kunnen licht afwijken."));
        var time = Ui.Card("Tijd",
            Ui.Line(Ui.Btn("Tijd synchroniseren", () => Send(LedProtocol.SyncTimeAndQueryType(DateTime.Now)))),
            Ui.Hint("Zet de tijd van het display gelijk met die van deze pc. Dit vraagt ook het schermtype op."));
        return Ui.Page(clock, time);
    }

    private Control BuildToolsPage()
    {
        var power = Ui.Card("Scherm",
            Ui.Line(Ui.Btn("Scherm aan", () => Send(LedProtocol.Power(true))),
                    Ui.Btn("Scherm uit", () => Send(LedProtocol.Power(false))),
                    Ui.Btn("Alles wissen...", ConfirmDeleteAll)),
            Ui.Hint("Alles wissen haalt alle opgeslagen inhoud uit het geheugen van het display."));
        var info = Ui.Card("Informatie opvragen",
            Ui.Line(Ui.Btn("Apparaatinformatie opvragen...", () => RunUi(ShowDeviceInfoAsync))),
            Ui.Hint("Vraagt het schermtype en de hardware-info van het display op en toont "
                    + "alles in een tabel, die je kunt kopiëren. "
                    + "Alles wat het display stuurt, staat ook in het venster Bluetooth-communicatie (menu Beeld)."));
        var raw = Ui.Card("Eigen opdracht",
            Ui.Line(Ui.Lbl("Hex-bytes:"), _rawHex, Ui.Btn("Versturen", SendRaw)));
        return Ui.Page(power, info, raw);
    }

    // -- Scherm: naam, adres, helderheid, beeld op de kop --------------------

    private Control BuildScreenPage()
    {
        _cardView = Ui.Card("Weergave",
            Ui.Line(Ui.Lbl("Helderheid:"), _brightness, _brightnessValue),
            Ui.Line(_upsideDown),
            Ui.Hint("Plaats het beeld op de kop. PixelShow onthoudt dit en stuurt het bij elke verbinding opnieuw."));

        // Een tabel met twee kolommen laat een label altijd naast zijn eigen inhoud staan.
        var table = new TableLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2, Margin = new Padding(0, 2, 0, 2),
        };
        // `RowCount++` yields the old count, so each call appends a new row at the next free
        // index. Anchoring the value only to the left keeps it at its natural size against the
        // label column.
        void TableRow(string label, Control value)
        {
            int r = table.RowCount++;
            var lab = Ui.Lbl(label); lab.Margin = new Padding(0, 4, 16, 4);
            value.Anchor = AnchorStyles.Left;
            table.Controls.Add(lab, 0, r);
            table.Controls.Add(value, 1, r);
        }
        // With both columns auto-sized, the label column becomes as wide as its widest label, so
        // all values line up.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        TableRow("Naam:", Ui.Line(_screenName, Ui.Btn("Wijzigen...", EditSelected)));
        TableRow("Apparaat:", _devNameLabel);
        TableRow("Bluetooth-adres:", _addrLabel);

        var managed = Ui.Card("Display in PixelShow",
            table, Ui.Line(_autoConnChk),
            Ui.Hint("Voor de RSS-ticker en een script moet het display altijd verbonden zijn: laat dit vinkje dan aan."));
        return Ui.Page(_cardView, managed);
    }

    private void LoadScreenControls()
    {
        // Fills the screen controls from the selected display's entry, and does nothing without a
        // selection.
        var c = _selCtx;
        if (c is null) return;
        _screenName.Text = c.Title;
        _devNameLabel.Text = string.IsNullOrWhiteSpace(c.Entry.DeviceName)
            ? "(naam nog onbekend)" : c.Entry.DeviceName;
        _addrLabel.Text = BleAddress.Format(c.Entry.Address);
        _autoConnChk.Checked = c.Entry.AutoConnect;
        // laatst verstuurde stand, zodat de knop nog klopt ná een herstart
        _upsideDown.Checked = c.Entry.UpsideDown;
        // Brightness is clamped to the trackbar's 0–100 range. The percentage label is set here as
        // well, because ValueChanged does not fire when the value is unchanged.
        _brightness.Value = Math.Clamp(c.Entry.Brightness, 0, 100);
        _brightnessValue.Text = $"{_brightness.Value} %";
    }

    // -- Bekabeling ----------------------------------------------------------

    private void WireEvents()
    {
        // Each call adds every handler again, so this must run only once.
        _list.DrawItem += DrawListItem;
        _list.SelectedIndexChanged += (_, _) => OnListSelectionChanged();
        _btnAddDisplay.Click += (_, _) => AddDisplay();
        _btnAddGroup.Click += (_, _) => AddGroup();
        _btnEdit.Click += (_, _) => EditSelected();
        _btnRemove.Click += (_, _) => RemoveSelected();
        _connectBtn.Click += (_, _) => ConnectButtonClicked();

        // De helderheid gaat pas na een korte pauze naar het display,
        // niet bij elke stap van het slepen.
        _brightness.ValueChanged += (_, _) =>
        {
            // The label follows the slider even while `_updatingUi` is set. Restarting the timer
            // on every change means only the value left after a pause reaches the display.
            _brightnessValue.Text = $"{_brightness.Value} %";
            if (_updatingUi) return;
            _brightnessDebounce.Stop(); _brightnessDebounce.Start();
        };
        _brightnessDebounce.Tick += (_, _) =>
        {
            // Stopping the timer makes it fire once per pause. The value is stored and saved even
            // when the display is offline, and sent only if it is connected.
            _brightnessDebounce.Stop();
            var c = _selCtx;
            if (c is null) return;
            c.Entry.Brightness = _brightness.Value;
            _settings.Save();
            if (c.IsConnected) SendTo(c, LedProtocol.Brightness(_brightness.Value));
        };
        _upsideDown.CheckedChanged += (_, _) =>
        {
            // The same guard is used in every settings handler: skip while controls are being
            // filled, or when no display is selected.
            if (_updatingUi || _selCtx is not { } c) return;
            c.Entry.UpsideDown = _upsideDown.Checked;
            _settings.Save();
            if (c.IsConnected) SendTo(c, LedProtocol.UpsideDown(_upsideDown.Checked));
        };
        _autoConnChk.CheckedChanged += (_, _) =>
        {
            if (_updatingUi || _selCtx is not { } c) return;
            c.Entry.AutoConnect = _autoConnChk.Checked;
            // Turning auto-connect on clears `ManualOff`, so an earlier manual disconnect no
            // longer holds the display off.
            if (_autoConnChk.Checked) c.ManualOff = false;   // van plan veranderd: niets bevroren laten
            _settings.Save();
        };

        // Plaatje
        _demoBox.SelectedIndexChanged += (_, _) => { if (_demoBox.SelectedItem is DemoItem d) LoadDemo(d); };
        _fitBox.SelectedIndexChanged += (_, _) => UpdateImagePreview();
        _smoothImg.CheckedChanged += (_, _) => UpdateImagePreview();
        _imgSend.Click += async (_, _) => await SendImageTabAsync();
        _cropBtn.Click += (_, _) => PickCrop();
        // Clearing the crop makes the preview use the whole image again.
        _cropReset.Click += (_, _) => { _crop = null; UpdateImagePreview(); };

        // Tekst
        _textDebounce.Tick += (_, _) => { _textDebounce.Stop(); UpdateTextPreview(); };
        // All text settings share one handler.
        _textBox.TextChanged += TextInputChanged;
        _fontBox.SelectedIndexChanged += TextInputChanged;
        _sizeNum.ValueChanged += TextInputChanged;
        _offsetNum.ValueChanged += TextInputChanged;
        _stepNum.ValueChanged += TextInputChanged;
        _speedNum.ValueChanged += TextInputChanged;
        _boldChk.CheckedChanged += TextInputChanged;
        _smoothText.CheckedChanged += TextInputChanged;
        _scrollChk.CheckedChanged += TextInputChanged;
        _foreBtn.Click += (_, _) => PickColor(_foreBtn);
        _backBtn.Click += (_, _) => PickColor(_backBtn);
        _textSend.Click += async (_, _) => await SendTextTabAsync();

        // Slots
        _slotList.SelectedIndexChanged += (_, _) => { if (!_refreshingSlots) UpdateSlotPreview(); };

        _playAfterSave.CheckedChanged += (_, _) =>
        {
            if (_updatingUi || _selCtx is not { } c) return;
            c.Entry.PlayAfterSave = _playAfterSave.Checked;
            _settings.Save();
        };
        _switchBox.SelectedIndexChanged += (_, _) =>
        {
            // The trigger field is enabled before the guard, so it also follows the mode while
            // controls are being loaded.
            _triggerNum.Enabled = _switchBox.SelectedIndex == (int)SwitchMode.Fixed;
            if (_updatingUi || _selCtx is not { } c) return;
            // `SelectedIndex` is -1 when nothing is selected; `Math.Max` stores 0 instead.
            c.Entry.SwitchMode = Math.Max(0, _switchBox.SelectedIndex);
            _settings.Save();
        };
        _triggerNum.ValueChanged += (_, _) =>
        {
            if (_updatingUi || _selCtx is not { } c) return;
            c.Entry.TriggerSlot = (int)_triggerNum.Value;
            _settings.Save();
        };
    }

    /// <summary>Verstuurt het plaatje naar het gekozen display, of bij een groep als groepsbeeld.</summary>
    private async Task SendImageTabAsync()
    {
        // A selected group takes priority over a single display; the group path runs inside
        // `RunGroupAsync`.
        if (_selGroup is { } g) { await RunGroupAsync(() => SendGroupImageAsync(g)); return; }
        await SendContentAsync(_imgFrames, _imgDelays, "plaatje", null, _imgName, _imgSaveChk, _imgSlotNum);
    }

    // -- Hoe het eruitziet + de Ritme-pagina ----------------------------------

    /// <summary>Voorbeeldstrook met uitleg, gedeeld door de klok- en de ritmepagina.</summary>
    private System.Windows.Forms.GroupBox BuildStyleStrip()
    {
        return Ui.Card("Zo komt het op het scherm", _stylePreview, _styleInfo);
    }

    private Control BuildClockTiles()
    {
        var panel = TileHost();
        // Clock style numbers are 1-based, so tile n stands for style n + 1. Copying the number
        // into a local gives each click handler its own value instead of the shared loop variable.
        for (int n = 0; n < ClockStyles.Count; n++)
        {
            int style = n + 1;
            var tile = new StyleTile(ClockStyles.Tile(style), ClockStyles.Names[n]);
            tile.Click += (_, _) => _clockStyle.Value = style;
            _clockTiles.Add(tile); panel.Controls.Add(tile);
        }
        // The saved values are applied before the handlers are attached. Loading them therefore
        // neither saves them back nor renders a preview. The style number is clamped to the
        // control's range.
        _clockStyle.Value = Math.Clamp(_settings.ClockStyle, (int)_clockStyle.Minimum, (int)_clockStyle.Maximum);
        _clock24.Checked = _settings.Clock24;
        _clockDate.Checked = _settings.ClockDate;
        _clockStyle.ValueChanged += (_, _) => { SyncClockTiles(); UpdateStylePreview(); _settings.ClockStyle = (int)_clockStyle.Value; _settings.Save(); };
        _clock24.CheckedChanged += (_, _) => { UpdateStylePreview(); _settings.Clock24 = _clock24.Checked; _settings.Save(); };
        _clockDate.CheckedChanged += (_, _) => { UpdateStylePreview(); _settings.ClockDate = _clockDate.Checked; _settings.Save(); };
        SyncClockTiles();
        return panel;
    }

    private void SyncClockTiles()
    {
        // At most one tile is marked. None is marked when the style number is beyond the number of
        // tiles.
        for (int n = 0; n < _clockTiles.Count; n++) _clockTiles[n].Selected = (int)_clockStyle.Value == n + 1;
    }

    private Control BuildRhythmTiles()
    {
        var panel = TileHost();
        for (int n = 0; n < RhythmStyles.Names.Length; n++)
        {
            // The same per-iteration capture as for the clock tiles, but rhythm styles use the
            // 0-based combo index directly.
            int index = n;
            var tile = new StyleTile(RhythmStyles.Tile(n), RhythmStyles.Names[n]);
            tile.Click += (_, _) => _musicStyle.SelectedIndex = index;
            _rhythmTiles.Add(tile); panel.Controls.Add(tile);
        }
        _musicStyle.SelectedIndexChanged += (_, _) => { SyncRhythmTiles(); UpdateStylePreview(); };
        SyncRhythmTiles();
        return panel;
    }

    private void SyncRhythmTiles()
    {
        for (int n = 0; n < _rhythmTiles.Count; n++) _rhythmTiles[n].Selected = _musicStyle.SelectedIndex == n;
    }

    /// <summary>
    /// Tiles wrap at 600 px wide. A maximum height of 0 leaves the height unlimited.
    /// </summary>
    private static FlowLayoutPanel TileHost() => new()
    {
        FlowDirection = FlowDirection.LeftToRight, WrapContents = true,
        AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
        MaximumSize = new Size(600, 0), Margin = new Padding(0, 2, 0, 2),
    };

    /// <summary>Zet nieuwe beelden in het voorbeeld en geeft de oude vrij. De uitleg
    /// wordt vertaald en alleen vervangen als hij echt anders is.</summary>
    private void ShowStyleFrames(List<Bitmap> frames, List<int> delays, string info)
    {
        // The new frames go into the preview before the old ones are disposed, so the preview
        // never holds bitmaps that have been disposed.
        var oud = _styleFrames;
        _styleFrames = frames;
        _stylePreview.SetFrames(frames, delays);
        ImageTools.DisposeAll(oud);
        var text = Loc.T(info);
        // The label is assigned only when the translated text actually changes.
        if (_styleInfo.Text != text) _styleInfo.Text = text;
    }

    private void UpdateStylePreview()
    {
        // Nothing is rendered while the style strip is missing or hidden.
        if (_stripStyle is null || !_stripStyle.Visible) return;
        try
        {
            if (_tabs.SelectedTab == _pgClock)
            {
                // Clamping gives `Render` and `Names[n - 1]` a valid index. `official` is false
                // for style numbers outside 1 to `ClockStyles.Count`.
                int n = Math.Clamp((int)_clockStyle.Value, 1, ClockStyles.Count);
                var now = DateTime.Now;
                _clockPreviewMinute = now.Minute;             // voor het erop-ticken elke minuut
                var (frames, delays) = ClockStyles.Render(n, now, _clock24.Checked, _clockDate.Checked);
                // This check uses the raw control value rather than the clamped `n`, so it can
                // tell which explanation text to show.
                bool official = (int)_clockStyle.Value is >= 1 and <= ClockStyles.Count;
                ShowStyleFrames(frames, delays, official
                    ? "Zo ongeveer ziet de klok eruit (stijl " + ClockStyles.Names[n - 1] + "). Het display tekent de klok zelf, dus de echte weergave kan licht afwijken."
                    : "Voor dit stijlnummer heeft PixelShow geen voorbeeld; hier staat stijl 1 ter vervanging. Het display tekent de klok zelf.");
            }
            else if (_tabs.SelectedTab == _pgMusic)
                UpdateRhythmFrame();
        }
        catch (Exception ex) { _styleInfo.Text = "Voorbeeld maken mislukt: " + ex.Message; }
    }
}
