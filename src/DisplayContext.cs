namespace PixelShow;

/// <summary>Eén feed (RSS of scriptclient) met zijn eigen timer, zodat feeden onafhankelijk lopen.</summary>
internal sealed class FeedRuntime : IDisposable
{
    /// <summary>
    /// A Windows Forms timer, so its ticks run on the UI thread and each feed is scheduled apart
    /// from the other.
    /// </summary>
    public System.Windows.Forms.Timer Timer { get; } = new();
    /// <summary>Status van deze feed.</summary>
    public string Info { get; set; } = "Uit.";
    public bool Busy { get; set; }
    public bool RefreshPending { get; set; }
    public string? Last { get; set; }
    public string? PreviewText { get; set; }
    public void Dispose() => Timer.Dispose();
}

/// <summary>Laatste status van één scherm.</summary>
internal sealed class DisplayContext : IDisposable
{
    public DisplayEntry Entry { get; }
    public BleLedClient Client { get; } = new();
    /// <summary>De badge (BLE of USB); null voor een LedMatrix-scherm.</summary>
    public BadgeLink? Badge { get; }
    public bool UsbPresent { get; set; }
    public bool TypeKnown { get; set; }
    public byte TypeByte { get; set; }
    public bool PasswordSet { get; set; }
    public LinkState State { get; set; }
    public bool ManualOff { get; set; }
    public int Width { get; set; } = 64;
    public int Height { get; set; } = 16;
    public DateTime LastSeen { get; set; } = DateTime.MinValue;
    public short Rssi { get; set; }
    public DateTime SignalAt { get; set; } = DateTime.MinValue;
    public bool SignalBusy { get; set; }
    public DateTime NextAttempt { get; set; } = DateTime.MinValue;
    public DateTime LastDisconnect { get; set; } = DateTime.MinValue;
    public bool DirectMode { get; set; }
    public int LastSlot { get; set; }
    /// <summary>Het scorebord volgt live op dit scherm.</summary>
    public bool ScoreboardLive { get; set; }
    /// <summary>Lid van een groep, anders null.</summary>
    public GroupEntry? Group { get; set; }
    /// <summary>
    /// True only while the display belongs to a group that has not been released.
    /// </summary>
    public bool InActiveGroup => Group is { Released: false };
    public FeedRuntime Rss { get; } = new();
    public FeedRuntime Script { get; } = new();
    /// <summary>
    /// Wachter op een antwoord van dit scherm.
    /// </summary>
    public TaskCompletionSource<byte[]>? Waiter { get; set; }
    /// <summary>Welk antwoord bij de wachter hoort.</summary>
    public Func<byte[], bool>? WaitMatch { get; set; }

    /// <summary>
    /// For a badge the settings are clamped first, so the link and the 44/48 × 11/12 size come from
    /// normalised values; a LedMatrix keeps the 64 × 16 assumption until its type is known.
    /// </summary>
    public DisplayContext(DisplayEntry entry)
    {
        Entry = entry;
        if (entry.IsBadge)
        {
            entry.ClampBadge();
            Badge = BadgeLink.Create(entry);
            Width = entry.BadgeWidth;
            Height = entry.BadgeHeight;
            TypeKnown = true;
        }
    }

    public string Title => Entry.Title;
    /// <summary>
    /// Both the stored state and the live link must agree; the badge link is checked when present,
    /// otherwise the BLE client.
    /// </summary>
    public bool IsConnected => State == LinkState.On && (Badge?.IsConnected ?? Client.IsConnected);
    /// <summary>BLE: de laatste scan — buiten bereik als hij langer dan 20 s wegblijft.
    /// USB: gewoon of het kabeltje er is.</summary>
    public bool InRange => Entry.IsUsb ? UsbPresent : (DateTime.Now - LastSeen).TotalSeconds < 20;

    /// <summary>
    /// Marked as an assumption while unknown and offline; once connected without a known type it
    /// shows as unknown.
    /// </summary>
    public string SizeText => TypeKnown ? $"{Width} × {Height}" : (State == LinkState.On ? "onbekend" : $"{Width} × {Height} (aanname)");

    public void Dispose()
    {
        Rss.Dispose();
        Script.Dispose();
        Client.Dispose();
        Badge?.Dispose();
    }
}
