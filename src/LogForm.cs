/*
 * Shows log entries in their own window, where the entries and the filter choices come from
 * caller-supplied delegates and the form keeps no copy of the entries. Reload rebuilds the whole
 * text from getEntries using the selected LogFilter, while Append adds a single entry to the end
 * when it matches that choice. FillFilters refills the choice box and keeps the old choice by
 * name, and _loading stops that refill from triggering a reload. Clear empties the text box and
 * then calls onClear.
 */
using System.Globalization;

namespace PixelShow;

internal sealed record LogEntry(DateTime Time, string DisplayId, string GroupId, string Label, string Text)
{
    /// <summary>
    /// Writes the time as 24-hour HH:mm:ss in the invariant culture, then two spaces, then "[Label]
    /// " only when withLabel is set and Label is not empty, then Text. For example, 14:03:07 with
    /// label "A" and text "x" gives "14:03:07  [A] x".
    /// </summary>
    public string ToLine(bool withLabel)
        => Time.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  "
            + (withLabel && Label.Length > 0 ? "[" + Label + "] " : "") + Text;
}

/// <summary>Een keuze in het selectievakje bovenin het logboek, bijvoorbeeld één display.</summary>
internal sealed record LogFilter(string Name, Func<LogEntry, bool> Match, string Header)
{
    /// <summary>
    /// The combo box shows each item's ToString, so it lists the filters by Name.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// Het Bluetooth-logboek in eigen venster, dat met "Bovenop houden" desgewenst boven de andere vensters staat.
/// </summary>
internal sealed class LogForm : Form
{
    private readonly TextBox _box;
    private readonly ToolStripComboBox _filterBox;
    private readonly Label _header;
    private readonly Func<IReadOnlyList<LogEntry>> _getEntries;
    private readonly Func<IReadOnlyList<LogFilter>> _getFilters;
    private readonly Action _onClear;
    /// <summary>
    /// Stays true while FillFilters clears and refills the box, so that the SelectedIndexChanged
    /// handler skips Reload during the refill.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Hides the inherited DeviceDpi and reads ScreenDpi instead; the constructor uses it to scale
    /// the toolbar images.
    /// </summary>
    private new int DeviceDpi => this.ScreenDpi;

    public LogForm(Func<IReadOnlyList<LogEntry>> getEntries, Func<IReadOnlyList<LogFilter>> getFilters,
        Action onClear)
    {
        _getEntries = getEntries;
        _getFilters = getFilters;
        _onClear = onClear;
        Text = "Bluetooth-communicatie";
        StartPosition = FormStartPosition.Manual;
        ClientSize = new Size(760, 420);
        MinimumSize = new Size(560, 260);
        ShowInTaskbar = true;
        // If the icon cannot be taken from the executable, the error is ignored and the form keeps
        // its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Load += (_, _) => Loc.Attach(this);

        // Mono's TextBox measures an unwrapped line prefix by prefix, so one packet's full hex would
        // hold up the program for minutes; wrapped there, a line is no wider than the window.
        _box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both,
            WordWrap = Environment.OSVersion.Platform != PlatformID.Win32NT, Dock = DockStyle.Fill, Font = new Font("Consolas", 9f) };
        _filterBox = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300,
            AutoSize = false };
        _header = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 22,
            ForeColor = SystemColors.GrayText, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0),
            Visible = false };

        // Het venster blijft binnen het zichtbare gebied.
        Load += (_, _) =>
        {
            var area = Screen.FromControl(this).WorkingArea;
            var b = Bounds;
            // Example: with a working area from 0 to 1920, a width of 760 and X at 1500, X is
            // clamped to 1160. Math.Max keeps the range valid when the window is wider than the
            // area, and X then becomes area.Left.
            b.X = Math.Clamp(b.X, area.Left, Math.Max(area.Left, area.Right - b.Width));
            b.Y = Math.Clamp(b.Y, area.Top, Math.Max(area.Top, area.Bottom - b.Height));
            Location = b.Location;
        };

        // Scales 16 pixels by DPI/96, so 96 DPI gives 16 and 144 DPI gives 24.
        var px = (int)Math.Round(16f * DeviceDpi / 96f);
        var bar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Top,
            Renderer = new BarRenderer(), Padding = new Padding(4, 2, 4, 2), ImageScalingSize = new Size(px, px),
            ShowItemToolTips = true };
        var checkOff = Icons.CheckBox(false, px);
        var checkOn = Icons.CheckBox(true, px);
        var topMost = new ToolStripButton("Bovenop houden") { CheckOnClick = true, DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            Image = checkOff, ImageAlign = ContentAlignment.MiddleLeft, TextImageRelation = TextImageRelation.ImageBeforeText,
            ToolTipText = "Houdt dit venster boven de andere vensters", Padding = new Padding(4, 3, 6, 3) };
        // The button draws its own check box image, so the image is swapped together with the
        // form's TopMost state.
        topMost.CheckedChanged += (_, _) => { TopMost = topMost.Checked; topMost.Image = topMost.Checked ? checkOn : checkOff; };

        // Zonder pictogram valt de knop terug op de tekst.
        ToolStripButton IconButton(string glyph, string fallback, string tip, Action click)
        {
            var image = Icons.MenuIcon(glyph, px);
            var b = new ToolStripButton { Image = image, DisplayStyle = image is null
                ? ToolStripItemDisplayStyle.Text : ToolStripItemDisplayStyle.Image, Text = image is null ? fallback : "",
                ToolTipText = tip, AccessibleName = tip, Margin = new Padding(1, 1, 1, 2), Padding = new Padding(4, 3, 4, 3) };
            b.Click += (_, _) => click();
            return b;
        }

        _filterBox.Width = 280;
        bar.Items.AddRange(new ToolStripItem[]
        {
            IconButton(Icons.CopyGlyph, "Kopiëren", "Kopiëren", () => Copy(false)),
            IconButton(Icons.DeleteGlyph, "Wissen", "Wissen", Clear),
            new ToolStripSeparator(), topMost, new ToolStripSeparator(),
            new ToolStripLabel("Tonen:"), _filterBox
        });
        var bottomBar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Bottom,
            Renderer = new BarRenderer(), Padding = new Padding(4, 3, 6, 3) };
        bottomBar.Items.Add(new ToolStripLabel("→ verstuurd naar het display      ← ontvangen van het display")
            { ForeColor = SystemColors.GrayText });
        var closeButton = new ToolStripButton("Sluiten") { DisplayStyle = ToolStripItemDisplayStyle.Text,
            Alignment = ToolStripItemAlignment.Right, Tag = "frame",
            Padding = new Padding(14, 3, 14, 3), Margin = new Padding(0, 1, 2, 2) };
        closeButton.Click += (_, _) => Close();
        bottomBar.Items.Add(closeButton);

        // WinForms docks controls in reverse order of adding, so bottomBar and bar take their
        // edges first, _header sits under bar, and _box fills what is left.
        Controls.Add(_box);
        Controls.Add(_header);
        Controls.Add(bar);
        Controls.Add(bottomBar);
        // Runs before SelectedIndexChanged is hooked up, and Load later fills the text.
        FillFilters();
        _filterBox.SelectedIndexChanged += (_, _) => { if (!_loading) Reload(); };
        // De lijst met keuzes kan intussen veranderd zijn; bij het openen wordt hij daarom opnieuw bekeken.
        _filterBox.DropDown += (_, _) =>
        {
            // Compares the names in order and refills only when they differ, so an open list keeps
            // its selection when nothing has changed.
            if (!_getFilters().Select(f => f.Name).SequenceEqual(_filterBox.Items.Cast<LogFilter>().Select(f => f.Name)))
                FillFilters();
        };
        // Filled once the box has its size, so that Mono wraps the lines only once.
        Load += (_, _) => Reload();
    }

    /// <summary>
    /// When nothing is selected, for example when there are no filters, this falls back to matching
    /// everything with an empty Header, which shows the labels.
    /// </summary>
    private LogFilter Current => _filterBox.SelectedItem as LogFilter ?? new LogFilter(Loc.T("Alle displays en groepen"), _ => true, "");

    private void FillFilters()
    {
        var selected = (_filterBox.SelectedItem as LogFilter)?.Name;
        _loading = true;
        try
        {
            _filterBox.Items.Clear();
            foreach (var f in _getFilters()) _filterBox.Items.Add(f);
            // Finds the previous choice by name; if that name is gone, FindIndex gives -1 and
            // Math.Max turns it into 0, the first choice.
            var index = selected is null ? 0 : Math.Max(0, _filterBox.Items.Cast<LogFilter>().ToList()
                .FindIndex(f => f.Name == selected));
            // Setting an index on an empty list is skipped.
            if (_filterBox.Items.Count > 0) _filterBox.SelectedIndex = index;
        }
        finally { _loading = false; }
    }

    private void Reload()
    {
        var filter = Current;
        // An empty Header means everything is shown: the header label is hidden and each line
        // keeps its label.
        var all = filter.Header.Length == 0;
        _header.Text = filter.Header;
        _header.Visible = !all;
        // De kop bij een keuze maakt de kolom overbodig.
        _box.Text = string.Join(Environment.NewLine, _getEntries().Where(filter.Match).Select(e => Loc.T(e.ToLine(all))))
            + (_getEntries().Any(filter.Match) ? Environment.NewLine : "");
        // Moves the caret to the end and scrolls there, so the newest lines are visible.
        _box.SelectionStart = _box.TextLength;
        _box.ScrollToCaret();
    }

    /// <summary>Voegt een nieuw regel toe, als het aan de keuze voldoet.</summary>
    public void Append(LogEntry entry)
    {
        var filter = Current;
        if (!filter.Match(entry)) return;
        // Uses the same label rule as Reload and ends the line with a newline, which keeps it
        // consistent with the rebuilt text.
        _box.AppendText(Loc.T(entry.ToLine(filter.Header.Length == 0)) + Environment.NewLine);
    }

    private void Clear()
    {
        // Only the visible text is emptied here; whatever onClear does with the stored entries
        // decides what a later Reload shows.
        _box.Clear();
        _onClear();
    }

    /// <summary>
    /// The toolbar passes false; with true, the log is cleared only after the clipboard write
    /// succeeds. An empty box returns at once, and clipboard errors are swallowed without clearing.
    /// </summary>
    private void Copy(bool clear)
    {
        if (_box.TextLength == 0) return;
        try
        {
            Clipboard.SetText(_box.Text);
            if (clear) Clear();
        }
        catch { }
    }
}
