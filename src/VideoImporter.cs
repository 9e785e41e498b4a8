using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace PixelShow;

/// <summary>
/// Video inlezen met ffmpeg: ffmpeg zoeken of downloaden, de lengte van een video opvragen en een
/// stuk ervan als losse beelden met wachttijden uitlezen.
/// </summary>
internal static class VideoImporter
{
    /// <summary>Meer beelden neemt de import niet aan (het display en de GIF worden anders te groot).</summary>
    public const int MaxFrames = 300;

    private const string DownloadBase = "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/";

    private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;
    private static string ExeName => IsWindows ? "ffmpeg.exe" : "ffmpeg";

    /// <summary>
    /// Zoekt ffmpeg: eerst het ingestelde pad, dan naast het programma, dan in de map met gegevens
    /// (ook in submappen, zoals een uitgepakte download), dan in PATH. Null als het nergens staat.
    /// </summary>
    public static string? FindFfmpeg(string? configured)
    {
        if (!string.IsNullOrWhiteSpace(configured) && File.Exists(configured)) return configured;
        var beside = Path.Combine(AppPaths.ProgramDir, ExeName);
        if (File.Exists(beside)) return beside;
        if (FindIn(AppPaths.FfmpegDir) is { } own) return own;
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            if (dir.Trim().Length == 0) continue;
            try
            {
                var exe = Path.Combine(dir.Trim().Trim('"'), ExeName);
                if (File.Exists(exe)) return exe;
            }
            catch (ArgumentException) { } // a PATH entry with characters a path cannot hold
        }
        return null;
    }

    private static string? FindIn(string dir) => Directory.Exists(dir)
        ? Directory.EnumerateFiles(dir, ExeName, SearchOption.AllDirectories).FirstOrDefault()
        : null;

    /// <summary>
    /// Downloadt een statische LGPL-versie van ffmpeg (github.com/BtbN/FFmpeg-Builds), pakt die uit in
    /// <see cref="AppPaths.FfmpegDir"/> en geeft het pad van ffmpeg terug. Een fout komt als uitzondering
    /// bij de aanroeper; <paramref name="progress"/> krijgt de voortgang als tekst.
    /// </summary>
    public static async Task<string> DownloadAsync(Action<string> progress, CancellationToken token)
    {
        bool zip = IsWindows;
        var url = DownloadBase + (zip ? "ffmpeg-master-latest-win64-lgpl.zip" : "ffmpeg-master-latest-linux64-lgpl.tar.xz");
        var dir = AppPaths.FfmpegDir;
        Directory.CreateDirectory(dir);
        var archive = Path.Combine(dir, zip ? "download.zip" : "download.tar.xz");
        try
        {
            progress("Downloaden: " + url);
            using (var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
            {
                http.DefaultRequestHeaders.UserAgent.ParseAdd("PixelShow/" + AppInfo.Version);
                HttpResponseMessage response;
                // A site that never answers would keep the download waiting; the answer's headers
                // get 30 seconds, the archive itself as long as it takes.
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
                wait.CancelAfter(TimeSpan.FromSeconds(30));
                try { response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, wait.Token); }
                catch (HttpRequestException ex) when (ex.InnerException is not null)
                {
                    // The outer message says only that the request failed; the reason is inside.
                    throw new HttpRequestException($"{new Uri(url).Host}: {ex.InnerException.Message}", ex);
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    // Not the user's cancel, so it must reach the caller as an error.
                    throw new TimeoutException($"{new Uri(url).Host}: geen antwoord binnen 30 seconden.");
                }
                using (response)
                {
                    response.EnsureSuccessStatusCode();
                    long? total = response.Content.Headers.ContentLength;
                    using var src = await response.Content.ReadAsStreamAsync();
                    using var dst = File.Create(archive);
                    var buffer = new byte[81920];
                    long done = 0, shownMb = -1;
                    int n;
                    while ((n = await src.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                    {
                        await dst.WriteAsync(buffer, 0, n, token);
                        done += n;
                        if (done >> 20 == shownMb) continue;
                        shownMb = done >> 20;
                        progress($"Downloaden: {shownMb} MB" + (total is long t ? $" van {t >> 20} MB" : ""));
                    }
                }
            }
            progress("Uitpakken...");
            await Task.Run(() => Unpack(archive, dir, zip), token);
        }
        finally
        {
            try { File.Delete(archive); } catch (IOException) { }
        }
        return FindIn(dir) ?? throw new FileNotFoundException("ffmpeg staat niet in het gedownloade archief.");
    }

    /// <summary>Zet ffmpeg uit het archief in <paramref name="dir"/>: uit een zip alleen ffmpeg.exe, een tar.xz via tar.</summary>
    private static void Unpack(string archive, string dir, bool zip)
    {
        if (zip)
        {
            using var z = new ZipArchive(File.OpenRead(archive));
            var entry = z.Entries.FirstOrDefault(e => e.Name.Equals(ExeName, StringComparison.OrdinalIgnoreCase))
                ?? throw new FileNotFoundException("ffmpeg staat niet in het gedownloade archief.");
            using var from = entry.Open();
            using var to = File.Create(Path.Combine(dir, ExeName));
            from.CopyTo(to);
            return;
        }
        var (code, error) = RunToEnd("tar", $"-xJf \"{archive}\" -C \"{dir}\"");
        if (code != 0) throw new IOException("Uitpakken mislukt: " + error.Trim());
    }

    /// <summary>De lengte van de video in seconden, of null als ffmpeg die niet noemt.</summary>
    public static double? Duration(string ffmpeg, string file)
    {
        // Without an output ffmpeg only prints what it found about the input (and exits with 1).
        var (_, info) = RunToEnd(ffmpeg, $"-hide_banner -nostdin -i \"{file}\"");
        var m = Regex.Match(info, @"Duration: (\d+):(\d+):(\d+(?:\.\d+)?)");
        if (!m.Success) return null;
        return int.Parse(m.Groups[1].Value) * 3600 + int.Parse(m.Groups[2].Value) * 60
            + double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Leest <paramref name="length"/> seconden vanaf <paramref name="start"/> met <paramref name="fps"/>
    /// beelden per seconde, elk <paramref name="width"/> × <paramref name="height"/> pixels (hoogte 0: naar
    /// verhouding). ffmpeg schrijft de beelden als PNG achter elkaar naar zijn uitvoer.
    /// </summary>
    public static (List<Bitmap> frames, List<int> delays) Read(string ffmpeg, string file, double start, double length,
        double fps, int width, int height, CancellationToken token = default)
    {
        if (length <= 0) throw new ArgumentException("Het einde moet na het begin liggen.");
        int max = Math.Min(MaxFrames, Math.Max(1, (int)Math.Ceiling(length * fps - 0.001)));
        var inv = CultureInfo.InvariantCulture;
        var args = string.Format(inv,
            "-hide_banner -nostdin -loglevel error -ss {0:0.###} -t {1:0.###} -i \"{2}\" -an -vf \"fps={3:0.###},scale={4}:{5}:flags=area\" -frames:v {6} -f image2pipe -vcodec png -",
            start, length, file, fps, width, height > 0 ? height : -1, max);
        using var p = Start(ffmpeg, args, stdout: true);
        var error = p.StandardError.ReadToEndAsync();
        var frames = new List<Bitmap>();
        using (token.Register(() => { try { p.Kill(); } catch (InvalidOperationException) { } }))
        {
            try
            {
                var output = p.StandardOutput.BaseStream;
                while (ReadPng(output) is { } frame) frames.Add(frame);
                p.WaitForExit();
                token.ThrowIfCancellationRequested();
                if (p.ExitCode != 0)
                    throw new InvalidOperationException("ffmpeg meldde een fout: " + LastLine(error.Result));
                if (frames.Count == 0)
                    throw new InvalidOperationException("Er zijn geen beelden uit de video gekomen. Controleer begin en einde.");
            }
            catch
            {
                try { if (!p.HasExited) p.Kill(); } catch (InvalidOperationException) { }
                ImageTools.DisposeAll(frames);
                throw;
            }
        }
        // Each delay rounds the frame's end time, so the rounding does not add up over many frames.
        var delays = Enumerable.Range(0, frames.Count)
            .Select(i => (int)Math.Round((i + 1) * 1000 / fps) - (int)Math.Round(i * 1000 / fps)).ToList();
        return (frames, delays);
    }

    private static string LastLine(string text)
        => text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";

    /// <summary>Eén PNG uit de stroom (handtekening, dan blokken tot en met IEND); null aan het einde.</summary>
    private static Bitmap? ReadPng(Stream s)
    {
        using var png = new MemoryStream();
        if (!Copy(s, png, 8)) return null;
        var head = new byte[8];
        while (true)
        {
            if (!Copy(s, png, 8)) return null;
            png.Position -= 8;
            png.Read(head, 0, 8);
            long length = (uint)(head[0] << 24 | head[1] << 16 | head[2] << 8 | head[3]);
            if (!Copy(s, png, length + 4)) return null;  // data and CRC
            if (head[4] == 'I' && head[5] == 'E' && head[6] == 'N' && head[7] == 'D') break;
        }
        png.Position = 0;
        using var image = Image.FromStream(png);
        return new Bitmap(image);
    }

    /// <summary>Kopieert precies <paramref name="count"/> bytes; false als de stroom eerder ophoudt.</summary>
    private static bool Copy(Stream from, Stream to, long count)
    {
        var buffer = new byte[Math.Min(count, 65536)];
        while (count > 0)
        {
            int n = from.Read(buffer, 0, (int)Math.Min(count, buffer.Length));
            if (n <= 0) return false;
            to.Write(buffer, 0, n);
            count -= n;
        }
        return true;
    }

    private static Process Start(string exe, string args, bool stdout)
    {
        var info = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardError = true, RedirectStandardOutput = stdout,
        };
        try { return Process.Start(info) ?? throw new InvalidOperationException("ffmpeg kon niet gestart worden."); }
        catch (Win32Exception ex) { throw new InvalidOperationException($"ffmpeg kon niet gestart worden. ({exe}: {ex.Message})", ex); }
    }

    /// <summary>Draait een programma tot het klaar is en geeft de afsluitcode en wat het op stderr schreef.</summary>
    private static (int code, string error) RunToEnd(string exe, string args)
    {
        using var p = Start(exe, args, stdout: false);
        var error = p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, error);
    }
}
