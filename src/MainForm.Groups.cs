/*
 * Builds the setup and control pages for a display group, keeps their controls in step with the
 * selected GroupEntry, and sends images, text, brightness and replay commands to the group's
 * member displays. LoadSetupControls copies the group into the controls while _grpAdjusting is
 * set, so the change handlers it triggers do not write half-loaded values back. User edits then
 * flow through GroupShapeChanged and GroupSettingsChanged into the entry, which is saved and
 * followed by refreshed info text and previews. To send content, the callers check CheckGroupReady
 * and compute one canvas from the shared tile size and the gaps. They render frames at that size,
 * pass them to SendGroupAsync to upload to every member, and dispose the frames in a finally
 * block.
 */
using System.Diagnostics;

namespace PixelShow;

/// <summary>Hoofdvenster: lijst links, per display rechts rustig verdeeld over tabbladen.</summary>
internal sealed partial class MainForm : Form, IDisplayController
{
    /// <summary>
    /// Only arranges existing control fields into five cards; their event handlers are attached
    /// separately in WireGroupEvents.
    /// </summary>
    private Control BuildSetupPage()
    {
        // The limit of four displays in the label is the same constant that GroupShapeChanged
        // enforces on columns times rows.
        var grid = Ui.Card("Indeling", [
            Ui.Line(Ui.Lbl("Kolommen:"), _grpCols, Ui.Lbl("Rijen:", 12), _grpRows, Ui.Lbl("(samen niet meer dan 4 displays)", 8)),
            Ui.Line(Ui.Lbl("Tussenruimte in pixels, breed:"), _grpGapX, Ui.Lbl("hoog:", 12), _grpGapY),
            Ui.Hint("PixelShow rekent met ongeveer 3 mm per pixel: 7 × 3 pixels komt overeen met circa 2 cm × 1 cm tussen de displays. Pas dit aan tot een doorlopend beeld mooi aansluit.")]);
        var members = Ui.Card("Displays op hun plek", [
            _grpMembers, Ui.Line(_grpIdentify),
            Ui.Hint("\"Displays identificeren\" laat elk display zijn naam en plek tonen (bijvoorbeeld \"Scherm 1\" en \"Rij 1, kolom 2\"), zodat je kunt zien of de indeling klopt. Het groepsslot wordt daarmee overschreven: stuur daarna je plaatje of tekst opnieuw."),
            Ui.Hint("Een display kan maar in één groep zitten. Hangt een display op de kop, vink dan hier Op de kop aan om het beeld om te keren (dit is dezelfde instelling als bij de Scherminstellingen van het display).")]);
        var conn = Ui.Card("Verbinden", [
            Ui.Line(_grpAuto),
            Ui.Hint("Staat dit aan, dan verbindt PixelShow de displays van deze groep vanzelf (de eigen instelling van elk display telt dan niet). Staat het uit, dan verbind je de groep met de knop Groep verbinden.")]);
        var disp = Ui.Card("Weergave", [
            Ui.Line(Ui.Lbl("Geheugenslot op elk display:"), _grpSlot),
            Ui.Line(_grpMirror),
            Ui.Line(_grpReplay),
            _grpInfo,
            Ui.Hint("De groepsinhoud komt in het gekozen geheugenslot van elk display en overschrijft wat daar stond. Plaatje, animatie en tekst maak je op de tabbladen Afbeelding en Tekst; de uitsnede wordt voor een groep niet gebruikt.")]);
        var mem = Ui.Card("Geheugenvak-instellingen van de leden", [
            Ui.Note("Een groep heeft zelf geen instellingen voor opslaan en terugschakelen: voor elk display gelden de eigen waarden van dat display (tabblad Geheugenslots van het display). Hieronder staat per lid wat nu is ingesteld."),
            _grpMemFlow,
            Ui.Hint("Klik op de naam van een display om naar zijn tabblad Geheugenslots te gaan en de waarden daar aan te passen.")]);
        return Ui.Page(grid, members, conn, disp, mem);
    }

    /// <summary>
    /// Rebuilds one row per member display, showing a clickable name plus a summary of that
    /// display's own switch mode and play-after-save setting.
    /// </summary>
    private void RebuildGroupMemoryOverview()
    {
        // Clear alone does not dispose the removed controls, so they are disposed first, from a
        // copy of the list, since each one leaves the collection as it is disposed.
        foreach (Control c in _grpMemFlow.Controls.Cast<Control>().ToList()) c.Dispose();
        _grpMemFlow.Controls.Clear();
        var g = _selGroup;
        if (g is null) return;
        // Indexed by the numeric SwitchMode value, so this order must follow the enum. The clamp
        // below also relies on SwitchMode.All being the last index.
        string[] modes = ["laatst verstuurde slot", "eerste gekozen slot met kopie", "vast triggerslot", "alle slots met kopie opnieuw sturen"];
        foreach (var ctx in GroupContexts(g))
        {
            var entry = ctx.Entry;
            string how = Loc.T(modes[Math.Clamp(entry.SwitchMode, 0, (int)SwitchMode.All)]);
            // Fixed mode also shows which slot triggers it. A trigger slot of 5, for example,
            // reads as "vast triggerslot 5".
            if (entry.SwitchMode == (int)SwitchMode.Fixed) how += " " + entry.TriggerSlot;
            var link = new LinkLabel
            {
                Text = entry.Title,
                AutoSize = true,
                Margin = new Padding(0, 2, 12, 2),
                MinimumSize = new Size(170, 0),
            };
            var target = ctx;
            link.LinkClicked += (_, _) => JumpToMemoryTab(target);
            var detail = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(410, 0),
                Margin = new Padding(0, 2, 0, 2),
                Text = Loc.T("Terugschakelen: ") + how + "; " + Loc.T("na opslaan afspelen: ") + (entry.PlayAfterSave ? Loc.T("ja") : Loc.T("nee")),
            };
            _grpMemFlow.Controls.Add(Ui.Line(link, detail));
        }
        // An empty group still gets a visible line instead of a blank panel.
        if (_grpMemFlow.Controls.Count == 0)
            _grpMemFlow.Controls.Add(Ui.Note(Loc.T("Er staan nog geen displays in deze groep."), 600));
    }

    /// <summary>Opent het tabblad Geheugenslots voor een geselecteerde groepslid.</summary>
    private void JumpToMemoryTab(DisplayContext ctx)
    {
        // Selecting the list item is expected to make this display the current context. The tab
        // only switches when that happened and the slots page is actually present.
        _list.SelectedItem = ctx;
        if (ReferenceEquals(_selCtx, ctx) && _tabs.TabPages.Contains(_pgSlots))
            _tabs.SelectedTab = _pgSlots;
    }

    /// <summary>
    /// Each button acts on the currently selected group at click time, not on a group captured when
    /// the page was built.
    /// </summary>
    private Control BuildGroupCtlPage()
    {
        var all = Ui.Card("Alle displays in de groep", [
            Ui.Line(
                Ui.Btn("Scherm aan", () => GroupSendAll(LedProtocol.Power(true))),
                Ui.Btn("Scherm uit", () => GroupSendAll(LedProtocol.Power(false))),
                Ui.Btn("Alles wissen...", ConfirmDeleteAllGroup)),
            Ui.Line(Ui.Lbl("Helderheid:"), _gBright, _gBrightValue),
            Ui.Hint("Dit geldt voor alle verbonden displays van de groep. Of een display op de kop hangt, stel je per display in.")]);
        return Ui.Page(all);
    }

    // Aansluiten: instellingen, knoppen en listen van de groepspagina's.
    private void WireGroupEvents()
    {
        // The flag tells GroupShapeChanged which of the two values to keep when their product
        // exceeds the limit.
        _grpCols.ValueChanged += (_, _) => GroupShapeChanged(columnsChanged: true);
        _grpRows.ValueChanged += (_, _) => GroupShapeChanged(columnsChanged: false);
        foreach (var n in new[] { _grpGapX, _grpGapY, _grpSlot })
            n.ValueChanged += (_, _) => GroupSettingsChanged();
        _grpMirror.CheckedChanged += (_, _) => GroupSettingsChanged();
        _grpAuto.CheckedChanged += (_, _) => GroupSettingsChanged();
        // The group is captured when the click happens. RunGroupAsync catches any failure so that
        // no exception escapes the async event handler.
        _grpIdentify.Click += async (_, _) => { if (_selGroup is { } g) await RunGroupAsync(() => IdentifyGroupAsync(g)); };
        _grpReplay.Click += async (_, _) => { if (_selGroup is { } g) await RunGroupAsync(() => GroupReplayAsync(g)); };
        // The label follows the slider immediately, but sending is debounced. Each change restarts
        // the timer, so only a pause in dragging leads to a Tick.
        _gBright.ValueChanged += (_, _) => {
            _gBrightValue.Text = $"{_gBright.Value} %";
            if (_updatingUi) return;
            _gBrightDebounce.Stop();
            _gBrightDebounce.Start();
        };
        // The timer is stopped first so that one pause sends only once. Only connected members get
        // the new value, and settings are saved once after all of them.
        _gBrightDebounce.Tick += (_, _) => {
            _gBrightDebounce.Stop();
            if (_selGroup is not { } g) return;
            foreach (var c in GroupContexts(g).Where(c => c.IsConnected))
            {
                c.Entry.Brightness = _gBright.Value;
                SendTo(c, LedProtocol.Brightness(_gBright.Value));
            }
            _settings.Save();
        };
    }

    /// <summary>Zet alle bedieningselementen op de waarden van de geselecteerde groep.</summary>
    private void LoadSetupControls()
    {
        // While _grpAdjusting is set, the ValueChanged and CheckedChanged handlers return early,
        // so loading does not write back into the group. The finally block clears the flag even if
        // assigning a value throws.
        if (_selGroup is not { } g) return;
        _grpAdjusting = true;
        try
        {
            _grpCols.Value = g.Columns;
            _grpRows.Value = g.Rows;
            _grpGapX.Value = g.GapX;
            _grpGapY.Value = g.GapY;
            _grpSlot.Value = g.Slot;
            _grpMirror.Checked = g.Mirror;
            _grpAuto.Checked = g.AutoConnect;
            // The brightness shown comes from the first member, or 50 for an empty group, clamped
            // to the slider's 0–100 range.
            var first = GroupContexts(g).FirstOrDefault();
            _gBright.Value = Math.Clamp(first?.Entry.Brightness ?? 50, 0, 100);
            _gBrightValue.Text = $"{_gBright.Value} %";
        }
        finally { _grpAdjusting = false; }
        // These rebuilds run after the flag is cleared, because they set their own flags and
        // create new controls.
        RebuildGroupMembers();
        RebuildGroupMemoryOverview();
        UpdateGroupInfo();
    }

    /// <summary>Rij of kolom is veranderd: de indeling past automatisch.</summary>
    private void GroupShapeChanged(bool columnsChanged)
    {
        // Example with the limit of 4: at 2 rows, raising columns to 3 gives 6, so rows become
        // Max(1, 4/3) = 1 and the shape is 3×1. Raising rows to 3 at 2 columns instead gives 1
        // column.
        if (_updatingUi || _grpAdjusting || _selGroup is null) return;
        // Writing the corrected values back fires ValueChanged again, and the flag makes those
        // nested calls return. It must be cleared before GroupSettingsChanged, which also returns
        // while it is set.
        _grpAdjusting = true;
        int cols = (int)_grpCols.Value, rows = (int)_grpRows.Value;
        const int max = 4;
        if (cols * rows > max)
        {
            if (columnsChanged) rows = Math.Max(1, max / cols);
            else cols = Math.Max(1, max / rows);
            _grpCols.Value = cols;
            _grpRows.Value = rows;
        }
        _grpAdjusting = false;
        GroupSettingsChanged();
        RebuildGroupMembers();
        LinkGroups();
        _list.Invalidate();
    }

    /// <summary>Maat, spiegeling of verbindingsgedrag is veranderd.</summary>
    private void GroupSettingsChanged()
    {
        // Copies every control into the entry at once, so any single change saves the whole set.
        if (_updatingUi || _grpAdjusting || _selGroup is not { } g) return;
        g.Columns = (int)_grpCols.Value;
        g.Rows = (int)_grpRows.Value;
        g.GapX = (int)_grpGapX.Value;
        g.GapY = (int)_grpGapY.Value;
        g.Slot = (int)_grpSlot.Value;
        g.Mirror = _grpMirror.Checked;
        // Automatisch verbinden aangezet: handmatig losgekoppelde leden doen weer mee, anders verbindt de groep ze niet opnieuw.
        if (_grpAuto.Checked && !g.AutoConnect) foreach (var c in GroupContexts(g)) c.ManualOff = false;
        // Must follow the check above, which reads the old AutoConnect value to detect that it was
        // just switched on.
        g.AutoConnect = _grpAuto.Checked;
        _settings.Save();
        UpdateGroupInfo();
        UpdateStatusStrip();
        UpdateImagePreview();
        UpdateTextPreview();
    }

    /// <summary>Plaatst bij elke rij (van boven naar beneden) een vakje per kolom dat een display kiest.</summary>
    private void RebuildGroupMembers()
    {
        // Disposes from a copy before clearing, as in the memory overview. _grpUi is emptied too,
        // so that UpdateGroupRowStates only sees the rows built now.
        foreach (Control c in _grpMembers.Controls.Cast<Control>().ToList()) c.Dispose();
        _grpMembers.Controls.Clear();
        _grpUi.Clear();
        var g = _selGroup;
        if (g is null) return;
        // Rows outer and columns inner, so a 2×2 group lists row 1 column 1, row 1 column 2, row 2
        // column 1, row 2 column 2.
        for (int r = 0; r < g.Rows; r++)
            for (int col = 0; col < g.Columns; col++)
            {
                var m = g.MemberAt(r, col);
                var ui = new GroupRowUi
                {
                    Ref = m,
                    Combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 },
                    Flip = new CheckBox { Text = "Op de kop", AutoSize = true },
                    State = new Label { AutoSize = true, ForeColor = SystemColors.GrayText },
                };
                // Filled now and again on every drop-down, so that displays chosen in other rows
                // since then are left out.
                FillChoices(g, ui);
                ui.Combo.DropDown += (_, _) => FillChoices(g, ui);
                // SelectionChangeCommitted fires only on a user choice, not when FillChoices sets
                // SelectedIndex. Choosing the empty entry, whose Ctx is null, clears the slot's
                // DisplayId.
                ui.Combo.SelectionChangeCommitted += (_, _) => {
                    if (ui.Combo.SelectedItem is not DisplayChoice choice) return;
                    ui.Ref.DisplayId = choice.Ctx?.Entry.Id;
                    _settings.Save();
                    LinkGroups();
                    SyncRowFlip(ui);
                    _list.Invalidate();
                    UpdateGroupInfo();
                    RefreshHeaderAndState();
                    UpdateImagePreview();
                    UpdateTextPreview();
                };
                // Changes the display's own UpsideDown setting and saves it. The command is sent
                // at once only when that display is connected.
                ui.Flip.CheckedChanged += (_, _) => {
                    if (_updatingUi || _grpAdjusting) return;
                    if (DisplayOf(ui.Ref) is not { } ctx) return;
                    ctx.Entry.UpsideDown = ui.Flip.Checked;
                    _settings.Save();
                    if (ctx.IsConnected) SendTo(ctx, LedProtocol.UpsideDown(ui.Flip.Checked));
                };
                // SyncRowFlip sets _grpAdjusting itself, so the handler attached above ignores
                // this initial assignment.
                SyncRowFlip(ui);
                _grpUi.Add(ui);
                _grpMembers.Controls.Add(Ui.Line(Ui.Lbl($"Rij {r + 1}, kolom {col + 1}:"), ui.Combo, ui.Flip, ui.State));
            }
        UpdateGroupRowStates();
    }

    /// <summary>
    /// Returns null both for an empty slot and for an id that no longer matches any known display.
    /// </summary>
    private DisplayContext? DisplayOf(GroupSlotRef m) =>
        m.DisplayId is { } id ? _displays.FirstOrDefault(d => d.Entry.Id == id) : null;

    /// <summary>Zet het op de kop-vakje van een groepsrij op het display in die rij.</summary>
    private void SyncRowFlip(GroupRowUi ui)
    {
        var ctx = DisplayOf(ui.Ref);
        _grpAdjusting = true;
        // An empty slot has no display to flip, so its checkbox is disabled and unchecked.
        ui.Flip.Enabled = ctx is not null;
        ui.Flip.Checked = ctx?.Entry.UpsideDown ?? false;
        _grpAdjusting = false;
    }

    /// <summary>Vult de keuzelijst met alle gekende displays; displays al in deze groep tonen we niet nog eens.</summary>
    private void FillChoices(GroupEntry g, GroupRowUi ui)
    {
        // Collects the ids held by the group's other slots; the slot's own display is kept so it
        // stays selectable. Displays that are badges or belong to another group are skipped as
        // well.
        var others = ActiveMembers(g).Where(m => !ReferenceEquals(m, ui.Ref)).Select(m => m.DisplayId).ToHashSet();
        ui.Combo.Items.Clear();
        ui.Combo.Items.Add(new DisplayChoice(null));
        foreach (var ctx in _displays)
            if (!ctx.Entry.IsBadge && (ctx.Group is null || ReferenceEquals(ctx.Group, g)) && !others.Contains(ctx.Entry.Id))
                ui.Combo.Items.Add(new DisplayChoice(ctx));
        // Reselects the slot's current display. If it is not in the list, the empty entry is
        // shown, but DisplayId itself is left unchanged here.
        for (int i = 0; i < ui.Combo.Items.Count; i++)
            if (ui.Combo.Items[i] is DisplayChoice c && c.Ctx?.Entry.Id == ui.Ref.DisplayId) { ui.Combo.SelectedIndex = i; return; }
        ui.Combo.SelectedIndex = 0;
    }

    /// <summary>Werkt de verbindingsstatus van alle groepsrijen bij.</summary>
    private void UpdateGroupRowStates()
    {
        // Empty slots get no text. Any state other than On or Connecting reads as not connected.
        foreach (var ui in _grpUi)
        {
            var ctx = DisplayOf(ui.Ref);
            ui.State.Text = ctx is null ? "" : ctx.State switch
            {
                LinkState.On => "Verbonden, " + ctx.SizeText,
                LinkState.Connecting => "Verbinden...",
                _ => "Niet verbonden",
            };
        }
    }

    /// <summary>
    /// For example, a 1-row, 3-column group gives "1 rij × 3 kolommen".
    /// </summary>
    private static string ShapeText(GroupEntry g) =>
        $"{g.Rows} {(g.Rows == 1 ? "rij" : "rijen")} × {g.Columns} {(g.Columns == 1 ? "kolom" : "kolommen")}";

    /// <summary>De beeldmaat van één displaytegel (eenheid); gooit als leden verschillen.</summary>
    private (int w, int h) GroupTileSize(GroupEntry g)
    {
        // Only members whose type is known count, and equal sizes collapse through Distinct. With
        // none known the default of 64×16 is used; with two different sizes it throws.
        var sizes = GroupContexts(g).Where(c => c.TypeKnown).Select(c => (c.Width, c.Height)).Distinct().ToList();
        if (sizes.Count > 1) throw new InvalidOperationException("De displays in de groep hebben niet allemaal dezelfde afmetingen.");
        return sizes.Count == 1 ? sizes[0] : (64, 16);
    }

    /// <summary>
    /// Same lookup, but a size mismatch yields the default instead of an exception.
    /// </summary>
    private (int w, int h) GroupTileSizeOrDefault(GroupEntry g)
    {
        try { return GroupTileSize(g); }
        catch { return (64, 16); }
    }

    /// <summary>De maat van het gemeenschappelijke beeld: één display bij spiegelen, anders de hele opstelling.</summary>
    private static (int w, int h) GroupCanvasSize(GroupEntry g, (int w, int h) tile) =>
        g.Mirror ? tile : (g.Columns * tile.w + (g.Columns - 1) * g.GapX, g.Rows * tile.h + (g.Rows - 1) * g.GapY);

    /// <summary>
    /// A size mismatch does not throw here; the default tile is used and the error text is appended
    /// to the info line.
    /// </summary>
    private void UpdateGroupInfo()
    {
        if (_selGroup is not { } g) return;
        string note = "";
        (int w, int h) tile;
        try { tile = GroupTileSize(g); }
        catch (Exception ex) { tile = (64, 16); note = " " + ex.Message; }
        var canvas = GroupCanvasSize(g, tile);
        _grpInfo.Text = (g.Mirror
            ? $"Elk display krijgt hetzelfde beeld van {tile.w} × {tile.h}."
            : $"Het groepsbeeld is {canvas.w} × {canvas.h} pixels ({ShapeText(g)} van {tile.w} × {tile.h}, tussenruimte {g.GapX} × {g.GapY}).") + note;
    }

    /// <summary>Stuurt hetzelfde raw-pakket naar alle verbonden displays van de groep.</summary>
    private void GroupSendAll(byte[] data)
    {
        // Disconnected members are skipped silently, and each connected one gets the same bytes.
        if (_selGroup is not { } g) return;
        foreach (var c in GroupContexts(g).Where(c => c.IsConnected)) SendTo(c, data);
    }

    /// <summary>Wist na bevestiging alle opgeslagen inhoud van elk verbonden display in de groep.</summary>
    private void ConfirmDeleteAllGroup()
    {
        if (_selGroup is not { } g) return;
        // No is the default button, so pressing Enter does not wipe anything.
        if (MessageBox.Show(this, "Alle opgeslagen inhoud van alle displays in de groep wissen?", "PixelShow",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        RunUi(async () => {
            // Members are wiped one after another, each inside its own display context.
            foreach (var c in GroupContexts(g).Where(c => c.IsConnected)) await InCtxAsync(c, DeleteAllCoreAsync);
        });
    }

    /// <summary>
    /// Errors are logged and shown in the status bar and are not rethrown, so callers in event
    /// handlers finish normally.
    /// </summary>
    private async Task RunGroupAsync(Func<Task> work)
    {
        try { await work(); }
        catch (Exception ex) { AddLog("Groep: fout: " + ex.Message); _status.Text = "Groep mislukt: " + ex.Message; }
    }

    /// <summary>
    /// Preconditions for any group send: no other operation running, at least one member, and every
    /// member connected. The first disconnected member is named in the message.
    /// </summary>
    private void CheckGroupReady(GroupEntry g)
    {
        if (_sending) throw new InvalidOperationException("PixelShow is bezig met een andere opdracht.");
        var members = GroupContexts(g);
        if (members.Count == 0)
            throw new InvalidOperationException("Kies eerst bij het tabblad Opstelling welke displays in de groep zitten.");
        if (members.FirstOrDefault(c => !c.IsConnected) is { } off)
            throw new InvalidOperationException(off.Title + " is niet verbonden.");
    }

    /// <summary>Stuurt het geselecteerde plaatje of de geselecteerde animatie naar het gemeenschappelijke slot van de groep.</summary>
    private async Task SendGroupImageAsync(GroupEntry g)
    {
        // Missing source frames give a status hint instead of an exception.
        if (_srcFrames.Count == 0) { _status.Text = "Kies eerst een plaatje of animatie op het tabblad Afbeelding."; return; }
        CheckGroupReady(g);
        var canvas = GroupCanvasSize(g, GroupTileSize(g));
        var (indexes, delays) = ImageTools.SelectFrames(_srcDelays!, _crop);
        var mode = SelectedFitMode();
        // Every selected frame is scaled to the whole group canvas; splitting it into tiles
        // happens later in SendGroupTilesAsync.
        var frames = indexes.Select(i => ImageTools.Prepare(_srcFrames[i], canvas.w, canvas.h, mode, _smoothImg.Checked)).ToList();
        // The prepared frames are disposed in the finally block even when sending fails.
        try { await SendGroupAsync(g, frames, delays, frames.Count == 1 ? "plaatje" : $"animatie met {frames.Count} beelden"); }
        finally { ImageTools.DisposeAll(frames); }
    }

    /// <summary>Stuurt de ingestelde tekst als beeld over de hele groep.</summary>
    private async Task SendGroupTextAsync(GroupEntry g)
    {
        CheckGroupReady(g);
        var canvas = GroupCanvasSize(g, GroupTileSize(g));
        // Two-line mode renders from its own line specs; otherwise the normal text options are
        // rendered, both at full canvas size.
        var result = _twoLines.Checked
            ? TextRenderer.RenderLines(CurrentTextOptions(), TwoLineSpecs(), canvas.w, canvas.h)
            : TextRenderer.Render(CurrentTextOptions(), canvas.w, canvas.h);
        try { await SendGroupAsync(g, result.Frames, result.Delays, "tekst"); }
        finally { ImageTools.DisposeAll(result.Frames); }
    }

    /// <summary>Zet een plaatje, animatie of scorebord op de hele groep; de uitsnede geldt niet voor een groep.</summary>
    private async Task ShowGroupImageBytesAsync(GroupEntry g, byte[] data, FitMode mode, bool smooth, string what)
    {
        CheckGroupReady(g);
        var canvas = GroupCanvasSize(g, GroupTileSize(g));
        // The caller owns the returned frames and disposes them after sending.
        var frames = PrepareApiFrames(data, canvas.w, canvas.h, mode, smooth, out var srcDelays);
        try { await SendGroupAsync(g, frames, srcDelays, what); }
        finally { ImageTools.DisposeAll(frames); }
    }

    /// <summary>Leest een plaatje of animatie van de webbediening en zet elk beeld op de gegeven maat.</summary>
    private static List<Bitmap> PrepareApiFrames(byte[] data, int width, int height, FitMode mode, bool smooth, out List<int> srcDelays)
    {
        List<Bitmap> srcFrames;
        try
        {
            using var ms = new MemoryStream(data);
            (srcFrames, srcDelays) = ImageTools.Load(ms);
        }
        catch (Exception)
        {
            // Any loading failure is reported as a 400 with a fixed message, not the underlying
            // exception.
            throw new ApiException(400, "Dit is geen geldig plaatje (png, jpg, gif of bmp).");
        }
        List<Bitmap> frames;
        try
        {
            // Throwing here still runs the finally block below, so the loaded source frames are
            // always disposed.
            if (srcFrames.Count > MaxApiFrames) throw new ApiException(400, $"Te veel beelden in de animatie (maximaal {MaxApiFrames}).");
            frames = srcFrames.Select(f => ImageTools.Prepare(f, width, height, mode, smooth)).ToList();
        }
        finally { ImageTools.DisposeAll(srcFrames); }
        return frames;
    }

    /// <summary>Speelt het groepsslot in elk lid af — diezelfde opdracht en dezelfde route als slot afspelen van een los display.</summary>
    private async Task GroupReplayAsync(GroupEntry g)
    {
        // Writes the play command to all members concurrently. DirectMode is cleared only after
        // every write has completed.
        CheckGroupReady(g);
        byte slot = (byte)g.Slot;
        AddLog($"→ groep {g.Name}: slot {slot} afspelen");
        var members = GroupContexts(g);
        await Task.WhenAll(members.Select(c => c.Client.WriteAsync(LedProtocol.PlaySlots([slot]))));
        foreach (var c in members) c.DirectMode = false;
    }

    /// <summary>Speelt een slot op alle opgegeven displays tegelijk af, twee keer kort na elkaar.</summary>
    private async Task PlayInSyncAsync(GroupEntry g, List<DisplayContext> displays, byte slot)
    {
        // Waits 300 ms first, then plays twice with 700 ms between the rounds, so the whole call
        // takes at least a second. The group is used only for its name in the log.
        await Task.Delay(300);
        const int gap = 700;
        for (int round = 1; round <= 2; round++)
        {
            if (round > 1) await Task.Delay(gap);
            // A new stopwatch each round logs how long after the round's start each display's
            // write finished.
            var watch = Stopwatch.StartNew();
            await Task.WhenAll(displays.Select(async c => {
                await c.Client.WriteAsync(LedProtocol.PlaySlots([slot]));
                AddLogFor(c, $"afspeelopdracht {round} verstuurd na {watch.ElapsedMilliseconds} ms");
            }));
            AddLog($"→ groep {g.Name}: slot {slot} afspelen ({round} van 2)");
        }
    }

    /// <summary>
    /// Stuurt een plaatje, animatie of tekst naar het groepsslot van elk lid.
    /// perDisplay levert desgewenst per lid eigen beelden en vertragingen; dan doen de
    /// meegegeven frames en vertragingen er niet toe.
    /// </summary>
    private async Task SendGroupAsync(GroupEntry g, List<Bitmap> frames, List<int> delays, string what,
        Func<GroupSlotRef, DisplayContext, (List<Bitmap> Frames, List<int> Delays)>? perDisplay = null)
    {
        CheckGroupReady(g);
        // Any content other than a scoreboard turns off the live-scoreboard flag.
        if (what != "scorebord") _scLive = false;
        // With perDisplay the frames come from the callback, so an empty list is allowed then.
        if (perDisplay is null && frames.Count == 0) throw new InvalidOperationException("Er is niets om te versturen.");
        var tile = GroupTileSize(g);
        int slot = g.Slot;
        // Pairs each active slot with its display and drops slots that resolve to none.
        var places = ActiveMembers(g).Select(m => (m, disp: DisplayOf(m))).Where(x => x.disp is not null)
            .Select(x => (x.m, x.disp!)).ToList();
        await BusyAsync(async () => {
            // SendGroupTilesAsync uploads every member's tile, plays the slot on all of them together
            // and keeps each member's slot copy.
            await SendGroupTilesAsync(g, places, frames, delays, new Size(tile.w, tile.h), slot, what, perDisplay);
            foreach (var (m, disp) in places)
            {
                // Wrapped in a one-element list so the shared list-based call can be used.
                // Filtering drops the member if it is disconnected.
                List<DisplayContext> displays = [disp];
                var live = displays.Where(d => d.IsConnected).ToList();
                // A failure here is only logged, so the remaining members still get their follow-up.
                try { await ApplySubPasswordAsync(live, 0x0000); }
                catch (Exception ex) { AddLog("Groep: wachtwoord wisselen mislukt: " + ex.Message); }
                if (what == "scorebord")
                {
                    // The slot replayed for a scoreboard depends only on whether this display's
                    // SubPassword is zero.
                    byte scoreSlot = (byte)(disp.Entry.SubPassword == 0 ? 99 : 98);
                    var replay = LedProtocol.PlaySlots([scoreSlot]);
                    // The same play command goes out twice, the second 80 ms later. Unwrap makes
                    // WhenAll wait for that delayed write itself, not just for scheduling it.
                    await Task.WhenAll(disp.Client.WriteAsync(replay), Task.Delay(80).ContinueWith(_ => disp.Client.WriteAsync(replay)).Unwrap());
                    AddLogFor(disp, $"afspeelopdracht voor slot {scoreSlot} verstuurd (scorebord)");
                }
            }
            if (what == "scorebord")
            {
                // If no connected member has a sub password, every connected member's
                // ScoreboardLive is cleared. Otherwise only connected members with a non-zero sub
                // password are cleared.
                bool allWithoutSubPassword = GroupContexts(g).All(c => !c.IsConnected || c.Entry.SubPassword == 0);
                foreach (var c in GroupContexts(g)) if (c.IsConnected && (allWithoutSubPassword || c.Entry.SubPassword != 0)) c.ScoreboardLive = false;
            }
            // The timeout grows with grid size, not member count. A 2×2 group waits 4·23 + 10 =
            // 102 s, plus 15 s, plus TransferWatchdog twice.
            await WaitForGroupMembersAsync(TimeSpan.FromSeconds(g.Columns * g.Rows * 23 + 10) + TransferWatchdog + TransferWatchdog + TimeSpan.FromSeconds(15));
        });
    }
}
