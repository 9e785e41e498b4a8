/*
 * Fetches short plain-text answers from the update page, turns them into UpdateAnswer values, and
 * downloads the installer an answer points to. All requests share one HttpClient. CheckAsync and
 * ChangelogAsync get text through GetTextAsync, which decodes the bytes with Decode, and then hand
 * it to Parse. DownloadAsync resolves a link against the update page address and streams it into a
 * temporary folder. Status, network and format failures become an UpdateException with a Dutch
 * message for the user, while a cancellation requested through the caller's token passes through
 * unchanged.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;

namespace PixelShow;

/// <summary>Foutmelding over het updaten. Bevat een duidelijke Nederlandse tekst.</summary>
internal sealed class UpdateException : Exception
{
    public UpdateException(string message) : base(message) { }
}

/// <summary>Soort website-antwoord.</summary>
internal enum UpdateKind { Text, Download, Changelog }

/// <summary>
/// Gelezen website-antwoord:
/// <c>TEXT|icoon|tekst</c>, <c>DOWNLOAD|icoon|tekst|url</c> of <c>CHANGELOG|tekst</c>.
/// </summary>
internal sealed record UpdateAnswer(UpdateKind Kind, string Icon, string Text, string? Url);

/// <summary>
/// Gesprek met de updatepagina. De pagina antwoordt als platte tekst.
/// </summary>
internal static class UpdateClient
{
    /// <summary>
    /// Created once and shared by every request, so connections can be reused; its headers and
    /// timeout are set only in Create.
    /// </summary>
    private static readonly HttpClient Http = Create();

    /// <summary>Grootte van een antwoord van de website. Dit is een korte tekst; meer is iets anders.</summary>
    private const int MaxAnswer = 1_000_000;

    private static HttpClient Create()
    {
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        };
        var http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
        // Every request identifies itself with the program name followed by the AppInfo.Version
        // string.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("PixelShow/" + AppInfo.Version);
        return http;
    }

    /// <summary>
    /// Vraagt wat de updatepagina over de gekozen versie wil zeggen.
    /// Een mislukking gooit <see cref="UpdateException"/> met een reden die de gebruiker kan lezen.
    /// </summary>
    public static async Task<UpdateAnswer> CheckAsync(bool beta, bool alpha,
        CancellationToken ct = default)
    {
        string raw = await GetTextAsync(UpdateSettings.CheckUrl(beta, alpha), ct);
        return Parse(raw);
    }

    /// <summary>De wijzigingen bij de gekozen versie.</summary>
    public static async Task<string> ChangelogAsync(bool beta, bool alpha,
        CancellationToken ct = default)
    {
        string raw = await GetTextAsync(UpdateSettings.ChangelogUrl(beta, alpha), ct);
        // A changelog answer is parsed like any other, so a TEXT or DOWNLOAD marker that comes
        // first supplies the text instead.
        return Parse(raw).Text;
    }

    /// <summary>Leest het antwoord van de website.</summary>
    internal static UpdateAnswer Parse(string raw)
    {
        // A byte order mark left by the decoder is removed after the whitespace trim; null is
        // treated as empty and ends in the unreadable-answer error.
        string text = (raw ?? "").Trim().TrimStart('\uFEFF');
        int t = text.IndexOf("TEXT|", StringComparison.Ordinal);
        int d = text.IndexOf("DOWNLOAD|", StringComparison.Ordinal);
        int c = text.IndexOf("CHANGELOG|", StringComparison.Ordinal);

        // Het markeringsteken dat als eerste begint, vertelt wat het is;
        // de rest wordt genegeerd.
        var hits = new[]
        {
            (at: t, kind: UpdateKind.Text),
            (at: d, kind: UpdateKind.Download),
            (at: c, kind: UpdateKind.Changelog),
        }.Where(x => x.at >= 0).OrderBy(x => x.at).ToList();

        if (hits.Count == 0)
        {
            // Without any marker, an answer that looks like an HTML page gets its own message, and
            // anything else gets the general one.
            if (text.Contains("<html", StringComparison.OrdinalIgnoreCase) ||
                text.Contains("<!doctype", StringComparison.OrdinalIgnoreCase))
                throw new UpdateException(
                    "Het antwoord van de website was een webpagina in plaats van een versiemelding.");
            throw new UpdateException("Het antwoord van de website is niet te lezen.");
        }

        (int at, var kind) = hits[0];
        switch (kind)
        {
            case UpdateKind.Text:
            {
                // Five is the length of "TEXT|". Example: "TEXT|chkmark|Up to date" gives icon
                // CHKMARK and text "Up to date"; with no second bar the whole rest becomes the
                // text with icon INFO.
                string rest = text[(at + 5)..];
                int s = rest.IndexOf('|');
                if (s < 0)
                    return new UpdateAnswer(UpdateKind.Text, "INFO", rest.Trim(), null);
                string icon = rest[..s].Trim().ToUpperInvariant();
                string body = rest[(s + 1)..];
                // Een tekst die ergens later nog een TEXT-regel start, eindigt bij die regel.
                int next = body.IndexOf("TEXT|", StringComparison.Ordinal);
                if (next >= 0)
                    body = body[..next];
                return new UpdateAnswer(UpdateKind.Text, NormalizeIcon(icon), body.Trim(), null);
            }
            case UpdateKind.Download:
            {
                // Nine is the length of "DOWNLOAD|". The first bar ends the icon and the last bar
                // starts the link, so the text may contain bars but the link may not;
                // "DOWNLOAD|info|Version 2|setup.exe" gives INFO, "Version 2" and "setup.exe".
                string rest = text[(at + 9)..];
                int s1 = rest.IndexOf('|');
                int s2 = rest.LastIndexOf('|');
                if (s1 < 0 || s2 <= s1)
                    throw new UpdateException("Het antwoord van de website bevat geen downloadlink.");
                string icon = rest[..s1].Trim().ToUpperInvariant();
                string body = rest[(s1 + 1)..s2].Trim();
                string url = rest[(s2 + 1)..].Trim();
                return new UpdateAnswer(UpdateKind.Download, NormalizeIcon(icon), body, url);
            }
            default:
                // Ten is the length of "CHANGELOG|"; everything after it, later markers included,
                // becomes the text.
                return new UpdateAnswer(UpdateKind.Changelog, "INFO", text[(at + 10)..].Trim(), null);
        }
    }

    /// <summary>
    /// Icons arrive upper-cased, so "error" matches; any name other than these three becomes INFO.
    /// </summary>
    private static string NormalizeIcon(string icon) =>
        icon is "ERROR" or "CHKMARK" or "INFO" ? icon : "INFO";

    private static async Task<string> GetTextAsync(string url, CancellationToken ct)
    {
        try
        {
            using HttpResponseMessage resp =
                await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode)
                throw new UpdateException(StatusMessage(resp.StatusCode));

            // The header check rejects a large answer before its body is read; the length check
            // after reading covers answers that send no Content-Length.
            if (resp.Content.Headers.ContentLength is { } len && len > MaxAnswer)
                throw new UpdateException("Het antwoord van de website is te groot.");

            byte[] bytes = await resp.Content.ReadAsByteArrayAsync(ct);
            if (bytes.Length > MaxAnswer)
                throw new UpdateException("Het antwoord van de website is te groot.");

            return Decode(bytes, resp.Content.Headers.ContentType?.CharSet);
        }
        catch (UpdateException) { throw; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // An OperationCanceledException while the caller's token is not cancelled comes from
            // the client's 30-second timeout; a cancellation the caller asked for is not caught
            // and reaches the caller as is.
            throw new UpdateException("De website reageerde niet op tijd. Probeer het later opnieuw.");
        }
        catch (HttpRequestException ex) when (ex.InnerException is System.Security.Authentication.AuthenticationException)
        {
            // This handler must stay above the general HttpRequestException one, since catch
            // clauses are tried in order; an inner AuthenticationException marks a failed secure
            // handshake.
            throw new UpdateException("De beveiligde verbinding met de website mislukte. " +
                                      "Controleer de datum en tijd van deze pc.");
        }
        catch (HttpRequestException)
        {
            throw new UpdateException("Er is geen verbinding met de website. Controleer je internetverbinding.");
        }
    }

    /// <summary>
    /// Cases are tried in order: 404 and 403 get their own text, any code of 500 or more, for
    /// example 503, reports a server fault, and every other code is shown by number.
    /// </summary>
    private static string StatusMessage(HttpStatusCode code) => (int)code switch
    {
        404 => "De updatepagina is op de website niet gevonden (404).",
        403 => "De toegang tot de updatepagina is geweigerd (403).",
        >= 500 => $"De website heeft een storing ({(int)code}). Probeer het later opnieuw.",
        _ => $"De website antwoordde met foutcode {(int)code}.",
    };

    private static string Decode(byte[] bytes, string? charset)
    {
        if (!string.IsNullOrWhiteSpace(charset))
        {
            try
            {
                // Surrounding quotes are stripped because a charset may be sent quoted; an unknown
                // name makes GetEncoding throw and decoding falls through to the guesses below.
                return Encoding.GetEncoding(charset.Trim('"')).GetString(bytes);
            }
            catch { /* geen geldige naam: eerst UTF-8 dan Latin-1 */ }
        }

        try
        {
            // Strict UTF-8 throws on any invalid byte sequence, and Latin-1 then maps every byte
            // to one character, so Decode always returns a string.
            return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes);
        }
        catch
        {
            return Encoding.Latin1.GetString(bytes);
        }
    }

    /// <summary>
    /// Haalt het installeerprogramma van de downloadlink. <paramref name="progress"/> krijgt het
    /// aantal gelezen en het totaal bytes (-1 als het totaal onbekend is).
    /// </summary>
    public static async Task<string> DownloadAsync(string url,
        IProgress<(long read, long total)> progress, CancellationToken ct)
    {
        // Alleen https-links; http alleen als de updatepagina zelf over http loopt (een stand-in op
        // deze pc), zodat niemand onderweg het programma kan vervangen.
        var page = new Uri(UpdateSettings.BaseUrl);
        // A relative link is resolved against the update page address. HTTPS is always accepted;
        // plain HTTP only when the update page itself uses HTTP, so an HTTPS page with an HTTP
        // link is rejected.
        if (!Uri.TryCreate(page, url, out Uri? uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || page.Scheme != Uri.UriSchemeHttp)))
            throw new UpdateException("De downloadlink is ongeldig.");

        string dir = Path.Combine(Path.GetTempPath(), "PixelShow-update");
        // Old downloads are cleared first; if deleting fails, File.Create below overwrites a file
        // with the same name.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        catch { /* lukt niet: overschrijven we gewoon */ }
        Directory.CreateDirectory(dir);

        try
        {
            using HttpResponseMessage resp =
                await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!resp.IsSuccessStatusCode)
                throw new UpdateException(StatusMessage(resp.StatusCode));

            // Een webpagina is niet het installeerprogramma.
            string? mediaType = resp.Content.Headers.ContentType?.MediaType;
            // A missing content type is allowed; only a text type, such as an HTML page, is
            // rejected.
            if (mediaType is not null && mediaType.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
                throw new UpdateException("De downloadlink geeft een webpagina in plaats van een programma.");

            // The name is taken from the extended filename* parameter, then from filename, then
            // from the last segment of the link's path.
            string fileName = resp.Content.Headers.ContentDisposition?.FileNameStar
                ?? resp.Content.Headers.ContentDisposition?.FileName
                ?? Path.GetFileName(uri.LocalPath);
            // GetFileName drops any directory part, so the file always lands in the update folder;
            // an empty name, a non-.exe name or one with invalid characters is replaced by a fixed
            // name.
            fileName = Path.GetFileName(fileName.Trim('"'));
            // Alleen een .exe-bestandsnaam zonder ongeldige tekens.
            if (string.IsNullOrWhiteSpace(fileName) ||
                !fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                fileName = "PixelShow-Setup.exe";
            string target = Path.Combine(dir, fileName);

            // Minus one marks an unknown total, as the progress receiver is told.
            long total = resp.Content.Headers.ContentLength ?? -1;
            using (Stream src = await resp.Content.ReadAsStreamAsync(ct))
            using (FileStream dst = File.Create(target))
            {
                var buffer = new byte[81920];
                long done = 0;
                int n;
                while ((n = await src.ReadAsync(buffer, ct)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, n), ct);
                    done += n;
                    // Progress is reported after every chunk written, each at most 81920 bytes.
                    progress.Report((done, total));
                }
            }

            // Echt een Windows-programma? Een paginafout is geen updater.
            byte[] head = new byte[2];
            // The write stream is closed by now, so the file can be reopened. Windows executables
            // start with the bytes 'M' and 'Z'; a shorter file or one with another start is
            // deleted before the error is thrown.
            using (FileStream f = File.OpenRead(target))
                if (f.Read(head, 0, 2) < 2 || head[0] != 'M' || head[1] != 'Z')
                {
                    try { File.Delete(target); } catch { }
                    throw new UpdateException("Het gedownloade bestand is geen programma. De download is verwijderd.");
                }

            return target;
        }
        catch (UpdateException) { throw; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Cancellation without the caller's token is treated as the client timeout; a
            // cancellation the caller asked for is rethrown unchanged by the next handler.
            throw new UpdateException("De download duurde te lang en is afgebroken.");
        }
        catch (OperationCanceledException) { throw; /* geannuleerd op verzoek van de gebruiker */ }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            // Network and file errors keep their own message after the Dutch prefix; other
            // exception types are not caught here.
            throw new UpdateException("Downloaden mislukt: " + ex.Message);
        }
    }
}
