/*
 * Ties the display list selection, which is one display or one group, to the right-hand pages,
 * header, status strip and log, and samples signal strength and drives the music rhythm for
 * connected displays. A list selection change stores the new id, then ApplySelection rebuilds the
 * tab pages, loads every page's controls with redraw suspended, and refreshes the previews, header
 * and button states. OnUiTick repeats the header, status and enablement refresh on each timer
 * tick, and it repaints the list only when a signature of the shown fields changes. Group
 * membership comes from ActiveMembers, and group contexts are resolved against _displays by entry
 * id. Rhythm frames arrive through OnRhythmFrame, which marshals UI work with BeginInvoke and
 * sends each packet on a background task, allowing one send at a time.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PixelShow;

internal sealed partial class MainForm : Form, IDisplayController
{
    /// <summary>
    /// Returns the connected contexts in member order: each active member's DisplayId is looked up
    /// in _displays, and members whose display is not loaded are dropped. A display listed twice
    /// among the members appears twice.
    /// </summary>
    private List<DisplayContext> GroupContexts(GroupEntry g)
    {
        return
            (from m in ActiveMembers(g)
             select (from d in _displays
                     where d.Entry.Id == m.DisplayId
                     select d).FirstOrDefault() into c
             where c != null
             select c).ToList();
    }

    /// <summary>
    /// Gives each display the first group in settings order that actively contains it, or null when
    /// no group does. Members outside the grid or without a display are ignored.
    /// </summary>
    private void LinkGroups()
    {
        foreach (DisplayContext item in _displays)
        {
            item.Group = (from g in _settings.Groups
                          where ActiveMembers(g).Any((GroupSlotRef m) => m.DisplayId == item.Entry.Id)
                          select g).FirstOrDefault();
        }
    }

    private void OnListSelectionChanged()
    {
        // Set while the list is being refilled, so the selection events raised by that refill do
        // not save or apply a selection.
        if (_updatingList)
        {
            return;
        }

        // At most one of these two is non-null. Both are null when the list has no selection or
        // the item is of another type.
        _selCtx = _list.SelectedItem as DisplayContext;
        _selGroup = _list.SelectedItem as GroupEntry;
        string? selectedId = _selCtx?.Entry.Id ?? _selGroup?.Id;
        // Settings are saved only when the selected id actually changes. This avoids a save on
        // every re-selection of the same item.
        if (selectedId != _settings.SelectedId)
        {
            _settings.SelectedId = selectedId;
            _settings.Save();
        }

        ApplySelection();
    }

    private void ApplySelection()
    {
        // With nothing selected, the page area is replaced by the placeholder and only the status
        // strip is updated.
        bool visible = _selCtx != null || _selGroup != null;
        _right.Visible = visible;
        _placeholder.Visible = !visible;
        _btnEdit.Enabled = visible;
        _btnRemove.Enabled = visible;
        if (!visible)
        {
            UpdateStatusStrip();
            return;
        }

        // The flag stays raised while the Load methods fill the controls. The finally block lowers
        // it even when a loader throws.
        _updatingUi = true;
        SetRedraw(_right, on: false);
        _right.SuspendLayout();
        try
        {
            ShowPages();
            LoadScreenControls();
            LoadTickerControls();
            LoadScriptControls();
            LoadSetupControls();
            LoadMemoryControls();
            LoadBadgeControls();
            UpdateEnabled();
        }
        catch
        {
            // On failure the second try block below never runs, so redraw is switched back on here
            // before the exception is passed on. Otherwise the panel would stay frozen.
            SetRedraw(_right, on: true);
            throw;
        }
        finally
        {
            _updatingUi = false;
            _right.ResumeLayout(performLayout: true);
        }

        try
        {
            RefreshSlotList();
            if (_selCtx != null)
            {
                SuggestSlot();
            }

            // The crop is discarded only when the target canvas size changes. It therefore
            // survives switching between displays of equal size.
            var target = TargetSize();
            if (target != _lastTarget)
            {
                _crop = null;
                _lastTarget = target;
            }

            UpdateImagePreview();
            UpdateTextPreview();
            UpdateScoreMode();
            RefreshHeaderAndState();
        }
        finally
        {
            SetRedraw(_right, on: true);
            _right.Invalidate(invalidateChildren: true);
        }
    }

    /// <summary>
    /// Sends message 11 with 1 to switch redraw on or 0 to switch it off. The call is skipped
    /// without a handle, because reading Handle would create one.
    /// </summary>
    private static void SetRedraw(Control c, bool on)
    {
        if (c.IsHandleCreated)
        {
            SendMessage(c.Handle, 11, on ? 1 : 0, IntPtr.Zero);
        }
    }

    private void ShowPages()
    {
        // Null when no tab is selected. No page caption matches null, so the first page is then
        // chosen below.
        string previous = _tabs.SelectedTab?.Text;
        // The tab pages are rebuilt for every selection. The previously chosen tab is then
        // restored by its caption, if that caption exists in the new set.
        // Mono's TabControl fails when the page that holds the focus is removed, so the focus moves first;
        // also when the window is not active (a dialog just closed) and its active control is on a page.
        if (_tabs.ContainsFocus || _tabs.Contains(_split.ActiveControl)) _split.ActiveControl = _list;
        _tabs.TabPages.Clear();
        if (_selCtx?.Entry is { IsBadge: true })
        {
            _tabs.TabPages.AddRange(_pgBadgeMsgs, _pgBadgeSet);
        }
        else if (_selGroup != null)
        {
            _tabs.TabPages.AddRange(_pgImage, _pgText, _pgTicker, _pgScore, _pgSetup, _pgGroupCtl);
        }
        else
        {
            _tabs.TabPages.AddRange(_pgImage, _pgText, _pgSlots, _pgTicker, _pgClock, _pgScore, _pgMusic, _pgTools, _pgScreen);
        }

        if (_tabs.TabPages.Cast<TabPage>().FirstOrDefault((TabPage p) => p.Text == previous) is { } selectedTab)
        {
            _tabs.SelectedTab = selectedTab;
        }
        // Without the chosen tab Mono selects the first page only when it is enabled (Selecting cancels
        // it otherwise), and then shows none; Windows shows the first. UpdateEnabled sets the pages next.
        if (_tabs.SelectedIndex < 0)
        {
            _tabs.TabPages[0].Enabled = true;
            _tabs.SelectedIndex = 0;
        }

        // Per-display save-to-slot controls and the native option do not apply to a group. The
        // native box is unchecked before it is disabled so it cannot stay on while greyed out.
        bool group = _selGroup != null;
        _imgSaveChk.Enabled = !group;
        _imgSlotLbl.Enabled = !group;
        _imgSlotNum.Enabled = !group;
        _textSaveChk.Enabled = !group;
        _textSlotLbl.Enabled = !group;
        _textSlotNum.Enabled = !group;
        if (group && _nativeChk.Checked)
        {
            _nativeChk.Checked = false;
        }
        _nativeChk.Enabled = !group;
        UpdateNativeEnabled();
        _imgSend.Text = (group ? "Naar groep sturen" : "Naar display sturen");
        _textSend.Text = (group ? "Naar groep sturen" : "Naar display sturen");
        UpdateScoreMode();
        UpdatePreviewStrip();
    }

    private (int w, int h) TargetSize()
    {
        // Copied to a local so the null check and the use refer to the same group.
        GroupEntry selGroup = _selGroup;
        if (selGroup != null)
        {
            // GroupTileSize throws when the members differ in size. In that case the canvas falls
            // back to 64 × 16 tiles so the previews still get a size.
            try
            {
                return GroupCanvasSize(selGroup, GroupTileSize(selGroup));
            }
            catch
            {
                return GroupCanvasSize(selGroup, (64, 16));
            }
        }

        DisplayContext selCtx = _selCtx;
        if (selCtx == null)
        {
            return (64, 16);
        }

        // A single display uses its own size. With nothing selected the canvas is 64 × 16.
        return (selCtx.Width, selCtx.Height);
    }

    /// <summary>
    /// True for the selected display itself, or for any display that is an active member of the
    /// selected group.
    /// </summary>
    private bool IsShown(DisplayContext c)
    {
        if (c != _selCtx)
        {
            GroupEntry selGroup = _selGroup;
            return selGroup != null && GroupContexts(selGroup).Contains(c);
        }

        return true;
    }

    private void RefreshHeaderAndState()
    {
        // Group row states and group info are refreshed only when a group is selected. The header,
        // strip and enablement are refreshed in every case.
        if (_selGroup != null)
        {
            DebugLog.Step("kop: groepsregels");
            UpdateGroupRowStates();
            DebugLog.Step("kop: groepsinfo");
            UpdateGroupInfo();
        }
        DebugLog.Step("kop: titel");
        UpdateHeader();
        DebugLog.Step("kop: statusbalk");
        UpdateStatusStrip();
        DebugLog.Step("kop: knoppen aan/uit");
        UpdateEnabled();
        DebugLog.Step("kop: klaar");
    }

    /// <summary>
    /// Builds one string from every field the list draws, one segment per display and per group. A
    /// group name is included only while the display is in an active group, and each group
    /// contributes its shape, member count and connected count.
    /// </summary>
    private string ListSignature()
    {
        StringBuilder sb = new StringBuilder();
        foreach (DisplayContext displayContext in _displays)
        {
            sb.Append(displayContext.Title).Append('|').Append((int)displayContext.State).Append('|')
              .Append(displayContext.InActiveGroup ? displayContext.Group?.Name : null).Append('|')
              .Append(displayContext.ManualOff).Append('|')
              .Append(displayContext.InRange).Append('|').Append(displayContext.SizeText).Append(';');
        }
        foreach (GroupEntry group in _settings.Groups)
        {
            List<DisplayContext> list = GroupContexts(group);
            sb.Append(group.Name).Append('|').Append(group.Columns).Append('x')
              .Append(group.Rows).Append('|').Append(list.Count).Append('|')
              .Append(list.Count((DisplayContext m) => m.IsConnected)).Append(';');
        }

        return sb.ToString();
    }

    private void OnUiTick()
    {
        DebugLog.Beat();
        DebugLog.Step("tik: lijst");
        // The list is invalidated only when the signature differs from the previous tick, so an
        // idle list is not repainted every tick.
        string signature = ListSignature();
        if (signature != _listSignature)
        {
            _listSignature = signature;
            _list.Invalidate();
        }

        DebugLog.Step("tik: signaal");
        PollUsbBadges();
        SampleSignals();
        DebugLog.Step("tik: kop en status");
        // Order matters: signals and USB badges are sampled before the header and strip read them,
        // and auto-connect runs last.
        RefreshHeaderAndState();
        DebugLog.Step("tik: automatisch verbinden");
        AutoConnectPass();
        DebugLog.Step("tik: klaar");
    }

    private void UpdateHeader()
    {
        DisplayContext selCtx = _selCtx;
        if (selCtx != null)
        {
            _title.Text = selCtx.Title;
            if (selCtx.InActiveGroup && selCtx.Group is { } group)
            {
                _subTitle.Text = "Onderdeel van groep " + group.Name + ". Afbeelding en tekst bedien je via de groep.";
                _subTitle.ForeColor = Color.FromArgb(180, 95, 0);
            }
            else
            {
                // The device name prefix is shown only when both a custom name and a device name
                // are set. Without a custom name the title presumably already carries the device
                // name.
                string text = (string.IsNullOrWhiteSpace(selCtx.Entry.CustomName) || string.IsNullOrWhiteSpace(selCtx.Entry.DeviceName)) ? "" : Loc.T("Apparaat " + selCtx.Entry.DeviceName + " · ");
                _subTitle.Text = text + DisplayStateText(selCtx);
                _subTitle.ForeColor = SystemColors.GrayText;
            }

            // Three states: Connecting shows the busy text, On offers disconnect, and any other
            // state offers connect. The button is disabled only while connecting.
            _connectBtn.Text = ((selCtx.State == LinkState.Connecting) ? "Verbinden..." : ((selCtx.State != LinkState.On) ? "Verbinden" : "Verbreken"));
            _connectBtn.Enabled = selCtx.State != LinkState.Connecting;
            return;
        }

        GroupEntry selGroup = _selGroup;
        if (selGroup != null)
        {
            List<DisplayContext> list = GroupContexts(selGroup);
            _title.Text = selGroup.Name;
            _subTitle.Text = $"Groep van {ShapeText(selGroup)} · {list.Count((DisplayContext m) => m.IsConnected)} van {list.Count} verbonden";
            _subTitle.ForeColor = SystemColors.GrayText;
            bool ready = GroupReady(selGroup);
            bool anyConnecting = list.Any((DisplayContext m) => m.State == LinkState.Connecting);
            // A group offers disconnect only when GroupReady holds. It cannot be used with no
            // members or while any member is still connecting.
            _connectBtn.Text = anyConnecting ? "Verbinden..." : ready ? "Groep verbreken" : "Groep verbinden";
            _connectBtn.Enabled = list.Count > 0 && !anyConnecting;
        }
    }

    private static string SignalState(DisplayContext c)
    {
        // For a connected display the RSSI is trusted only if it was sampled less than 10 seconds
        // ago and is non-zero; otherwise the text is the unknown text. A disconnected display
        // shows its last RSSI when in range.
        if (c.State == LinkState.On)
        {
            if ((DateTime.Now - c.SignalAt).TotalSeconds < 10.0 && c.Rssi != 0)
            {
                return SignalText(c.Rssi);
            }

            return "onbekend";
        }

        if (!c.InRange)
        {
            return "Buiten bereik";
        }

        return SignalText(c.Rssi);
    }

    private void SampleSignals()
    {
        // Samples on every second tick: tick 1 returns, tick 2 samples, tick 3 returns.
        if (++_signalTick % 2 != 0)
        {
            return;
        }

        foreach (DisplayContext ctx in _displays)
        {
            // Skips badges, displays that are not connected, and displays whose previous read is
            // still running. SignalBusy is cleared in finally, so a failed read does not block
            // later samples.
            if (!ctx.IsConnected || ctx.SignalBusy || ctx.Entry.IsBadge)
            {
                continue;
            }

            ctx.SignalBusy = true;
            _ = Task.Run(async () =>
            {
                try
                {
                    if (await ctx.Client.TryReadRssiAsync().ConfigureAwait(continueOnCapturedContext: false) is { } val)
                    {
                        ctx.Rssi = val;
                        ctx.SignalAt = DateTime.Now;
                    }
                }
                finally
                {
                    ctx.SignalBusy = false;
                }
            });
        }
    }

    /// <summary>
    /// Zero means no reading. Otherwise the RSSI is banded: -55 gives good, -70 gives reasonable,
    /// and -80 gives weak.
    /// </summary>
    private static string SignalText(short rssi)
    {
        if (rssi == 0)
        {
            return "onbekend";
        }

        string quality = ((rssi >= -60) ? "goed" : ((rssi >= -75) ? "redelijk" : "zwak"));
        return $"{rssi} dBm ({quality})";
    }

    private void UpdateStatusStrip()
    {
        DisplayContext selCtx = _selCtx;
        if (selCtx != null)
        {
            // A USB display shows its connection type instead of an address, and it has no signal
            // text.
            _stripType.Text = "Scherm: " + selCtx.SizeText + (selCtx.PasswordSet ? " (wachtwoord actief)" : "");
            _stripMac.Text = (selCtx.Entry.IsUsb ? "Aansluiting: USB" : ("Adres: " + BleAddress.Format(selCtx.Entry.Address)));
            _stripMac.Visible = true;
            _stripLink.Text = "Verbinding: " + selCtx.State switch
            {
                LinkState.Connecting => "bezig...",
                LinkState.On => "verbonden",
                _ => "niet verbonden",
            };
            _stripSignal.Text = (selCtx.Entry.IsUsb ? "" : ("Signaal: " + SignalState(selCtx)));
        }
        else
        {
            GroupEntry selGroup = _selGroup;
            if (selGroup != null)
            {
                var (w, h) = TargetSize();
                List<DisplayContext> list = GroupContexts(selGroup);
                // A mirrored group reports the size of each display. Otherwise it reports the
                // combined group canvas from TargetSize.
                _stripType.Text = (selGroup.Mirror ? $"Elk display: {w} × {h}" : $"Groepsbeeld: {w} × {h}");
                _stripMac.Visible = false;
                _stripLink.Text = $"Verbinding: {list.Count((DisplayContext m) => m.IsConnected)} van {list.Count} verbonden";
                _stripSignal.Text = "";
            }
            else
            {
                _stripType.Text = "Scherm: –";
                _stripMac.Visible = false;
                _stripLink.Text = "Verbinding: –";
                _stripSignal.Text = "";
            }
        }

        // The signal field is hidden whenever its text is empty: for USB displays, for groups, and
        // when nothing is selected.
        _stripSignal.Visible = _stripSignal.Text.Length > 0;
    }

    private void UpdateEnabled()
    {
        DisplayContext selCtx = _selCtx;
        GroupEntry selGroup = _selGroup;
        bool connected = selCtx?.IsConnected ?? false;
        bool inActiveGroup = selCtx?.InActiveGroup ?? false;
        _screenMenuState?.Invoke();
        // A badge has only its two pages, which are always enabled. Only its send button depends
        // on the connection and on no send being in progress.
        if (selCtx != null && selCtx.Entry.IsBadge)
        {
            _pgBadgeMsgs.Enabled = true;
            _pgBadgeSet.Enabled = true;
            _bdSend.Enabled = (connected && !_sending);
            return;
        }

        bool groupReady = selGroup != null && GroupReady(selGroup);

        // Rule used below: with a group selected, a page needs GroupReady. With a single display
        // it needs a connection and must not belong to an active group, because such a display is
        // driven through its group.
        _pgImage.Enabled = (selGroup != null ? groupReady : (connected && !inActiveGroup));
        _pgText.Enabled = (selGroup != null ? groupReady : (connected && !inActiveGroup));
        _pgTicker.Enabled = (selGroup != null ? groupReady : (connected && !inActiveGroup));
        _pgClock.Enabled = (connected && !inActiveGroup);
        _pgScore.Enabled = (selGroup != null ? groupReady : (connected && !inActiveGroup));
        // Slots and tools need only a connection, even for a display that is a group member.
        _pgSlots.Enabled = connected;
        _pgMusic.Enabled = (connected && !inActiveGroup);
        UpdatePreviewEnabled();
        _pgTools.Enabled = connected;
        _cardView.Enabled = connected;
        _pgGroupCtl.Enabled = (selGroup != null && GroupContexts(selGroup).Any((DisplayContext m) => m.IsConnected));
        _grpReplay.Enabled = groupReady;
        _grpIdentify.Enabled = groupReady;
        _imgSend.Enabled = (selGroup != null ? groupReady : (connected && !inActiveGroup));
        _textSend.Enabled = (selGroup != null ? groupReady : (connected && !inActiveGroup));
        // A group can send a score only when it is ready and GroupSupportsScore accepts it.
        _scSend.Enabled = ((selGroup != null) ? (groupReady && GroupSupportsScore(selGroup)) : (connected && !inActiveGroup));
        foreach (Button slotButton in _slotButtons)
        {
            slotButton.Enabled = connected;
        }

        _rssNowBtn.Enabled = (selGroup != null ? groupReady : connected);
        _phpNowBtn.Enabled = (selGroup != null ? groupReady : connected);
        // If the current tab became disabled, selection moves to the first enabled page. When none
        // is enabled it falls back to the setup or screen page, but only if that page is in the
        // current set.
        if (_tabs.SelectedTab is { Enabled: false })
        {
            TabPage firstEnabled = _tabs.TabPages.Cast<TabPage>().FirstOrDefault((TabPage p) => p.Enabled) ?? ((selGroup != null) ? _pgSetup : _pgScreen);
            if (_tabs.TabPages.Contains(firstEnabled))
            {
                _tabs.SelectedTab = firstEnabled;
            }
        }
    }

    private void ShowLogWindow()
    {
        // Only one log window exists at a time. A live one is brought forward instead of opening a
        // second.
        if (_logForm is { IsDisposed: false })
        {
            _logForm.Activate();
            return;
        }

        _logForm = new LogForm(() => _logEntries, BuildLogFilters, delegate
        {
            _logEntries.Clear();
        });
        // Clearing the field on close makes the next call build a new window, since the disposed
        // one is not reused.
        _logForm.FormClosed += delegate
        {
            _logForm = null;
        };
        _logForm.StartPosition = FormStartPosition.Manual;
        // Placed 40 and 80 pixels from the main form's corner, clamped so neither coordinate goes
        // below zero.
        _logForm.Location = new Point(Math.Max(0, Left + 40), Math.Max(0, Top + 80));
        _logForm.Show(this);
    }

    private IReadOnlyList<LogFilter> BuildLogFilters()
    {
        // The first filter always accepts every entry. After it come one filter per display and
        // one per group, in list order.
        List<LogFilter> list = new List<LogFilter>
        {
            new LogFilter(Loc.T("Alle displays en groepen"), (LogEntry _) => true, "")
        };
        foreach (DisplayContext displayContext in _displays)
        {
            // Copied to locals so each filter's lambda holds its own display's values.
            string id = displayContext.Entry.Id;
            string btName = (string.IsNullOrWhiteSpace(displayContext.Entry.DeviceName) ? Loc.T("naam onbekend") : displayContext.Entry.DeviceName);
            string btAddress = BleAddress.Format(displayContext.Entry.Address);
            list.Add(new LogFilter(displayContext.Title + " (" + btName + ")", (LogEntry e) => e.DisplayId == id, Loc.T($"Display: {displayContext.Title} · Bluetooth-naam: {btName} · adres {btAddress}")));
        }

        foreach (GroupEntry group in _settings.Groups)
        {
            string gid = group.Id;
            // Membership is captured when the filters are built. A group filter matches entries
            // tagged with the group id or with any of these member display ids.
            HashSet<string?> memberIds = new HashSet<string?>(from m in ActiveMembers(@group)
                                                              select m.DisplayId);
            string memberNames = string.Join(", ", from c in GroupContexts(@group)
                                                   select c.Title);
            list.Add(new LogFilter(Loc.T("Groep: " + group.Name), (LogEntry e) => e.GroupId == gid || (e.DisplayId != null && memberIds.Contains(e.DisplayId)), Loc.T($"Groep: {group.Name} · displays: {((memberNames.Length == 0) ? "geen" : memberNames)}")));
        }

        return list;
    }

    private void AddLog(string line)
    {
        // A display being operated on takes precedence over the selected one. Without either, the
        // entry is tagged with the selected group's id, or with no id.
        DisplayContext displayContext = _opCtx ?? _selCtx;
        if (displayContext != null)
        {
            AddLogFor(displayContext, line);
        }
        else
        {
            AddLogRaw(null, _selGroup?.Id, "", line);
        }
    }

    private void LogGroup(GroupEntry g, string line)
    {
        AddLogRaw(null, g.Id, "", line);
    }

    private void AddLogFor(DisplayContext ctx, string line)
    {
        // The display title is used as a label only when more than one display is loaded. The
        // entry is also tagged with the display's current group.
        AddLogRaw(ctx.Entry.Id, ctx.Group?.Id, (_displays.Count > 1) ? ctx.Title : "", line);
    }

    private void AddLogGeneral(string line)
    {
        AddLogRaw(null, null, "", line);
    }

    private void AddLogRaw(string displayId, string groupId, string label, string text)
    {
        LogEntry logEntry = new LogEntry(DateTime.Now, displayId, groupId, label, text);
        _logEntries.Add(logEntry);
        DebugLog.Write((string.IsNullOrEmpty(label) ? "" : (label + ": ")) + text);
        // Once the count passes MaxLogEntries, the oldest 1000 entries are dropped in one step
        // rather than one per addition.
        if (_logEntries.Count > MaxLogEntries)
        {
            _logEntries.RemoveRange(0, 1000);
        }

        _logForm?.Append(logEntry);
    }

    private static string FormatAddress(ulong a)
    {
        return BleAddress.Format(a);
    }

    private Control BuildMusicPage()
    {
        // The item order matters: index 1 is the microphone, and FillMusicDevices and StartRhythm
        // test SelectedIndex == 1.
        _musicSource.Items.AddRange(Loc.Many(["Geluid van deze pc (wat je hoort)", "Microfoon"]));
        _musicSource.SelectedIndex = 0;
        _musicSource.SelectedIndexChanged += delegate
        {
            FillMusicDevices();
        };
        FillMusicDevices();
        _musicStyle.Items.AddRange(Loc.Many(["Spectrum 1", "Spectrum 2", "Spectrum 3", "Spectrum 4", "Spectrum 5", "Volume 1", "Volume 2"]));
        _musicStyle.SelectedIndex = 0;
        _musicStart = Ui.Btn("Starten", StartRhythm);
        _musicStop = Ui.Btn("Stoppen", StopRhythm);
        _musicStop.Enabled = false;
        GroupBox card = Ui.Card("Muziekritme", Ui.Line(Ui.Lbl("Bron:", 0), _musicSource), Ui.Line(Ui.Lbl("Apparaat:", 0), _musicDevice, Ui.Btn("Vernieuwen", FillMusicDevices)), Ui.Lbl("Stijl (klik een voorbeeld aan):", 0), BuildRhythmTiles(), Ui.Line(Ui.Lbl("Gevoeligheid:", 0), _musicSens), Ui.Line(_musicStart, _musicStop, _musicState), Ui.Line(Ui.Lbl("Niveau:", 0), _musicLevel), Ui.Hint("PixelShow luistert naar het geluid en stuurt tien keer per seconde de balkjes of het volume naar het display. De stijlen tekent het display zelf; PixelShow stuurt alleen de uitslag (bij Volume 1 en 2 het volume van het geluid). Stuur na afloop een plaatje, tekst of de klok om het display weer iets anders te laten tonen.", 600), Ui.Hint("Microfoon: sommige laptopmicrofoons hebben slimme software die alleen stemmen doorlaat en andere geluiden wegfiltert. Dan reageert het ritme nauwelijks op muziek. Zet in de geluidsinstellingen van Windows dan spraakverbetering of ruisonderdrukking uit voor die microfoon. Lukt dat niet, kies dan de bron \"Geluid van deze pc\" of gebruik een externe microfoon.", 600));
        // Changing the style while running only updates the label. OnRhythmFrame reads the index
        // for every frame, so the new style applies from the next frame.
        _musicStyle.SelectedIndexChanged += delegate
        {
            if (_rhythm?.Running == true)
            {
                _musicState.Text = $"Bezig: {_musicStyle.SelectedItem}.";
            }
        };
        // Sensitivity is pushed to a running engine immediately. StartRhythm sets it again on each
        // start.
        _musicSens.ValueChanged += delegate
        {
            if (_rhythm != null)
            {
                _rhythm.Sensitivity = _musicSens.Value;
            }
        };
        return Ui.Page(card);
    }

    private void FillMusicDevices()
    {
        // Entry 0 is always the system default device. Real devices follow from index 1, offset by
        // one from _musicDevices.
        _musicDevice.Items.Clear();
        _musicDevice.Items.Add(Loc.T("Standaardapparaat van Windows"));
        // The previous device objects are disposed before the list is replaced.
        foreach (NAudio.CoreAudioApi.MMDevice device in _musicDevices)
        {
            device.Dispose();
        }

        // Reset to empty first, so that if enumeration throws, the list does not keep the devices
        // just disposed.
        _musicDevices = new List<NAudio.CoreAudioApi.MMDevice>();
        try
        {
            _musicDevices = RhythmEngine.Devices(_musicSource.SelectedIndex == 1);
            foreach (NAudio.CoreAudioApi.MMDevice device in _musicDevices)
            {
                _musicDevice.Items.Add(device.FriendlyName);
            }
        }
        catch (Exception ex)
        {
            AddLog("Audioapparaten opvragen mislukt: " + ex.Message);
        }

        // Index 0 always exists because the default entry is added first.
        _musicDevice.SelectedIndex = 0;
    }

    private void StartRhythm()
    {
        DisplayContext cur = Cur;
        if (!cur.IsConnected)
        {
            _status.Text = "Verbind eerst met het display.";
            return;
        }

        try
        {
            _rhythm ??= new RhythmEngine();
            // Detaching before attaching keeps a single handler when the engine is started again.
            _rhythm.Frame -= OnRhythmFrame;
            _rhythm.Frame += OnRhythmFrame;
            _rhythm.Sensitivity = _musicSens.Value;
            _rhythmCtx = cur;
            _rhythmFrames = 0;
            // Index 0 or an out-of-range index gives null, which means the default device. Index
            // 2, for example, maps to _musicDevices[1].
            NAudio.CoreAudioApi.MMDevice device = ((_musicDevice.SelectedIndex > 0 && _musicDevice.SelectedIndex - 1 < _musicDevices.Count) ? _musicDevices[_musicDevice.SelectedIndex - 1] : null);
            _rhythm.Start(_musicSource.SelectedIndex == 1, device);
            _musicStart.Enabled = false;
            _musicStop.Enabled = true;
            _musicState.Text = $"Bezig: {_musicStyle.SelectedItem}.";
            AddLog($"Muziekritme gestart voor {cur.Title} ({_musicSource.SelectedItem}, {_musicDevice.SelectedItem}).");
        }
        catch (Exception ex)
        {
            _musicState.Text = "Starten mislukt.";
            AddLog("Muziekritme starten mislukt: " + ex.Message);
            _status.Text = "Muziekritme starten mislukt: " + ex.Message;
        }
    }

    private void StopRhythm()
    {
        _rhythm?.Stop();
        // Clearing the target makes OnRhythmFrame ignore any frame that is still arriving.
        _rhythmCtx = null;
        _musicLevel.Value = 0;
        _musicState.Text = "Gestopt.";
        _musicStart?.Enabled = true;
        _musicStop?.Enabled = false;
    }

    private void OnRhythmFrame(byte[] bands, int volume)
    {
        DisplayContext ctx = _rhythmCtx;
        if (ctx == null)
        {
            return;
        }

        // Called with BeginInvoke and Invoke around it, so this handler runs off the UI thread.
        // Every control access below is marshalled.
        RememberLiveSound(bands, volume);
        int frameNo = ++_rhythmFrames;
        try
        {
            // If BeginInvoke throws, for example because the form's handle is gone, the frame is
            // abandoned.
            BeginInvoke(() =>
            {
                _musicLevel.Value = Math.Min(100, volume);
                if (frameNo % 10 == 0)
                {
                    _musicState.Text = $"Bezig: {_musicStyle.SelectedItem}. Niveau {volume}.";
                }
            });
        }
        catch
        {
            return;
        }

        // A dropped connection stops the rhythm on the UI thread instead of sending into a closed
        // link.
        if (!ctx.IsConnected)
        {
            try
            {
                BeginInvoke(StopRhythm);
            }
            catch
            {
            }

            return;
        }

        // Only one send is in flight at a time. Frames arriving during a send are skipped, not
        // queued.
        if (_rhythmBusy)
        {
            return;
        }

        _rhythmBusy = true;
        int style = 0;
        try
        {
            // The style is read synchronously, because the combo box may only be read on the UI
            // thread.
            Invoke(() => style = _musicStyle.SelectedIndex);
        }
        catch
        {
            _rhythmBusy = false;
            return;
        }

        byte[] rhythmPacket;
        // Styles 0 to 4 are spectrum charts built from the bands. Styles 5 and 6 send a volume
        // position from 0 to 7 with flag 1 or 0. Volume 64 gives 64 × 7 / 100 = 4.48, which rounds
        // to 4.
        if (style <= 4)
        {
            rhythmPacket = LedProtocol.RhythmChart(style, bands);
        }
        else
        {
            int position = (int)Math.Round(volume * 7.0 / 100.0);
            rhythmPacket = LedProtocol.RhythmLevel(position, (style == 5) ? 1 : 0);
        }

        _ = Task.Run(async () =>
        {
            try
            {
                if (_transport == TransportMode.Temp)
                {
                    _ = await ctx.Client.SendTempDataAsync(rhythmPacket).ConfigureAwait(continueOnCapturedContext: false);
                }
                else
                {
                    await ctx.Client.WriteAsync(rhythmPacket, preferWithResponse: false).ConfigureAwait(continueOnCapturedContext: false);
                }
            }
            catch (Exception ex) when (frameNo <= 3)
            {
                BeginInvoke(() =>
                {
                    AddLog($"LET OP: het display neemt het ritme niet aan ({ex.Message}). Waarschijnlijk is {ctx.Title} van groep wisselen verbinding verbroken; verbind het opnieuw en start het ritme opnieuw.");
                });
            }
            finally
            {
                _rhythmBusy = false;
            }
        });
    }

    /// <summary>
    /// A member counts only when its row and column lie inside the group's current grid and a
    /// display is assigned. After a grid shrinks from 3 × 1 to 2 × 1, the member at column 2 is
    /// ignored.
    /// </summary>
    private static IEnumerable<GroupSlotRef> ActiveMembers(GroupEntry g)
    {
        return from m in g.Members
               where m.Row < g.Rows && m.Column < g.Columns && m.DisplayId != null
               select m;
    }

    /// <summary>
    /// A group is ready when it is not released, has at least one resolved member, and every member
    /// is connected. An empty group is never ready.
    /// </summary>
    private bool GroupReady(GroupEntry g)
    {
        List<DisplayContext> list = GroupContexts(g);
        if (!g.Released && list.Count > 0)
        {
            return list.All((DisplayContext m) => m.IsConnected);
        }

        return false;
    }
}
