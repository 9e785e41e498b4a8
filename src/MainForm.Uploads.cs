/*
 * Turns web text requests, RSS ticker parts, script images and group tiles into packet windows and
 * sends them to one display or to each display of a group. Progress goes to the shared progress
 * bar, and the result is recorded as the last content and as slot registrations. Web text goes
 * either to the display's own text rendering through NativeText, or through the line and text
 * senders. The RSS and script callbacks pick a single display context when one is given, otherwise
 * the group. Group uploads encode a tile per member, send to all members in parallel, then play in
 * sync and save each file under the display address.
 */
using System.Diagnostics;

namespace PixelShow;

internal sealed partial class MainForm : Form, IDisplayController
{
    // ---------------------------------------------------------- API-opdrachten
    private async Task ApplyFromApiAsync(DisplayContext c, ApiTextRequest r)
    {
        EnsureReady();
        TextOptions opt = ApiTextOptions(r);
        // A missing slot becomes 0, meaning show directly without storing; negative values become
        // 0 and values above DisplaySlots.Count become DisplaySlots.Count.
        int slot = Math.Clamp(r.Slot ?? 0, 0, DisplaySlots.Count);
        if (r.Native == true)
        {
            // Omitted fields default to animation 1, speed 80 and rainbow 0; the background is
            // null when the request gives none or when it resolves to pure black, so black means
            // no background.
            NativeTextOptions native = new NativeTextOptions
            {
                Animation = r.Animation ?? 1,
                Speed = r.Speed ?? 80,
                Rainbow = r.Rainbow ?? 0,
                Color = opt.Fore,
                Background = string.IsNullOrWhiteSpace(r.Background)
                    ? null :
                    opt.Back is { R: 0, G: 0, B: 0 } ? null : opt.Back,
            };
            // playAfter is true here, so a stored slot is played right away when the entry has
            // PlayAfterSave set.
            await SendNativeTextAsync(opt, native, slot, "tekst (web, eigen opdracht)", ShortName(opt.Text), true);
        }
        else if (!string.IsNullOrWhiteSpace(r.Text2))
        {
            // Two lines are used only when Text2 has content; the second line's scroll falls back
            // to the first line's scroll when Scroll2 is missing.
            await SendLinesAsync(opt, ApiLines(opt, r), slot, "tekst op twee regels (web)");
        }
        else
        { await SendTextAsync(opt, slot, "tekst (web)"); }
    }

    /// <summary>De twee regels van een tekstopdracht van de webbediening.</summary>
    private static List<LineSpec> ApiLines(TextOptions opt, ApiTextRequest r) =>
    [
        new(opt.Text, ParseAlign(r.Align), opt.Scroll),
        new(r.Text2!, ParseAlign(r.Align2), r.Scroll2 ?? opt.Scroll),
    ];

    // ------------------------------------------------------------ eigen tekst
    private async Task SendNativeTextAsync(TextOptions text, NativeTextOptions native, int slot, string what, string name, bool playAfter)
    {
        // cells is filled by Windows and is only used in the log line below.
        List<byte[]> windows = NativeText.Windows(text, native, _dispH, (byte)slot, out int cells);
        string kept = slot > 0 ? $", wordt bewaard in slot {slot}" : "";
        AddLog($"→ {what}: {cells} blokjes, effect {native.Animation}, snelheid {native.Speed}, regenboog {native.Rainbow}, {windows.Count} deel(en){kept}");
        // Math.Max keeps the maximum at least 1 when there are no windows; the callback clamps the
        // value to that maximum.
        _progress.Maximum = Math.Max(1, windows.Count);
        _progress.Value = 0;
        await _ble.SendWindowsAsync(windows, (done, total) => _progress.Value = Math.Min(done, _progress.Maximum), 8);
        AddLog("Klaar: het display heeft alles bevestigd.");
        try
        {
            // The display renders the text itself, so the recorded preview is a local
            // approximation; any failure here is swallowed because the upload has already been
            // confirmed, and the frames are disposed right after recording.
            TextResult approx = TextRenderer.Render(text, _dispW, _dispH);
            RecordLast(Cur.Entry.Id, approx.Frames, approx.Delays, name + " (eigen tekstopdracht, bij benadering)");
            ImageTools.DisposeAll(approx.Frames);
        }
        catch { }
        // Slot 0 means direct mode; a stored slot is remembered as the last slot and registered so
        // it can be played again later.
        _directMode = slot == 0;
        if (slot > 0)
        {
            _lastSlot = slot;
            RegisterSlot(slot, name, "Tekst (display)", null);
            if (playAfter && Cur.Entry.PlayAfterSave)
                await SendAsync(LedProtocol.PlaySlots(new byte[] { (byte)slot }));
        }
    }

    // ------------------------------------------------------------ RSS-ticker
    private async Task SendTickerSlotsAsync(TickerSettings t, List<string> parts, NativeTextOptions native, int first, int used, Action<string> info)
    {
        List<int> slots = new List<int>();
        // Slots first through first+used-1 are filled one at a time, in order, with playAfter
        // false, so playback starts once for all of them at the end; parts needs at least used
        // entries.
        for (int i = 0; i < used; i++)
        {
            int slot = first + i;
            info($"{Stamp()} Bezig met slot {slot} ({i + 1} van {used})...");
            await SendNativeTextAsync(TickerOptions(parts[i], 2, 60), native, slot, $"RSS-ticker slot {slot}", "RSS: " + ShortName(parts[i]), false);
            slots.Add(slot);
        }
        // Extra slots from the settings play after the ticker slots, without duplicating any of
        // them.
        List<int> extras = ExtraSlots(t.ExtraSlots, slots);
        await PlaySlotsCoreAsync(slots.Concat(extras).ToList());
    }

    /// <summary>De slots bij "Ook meespelen" die naast de tickerslots afspelen.</summary>
    private static List<int> ExtraSlots(string text, List<int> slots)
        => text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => int.TryParse(x, out int n) ? n : 0)
            .Where(n => n >= 1 && n <= DisplaySlots.Count && !slots.Contains(n))
            .Distinct()
            .ToList();

    /// <summary>Meldingen en verbindingscontrole voor een RSS-taak op één display of een groep.</summary>
    private (Action<string> info, Action<string> log, Func<bool> ready) RssCallbacks(DisplayContext? ctx, GroupEntry? group) =>
        (text => SetRssInfo(ctx, group, text),
         text =>
         {
             // With a display context the message goes to that display's log; otherwise group must
             // be non-null.
             if (ctx != null)
             {
                 AddLogFor(ctx, text);
                 return;
             }
             LogGroup(group!, text);
         },
         () => ctx != null ? ctx.IsConnected : group != null && GroupReady(group));

    // ------------------------------------------------------------ script
    private (Func<bool> ready, Func<byte[], FitMode, Task> showImage) ScriptCallbacks(DisplayContext? ctx, GroupEntry? group, ScriptSettings cfg) =>
        (() => ctx != null ? ctx.IsConnected : group != null && GroupReady(group),
         (data, mode) => ctx != null
             ? InCtxAsync(ctx, () => ShowImageCoreAsync(data, mode, cfg.Smooth, 0, "plaatje (script)", "Script-plaatje"))
             : ShowGroupImageBytesAsync(group!, data, mode, cfg.Smooth, "plaatje (script)"));

    // ------------------------------------------------------------ groepen
    private async Task SendGroupTilesAsync(GroupEntry g, List<(GroupSlotRef member, DisplayContext ctx)> places, List<Bitmap> frames,
        List<int> delays, Size tile, int slot, string what,
        Func<GroupSlotRef, DisplayContext, (List<Bitmap> frames, List<int> delays)>? perDisplay = null)
    {
        // Each entry keeps the context, its windows, the encoded bytes and the GIF flag, so that
        // logging, progress, saving and registration can use them later.
        List<(DisplayContext ctx, List<byte[]> windows, byte[] data, bool gif)> uploads = new();
        foreach ((GroupSlotRef member, DisplayContext ctx) in places)
        {
            List<Bitmap> tileFrames;
            List<int> tileDelays;
            // Without perDisplay, every frame is cut to this member's tile and all members share
            // the same delays; with it, the callback supplies each display's own frames.
            if (perDisplay == null)
            {
                tileFrames = frames.Select(f => CutTile(g, f, member, (tile.Width, tile.Height))).ToList();
                tileDelays = delays;
            }
            else
            {
                (tileFrames, tileDelays) = perDisplay(member, ctx);
            }
            // The tile frames are disposed even if encoding throws; only the encoded bytes are
            // kept.
            try
            {
                byte[] data = EncodeGroupTile(tileFrames, tileDelays, out bool gif);
                uploads.Add((ctx, ContentPackets.ImageWindows(data, gif, (byte)slot), data, gif));
            }
            finally
            {
                ImageTools.DisposeAll(tileFrames);
            }
        }
        AddLog($"→ groep {g.Name} ({what}): {uploads.Count} display(s), slot {slot}, "
            + string.Join(", ", uploads.Select(u => $"{u.ctx.Title}: {(u.gif ? "GIF" : "PNG")} {u.data.Length} bytes")));
        // The maximum is the total number of windows across all displays; for example, 3 displays
        // with 10 windows each give 30.
        _progress.Maximum = Math.Max(1, uploads.Sum(u => u.windows.Count));
        _progress.Value = 0;
        int done = 0;
        Stopwatch watch = Stopwatch.StartNew();
        // All uploads run concurrently and update one shared counter; a failure is rethrown with
        // the display title prefixed, so the error names the display that failed.
        await Task.WhenAll(uploads.Select(async u =>
        {
            try
            {
                await u.ctx.Client.SendWindowsAsync(u.windows, (_, _) =>
                {
                    done++;
                    _progress.Value = Math.Min(done, _progress.Maximum);
                }, 8);
                AddLogFor(u.ctx, $"upload bevestigd na {watch.ElapsedMilliseconds} ms");
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(u.ctx.Title + ": " + ex.Message, ex);
            }
        }));
        AddLog("Klaar: alle displays hebben alles bevestigd.");
        // Playback starts only after every display has confirmed its upload.
        await PlayInSyncAsync(g, uploads.Select(u => u.ctx).ToList(), (byte)slot);
        // Each display is marked as not direct and its last slot is set; the data is saved per
        // display address and registered under the group label.
        foreach ((DisplayContext ctx, List<byte[]> windows, byte[] data, bool gif) u in uploads)
        {
            u.ctx.DirectMode = false;
            u.ctx.LastSlot = slot;
            string file = SlotStore.Save(u.ctx.Entry.Address, slot, u.data, u.gif);
            RegisterSlotFor(u.ctx.Entry.Address, slot, "Groep: " + what, "Groep", file);
        }
        _status.Text = $"Groep {g.Name}: {what} staat op {uploads.Count} display(s).";
        // Only shared frames are recorded, because per-display content has no single frame set for
        // the group.
        if (perDisplay == null)
            RecordLast(g.Id, frames, delays, what);
    }
}
