/*
 * Runs a small HTTP/1.1 API over raw TCP sockets that forwards display commands to an
 * IDisplayController. Start binds a listener and starts an accept loop that gives each connection
 * its own task. Each connection reads one request, routes it, writes one response with Connection:
 * close, and then closes. Paths under /api/ need the key given to Start, and failures come back as
 * JSON with ok=false. Start, Stop and the handlers share the listener, the cancellation source,
 * the key and the controller, so Start calls Stop first to replace any running instance.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PixelShow;

/// <summary>Lokale webserver. Eenvoudige HTTP/1.1, luistert alleen op 127.0.0.1 tenzij netwerktoegang aanstaat.</summary>
internal sealed class ApiServer : IDisposable
{
    /// <summary>
    /// True only while a listener reference is held; Stop clears it even when stopping the socket
    /// failed.
    /// </summary>
    public bool IsRunning => _listener != null;
    public void Start(int port, bool network, string key, IDisplayController controller)
    {
        // Stops any earlier instance first. If listener.Start then throws, for example because the
        // port is taken, the exception propagates and IsRunning stays false.
        Stop();
        var listener = new TcpListener(network ? IPAddress.Any : IPAddress.Loopback, port);
        listener.Start();
        // The fields are set only after the socket is listening. The loop gets its own listener
        // and token as arguments, so a later Start that replaces the fields does not redirect the
        // running loop.
        var cts = new CancellationTokenSource();
        _controller = controller;
        _key = key;
        _listener = listener;
        _cts = cts;
        _ = Task.Run(() => AcceptLoopAsync(listener, cts.Token));
    }

    public void Stop()
    {
        // Cancelling first lets the accept loop see the request. Connections already accepted
        // carry the same token, so their pending reads and writes are cancelled too.
        try { _cts?.Cancel(); }            catch { }
        // Stopping the listener makes a pending accept throw, which the loop treats as its exit.
        try { _listener?.Stop(); }         catch { }
        _listener = null;
        _cts?.Dispose();
        _cts = null;
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Limits in bytes: 32 KiB is 32768 for the header block, and 16 MiB is 16777216 for the body.
    /// </summary>
    private const int MaxHeaderBytes = 32 * 1024;
    private const int MaxBodyBytes = 16 * 1024 * 1024;

    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// While this is empty, Authorize rejects every /api/ call.
    /// </summary>
    private string _key = "";
    private IDisplayController? _controller;

    /// <summary>
    /// Property names bind regardless of case, so "text" and "Text" both fill ApiTextRequest.Text.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(ct); }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException)
            {
                if (ct.IsCancellationRequested) return;
                await Task.Delay(100);
                continue;
            }
            // The handler is not awaited, so the loop goes straight back to accepting while this
            // client is served.
            _ = Task.Run(() => HandleClientAsync(client, ct));
        }
    }

    /// <summary>
    /// Handles exactly one request per connection; the using block closes the client on every path
    /// out.
    /// </summary>
    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                client.NoDelay = true;
                using var stream = client.GetStream();
                HttpRequest? request;
                using (var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // One 30-second budget, linked to the server token, covers reading the header,
                    // the body and any 100 Continue reply. On timeout the connection is closed
                    // without a response.
                    readTimeout.CancelAfter(TimeSpan.FromSeconds(30));
                    try { request = await ReadRequestAsync(stream, readTimeout.Token); }
                    catch (ApiException ex) { await WriteJsonAsync(stream, ex.Status, new { ok = false, error = ex.Message }, ct); return; }
                    catch (OperationCanceledException) { return; }
                }
                // Null means the peer closed the connection before a full header arrived.
                if (request == null) return;

                try
                {
                    var (status, contentType, body) = await RouteAsync(request);
                    await WriteResponseAsync(stream, status, contentType, body, ct);
                }
                catch (ApiException ex) { await WriteJsonAsync(stream, ex.Status, new { ok = false, error = ex.Message }, ct); }
                catch (Exception ex)    { await WriteJsonAsync(stream, 500,     new { ok = false, error = ex.Message }, ct); }
            }
            catch { }
        }
    }

    private sealed record HttpRequest(string Method, string Path,
        Dictionary<string, string> Query, Dictionary<string, string> Headers, byte[] Body);

    /// <summary>Leest een volledig HTTP-verzoek (kop en inhoud) rechtstreeks uit de stream.</summary>
    private static async Task<HttpRequest?> ReadRequestAsync(NetworkStream stream, CancellationToken ct)
    {
        // Collects raw bytes until the blank line is found. The last read may already hold the
        // start of the body.
        var received = new MemoryStream();
        var buffer = new byte[8192];
        var headerEnd = -1;
        while (headerEnd < 0)
        {
            var n = await stream.ReadAsync(buffer, ct);
            if (n == 0) return null;
            received.Write(buffer, 0, n);
            // Checked after each read of up to 8192 bytes, before searching. A read that pushes
            // the total past 32768 fails even if the terminator is in it.
            if (received.Length > MaxHeaderBytes) throw new ApiException(431, "De kop van het verzoek is te groot.");
            // GetBuffer returns the backing array, which can be longer than the data, so the real
            // length is passed. The search restarts from the beginning on every read.
            headerEnd = FindHeaderEnd(received.GetBuffer(), (int)received.Length);
        }
        var data = received.GetBuffer();

        // headerEnd points at the first CR of the CRLFCRLF, so the blank line is excluded. Latin1
        // maps each byte to one char.
        var head = Encoding.Latin1.GetString(data, 0, headerEnd).Split("\r\n");
        var requestLine = head[0].Split(' ');
        // "GET /x HTTP/1.1" splits into three parts. Only the method and target are used, and the
        // version is not checked.
        if (requestLine.Length < 2) throw new ApiException(400, "Ongeldig verzoek.");
        var method = requestLine[0].ToUpperInvariant();
        var target = requestLine[1];
        var path = target;
        var query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var q = target.IndexOf('?');
        // Example: "/api/power?on=1&target=a" gives the path "/api/power" and the query on=1,
        // target=a.
        if (q >= 0) { path = target[..q]; ParseQuery(target[(q + 1)..], query); }
        // The path is unescaped only after the split, so an encoded %3F stays part of the path.
        path = SafeUnescape(path);

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 1; i < head.Length; i++)    // kopregels na de requestregel
        {
            var colon = head[i].IndexOf(':');
            // Lines without a colon, or starting with one, are ignored. A repeated header name
            // keeps its last value.
            if (colon > 0) headers[head[i][..colon].Trim()] = head[i][(colon + 1)..].Trim();
        }

        // Without Content-Length the body is empty.
        var contentLength = 0L;
        if (headers.TryGetValue("Content-Length", out var lengthText)
            && !long.TryParse(lengthText, out contentLength))
            throw new ApiException(400, "Ongeldige Content-Length.");
        if (contentLength < 0 || contentLength > MaxBodyBytes)
            throw new ApiException(413, "Het verzoek is te groot (maximaal 16 MB).");

        var body = new byte[contentLength];
        // The body starts at headerEnd + 4. Example: headerEnd 100 and 150 bytes received gives 46
        // body bytes already in hand. Bytes beyond Content-Length are ignored.
        var have = received.Length - (headerEnd + 4);
        var got = (int)Math.Min(Math.Max(have, 0), body.Length);
        if (got > 0) Buffer.BlockCopy(data, headerEnd + 4, body, 0, got);

        // 100 Continue is sent only when the client asked for it and body bytes are still missing.
        if (got < body.Length && headers.TryGetValue("Expect", out var expect)
            && expect.Contains("100-continue", StringComparison.OrdinalIgnoreCase))
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"), ct);

        while (got < body.Length)
        {
            var n = await stream.ReadAsync(body.AsMemory(got, body.Length - got), ct);
            // End of stream before the declared length is a 400.
            if (n == 0) throw new ApiException(400, "Het verzoek is niet volledig ontvangen.");
            got += n;
        }
        return new HttpRequest(method, path, query, headers, body);
    }

    private static int FindHeaderEnd(byte[] data, int length)
    {
        for (var i = 0; i + 3 < length; i++)
            if (data[i] == '\r' && data[i + 1] == '\n' && data[i + 2] == '\r' && data[i + 3] == '\n') return i;
        return -1;
    }

    /// <summary>
    /// Example: "a=1&amp;b&amp;a=2" yields a="2" and b="". Later keys overwrite earlier ones, and
    /// keys compare case-insensitively through the caller's dictionary.
    /// </summary>
    private static void ParseQuery(string text, Dictionary<string, string> into)
    {
        foreach (var part in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            var key = SafeUnescape(eq >= 0 ? part[..eq] : part);
            var value = eq >= 0 ? SafeUnescape(part[(eq + 1)..]) : "";
            into[key] = value;
        }
    }

    private static string SafeUnescape(string s)
    {
        // '+' becomes a space before percent-decoding, so only "%2B" yields a literal plus. If
        // decoding throws, the raw text is kept. Paths get the same treatment.
        try { return Uri.UnescapeDataString(s.Replace('+', ' ')); }
        catch { return s; }
    }

    private static Task WriteJsonAsync(NetworkStream stream, int status, object payload, CancellationToken ct)
        => WriteResponseAsync(stream, status, "application/json; charset=utf-8",
            JsonSerializer.SerializeToUtf8Bytes(payload), ct);

    private static async Task WriteResponseAsync(NetworkStream stream, int status, string contentType, byte[] body, CancellationToken ct)
    {
        // Connection: close matches the one-request-per-connection handling in HandleClientAsync.
        var head =
            $"HTTP/1.1 {status} {Reason(status)}\r\n" +
            $"Content-Type: {contentType}\r\n" +
            $"Content-Length: {body.Length}\r\n" +
            "Cache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head), ct);
        await stream.WriteAsync(body, ct);
        await stream.FlushAsync(ct);
    }

    /// <summary>
    /// Status codes not listed, such as 500, get the reason phrase "Error".
    /// </summary>
    private static string Reason(int status) => status switch
    {
        200 => "OK",
        204 => "No Content",
        400 => "Bad Request",
        401 => "Unauthorized",
        404 => "Not Found",
        405 => "Method Not Allowed",
        409 => "Conflict",
        413 => "Payload Too Large",
        431 => "Request Header Fields Too Large",
        503 => "Service Unavailable",
        _ => "Error"
    };

    private async Task<(int Status, string ContentType, byte[] Body)> RouteAsync(HttpRequest r)
    {
        // Trailing slashes are trimmed except on the root, so "/api/status/" matches
        // "/api/status".
        var route = r.Path.Length > 1 ? r.Path.TrimEnd('/') : r.Path;

        // The HTML page is the only response given without a key. Other paths outside /api/ get
        // 404 before authorization.
        if (r.Method == "GET" && (route == "/" || route == "/index.html"))
            return (200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(WebPage.Html));

        if (!route.StartsWith("/api/", StringComparison.Ordinal)) throw new ApiException(404, "Niet gevonden.");
        Authorize(r);
        // Authorization runs first, so a caller without a valid key sees 401 even when the
        // controller is missing.
        var c = _controller ?? throw new ApiException(503, "De webbediening is niet beschikbaar.");
        // target may be null; it is passed through to the controller unchanged.
        var target = r.Query.GetValueOrDefault("target");

        // Matching is on method plus path, so a known path with the wrong method falls to the 404
        // default.
        switch (r.Method + " " + route)
        {
            // ── Displays en groepen ──────────────────────────────────────────
            case "GET /api/targets":
            {
                var targets = await c.GetTargetsAsync();
                return Json(new
                {
                    ok = true,
                    targets = targets.Select(t => new
                    {
                        id = t.Id, name = t.Name, kind = t.Kind, connected = t.Connected,
                        width = t.Width, height = t.Height, group = t.Group
                    }).ToList()
                });
            }

            // ── Status ───────────────────────────────────────────────────────
            case "GET /api/status":
            {
                var status = await c.GetStatusAsync(target);
                return Json(new
                {
                    ok = true,
                    kind = status.Kind, connected = status.Connected, device = status.Device,
                    width = status.Width, height = status.Height, busy = status.Busy,
                    slotsMax = DisplaySlots.Count, slots = SlotJson(status.Slots)
                });
            }
            case "GET /api/slots":
            {
                var status = await c.GetStatusAsync(target);
                return Json(new { ok = true, slotsMax = DisplaySlots.Count, slots = SlotJson(status.Slots) });
            }

            // ── Eenvoudige opdrachten ────────────────────────────────────────
            case "POST /api/power":
                await c.SetPowerAsync(target, ParseBool(Need(r, "on")));
                return Ok();

            case "POST /api/brightness":
                // Values are clamped rather than rejected: 150 becomes 100 and -5 becomes 0.
                await c.SetBrightnessAsync(target, Math.Clamp(ParseInt(Need(r, "value"), "value"), 0, 100));
                return Ok();

            case "POST /api/text":
            {
                ApiTextRequest? text;
                // An empty body makes the deserializer throw, which becomes a 400. The JSON
                // literal null gives a null result, which is caught just below.
                try { text = JsonSerializer.Deserialize<ApiTextRequest>(r.Body, JsonOptions); }
                catch (JsonException) { throw new ApiException(400, "De tekstopdracht is geen geldige JSON."); }
                if (text == null || string.IsNullOrWhiteSpace(text.Text))
                    throw new ApiException(400, "Geef een tekst op (veld \"text\").");
                await c.ShowTextAsync(target, text);
                return Ok();
            }

            case "POST /api/image":
            {
                if (r.Body.Length == 0) throw new ApiException(400, "Stuur het plaatje als inhoud van het verzoek mee.");
                var fitText = (r.Query.GetValueOrDefault("fit") ?? "fit").ToLowerInvariant();
                var fit = fitText switch
                {
                    "fit" => FitMode.Fit,
                    "fill" => FitMode.Fill,
                    "stretch" => FitMode.Stretch,
                    _ => throw new ApiException(400, "fit moet fit, fill of stretch zijn.")
                };
                // smooth is on unless the query sets it; slot 0 is the default when none is given.
                var smooth = !r.Query.TryGetValue("smooth", out var smoothText) || ParseBool(smoothText);
                var slot = r.Query.TryGetValue("slot", out var slotText) ? ParseSlot(slotText, allowZero: true) : 0;
                await c.ShowImageAsync(target, r.Body, fit, smooth, slot);
                return Ok();
            }

            case "POST /api/clear":                                 // wist alle opgeslagen inhoud van het display
                await c.DeleteAllAsync(target);
                return Ok();

            // ── Geheugenslots ────────────────────────────────────────────────
            case "POST /api/slots/play":                            // ?slots=1,3
                await c.PlaySlotsAsync(target, ParseSlotList(Need(r, "slots")));
                return Ok();

            case "POST /api/slots/playlist":                        // speelt de afspeellijst af
                await c.PlayPlaylistAsync(target);
                return Ok();

            case "POST /api/slots/delete":                          // ?slots=1,3
                await c.DeleteSlotsAsync(target, ParseSlotList(Need(r, "slots")));
                return Ok();

            default:
                throw new ApiException(404, "Onbekende opdracht: " + r.Method + " " + route);
        }
    }

    private void Authorize(HttpRequest r)
    {
        // The X-Api-Key header takes precedence over the key query field.
        var provided = r.Headers.GetValueOrDefault("X-Api-Key") ?? r.Query.GetValueOrDefault("key") ?? "";
        var a = Encoding.UTF8.GetBytes(provided);
        var b = Encoding.UTF8.GetBytes(_key);
        // FixedTimeEquals returns false when the lengths differ, and an empty configured key
        // refuses everything.
        if (_key.Length == 0 || !CryptographicOperations.FixedTimeEquals(a, b))
            throw new ApiException(401, "Sleutel ontbreekt of is onjuist (kop X-Api-Key of veld key).");
    }

    private static (int, string, byte[]) Json(object payload)
        => (200, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(payload));

    /// <summary>De geheugenslots met wat erin opgeslagen staat.</summary>
    private static object SlotJson(IReadOnlyList<SlotInfo> slots)
        => slots.Select(x => new {
            slot = x.Slot, name = x.Name, kind = x.Kind, saved = x.Saved, hasCopy = x.HasCopy, inPlaylist = x.InPlaylist
        }).ToList();

    private static (int, string, byte[]) Ok() => Json(new { ok = true });

    private static string Need(HttpRequest r, string name)
    {
        // Reads only from the query string, never the body. An empty value counts as missing.
        if (!r.Query.TryGetValue(name, out var value) || value.Length == 0)
            throw new ApiException(400, $"Veld \"{name}\" ontbreekt.");
        return value;
    }

    /// <summary>
    /// The value is trimmed and lower-cased, and both Dutch and English words are accepted.
    /// </summary>
    private static bool ParseBool(string s) => s.Trim().ToLowerInvariant() switch
    {
        "1" or "true" or "ja" or "yes" or "aan" or "on" => true,
        "0" or "false" or "nee" or "no" or "uit" or "off" => false,
        _ => throw new ApiException(400, "Ongeldige waarde (gebruik 1 of 0).")
    };

    private static int ParseInt(string s, string name)
    {
        // Accepts surrounding white space and a leading sign. Overflow fails the parse and gives a
        // 400.
        if (!int.TryParse(s, out var i)) throw new ApiException(400, $"Veld \"{name}\" moet een getal zijn.");
        return i;
    }

    /// <summary>Een geheugenslot van 1 tot en met het maximum; 0 betekent "niet opslaan" als dat is toegestaan.</summary>
    private static int ParseSlot(string s, bool allowZero)
    {
        var i = ParseInt(s, "slot");
        // With allowZero false, "0" is rejected. Values above DisplaySlots.Count always fail.
        if (i < (allowZero ? 0 : 1) || i > DisplaySlots.Count)
            throw new ApiException(400, $"Een geheugenslot is een getal van {(allowZero ? "0 (niet opslaan)" : "1")} tot en met {DisplaySlots.Count}.");
        return i;
    }

    /// <summary>Komma-gescheiden slots, bv. "1,3" — volgorde blijft zoals opgegeven.</summary>
    private static List<int> ParseSlotList(string s)
    {
        // Example: "3, 1,,3" gives [3, 1]. Empty pieces are dropped, Distinct keeps first
        // occurrences in order, and any invalid piece throws.
        var slots = s.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0)
            .Select(x => ParseSlot(x, allowZero: false)).Distinct().ToList();
        if (slots.Count == 0) throw new ApiException(400, "Geef minstens één geheugenslot op.");
        // The limit is checked after duplicates are removed.
        if (slots.Count > 100) throw new ApiException(400, "Maximaal 100 geheugenslots tegelijk.");
        return slots;
    }
}
