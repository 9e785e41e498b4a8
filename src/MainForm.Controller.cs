using System.Runtime.InteropServices;

namespace PixelShow;

// De webbediening (IDisplayController) en wat het hoofdscherm verder aanroept: menu-items, het
// verbinden vanuit het contextmenu, de feeds na het verbinden en het tonen van plaatjes en tekst.
internal sealed partial class MainForm
{
    /// <summary>Het display toont geen PNG groter dan één inhoudsvenster; groter gaat als GIF.</summary>
    private const int MaxPngBytes = ContentPackets.WindowSize;
    /// <summary>Zoveel logregels blijven bewaard; daarboven gaan de oudste 1000 weg.</summary>
    private const int MaxLogEntries = 5000;

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, IntPtr lParam);

    private new int DeviceDpi => this.ScreenDpi;

    private static HttpClient CreateHttp()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("PixelShow/" + AppInfo.Version);
        return http;
    }

    private ToolStripMenuItem Mi(string text, string glyph, Keys keys, Action onClick, string? shortcutText = null)
    {
        var px = (int)Math.Round(16f * DeviceDpi / 96f);
        var item = new ToolStripMenuItem(text, Icons.MenuIcon(glyph, px));
        if (keys != Keys.None) item.ShortcutKeys = keys;
        if (shortcutText != null) item.ShortcutKeyDisplayString = shortcutText;
        item.Click += (_, _) => onClick();
        return item;
    }

    /// <summary>Een groep is te wijzigen zolang er geen opdracht loopt.</summary>
    private bool IsEditableGroup(GroupEntry g) => !_sending && _settings.Groups.Contains(g);

    /// <summary>Verbindt het gekozen display en voert daarna <paramref name="then"/> erop uit.</summary>
    private async Task RunConnectAsync(Func<Task> then)
    {
        if (_selCtx is not { } ctx) return;
        try
        {
            ctx.ManualOff = false;
            await ConnectAsync(ctx, true);
            if (ctx.IsConnected) await InCtxAsync(ctx, then);
        }
        catch (Exception ex)
        {
            AddLogFor(ctx, "Fout: " + ex.Message);
            _status.Text = ex.Message;
        }
    }

    private Task TurnOnCurrent() => SendAsync(LedProtocol.Power(true));

    private void TurnOffCurrent() => Send(LedProtocol.Power(false));

    private bool RssReady(DisplayContext? ctx, GroupEntry? group) => RssCallbacks(ctx, group).ready();

    private bool ScriptReady(DisplayContext? ctx, GroupEntry? group)
        => ScriptCallbacks(ctx, group, (ctx?.Entry.Script ?? group?.Script)!).ready();

    /// <summary>Start de ticker en het script van een display dat net verbonden is, en van zijn groep zodra die compleet is.</summary>
    private async void FeedsOnConnectedAsync(DisplayContext ctx)
    {
        await RunRssAsync(ctx, null);
        await RunScriptAsync(ctx, null);
        if (ctx.Group is { } g && GroupReady(g))
        {
            await RunRssAsync(null, g);
            await RunScriptAsync(null, g);
        }
    }

    /// <summary>
    /// Speelt de zojuist gevulde tickerslots af, samen met de slots bij "Ook meespelen", en geeft
    /// die extra slots terug.
    /// </summary>
    private List<int> ApplySlotPlaylist(DisplayContext ctx, int first, List<int> slots)
    {
        var cfg = ctx.InActiveGroup ? ctx.Group!.Ticker : ctx.Entry.Ticker;
        var extras = ExtraSlots(cfg.ExtraSlots, slots);
        if (slots.Count == 0) return extras;
        foreach (var slot in slots) RegisterSlotFor(ctx.Entry.Address, slot, "RSS-ticker", "Tekst (display)", null);
        Send(LedProtocol.PlaySlots(slots.Concat(extras).Select(s => (byte)s).ToList()));
        ctx.DirectMode = false;
        ctx.LastSlot = first;
        return extras;
    }

    /// <summary>De tekstopmaak van een webopdracht; wat de opdracht weglaat, komt van het tabblad Tekst.</summary>
    private TextOptions ApiTextOptions(ApiTextRequest r)
    {
        var ui = CurrentTextOptions();
        return new TextOptions
        {
            Text = r.Text ?? "",
            FontFamily = string.IsNullOrWhiteSpace(r.Font) ? ui.FontFamily : r.Font!.Trim(),
            SizePx = Math.Clamp(r.Size ?? ui.SizePx, 4, 200),
            Bold = r.Bold ?? ui.Bold,
            Smooth = r.Smooth ?? ui.Smooth,
            Fore = ApiColor(r.Color, ui.Fore),
            Back = ApiColor(r.Background, ui.Back),
            OffsetY = r.Offset ?? ui.OffsetY,
            Scroll = r.Scroll ?? ui.Scroll,
            StepPx = Math.Clamp(r.Step ?? ui.StepPx, 1, 16),
            FrameDelayMs = Math.Clamp(r.Delay ?? ui.FrameDelayMs, 20, 1000),
        };
    }

    private static Color ApiColor(string? text, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        try { return ColorTranslator.FromHtml(text!.Trim()); }
        catch (Exception) { throw new ApiException(400, "Ongeldige kleur: " + text); }
    }

    /// <summary>Tekent de tekst op één regel en stuurt hem als plaatje of animatie.</summary>
    private async Task SendTextAsync(TextOptions options, int slot, string what)
    {
        EnsureReady();
        var result = TextRenderer.Render(options, _dispW, _dispH);
        try { await SendFramesAsync(result.Frames, result.Delays, what, "Tekst", ShortName(options.Text), slot); }
        finally { ImageTools.DisposeAll(result.Frames); }
    }

    /// <summary>Een plaatje (png, jpg, gif of bmp) op de maat van het display zetten en sturen.</summary>
    private async Task ShowImageCoreAsync(byte[] data, FitMode mode, bool smooth, int slot, string what, string name)
    {
        EnsureReady();
        var frames = PrepareApiFrames(data, _dispW, _dispH, mode, smooth, out var delays);
        try { await SendFramesAsync(frames, delays, what, null!, name, slot); }
        finally { ImageTools.DisposeAll(frames); }
    }

    /// <summary>Zet een plaatje van het script direct op het display (of, met <paramref name="save"/>, in het gekozen slot) en geeft het vrij.</summary>
    private async Task ShowImageAsync(Bitmap prepared, string name, bool save)
    {
        try { await SendFramesAsync([prepared], [1000], "plaatje (script)", null!, name, save ? (int)_imgSlotNum.Value : 0); }
        finally { prepared.Dispose(); }
    }

    // ---- groepen ----

    /// <summary>Zo lang mag de upload naar één display duren voor hij als vastgelopen geldt.</summary>
    private static readonly TimeSpan TransferWatchdog = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Legt het subwachtwoord van de displays vast (0 = geen) en wacht tot elk weer antwoordt, zodat
    /// de volgende opdracht een display treft dat klaar is met opslaan.
    /// </summary>
    private async Task ApplySubPasswordAsync(List<DisplayContext> displays, int subPassword)
    {
        foreach (var c in displays)
        {
            c.Entry.SubPassword = subPassword;
            if (await RequestAsync(c, LedProtocol.HardwareInfo(), d => d.Length >= 4 && d[2] == 0x05 && d[3] == 0x80) is null)
                throw new TimeoutException(c.Title + " antwoordt niet.");
        }
        _settings.Save();
    }

    /// <summary>
    /// Wacht hoogstens <paramref name="limit"/> tot elk display van een actieve groep dat vanzelf hoort
    /// te verbinden weer verbonden is: na een lange upload valt een lid soms even weg.
    /// </summary>
    private async Task WaitForGroupMembersAsync(TimeSpan limit)
    {
        var end = DateTime.Now + limit;
        while (DateTime.Now < end && _displays.Any(d => d.InActiveGroup && !d.ManualOff && !d.IsConnected && WantsAutoConnect(d)))
            await Task.Delay(500);
    }

    // ---- IDisplayController: elk lid via OnTarget naar de bestaande code ----

    public Task SetBrightnessAsync(string? target, int percent) => OnTarget(target,
        async c =>
        {
            EnsureReady();
            c.Entry.Brightness = percent;
            _settings.Save();
            await SendAsync(LedProtocol.Brightness(percent));
            if (c == _selCtx) { _updatingUi = true; try { LoadScreenControls(); } finally { _updatingUi = false; } }
        },
        async g =>
        {
            CheckGroupReady(g);
            foreach (var c in GroupContexts(g))
            {
                c.Entry.Brightness = percent;
                await WriteToAsync(c, LedProtocol.Brightness(percent));
            }
            _settings.Save();
        });

    public Task ShowTextAsync(string? target, ApiTextRequest request) => OnTarget(target,
        c => ApplyFromApiAsync(c, request),
        async g =>
        {
            if (request.Native == true)
                throw new ApiException(400, "De eigen tekstopdracht van het display kan niet voor een groep; laat native weg.");
            CheckGroupReady(g);
            var options = ApiTextOptions(request);
            var canvas = GroupCanvasSize(g, GroupTileSize(g));
            var result = string.IsNullOrWhiteSpace(request.Text2)
                ? TextRenderer.Render(options, canvas.w, canvas.h)
                : TextRenderer.RenderLines(options, ApiLines(options, request), canvas.w, canvas.h);
            try { await SendGroupAsync(g, result.Frames, result.Delays, "tekst (web)"); }
            finally { ImageTools.DisposeAll(result.Frames); }
        });

    public Task ShowImageAsync(string? target, byte[] data, FitMode fit, bool smooth, int slot) => OnTarget(target,
        _ => ShowImageCoreAsync(data, fit, smooth, slot, "plaatje (web)", "Web-plaatje"),
        g => ShowGroupImageBytesAsync(g, data, fit, smooth, "plaatje (web)"));

    public Task DeleteAllAsync(string? target) => OnTarget(target,
        _ => DeleteAllCoreAsync(),
        async g =>
        {
            CheckGroupReady(g);
            foreach (var c in GroupContexts(g)) await InCtxAsync(c, DeleteAllCoreAsync);
        });

    public Task PlaySlotsAsync(string? target, IReadOnlyList<int> slots) => OnTarget(target, _ => PlaySlotsCoreAsync(slots));

    public Task PlayPlaylistAsync(string? target) => OnTarget(target, _ => PlaySlotsCoreAsync(PlaylistSlots()));

    public Task DeleteSlotsAsync(string? target, IReadOnlyList<int> slots) => OnTarget(target, _ => DeleteSlotsCoreAsync(slots));
}
