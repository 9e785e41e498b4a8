using System.Text.Json.Serialization;

namespace PixelShow;

/// <summary>
/// Welk scherm in welk vak van een groep staat.
/// </summary>
internal sealed class GroupSlotRef
{
    public int Row { get; set; }
    public int Column { get; set; }
    public string? DisplayId { get; set; }
}

/// <summary>
/// Een schermgroep: schermen naast en onder elkaar, dan kunnen scripts op
/// vakjes werken. Blijft helemaal los van de slot-tabel. Hoogstens vier vakken.
/// </summary>
internal sealed class GroupEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Groep";
    public int Columns { get; set; } = 2;
    public int Rows { get; set; } = 1;
    public int GapX { get; set; } = 7;
    public int GapY { get; set; } = 3;
    public bool AutoConnect { get; set; } = true;
    public int Slot { get; set; } = 4;
    public bool Mirror { get; set; }
    /// <summary>
    /// Runtime only and not saved; while set, members are no longer counted as being in an active
    /// group.
    /// </summary>
    [JsonIgnore]
    public bool Released { get; set; }
    public List<GroupSlotRef> Members { get; set; } = new();
    public ScriptSettings Script { get; set; } = new();
    public TickerSettings Ticker { get; set; } = new();
    /// <summary>
    /// Keeps the grid at four cells or fewer; Ticker is not normalised here.
    /// </summary>
    public void Clamp()
    {
        Name = string.IsNullOrWhiteSpace(Name) ? "Groep" : Name.Trim();
        Columns = Math.Clamp(Columns, 1, 4);
        Rows = Math.Clamp(Rows, 1, 4);
        // Too many cells shrinks the rows: 3 × 2 becomes 3 × 1 and 4 × 4 becomes 4 × 1.
        if (Columns * Rows > 4) Rows = Math.Max(1, 4 / Columns);
        GapX = Math.Clamp(GapX, 0, 60);
        GapY = Math.Clamp(GapY, 0, 30);
        Slot = Math.Clamp(Slot, 1, DisplaySlots.Count);
        Members ??= new List<GroupSlotRef>();
        Script ??= new ScriptSettings();
        Script.Clamp();
    }

    /// <summary>
    /// Returns the member for a cell, adding an empty one when none exists, so even a lookup can
    /// grow Members.
    /// </summary>
    public GroupSlotRef MemberAt(int row, int col)
    {
        var m = Members.FirstOrDefault(x => x.Row == row && x.Column == col);
        if (m == null) Members.Add(m = new GroupSlotRef { Row = row, Column = col });
        return m;
    }
}
