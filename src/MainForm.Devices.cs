/*
 * Connects, monitors and removes the app's displays: LED screens through their BLE client, and
 * badges through a badge link over Bluetooth or USB. Every connect attempt, manual or automatic,
 * waits on _connectGate, so only one runs at a time; for Bluetooth the scanner is stopped during
 * the attempt and restarted afterwards. Scan results collect in _found, which feeds the add dialog
 * and the signal fields of known displays. Display and group entries live in _settings and are
 * saved after each change. RequestAsync pairs a written command with a reply by setting a matcher
 * and a completion source on the context for the length of one request.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace PixelShow;

internal sealed partial class MainForm : Form, IDisplayController
{
    /// <summary>
    /// Badge version of ConnectAsync, which calls it once the state is Off and a badge link exists.
    /// The state is set to Connecting before the gate is awaited, so the list shows the badge as
    /// waiting. On success the size comes from the entry and TypeKnown is set, because no type
    /// query is sent to a badge.
    /// </summary>
    private async Task ConnectBadgeAsync(DisplayContext ctx, bool manual)
    {
        var link = ctx.Badge!;
        var ble = !ctx.Entry.IsUsb;
        ctx.State = LinkState.Connecting;
        _list.Invalidate();
        RefreshHeaderAndState();
        if (manual) _status.Text = "Verbinden met " + ctx.Title + "...";
        await _connectGate.WaitAsync();
        // Marks the entry being connected until the finally block clears it.
        _connecting.Entry = ctx.Entry;
        // USB badges do not use the Bluetooth scanner, so they leave it running.
        if (ble) await Task.Run(_scanner.StopScan);
        var connected = false;
        try
        {
            // The display was switched off by hand while this automatic attempt waited for the
            // gate. The attempt is dropped, and the finally block still releases the gate and
            // restarts the scan.
            if (!manual && ctx.ManualOff)
            {
                ctx.State = LinkState.Off;
                return;
            }
            if (ble)
            {
                // Keeps at least 2000 ms between the last disconnect and a new attempt; for
                // example, a disconnect 500 ms ago gives a 1500 ms wait. The elapsed time is capped
                // before the cast, so a first attempt (LastDisconnect unset) waits 0 ms.
                var left = 2000 - (int)Math.Min(2000, (DateTime.Now - ctx.LastDisconnect).TotalMilliseconds);
                if (left > 0) await Task.Delay(left);
            }
            try
            {
                // WaitAsync turns a connect that is still running after 25 seconds into a
                // TimeoutException, which the catch blocks handle.
                await link.ConnectAsync().WaitAsync(TimeSpan.FromSeconds(25));
            }
            catch (Exception) when (manual && ble)
            {
                // Only a manual Bluetooth attempt gets this one retry after 1500 ms. Automatic and
                // USB failures go straight to the outer catch.
                link.Disconnect();
                await Task.Delay(1500);
                await link.ConnectAsync().WaitAsync(TimeSpan.FromSeconds(25));
            }
            ctx.State = LinkState.On;
            ctx.DirectMode = false;
            ctx.Width = ctx.Entry.BadgeWidth;
            ctx.Height = ctx.Entry.BadgeHeight;
            ctx.TypeKnown = true;
            connected = true;
            AddLogFor(ctx, ble ? "Verbonden via Bluetooth (badge)." : "Verbonden via USB (badge).");
            _status.Text = "Verbonden met " + ctx.Title + ".";
        }
        catch (Exception ex)
        {
            link.Disconnect();
            ctx.State = LinkState.Off;
            // A manual failure leaves NextAttempt at now, so AutoConnectPass may try again at
            // once. An automatic failure waits 10 seconds.
            ctx.NextAttempt = DateTime.Now.AddSeconds(manual ? 0 : 10);
            AddLogFor(ctx, "Verbinden mislukt: " + ex.Message);
            _status.Text = "Verbinden met " + ctx.Title + " mislukt: " + ex.Message;
        }
        finally
        {
            _connecting.Entry = null;
            _connectGate.Release();
            // The scan restarts whether or not the connect succeeded.
            if (ble) StartScan();
            _list.Invalidate();
            if (!IsDisposed) RefreshHeaderAndState();
        }
        // Runs after the gate is released. The send button is enabled only if this badge is still
        // selected, and stays off while a send is in progress.
        if (connected && ReferenceEquals(ctx, _selCtx))
            _bdSend.Enabled = !_sending;
    }

    /// USB-badges hebben geen Bluetooth-scanner. Hun aanwezigheid komt uit een USB-controle;
    /// een verbonden badge die de schrijfproef niet doorstaat, geldt als verbroken.
    private void PollUsbBadges()
    {
        // One presence check covers the whole USB set: every USB entry gets the same present
        // value, and a throwing check counts as absent. Only connected badges are probed; a failed
        // probe goes to OnConnectionLost.
        var usb = _displays.Where(d => d.Entry.IsUsb).ToList();
        if (usb.Count == 0) return;
        bool present;
        try { present = BadgeUsbLink.IsPresent(); }
        catch { present = false; }
        foreach (var d in usb)
        {
            d.UsbPresent = present;
            if (present) d.LastSeen = DateTime.Now;
            if (d.State != LinkState.On) continue;
            if (d.Badge is BadgeUsbLink u && !u.Probe())
                OnConnectionLost(d);
        }
    }

    /// <summary>
    /// Throws InvalidOperationException with a user message when there is no connection or no
    /// enabled slot. All enabled slots go out as one packet. BadgeProtocol.Build also returns a
    /// summary and an expected value, and that value is passed to SendAsync.
    /// </summary>
    private async Task SendBadgeAsync(DisplayContext ctx)
    {
        if (!ctx.IsConnected || ctx.Badge is null)
            throw new InvalidOperationException("De badge is niet verbonden.");
        var slots = ctx.Entry.BadgeSlots.Where(s => s.Enabled).ToList();
        if (slots.Count == 0)
            throw new InvalidOperationException("Zet minstens één bericht aan (vinkje in de lijst).");
        var packet = BadgeProtocol.Build(ctx.Entry, slots, out var summary, out var expected);
        AddLogFor(ctx, "→ " + summary);
        // Logs the first 64 bytes of the packet as its header.
        AddLogFor(ctx, "→ kop: " + LedProtocol.ToHex(packet.AsSpan(0, 64)));
        _status.Text = Loc.T("Naar de badge sturen...");
        await ctx.Badge.SendAsync(packet, expected, (done, total) =>
            SafeInvoke(() => _progress.Value = Math.Clamp(done * 100 / Math.Max(1, total), 0, 100)));
        AddLogFor(ctx, "Verstuurd.");
        _status.Text = Loc.T($"Naar {ctx.Title} gestuurd: {slots.Count} bericht(en). De badge speelt ze nu achter elkaar af.");
    }

    /// <summary>
    /// Creates the runtime context for a saved entry. Every client, badge and notification event is
    /// passed through SafeInvoke before it reaches the handlers. The RSS and script timers of the
    /// context run their jobs on each tick. The caller is responsible for adding the entry to
    /// _settings.
    /// </summary>
    private DisplayContext AddContext(DisplayEntry entry)
    {
        var ctx = new DisplayContext(entry);
        ctx.Client.NotificationReceived += data => SafeInvoke(() => OnNotification(ctx, data));
        ctx.Client.ConnectionLost += () => SafeInvoke(() => OnConnectionLost(ctx));
        if (ctx.Badge is { } b)
            b.ConnectionLost += () => SafeInvoke(() => OnConnectionLost(ctx));
        if (ctx.Badge is { } bb)
            bb.Info += t => SafeInvoke(() => AddLogFor(ctx, t));
        // RSS and script timer ticks both pass null as the second argument.
        ctx.Rss.Timer.Tick += async (_, _) => await RunRssAsync(ctx, null);
        ctx.Script.Timer.Tick += async (_, _) => await RunScriptAsync(ctx, null);
        _displays.Add(ctx);
        return ctx;
    }

    private void StartScan()
    {
        try
        {
            // A failure to start scanning is shown in the status bar and not thrown.
            _scanner.StartScan();
        }
        catch (Exception ex)
        {
            _status.Text = "Zoeken naar displays mislukt: " + ex.Message;
        }
    }

    /// <summary>
    /// Merges each advertisement into _found by address. A blank name never overwrites a known
    /// name. The Funscreen service is checked before the badge service, so a device that advertises
    /// both counts as a Funscreen.
    /// </summary>
    private void OnDeviceFound(ulong address, string name, short rssi, IReadOnlyList<Guid> services)
    {
        if (!_found.TryGetValue(address, out var f))
        {
            f = new FoundDevice();
            _found[address] = f;
        }
        if (!string.IsNullOrWhiteSpace(name)) f.Name = name;
        f.Rssi = rssi;
        f.LastSeen = DateTime.Now;
        if (services.Contains(BleLedClient.ServiceUuid)) f.Kind = ScreenKind.Funscreen;
        else if (services.Contains(BadgeServiceUuid)) f.Kind = ScreenKind.Badge;
        // If the address belongs to a known display, its signal and last-seen fields are updated.
        // A changed non-blank device name is saved to settings.
        var ctx = _displays.FirstOrDefault(d => d.Entry.Address == address);
        if (ctx == null) return;
        ctx.Rssi = rssi;
        ctx.LastSeen = f.LastSeen;
        ctx.SignalAt = f.LastSeen;
        if (!string.IsNullOrWhiteSpace(name) && ctx.Entry.DeviceName != name)
        {
            ctx.Entry.DeviceName = name;
            _settings.Save();
        }
    }

    /// <summary>
    /// Lists only named devices heard in the last 30 seconds. Because it is passed to the dialog as
    /// a delegate, the dialog can ask again and get fresh results.
    /// </summary>
    private IReadOnlyList<FoundInfo> GetFound() =>
        _found.Where(kv => !string.IsNullOrWhiteSpace(kv.Value.Name)
                           && (DateTime.Now - kv.Value.LastSeen).TotalSeconds < 30)
              .Select(kv => new FoundInfo(kv.Key, kv.Value.Name, kv.Value.Rssi, kv.Value.Kind)).ToList();

    private void AddDisplay()
    {
        using var dlg = new AddScreenForm(GetFound, _displays.Select(d => d.Entry.Address));
        // An address of 0 is treated as nothing chosen.
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Address == 0) return;
        DisplayEntry entry;
        if (dlg.Kind == ScreenKind.Badge)
        {
            // A badge gets the name "LED-badge" when the dialog gives no name, and ClampBadge is
            // applied to its settings.
            entry = new DisplayEntry
            {
                Kind = ScreenKind.Badge,
                Transport = dlg.Transport,
                Address = dlg.Address,
                DeviceName = dlg.DeviceName,
                CustomName = dlg.CustomName ?? "LED-badge",
                AutoConnect = dlg.AutoConnect,
                BadgeHeight = dlg.BadgeHeight,
            };
            entry.ClampBadge();
        }
        else
            entry = new DisplayEntry { Address = dlg.Address, DeviceName = dlg.DeviceName, CustomName = dlg.CustomName, AutoConnect = dlg.AutoConnect };
        // The entry is saved before its context exists. Scan data that is already known is copied
        // in, so signal and range show at once. The first connect is started as manual and is not
        // awaited.
        _settings.Displays.Add(entry);
        _settings.Save();
        var ctx = AddContext(entry);
        if (_found.TryGetValue(entry.Address, out var f))
        {
            ctx.Rssi = f.Rssi;
            ctx.LastSeen = f.LastSeen;
            ctx.SignalAt = f.LastSeen;
        }
        RebuildList(ctx);
        _ = ConnectAsync(ctx, true);
    }

    private void AddGroup()
    {
        // The default name counts the existing groups: with 2 groups the prompt suggests "Groep
        // 3".
        var number = _settings.Groups.Count + 1;
        using var dlg = new PromptForm("Groep toevoegen", "Naam van de groep:", $"Groep {number}", "Toevoegen");
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Value.Length == 0) return;
        var g = new GroupEntry { Name = dlg.Value };
        g.Clamp();
        _settings.Groups.Add(g);
        _settings.Save();
        RebuildList(g);
        _tabs.SelectedTab = _pgSetup;
    }

    private void EditSelected()
    {
        if (_selCtx is { } ctx)
        {
            // A badge can only be renamed here. The name box is written with _bdLoading raised,
            // and the flag is cleared again even if that write throws.
            if (ctx.Entry.IsBadge)
            {
                using var dlg = new PromptForm("Naam wijzigen", "Naam van de badge:",
                                               ctx.Title, "OK");
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Value.Length == 0) return;
                ctx.Entry.CustomName = dlg.Value;
                _settings.Save();
                _bdLoading = true;
                try { _bdName.Text = ctx.Title; } finally { _bdLoading = false; }
                _list.Invalidate();
                RefreshHeaderAndState();
                return;
            }
            using var ddlg = new DisplayForm(ctx.Entry);
            if (ddlg.ShowDialog(this) != DialogResult.OK) return;
            ctx.Entry.CustomName = ddlg.CustomName;
            ctx.Entry.AutoConnect = ddlg.AutoConnect;
            _settings.Save();
            // The screen controls are reloaded with _updatingUi raised; the earlier value is not
            // restored afterwards.
            _updatingUi = true;
            try { LoadScreenControls(); } finally { _updatingUi = false; }
        }
        else if (_selGroup is { } g)
        {
            using var dlg = new PromptForm("Groep hernoemen", "Naam van de groep:", g.Name, "OK");
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Value.Length == 0) return;
            g.Name = dlg.Value;
            _settings.Save();
            _updatingUi = true;
            try { LoadSetupControls(); } finally { _updatingUi = false; }
        }
        _list.Invalidate();
        RefreshHeaderAndState();
    }

    /// <summary>
    /// Each removal asks first, with No as the default button. A display is taken down in this
    /// order: timers stopped, links disconnected, group members that pointed to it kept but with
    /// DisplayId set to null, removed from both lists, settings saved, context disposed, groups
    /// relinked.
    /// </summary>
    private void RemoveSelected()
    {
        if (_selCtx is { } ctx)
        {
            var group = ctx.Group;
            var msg = "\"" + ctx.Title + "\" uit de lijst halen? PixelShow verbreekt de verbinding" +
                      " en vergeet de instellingen van dit display" +
                      (group != null ? ", en haalt het uit groep \"" + group.Name + "\"" : "") +
                      ". Het display zelf blijft ongewijzigd.";
            if (MessageBox.Show(this, msg, "PixelShow", MessageBoxButtons.YesNo,
                                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            ctx.Rss.Timer.Stop();
            ctx.Script.Timer.Stop();
            ctx.Client.Disconnect();
            ctx.Badge?.Disconnect();
            foreach (var g in _settings.Groups)
                foreach (var m in g.Members.Where(m => m.DisplayId == ctx.Entry.Id))
                    m.DisplayId = null;
            _displays.Remove(ctx);
            _settings.Displays.Remove(ctx.Entry);
            _settings.Save();
            ctx.Dispose();
            LinkGroups();
            _selCtx = null;
            RebuildList(null);
        }
        else if (_selGroup is { } gr)
        {
            var msg = "Groep \"" + gr.Name + "\" verwijderen? De displays blijven in de lijst staan.";
            if (MessageBox.Show(this, msg, "PixelShow", MessageBoxButtons.YesNo,
                                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            // RSS and script runners stored per group are stopped and disposed, if the group had
            // them.
            if (_groupRss.Remove(gr.Id, out var rss)) { rss.Timer.Stop(); rss.Dispose(); }
            if (_groupScripts.Remove(gr.Id, out var script)) { script.Timer.Stop(); script.Dispose(); }
            _settings.Groups.Remove(gr);
            _settings.Save();
            LinkGroups();
            _selGroup = null;
            RebuildList(null);
        }
    }

    /// <summary>
    /// async void, so every failure ends up as the status text. For a single display the button
    /// toggles: On disconnects, Connecting does nothing, Off connects.
    /// </summary>
    private async void ConnectButtonClicked()
    {
        try
        {
            if (_selCtx is { } ctx)
            {
                if (ctx.State == LinkState.On)
                {
                    DisconnectCtx(ctx, manual: true);
                    RefreshHeaderAndState();
                    return;
                }
                if (ctx.State != LinkState.Off)
                {
                    RefreshHeaderAndState();
                    return;
                }
                ctx.ManualOff = false;
                // Connecting one member of a group that is not released, while some other member
                // is not connected, releases the group.
                if (ctx.Group is { Released: false } group &&
                    !GroupContexts(group).Where(m => !ReferenceEquals(m, ctx)).All(m => m.IsConnected))
                    group.Released = true;
                // Staat automatisch verbinden nog uit, dan vragen we of de app het voortaan zelf moet doen.
                if (!ctx.Entry.AutoConnect && AskAutoConnect(
                        "Wil je dat PixelShow " + ctx.Title + " voortaan automatisch verbindt bij het opstarten?"))
                {
                    ctx.Entry.AutoConnect = true;
                    // Turning on auto-connect for a member turns off auto-connect for its group.
                    if (ctx.Group is { } gm) gm.AutoConnect = false;
                    _settings.Save();
                    SyncAutoCheckboxes();
                }
                await ConnectAsync(ctx, true);
            }
            else if (_selGroup is { } g)
            {
                var members = GroupContexts(g);
                if (members.Count == 0)
                {
                    _status.Text = "Kies eerst bij het tabblad Opstelling welke displays in de groep zitten.";
                    return;
                }
                // When the group is ready, the button takes it apart and switches off its
                // auto-connect.
                if (GroupReady(g))
                {
                    g.Released = true;
                    g.AutoConnect = false;
                    foreach (var m in members) DisconnectCtx(m, manual: true); // iedereen los, dan is de groep weg
                    LogGroup(g, "Groep verbroken: de displays zijn weer los te bedienen.");
                }
                else
                {
                    if (g.Released)
                    {
                        var live = members.Where(m => m.State == LinkState.On).ToList();
                        foreach (var m in live) DisconnectCtx(m, manual: false);
                        // The 1500 ms pause happens only if some member was actually disconnected.
                        if (live.Count > 0) await Task.Delay(1500);
                    }
                    g.Released = false;
                    // Verbindt de groep voortaan automatisch, dan is het eigen
                    // automatisch-verbinden-vinkje van de leden overbodig.
                    if (!g.AutoConnect && AskAutoConnect(
                            "Wil je dat PixelShow groep " + g.Name + " voortaan automatisch verbindt bij het opstarten?"))
                    {
                        g.AutoConnect = true;
                        foreach (var m in members) m.Entry.AutoConnect = false;
                        _settings.Save();
                        SyncAutoCheckboxes();
                    }
                    // Members connect one after another. Only members in the Off state are tried,
                    // and ManualOff is cleared on each of them first.
                    foreach (var m in members.Where(m => m.State == LinkState.Off))
                    {
                        m.ManualOff = false;
                        await ConnectAsync(m, true);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _status.Text = ex.Message;
        }
        RefreshHeaderAndState();
    }

    private void AutoConnectPass()
    {
        // If the gate is taken, an attempt is already running and this pass does nothing.
        // Otherwise at most one display is started per pass: the first eligible one in list order
        // that is also in range.
        if (_connectGate.CurrentCount == 0) return;
        var now = DateTime.Now;
        var ctx = _displays.FirstOrDefault(d => WantsAutoConnect(d) && !d.ManualOff &&
                                                 d.State == LinkState.Off && now >= d.NextAttempt &&
                                                 d.InRange);
        if (ctx == null) return;
        // Verbindt een lid op zijn eigen vinkje terwijl de groep zelf niet automatisch
        // verbindt, dan gaat het los van de groep.
        if (ctx.Group is { } g && !g.Released && !g.AutoConnect) g.Released = true;
        _ = ConnectAsync(ctx, false);
    }

    /// Vraagt met ja/nee of automatisch verbinden voortaan aan moet.
    private bool AskAutoConnect(string question) =>
        MessageBox.Show(this, question, "Automatisch verbinden",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

    /// Het vinkje in de weergave spiegelt per onderdeel de instelling van dat onderdeel:
    /// bij een groep die van de groep zelf, anders van het losse display.
    private void SyncAutoCheckboxes()
    {
        // Keeps the earlier _updatingUi value, so a caller that already raised the flag still has
        // it raised after this call.
        var was = _updatingUi;
        _updatingUi = true;
        try
        {
            if (_selCtx is { } ctx) _autoConnChk.Checked = ctx.Entry.AutoConnect;
            if (_selGroup is { } g) _grpAuto.Checked = g.AutoConnect;
        }
        finally { _updatingUi = was; }
    }

    /// In een actieve groep telt het vinkje van de groep of dat van het display; anders alleen dat van het display.
    private static bool WantsAutoConnect(DisplayContext d) =>
        !d.InActiveGroup ? d.Entry.AutoConnect : d.Group!.AutoConnect || d.Entry.AutoConnect;

    private async Task ConnectAsync(DisplayContext ctx, bool manual)
    {
        // Returns unless the state is Off, so repeated clicks or automatic passes never start a
        // second attempt.
        if (ctx.State != LinkState.Off) return;
        if (ctx.Badge != null) { await ConnectBadgeAsync(ctx, manual); return; }
        ctx.State = LinkState.Connecting;
        _list.Invalidate();
        RefreshHeaderAndState();
        if (manual) _status.Text = "Verbinden met " + ctx.Title + "...";
        DebugLog.Step("verbinden: wachten op de wachtrij");
        await _connectGate.WaitAsync();
        DebugLog.Step("verbinden: aan de beurt");
        _connecting.Entry = ctx.Entry;
        DebugLog.Step("verbinden: zoeken stoppen");
        await Task.Run(_scanner.StopScan);
        var connected = false;
        try
        {
            if (!manual && ctx.ManualOff)
            {
                ctx.State = LinkState.Off;
                return;
            }
            // Keeps at least 2000 ms between the last disconnect and a new attempt, the same
            // spacing the badge path uses.
            var left = 2000 - (int)Math.Min(2000, (DateTime.Now - ctx.LastDisconnect).TotalMilliseconds);
            if (left > 0) await Task.Delay(left);
            try
            {
                await ctx.Client.ConnectAsync(ctx.Entry.Address).WaitAsync(TimeSpan.FromSeconds(25));
            }
            catch (Exception) when (manual)
            {
                // Windows laat vlak na een verbreken nog wel eens een poging mislukken die straks
                // gewoon wel kan; een tweede poging na wat wachten lukt dan meestal.
                ctx.Client.Disconnect();
                await Task.Delay(1500);
                await ctx.Client.ConnectAsync(ctx.Entry.Address).WaitAsync(TimeSpan.FromSeconds(25));
            }
            DebugLog.Step("verbinden: verbonden, begroeting sturen");
            ctx.State = LinkState.On;
            ctx.DirectMode = false;
            connected = true;
            AddLogFor(ctx, $"Verbonden. Pakketgrootte: {ctx.Client.ChunkSize} bytes.");
            // De upside down-stand die in PixelShow staat wordt bij elke verbinding naar het scherm geschreven.
            await WriteToAsync(ctx, LedProtocol.UpsideDown(ctx.Entry.UpsideDown));
            await WriteToAsync(ctx, LedProtocol.SyncTimeAndQueryType(DateTime.Now, 0));
            _status.Text = "Verbonden met " + ctx.Title + ".";
        }
        catch (Exception ex)
        {
            ctx.Client.Disconnect();
            ctx.State = LinkState.Off;
            // Same retry timing as the badge path: at once after a manual attempt, 10 seconds
            // after an automatic one.
            ctx.NextAttempt = DateTime.Now.AddSeconds(manual ? 0 : 10);
            connected = false;
            AddLogFor(ctx, "Verbinden mislukt: " + ex.Message);
            _status.Text = "Verbinden met " + ctx.Title + " mislukt: " + ex.Message;
        }
        finally
        {
            DebugLog.Step("verbinden: afronden");
            _connecting.Entry = null;
            _connectGate.Release();
            StartScan();
            _list.Invalidate();
            if (!IsDisposed) RefreshHeaderAndState();
        }
        // Runs after the gate is released. The feeds are started without being awaited.
        if (connected)
        {
            DebugLog.Step("verbonden: sloten lijst");
            if (ReferenceEquals(ctx, _selCtx)) RefreshSlotList();
            FeedsOnConnectedAsync(ctx);   // feeds starten op het display dat net verbinding maakt
        }
    }

    private async Task WriteToAsync(DisplayContext ctx, byte[] data)
    {
        // The hex form is logged before the write, so it appears even if the write fails.
        AddLogFor(ctx, "→ " + LedProtocol.ToHex(data));
        await ctx.Client.WriteAsync(data);
    }

    /// <summary>
    /// Writes the command and waits up to timeoutMs for Waiter to be completed; on timeout it
    /// returns null. If the context is not connected it throws ApiException 503.
    /// RunContinuationsAsynchronously stops the code that completes the source from running this
    /// method's continuation inline. The finally block clears the waiter and matcher, so no reply
    /// arriving later is matched.
    /// </summary>
    private async Task<byte[]?> RequestAsync(DisplayContext ctx, byte[] command, Func<byte[], bool> match, int timeoutMs = 3000)
    {
        if (!ctx.IsConnected) throw new ApiException(503, ctx.Title + " is niet verbonden.");
        var tcs = new TaskCompletionSource<byte[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
        ctx.WaitMatch = match;
        ctx.Waiter = tcs;
        try
        {
            await WriteToAsync(ctx, command);
            return await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)) == tcs.Task ? tcs.Task.Result : null;
        }
        finally
        {
            ctx.Waiter = null;
            ctx.WaitMatch = null;
        }
    }

    private async Task ShowDeviceInfoAsync()
    {
        // A display taken from _opCtx comes before the selected one.
        var ctx = _opCtx ?? _selCtx;
        if (ctx == null) return;
        _status.Text = "Apparaatinformatie van " + ctx.Title + " opvragen...";
        var typeReply = await RequestAsync(ctx, LedProtocol.SyncTimeAndQueryType(DateTime.Now, 0),
                                           d => LedProtocol.TryParseDeviceInfo(d, out _));
        // The hardware request accepts the first reply of any kind.
        var hardwareReply = await RequestAsync(ctx, LedProtocol.HardwareInfo(), _ => true);
        _status.Text = "";
        var rows = new List<(string Label, string Value)>
        {
            ("Naam in PixelShow", ctx.Title),
            ("Apparaat (Bluetooth-naam)", string.IsNullOrWhiteSpace(ctx.Entry.DeviceName) ? "onbekend" : ctx.Entry.DeviceName),
            ("Bluetooth-adres", BleAddress.Format(ctx.Entry.Address)),
            ("Signaal", SignalState(ctx)),
            ("Pakketgrootte", $"{ctx.Client.ChunkSize} bytes"),
        };
        // The reply is parsed again here because the matcher discarded its result.
        if (typeReply != null && LedProtocol.TryParseDeviceInfo(typeReply, out var info))
        {
            rows.Add(("Schermtype", info.KnownType
                ? $"{info.Width} × {info.Height} pixels"
                : $"onbekend; PixelShow gaat uit van {ctx.Width} × {ctx.Height} pixels"));
            rows.Add(("Typecode", $"0x{info.TypeByte:X2}"));
            rows.Add(("Wachtwoord", info.PasswordSet ? "ingesteld" : "niet ingesteld"));
            rows.Add(("Antwoord op schermtype (hex)", LedProtocol.ToHex(typeReply)));
        }
        else
            rows.Add(("Schermtype", "geen antwoord; PixelShow gaat uit van " + ctx.SizeText));
        if (hardwareReply == null)
            rows.Add(("Hardware-info", "geen antwoord (mogelijk kent dit model de opdracht niet)"));
        else if (typeReply != null && hardwareReply.SequenceEqual(typeReply))
            rows.Add(("Hardware-info", "zelfde antwoord als bij het schermtype"));
        else
        {
            // The first 4 bytes are skipped. Example: a body starting 1, 5, 2, 0 shows MCU
            // firmware 1.05 and Bluetooth firmware 2.00.
            var body = hardwareReply.Skip(4).ToArray();   // begint op bytes 06 0A
            if (body.Length >= 4)
            {
                rows.Add(("MCU-firmwareversie", $"{body[0]}.{body[1]:00}"));
                rows.Add(("Bluetooth-firmwareversie", $"{body[2]}.{body[3]:00}"));
            }
            else rows.Add(("Hardware-info (hex)", LedProtocol.ToHex(hardwareReply)));
        }
        // Both the labels and the values pass through Loc.T.
        using var dlg = new DeviceInfoForm(Loc.T("Apparaatinformatie van " + ctx.Title),
            [.. rows.Select(r => (Loc.T(r.Label), Loc.T(r.Value)))]);
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Write that is fired and not awaited: an error is logged for the display and not thrown.
    /// </summary>
    private async void SendTo(DisplayContext ctx, byte[] data)
    {
        try { await WriteToAsync(ctx, data); }
        catch (Exception ex) { AddLogFor(ctx, "Fout: " + ex.Message); }
    }
}
