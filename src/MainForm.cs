using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace PixelShow;

/// <summary>Het hoofdscherm: beheert één of meer displays, elk met zijn eigen verbinding en instellingen.</summary>
internal sealed partial class MainForm : Form, IDisplayController
{
    /// <summary>
    /// Start de timer van de RSS-feed opnieuw, of stopt die. Draait de ronde
    /// meteen als dat gevraagd wordt.
    /// </summary>
    private void ApplyRssTimer(DisplayContext? ctx, GroupEntry? group, bool runNow)
    {
        var rt = ctx?.Rss ?? (group is not null ? GroupRssRt(group) : null);
        var cfg = ctx?.Entry.Ticker ?? group?.Ticker;
        if (rt is null || cfg is null) return;

        // The timer is always stopped first, so turning the feed off takes effect at once.
        rt.Timer.Stop();
        if (!cfg.Enabled)
        {
            SetRssInfo(ctx, group, "Uit.");
            return;
        }

        // Values below 1 minute are raised to 1. For example, IntervalMin 0 gives 60,000 ms.
        rt.Timer.Interval = Math.Max(1, cfg.IntervalMin) * 60_000;
        rt.Timer.Start();
        if (runNow)
        {
            // Clearing Last makes the next round send even when the headlines are unchanged.
            rt.Last = null;            // na opslaan altijd laten zien
            _ = RunRssAsync(ctx, group);
        }
        else if (rt.Info == "Uit.")
        {
            SetRssInfo(ctx, group, "Wacht op verbinding met het display.");
        }
    }

    /// <summary>Start de timer van een script-feed opnieuw, of stopt die.</summary>
    private void ApplyScriptTimer(DisplayContext? ctx, GroupEntry? group, bool runNow)
    {
        var rt = ctx?.Script ?? (group is not null ? GroupScriptRt(group) : null);
        var cfg = ctx?.Entry.Script ?? group?.Script;
        if (rt is null || cfg is null) return;

        rt.Timer.Stop();
        if (!cfg.Enabled)
        {
            SetScriptInfo(ctx, group, "Uit.");
            return;
        }

        rt.Timer.Interval = Math.Max(1, cfg.IntervalMin) * 60_000;
        rt.Timer.Start();
        if (runNow)
        {
            // Clearing Last forces the picture to be shown again even if its hash matches.
            rt.Last = null;
            _ = RunScriptAsync(ctx, group);
        }
        else if (rt.Info == "Uit.")
        {
            SetScriptInfo(ctx, group, "Wacht op verbinding.");
        }
    }

    private void SetRssInfo(DisplayContext? ctx, GroupEntry? group, string text)
    {
        var rt = ctx?.Rss ?? (group is not null ? GroupRssRt(group) : null);
        if (rt is null) return;
        rt.Info = text;
        // The label only follows the selected display or group. rt.Info keeps the text for when it
        // is selected later.
        if ((ctx is not null && ctx == _selCtx) || (group is not null && group == _selGroup)) _rssInfo.Text = text;
    }

    private void SetScriptInfo(DisplayContext? ctx, GroupEntry? group, string text)
    {
        var rt = ctx?.Script ?? (group is not null ? GroupScriptRt(group) : null);
        if (rt is null) return;
        rt.Info = text;
        if ((ctx is not null && ctx == _selCtx) || (group is not null && group == _selGroup)) _phpInfo.Text = text;
    }

    /// <summary>
    /// Wacht even tot er geen opdracht meer bezig is op het display. True als de opbouw
    /// gewoon door kan, false als het display nog bezig is of intussen weg is.
    /// </summary>
    private async Task<bool> WaitIdleAsync(Func<bool> stillReady)
    {
        // 60 waits of 500 ms give at most 30 seconds.
        for (var i = 0; i < 60 && _sending; i++)   // max. een halve minuut
            await Task.Delay(500);
        // Returns false if the display is still sending after the wait, or if stillReady no longer
        // holds.
        return !_sending && stillReady();
    }

    private static string Stamp() => DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Voert een opdracht uit alsof die naar het gegeven display gaat in plaats van naar het
    /// geselecteerde. Zolang de opdracht loopt, staan de tabs uit.
    /// </summary>
    private async Task InCtxAsync(DisplayContext? ctx, Func<Task> work)
    {
        // The previous context is saved and restored rather than cleared, so nested calls get
        // their own context back.
        var previous = _opCtx;
        var tabsWere = _tabs.Enabled;
        _opCtx = ctx;
        _tabs.Enabled = false;
        // finally restores the context and tab state even when work throws.
        try { await work(); }
        finally
        {
            _opCtx = previous;
            _tabs.Enabled = tabsWere;
        }
    }

    private TextOptions TickerOptions(string text, int step, int delay) => new()
    {
        Text = text,
        FontFamily = _fontBox.SelectedItem as string ?? "Segoe UI",
        SizePx = (float)_sizeNum.Value,
        Bold = _boldChk.Checked,
        Smooth = _smoothText.Checked,
        Fore = _foreBtn.BackColor,
        Back = _backBtn.BackColor,
        OffsetY = (int)_offsetNum.Value,
        Scroll = true, StepPx = step, FrameDelayMs = delay,
    };

    /// <summary>
    /// Deelt koppen in delen van ongeveer de breedte van een slot in. Een kop belandt in zijn
    /// geheel in één deel; alleen een kop die zelf te breed is wordt op spaties geknipt.
    /// </summary>
    private List<string> BuildRssParts(List<string> titles, TextOptions options, float capacity, string separator)
    {
        // A floor of 20 keeps the split moving when a very small width is passed in.
        capacity = Math.Max(20, capacity);
        var measureWords = new List<string>(titles) { separator, " " };
        foreach (var t in titles) measureWords.AddRange(t.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        var widths = TextRenderer.MeasureAll(options, measureWords);
        var sepWidth = widths[separator];
        var spaceWidth = widths[" "];

        // Eerst kijken we hoe groot een kop is. Een kop krijgt voorrang: alleen een kop die in zijn
        // eentje niet past, wordt op spaties geknipt.
        // RssUnit: een geheel stuk met zijn breedte, en of het bij het vorige stuk hoort
        // (een gesplitste kop) of daarvan is gescheiden (een volgende kop).
        var units = new List<RssUnit>();
        foreach (var title in titles)
        {
            // A title that fits whole becomes one unit, never continuing, so it is always joined
            // with the separator.
            if (widths[title] <= capacity) { units.Add(new(title, widths[title], false)); continue; }

            var current = new StringBuilder();
            float currentX = 0;
            var first = true;
            foreach (var word in title.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var add = (current.Length > 0 ? spaceWidth : 0) + widths[word];
                // The guard on current.Length means a single word wider than capacity still forms
                // its own unit. Such a unit can exceed capacity.
                if (current.Length > 0 && currentX + add > capacity)
                {
                    // Only the first chunk of a split title starts fresh (separator before it).
                    // Later chunks continue with a plain space.
                    units.Add(new(current.ToString(), currentX, !first));    // een gesplitste kop: spatie
                    first = false;
                    // The new chunk has no leading space, so its width is just the word.
                    current.Clear(); currentX = 0; add = widths[word];
                }
                if (current.Length > 0) current.Append(' ');
                current.Append(word);
                currentX += add;
            }
            if (current.Length > 0) units.Add(new(current.ToString(), currentX, !first));
        }

        var parts = new List<string>();
        var builder = new StringBuilder();
        float x = 0;
        foreach (var u in units)
        {
            // Joining rule: no prefix at the start of a part, a space inside a split title, and
            // the separator between titles. For example, with capacity 100 and sepWidth 10, units
            // of 50 and 45 give 50 + 10 + 45 = 105, so the second unit starts a new part.
            var sep = builder.Length == 0 ? "" : u.Continues ? " " : separator;
            var addSep = builder.Length == 0 ? 0 : u.Continues ? spaceWidth : sepWidth;
            if (builder.Length > 0 && x + addSep + u.Width > capacity)
            {
                parts.Add(builder.ToString());
                builder.Clear(); x = 0;
                // A part never begins with a separator or space.
                sep = ""; addSep = 0;
            }
            builder.Append(sep).Append(u.Text);
            x += addSep + u.Width;
        }
        if (builder.Length > 0) parts.Add(builder.ToString());
        return parts;
    }

    /// <summary>
    /// Haalt de koppen van de feed op en stuurt die naar het display, dat ze zelf afspeelt.
    /// Feeds van een groep gaan naar elk verbonden display van de groep apart.
    /// </summary>
    private async Task RunRssAsync(DisplayContext? ctx, GroupEntry? group)
    {
        var rt = ctx?.Rss ?? (group is not null ? GroupRssRt(group) : null);
        var cfg = ctx?.Entry.Ticker ?? group?.Ticker;
        if (rt is null || cfg is null) return;
        // Triggers that come in while a round runs collapse into one rerun, started from finally.
        if (rt.Busy) { rt.RefreshPending = true; return; }
        rt.Busy = true;
        try
        {
            if (!cfg.Enabled) return;
            var urls = cfg.Urls.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            if (urls.Count == 0) { SetRssInfo(ctx, group, "Vul minstens één feed-adres in."); return; }
            if (!RssReady(ctx, group)) { SetRssInfo(ctx, group, "Wacht op verbinding met het display."); return; }

            // Alleen niet-verbonden displays worden overgeslagen, zodat één display zonder
            // verbinding de groep niet blokkeert.
            var targets = ctx is not null
                ? new List<DisplayContext> { ctx }
                : GroupContexts(group!).Where(c => c.IsConnected).ToList();
            if (targets.Count == 0)
            {
                SetRssInfo(ctx, group, "Wacht op verbinding met de displays van de groep.");
                return;
            }

            var titles = new List<string>();
            var failed = 0;
            foreach (var url in urls)
            {
                // MaxItems 0 means no limit. The limit applies per feed, not to the total across
                // feeds.
                try { titles.AddRange(await FetchRssTitlesAsync(url, cfg.MaxItems == 0 ? int.MaxValue : cfg.MaxItems)); }
                catch (Exception ex)
                {
                    failed++;
                    AddLog("RSS: " + url + " mislukt: " + ex.Message);
                }
            }
            // With no titles nothing is sent, the previous content stays, and Last is left
            // untouched.
            if (titles.Count == 0)
            {
                SetRssInfo(ctx, group, failed > 0
                    ? Stamp() + " Ophalen mislukt; de vorige inhoud blijft staan."
                    : Stamp() + " De feed bevat geen koppen.");
                return;
            }

            // The key covers everything that changes the output: titles, font, size, slots,
            // animation and colour. Only the first target's height is included, so group displays
            // are assumed to share it.
            var key = string.Join(cfg.SeparatorText, titles) +
                $"|{targets[0].Height}|{_fontBox.SelectedItem}|{_sizeNum.Value}|{_boldChk.Checked}|{_smoothText.Checked}" +
                $"|{cfg.ExtraSlots}|{cfg.SlotFirst}|{cfg.SlotCount}|{cfg.Anim}|{cfg.Speed}|{cfg.Rainbow}|{cfg.Color}";
            // An identical key means this content was already sent, so the round ends without
            // touching the display.
            if (key == rt.Last)
            {
                SetRssInfo(ctx, group, $"{Stamp()} Geen nieuwe koppen ({titles.Count} gelezen).");
                return;
            }
            // Readiness is checked again after waiting, because the connection can drop meanwhile.
            if (!await WaitIdleAsync(() => RssReady(ctx, group)))
            {
                SetRssInfo(ctx, group, Stamp() + " Display bezig of niet verbonden; volgende ronde opnieuw.");
                return;
            }

            foreach (var target in targets)
                await ShowRssNativeAsync(target, cfg, titles, failed, s => SetRssInfo(ctx, group, s), m => AddLog(m));

            // Last is set only after every target was written. If an exception is thrown partway,
            // Last stays unchanged and the next round sends again.
            rt.Last = key;
            if (ctx is not null)
            {
                // An empty separator is shown as a space, the same as on the display. Only single
                // displays keep a preview.
                rt.PreviewText = string.Join(string.IsNullOrEmpty(cfg.SeparatorText) ? " " : cfg.SeparatorText, titles);
                if (ctx == _selCtx && _tabs.SelectedTab == _pgTicker) RefreshLastPreview();
            }
        }
        catch (Exception ex)
        {
            AddLog("RSS-ticker: " + ex.Message);
            SetRssInfo(ctx, group, Stamp() + " Fout: " + ex.Message);
        }
        finally
        {
            rt.Busy = false;
            if (rt.RefreshPending) { rt.RefreshPending = false; _ = RunRssAsync(ctx, group); }
        }
    }

    /// <summary>
    /// De displaykant van de RSS-ticker: het display speelt de koppen zelf af met zijn
    /// eigen animatie. Past de tekst niet op één slot, dan krijgen de volgende slots de rest.
    /// Het scheidingsteken staat tussen de koppen.
    /// </summary>
    private async Task ShowRssNativeAsync(DisplayContext ctx, TickerSettings cfg, List<string> titles,
        int failed, Action<string> info, Action<string> log)
    {
        // Slots run from SlotFirst up to slot 4 at most, so the usable count is capped by what
        // remains. For example, SlotFirst 3 with SlotCount 4 gives min(4, 2) = 2 slots.
        var use = Math.Min(cfg.SlotCount, DisplaySlots.Count - cfg.SlotFirst + 1);
        var first = cfg.SlotFirst;
        var native = new NativeTextOptions
        {
            Animation = NativeAnimValues[Math.Clamp(cfg.Anim, 0, NativeAnimValues.Length - 1)],
            Speed = cfg.Speed, Rainbow = cfg.Rainbow, Color = ColorOf(cfg.Color),
        };
        // An empty separator becomes a space, so titles never run together.
        var separatorText = string.IsNullOrEmpty(cfg.SeparatorText) ? " " : cfg.SeparatorText;
        var measureOptions = TickerOptions("", 2, 60);
        var maxWidth = NativeText.MaxTextWidth(ctx.Height);

        // Zoek een deling waarin elk deel past; lukt dat niet, dan met steeds wat minder ruimte.
        var parts = new List<string>();
        // Word widths are measured apart and summed, which can differ from the width of the
        // rendered strip. Each retry shrinks the budget by 5%, from 95% down to 75% of maxWidth.
        // If all five tries fail, the last split is still used and Validate below decides.
        var capacity = 0.95f;
        for (var attempt = 0; attempt < 5; attempt++)
        {
            parts = BuildRssParts(titles, measureOptions, maxWidth * capacity, separatorText);
            var all = true;
            foreach (var p in parts)
            {
                // The real check renders the whole part with the same font options and compares
                // its pixel width against the display limit.
                using var measured = TextRenderer.RenderStrip(TickerOptions(p, 2, 60), ctx.Height, out var totalWidth);
                if (totalWidth > maxWidth) { all = false; break; }
            }
            if (all) break;
            capacity -= 0.05f;
        }

        // Parts beyond the available slots are not sent. They are only counted in the log and
        // status text.
        var used = Math.Min(parts.Count, use);
        var dropped = parts.Count - used;
        log($"RSS-ticker: {titles.Count} koppen in {parts.Count} deel/delen voor {use} slot(s)" +
            (dropped > 0 ? $"; {dropped} deel/delen passen niet." : "."));

        var slots = new List<int>();
        var extras = new List<int>();
        await InCtxAsync(ctx, async () =>
        {
            if (!NativeText.Validate(ctx.Height, native, parts.ConvertAll(p => TickerOptions(p, 2, 60)), out var error)) throw new InvalidOperationException(error);
            for (var i = 0; i < used; i++)
            {
                var slot = first + i;
                var part = parts[i];
                // Vorige tekst weg, want er kan op dit moment al bij het display tekst staan.
                await SendAsync(LedProtocol.Text(slot, 0, ""));
                await SendAsync([.. NativeText.Windows(TickerOptions(part, 2, 60), native, ctx.Height, (byte)slot, out _).SelectMany(w => w)]);
                await SendAsync(LedProtocol.Text(slot, 1, ""));
                slots.Add(slot);
            }
            // ApplySlotPlaylist returns the other slots that play along with the ticker. They are
            // only listed in the status line.
            extras.AddRange(ApplySlotPlaylist(ctx, first, slots));
        });

        var slotRange = used == 1 ? $"slot {first}" : $"slot {first} t/m {first + used - 1}";
        info(Stamp() + $" {titles.Count} koppen in {slotRange}; het display speelt ze zelf af" +
            (extras.Count > 0 ? ", samen met slot " + string.Join(", ", extras) : "") +
            (dropped > 0 ? $". Let op: {dropped} deel/delen pasten niet en zijn weggelaten (kies meer slots of een kleiner lettertype)" : "") +
            (failed > 0 ? $" ({failed} feed(s) mislukt)." : "."));
    }

    private static async Task<List<string>> FetchRssTitlesAsync(string url, int max)
    {
        // Feeds are capped at 3,000,000 bytes.
        var data = await FetchAsync(url, 3_000_000);
        // A feed with a DTD throws while parsing. That counts as a failed feed in RunRssAsync.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit };
        using var stream = new MemoryStream(data);
        using var reader = XmlReader.Create(stream, settings);
        // Both RSS item and Atom entry elements are read, taking only a direct title child.
        // Entities are decoded and runs of whitespace collapse to one space, so "a\n  b" becomes
        // "a b".
        return XDocument.Load(reader).Descendants()
            .Where(e => e.Name.LocalName is "item" or "entry")
            .Select(e => e.Elements().FirstOrDefault(x => x.Name.LocalName == "title")?.Value)
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => string.Join(' ', WebUtility.HtmlDecode(t!).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)))
            .Take(max)
            .ToList();
    }

    /// <summary>
    /// Haalt een plaatje (of een webpagina met het adres van een plaatje) op en toont het.
    /// </summary>
    private async Task RunScriptAsync(DisplayContext? ctx, GroupEntry? group)
    {
        var rt = ctx?.Script ?? (group is not null ? GroupScriptRt(group) : null);
        var cfg = ctx?.Entry.Script ?? group?.Script;
        // The script feed has no pending flag. A trigger while busy is simply dropped.
        if (rt is null || cfg is null || rt.Busy) return;
        rt.Busy = true;
        try
        {
            if (!cfg.Enabled) return;
            var url = cfg.Url.Trim();
            if (url.Length == 0) { SetScriptInfo(ctx, group, "Vul het adres van het script in."); return; }
            if (!ScriptReady(ctx, group)) { SetScriptInfo(ctx, group, "Wacht op verbinding met het display."); return; }

            var data = await FetchAsync(url, 8_000_000);
            if (!LooksLikeImage(data))
            {
                // Geen plaatje: dan hoort de eerste regel van het antwoord het adres van een plaatje te zijn.
                if (data.Length > 2000)
                    throw new InvalidOperationException("Het antwoord is geen plaatje en ook geen adres van een plaatje.");
                // Only the first line counts, with surrounding quotes removed. A relative address
                // is resolved against the script address.
                var line = Encoding.UTF8.GetString(data).Split('\n')[0].Trim().Trim('"');
                if (line.Length == 0 || !Uri.TryCreate(new Uri(url), line, out var imageUri))
                    throw new InvalidOperationException("Het antwoord is geen plaatje en ook geen adres van een plaatje.");
                data = await FetchAsync(imageUri.ToString(), 8_000_000);
                if (!LooksLikeImage(data))
                    throw new InvalidOperationException("Het adres uit het antwoord levert geen plaatje op.");
            }

            // For a group, the hash uses the whole canvas size of the group.
            var (width, height) = ctx is not null ? (ctx.Width, ctx.Height) : GroupCanvasSize(group!, GroupTileSizeOrDefault(group!));
            // Fit, smoothing and size are part of the hash, so changing any of them redraws the
            // same picture.
            var hash = Convert.ToHexString(SHA256.HashData(data)) + $"|{cfg.Fit}|{cfg.Smooth}|{width}x{height}";
            if (hash == rt.Last) { SetScriptInfo(ctx, group, Stamp() + " Plaatje ongewijzigd."); return; }
            if (!await WaitIdleAsync(() => ScriptReady(ctx, group)))
            {
                SetScriptInfo(ctx, group, Stamp() + " Display bezig of niet verbonden; volgende ronde opnieuw.");
                return;
            }

            // Fit 1 is Fill and 2 is Stretch. Any other value, including unknown ones, falls back
            // to Fit.
            var mode = cfg.Fit switch { 1 => FitMode.Fill, 2 => FitMode.Stretch, _ => FitMode.Fit };
            if (ctx is not null)
                await InCtxAsync(ctx, async () =>
                {
                    using var ms = new MemoryStream(data);
                    using var raw = new Bitmap(ms);
                    var (prepared, name) = MediaPrep.PrepareImage(raw, ctx.Width, ctx.Height, mode, cfg.Smooth);
                    await ShowImageAsync(prepared, name, false);
                });
            else
                await ShowGroupImageBytesAsync(group!, data, mode, cfg.Smooth, "plaatje (script)");
            rt.Last = hash;
            SetScriptInfo(ctx, group, Stamp() + " Nieuw plaatje getoond.");
        }
        catch (Exception ex)
        {
            AddLog("Afbeelding via script: " + ex.Message);
            SetScriptInfo(ctx, group, Stamp() + " Fout: " + ex.Message);
        }
        finally
        {
            rt.Busy = false;
        }
    }

    /// <summary>
    /// Herkent een afbeelding op de inhoud, niet aan de naam: een URL eindigt niet altijd op .jpg.
    /// Telt PNG, JPEG, GIF en BMP; alles wat anders is (ook een HTML-pagina) levert false op.
    /// </summary>
    private static bool LooksLikeImage(byte[] d) =>
        d.Length > 8 &&
        ((d[0] == 0x89 && d[1] == (byte)'P' && d[2] == (byte)'N' && d[3] == (byte)'G') ||   // PNG
         (d[0] == 0xFF && d[1] == 0xD8) ||                                                  // JPEG
         (d[0] == 'G' && d[1] == 'I' && d[2] == 'F' && d[3] == '8') ||                     // GIF
         (d[0] == 'B' && d[1] == 'M'));                                                     // BMP

    /// <summary>
    /// Haalt de inhoud van een webadres op, met een maximum dat ook bij een ontbrekende
    /// Content-Length wordt afgedwongen.
    /// </summary>
    private static async Task<byte[]> FetchAsync(string url, int maxBytes)
    {
        // Only absolute http and https addresses are accepted, checked before any request.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new InvalidOperationException("Geen geldig http(s)-adres.");

        // Headers are read first, so a large body can be refused before it is downloaded.
        using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"HTTP {(int)response.StatusCode}");
        // This early check only applies when the server sends Content-Length. The loop below
        // covers responses without it.
        if (response.Content.Headers.ContentLength > maxBytes) throw new InvalidOperationException("Het antwoord is te groot.");

        using var stream = await response.Content.ReadAsStreamAsync();
        using var ms = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer)) > 0)
        {
            ms.Write(buffer, 0, read);
            // The check runs after every chunk, so at most maxBytes plus one 16 KB buffer is held.
            if (ms.Length > maxBytes) throw new InvalidOperationException("Het antwoord is te groot.");
        }
        return ms.ToArray();
    }

    // ---------------------------------------------------------------- Webbediening

    /// <summary>Start de webbediening opnieuw op de (gewijzigde) instellingen.</summary>
    private void ApplyApiSettings()
    {
        _api.Stop();
        if (!_settings.ApiEnabled) { AddLogGeneral("Webbediening staat uit."); return; }
        try
        {
            _api.Start(_settings.ApiPort, _settings.ApiNetwork, _settings.ApiKey, this);
            var scope = _settings.ApiNetwork ? "ook vanaf het netwerk" : "alleen op deze pc";
            AddLogGeneral($"Webbediening actief op http://localhost:{_settings.ApiPort}/ ({scope}).");
        }
        catch (Exception ex)
        {
            AddLogGeneral("Webbediening starten mislukt: " + ex.Message);
            _status.Text = "Webbediening starten mislukt: " + ex.Message;
        }
    }

    /// <summary>
    /// Voert een opdracht uit op de gebruikersinterfacedraad en geeft het resultaat terug aan de
    /// webserver. De aanroep wacht niet op de uitvoering; het resultaat volgt via de taak.
    /// </summary>
    private Task<T> OnUi<T>(Func<Task<T>> work)
    {
        // Continuations run asynchronously, so the web server's code does not continue inline on
        // the UI thread.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // BeginInvoke needs a window handle. Without one, the caller gets a 503 instead.
        if (IsDisposed || !IsHandleCreated)
        {
            tcs.SetException(new ApiException(503, "PixelShow is niet beschikbaar."));
            return tcs.Task;
        }
        // The lambda is async void, so every exception is caught inside and passed on through the
        // task.
        BeginInvoke(new Action(async () =>
        {
            try { tcs.SetResult(await work()); }
            catch (Exception ex) { tcs.SetException(ex); }
        }));
        return tcs.Task;
    }

    private Task OnUiVoid(Func<Task> work) => OnUi(async () => { await work(); return true; });

    /// <summary>Zoekt een display of groep op id of naam; leeg = het eerste display.</summary>
    private (DisplayContext? Ctx, GroupEntry? Group) ResolveTarget(string? target)
    {
        // An empty target means the first display. If there is none, the answer is 404.
        if (string.IsNullOrWhiteSpace(target))
            return (_displays.FirstOrDefault() ?? throw new ApiException(404, "Er staat geen display in PixelShow."), null);
        var t = target.Trim();
        // Order: display id, display name, group id, then group name. Names compare
        // case-insensitively, and the first match wins.
        var ctx = _displays.FirstOrDefault(d => d.Entry.Id == t)
               ?? _displays.FirstOrDefault(d => string.Equals(d.Title, t, StringComparison.OrdinalIgnoreCase));
        if (ctx is not null) return (ctx, null);
        var group = _settings.Groups.FirstOrDefault(x => x.Id == t)
                 ?? _settings.Groups.FirstOrDefault(x => string.Equals(x.Name, t, StringComparison.OrdinalIgnoreCase));
        if (group is not null) return (null, group);
        throw new ApiException(404, "Onbekend display of onbekende groep: " + t);
    }

    private Task OnTarget(string? target, Func<DisplayContext, Task> display, Func<GroupEntry, Task>? group = null) =>
        OnUiVoid(async () =>
        {
            (DisplayContext? ctx, GroupEntry? grp) = ResolveTarget(target);
            if (ctx is not null) await InCtxAsync(ctx, () => display(ctx));
            else if (group is not null)
            {
                // InvalidOperationException from group work becomes 409. Other exceptions pass
                // through unchanged.
                try { await group(grp!); }
                catch (InvalidOperationException ex) { throw new ApiException(409, ex.Message); }
            }
            else throw new ApiException(400, "Deze opdracht is niet voor een groep.");
        });

    /// <summary>De slots van het apparaat, gezocht op zijn adres.</summary>
    private List<SlotInfo> SlotsOf(DisplayContext c) =>
        _settings.Slots.Where(s => s.Device == c.Entry.Address)
            .Select(s => new SlotInfo(s.Slot, s.Name, s.Kind, s.Saved, SlotStore.Exists(c.Entry.Address, s), s.InPlaylist)).ToList();

    public Task<IReadOnlyList<TargetInfo>> GetTargetsAsync() => OnUi(() =>
    {
        var list = new List<TargetInfo>();
        foreach (var c in _displays)
            list.Add(new TargetInfo(c.Entry.Id, c.Title, "display", c.IsConnected, c.Width, c.Height, c.Group?.Name));
        foreach (var g in _settings.Groups)
        {
            (int w, int h) = GroupCanvasSize(g, GroupTileSizeOrDefault(g));
            list.Add(new TargetInfo(g.Id, g.Name, "group", GroupReady(g), w, h, null));
        }
        return Task.FromResult<IReadOnlyList<TargetInfo>>(list);
    });

    public Task<DisplayStatus> GetStatusAsync(string? target) => OnUi(() =>
    {
        (DisplayContext? ctx, GroupEntry? grp) = ResolveTarget(target);
        if (ctx is not null)
            return Task.FromResult(new DisplayStatus(ctx.IsConnected, ctx.Title, ctx.Width, ctx.Height, _sending, SlotsOf(ctx), "display"));
        (int w, int h) = GroupCanvasSize(grp!, GroupTileSizeOrDefault(grp!));
        return Task.FromResult(new DisplayStatus(GroupReady(grp!), grp!.Name, w, h, _sending, new List<SlotInfo>(), "group"));
    });

    public Task SetPowerAsync(string? target, bool on) => OnTarget(target,
        async c => { EnsureReady(); await SendAsync(LedProtocol.Power(on)); },
        async g =>
        {
            CheckGroupReady(g);
            // Power is sent to every display of the group one after another, after the readiness
            // check.
            foreach (var c in GroupContexts(g)) await WriteToAsync(c, LedProtocol.Power(on));
        });
}
