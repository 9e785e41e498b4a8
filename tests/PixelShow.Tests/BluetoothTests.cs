using System.Collections.Concurrent;

namespace PixelShow.Tests;

/// <summary>Display and badge links through the stand-in in stubs/WindowsBle.</summary>
public class BluetoothTests
{
    /// <summary>
    /// These must match the addresses written into PIXELSHOW_BLE_DEVICES below: ...:11 is the
    /// display (type 134) and ...:22 is the badge.
    /// </summary>
    private const ulong Display = 0xAABBCC000011, Badge = 0xAABBCC000022;
    private static readonly string Log = Path.Combine(Path.GetTempPath(), "pixelshow-ble-test.log");

    public BluetoothTests()
    {
        // The stand-in reads both variables whenever it needs them.
        Environment.SetEnvironmentVariable("PIXELSHOW_BLE_DEVICES", "AA:BB:CC:00:00:11=display:LED-12832:134;AA:BB:CC:00:00:22=badge:LSLED");
        // Environment variables are process-wide; AssemblyInfo turns off parallel tests, so one
        // test's settings never leak into another that is running.
        Environment.SetEnvironmentVariable("PIXELSHOW_BLE_LOG", Log);
        // xUnit builds a new instance for every test, so the log is emptied before each one and
        // Received sees only that test's writes.
        File.Delete(Log);
    }

    /// <summary>Everything the stand-in received from one address, joined.</summary>
    private static byte[] Received(ulong address) => RunningApp.Received(Log, address);

    private static async Task<BleLedClient> ConnectedDisplay()
    {
        var client = new BleLedClient();
        await client.ConnectAsync(Display);
        return client;
    }

    /// <summary>
    /// A fixed seed gives the same noise every run. Random opaque pixels compress badly, so 16
    /// frames of 32 × 32 make a GIF larger than one content window, as the next test asserts.
    /// </summary>
    private static byte[] NoiseGif(int frames)
    {
        var rnd = new Random(3);
        var list = Enumerable.Range(0, frames).Select(_ =>
        {
            var b = new Bitmap(32, 32);
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++) b.SetPixel(x, y, Color.FromArgb(rnd.Next(0x1000000) | unchecked((int)0xFF000000)));
            return b;
        }).ToList();
        return GifEncoder.Encode(list, list.Select(_ => 100).ToList());
    }

    [Fact]
    public async Task ScanReportsTheDisplayAndTheBadgeByService()
    {
        using var scanner = new BleLedClient();
        var found = new ConcurrentDictionary<ulong, (string Name, IReadOnlyList<Guid> Services)>();
        scanner.DeviceFound += (address, name, rssi, services) => found[address] = (name, services);
        scanner.StartScan();
        // Polls for up to 30 × 100 ms = 3 s, and stops early once both devices have been reported.
        for (int i = 0; i < 30 && found.Count < 2; i++) await Task.Delay(100);
        scanner.StopScan();

        Assert.Equal("LED-12832", found[Display].Name);
        Assert.Contains(BleLedClient.ServiceUuid, found[Display].Services);
        Assert.Equal("LSLED", found[Badge].Name);
        Assert.Contains(new Guid("0000fee0-0000-1000-8000-00805f9b34fb"), found[Badge].Services);
    }

    [Fact]
    public async Task ConnectedDisplayAnswersTheQueryWithItsType()
    {
        using var client = await ConnectedDisplay();
        var reply = new TaskCompletionSource<byte[]>();
        client.NotificationReceived += d => reply.TrySetResult(d);
        Assert.True(client.IsConnected);
        Assert.Equal(244, client.ChunkSize);

        await client.WriteAsync(LedProtocol.SyncTimeAndQueryType(DateTime.Now));
        // WhenAny returns reply.Task only if a notification came within 5 s; otherwise the assert
        // fails instead of hanging.
        Assert.Same(reply.Task, await Task.WhenAny(reply.Task, Task.Delay(5000)));
        Assert.True(LedProtocol.TryParseDeviceInfo(await reply.Task, out var info));
        // The type 134 set in the constructor is expected to parse as a 128 × 32 display.
        Assert.Equal((128, 32), (info!.Width, info.Height));
    }

    [Fact]
    public async Task GifLargerThanOneWindowCompletesOnTheDisplaysAcks()
    {
        using var client = await ConnectedDisplay();
        var gif = NoiseGif(16);
        Assert.True(gif.Length > ContentPackets.WindowSize);
        var windows = ContentPackets.ImageWindows(gif, true, 2);
        var steps = new List<int>();

        await client.SendWindowsAsync(windows, (done, total) => steps.Add(done));

        Assert.Equal(Enumerable.Range(1, windows.Count), steps);
        // The joined log equals the joined windows, so nothing extra was written and nothing was
        // reordered.
        Assert.Equal(windows.SelectMany(w => w), Received(Display));
    }

    [Fact]
    public async Task DisplayThatDoesNotAckTimesOut()
    {
        using var client = await ConnectedDisplay();
        // The display answers no "delete all" with an ack, so nothing confirms this window.
        var ex = await Assert.ThrowsAsync<TimeoutException>(() => client.SendWindowsAsync([LedProtocol.DeleteAll()], null, 1));
        Assert.Equal("Het display bevestigde een deel niet (time-out).", ex.Message);
    }

    [Fact]
    public void ContentWindowsCarryTotalCrcAndSlotAndSplitAt12KiB()
    {
        // Worked split: 30000 = 12288 + 12288 + 5424, each window with a 15-byte header. The
        // header holds the length in bytes 0..1, the command in 2..3, the option (00 for the first
        // window, 02 after) in 4, the total in 5..8, the CRC in 9..12, a 00 in 13 and the slot in
        // 14.
        var payload = Enumerable.Range(0, 30000).Select(i => (byte)(i * 7)).ToArray();
        var windows = ContentPackets.ImageWindows(payload, false, 3);

        Assert.Equal(new[] { 12288 + 15, 12288 + 15, 5424 + 15 }, windows.Select(w => w.Length));
        Assert.Equal(new byte[] { 0x00, 0x02, 0x02 }, windows.Select(w => w[4]));
        foreach (var w in windows)
        {
            Assert.Equal(w.Length, w[0] | w[1] << 8);
            Assert.Equal((0x02, 0x00, 30000u, Crc32.Compute(payload), 0x00, 3), (w[2], w[3], BitConverter.ToUInt32(w, 5), BitConverter.ToUInt32(w, 9), w[13], w[14]));
        }
        Assert.Equal(payload, windows.SelectMany(w => w.Skip(15)));
        // Text windows use command 00 01 instead of the image's 02 00.
        Assert.Equal(new byte[] { 0x00, 0x01 }, ContentPackets.TextWindows([1, 2], 0)[0].Skip(2).Take(2));
    }

    private static DisplayEntry BadgeEntry()
    {
        var entry = new DisplayEntry { Kind = ScreenKind.Badge, Address = Badge, BadgeBrightness = 50 };
        entry.ClampBadge();
        return entry;
    }

    [Fact]
    public void BadgeFrameHasHeaderModesSizesAndBitmaps()
    {
        List<BadgeSlot> slots =
        [
            new() { Text = "[Ster]", Mode = 4, Speed = 8, Blink = true },
            new() { IsImage = true, SampleName = "Kader", Mode = 1, Speed = 1, Ants = true, Invert = true },
        ];
        var frame = BadgeProtocol.Build(BadgeEntry(), slots, out var summary, out var useful);

        Assert.Equal("wang", System.Text.Encoding.ASCII.GetString(frame, 0, 4));
        Assert.Equal(new byte[] { 0x00, 0x20, 0x01, 0x02, 0x74, 0x01 }, frame.Skip(4).Take(6));
        // Star 11 wide -> 2 columns of 8; the frame 44 wide -> 6.
        Assert.Equal(new byte[] { 0, 2, 0, 6 }, frame.Skip(0x10).Take(4));
        // Byte 0x26 holds the current year modulo 256, so this assert compares against
        // DateTime.Now.
        Assert.Equal((byte)(DateTime.Now.Year % 256), frame[0x26]);
        // Useful length is the 0x40-byte header plus 8 columns of 11 bytes, one byte per row.
        Assert.Equal(0x40 + (2 + 6) * 11, useful);
        Assert.Equal(0, frame.Length % 16);
        Assert.True(frame.Length - useful < 16);
        // Star rows 0 and 3 (".....X....." and "XXXXXXXXXXX"), left column then right column.
        Assert.Equal(new byte[] { 0x04, 0xFF }, new[] { frame[0x40], frame[0x43] });
        Assert.Equal(new byte[] { 0x00, 0xE0 }, new[] { frame[0x40 + 11], frame[0x43 + 11] });
        // The inverted frame: its top row dark, the row below lit but for the border column.
        int kader = 0x40 + 2 * 11;
        Assert.Equal(new byte[] { 0x00, 0x7F }, new[] { frame[kader], frame[kader + 1] });
        Assert.Contains("2 bericht", summary);
    }

    [Fact]
    public async Task BadgeLinkSendsTheFrameInPiecesTheBadgeGetsWhole()
    {
        var entry = BadgeEntry();
        // A fresh entry's enabled default slots, so this checks the link rather than particular
        // content.
        var frame = BadgeProtocol.Build(entry, entry.BadgeSlots.Where(s => s.Enabled).ToList(), out _, out var useful);
        using var link = BadgeLink.Create(entry);
        await link.ConnectAsync();
        int pieces = 0;

        await link.SendAsync(frame, useful, (done, total) => pieces = done);

        Assert.Equal(frame.Length / 16, pieces);
        Assert.Equal(frame, Received(Badge));
    }
}
