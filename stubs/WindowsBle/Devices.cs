// Stand-in for the Windows Runtime Bluetooth API (Windows.Devices.Bluetooth and its Advertisement and
// GenericAttributeProfile parts, Windows.Devices.Enumeration, Windows.Storage.Streams, Windows.Foundation)
// and for the devices in range, for running PixelShow where that API does not exist (Mono on Linux).
// It declares only the members PixelShow calls and behaves like a computer with these devices nearby:
// - PIXELSHOW_BLE_DEVICES lists them, "address=kind:name[:type]" separated by ';', kind display or badge,
//   e.g. "AA:BB:CC:00:00:01=display:LED-3232:129;AA:BB:CC:00:00:02=badge:LSLED" (also the default).
// - every write is appended as "address hex-bytes" to the file PIXELSHOW_BLE_LOG names (standard error
//   when unset).
// Both variables are read each time they are needed, so a test may set them at any moment.
// The display answers a query type, hardware info and each content window as the real one does; the
// badge only records. Nothing is drawn.

using System.Globalization;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace WindowsBle;

/// <summary>One device in range, as PIXELSHOW_BLE_DEVICES describes it.</summary>
internal sealed class SimDevice(ulong address, bool isDisplay, string name, byte type, short rssi)
{
    public ulong Address { get; } = address;
    public bool IsDisplay { get; } = isDisplay;
    public string Name { get; } = name;
    public byte Type { get; } = type;
    public short Rssi { get; } = rssi;

    private const string Default = "AA:BB:CC:00:00:01=display:LED-3232:129;AA:BB:CC:00:00:02=badge:LSLED";
    private static readonly object LogLock = new();

    public Guid Service => Uuid(IsDisplay ? (ushort)0x00FA : (ushort)0xFEE0);

    public string Text => Format(Address);

    public static Guid Uuid(ushort id) => new($"0000{id:x4}-0000-1000-8000-00805f9b34fb");

    public static List<SimDevice> InRange()
    {
        var spec = Environment.GetEnvironmentVariable("PIXELSHOW_BLE_DEVICES");
        var list = new List<SimDevice>();
        foreach (var item in (string.IsNullOrWhiteSpace(spec) ? Default : spec!).Split([';'], StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = item.IndexOf('=');
            var parts = item.Substring(eq + 1).Split(':');
            var address = ulong.Parse(item.Substring(0, eq).Replace(":", "").Trim(), NumberStyles.HexNumber);
            var display = parts[0].Trim() == "display";
            var name = parts.Length > 1 ? parts[1] : display ? "LED" : "LSLED";
            var type = parts.Length > 2 ? byte.Parse(parts[2]) : (byte)129;
            // A fixed signal per device, a little weaker for each next one.
            list.Add(new SimDevice(address, display, name, type, (short)(-52 - 6 * list.Count)));
        }
        return list;
    }

    public static SimDevice? Find(ulong address) => InRange().FirstOrDefault(d => d.Address == address);

    public static string Format(ulong address) =>
        string.Join(":", Enumerable.Range(0, 6).Select(i => ((address >> (40 - 8 * i)) & 0xFF).ToString("X2")));

    public void Log(byte[] data)
    {
        var line = Text + " " + BitConverter.ToString(data).Replace('-', ' ') + Environment.NewLine;
        var path = Environment.GetEnvironmentVariable("PIXELSHOW_BLE_LOG");
        lock (LogLock)
        {
            if (string.IsNullOrEmpty(path)) Console.Error.Write(line);
            else File.AppendAllText(path, line);
        }
    }
}

/// <summary>The display's side of one connection: joins the written pieces into packets and answers.</summary>
internal sealed class DisplayBrain(SimDevice device, GattCharacteristic notify)
{
    private readonly List<byte> _pending = [];
    private long _received;
    // Notifications leave one after another, after the write that caused them has returned.
    private Task _replies = Task.CompletedTask;

    public void Receive(byte[] piece)
    {
        lock (_pending)
        {
            _pending.AddRange(piece);
            while (_pending.Count >= 4)
            {
                var len = _pending[0] | (_pending[1] << 8);
                if (len < 4)
                {
                    _pending.Clear();
                    break;
                }
                if (_pending.Count < len) break;
                var packet = _pending.GetRange(0, len).ToArray();
                _pending.RemoveRange(0, len);
                foreach (var reply in Answer(packet))
                    _replies = _replies.ContinueWith(_ => notify.Notify(reply), TaskScheduler.Default);
            }
        }
    }

    private IEnumerable<byte[]> Answer(byte[] p)
    {
        var (c0, c1) = (p[2], p[3]);
        if (c0 == 0x01 && c1 == 0x80)
        {
            // Type reply: byte 4 the type, byte 10 the password flag (none set).
            yield return [0x0B, 0x00, 0x01, 0x80, device.Type, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00];
        }
        else if (c0 == 0x05 && c1 == 0x80)
        {
            // Hardware info: MCU firmware 1.05, Bluetooth firmware 2.03.
            yield return [0x08, 0x00, 0x05, 0x80, 0x01, 0x05, 0x02, 0x03];
        }
        else if (p.Length >= 15 && ((c0, c1) is (0x00, 0x01) or (0x02, 0x00) or (0x03, 0x00)))
        {
            // Content window: option 0 starts a new payload; the total size is at bytes 5..8.
            if (p[4] == 0x00) _received = 0;
            _received += p.Length - 15;
            long total = BitConverter.ToUInt32(p, 5);
            yield return [0x05, 0x00, c0, c1, 0x01];
            if (_received >= total) yield return [0x05, 0x00, c0, c1, 0x03];
        }
    }
}
