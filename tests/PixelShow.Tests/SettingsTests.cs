/*
 * Writes a version-1 settings file to AppPaths.SettingsPath, loads it to check the migration into
 * per-display settings and one group, then checks that a save and reload keep the result.
 */
namespace PixelShow.Tests;

public class SettingsTests
{
    // A settings.json from before the per-display settings (version 1).
    private const string OldSettings = """
        {
          "SettingsVersion": 1,
          "LastDeviceName": "LED-3232",
          "LastDeviceAddress": 187723558158337,
          "SwitchMode": 7, "TriggerSlot": 9, "PlayAfterSave": true,
          "RssEnabled": true, "RssUrls": "https://example.org/rss", "RssIntervalMin": 1, "RssMaxItems": 500,
          "RssSlotFirst": 3, "RssSlotCount": 2, "RssNativeAnim": 9, "RssNativeSpeed": 70, "RssNativeRainbow": 4,
          "RssColor": -16776961, "RssSeparatorText": "",
          "PhpEnabled": true, "PhpUrl": "https://example.org/pic.php", "PhpIntervalMin": 0, "PhpFit": 2, "PhpSmooth": true,
          "GroupColumns": 3, "GroupRows": 2, "GroupGapX": 99, "GroupGapY": 5, "GroupSlot": 2, "GroupMirror": true,
          "GroupMembers": [
            { "Row": 0, "Column": 0, "Address": 187723558158337, "Name": "LED-3232" },
            { "Row": 0, "Column": 1, "Address": 187723558158338, "Name": "LED-2", "UpsideDown": true },
            { "Row": 0, "Column": 2, "Address": 0, "Name": "leeg" }
          ]
        }
        """;

    [Fact]
    public void OldSettingsMigrateToDisplaysAndGroupAndSurviveSaveLoad()
    {
        File.WriteAllText(AppPaths.SettingsPath, OldSettings);
        var s = AppSettings.Load();

        Assert.Equal(3, s.SettingsVersion);
        // The last device and the first member share an address and become one display, and the
        // member with address 0 gets none, so two displays remain.
        Assert.Equal(2, s.Displays.Count);
        var last = s.Displays[0];
        Assert.Equal(0xAABBCC000001UL, last.Address);
        Assert.Equal("LED-3232", last.DeviceName);
        Assert.Equal(0, last.SwitchMode);         // 7 is out of range
        Assert.Equal(4, last.TriggerSlot);        // clamped to 1..4
        Assert.True(last.PlayAfterSave);
        Assert.True(last.Ticker.Enabled);
        Assert.Equal("https://example.org/rss", last.Ticker.Urls);
        // Out-of-range values are brought into range rather than rejected: interval 1 becomes 5,
        // 500 items become 100, animation 9 becomes 5, an empty separator becomes a space and a
        // script interval of 0 becomes 1.
        Assert.Equal(5, last.Ticker.IntervalMin);
        Assert.Equal(100, last.Ticker.MaxItems);
        Assert.Equal((3, 2), (last.Ticker.SlotFirst, last.Ticker.SlotCount));
        Assert.Equal(5, last.Ticker.Anim);
        Assert.Equal(0x0000FF, last.Ticker.Color);   // 0xFF0000FF without its top byte
        Assert.Equal(" ", last.Ticker.SeparatorText);
        Assert.Equal("https://example.org/pic.php", last.Script.Url);
        Assert.Equal(1, last.Script.IntervalMin);
        Assert.Equal(2, last.Script.Fit);
        // The second member was not the last device: a new display with defaults, upside down.
        var second = s.Displays[1];
        Assert.Equal("LED-2", second.DeviceName);
        Assert.True(second.UpsideDown);
        Assert.False(second.Ticker.Enabled);

        var g = Assert.Single(s.Groups);
        Assert.Equal((3, 1), (g.Columns, g.Rows));   // 3 x 2 is more than four cells
        // A horizontal gap of 99 comes out as 60, while the vertical gap and slot stay as stored.
        Assert.Equal((60, 5, 2), (g.GapX, g.GapY, g.Slot));
        Assert.True(g.Mirror);
        // Members keep the old order, and the zero-address member is left out.
        Assert.Equal(new[] { last.Id, second.Id }, g.Members.Select(m => m.DisplayId));

        s.Save();
        var again = AppSettings.Load();
        Assert.Equal(s.Displays.Select(d => (d.Id, d.Address, d.Ticker.Urls, d.Script.Url)),
                     again.Displays.Select(d => (d.Id, d.Address, d.Ticker.Urls, d.Script.Url)));
        Assert.Equal(g.Id, again.Groups.Single().Id);
        // ApiKey is absent from the old file, so this checks that whatever Load gave it is saved
        // and read back unchanged.
        Assert.Equal(s.ApiKey, again.ApiKey);
    }
}
