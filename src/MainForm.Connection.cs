using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;

namespace PixelShow;

internal sealed partial class MainForm : Form, IDisplayController
{
    // ============== verbinding ==============

    void DisconnectCtx(DisplayContext ctx, bool manual)
    {
        // A manual disconnect turns AutoConnect off and saves it, so the display stays off until
        // Verbinden is clicked, even after a restart.
        if (manual)
        {
            ctx.ManualOff = true;
            ctx.Entry.AutoConnect = false;
            _settings.Save();
            SyncAutoCheckboxes();
        }
        ctx.Client.Disconnect();
        ctx.Badge?.Disconnect();
        ctx.LastDisconnect = DateTime.Now;
        ctx.State = LinkState.Off;
        ctx.DirectMode = false;
        AddLogFor(ctx, "Verbinding verbroken.");
        _status.Text = "Verbinding met " + ctx.Title + " verbroken." +
            (WantsAutoConnect(ctx) && manual ? " PixelShow verbindt pas weer als je op Verbinden klikt." : "");
        _list.Invalidate();
        RefreshHeaderAndState();
    }

    /// <summary>Het display reageerde niet meer, of verbrak de link zelf. Verbroken onder
    /// eigen beheer: wél opnieuw verbinden als het display weer bereikbaar is.</summary>
    void OnConnectionLost(DisplayContext ctx)
    {
        // A manual disconnect sets the state to Off first, so a loss reported after it is ignored
        // here and no retry is queued.
        if (ctx.State == LinkState.Off) return;   // uit eigen beweging al verbroken
        ctx.Client.Disconnect();
        ctx.Badge?.Disconnect();
        ctx.LastDisconnect = DateTime.Now;
        ctx.State = LinkState.Off;
        // Queues a retry five seconds out; unlike a manual disconnect, AutoConnect is left on so
        // the link can come back by itself.
        ctx.NextAttempt = DateTime.Now.AddSeconds(5);
        AddLogFor(ctx, "Verbinding verbroken door het display.");
        _status.Text = "Verbinding met " + ctx.Title + " verbroken." +
            (WantsAutoConnect(ctx) ? " PixelShow probeert opnieuw te verbinden zodra het display weer in bereik is." : "");
        _list.Invalidate();
        RefreshHeaderAndState();
    }

    void OnNotification(DisplayContext ctx, byte[] data)
    {
        DebugLog.Step("melding van display");
        AddLogFor(ctx, "← " + LedProtocol.ToHex(data));
        // The waiter is read once so the match check and TrySetResult act on the same waiter, even
        // if the field is replaced meanwhile.
        var waiterSnapshot = ctx.Waiter;
        if (waiterSnapshot != null && ctx.WaitMatch != null && ctx.WaitMatch(data))
            waiterSnapshot.TrySetResult(data);
        if (LedProtocol.TryParseDeviceInfo(data, out var info))
        {
            ctx.PasswordSet = info.PasswordSet;
            ctx.TypeByte = info.TypeByte;
            if (info.KnownType)
            {
                // A first known reply counts as a change even if the size matches, because the
                // size in use until then was only assumed.
                bool changed = ctx.Width != info.Width || ctx.Height != info.Height || !ctx.TypeKnown;
                ctx.Width = info.Width;
                ctx.Height = info.Height;
                ctx.TypeKnown = true;
                if (changed && IsShown(ctx))
                {
                    // Opgeslagen bijsnijding hoort bij het scherm van dit display — maar alleen
                    // als het model wisselt; wisselen tussen twee displays van hetzelfde model
                    // laat je uitsnede staan.
                    var target = TargetSize();
                    // The crop is cleared only when the target size changes, so two displays of
                    // the same size keep the same crop.
                    if (target != _lastTarget) { _crop = null; _lastTarget = target; }
                    DebugLog.Step("melding: afbeeldingsvoorbeeld");
                    UpdateImagePreview();
                    DebugLog.Step("melding: tekstvoorbeeld");
                    UpdateTextPreview();
                }
            }
            else
            {
                // The type byte is not recognised, so the old width and height stay in use and the
                // log shows which size is assumed.
                ctx.TypeKnown = false;
                AddLogFor(ctx, $"Onbekend schermtype 0x{info.TypeByte:X2}; PixelShow gaat uit van {ctx.Width} × {ctx.Height}.");
            }
            _list.Invalidate();
            UpdateStatusStrip();
        }
    }

    // Het display waarop een opdracht werkt: dat van InCtxAsync, anders het display dat in de
    // lijst gekozen is; zonder beide is er niets om op uit te voeren.
    DisplayContext Cur => _opCtx ?? _selCtx ?? throw new ApiException(503, "Kies eerst een display in de lijst.");
    /// <summary>
    /// These members always go through Cur, so each one throws ApiException 503 when neither an
    /// operated nor a selected display exists.
    /// </summary>
    BleLedClient _ble => Cur.Client;
    int _dispW => Cur.Width;
    int _dispH => Cur.Height;
    bool _directMode { get => Cur.DirectMode; set => Cur.DirectMode = value; }
    int _lastSlot { get => Cur.LastSlot; set => Cur.LastSlot = value; }

    void ApplyStartSize()
    {
        try
        {
            // For example, at 144 DPI the scale is 1.5 and the start size is 1695 × 1125, capped
            // to the working area.
            double scale = DeviceDpi / 96d;
            var screen = Screen.FromControl(this).WorkingArea;
            int width = Math.Min((int)Math.Round(1130 * scale), screen.Width);
            int height = Math.Min((int)Math.Round(750 * scale), screen.Height);
            var size = Size;
            MinimumSize = new Size(Math.Min((int)(980 * scale), screen.Width), Math.Min((int)(680 * scale), screen.Height));
            Size = new Size(width, height);
            // Centreren, maar nooit boven of links van het werkgebied, zodat de titelbalk bereikbaar
            // blijft op een klein scherm met een grote schaal.
            Location = new Point(
                screen.Left + Math.Max(0, (screen.Width - width) / 2),
                screen.Top + Math.Max(0, (screen.Height - height) / 2));
            DebugLog.Write($"Venstergrootte: was {size.Width}x{size.Height}, nu {Width}x{Height}, DPI {DeviceDpi}, werkgebied {screen.Width}x{screen.Height}");
        }
        catch (Exception ex) { DebugLog.Write("Venstergrootte instellen mislukt: " + ex.Message); }
    }

}
