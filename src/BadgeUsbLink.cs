using HidSharp;

namespace PixelShow;

/// <summary>
/// De badge aan het USB-kabeltje: een HID-apparaat (0416:5020) dat hetzelfde frame krijgt als over BLE,
/// in rapporten van 64 bytes.
/// </summary>
internal sealed class BadgeUsbLink : BadgeLink
{
    private const int VendorId = 0x0416;
    private const int ProductId = 0x5020;
    private const int ReportSize = 64;

    private HidDevice? _device;
    private HidStream? _stream;

    /// <summary>Of er een badge aan de USB hangt.</summary>
    public static bool IsPresent() => Find().Any();

    private static IEnumerable<HidDevice> Find() => DeviceList.Local.GetHidDevices(VendorId, ProductId, null, null);

    public override bool IsConnected => _stream is not null;

    /// <summary>Of de geopende badge nog aan de USB hangt; false zonder verbinding.</summary>
    public bool Probe() => _stream is not null && _device is { } d && Find().Any(x => x.DevicePath == d.DevicePath);

    public override Task ConnectAsync() => Task.Run(() =>
    {
        Disconnect();
        var device = Find().FirstOrDefault() ?? throw new InvalidOperationException("Geen badge aan de USB gevonden.");
        _stream = device.Open();
        _device = device;
        Note($"USB-badge geopend ({device.GetMaxOutputReportLength()} bytes per rapport).");
    });

    public override void Disconnect()
    {
        var stream = _stream;
        _stream = null;
        _device = null;
        try { stream?.Dispose(); } catch { }
    }

    /// <summary>Schrijft het frame in rapporten van 64 bytes; het laatste wordt met nullen aangevuld.</summary>
    public override async Task SendAsync(byte[] data, int usefulLength, Action<int, int>? progress)
    {
        var stream = _stream ?? throw new InvalidOperationException("Niet verbonden.");
        // HidSharp wants the report id (0) in front when the reports are 65 bytes long.
        int lead = Math.Max(0, _device!.GetMaxOutputReportLength() - ReportSize);
        int total = (data.Length + ReportSize - 1) / ReportSize;
        for (int i = 0; i < total; i++)
        {
            var report = new byte[lead + ReportSize];
            Array.Copy(data, i * ReportSize, report, lead, Math.Min(ReportSize, data.Length - i * ReportSize));
            await stream.WriteAsync(report, 0, report.Length);
            progress?.Invoke(i + 1, total);
        }
    }
}
