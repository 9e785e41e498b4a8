/*
 * Builds, loads and saves the settings controls for the headline ticker and the script picture of
 * whichever display or group is selected. The control fields are laid out by BuildTickerPage and
 * BuildScriptCard. LoadTickerControls and LoadScriptControls fill them from the selected context's
 * settings, and SaveTicker and SaveScript write them back when the handlers wired in
 * WireTickerEvents and WireScriptEvents fire. Each save persists the settings and clears the
 * runtime's Last value. Group runtimes are created on first use and kept in two dictionaries keyed
 * by group id, while each display context carries its own. StartAllFeedTimers and
 * StopAllFeedTimers walk every display and group at once.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PixelShow;

// Specials: the ticker (RSS/Atom headlines into a native firmware slot, which scrolls itself)
// and the script picture ("php" — PHP, but any server-side script/proxy works). Each display
// and each group has a FeedRuntime timer per feed.
internal sealed partial class MainForm : Form, IDisplayController
{
    /// <summary>
    /// One feed address per line; SaveTicker joins the non-blank lines with "\n" for storage.
    /// </summary>
    private readonly TextBox _rssUrls = new() { Multiline = true, ScrollBars = ScrollBars.Vertical, Width = 520, Height = 80 };
    /// <summary>
    /// Refresh interval in minutes, 5 to 1440; LoadTickerControls clamps stored values to this same
    /// range.
    /// </summary>
    private readonly NumericUpDown _rssInterval = new() { Minimum = 5, Maximum = 1440, Width = 80 };
    /// <summary>
    /// Headlines taken per feed, where 0 stands for all of them.
    /// </summary>
    private readonly NumericUpDown _rssMax = new() { Minimum = 0, Maximum = 100, Width = 80 };
    /// <summary>
    /// Both slot pickers are bounded by DisplaySlots.Count, matching the clamps applied on load.
    /// </summary>
    private readonly NumericUpDown _rssSlotFirst = new() { Minimum = 1, Maximum = DisplaySlots.Count, Width = 60 };
    private readonly NumericUpDown _rssSlotCount = new() { Minimum = 1, Maximum = DisplaySlots.Count, Width = 60 };
    private readonly ComboBox _rssAnim = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210 };
    private readonly NumericUpDown _rssNativeSpeed = new() { Minimum = 0, Maximum = 100, Width = 70 };
    private readonly NumericUpDown _rssRainbow = new() { Minimum = 0, Maximum = 9, Width = 60 };
    private readonly Button _rssColorBtn = Ui.ColorButton(Color.White);
    /// <summary>
    /// Free-text list of extra slots, stored trimmed and not parsed here.
    /// </summary>
    private readonly TextBox _rssExtra = new() { Width = 80, PlaceholderText = "bijv. 4" };
    /// <summary>
    /// An empty separator is saved as a single space.
    /// </summary>
    private readonly TextBox _rssSep = new() { Width = 110, PlaceholderText = " " };
    private readonly CheckBox _rssOn = new() { Text = "Ticker actief", AutoSize = true };
    private readonly Button _rssNowBtn = new() { Text = "Nu verversen", AutoSize = true };
    private readonly Label _rssInfo = new() { AutoSize = true, Padding = new Padding(0, 6, 0, 6) };

    private readonly TextBox _phpUrl = new() { Width = 420, PlaceholderText = "https://.../php/poll.php" };
    private readonly NumericUpDown _phpInterval = new() { Minimum = 1, Maximum = 1440, Width = 80 };
    private readonly ComboBox _phpFit = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 210 };
    private readonly CheckBox _phpSmooth = new() { Text = "Gladstrijken", AutoSize = true };
    private readonly CheckBox _phpOn = new() { Text = "Script actief", AutoSize = true };
    private readonly Button _phpNowBtn = new() { Text = "Nu verversen", AutoSize = true };
    private readonly Label _phpInfo = new() { AutoSize = true, Padding = new Padding(0, 6, 0, 6) };

    /// <summary>
    /// Group runtimes by group id, filled lazily by GroupScriptRt and GroupRssRt; nothing in this
    /// code removes entries.
    /// </summary>
    private readonly Dictionary<string, FeedRuntime> _groupScripts = new();
    private readonly Dictionary<string, FeedRuntime> _groupRss = new();
    private const int MaxApiFrames = 300;

    // Active feed for the selected context (one context is always selected).
    private TickerSettings? CurTicker => (_selCtx?.Entry.Ticker ?? _selGroup?.Ticker);
    /// <summary>
    /// For a group, reading this creates and registers the group's runtime if it does not exist
    /// yet.
    /// </summary>
    private FeedRuntime? CurRss => (_selCtx?.Rss ?? (_selGroup is { } g ? GroupRssRt(g) : null));

    /// <summary>
    /// Returns the group's ticker runtime, creating it once per group id. The timer handler passes
    /// a null display, so the run targets the group object captured at creation.
    /// </summary>
    private FeedRuntime GroupRssRt(GroupEntry g)
    {
        if (!_groupRss.TryGetValue(g.Id, out var rt))
        {
            rt = new FeedRuntime();
            rt.Timer.Tick += async (_, _) => await RunRssAsync(null, g);
            _groupRss[g.Id] = rt;
        }
        return rt;
    }

    // ---- tab: specials (ticker and picture script) ----------------------------------------

    private Control BuildTickerPage()
    {
        // The position of each item is what gets stored as Anim, so reordering this list changes
        // the meaning of saved settings.
        _rssAnim.Items.AddRange(Loc.Many("Stilstaand", "Naar links scrollen", "Naar rechts scrollen",
            "Knipperen", "Ademen", "Effect 7"));
        // Scrolling left is selected until LoadTickerControls applies stored settings.
        _rssAnim.SelectedIndex = 1;

        var feeds = Ui.Card("Feeds",
            Ui.Lbl("Feed-adressen (één per regel):", 0), _rssUrls,
            Ui.Line(Ui.Lbl("Verversen om de", 0), _rssInterval, Ui.Lbl("minuten", 0),
                Ui.Lbl("Koppen per feed (0 = alle):", 16), _rssMax),
            Ui.Line(Ui.Lbl("Scheidingsteken tussen de koppen:", 0), _rssSep));

        var display = Ui.Card("Weergave op het display",
            Ui.Line(Ui.Lbl("Eerste slot:", 0), _rssSlotFirst, Ui.Lbl("Aantal slots (1-4):", 12), _rssSlotCount),
            Ui.Line(Ui.Lbl("Ook meespelen (slots, bijv. 4):", 0), _rssExtra),
            Ui.Line(Ui.Lbl("Effect:", 0), _rssAnim, Ui.Lbl("Snelheid (0-100):", 12), _rssNativeSpeed),
            Ui.Line(Ui.Lbl("Regenboog (0-9):", 0), _rssRainbow, _rssColorBtn),
            Ui.Hint("De feed wordt verdeeld over de gekozen slots (wat daar stond, wordt overschreven) en " +
                    "het display scrolt de tekst zelf. Bij een groep krijgt elk display van de groep dezelfde " +
                    "tekst en scrolt die zelf; kies dan slots die de groep zelf niet gebruikt. Een slot neemt " +
                    "ongeveer 2000 pixels tekst; past de feed niet, dan vervallen de laatste koppen. " +
                    "Lettertype en grootte komen van het tabblad Tekst. Bij \"Ook meespelen\" vul je slots in " +
                    "(bijvoorbeeld een plaatje in slot 4) die na elke verversing samen met de ticker worden afgespeeld.", 600));

        var run = Ui.Card("Ticker",
            Ui.Line(_rssOn, _rssNowBtn),
            _rssInfo,
            Ui.Hint("De ticker werkt zolang PixelShow met dit display verbonden is. Er wordt alleen " +
                    "verstuurd als de inhoud veranderd is.", 600));

        return Ui.Page(feeds, display, run);
    }

    private GroupBox BuildScriptCard()
    {
        _phpFit.Items.AddRange(Loc.Many("Passend (met zwarte randen)", "Vullen (bijsnijden)", "Uitrekken"));
        _phpFit.SelectedIndex = 0;
        return Ui.Card("Afbeelding via een script (bijvoorbeeld PHP)",
            Ui.Line(Ui.Lbl("Adres:", 0), _phpUrl),
            Ui.Line(Ui.Lbl("Verversen om de", 0), _phpInterval, Ui.Lbl("minuten", 0),
                Ui.Lbl("Passen:", 12), _phpFit, _phpSmooth),
            Ui.Line(_phpOn, _phpNowBtn),
            _phpInfo,
            Ui.Hint("Het script geeft zelf een plaatje terug (PNG, JPG, GIF of BMP), of alleen het adres " +
                    "van een plaatje (één regel tekst, ook relatief ten opzichte van het script). Het " +
                    "plaatje wordt getoond op het gekozen display of de gekozen groep, zolang PixelShow " +
                    "verbonden is.", 600));
    }

    /// <summary>
    /// Unpacks a 0xRRGGBB integer into a fully opaque color; shifts bind tighter than &amp;, so
    /// 0xFF8000 gives R 255, G 128, B 0.
    /// </summary>
    private static Color ColorOf(int rgb) => Color.FromArgb(rgb >> 16 & 255, rgb >> 8 & 255, rgb & 255);

    private void LoadTickerControls()
    {
        if (CurTicker is not { } c) return;
        // Stored text uses "\n" separators, which the multiline TextBox needs as
        // Environment.NewLine; "a\r\nb" is first reduced to "a\nb" so it is not doubled.
        _rssUrls.Text = c.Urls.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
        // Each value is clamped because NumericUpDown throws when Value is set outside Minimum and
        // Maximum.
        _rssInterval.Value = Math.Clamp(c.IntervalMin, 5, 1440);
        _rssMax.Value = Math.Clamp(c.MaxItems, 0, 100);
        _rssSep.Text = c.SeparatorText;
        _rssSlotFirst.Value = Math.Clamp(c.SlotFirst, 1, DisplaySlots.Count);
        _rssSlotCount.Value = Math.Clamp(c.SlotCount, 1, DisplaySlots.Count);
        _rssExtra.Text = c.ExtraSlots;
        // Keeps a stored index valid even if it exceeds the number of effect items.
        _rssAnim.SelectedIndex = Math.Clamp(c.Anim, 0, _rssAnim.Items.Count - 1);
        _rssNativeSpeed.Value = Math.Clamp(c.Speed, 0, 100);
        _rssRainbow.Value = Math.Clamp(c.Rainbow, 0, 9);
        _rssColorBtn.BackColor = ColorOf(c.Color);
        _rssColorBtn.ForeColor = Ui.TextOn(_rssColorBtn.BackColor);
        _rssOn.Checked = c.Enabled;
        // May create a group runtime as a side effect of reading CurRss.
        _rssInfo.Text = CurRss?.Info ?? "";
    }

    private void SaveTicker()
    {
        // Skips saving while controls are being filled programmatically, and when no ticker
        // settings are selected.
        if (_updatingUi || CurTicker is not { } c) return;
        c.Enabled = _rssOn.Checked;
        // Each line is trimmed and blank lines are dropped, so "  a \n\n b" is stored as "a\nb".
        c.Urls = string.Join("\n", _rssUrls.Lines.Select(l => l.Trim()).Where(l => l.Length > 0));
        c.IntervalMin = (int)_rssInterval.Value;
        c.MaxItems = (int)_rssMax.Value;
        c.SeparatorText = _rssSep.Text.Length == 0 ? " " : _rssSep.Text;
        c.SlotFirst = (int)_rssSlotFirst.Value;
        c.SlotCount = (int)_rssSlotCount.Value;
        c.ExtraSlots = _rssExtra.Text.Trim();
        // SelectedIndex is -1 when nothing is selected; that is stored as 0.
        c.Anim = Math.Max(0, _rssAnim.SelectedIndex);
        c.Speed = (int)_rssNativeSpeed.Value;
        c.Rainbow = (int)_rssRainbow.Value;
        // Drops the alpha byte so the stored value round-trips through ColorOf.
        c.Color = _rssColorBtn.BackColor.ToArgb() & 0xFFFFFF;
        _settings.Save();
        // Clearing Last after every save means the next run does not reuse the previous result.
        if (CurRss is { } rt) rt.Last = null;
    }

    private void LoadScriptControls()
    {
        // Script settings come from the selected display's entry, or else from the selected group.
        if ((_selCtx?.Entry.Script ?? _selGroup?.Script) is not { } p) return;
        _phpUrl.Text = p.Url;
        _phpInterval.Value = Math.Clamp(p.IntervalMin, 1, 1440);
        _phpFit.SelectedIndex = Math.Clamp(p.Fit, 0, 2);
        _phpSmooth.Checked = p.Smooth;
        _phpOn.Checked = p.Enabled;
        // With no display selected, a group is assumed to be selected; that group's runtime is
        // created if needed.
        _phpInfo.Text = (_selCtx?.Script ?? GroupScriptRt(_selGroup!)).Info;
    }

    private void SaveScript()
    {
        if (_updatingUi || (_selCtx?.Entry.Script ?? _selGroup?.Script) is not { } p) return;
        p.Enabled = _phpOn.Checked;
        p.Url = _phpUrl.Text.Trim();
        p.IntervalMin = (int)_phpInterval.Value;
        p.Fit = Math.Max(0, _phpFit.SelectedIndex);
        p.Smooth = _phpSmooth.Checked;
        _settings.Save();
        (_selCtx?.Script ?? GroupScriptRt(_selGroup!)).Last = null;
    }

    private void WireTickerEvents()
    {
        // Toggling the ticker passes true to ApplyRssTimer while an interval change passes false;
        // both are ignored during programmatic loading.
        _rssOn.CheckedChanged += (_, _) => { if (!_updatingUi) { SaveTicker(); ApplyRssTimer(_selCtx, _selGroup, true); } };
        _rssInterval.ValueChanged += (_, _) => { if (!_updatingUi) { SaveTicker(); ApplyRssTimer(_selCtx, _selGroup, false); } };
        // These controls save on Leave rather than on every change, then rerun the ticker if it is
        // enabled.
        foreach (Control c in new Control[] { _rssMax, _rssSlotFirst, _rssSlotCount, _rssNativeSpeed, _rssRainbow, _rssSep, _rssExtra })
            c.Leave += (_, _) => { SaveTicker(); RefreshRssIfActive(); };
        _rssAnim.SelectionChangeCommitted += (_, _) => { SaveTicker(); RefreshRssIfActive(); };
        _rssColorBtn.Click += (_, _) => { PickColor(_rssColorBtn); SaveTicker(); RefreshRssIfActive(); };
        // Changed feed addresses are saved but trigger no immediate run.
        _rssUrls.Leave += (_, _) => SaveTicker();
        _rssNowBtn.Click += (_, _) =>
        {
            SaveTicker();
            // The run is started without awaiting, so the UI thread stays responsive; Last is
            // cleared first.
            if (CurRss is { } rt) { rt.Last = null; _ = RunRssAsync(_selCtx, _selGroup); }
        };
    }

    private void RefreshRssIfActive()
    {
        // Reruns only when the selected ticker is enabled and has a runtime, after clearing Last.
        if (CurTicker is { Enabled: true } && CurRss is { } rt) { rt.Last = null; _ = RunRssAsync(_selCtx, _selGroup); }
    }

    private void WireScriptEvents()
    {
        // Mirrors the ticker wiring: the enable toggle passes true to ApplyScriptTimer, and an
        // interval change passes false.
        _phpOn.CheckedChanged += (_, _) => { if (!_updatingUi) { SaveScript(); ApplyScriptTimer(_selCtx, _selGroup, true); } };
        _phpInterval.ValueChanged += (_, _) => { if (!_updatingUi) { SaveScript(); ApplyScriptTimer(_selCtx, _selGroup, false); } };
        // Fit and smoothing changes are saved at once but do not start a run.
        _phpFit.SelectedIndexChanged += (_, _) => SaveScript();
        _phpSmooth.CheckedChanged += (_, _) => SaveScript();
        _phpUrl.Leave += (_, _) => SaveScript();
        _phpNowBtn.Click += (_, _) =>
        {
            SaveScript();
            // Returns without running when neither a display nor a group is selected.
            if ((_selCtx?.Script ?? (_selGroup is { } g ? GroupScriptRt(g) : null)) is not { } rt) return;
            rt.Last = null;
            _ = RunScriptAsync(_selCtx, _selGroup);
        };
    }

    /// <summary>
    /// Same lazy creation as GroupRssRt, but the timer runs the picture script for the group.
    /// </summary>
    private FeedRuntime GroupScriptRt(GroupEntry g)
    {
        if (!_groupScripts.TryGetValue(g.Id, out var rt))
        {
            rt = new FeedRuntime();
            rt.Timer.Tick += async (_, _) => await RunScriptAsync(null, g);
            _groupScripts[g.Id] = rt;
        }
        return rt;
    }

    // Start/stop the timers of all feeds depending on their checkbox (stop when disconnecting).
    private void StartAllFeedTimers()
    {
        // Reapplies timers for every connected display context and then every configured group,
        // using each feed's saved enabled state.
        foreach (var c in _displays)
        {
            ApplyRssTimer(c, null, false);
            ApplyScriptTimer(c, null, false);
        }
        foreach (var g in _settings.Groups)
        {
            ApplyScriptTimer(null, g, false);
            ApplyRssTimer(null, g, false);
        }
    }

    /// <summary>
    /// Only stops the timers; runtimes and their dictionaries are kept, so StartAllFeedTimers can
    /// reuse them.
    /// </summary>
    private void StopAllFeedTimers()
    {
        foreach (var c in _displays)
        {
            c.Rss.Timer.Stop();
            c.Script.Timer.Stop();
        }
        foreach (var rt in _groupScripts.Values) rt.Timer.Stop();
        foreach (var rt in _groupRss.Values) rt.Timer.Stop();
    }
}
