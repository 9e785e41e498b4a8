namespace PixelShow;

/// <summary>Het PixelShow-icoontje (ingebed als resource), voor venster en traybalk.</summary>
internal static class AppIcon
{
    private static System.Drawing.Icon? _icon;

    public static System.Drawing.Icon? Get()
    {
        // Caches the first icon that loads; a null result is not cached, so every call after a
        // failure tries the resource and the .exe again.
        if (_icon != null) return _icon;
        try
        {
            // The stream is disposed when the method returns, while the Icon made from it is kept
            // in the cache.
            using var s = typeof(AppIcon).Assembly.GetManifestResourceStream("PixelShow.ico");
            if (s != null) return _icon = new System.Drawing.Icon(s);
        }
        catch { }
        // terugval: het icoon van de .exe zelf
        try { return _icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); }
        catch { return null; }
    }
}

/// <summary>Basisgegevens over de app — naam, versie, ontwikkelaar.</summary>
internal static class AppInfo
{
    public const string ProductName = "PixelShow";
    public const string DeveloperName = "VelbeVel";
    public const string DeveloperUrl = "https://www.velbevel.nl";
    public const string ClaudeUrl = "https://claude.ai";

    /// <summary>Versie als 0.8.0; een eventueel suffix zoals "beta" of "alpha" staat in Stage.</summary>
    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    /// <summary>
    /// Empty when the assembly has no VersionStage metadata, so VersionDisplay then shows only the
    /// version.
    /// </summary>
    public static string Stage { get; } = typeof(AppInfo).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
                                               .OfType<System.Reflection.AssemblyMetadataAttribute>()
                                               .FirstOrDefault(a => a.Key == "VersionStage")?.Value ?? "";
    public static string VersionDisplay => string.IsNullOrEmpty(Stage) ? Version : Version + " " + Stage;

    /// <summary>Bouwdatum — de wijzigingsdatum van de .exe.</summary>
    public static System.DateTime BuildTime
    {
        get
        {
            try { var p = Environment.ProcessPath; if (!string.IsNullOrEmpty(p)) return System.IO.File.GetLastWriteTime(p); } catch { }
            // MinValue stands for an unknown build time when the process path is missing or cannot
            // be read.
            return System.DateTime.MinValue;
        }
    }
}

/// <summary>Mappen: naast de .exe als er een settings.json staat (portable), anders in %AppData%\PixelShow.</summary>
internal static class AppPaths
{
    public const string SettingsName = "settings.json";

    /// <summary>Waar de .exe staat.</summary>
    public static string ProgramDir => System.AppContext.BaseDirectory;

    public static string UserDir => System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "PixelShow");

    /// <summary>True als de .exe in een portable map staat (settings.json naast de .exe).</summary>
    public static bool IsPortable { get; } =
        System.IO.File.Exists(System.IO.Path.Combine(System.AppContext.BaseDirectory, SettingsName));

    /// <summary>Waar settings + slots worden bewaard.</summary>
    public static string DataDir { get; } = IsPortable ? System.AppContext.BaseDirectory : UserDir;

    public static string SettingsPath => System.IO.Path.Combine(DataDir, SettingsName);
    public static string SlotsDir => System.IO.Path.Combine(DataDir, "slots");
    public static string FfmpegDir => System.IO.Path.Combine(DataDir, "ffmpeg");
    public static string LogPath => System.IO.Path.Combine(DataDir, "debug.log");
}

/// <summary>Een opgeslagen slot (1..4) van één display.</summary>
internal sealed class SlotEntry
{
    public ulong Device { get; set; }           // bij welk display dit slot hoort
    public int Slot { get; set; }               // 1, 2, 3 of 4
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "";
    public bool InPlaylist { get; set; } = true;  // mee in de automatische playlist
    public System.DateTime Saved { get; set; }
    public string? CopyFile { get; set; }       // bestandsnaam in slots/ als het een kopie is
}

internal sealed class AppSettings
{
    public bool OnlyLedBleDevices { get; set; }

    /// <summary>Settings-schema-versie. Onder 2 → wordt door MigrateToDisplays in Displays omgezet;
    /// Load() brengt 'm daarna op 3.</summary>
    public int SettingsVersion { get; set; }

    /// <summary>Bekende displays van de gebruiker, met hun per-display instellingen.</summary>
    public List<DisplayEntry> Displays { get; set; } = new();

    /// <summary>Tegelgroepen — meerdere displays die samen als één vlak werken.</summary>
    public List<GroupEntry> Groups { get; set; } = new();

    /// <summary>Eigen badges.</summary>
    public List<BadgeIcon> BadgeIcons { get; set; } = new();        // na laden gedeeld met BadgeSamples.Custom

    public string? SelectedId { get; set; }         // het geselecteerde element bij heropstarten (DisplayEntry.Id of GroupEntry.Id)
    public int ListWidth { get; set; }              // breedte van het apparaten-paneel
    public bool AutoConnectLast { get; set; }       // automatisch verbinden met het laatste display bij het opstarten
    /// <summary>Naam en adres van het laatst verbonden display.</summary>
    public string? LastDeviceName { get; set; }
    public ulong LastDeviceAddress { get; set; }
    public string? FfmpegPath { get; set; }
    public int ClockStyle { get; set; }
    public bool Clock24 { get; set; }                    // 24-uurs klok
    public bool ClockDate { get; set; }                  // ook de datum tonen

    public string? Language { get; set; } = "nl";         // "nl" of "en"

    /// <summary>True: bij het opstarten op updates controleren.</summary>
    public bool UpdateCheckOnStartup { get; set; } = true;
    /// <summary>True: ook beta-versies meenemen.</summary>
    public bool UpdateBeta { get; set; }
    /// <summary>True: ook alpha-versies meenemen.</summary>
    public bool UpdateAlpha { get; set; }

    public bool ApiEnabled { get; set; }            // lokale REST-API aan
    public int ApiPort { get; set; }                // standaard 8765
    public bool ApiNetwork { get; set; }            // luisteren op het netwerk i.p.v. alleen localhost
    public string? ApiKey { get; set; }             // toegangssleutel voor de API

    public List<SlotEntry> Slots { get; set; } = new();   // álle opgeslagen slots van deze install

    // Oude globale velden; alleen nog voor load-migratie (SettingsVersion 2 → 3), nu per display.
    public int SwitchMode { get; set; }
    public int TriggerSlot { get; set; }

    public bool PlayAfterSave { get; set; }

    public int PngMode { get; set; }   // 0 = automatisch (APNG als animatie), 1 = altijd APNG, 2 = altijd losse png per frame

    // oude platte ticker-/script-velden; worden door MigrateToDisplays in DisplayEntry.Ticker/Script overgenomen.
    public bool RssEnabled { get; set; }
    public string? RssUrls { get; set; }
    public int RssIntervalMin { get; set; }
    public int RssMaxItems { get; set; }
    public int RssSpeed { get; set; }
    public int RssMode { get; set; }                 // 0 = vloeiend scrollen, 1 = flitsen (één bericht tegelijk)
    public int RssSlotFirst { get; set; }            // het eerste slot (1..4) dat de ticker gebruikt
    public int RssSlotCount { get; set; }            // hoeveel slots (1..4)
    public int RssNativeAnim { get; set; }           // 0 = uit, 1..5 = tekst-effect van het display
    public int RssNativeSpeed { get; set; }          // snelheid van het display: 0 = traag … 100 = snel
    public int RssNativeRainbow { get; set; }        // 0..8 = vaste kleur, 9 = regenboog
    public int RssColor { get; set; }
    public string RssExtraSlots { get; set; } = "";
    public string RssSeparatorText { get; set; } = " ";

    // tegelgroepen (tiling)
    public int GroupColumns { get; set; }
    public int GroupRows { get; set; }
    public int GroupGapX { get; set; }
    public int GroupGapY { get; set; }
    public int GroupSlot { get; set; }               // slot 1..4
    public bool GroupMirror { get; set; }
    public List<GroupMember> GroupMembers { get; set; } = new();

    // php (URL die een afbeelding of SVG teruggeeft)
    public bool PhpEnabled { get; set; }
    public string PhpUrl { get; set; } = "";
    public int PhpIntervalMin { get; set; }          // 1..1440 minuten
    public int PhpFit { get; set; }                  // 0 = vullen (bijsnijden), 1 = passend, 2 = uitrekken
    public bool PhpSmooth { get; set; }              // true = gladde pixels; false = harde pixel art

    // scoreboard — kleuren als 0x00RRGGBB (MainForm.RgbColor); standaard rood, blauw en wit.
    public int ScoreA { get; set; }
    public int ScoreB { get; set; }
    public string ScoreNameA { get; set; } = "";
    public string ScoreNameB { get; set; } = "";
    public string ScoreSeparator { get; set; } = "-";
    public int ScoreColorA { get; set; } = 0xFF4040;
    public int ScoreColorB { get; set; } = 0x40A0FF;
    public int ScoreSeparatorColor { get; set; } = 0xFFFFFF;
    public int ScoreNameColorA { get; set; } = 0xFFFFFF;
    public int ScoreNameColorB { get; set; } = 0xFFFFFF;
    public bool ScoreShowNames { get; set; }
    public bool ScoreNamesBelow { get; set; }
    public int ScoreLongNames { get; set; }              // 0 = overlopen, 1 = in-/uitfaden, 2 = verspringen
    public bool ScoreNamesOneLine { get; set; }
    public bool ScoreAutoSend { get; set; }

    // laden en opslaan
    private static string FilePath => AppPaths.SettingsPath;

    /// <summary>
    /// 12 random bytes as lowercase hex give a 24-character key.
    /// </summary>
    public static string NewApiKey() =>
        Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();

    public static AppSettings Load()
    {
        AppSettings s;
        try
        {
            MigrateOldFolder();
            // A missing file, a JSON null or any read or parse error all fall back to defaults; a
            // broken file is then overwritten on the next Save.
            s = !File.Exists(FilePath)
                ? new AppSettings()
                : System.Text.Json.JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch { s = new AppSettings(); }
        // A missing or blank key gets a fresh one here; it is kept only once Save is called.
        if (string.IsNullOrWhiteSpace(s.ApiKey)) s.ApiKey = NewApiKey();
        s.Slots ??= new();
        // Only ports outside 1024..65535 are reset, so 0 from a file without the field becomes
        // 8765.
        if (s.ApiPort is < 1024 or > 65535) s.ApiPort = 8765;
        if (s.SwitchMode is < 0 or > 3) s.SwitchMode = 0;
        s.TriggerSlot = Math.Clamp(s.TriggerSlot, 1, DisplaySlots.Count);
        s.RssIntervalMin = Math.Clamp(s.RssIntervalMin, 5, 1440);
        s.RssMaxItems = Math.Clamp(s.RssMaxItems, 0, 100);
        s.RssSpeed = Math.Clamp(s.RssSpeed, 5, 100);
        s.RssMode = Math.Clamp(s.RssMode, 0, 1);
        s.RssSlotFirst = Math.Clamp(s.RssSlotFirst, 1, DisplaySlots.Count);
        s.RssSlotCount = Math.Clamp(s.RssSlotCount, 1, DisplaySlots.Count);
        s.RssNativeAnim = Math.Clamp(s.RssNativeAnim, 0, 5);
        s.RssNativeSpeed = Math.Clamp(s.RssNativeSpeed, 0, 100);
        s.RssNativeRainbow = Math.Clamp(s.RssNativeRainbow, 0, 9);
        // Masks off the top byte and keeps the 0x00BBGGRR colour, e.g. 0xFF123456 becomes
        // 0x00123456.
        s.RssColor &= 0x00FFFFFF;
        s.GroupColumns = Math.Clamp(s.GroupColumns, 1, 4);
        s.GroupRows = Math.Clamp(s.GroupRows, 1, 4);
        // Product of 4 or fewer keeps a layout within 4 slots; when it is exceeded the rows give
        // way to the columns, e.g. 3 columns × 2 rows becomes 3 × 1 (4 / 3 = 1), and 4 × 4 becomes
        // 4 × 1.
        if (s.GroupColumns * s.GroupRows > 4) s.GroupRows = Math.Max(1, 4 / s.GroupColumns);
        s.GroupGapX = Math.Clamp(s.GroupGapX, 0, 60);
        s.GroupGapY = Math.Clamp(s.GroupGapY, 0, 30);
        s.GroupSlot = Math.Clamp(s.GroupSlot, 1, DisplaySlots.Count);
        s.GroupMembers ??= new();
        s.RssExtraSlots ??= "";
        if (string.IsNullOrEmpty(s.RssSeparatorText)) s.RssSeparatorText = " ";
        s.PhpIntervalMin = Math.Clamp(s.PhpIntervalMin, 1, 1440);
        s.PhpFit = Math.Clamp(s.PhpFit, 0, 2);
        s.RssUrls ??= "";
        s.PhpUrl ??= "";
        s.ScoreA = Math.Clamp(s.ScoreA, 0, 999);
        s.ScoreB = Math.Clamp(s.ScoreB, 0, 999);
        s.ScoreNameA ??= ""; s.ScoreNameB ??= ""; s.ScoreSeparator ??= "-";
        s.ScoreColorA &= 0x00FFFFFF; s.ScoreColorB &= 0x00FFFFFF;
        s.ScoreSeparatorColor &= 0x00FFFFFF; s.ScoreNameColorA &= 0x00FFFFFF; s.ScoreNameColorB &= 0x00FFFFFF;
        s.ScoreLongNames = Math.Clamp(s.ScoreLongNames, 0, 2);
        s.Displays ??= new();
        s.Groups ??= new();
        s.BadgeIcons ??= new();
        // Nulls go first because Clamp and the name check below would throw on a null entry.
        s.BadgeIcons.RemoveAll(i => i == null);
        foreach (var i in s.BadgeIcons) i.Clamp();
        s.BadgeIcons.RemoveAll(i => i.Name.Length == 0);             // badges zonder naam overslaan
        // The custom badge list is shared by reference, so later changes through
        // BadgeSamples.Custom end up in the saved settings.
        BadgeSamples.Custom = s.BadgeIcons;
        // Must run before the display loop below, because the migration adds the DisplayEntry
        // objects that the rest of Load then clamps and gives an Id.
        if (s.SettingsVersion < 2) s.MigrateToDisplays();             // per-display instellingen zaten nog in de platte velden
        // Entries with address 0 are dropped after migration, so an old file whose
        // LastDeviceAddress and member addresses were 0 ends up with no displays.
        s.Displays.RemoveAll(d => d == null || d.Address == 0);
        // Copies the old global switch, trigger and play-after-save values onto every display
        // once; this reads the already clamped global values, so it has to stay after the global
        // clamps above.
        if (s.SettingsVersion < 3)
        {
            foreach (var d in s.Displays)
            {
                d.SwitchMode = s.SwitchMode;
                d.TriggerSlot = s.TriggerSlot;
                d.PlayAfterSave = s.PlayAfterSave;
            }
            s.SettingsVersion = 3;
        }
        foreach (var d in s.Displays)
        {
            d.SwitchMode = d.SwitchMode is < 0 or > 3 ? 0 : d.SwitchMode;
            d.TriggerSlot = Math.Clamp(d.TriggerSlot, 1, DisplaySlots.Count);
            if (string.IsNullOrWhiteSpace(d.Id)) d.Id = Guid.NewGuid().ToString("N");   // settings.json zonder Id
            d.Ticker ??= new();
            d.Ticker.Clamp();
            d.Script ??= new();
            d.Script.Clamp();
            d.Brightness = Math.Clamp(d.Brightness, 0, 100);
            if (d.IsBadge) d.ClampBadge();
        }
        foreach (var g in s.Groups)
        {
            if (string.IsNullOrWhiteSpace(g.Id)) g.Id = Guid.NewGuid().ToString("N");   // settings.json zonder Id
            g.Clamp();
            var seen = new HashSet<string>();
            // A member that points to no display, or to a display already used earlier in the same
            // group, keeps its place but loses its DisplayId, so one display never fills two
            // tiles.
            foreach (var m in g.Members)                              // dubbele/onbekende DisplayId-verwijzingen schonen
            {
                if (m.DisplayId == null || !s.Displays.Any(d => d.Id == m.DisplayId) || !seen.Add(m.DisplayId))
                    m.DisplayId = null;
            }
        }
        // slots buiten 1..4 + hun kopie-bestand weg.
        foreach (var b in s.Slots.Where(x => x.Slot > DisplaySlots.Count || x.Slot < 1).ToList())
        {
            SlotStore.Delete(b.Device, b);
            s.Slots.Remove(b);
        }
        return s;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Writes to a temporary file and then moves it over the real one, so an interrupted
            // write leaves the old settings.json whole.
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(this,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch { }
    }

    /// <summary>Zet de oude platte instellingen (het laatst verbonden display met ticker/script, en een groep via
    /// GroupMembers) om naar Displays/Groups. Load() roept dit aan zolang SettingsVersion &lt; 2.</summary>
    private void MigrateToDisplays()
    {
        // Only the last connected display gets the old ticker and script values; displays added
        // below from group members get defaults.
        if (LastDeviceAddress != 0)
        {
            Displays.Add(new DisplayEntry
            {
                Address = LastDeviceAddress,
                DeviceName = LastDeviceName,
                AutoConnect = true,
                Ticker = new TickerSettings
                {
                    Enabled = RssEnabled, Urls = RssUrls, IntervalMin = RssIntervalMin, MaxItems = RssMaxItems,
                    SlotFirst = RssSlotFirst, SlotCount = RssSlotCount, Anim = RssNativeAnim, Speed = RssNativeSpeed,
                    Rainbow = RssNativeRainbow, Color = RssColor, ExtraSlots = RssExtraSlots,
                    SeparatorText = RssSeparatorText,
                },
                Script = new ScriptSettings { Enabled = PhpEnabled, Url = PhpUrl, IntervalMin = PhpIntervalMin, Fit = PhpFit, Smooth = PhpSmooth },
            });
        }
        // These references get the Id of a freshly created DisplayEntry; Load fills in Ids only
        // for entries that have none, so the references stay valid.
        var members = new List<GroupSlotRef>();
        foreach (var m in (GroupMembers ?? new()).Where(x => x.Address != 0))
        {
            var d = Displays.FirstOrDefault(x => x.Address == m.Address);
            // A member address that matches an earlier member or the last device reuses that
            // display and does not add a second entry; duplicates in one group are cleared later
            // in Load.
            if (d == null) { d = new DisplayEntry { Address = m.Address, DeviceName = m.Name, AutoConnect = true }; Displays.Add(d); }
            if (m.UpsideDown) d.UpsideDown = true;
            members.Add(new GroupSlotRef { Row = m.Row, Column = m.Column, DisplayId = d.Id });
        }
        if (members.Count > 0)
        {
            Groups.Add(new GroupEntry
            {
                Name = "Groep 1", Columns = GroupColumns, Rows = GroupRows, GapX = GroupGapX, GapY = GroupGapY,
                Slot = GroupSlot, Mirror = GroupMirror, Members = members,
            });
        }
        // Version 2 is a middle step; Load then copies the per-display switch settings and raises
        // the version to 3.
        SettingsVersion = 2;
    }

    /// <summary>Kopieert settings.json uit de oude map %AppData%\PixelPilot (de vroegere naam van de app)
    /// als er nog geen nieuw bestand is.</summary>
    private static void MigrateOldFolder()
    {
        // Never overwrites an existing settings.json, so the old folder is read only on a first
        // run without settings.
        if (File.Exists(FilePath)) return;                       // al aanwezig
        // In portable mode settings.json already exists next to the .exe, so this check mostly
        // guards against a portable folder being created by a copy.
        if (AppPaths.IsPortable) return;                          // portable — niet in AppData zoeken
        var old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PixelPilot", "settings.json");
        if (!File.Exists(old)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Copies and does not move, so the old folder stays as it was.
        File.Copy(old, FilePath);
    }
}
