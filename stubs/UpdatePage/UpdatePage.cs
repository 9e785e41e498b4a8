// Stand-in for PixelShow's update page (UpdateSettings.BaseUrl), which cannot be reached here.
// It answers the plain-text lines UpdateClient.Parse reads, from a versions file read on every
// request (one version a line: id|stable/beta/alpha|text|installer path; # starts a comment), and
// serves each listed installer path as a small file starting with "MZ". Any other path gives an
// HTML page. Start: mono UpdatePage.exe <port> [versions file], then set PIXELSHOW_UPDATE_URL to
// the printed address.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PixelShow;

public sealed class UpdatePage : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _versionsFile;

    /// <summary>The address for PIXELSHOW_UPDATE_URL (the program appends "&amp;progid=...").</summary>
    public string BaseUrl { get; }

    /// <summary>Starts serving on 127.0.0.1:<paramref name="port"/>; port 0 takes a free port.</summary>
    public UpdatePage(int port, string versionsFile)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        _versionsFile = versionsFile;
        BaseUrl = $"http://127.0.0.1:{port}/notemplate.php?p=11";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public static void Main(string[] args)
    {
        string file = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "versions.txt");
        using var page = new UpdatePage(args.Length > 0 ? int.Parse(args[0]) : 8080, file);
        Console.WriteLine("PIXELSHOW_UPDATE_URL=" + page.BaseUrl);
        Thread.Sleep(Timeout.Infinite);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            try { Answer(ctx.Request, ctx.Response); }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
            finally { ctx.Response.Close(); }
        }
    }

    private void Answer(HttpListenerRequest req, HttpListenerResponse res)
    {
        var versions = File.ReadAllLines(_versionsFile)
            .Where(l => l.Trim().Length > 0 && !l.StartsWith("#"))
            .Select(l => l.Split('|')).ToList();
        var q = req.QueryString;
        string path = req.Url!.AbsolutePath;
        if (q["actie"] is { } action)
        {
            // Alpha includes beta, as in the program's settings.
            bool beta = q["beta"] == "1", alpha = q["alpha"] == "1";
            var newest = versions
                .Where(v => v[1] == "stable" || v[1] == "beta" && (beta || alpha) || v[1] == "alpha" && alpha)
                .OrderByDescending(v => int.Parse(v[0])).FirstOrDefault();
            int.TryParse(q["versie"], out int current);
            string body = action == "changelog" ? "CHANGELOG|" + newest?[2]
                : newest != null && int.Parse(newest[0]) > current ? $"DOWNLOAD|INFO|{newest[2]}|{newest[3]}"
                : "TEXT|CHKMARK|Je gebruikt de nieuwste versie.";
            Send(res, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(body));
        }
        else if (versions.Any(v => v[3] == path))
        {
            res.AddHeader("Content-Disposition", "attachment; filename=" + Path.GetFileName(path));
            Send(res, "application/octet-stream", Encoding.ASCII.GetBytes("MZ stand-in installer"));
        }
        else
            Send(res, "text/html; charset=utf-8", Encoding.UTF8.GetBytes("<!DOCTYPE html><html><body>Pagina niet gevonden</body></html>"));
    }

    private static void Send(HttpListenerResponse res, string type, byte[] body)
    {
        res.ContentType = type;
        res.ContentLength64 = body.Length;
        res.OutputStream.Write(body, 0, body.Length);
    }

    public void Dispose() => _listener.Close();
}
