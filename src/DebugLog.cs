namespace PixelShow;

/// <summary>
/// Diagnoselog in AppPaths.LogPath. Write schrijft een regel; Step onthoudt waar het programma mee
/// bezig is en Beat is de hartslag van de UI-timer: blijft die weg, dan schrijft een wachter welke
/// stap er hing.
/// </summary>
internal static class DebugLog
{
    private const long MaxBytes = 1_000_000;
    private static readonly object Gate = new();
    private static volatile string _step = "";
    private static long _beatAt;
    private static Thread? _watch;

    public static void Write(string text)
    {
        lock (Gate)
        {
            try
            {
                var path = AppPaths.LogPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Een te groot log begint opnieuw.
                if (File.Exists(path) && new FileInfo(path).Length > MaxBytes) File.Delete(path);
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {text}{Environment.NewLine}");
            }
            catch { }
        }
    }

    public static void Step(string step) => _step = step;

    public static void Beat()
    {
        Interlocked.Exchange(ref _beatAt, Environment.TickCount64);
        if (_watch != null) return;
        lock (Gate)
        {
            if (_watch != null) return;
            _watch = new Thread(Watch) { IsBackground = true, Name = "DebugLog" };
            _watch.Start();
        }
    }

    private static void Watch()
    {
        bool reported = false;
        while (true)
        {
            Thread.Sleep(1000);
            long silent = Environment.TickCount64 - Interlocked.Read(ref _beatAt);
            if (silent > 5000 && !reported) Write($"UI reageert {silent / 1000} s niet; laatste stap: {_step}");
            reported = silent > 5000;
        }
    }
}
