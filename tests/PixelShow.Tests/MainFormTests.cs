using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace PixelShow.Tests;

/// <summary>
/// The program as it runs: MainForm on its own UI thread with two stand-in displays in a group and a
/// stand-in badge, connected by its own auto-connect, and its web API switched on in the settings.
/// </summary>
public sealed class RunningApp : IDisposable
{
    public const ulong A = 0xAABBCC000031, B = 0xAABBCC000032, Badge = 0xAABBCC000033;
    public const string Key = "testsleutel";
    public readonly string Log = Path.Combine(Path.GetTempPath(), "pixelshow-app-test.log");
    public readonly HttpClient Http;
    public readonly string BaseUrl;
    internal MainForm Form = null!;
    private readonly Thread _ui;

    public RunningApp()
    {
        Environment.SetEnvironmentVariable("PIXELSHOW_BLE_DEVICES",
            "AA:BB:CC:00:00:31=display:TEST-A:129;AA:BB:CC:00:00:32=display:TEST-B:129;AA:BB:CC:00:00:33=badge:LSLED");
        Environment.SetEnvironmentVariable("PIXELSHOW_BLE_LOG", Log);
        File.Delete(Log);
        int port = FreePort();

        var s = new AppSettings { SettingsVersion = 3, ApiEnabled = true, ApiPort = port, ApiKey = Key, UpdateCheckOnStartup = false };
        var a = new DisplayEntry { Address = A, DeviceName = "TEST-A" };
        var b = new DisplayEntry { Address = B, DeviceName = "TEST-B" };
        s.Displays.AddRange([a, b, new DisplayEntry { Address = Badge, DeviceName = "LSLED", Kind = ScreenKind.Badge }]);
        s.Groups.Add(new GroupEntry { Name = "Duo", Members = [new() { Column = 0, DisplayId = a.Id }, new() { Column = 1, DisplayId = b.Id }] });
        s.Save();

        Loc.Init("nl");
        var shown = new ManualResetEventSlim();
        _ui = new Thread(() =>
        {
            WindowsFormsSynchronizationContext.AutoInstall = false;
            Form = new MainForm(AppSettings.Load());
            // Set before Application.Run, which would otherwise put a thread-pool context in its place:
            // MainForm makes its handle in its constructor, so HandleCreated has already been raised.
            SynchronizationContext.SetSynchronizationContext(new FormContext(Form));
            Form.Shown += (_, _) => shown.Set();
            Application.Run(Form);
        });
        _ui.SetApartmentState(ApartmentState.STA);
        _ui.Start();
        Assert.True(shown.Wait(TimeSpan.FromSeconds(60)), "the main window did not open");

        BaseUrl = $"http://127.0.0.1:{port}/";
        Http = new HttpClient { BaseAddress = new Uri(BaseUrl) };
        Http.DefaultRequestHeaders.Add("X-Api-Key", Key);
        for (int i = 0; i < 120 && !AllConnected(); i++) Thread.Sleep(500);
        Assert.True(AllConnected(), "the displays, the badge and the group did not all connect");
    }

    private bool AllConnected()
    {
        try
        {
            using var doc = JsonDocument.Parse(Http.GetStringAsync("api/targets").Result);
            var targets = doc.RootElement.GetProperty("targets").EnumerateArray().ToList();
            return targets.Count == 4 && targets.All(t => t.GetProperty("connected").GetBoolean());
        }
        catch (Exception) { return false; }
    }

    /// <summary>Calls one of MainForm's own methods on its UI thread, as the button or timer that calls it does.</summary>
    public Task Call(string method, params object?[] args) => (Task)Form.Invoke(new Func<object?>(() =>
        typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Form, args)))!;

    internal DisplayContext Context(ulong address) =>
        Field<List<DisplayContext>>(Form, "_displays").Single(c => c.Entry.Address == address);

    /// <summary>Runs <paramref name="work"/> on the form's UI thread, as a click does, and gives back its result.</summary>
    public T OnUi<T>(Func<T> work) => (T)Form.Invoke(new Func<object?>(() => work()))!;

    /// <summary>A private field of the form or of one of its windows.</summary>
    internal static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>Everything an address received in a stand-in's log after line <paramref name="mark"/>, joined.</summary>
    internal static byte[] Received(string log, ulong address, int mark = 0) =>
        File.ReadAllLines(log).Skip(mark).Where(l => l.StartsWith(BleAddress.Format(address) + " "))
            .SelectMany(l => l.Split(' ').Skip(1).Select(h => Convert.ToByte(h, 16))).ToArray();

    /// <summary>A loopback port that is free now.</summary>
    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>The lines of the stand-in's log so far, to read only what an action adds.</summary>
    public int Mark() => File.Exists(Log) ? File.ReadAllLines(Log).Length : 0;

    /// <summary>The packets an address received after <paramref name="mark"/>, split by their length field.</summary>
    public List<byte[]> Packets(ulong address, int mark)
    {
        var bytes = Received(Log, address, mark);
        var packets = new List<byte[]>();
        for (int at = 0; at + 2 <= bytes.Length;)
        {
            int len = bytes[at] | bytes[at + 1] << 8;
            packets.Add(bytes.Skip(at).Take(len).ToArray());
            at += Math.Max(len, 1);
        }
        return packets;
    }

    /// <summary>
    /// Mono's WindowsFormsSynchronizationContext marshals to the thread that first used Windows Forms, which
    /// in a test run is an earlier test's thread; this one marshals to the form's own thread, as Windows
    /// Forms does in the program with its one UI thread.
    /// </summary>
    private sealed class FormContext(Control form) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => form.BeginInvoke(d, state);
        public override void Send(SendOrPostCallback d, object? state) => form.Invoke(d, state);
    }

    public void Dispose()
    {
        Form.Invoke(new Action(Form.Close));
        _ui.Join(TimeSpan.FromSeconds(20));
        Http.Dispose();
    }
}

public class MainFormTests : IClassFixture<RunningApp>
{
    private readonly RunningApp _app;
    public MainFormTests(RunningApp app) => _app = app;

    private async Task<JsonElement> Api(string method, string path, HttpContent? body = null, int status = 200)
    {
        var response = await _app.Http.SendAsync(new HttpRequestMessage(new HttpMethod(method), path) { Content = body });
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(status == (int)response.StatusCode, $"{method} {path}: {(int)response.StatusCode} {text}");
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    /// <summary>The payload of the content windows with this command, in order.</summary>
    private static byte[] Content(List<byte[]> packets, byte cmd0, byte cmd1, byte slot) =>
        packets.Where(p => p.Length > 15 && p[2] == cmd0 && p[3] == cmd1 && p[14] == slot).SelectMany(p => p.Skip(15)).ToArray();

    [Fact]
    public async Task ApiListsTheTargetsAndGuardsItsRoutes()
    {
        using var anonymous = new HttpClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync(_app.BaseUrl + "api/targets")).StatusCode);
        Assert.Contains("<html", await anonymous.GetStringAsync(_app.BaseUrl));

        var targets = (await Api("GET", "api/targets")).GetProperty("targets").EnumerateArray().ToList();
        var a = targets.Single(t => t.GetProperty("name").GetString() == "TEST-A");
        // The size comes from the display's answer to the type query (type 129).
        Assert.Equal((32, 32, "Duo"), (a.GetProperty("width").GetInt32(), a.GetProperty("height").GetInt32(), a.GetProperty("group").GetString()));
        var duo = targets.Single(t => t.GetProperty("kind").GetString() == "group");
        Assert.Equal(2 * 32 + 7, duo.GetProperty("width").GetInt32());

        await Api("GET", "api/status?target=onbekend", status: 404);
        await Api("POST", "api/nergens", status: 404);
        await Api("POST", "api/slots/play?target=TEST-A&slots=9", status: 400);
        await Api("POST", "api/text?target=TEST-A", Json("{\"text\":\"x\",\"native\":true,\"animation\":3}"), status: 400);
        await Api("POST", "api/slots/play?target=Duo&slots=1", status: 400);
    }

    [Fact]
    public async Task TextPictureAndSlotsReachTheDisplay()
    {
        int mark = _app.Mark();
        await Api("POST", "api/text?target=TEST-A", Json("{\"text\":\"Hallo\",\"color\":\"#ff0000\",\"scroll\":false}"));
        // One still frame goes as a PNG (command 02 00) into slot 0.
        var (frames, _) = ImageTools.Load(new MemoryStream(Content(_app.Packets(RunningApp.A, mark), 0x02, 0x00, 0)));
        Assert.Equal(new Size(32, 32), frames[0].Size);
        Assert.Contains(Enumerable.Range(0, 32 * 32), i => frames[0].GetPixel(i % 32, i / 32).R > 200);

        mark = _app.Mark();
        await Api("POST", "api/image?target=TEST-A&slot=2&fit=stretch", new ByteArrayContent(Png(8, 4, Color.Lime)));
        Assert.NotEmpty(Content(_app.Packets(RunningApp.A, mark), 0x02, 0x00, 2));
        var slots = (await Api("GET", "api/slots?target=TEST-A")).GetProperty("slots").EnumerateArray().ToList();
        Assert.Contains(slots, s => s.GetProperty("slot").GetInt32() == 2 && s.GetProperty("hasCopy").GetBoolean());

        // A slot taken out of the playlist is left out of it.
        var settings = RunningApp.Field<AppSettings>(_app.Form, "_settings");
        _app.OnUi(() => { settings.Slots.Add(new SlotEntry { Device = RunningApp.A, Slot = 3, Name = "Niet afspelen", InPlaylist = false }); return 0; });
        mark = _app.Mark();
        await Api("POST", "api/slots/play?target=TEST-A&slots=2");
        await Api("POST", "api/slots/playlist?target=TEST-A");
        _app.OnUi(() => settings.Slots.RemoveAll(s => s.Device == RunningApp.A && s.Slot == 3));
        await Api("POST", "api/slots/delete?target=TEST-A&slots=2");
        // The playlist plays every listed slot; the group's slot 4 is there too once a group test has run.
        var playlist = LedProtocol.ToHex(LedProtocol.PlaySlots(slots.Select(s => (byte)s.GetProperty("slot").GetInt32()).ToList()));
        Assert.Equal(new[] { "07 00 08 80 01 00 02", playlist, "07 00 02 01 01 00 02" },
            _app.Packets(RunningApp.A, mark).Select(p => LedProtocol.ToHex(p)));
        Assert.DoesNotContain((await Api("GET", "api/slots?target=TEST-A")).GetProperty("slots").EnumerateArray(), s => s.GetProperty("slot").GetInt32() == 2);
    }

    [Fact]
    public async Task PowerBrightnessClearAndNativeTextSendTheirCommands()
    {
        int mark = _app.Mark();
        await Api("POST", "api/power?target=TEST-B&on=0");
        await Api("POST", "api/brightness?target=TEST-B&value=30");
        await Api("POST", "api/clear?target=TEST-B");
        Assert.Equal(new[] { "05 00 07 01 00", "05 00 04 80 1E", "04 00 03 80" }, _app.Packets(RunningApp.B, mark).Select(p => LedProtocol.ToHex(p)));
        Assert.Equal(30, _app.Context(RunningApp.B).Entry.Brightness);

        mark = _app.Mark();
        await Api("POST", "api/text?target=TEST-B", Json("{\"text\":\"Eigen\",\"native\":true,\"animation\":1,\"slot\":3}"));
        var transfer = Content(_app.Packets(RunningApp.B, mark), 0x00, 0x01, 3);
        Assert.Equal((byte)1, transfer[4]);        // the effect
    }

    [Fact]
    public async Task GroupTextGivesEachMemberItsOwnTile()
    {
        int mark = _app.Mark();
        // A still line in bold on the right half of the group picture: only the right display lights up.
        await Api("POST", "api/text?target=Duo", Json("{\"text\":\"         XX\",\"scroll\":false,\"size\":30,\"bold\":true}"));
        // A still picture goes as a PNG (02 00), an animation as a GIF (03 00), into the group slot 4,
        // which both members then play.
        Bitmap First(ulong address, byte cmd0) => ImageTools.Load(new MemoryStream(Content(_app.Packets(address, mark), cmd0, 0x00, 4))).bitmaps[0];
        int Lit(Bitmap b) => Enumerable.Range(0, b.Width * b.Height).Count(i => b.GetPixel(i % b.Width, i / b.Width).GetBrightness() > 0.5f);
        Assert.Equal(0, Lit(First(RunningApp.A, 0x02)));
        Assert.True(Lit(First(RunningApp.B, 0x02)) > 20);
        foreach (var member in new[] { ("TEST-A", RunningApp.A), ("TEST-B", RunningApp.B) })
        {
            Assert.Contains("07 00 08 80 01 00 04", _app.Packets(member.Item2, mark).Select(p => LedProtocol.ToHex(p)));
            var slots = (await Api("GET", "api/slots?target=" + member.Item1)).GetProperty("slots").EnumerateArray();
            Assert.Contains(slots, s => s.GetProperty("slot").GetInt32() == 4 && s.GetProperty("hasCopy").GetBoolean());
        }

        // Identifying shows each member its own name and place.
        mark = _app.Mark();
        var duo = _app.Context(RunningApp.A).Group!;
        await _app.Call("IdentifyGroupAsync", duo);
        Assert.True(Lit(First(RunningApp.A, 0x03)) > 20);
        Assert.True(Lit(First(RunningApp.B, 0x03)) > 20);
    }

    [Fact]
    public void PagesFollowTheSelectionWhileAPageHoldsTheActiveControl()
    {
        IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
        var list = RunningApp.Field<ListBox>(_app.Form, "_list");
        var tabs = RunningApp.Field<TabControl>(_app.Form, "_tabs");
        var duo = _app.Context(RunningApp.A).Group;
        var before = _app.OnUi(() => list.SelectedItem);
        // A group member shows its slots; its first pages are disabled, and the group's are not.
        var groupPage = _app.OnUi(() =>
        {
            list.SelectedItem = _app.Context(RunningApp.A);
            list.SelectedItem = duo;
            return tabs.SelectedTab;
        });
        Assert.True(groupPage is Control { Visible: true }, "the group shows no page");

        // As when a dialog has just opened and closed: the focus left the window while its active
        // control stayed on the ticker page, and the badge's pages come in its place.
        var dialog = _app.OnUi(() =>
        {
            var ticker = RunningApp.Field<TabPage>(_app.Form, "_pgTicker");
            tabs.SelectedTab = ticker;
            All(ticker).OfType<TextBox>().First().Focus();
            var other = new Form();
            other.Show();
            other.Focus();
            return other;
        });
        Thread.Sleep(500);
        var badgePage = _app.OnUi(() =>
        {
            list.SelectedItem = _app.Context(RunningApp.Badge);
            return tabs.SelectedTab;
        });
        _app.OnUi(() => { dialog.Dispose(); list.SelectedItem = before; return 0; });
        Assert.Equal(("Berichten", true), (badgePage?.Text, badgePage is Control { Visible: true }));
    }

    [Fact]
    public async Task LogWindowShowsTheLinesOfTheChosenDisplay()
    {
        // A long packet's hex (a ticker window) must not hold up the window.
        var packet = new byte[2000];
        (packet[0], packet[1], packet[2], packet[3]) = (2000 & 0xFF, 2000 >> 8, 0xFF, 0xFF);
        await _app.Call("WriteToAsync", _app.Context(RunningApp.A), packet);
        var watch = Stopwatch.StartNew();
        var (all, onlyB) = _app.OnUi(() =>
        {
            typeof(MainForm).GetMethod("ShowLogWindow", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(_app.Form, null);
            var log = RunningApp.Field<LogForm>(_app.Form, "_logForm");
            var box = RunningApp.Field<TextBox>(log, "_box");
            var filter = RunningApp.Field<ToolStripComboBox>(log, "_filterBox");
            var lines = box.Lines;
            filter.SelectedItem = filter.Items.Cast<LogFilter>().First(f => f.Name.StartsWith("TEST-B"));
            var linesOfB = box.Lines;
            log.Close();
            return (lines, linesOfB);
        });
        Assert.Contains(all, l => l.Contains("[TEST-A]"));
        Assert.Contains(onlyB, l => l.Contains("Verbonden"));
        Assert.True(onlyB.Length < all.Length);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), $"the log window took {watch.Elapsed}");
    }

    [Fact]
    public async Task BadgeGetsItsMessagesAsOneFrame()
    {
        int mark = _app.Mark();
        await _app.Call("SendBadgeAsync", _app.Context(RunningApp.Badge));
        var frame = _app.Packets(RunningApp.Badge, mark).SelectMany(p => p).ToArray();
        Assert.Equal("wang", Encoding.ASCII.GetString(frame, 0, 4));
        Assert.True(frame[0x11] > 0);              // columns of the first message ("PixelShow")
    }

    /// <summary>A picture of one colour as a PNG file.</summary>
    private static byte[] Png(int w, int h, Color c)
    {
        using var picture = ImagingTests.Filled(w, h, c);
        var png = new MemoryStream();
        picture.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        return png.ToArray();
    }

    /// <summary>A web server on a free loopback port that answers one request with <paramref name="body"/>.</summary>
    private static HttpListener Serve(byte[] body, out string url)
    {
        url = $"http://127.0.0.1:{RunningApp.FreePort()}/";
        var server = new HttpListener();
        server.Prefixes.Add(url);
        server.Start();
        _ = Task.Run(async () =>
        {
            var ctx = await server.GetContextAsync();
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        });
        return server;
    }

    [Fact]
    public async Task TickerPutsTheHeadlinesInTheDisplaysSlotsAndPlaysThem()
    {
        // 40 headlines are more than two slots hold: both slots are filled, the rest is left out.
        var items = string.Concat(Enumerable.Range(1, 40).Select(i => $"<item><title>Kop {i} van het nieuws van vandaag</title></item>"));
        using var feed = Serve(Encoding.UTF8.GetBytes($"<rss><channel>{items}</channel></rss>"), out var url);
        var a = _app.Context(RunningApp.A);
        a.Entry.Ticker = new TickerSettings { Enabled = true, Urls = url + "rss.xml", MaxItems = 40, SlotFirst = 1, SlotCount = 2 };

        int mark = _app.Mark();
        await _app.Call("RunRssAsync", a, null);
        var packets = _app.Packets(RunningApp.A, mark);
        Assert.True(Content(packets, 0x00, 0x01, 1).Length > 1000, a.Rss.Info);
        Assert.True(Content(packets, 0x00, 0x01, 2).Length > 1000);
        Assert.Equal("08 00 08 80 02 00 01 02", LedProtocol.ToHex(packets.Last()));
        Assert.Contains("weggelaten", a.Rss.Info);
        Assert.Contains("Kop 40 van", a.Rss.PreviewText);
    }

    [Fact]
    public async Task ScriptPictureIsShownOnTheDisplay()
    {
        using var script = Serve(Png(64, 64, Color.Blue), out var url);
        var b = _app.Context(RunningApp.B);
        b.Entry.Script = new ScriptSettings { Enabled = true, Url = url + "plaatje.php" };

        int mark = _app.Mark();
        await _app.Call("RunScriptAsync", b, null);
        var (frames, _) = ImageTools.Load(new MemoryStream(Content(_app.Packets(RunningApp.B, mark), 0x02, 0x00, 0)));
        Assert.Equal(Color.Blue.ToArgb(), frames[0].GetPixel(16, 16).ToArgb());
        Assert.Contains("Nieuw plaatje", b.Script.Info);
    }

    [Fact]
    public async Task ScoreboardGoesToTheSelectedDisplay()
    {
        int mark = _app.Mark();
        await _app.Call("SendScoreAsync", false);
        var sent = _app.Packets(RunningApp.A, mark).Concat(_app.Packets(RunningApp.B, mark)).ToList();
        Assert.True(Content(sent, 0x02, 0x00, 0).Length > 0 || Content(sent, 0x03, 0x00, 0).Length > 0);
    }
}
