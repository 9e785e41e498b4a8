/*
 * Drives the scoreboard tab and the shared paths that send content to a display, plus the
 * single-frame rhythm and clock style preview. Every scoreboard control writes straight into
 * _settings, then ScoreChanged saves, re-renders _scFrames/_scDelays for the preview and, once a
 * send has succeeded (_scLive), restarts _scTimer so that a burst of edits ends in one automatic
 * SendScoreAsync. A single display goes through SendFramesAsync: EnsureReady checks, then
 * BusyAsync sets _sending and locks the tabs, the frames are encoded as GIF or PNG, and
 * SendFileCoreAsync writes packet windows over BLE, optionally saving to a slot. A 1 × 2 group
 * instead gets one team's half per display through SendGroupScoreAsync. Any non-score send clears
 * _scLive, so automatic updates stop.
 */
namespace PixelShow;

internal sealed partial class MainForm : Form, IDisplayController
{
    /// Draws one rhythm frame, from the live sound when it is recent, otherwise simulated.
    private void UpdateRhythmFrame()
    {
        // Math.Max maps an empty selection (-1) to style 0.
        int style = Math.Max(0, _musicStyle.SelectedIndex);
        // Live only when the rhythm engine runs and RememberLiveSound was called less than one
        // second ago. A null _rhythm counts as stopped. For example, a capture whose _liveAt is
        // 1.5 s old falls back to the simulated levels.
        bool live = (_rhythm?.Running ?? false) && DateTime.UtcNow - _liveAt < TimeSpan.FromSeconds(1);
        float[] levels;
        float volume;
        if (live)
        {
            levels = _liveLevels;
            volume = _liveVolume;
        }
        else
        {
            (levels, volume) = RhythmStyles.Simulated((DateTime.UtcNow - _styleStart).TotalSeconds);
        }
        // Seconds since _styleStart drive both the simulated levels and the frame's animation
        // phase, so both follow one clock.
        var frames = new List<Bitmap> { RhythmStyles.Frame(style, levels, volume, (DateTime.UtcNow - _styleStart).TotalSeconds) };
        // One frame with a 100 ms delay; OnStyleTick redraws it on every tick instead of playing a
        // stored animation.
        List<int> delays = [100];
        ShowStyleFrames(frames, delays, live
            ? "Zo ongeveer ziet het ritme eruit, met het echte geluid. Het display tekent het zelf, dus de echte weergave kan afwijken."
            : "Nagebootst geluid; start het ritme voor het echte geluid. Het display tekent het zelf, dus de echte weergave kan afwijken.");
    }

    private void OnStyleTick()
    {
        // Nothing happens while the style strip is hidden or the form is disposed.
        if (_stripStyle is null || !_stripStyle.Visible || IsDisposed)
            return;
        var page = _tabs.SelectedTab;
        if (page == _pgMusic)
        {
            UpdateRhythmFrame();
            return;
        }
        // The clock preview is re-rendered only when the wall-clock minute differs from
        // _clockPreviewMinute, not on every tick.
        if (page == _pgClock && DateTime.Now.Minute != _clockPreviewMinute)
            UpdateStylePreview();
    }

    private void RememberLiveSound(byte[] bands, int volume)
    {
        // Byte levels become 0..1 floats, for example 255 → 1.0 and 51 → 0.2. Bands past BandCount
        // are ignored, and bands missing from the input stay 0.
        var levels = new float[RhythmEngine.BandCount];
        for (int i = 0; i < levels.Length && i < bands.Length; i++)
            levels[i] = bands[i] / 255f;
        // A fresh array replaces the reference rather than the old one being changed in place.
        _liveLevels = levels;
        // Volume is clamped to 0..100 and then scaled, so 150 gives 1.0 and 40 gives 0.4.
        _liveVolume = Math.Clamp(volume, 0, 100) / 100f;
        _liveAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Only one row of two columns qualifies, because each column receives one team's half of the
    /// board.
    /// </summary>
    private static bool GroupSupportsScore(GroupEntry g) => g.Columns == 2 && g.Rows == 1;

    private GroupBox BuildScoreStrip()
    {
        // Fire-and-forget manual send (auto = false); SendScoreAsync handles its own errors and
        // reports them in the status text.
        _scSend = Ui.Btn("Naar display sturen", () => _ = SendScoreAsync(false));
        _scSend.Enabled = false;
        _stripScore = Ui.Card("Zo komt het op het scherm", _scPreview, Ui.Line(_scSend), _scInfo);
        return _stripScore;
    }

    private Control BuildScorePage()
    {
        // While _scLoading is set, ScoreChanged and the auto-send save do nothing, so filling the
        // controls from settings does not write them back or trigger a send.
        _scLoading = true;
        // Stored scores are clamped to 0..999 before being assigned to the NumericUpDown.
        _scA.Value = Math.Clamp(_settings.ScoreA, 0, 999);
        _scB.Value = Math.Clamp(_settings.ScoreB, 0, 999);
        _scNameA.Text = _settings.ScoreNameA;
        _scNameB.Text = _settings.ScoreNameB;
        _scSep.Text = _settings.ScoreSeparator;
        _scShowNames.Checked = _settings.ScoreShowNames;
        _scPos.Items.AddRange(Loc.Many("Boven de score", "Onder de score"));
        // Index 1 means names below the score; the handler at 99 reads it back the same way.
        _scPos.SelectedIndex = _settings.ScoreNamesBelow ? 1 : 0;
        _scLong.Items.AddRange(Loc.Many("Afkappen met ...", "Heen en weer scrollen", "Verbergen (valt buiten beeld)"));
        // Indices 0..2 map, in the order the items were added, to truncate, scroll and hide;
        // out-of-range stored values are clamped.
        _scLong.SelectedIndex = Math.Clamp(_settings.ScoreLongNames, 0, 2);
        _scOneLine.Checked = _settings.ScoreNamesOneLine;
        _scAuto.Checked = _settings.ScoreAutoSend;
        // Each colour button receives a setter lambda, so a picked colour goes straight into its
        // own setting.
        _scColA = ScoreColorButton("Scorekleur", _settings.ScoreColorA, v => _settings.ScoreColorA = v);
        _scColB = ScoreColorButton("Scorekleur", _settings.ScoreColorB, v => _settings.ScoreColorB = v);
        _scNameColA = ScoreColorButton("Naamkleur", _settings.ScoreNameColorA, v => _settings.ScoreNameColorA = v);
        _scNameColB = ScoreColorButton("Naamkleur", _settings.ScoreNameColorB, v => _settings.ScoreNameColorB = v);
        _scSepCol = ScoreColorButton("Kleur", _settings.ScoreSeparatorColor, v => _settings.ScoreSeparatorColor = v);
        _scSepLbl = Ui.Lbl("Scheidingsteken:", 0);
        _scLoading = false;

        // Score changes call ScoreChanged() with a 600 ms delay, while the text fields below pass
        // typing = true for 2000 ms, so a send does not fire in the middle of a word.
        _scA.ValueChanged += (_, _) => { _settings.ScoreA = (int)_scA.Value; ScoreChanged(); };
        _scB.ValueChanged += (_, _) => { _settings.ScoreB = (int)_scB.Value; ScoreChanged(); };
        _scNameA.TextChanged += (_, _) => { _settings.ScoreNameA = _scNameA.Text; ScoreChanged(true); };
        _scNameB.TextChanged += (_, _) => { _settings.ScoreNameB = _scNameB.Text; ScoreChanged(true); };
        _scSep.TextChanged += (_, _) => { _settings.ScoreSeparator = _scSep.Text; ScoreChanged(true); };
        _scShowNames.CheckedChanged += (_, _) =>
        {
            _settings.ScoreShowNames = _scShowNames.Checked;
            UpdateScoreNameControls();
            ScoreChanged();
        };
        _scPos.SelectedIndexChanged += (_, _) =>
        {
            _settings.ScoreNamesBelow = _scPos.SelectedIndex == 1;
            ScoreChanged();
        };
        _scLong.SelectedIndexChanged += (_, _) =>
        {
            // A cleared selection (-1) is stored as 0.
            _settings.ScoreLongNames = Math.Max(0, _scLong.SelectedIndex);
            ScoreChanged();
        };
        _scOneLine.CheckedChanged += (_, _) =>
        {
            _settings.ScoreNamesOneLine = _scOneLine.Checked;
            UpdateScoreNameControls();
            ScoreChanged();
        };
        _scAuto.CheckedChanged += (_, _) =>
        {
            _settings.ScoreAutoSend = _scAuto.Checked;
            // Toggling auto-send only saves; it neither re-renders nor schedules a send.
            if (!_scLoading) _settings.Save();
        };
        UpdateScoreNameControls();
        // The timer is one-shot: it is stopped before the send, so each debounce sends once, with
        // auto = true.
        _scTimer.Tick += async (_, _) => { _scTimer.Stop(); await SendScoreAsync(true); };
        var stand = Ui.Card("Stand",
            Ui.Line(Ui.Lbl("Score links:"), _scA, Ui.Btn("+1", () => Bump(_scA, 1)),
                Ui.Btn("-1", () => Bump(_scA, -1)), _scColA),
            Ui.Line(Ui.Lbl("Score rechts:"), _scB, Ui.Btn("+1", () => Bump(_scB, 1)),
                Ui.Btn("-1", () => Bump(_scB, -1)), _scColB),
            Ui.Line(_scSepLbl, _scSep, _scSepCol),
            Ui.Hint("Het scheidingsteken is standaard een streepje (-); laat het leeg voor geen scheidingsteken. Bij een groep staat elk team op zijn eigen scherm en vervalt het scheidingsteken.", 600));
        var names = Ui.Card("Teamnamen",
            Ui.Line(Ui.Lbl("Team links:"), _scNameA, _scNameColA),
            Ui.Line(Ui.Lbl("Team rechts:"), _scNameB, _scNameColB),
            Ui.Line(_scShowNames, Ui.Lbl("Positie:", 12), _scPos),
            Ui.Line(Ui.Lbl("Te lange namen:"), _scLong),
            Ui.Line(_scOneLine),
            Ui.Hint("De namen staan in hetzelfde lettertype als bij \"Displays identificeren\" (hoofdletters en kleine letters) en de cijfers zijn vetgedrukt. Bij scrollen blijft de regel even stilstaan aan het begin en aan het einde. Let op: bij scrollen moet PixelShow steeds een nieuwe animatie maken en sturen, dus het bijwerken van de score kan dan iets trager gaan.", 600));
        var other = Ui.Card("Overige opties",
            Ui.Line(_scAuto),
            Ui.Line(Ui.Btn("Stand terugzetten op 0 - 0...", ResetScore)),
            Ui.Hint("De stand en alle instellingen blijven bewaard als je PixelShow afsluit en weer opstart. Na het eerste keer sturen volgt het display elke wijziging, tot je iets anders naar het display stuurt. Een scorebord voor een groep kan alleen met twee schermen naast elkaar (1 rij × 2 kolommen).", 600));
        // Renders once at build time, so the strip shows the restored score before any edit.
        UpdateScorePreview();
        return Ui.Page(stand, names, other);
    }

    private void UpdateScoreNameControls()
    {
        _scPos.Enabled = _scShowNames.Checked;
        // The long-name mode matters only when names are shown and either split over lines or in
        // group mode, where one-line is forced off (see CurrentScoreOptions).
        _scLong.Enabled = _scShowNames.Checked && (!_scOneLine.Checked || _selGroup != null);
        // The one-line option exists only for a single display.
        _scOneLine.Enabled = _scShowNames.Checked && _selGroup == null;
    }

    /// Whether the focus applies to a single display or a whole group.
    private void UpdateScoreMode()
    {
        // In a group each team sits on its own screen, so the separator text, colour and label are
        // disabled.
        bool isGroup = _selGroup != null;
        _scSep.Enabled = !isGroup;
        _scSepCol.Enabled = !isGroup;
        _scSepLbl.Enabled = !isGroup;
        UpdateScoreNameControls();
        _scSend.Text = isGroup ? "Naar groep sturen" : "Naar display sturen";
        UpdateScorePreview();
    }

    private Button ScoreColorButton(string text, int rgb, Action<int> store)
    {
        // UseVisualStyleBackColor = false lets BackColor show as the colour swatch.
        var b = new Button { Text = text, AutoSize = true, UseVisualStyleBackColor = false, Padding = new Padding(6, 1, 6, 1) };
        PaintColorButton(b, RgbColor(rgb));
        b.Click += (_, _) =>
        {
            // The picker starts from the current swatch; null means it was cancelled, and nothing
            // changes.
            var color = ColorPickerForm.Pick(this, b.BackColor);
            if (color is null) return;
            PaintColorButton(b, color.Value);
            // Stored as 0xRRGGBB with the alpha byte removed, for example opaque red 0xFFFF0000 →
            // 0xFF0000.
            store(color.Value.ToArgb() & 0xFFFFFF);
            ScoreChanged();
        };
        return b;
    }

    private static void PaintColorButton(Button b, Color c)
    {
        b.BackColor = c;
        b.ForeColor = Ui.TextOn(c);
    }

    /// <summary>
    /// The inverse of that masking: 0x00FF80 gives R 0, G 255, B 128 with alpha 255, and any high
    /// byte is ignored.
    /// </summary>
    private static Color RgbColor(int rgb) => Color.FromArgb(255, (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);

    private static void Bump(NumericUpDown box, int delta)
        => box.Value = Math.Clamp(box.Value + delta, box.Minimum, box.Maximum);

    /// <summary>
    /// A snapshot of the settings for the renderer, with colours expanded from 0xRRGGBB.
    /// </summary>
    private ScoreOptions CurrentScoreOptions() => new()
    {
        ScoreA = _settings.ScoreA, ScoreB = _settings.ScoreB,
        NameA = _settings.ScoreNameA, NameB = _settings.ScoreNameB,
        Separator = _settings.ScoreSeparator,
        ColorA = RgbColor(_settings.ScoreColorA), ColorB = RgbColor(_settings.ScoreColorB),
        SeparatorColor = RgbColor(_settings.ScoreSeparatorColor),
        NameColorA = RgbColor(_settings.ScoreNameColorA), NameColorB = RgbColor(_settings.ScoreNameColorB),
        ShowNames = _settings.ScoreShowNames, NamesBelow = _settings.ScoreNamesBelow,
        LongNames = _settings.ScoreLongNames,
        NamesOneLine = _settings.ScoreNamesOneLine && _selGroup == null,
    };

    /// A change during live sending updates the display shortly afterwards.
    private void ScoreChanged(bool typing = false)
    {
        // Skipped during bulk loading and reset, so intermediate values are neither saved nor
        // sent.
        if (_scLoading) return;
        _settings.Save();
        UpdateScorePreview();
        // Only a display already following the score is updated. Restarting the timer debounces
        // the edits: three +1 clicks within 600 ms produce a single send.
        if (_scLive && _settings.ScoreAutoSend)
        {
            _scTimer.Stop();
            _scTimer.Interval = typing ? 2000 : 600;
            _scTimer.Start();
        }
    }

    /// <summary>
    /// Rebuilds _scFrames/_scDelays, which the preview shows and SendScoreAsync copies.
    /// </summary>
    private void UpdateScorePreview()
    {
        try
        {
            List<Bitmap> frames;
            List<int> delays;
            string info;
            var group = _selGroup;
            if (group is not null)
            {
                // For an unsupported group the preview gets empty lists before the old bitmaps are
                // disposed, so it never holds disposed images.
                if (!GroupSupportsScore(group))
                {
                    var previous = _scFrames;
                    _scFrames = [];
                    _scDelays = [];
                    _scPreview.SetFrames(_scFrames, _scDelays);
                    ImageTools.DisposeAll(previous);
                    _scInfo.Text = "Een scorebord voor een groep kan alleen met twee schermen naast elkaar (1 rij × 2 kolommen).";
                    return;
                }
                // Size of one display tile of the group.
                var (tw, th) = GroupTileSizeOrDefault(group);
                var (teamA, teamB, tdelays) = ScoreboardRenderer.RenderTeams(CurrentScoreOptions(), tw, th);
                frames = [];
                for (int i = 0; i < teamA.Count; i++)
                {
                    // Preview composite: the two team tiles side by side with GapX black columns
                    // between them. For example, tw 64 and GapX 4 give a width of 132, with team B
                    // drawn at x 68.
                    var f = new Bitmap(2 * tw + group.GapX, th);
                    using (var g = Graphics.FromImage(f))
                    {
                        g.Clear(Color.Black);
                        g.DrawImageUnscaled(teamA[i], 0, 0);
                        g.DrawImageUnscaled(teamB[i], tw + group.GapX, 0);
                    }
                    frames.Add(f);
                }
                delays = tdelays;
                // The team bitmaps were copied into the composites, so they are no longer needed.
                ImageTools.DisposeAll(teamA);
                ImageTools.DisposeAll(teamB);
                info = frames.Count > 1
                    ? ScrollInfo(frames.Count)
                    : "Stilstaand beeld; elk team op zijn eigen scherm.";
            }
            else
            {
                // A single display renders the whole board at TargetSize.
                var (w, h) = TargetSize();
                (frames, delays) = ScoreboardRenderer.Render(CurrentScoreOptions(), w, h);
                info = ScrollInfo(frames.Count);
            }
            // The old frames are disposed only after the preview has switched to the new lists.
            var old = _scFrames;
            (_scFrames, _scDelays) = (frames, delays);
            _scPreview.SetFrames(_scFrames, _scDelays);
            ImageTools.DisposeAll(old);
            _scInfo.Text = info;
        }
        catch (Exception ex) { _scInfo.Text = "Scorebord tekenen mislukt: " + ex.Message; }
    }

    /// <summary>
    /// For example, 200 frames adds the note about larger scroll steps, 40 frames does not, and 1
    /// frame reports a still image.
    /// </summary>
    private static string ScrollInfo(int count)
        => count > 1
            ? $"Scrollende namen: animatie met {count} beelden." + (count > 150
                ? " Bij zo'n lange naam schuift de regel in grotere stappen, zodat de animatie in het geheugen van het display past."
                : "")
            : "Stilstaand beeld.";

    /// Sends the scoreboard; an automatic send without a connection is skipped quietly.
    private async Task SendScoreAsync(bool auto)
    {
        var group = _selGroup;
        if (group is not null)
        {
            // _busyKeepsTabs = auto lets automatic updates run without locking the tabs; it is
            // reset in finally even if the send throws.
            _busyKeepsTabs = auto;
            try { await SendGroupScoreAsync(group, auto); }
            finally { _busyKeepsTabs = false; }
            return;
        }
        // The property pattern also rejects a null _selCtx. A silent return for auto keeps
        // background updates quiet.
        if (_selCtx is not { IsConnected: true })
        {
            if (!auto) _status.Text = "Verbind eerst met het display.";
            return;
        }
        // While busy, an automatic send is postponed by restarting the timer with its last
        // interval; a manual send is simply dropped.
        if (_sending) { if (auto) { _scTimer.Stop(); _scTimer.Start(); } return; }
        // Re-renders so the frames sent match the current settings.
        UpdateScorePreview();
        // Copies are sent because UpdateScorePreview may dispose and replace _scFrames during the
        // await; the copies are disposed in finally.
        var frames = _scFrames.Select(f => new Bitmap(f)).ToList();
        var delays = _scDelays.ToList();
        _busyKeepsTabs = auto;
        try
        {
            // Example: scores 3 and 5 with an empty separator give "3  5", collapsed to "3 5";
            // with "-" the result is "3 - 5".
            string name = $"{_settings.ScoreA} {_settings.ScoreSeparator} {_settings.ScoreB}".Replace("  ", " ");
            await SendFramesAsync(frames, delays, "scorebord", "Scorebord", name, 0);
            // Set only after a successful send, so later edits auto-send from then on.
            _scLive = true;
        }
        catch (Exception ex) { AddLog("Fout: " + ex.Message); _status.Text = "Scorebord sturen mislukt: " + ex.Message; }
        finally { _busyKeepsTabs = false; ImageTools.DisposeAll(frames); }
    }

    /// Renders and sends one half of the scoreboard per display of the group.
    private async Task SendGroupScoreAsync(GroupEntry g, bool auto)
    {
        if (!GroupSupportsScore(g))
        {
            if (!auto) _status.Text = "Een scorebord voor een groep kan alleen met twee schermen naast elkaar (1 rij × 2 kolommen).";
            return;
        }
        // An empty context list also counts as not connected.
        var contexts = GroupContexts(g);
        if (contexts.Count == 0 || contexts.Any(c => !c.IsConnected))
        {
            if (!auto) _status.Text = "Verbind eerst alle displays van de groep.";
            return;
        }
        if (_sending) { if (auto) { _scTimer.Stop(); _scTimer.Start(); } return; }
        try
        {
            var (tw, th) = GroupTileSize(g);
            var (teamA, teamB, tdelays) = ScoreboardRenderer.RenderTeams(CurrentScoreOptions(), tw, th);
            try
            {
                // The callback builds fresh copies per member: column 0 gets team A and any other
                // column team B. The originals are disposed in the inner finally once
                // SendGroupAsync has finished.
                await SendGroupAsync(g, [], tdelays, "scorebord",
                    (member, _) => member.Column == 0
                        ? (teamA.Select(f => new Bitmap(f)).ToList(), tdelays.ToList())
                        : (teamB.Select(f => new Bitmap(f)).ToList(), tdelays.ToList()));
                _scLive = true;
            }
            finally
            {
                ImageTools.DisposeAll(teamA);
                ImageTools.DisposeAll(teamB);
            }
        }
        catch (Exception ex) { AddLog("Groep: fout: " + ex.Message); _status.Text = "Scorebord sturen mislukt: " + ex.Message; }
    }

    private void ResetScore()
    {
        // The default button is No, so pressing Enter does not reset the score.
        var r = MessageBox.Show(this, $"De stand ({_settings.ScoreA} - {_settings.ScoreB}) terugzetten op 0 - 0?",
            "Scorebord", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
        if (r != DialogResult.Yes) return;
        // Values are set under _scLoading so the two ValueChanged events do not each save and
        // send. The settings are then set directly, and one ScoreChanged saves, previews and
        // schedules.
        _scLoading = true;
        _scA.Value = 0;
        _scB.Value = 0;
        _scLoading = false;
        _settings.ScoreA = 0;
        _settings.ScoreB = 0;
        ScoreChanged();
    }

    /// <summary>
    /// Logs the hex before writing; exceptions from the write reach the caller.
    /// </summary>
    private async Task SendAsync(byte[] data)
    {
        _scLive = false; // sending directly switches the display away from the score
        AddLog("→ " + LedProtocol.ToHex(data));
        await _ble.WriteAsync(data);
    }

    /// <summary>
    /// An async void wrapper for UI events that logs failures instead of letting them escape.
    /// </summary>
    private async void Send(byte[] data)
    {
        try { await SendAsync(data); }
        catch (Exception ex) { AddLog("Fout: " + ex.Message); }
    }

    /// <summary>
    /// Like Send, for arbitrary work, and it also shows the message in the status bar, for example
    /// the ApiException from EnsureReady.
    /// </summary>
    private async void RunUi(Func<Task> work)
    {
        try { await work(); }
        catch (Exception ex)
        {
            AddLog("Fout: " + ex.Message);
            _status.Text = ex.Message;
        }
    }

    private void SendRaw()
    {
        if (LedProtocol.TryParseHex(_rawHex.Text, out var data)) Send(data);
        else _status.Text = "Ongeldige hex-invoer.";
    }

    /// <summary>
    /// Checks Cur rather than _selCtx. It throws 503 when not connected and 409 while another job
    /// has set _sending.
    /// </summary>
    private void EnsureReady()
    {
        var ctx = Cur;
        if (!ctx.IsConnected) throw new ApiException(503, ctx.Title + " is niet verbonden.");
        if (_sending) throw new ApiException(409, "PixelShow is bezig met een andere opdracht.");
    }

    private void ConfirmDeleteAll()
    {
        if (MessageBox.Show(this, "Alle opgeslagen inhoud van het display wissen?", "PixelShow",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            RunUi(DeleteAllCoreAsync);
    }

    /// <summary>
    /// The device is cleared first, then the local copies and slot records, so a failed BLE write
    /// leaves the local records intact.
    /// </summary>
    private async Task DeleteAllCoreAsync()
    {
        EnsureReady();
        await SendAsync(LedProtocol.DeleteAll());
        SlotStore.DeleteAll(DeviceKey);
        _directMode = false;
        _settings.Slots.RemoveAll(s => s.Device == DeviceKey);
        _settings.Save();
        RefreshSlotList();
    }

    /// Runs a display job while the progress bar shows and, unless told otherwise, the tabs are locked.
    private async Task BusyAsync(Func<Task> work)
    {
        // A nested call keeps the outer _opCtx, and finally restores it. tabsWere restores the
        // earlier state instead of forcing the tabs on, so an inner run does not unlock them
        // early.
        var previous = _opCtx;
        bool tabsWere = _tabs.Enabled;
        _opCtx = previous ?? _selCtx;
        _sending = true;
        if (!_busyKeepsTabs)
            _tabs.Enabled = false;
        UpdatePreviewEnabled();
        _progress.Value = 0;
        _progress.Visible = true;
        try { await work(); }
        finally
        {
            _progress.Visible = false;
            if (!_busyKeepsTabs)
                _tabs.Enabled = tabsWere;
            _sending = false;
            UpdatePreviewEnabled();
            _opCtx = previous;
        }
    }

    private async Task SendFileCoreAsync(byte[] file, bool isGif, int slot, string what, string description)
    {
        // The slot is clamped to 0..DisplaySlots.Count before the byte cast; 0 sends without
        // saving, as the log text and _directMode show.
        var packets = ContentPackets.ImageWindows(file, isGif, (byte)Math.Clamp(slot, 0, DisplaySlots.Count));
        string saved = slot > 0 ? $", wordt bewaard in slot {slot}" : "";
        AddLog($"→ {what}: {description}, {file.Length} bytes in {packets.Count} deel(en){saved}");
        // Math.Max avoids a zero maximum when there are no packets, and the callback clamps
        // progress to it.
        _progress.Maximum = Math.Max(1, packets.Count);
        _progress.Value = 0;
        await _ble.SendWindowsAsync(packets, (done, total) => _progress.Value = Math.Min(done, _progress.Maximum), 8);
        AddLog("Klaar: het display heeft alles bevestigd.");
        _directMode = slot == 0;
        if (slot > 0)
            _lastSlot = slot;
    }

    private async Task SendFramesAsync(List<Bitmap> frames, List<int> delays,
        string what, string kind, string name, int slot)
    {
        // Readiness is checked before BusyAsync, so "not connected" and "busy" throw straight to
        // the caller.
        EnsureReady();
        if (frames.Count == 0) throw new ApiException(400, "Er is niets om te versturen.");
        slot = Math.Clamp(slot, 0, DisplaySlots.Count);
        // Any other content takes the display away from the score, so automatic score updates
        // stop.
        if (what != "scorebord") _scLive = false;
        await BusyAsync(async () =>
        {
            bool isSingle = frames.Count == 1;
            // Several frames always go as GIF, and one frame only when _stillAsGif is checked; a
            // single frame's GIF delay is 1000 ms.
            bool asGif = !isSingle || _stillAsGif.Checked;
            List<int> gifDelays = isSingle ? [1000] : delays;
            bool exceededPngLimit = false;
            byte[] fileBytes;
            if (asGif)
            {
                fileBytes = GifEncoder.Encode(frames, gifDelays);
            }
            else
            {
                fileBytes = ImageTools.ToPng(frames[0], _settings.PngMode);
                // A PNG above MaxPngBytes is re-encoded as GIF, and exceededPngLimit keeps the
                // reason for the label.
                if (fileBytes.Length > MaxPngBytes)
                {
                    AddLog($"Het PNG is {fileBytes.Length} bytes; groter dan {MaxPngBytes} bytes toont het display niet. Het beeld gaat als GIF.");
                    fileBytes = GifEncoder.Encode(frames, gifDelays);
                    asGif = true;
                    exceededPngLimit = true;
                }
            }
            // Example label: a single oversized PNG becomes "GIF met 1 beeld (PNG te groot)".
            string kindText = !asGif
                ? (_settings.PngMode == 1 ? "PNG (eigen schrijver)" : "PNG")
                : (isSingle
                    ? (exceededPngLimit ? "GIF met 1 beeld (PNG te groot)" : "GIF met 1 beeld")
                    : $"GIF met {frames.Count} beelden");
            await SendFileCoreAsync(fileBytes, asGif, slot, what, kindText);
            // RecordLast gets gifDelays, so a single frame is recorded with [1000].
            RecordLast(Cur.Entry.Id, frames, gifDelays, name + " (" + kindText + ")");
            if (slot > 0)
            {
                // A local copy of the encoded file is stored per device and slot, and the slot is
                // played afterwards if the entry asks for it.
                string copyPath = SlotStore.Save(DeviceKey, slot, fileBytes, asGif);
                RegisterSlot(slot, name, kind ?? (frames.Count > 1 ? "Animatie" : "Plaatje"), copyPath);
                if (Cur.Entry.PlayAfterSave)
                    await SendAsync(LedProtocol.PlaySlots([(byte)slot]));
            }
        });
    }

    private async Task SendContentAsync(List<Bitmap> frames, List<int> delays,
        string what, string kind, string name, CheckBox saveChk, NumericUpDown slotNum)
    {
        // An unchecked save box means slot 0, which shows the content without storing it.
        int slot = saveChk.Checked ? (int)slotNum.Value : 0;
        try { await SendFramesAsync(frames, delays, what, kind, name, slot); }
        catch (Exception ex) { AddLog("Fout: " + ex.Message); _status.Text = "Versturen mislukt: " + ex.Message; }
    }

    private ulong DeviceKey => Cur.Entry.Address;

    /// <summary>
    /// Example: "  Hello\nWorld " becomes "Hello World". Whitespace alone gives "(leeg)", and text
    /// longer than 24 characters is cut to 24 plus "...".
    /// </summary>
    private static string ShortName(string text)
    {
        string clean = text.Trim().Replace('\r', ' ').Replace('\n', ' ');
        if (clean.Length == 0) clean = "(leeg)";
        return clean.Length <= 24 ? clean : clean[..24] + "...";
    }

    /// <summary>
    /// Slot records are filtered by the current entry's Address (DeviceKey).
    /// </summary>
    private IEnumerable<SlotEntry> CurrentSlotEntries() => _settings.Slots.Where(s => s.Device == DeviceKey);

    /// The first free slot of the four; slot 4 when all are taken.
    private int NextFreeSlot()
    {
        // Example: used {1, 2, 4} gives 3; when every slot is used, the last one is returned and
        // will be overwritten.
        var used = CurrentSlotEntries().Select(s => s.Slot).ToHashSet();
        for (int q = 1; q <= DisplaySlots.Count; q++)
            if (!used.Contains(q)) return q;
        return DisplaySlots.Count;
    }

    private void SuggestSlot()
    {
        // Both the image slot box and the text slot box get the same suggestion.
        int slot = NextFreeSlot();
        _imgSlotNum.Value = slot;
        _textSlotNum.Value = slot;
    }

    private void RegisterSlot(int slot, string name, string kind, string copyFile)
        => RegisterSlotFor(DeviceKey, slot, name, kind, copyFile);
}
