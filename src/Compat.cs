using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// What .NET Framework 4.8 lacks of the newer Windows Forms and base library that this code is
// written against, as C# 14 extension members that do the same job. Polyfill supplies the rest.

/// <summary>DPI awareness of the process, as in newer Windows Forms.</summary>
internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

internal static class Net48Compat
{
    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    private const int EM_SETCUEBANNER = 0x1501;

    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(Application)
    {
        /// <summary>Makes the process DPI aware; false where the platform has no such call.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode)
        {
            if (mode == HighDpiMode.DpiUnaware || Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
            try { return SetProcessDPIAware(); }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
        }
    }

    extension(Environment)
    {
        /// <summary>Milliseconds since an arbitrary start, without the 49-day wrap of TickCount.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
    }

    extension(Control control)
    {
        /// <summary>Mono kent Control.DeviceDpi niet; de DPI van het scherm komt dan uit GDI+.</summary>
        public int ScreenDpi
        {
            get
            {
                using var g = control.CreateGraphics();
                return (int)Math.Round(g.DpiX);
            }
        }
    }

    extension(TextBox box)
    {
        /// <summary>The grey hint shown while the box is empty (the edit control's cue banner).</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : "";
            set
            {
                Placeholders.Remove(box);
                Placeholders.Add(box, value ?? "");
                if (box.IsHandleCreated) ApplyCue(box);
                else box.HandleCreated += (_, _) => ApplyCue(box);
            }
        }
    }

    private static void ApplyCue(TextBox box)
    {
        try { SendMessage(box.Handle, EM_SETCUEBANNER, IntPtr.Zero, box.PlaceholderText); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }

    extension(TabControl.TabPageCollection pages)
    {
        public void AddRange(params TabPage[] items) => pages.AddRange(items);
    }

    extension(string text)
    {
        public string Replace(string oldValue, string newValue, StringComparison comparison)
        {
            if (comparison == StringComparison.Ordinal) return text.Replace(oldValue, newValue);
            var sb = new System.Text.StringBuilder();
            int start = 0, at;
            while ((at = text.IndexOf(oldValue, start, comparison)) >= 0)
            {
                sb.Append(text, start, at - start).Append(newValue);
                start = at + oldValue.Length;
            }
            return sb.Append(text, start, text.Length - start).ToString();
        }
    }

    extension(TcpListener listener)
    {
        /// <summary>Waits for a client; cancelling stops waiting (the caller stops the listener).</summary>
        public Task<TcpClient> AcceptTcpClientAsync(CancellationToken ct) => listener.AcceptTcpClientAsync().WaitAsync(ct);
    }
}
