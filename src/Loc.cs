/*
 * Translates the Dutch user interface into English at run time when English is chosen. Init picks
 * the language. For English it builds an exact-match dictionary from the pair table and a list of
 * longer or colon-ended Dutch fragments taken from it. T translates one string through a fixed
 * sequence: exact match, then match without the shortcut ampersand, then full-line regex rules,
 * then fragment replacement, then in-line regex rules. Attach and ApplyAllThrottled walk form and
 * control trees, translating each control's text, list view headers and tool strip items. They
 * also hook TextChanged, ControlAdded and ItemAdded, so text set later and controls added later
 * are translated too, and a weak table remembers what is already hooked so nothing is hooked
 * twice. Init has to run before anything else, and in Dutch mode every entry point returns at
 * once.
 */
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PixelShow;

/// <summary>
/// Dutch and English user interface. All Dutch text in the source stays
/// Dutch (it is the development language); in English the form's controls
/// are scanned after the form has been built and any control whose text is
/// Dutch is replaced by a translation from the table below.
///
/// What this costs elsewhere: texts that are built in code at run time
/// (status lines, message boxes) are translated at the actual output
/// point with the helper <see cref="T"/>. New Dutch in the form
/// designer needs one entry in the table here.
/// </summary>
internal static class Loc
{
    /// <summary>
    /// Only Init sets this, and it stays false until Init runs. While it is false every translating
    /// method below does nothing, and T hands back its input, or an empty string for null.
    /// </summary>
    public static bool English { get; private set; }
    /// <summary>
    /// Chooses the language from a settings value and builds the lookup structures that T and the
    /// control walks read. It must run before forms are translated and before T is used. Only "nl"
    /// and "en" are recognised, after trimming and lower-casing, so " EN " counts as English. Null,
    /// empty and any other value fall back to the Windows UI language.
    /// </summary>
    public static void Init(string setting)
    {
        // Null becomes an empty string, so the comparisons below never see null. Trimming and
        // lower-casing make values such as "En" or " nl " acceptable.
        string s = (setting ?? "").Trim().ToLowerInvariant();
        // Fallback: a Dutch Windows UI culture gives Dutch and every other culture gives English.
        // For example, a German system with an empty setting ends up in English.
        if (s != "nl" && s != "en")
            s = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
                .Equals("nl", StringComparison.OrdinalIgnoreCase) ? "nl" : "en";
        // At this point the value can only be "nl" or "en", because the fallback above produces
        // nothing else.
        English = s == "en";
        // In Dutch mode the dictionary and the part list are never built and keep their empty
        // initial values. Nothing reads them, because every path checks English first.
        if (!English) return;
        // Ordinal comparison means a key must match character for character, including case,
        // spaces, punctuation and the \r\n line breaks inside some of the longer messages.
        _exact = new(StringComparer.Ordinal);
        // TryAdd keeps the first pair for a Dutch key that occurs more than once in Table and
        // silently skips the later ones. "Nieuw" and "Naam:", for instance, each appear twice. To
        // change the English of such a key, change its first occurrence.
        foreach (var (nl, en) in Table)
            _exact.TryAdd(nl, en);
        // Long texts, and texts that end with ": " (generated
        // lines that start with a fixed Dutch part).
        _parts = _exact.Where(p => p.Key.Length >= 12
            || p.Key.EndsWith(": ", StringComparison.Ordinal) && p.Key.Length >= 6)
            .Select(p => (p.Key, p.Value)).OrderByDescending(p => p.Item1.Length).ToList();
    }
    /// <summary>
    /// Gives the singular only for exactly 1, so 0 and 2 both take the plural. The row and column
    /// rule parses its captured digits and passes them here. Example: "2 rijen × 1 kolom" becomes
    /// "2 rows × 1 column".
    /// </summary>
    private static string Plural(int n, string one, string many) => n == 1 ? one : many;
    /// <summary>
    /// Dutch text to English text for whole-string lookups. It starts empty, and Init replaces it
    /// in English mode with an ordinal dictionary built from Table.
    /// </summary>
    private static Dictionary<string, string> _exact = new();
    /// <summary>
    /// Fixed Dutch fragments that T replaces inside longer, generated strings. Init takes every
    /// exact key that is at least 12 characters long, or that ends with ": " and is at least 6 long
    /// (&amp;&amp; binds tighter than ||). It sorts them longest first, so when one key contains
    /// another, the longer one is replaced first. Example: "Fout: " (6 characters, ending in ": ")
    /// is a part. "Naam:" (5 characters, no trailing space) and " van " (5 characters) are not, so
    /// those two translate only as whole texts.
    /// </summary>
    private static List<(string k, string v)> _parts = new();
    /// <summary>
    /// Controls handed to Register. ApplyAllThrottled attaches them on every run, next to the open
    /// forms. The list only grows and holds ordinary references to its controls.
    /// </summary>
    private static readonly List<Control> _extra = new();

    /// <summary>Controls that are not shown on the MainForm at start-up
    /// (dialogs and their lists) and are not listed in that method.</summary>
    public static void Register(params Control[] controls)
    {
        // The controls are stored even in Dutch mode. There, Attach returns at once and
        // ApplyAllThrottled returns before it reads the list.
        _extra.AddRange(controls);
        // Attach does nothing for a control it has already seen, so registering a control twice
        // adds no second set of handlers. The list itself does get a duplicate entry.
        foreach (var c in controls) Attach(c); // also translates what is filled right away
    }
    /// <summary>Translate one text: exact (with or without the &amp;
    /// for the keyboard shortcut), by pattern rules for generated texts, or by
    /// replacing known fixed Dutch parts. If nothing matches, the text is
    /// returned unchanged (so Dutch data never gets lost).</summary>
    public static string T(string text)
    {
        // Null and empty strings leave here, with null returned as "", so the lookups below never
        // receive them. In Dutch mode every text comes back as it is.
        if (!English || string.IsNullOrEmpty(text)) return text ?? "";
        // Fast path: most captions are whole entries of Table. This includes captions whose
        // shortcut ampersand is written into the key, such as "Scherm &aan", which becomes "Screen
        // &on".
        if (_exact.TryGetValue(text, out var v)) return v;
        // Keyboard shortcut characters: compare without & and translate the part only.
        if (text.Contains('&'))
        {
            // Every ampersand is removed, not only the first, to find the caption's plain form in
            // the dictionary.
            string plain = text.Replace("&", "");
            // If the plain form is unknown, the text falls through to the rule stages with its
            // ampersand still in place.
            if (_exact.TryGetValue(plain, out string? vp))
            {
                // Only the first ampersand decides which letter carries the keyboard shortcut.
                int amp = text.IndexOf('&');
                // An ampersand at the very end has no letter after it, so the translation is
                // returned without a shortcut marker.
                if (amp >= 0 && amp + 1 < text.Length)
                {
                    char ch = text[amp + 1];
                    // Finds the same letter in the English text, ignoring case, and takes its
                    // first occurrence. Example: "&Afspelen" is not a key, but its plain form
                    // "Afspelen" gives "Play". The letter is 'A', which is found at index 2 of
                    // "Play", so the result is "Pl&ay".
                    int i = vp.IndexOf(ch.ToString(), StringComparison.OrdinalIgnoreCase);
                    // Inserting before the found letter keeps the English caption's own spelling
                    // and case. Only the marker is added.
                    if (i >= 0) return vp.Insert(i, "&");
                }
                // When the letter does not occur in the English, the translation goes out without
                // any shortcut rather than with an arbitrary one. Example: "&Wissen" becomes
                // "Clear", which has no 'w'.
                return vp;
            }
        }
        // Pattern rules for whole lines first, then the known fixed parts, then the fragment rules,
        // so a fragment rule cannot break a fixed part that holds it.
        string s = text;
        // Stage one runs the rules whose pattern text starts with '^', the full-line patterns.
        // They run in array order, each on the result of the ones before, so once a line is
        // English the later Dutch patterns no longer match it. Order matters where a general
        // pattern also covers a longer one. "Apparaatinformatie van X opvragen..." must meet its
        // own rule before the general "Apparaatinformatie van (.+)$". Otherwise the result would
        // be "Device information of X opvragen...".
        foreach (var (re, fn) in Rules)
            if (re.ToString()[0] == '^' && re.IsMatch(s)) s = re.Replace(s, fn);
        // Stage two replaces the fixed Dutch fragments, longest first; Replace changes every
        // ordinal occurrence in the line. Example: "Fout: time-out" has no exact entry and matches
        // no full-line rule, but it contains the part "Fout: ". It becomes "Error: time-out", and
        // the variable tail is kept as it is.
        foreach (var (k, val) in _parts)
            if (s.Contains(k, StringComparison.Ordinal))
                s = s.Replace(k, val, StringComparison.Ordinal);
        // Stage three runs the rules without '^', which match fragments anywhere in the line, and
        // their order matters too. "Scrollende animatie met 40 beelden" first meets the scrolling
        // rule and becomes "Scrolling animation with 40 frames", which the "[Aa]nimatie" rule no
        // longer matches. In reverse order the result would have been "Scrollende animation with
        // 40 frames". In the same way, ", eigen uitsnede, wordt " comes before ", wordt ", so the
        // longer phrase is translated whole.
        foreach (var (re, fn) in Rules)
            if (re.ToString()[0] != '^' && re.IsMatch(s)) s = re.Replace(s, fn);
        // Anything no stage recognised stays Dutch, so unknown or user-entered text is never lost.
        // A partly recognised line can come back with Dutch and English mixed.
        return s;
    }
    /// <summary>
    /// Regex rules as (pattern, evaluator) pairs, created once for the life of the class. T looks
    /// at the first character of the pattern text to sort each rule into the full-line or the
    /// fragment stage, so an anchored rule must keep '^' as its very first character. Within each
    /// stage, array order is matching order. Several evaluators call T on captured pieces. "Groep:
    /// Verbonden" becomes "Group: Connected" through the exact table, and "Animatie (voor Groep)"
    /// becomes "Animation (for Group)".
    /// </summary>
    private static readonly (Regex rx, MatchEvaluator fn)[] Rules = new (Regex, MatchEvaluator)[]
    {
        // Status lines that start with a fixed name or with colon.
        (new Regex(@"^Apparaatinformatie van (.+) opvragen\.\.\.$"),
            m => $"Querying device information of {m.Groups[1].Value}..."),
        (new Regex(@"^Onderdeel van groep (.+)\. Afbeelding en tekst bedien je via de groep\.$"),
            m => $"Part of group {m.Groups[1].Value}. Control image and text through the group."),
        (new Regex(@"^Onderdeel van groep (.+)$"),
            m => $"Part of group {m.Groups[1].Value}"),
        // Status of device (match first; otherwise the simple name rule would break it).
        (new Regex(@"^Groep · (.+) · (\d+) van (\d+) verbonden$"),
            m => $"Group · {m.Groups[1].Value} · {m.Groups[2].Value} of {m.Groups[3].Value} connected"),
        (new Regex(@"^Groep van (.+) · (\d+) van (\d+) verbonden$"),
            m => $"Group of {m.Groups[1].Value} · {m.Groups[2].Value} of {m.Groups[3].Value} connected"),
        (new Regex(@"^Verbinding: (\d+) van (\d+) verbonden$"),
            m => $"Connection: {m.Groups[1].Value} of {m.Groups[2].Value} connected"),
        (new Regex(@"^Verbinding: verbonden$"), _ => "Connection: connected"),
        (new Regex(@"^Verbinding: bezig\.\.\.$"), _ => "Connection: connecting..."),
        (new Regex(@"^Verbinding: niet verbonden$"), _ => "Connection: not connected"),
        (new Regex(@"^Verbonden · (.+)$"), m => $"Connected · {m.Groups[1].Value}"),
        (new Regex(@"^Verbonden, (.+)$"), m => $"Connected, {m.Groups[1].Value}"),
        (new Regex(@"^Signaal: onbekend$"), _ => "Signal: unknown"),
        (new Regex(@"^Bluetooth, adres (.+)$"), m => $"Bluetooth, address {m.Groups[1].Value}"),
        (new Regex(@"^Het bericht is (\d+) pixels breed; het scherm van de badge is (\d+) × (\d+) pixels\.$"),
            m => $"The message is {m.Groups[1].Value} pixels wide; the badge screen is {m.Groups[2].Value} × {m.Groups[3].Value} pixels."),
        (new Regex(@"^Het bericht is (\d+) pixels breed en past niet op het scherm \((\d+) pixels\)\. Kies een scrollend effect, anders is alleen het begin te zien\.$"),
            m => $"The message is {m.Groups[1].Value} pixels wide and does not fit the screen ({m.Groups[2].Value} pixels). Choose a scrolling effect, otherwise only the start is visible."),
        (new Regex(@"^Naar (.+) gestuurd: (\d+) bericht\(en\)\. De badge speelt ze nu achter elkaar af\.$"),
            m => $"Sent to {m.Groups[1].Value}: {m.Groups[2].Value} message(s). The badge now plays them one after another."),
        (new Regex(@"^Signaal: Buiten bereik$"), _ => "Signal: Out of range"),
        (new Regex(@"^Buiten bereik$"), _ => "Out of range"),
        (new Regex(@"^Rij (\d+), kolom (\d+):$"), m => $"Row {m.Groups[1].Value}, column {m.Groups[2].Value}:"),
        (new Regex(@"^Beeld (\d+) van (\d+)$"), m => $"Frame {m.Groups[1].Value} of {m.Groups[2].Value}"),
        (new Regex(@"^Tekeneditor \((.+)\)$"), m => $"Drawing editor ({m.Groups[1].Value})"),
        (new Regex(@"^Ingelezen: (\d+) beelden van (\d+) × (\d+) pixels\.$"),
            m => $"Read: {m.Groups[1].Value} frames of {m.Groups[2].Value} × {m.Groups[3].Value} pixels."),
        (new Regex(@"^Apparaatinformatie van (.+)$"), m => $"Device information of {m.Groups[1].Value}"),
        (new Regex(@"^Groep: (.+)$"), m => $"Group: {T(m.Groups[1].Value)}"),
        (new Regex(@"^Apparaat (.+?) · (.+)$"), m => $"Device {m.Groups[1].Value} · {T(m.Groups[2].Value)}"),
        (new Regex(@"^(.+?) \(voor (.+)\)$"), m => $"{T(m.Groups[1].Value)} (for {T(m.Groups[2].Value)})"),
        (new Regex(@"Scrollende animatie met (\d+) beelden"), m => $"Scrolling animation with {m.Groups[1].Value} frames"),
        (new Regex(@"([Aa])nimatie met (\d+) beelden"), m => $"{m.Groups[1].Value}nimation with {m.Groups[2].Value} frames"),
        (new Regex(@"GIF met (\d+) beelden"), m => $"GIF with {m.Groups[1].Value} frames"),
        (new Regex(@", eigen uitsnede, wordt "), _ => ", own crop, becomes "),
        (new Regex(@", wordt "), _ => ", becomes "),
        (new Regex(@"(\d+) rij(?:en)? × (\d+) kolom(?:men)?"),
            m => $"{m.Groups[1].Value} {Plural(int.Parse(m.Groups[1].Value), "row", "rows")} × {m.Groups[2].Value} {Plural(int.Parse(m.Groups[2].Value), "column", "columns")}"),
        (new Regex(@"\((goed|redelijk|zwak)\)"), m => m.Groups[1].Value == "goed" ? "(good)" : m.Groups[1].Value == "redelijk" ? "(fair)" : "(weak)"),
        (new Regex(@" bij zoeken$"), _ => " while scanning"),
    };

    /// <summary>Scan all open forms (and the registered dialogs that are not
    /// open at start-up), at most once every 700 ms; translates controls
    /// that are made later and texts that are set later.</summary>
    public static void ApplyAllThrottled()
    {
        // In Dutch mode nothing is ever hooked, so periodic calls cost only this check.
        if (!English) return;
        // Milliseconds since system start as a 64-bit count, which does not wrap around the way
        // the 32-bit TickCount does.
        long now = Environment.TickCount64;
        // Throttle: a call within 700 ms of the last run that got past this check does nothing.
        // Example: after a run at 10,000, a call at 10,300 is skipped and one at 10,750 runs, 750
        // ms later. _lastApply starts at 0, so the first call runs unless the system has been up
        // for less than 700 ms.
        if (now - _lastApply < 700) return;
        // The time is stored before the scan, so the next 700 ms window counts from the start of
        // this run, not its end.
        _lastApply = now;
        // Forms that are already attached return at once from Attach, so only newly opened forms
        // are actually walked. Later changes inside attached forms are handled by their event
        // handlers, not by this scan.
        foreach (Form f in Application.OpenForms)
            Attach(f);
        // Registered dialogs are attached even while they are not open. For those already
        // attached, this is again an immediate return.
        foreach (Control c in _extra)
            Attach(c);
    }
    /// <summary>
    /// Tick count of the last scan that got past the throttle; zero until the first one.
    /// </summary>
    private static long _lastApply;

    /// <summary>Go through all controls of the form once in English mode; dynamic
    /// texts are translated by <see cref="T"/> again but only if they still are
    /// Dutch (so a second scan is safe).</summary>
    public static void Apply(Control root)
    {
        // A disposed root is skipped, and with it its whole subtree.
        if (!English || root.IsDisposed) return;
        // Translates this control once without subscribing to any event. Unlike Attach, a second
        // call repeats the whole walk, and text that is already English is left untouched because
        // the setters write only on change.
        ApplyOne(root);
        // Recurses depth first through the child controls. Tool strip items and list view headers
        // are not child controls; ApplyOne handles them.
        foreach (Control c in root.Controls)
            Apply(c);
    }
    /// <summary>
    /// Translates one control's Text in place, unless its type is in the excluded list below.
    /// </summary>
    private static void SetText(Control c)
    {
        // Do not overwrite what the user types or reads (NumericUpDown draws its
        // digits in its own "Text", a data control shows its data in the Text).
        if (c is TextBox or ComboBox or NumericUpDown or ListBox or ListView
            or RichTextBox or TrackBar or PictureBox) return;
        // Example: a Label reading "Verbinding: verbonden" has no exact entry. It matches the
        // full-line rule for that status and becomes "Connection: connected".
        string n = T(c.Text);
        // Writes only when T changed something. The write fires the TextChanged handler added in
        // Attach, which runs SetText once more. For a result that holds no Dutch key or pattern, T
        // returns it unchanged and no second write follows.
        if (n != c.Text) c.Text = n;
    }
    /// <summary>
    /// Translates one control and the texts it owns: its Text, its list view column headers, and
    /// the items of its tool strip or attached context menu. Child controls are left to the
    /// caller's recursion.
    /// </summary>
    private static void ApplyOne(Control c)
    {
        // For excluded input and data controls this step is skipped, but the checks below still
        // run for them, which is how a ListView gets its headers translated.
        SetText(c);
        // ListView is excluded in SetText because its Text is not a caption, but its column
        // headers are captions.
        if (c is ListView lv)
            foreach (ColumnHeader h in lv.Columns)
            {
                string n = T(h.Text);
                // Written only on change. Headers get no TextChanged hook, so a header text set
                // later is translated only by a later Apply walk over the list.
                if (n != h.Text) h.Text = n;
            }
        // Menu strips, status strips and tool bars are ToolStrip controls. Their items are not in
        // Controls, so the child recursion would never reach them.
        if (c is ToolStrip ts) ApplyItems(ts.Items);
        // A context menu assigned to the control has its items translated once, each time ApplyOne
        // runs on the owning control.
        if (c.ContextMenuStrip is ContextMenuStrip cm) ApplyItems(cm.Items);
    }
    /// <summary>
    /// Translates a collection of tool strip items recursively: caption and tooltip through
    /// TranslateItem, then the accessible name, then any submenu.
    /// </summary>
    private static void ApplyItems(ToolStripItemCollection items)
    {
        foreach (ToolStripItem it in items)
        {
            // TranslateItem does not touch the accessible name, which is why that name is handled
            // separately below.
            TranslateItem(it);
            // An item without an accessible name is skipped, since T would hand an empty name
            // straight back.
            if (!string.IsNullOrEmpty(it.AccessibleName))
            {
                string a = T(it.AccessibleName);
                // The accessible name is what assistive technology reads out, so it is translated
                // like the visible caption and written only when it changed.
                if (a != it.AccessibleName) it.AccessibleName = a;
            }
            // The walk goes into a submenu only when one has items, and it continues to any depth.
            if (it is ToolStripDropDownItem dd && dd.HasDropDownItems)
                ApplyItems(dd.DropDownItems);
        }
    }

    // ---- automatic translation of what is filled later ----

    /// <summary>Watch a (possibly already filled) control and keep watching every
    /// control that is put in it later (tabs, panels, menu items), so a button that
    /// is shown later gets translated too.</summary>
    public static void Attach(Control root)
    {
        // Same early exits as Apply: Dutch mode, or a control that is already disposed.
        if (!English || root.IsDisposed) return;
        // Already watched: returning here prevents a second set of event handlers, which would
        // make every later text change run SetText more than once. This check is also why
        // ApplyAllThrottled can call Attach on every form at every run.
        if (_attached.TryGetValue(root, out _)) return;
        // Add throws when the key is already present, and the check above rules that out.
        _attached.Add(root, root); // weak table; reference value does not keep the control
        // The current text is translated straight away; the handlers below take care of whatever
        // changes afterwards.
        ApplyOne(root);
        // Any later assignment to Text, for example a status line set in code, is translated as
        // soon as it is made.
        root.TextChanged += (s, _) => { if (s is Control c) SetText(c); };
        // Controls added later, such as a new tab page or a panel filled at run time, are attached
        // together with their whole subtree when they arrive.
        root.ControlAdded += (_, e) => { if (e.Control is { } c) Attach(c); };
        // Tool strip items are not child controls, so they get their own watching on top of the
        // TextChanged hook above.
        if (root is ToolStrip ts)
        {
            // Hooks every current item, including nested submenu items, through AttachItem.
            // ApplyOne has already translated them, so the second translation finds nothing left
            // to change.
            AttachItems(ts.Items);
            // Items added later to the top level of the strip are hooked on arrival. Items added
            // inside submenus are caught by the handler that AttachItem puts on each dropdown.
            ts.ItemAdded += (_, e) => { if (e.Item is { } it) AttachItem(it); };
        }
        // Children that exist now are attached recursively, and each gets its own TextChanged and
        // ControlAdded handlers.
        foreach (Control ch in root.Controls)
            Attach(ch);
    }
    /// <summary>
    /// Hooks every item of one collection; AttachItem handles nesting.
    /// </summary>
    private static void AttachItems(ToolStripItemCollection items)
    {
        foreach (ToolStripItem it in items) AttachItem(it);
    }
    /// <summary>
    /// Counterpart of Attach for one tool strip item. It marks the item in the same weak table,
    /// translates it now, and translates it again whenever its text changes.
    /// </summary>
    private static void AttachItem(ToolStripItem item)
    {
        // Items share _attached with controls, keyed by the item object, so each item is hooked
        // once however many walks reach it.
        if (_attached.TryGetValue(item, out _)) return;
        _attached.Add(item, item);
        TranslateItem(item);
        // Only changes to Text raise this event. A tooltip set later is translated only when the
        // item's text changes or when an ApplyItems walk reaches the item.
        item.TextChanged += (s, _) => { if (s is ToolStripItem i) TranslateItem(i); };
        // Menu items and dropdown buttons carry a submenu, which has to be watched as well.
        if (item is ToolStripDropDownItem dd)
        {
            // Existing submenu items are attached recursively, down to any depth.
            AttachItems(dd.DropDownItems);
            // Submenu items added later are hooked as they come. Every dropdown item gets this
            // handler, including one whose submenu is still empty.
            dd.DropDown.ItemAdded += (_, e) => { if (e.Item is { } ch) AttachItem(ch); };
        }
    }
    /// <summary>
    /// Translates an item's caption and its tooltip. Both the one-time walks and the item's
    /// TextChanged handler use it.
    /// </summary>
    private static void TranslateItem(ToolStripItem item)
    {
        string n = T(item.Text);
        // Written only on change. The TextChanged event this write raises calls TranslateItem
        // again, which finds the English caption and leaves it as it is.
        if (n != item.Text) item.Text = n;
        // The tooltips of toolbar buttons are texts too.
        if (!string.IsNullOrEmpty(item.ToolTipText))
        {
            string tip = T(item.ToolTipText);
            // Tooltips are often whole sentences and go through the same pipeline as captions. For
            // example, "Gum: maakt pixels zwart" becomes "Eraser: makes pixels black" by exact
            // match.
            if (tip != item.ToolTipText) item.ToolTipText = tip;
        }
    }
    /// <summary>
    /// Remembers every control and tool strip item that has been hooked. A ConditionalWeakTable
    /// does not keep its keys alive, so a form that is closed and collected drops out without any
    /// cleanup. Keys are compared by reference, so two controls with the same text are separate
    /// entries.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, object>
        _attached = new();

    /// <summary>
    /// Translates a list of texts into an object array, the shape taken by the AddRange methods of
    /// list and combo box item collections. SetText skips those controls and their items are never
    /// walked, so their entries have to be translated here, when they are filled.
    /// </summary>
    public static object[] Many(params string[] items)
        => items.Select(i => (object)T(i)).ToArray();

    // Pairs of [nl, en]. The Dutch text stays first: it is the development
    // language and is shown when no translation applies.

    /// <summary>Exact translations (Dutch, English). Attention: a text that is
    /// used for several controls is changed everywhere once.</summary>
    private static readonly (string nl, string en)[] Table =
    {
        ("Berichten", "Messages"),
        ("Badge-instellingen", "Badge settings"),
        ("De 8 berichten van de badge", "The 8 messages of the badge"),
        ("Alle berichten met een vinkje worden na het sturen achter elkaar afgespeeld. Kies een bericht om het hieronder te bewerken.", "All messages with a tick are played one after another after sending. Select a message to edit it below."),
        ("Gekozen bericht", "Selected message"),
        ("Soort:", "Type:"),
        ("Snelheid (1-8):", "Speed (1-8):"),
        ("Marquee (rand met looplicht)", "Marquee (border with running light)"),
        ("Voorbeeld:", "Example:"),
        ("Scherm toevoegen", "Add screen"),
        ("Wat voor scherm wil je toevoegen?", "What kind of screen do you want to add?"),
        ("Funscreen (Bluetooth)", "Funscreen (Bluetooth)"),
        ("LED-badge (Bluetooth)", "LED badge (Bluetooth)"),
        ("LED-badge (USB-kabel)", "LED badge (USB cable)"),
        ("Alleen passende apparaten tonen", "Only show matching devices"),
        ("Type", "Type"),
        ("Funscreen", "Funscreen"),
        ("LED-badge", "LED badge"),
        ("onbekend", "unknown"),
        ("Gevonden Bluetooth-apparaten (die nog niet in de lijst staan). Zet het display aan en houd het in de buurt van de pc.", "Found Bluetooth devices (not yet in the list). Turn the display on and keep it near the PC."),
        ("Gevonden Bluetooth-apparaten (die nog niet in de lijst staan). Kies de badge; zijn naam verschilt per fabrikant. PixelShow herkent het type aan de diensten die het apparaat zelf meldt.", "Found Bluetooth devices (not yet in the list). Pick the badge; its name differs per manufacturer. PixelShow recognises the type from the services the device advertises."),
        ("Pictogram:", "Icon:"),
        ("(pictogram invoegen...)", "(insert icon...)"),
        ("Eigen tekens...", "Custom icons..."),
        ("Een pictogram staat in de tekst tussen blokhaken, bijvoorbeeld [Hart]. Kies er een om het op de plek van de cursor in te voegen.", "An icon appears in the text between square brackets, for example [Hart]. Pick one to insert it at the cursor."),
        ("Eigen tekens voor de badge", "Custom icons for the badge"),
        ("Eigen tekens:", "Custom icons:"),
        ("Nieuw", "New"),
        ("Verwijderen", "Delete"),
        ("Nieuw teken uit een voorbeeld:", "New icon from an example:"),
        ("(kies een voorbeeld)", "(choose an example)"),
        ("(naam ontbreekt)", "(name missing)"),
        ("Naam:", "Name:"),
        ("Wissen", "Clear"),
        ("Omkeren", "Invert"),
        ("Klik of sleep op de punten om ze aan of uit te zetten (rechtermuisknop zet uit). In een bericht zet je het teken tussen blokhaken, bijvoorbeeld [naam].", "Click or drag the dots to turn them on or off (the right mouse button turns them off). In a message, put the icon between square brackets, for example [name]."),
        ("PixelShow omgekeerd", "PixelShow inverted"),
        ("Huis", "House"),
        ("Envelop", "Envelope"),
        ("Zon", "Sun"),
        ("Klok", "Clock"),
        ("Bliksem", "Lightning"),
        ("Voorbeeld: ", "Example: "),
        ("(geen)", "(none)"),
        ("Hart", "Heart"),
        ("Smiley", "Smiley"),
        ("Pijl naar rechts", "Arrow right"),
        ("Pijl naar links", "Arrow left"),
        ("Ster", "Star"),
        ("Kader", "Frame"),
        ("Schaakbord", "Checkerboard"),
        ("Golf", "Wave"),
        ("Omkeren (donker op rood)", "Invert (dark on red)"),
        ("Zo komt het op de badge", "How it looks on the badge"),
        ("Naar badge sturen", "Send to badge"),
        ("Badge in PixelShow", "Badge in PixelShow"),
        ("Aansluiting:", "Connection:"),
        ("Aansluiting: USB", "Connection: USB"),
        ("Schermhoogte:", "Screen height:"),
        ("11 pixels hoog (44 × 11)", "11 pixels high (44 × 11)"),
        ("12 pixels hoog (48 × 12)", "12 pixels high (48 × 12)"),
        ("Pixelfont 5 × 7 (scherp)", "Pixel font 5 × 7 (sharp)"),
        ("Helderheid en lettertype gelden bij het volgende sturen: de badge krijgt ze samen met de berichten. Kies bij een systeemlettertype een grootte van ongeveer 9 tot 11 px.", "Brightness and font apply the next time you send: the badge receives them together with the messages. For a system font, choose a size of about 9 to 11 px."),
        ("Scrollen naar links", "Scroll left"),
        ("Scrollen naar rechts", "Scroll right"),
        ("Scrollen omhoog", "Scroll up"),
        ("Scrollen omlaag", "Scroll down"),
        ("Animatie", "Animation"),
        ("Neerdalen", "Drop down"),
        ("Gordijn", "Curtain"),
        ("Laser", "Laser"),
        ("(afbeelding, geen bestand)", "(image, no file)"),
        ("Afbeelding: ", "Image: "),
        ("(leeg)", "(empty)"),
        ("(geen bestand gekozen)", "(no file chosen)"),
        ("Afbeelding voor de badge kiezen", "Choose an image for the badge"),
        ("Afbeeldingen", "Images"),
        ("Alle bestanden", "All files"),
        ("Kies een afbeelding. PixelShow maakt er een beeld van rode punten van (lichte pixels worden aan).", "Choose an image. PixelShow turns it into a picture of red dots (light pixels turn on)."),
        ("Voorbeeld maken mislukt: ", "Creating the preview failed: "),
        ("Naar de badge sturen...", "Sending to the badge..."),
        ("Aangesloten, niet verbonden", "Plugged in, not connected"),
        ("Niet aangesloten", "Not plugged in"),
        ("LED-&badge toevoegen...", "Add LED &badge..."),
        ("LED-badge toevoegen", "Add LED badge"),
        ("Hoe is de badge aangesloten?", "How is the badge connected?"),
        ("USB-kabel", "USB cable"),
        ("Gevonden Bluetooth-apparaten (die nog niet in de lijst staan). Kies de badge; zijn naam verschilt per fabrikant.",
            "Found Bluetooth devices (not yet in the list). Choose the badge; its name differs per manufacturer."),
        ("Naam van de badge:", "Name of the badge:"),
        ("Er staat al een USB-badge in de lijst. PixelShow ondersteunt één USB-badge tegelijk.", "A USB badge is already in the list. PixelShow supports one USB badge at a time."),
        ("Er is een badge aangesloten (USB 0416:5020). Klik op Toevoegen.", "A badge is plugged in (USB 0416:5020). Click Add."),
        ("Sluit de badge met de USB-kabel aan op de pc. PixelShow herkent hem vanzelf (USB 0416:5020).", "Connect the badge to the PC with the USB cable. PixelShow recognises it automatically (USB 0416:5020)."),
        ("USB-kabel (0416:5020)", "USB cable (0416:5020)"),
        ("Versie", "Version"),
        ("Ontwikkeld door", "Developed by"),
        ("Met hulp van", "With help from"),
        ("PixelShow is een onafhankelijke app en niet gelieerd aan de fabrikant van het display.", "PixelShow is an independent app and is not affiliated with the manufacturer of the display."),
        ("Slot toevoegen", "Add slot"),
        ("Voeg een slot toe dat al in het display staat, zodat je het kunt afspelen. PixelShow heeft daar geen kopie van.", "Add a slot that is already in the display so you can play it. PixelShow has no copy of it."),
        ("Slotnummer:", "Slot number:"),
        ("Naam:", "Name:"),
        ("Toevoegen", "Add"),
        ("Annuleren", "Cancel"),
        ("Niet gevonden.", "Not found."),
        ("De webbediening is niet beschikbaar.", "The web control is not available."),
        ("Kleur", "Colour"),
        ("Ticker actief", "Ticker active"),
        ("Nu verversen", "Refresh now"),
        ("Uit.", "Off."),
        ("Vloeiend schalen", "Smooth scaling"),
        ("Script actief", "Script active"),
        ("Stilstaand", "Still"),
        ("Naar links scrollen", "Scroll left"),
        ("Naar rechts scrollen", "Scroll right"),
        ("Knipperen", "Blink"),
        ("Ademen", "Breathe"),
        ("Effect 7", "Effect 7"),
        ("Feeds", "Feeds"),
        ("Feed-adressen (één per regel):", "Feed addresses (one per line):"),
        ("Verversen om de", "Refresh every"),
        ("Koppen per feed (0 = alle):", "Items per feed (0 = all):"),
        ("Scheidingsteken tussen de koppen:", "Separator between items:"),
        ("Weergave op het display", "Display settings"),
        ("Eerste slot:", "First slot:"),
        ("Aantal slots (1-4):", "Number of slots (1-4):"),
        ("Ook meespelen (slots, bijv. 4):", "Also play (slots, e.g. 4):"),
        ("Effect:", "Effect:"),
        ("Snelheid (0-100):", "Speed (0-100):"),
        ("Regenboog (0-9):", "Rainbow (0-9):"),
        ("De feed wordt verdeeld over de gekozen slots (wat daar stond, wordt overschreven) en het display scrolt de tekst zelf. ",
            "The feed is divided over the chosen slots (what was there is overwritten) and the display scrolls the text itself. "),
        ("Bij een groep krijgt elk display van de groep dezelfde tekst en scrolt die zelf; kies dan slots die de groep zelf niet gebruikt. Een slot neemt ongeveer 2000 pixels tekst; past de feed niet, dan vervallen de laatste koppen. Lettertype en grootte komen van het ",
            "For a group, every display in the group gets the same text and scrolls it itself; choose slots the group does not use itself. A slot holds about 2000 pixels of text; if the feed does not fit, the last items are dropped. Font and size come from the "),
        ("tabblad Tekst. Bij \"Ook meespelen\" vul je slots in (bijvoorbeeld een plaatje in slot 4) die na elke verversing samen met de ticker worden afgespeeld.",
            "Text tab. With \"Also play\" you enter slots (for example a picture in slot 4) that are played together with the ticker after every refresh."),
        ("Ticker", "Ticker"),
        ("De ticker werkt zolang PixelShow met dit display verbonden is. Er wordt alleen verstuurd als de inhoud veranderd is.",
            "The ticker works as long as PixelShow is connected to this display. Something is only sent when the content has changed."),
        ("Passend (met zwarte randen)", "Fit (with black borders)"),
        ("Vullen (bijsnijden)", "Fill (crop)"),
        ("Uitrekken", "Stretch"),
        ("Afbeelding via een script (bijvoorbeeld PHP)", "Image via a script (for example PHP)"),
        ("Adres:", "Address:"),
        ("Passen:", "Fit:"),
        ("Het script geeft zelf een plaatje terug (PNG, JPG, GIF of BMP), of alleen het adres van een plaatje (één regel tekst, ook relatief ten opzichte van het script). ",
            "The script returns a picture itself (PNG, JPG, GIF or BMP), or only the address of a picture (one line of text, may be relative to the script). "),
        ("Het plaatje wordt getoond op het gekozen display of de gekozen groep, zolang PixelShow verbonden is.",
            "The picture is shown on the chosen display or group as long as PixelShow is connected."),
        ("Wacht op verbinding met het display.", "Waiting for a connection to the display."),
        ("Wacht op verbinding.", "Waiting for a connection."),
        ("Vul minstens één feed-adres in.", "Enter at least one feed address."),
        ("Wacht op verbinding met de displays van de groep.", "Waiting for a connection to the displays of the group."),
        ("Vul het adres van het script in.", "Enter the address of the script."),
        ("Het antwoord is geen plaatje en ook geen adres van een plaatje.", "The reply is not a picture and not the address of a picture."),
        ("Het adres uit het antwoord levert geen plaatje op.", "The address in the reply does not give a picture."),
        ("Geen geldig http(s)-adres.", "Not a valid http(s) address."),
        ("Het antwoord is te groot.", "The reply is too large."),
        ("Het apparaat is niet bereikbaar.", "The device cannot be reached."),
        ("Niet verbonden.", "Not connected."),
        ("Het display bevestigde een deel niet (time-out).", "The display did not confirm a part (time-out)."),
        ("Het display bevestigde de ontvangst niet (time-out).", "The display did not confirm reception (time-out)."),
        ("Kleur kiezen", "Choose colour"),
        ("Nieuw", "New"),
        ("Huidig", "Current"),
        ("Verhouding van het display vasthouden", "Keep the aspect ratio of the display"),
        ("Uitsnede kiezen", "Choose crop"),
        ("Sleep het oranje kader om het te verplaatsen, sleep een hoek om het groter of kleiner te maken, ",
            "Drag the orange frame to move it, drag a corner to make it bigger or smaller, "),
        ("of scroll met het wiel om in of uit te zoomen. Het kader mag buiten het beeld komen: dat deel wordt zwart.",
            "or scroll with the wheel to zoom in or out. The frame may extend outside the picture: that part becomes black."),
        ("Passend", "Fit"),
        ("Vullen", "Fill"),
        ("Hele plaatje uitrekken", "Stretch whole picture"),
        ("Beeld bekijken:", "View frame:"),
        ("Van beeld:", "From frame:"),
        ("tot beeld:", "to frame:"),
        ("elk n-de beeld:", "every n-th frame:"),
        ("Snelheid (%):", "Speed (%):"),
        ("Zo komt het op het display:", "This is how it appears on the display:"),
        ("Stilstaand beeld", "Still picture"),
        ("Het scherm reageert weer.", "The screen responds again."),
        ("Eigenschap", "Property"),
        ("Waarde", "Value"),
        ("Selectie kopiëren", "Copy selection"),
        ("Alles kopiëren", "Copy all"),
        ("Sluiten", "Close"),
        ("Selecteer één of meer regels (Ctrl of Shift) en kopieer ze; zonder selectie kopieert de knop alles.", "Select one or more lines (Ctrl or Shift) and copy them; without a selection the button copies everything."),
        ("Alleen LED displays tonen", "Show LED displays only"),
        ("Automatisch verbinden", "Connect automatically"),
        ("Display toevoegen", "Add display"),
        ("Gevonden Bluetooth-apparaten (die nog niet in de lijst staan):", "Bluetooth devices found (not in the list yet):"),
        ("Naam", "Name"),
        ("Adres", "Address"),
        ("Signaal", "Signal"),
        ("Staat je display er niet bij? Zet hem aan en houd hem in de buurt van de pc. De lijst wordt vanzelf bijgewerkt.", "Is your display not listed? Switch it on and keep it near the PC. The list updates by itself."),
        ("Naam in PixelShow:", "Name in PixelShow:"),
        ("Display wijzigen", "Edit display"),
        ("(naam nog onbekend)", "(name not known yet)"),
        ("De naam geldt alleen in PixelShow. Laat je hem leeg, dan wordt de naam van het apparaat gebruikt.", "The name only applies in PixelShow. If you leave it empty, the name of the device is used."),
        ("afbeelding via een script", "image via a script"),
        ("Groep", "Group"),
        ("Schermtype opvragen", "Query screen type"),
        ("Hardware-info opvragen", "Query hardware info"),
        ("Afspelen", "Play"),
        ("Vorig beeld doorschemeren", "Onion skin (previous frame)"),
        ("Potlood", "Pencil"), ("Potlood: tekent pixels (linkermuisknop) of wist (rechtermuisknop)", "Pencil: draws pixels (left mouse button) or erases (right mouse button)"),
        ("Gum", "Eraser"), ("Gum: maakt pixels zwart", "Eraser: makes pixels black"),
        ("Vullen: kleurt een aaneengesloten vlak", "Fill: colours a connected area"),
        ("Lijn", "Line"), ("Lijn: sleep van begin- naar eindpunt", "Line: drag from start to end point"),
        ("Kader", "Frame"), ("Kader: een rechthoek met alleen een rand", "Frame: a rectangle with only an outline"),
        ("Vlak", "Box"), ("Vlak: een gevulde rechthoek", "Box: a filled rectangle"),
        ("Pipet", "Picker"), ("Pipet: neemt de kleur van een pixel over", "Picker: takes the colour of a pixel"),
        ("Ongedaan", "Undo"), ("Ongedaan maken (Ctrl+Z)", "Undo (Ctrl+Z)"),
        ("Spiegelen", "Mirror"),
        ("Dit beeld links-rechts spiegelen", "Mirror this frame left-right"),
        ("Dit beeld boven-onder spiegelen", "Mirror this frame top-bottom"),
        ("Links", "Left"), ("Dit beeld een pixel naar links schuiven (rondlopend)", "Shift this frame one pixel to the left (wrapping)"),
        ("Rechts", "Right"), ("Dit beeld een pixel naar rechts schuiven (rondlopend)", "Shift this frame one pixel to the right (wrapping)"),
        ("Omhoog", "Up"), ("Dit beeld een pixel omhoog schuiven (rondlopend)", "Shift this frame one pixel up (wrapping)"),
        ("Omlaag", "Down"), ("Dit beeld een pixel omlaag schuiven (rondlopend)", "Shift this frame one pixel down (wrapping)"),
        ("Beeld leegmaken", "Clear frame"), ("Maakt alleen het getoonde beeld helemaal zwart", "Only makes the shown frame completely black"),
        ("Alles wissen", "Clear all"), ("Begint opnieuw: haalt alle beelden weg en laat een leeg beeld over", "Starts over: removes all frames and leaves one empty frame"),
        ("Linkermuisknop tekent, rechtermuisknop wist.", "Left mouse button draws, right mouse button erases."),
        ("Vorig beeld", "Previous frame"), ("Naar het vorige beeld", "To the previous frame"),
        ("Volgend beeld", "Next frame"), ("Naar het volgende beeld", "To the next frame"),
        ("Nieuw beeld", "New frame"), ("Voegt een leeg beeld toe achter dit beeld", "Adds an empty frame after this frame"),
        ("Beeld kopiëren", "Copy frame"), ("Voegt een kopie van dit beeld toe achter dit beeld", "Adds a copy of this frame after this frame"),
        ("Beeld verwijderen", "Delete frame"), ("Haalt dit beeld uit de animatie (het laatste beeld wordt alleen leeggemaakt)", "Removes this frame from the animation (the last frame is only cleared)"),
        ("Tijd per beeld (ms):", "Time per frame (ms):"), ("Opslaan als...", "Save as..."), ("Bewaart de tekening als GIF, PNG of JPG", "Saves the drawing as GIF, PNG or JPG"),
        ("Sluiten zonder de tekening te gebruiken", "Close without using the drawing"), ("Gebruiken", "Use"), ("De tekening in PixelShow gebruiken", "Use the drawing in PixelShow"),
        ("Alle beelden uit deze tekening weghalen en opnieuw beginnen met een leeg beeld?", "Remove all frames from this drawing and start again with an empty frame?"),
        ("Tekening opslaan", "Save drawing"),
        ("GIF-animatie (alle beelden)|*.gif|PNG (dit beeld, 1:1)|*.png|PNG (dit beeld, 10 keer vergroot)|*.png|JPG (dit beeld, 10 keer vergroot)|*.jpg", "GIF animation (all frames)|*.gif|PNG (this frame, 1:1)|*.png|PNG (this frame, enlarged 10 times)|*.png|JPG (this frame, enlarged 10 times)|*.jpg"),
        ("Opslaan is niet gelukt: ", "Saving failed: "), ("Geen beelden.", "No frames."),
        ("Bluetooth-communicatie", "Bluetooth communication"), ("Bovenop houden", "Keep on top"), ("Houdt dit venster boven de andere vensters", "Keeps this window above the other windows"),
        ("Kopiëren", "Copy"), ("Wissen", "Clear"), ("Tonen:", "Show:"), ("→ verstuurd naar het display      ← ontvangen van het display", "→ sent to the display      ← received from the display"), ("Alle displays en groepen", "All displays and groups"),
        ("Webbediening staat uit.", "Web control is off."), ("ook vanaf het netwerk", "also from the network"), ("alleen op deze pc", "only on this PC"),
        ("Webbediening starten mislukt: ", "Starting web control failed: "), ("PixelShow is niet beschikbaar.", "PixelShow is not available."),
        ("Er staat geen display in PixelShow.", "There is no display in PixelShow."), ("Deze opdracht is niet voor een groep.", "This command is not for a group."),
        ("tekst (web, eigen opdracht)", "text (web, own command)"), ("tekst op twee regels (web)", "text on two lines (web)"), ("tekst (web)", "text (web)"),
        ("De eigen tekstopdracht van het display kan niet voor een groep; laat native weg.", "The display's own text command cannot be used for a group; leave out native."),
        ("plaatje (web)", "picture (web)"), ("Web-plaatje", "Web picture"), ("Tekst", "Text"),
        ("Dit is geen geldig plaatje (png, jpg, gif of bmp).", "This is not a valid picture (png, jpg, gif or bmp)."), ("Zoeken naar displays mislukt: ", "Searching for displays failed: "),
        ("Groep toevoegen", "Add group"), ("Naam van de groep:", "Name of the group:"), ("Groep hernoemen", "Rename group"), ("Kies eerst bij het tabblad Opstelling welke displays in de groep zitten.", "First choose on the Layout tab which displays are in the group."),
        ("Groep verbroken: de displays zijn weer los te bedienen.", "Group disconnected: the displays can be controlled separately again."),
        ("Verbinden mislukt: ", "Connecting failed: "), ("Apparaatinformatie opvragen", "Query device information"), ("Naam in PixelShow", "Name in PixelShow"),
        ("Apparaat (Bluetooth-naam)", "Device (Bluetooth name)"), ("Bluetooth-adres", "Bluetooth address"), ("Pakketgrootte", "Packet size"),
        ("Schermtype", "Screen type"), ("Typecode", "Type code"), ("Wachtwoord", "Password"), ("niet ingesteld", "not set"),
        ("Antwoord op schermtype (hex)", "Reply to screen type (hex)"),
        ("Hardware-info", "Hardware info"),
        ("geen antwoord (mogelijk kent dit model de opdracht niet)", "no reply (this model may not know the command)"), ("zelfde antwoord als bij het schermtype", "same reply as for the screen type"),
        ("Hardware-info (hex)", "Hardware info (hex)"), ("MCU-firmwareversie", "MCU firmware version"), ("Bluetooth-firmwareversie", "Bluetooth firmware version"),
        ("Hardware-info na de kop (decimaal)", "Hardware info after the header (decimal)"),
        ("Hardware-info als tekst", "Hardware info as text"),
        ("Fout: ", "Error: "), ("Verbinding verbroken.", "Connection lost."), ("Verbinding verbroken door het display.", "Connection lost by the display."),
        ("Muziek", "Music"), ("Gestopt.", "Stopped."), ("Geluid van deze pc (wat je hoort)", "Sound of this PC (what you hear)"), ("Microfoon", "Microphone"),
        ("Starten", "Start"), ("Stoppen", "Stop"), ("Muziekritme", "Music rhythm"),
        ("Bron:", "Source:"), ("Apparaat:", "Device:"), ("Vernieuwen", "Refresh"), ("Stijl (klik een voorbeeld aan):", "Style (click an example):"), ("Gevoeligheid:", "Sensitivity:"), ("Niveau:", "Level:"),
        ("PixelShow luistert naar het geluid en stuurt tien keer per seconde de balkjes of het volume naar het display. ",
            "PixelShow listens to the sound and sends the bars or the volume to the display ten times per second. "),
        ("De stijlen tekent het display zelf; PixelShow stuurt alleen de uitslag (bij Volume 1 en 2 het volume van het geluid). Stuur na afloop een plaatje, tekst of de klok om het display weer iets anders te laten tonen.",
            "The display draws the styles itself; PixelShow only sends the result (for Volume 1 and 2 the volume of the sound). Afterwards send a picture, text or the clock to make the display show something else again."),
        ("Microfoon: sommige laptopmicrofoons hebben slimme software die alleen stemmen doorlaat en andere geluiden wegfiltert. ",
            "Microphone: some laptop microphones have smart software that only lets voices through and filters out other sounds. "),
        ("Dan reageert het ritme nauwelijks op muziek. Zet in de geluidsinstellingen van Windows dan spraakverbetering of ruisonderdrukking uit voor die microfoon. ",
            "The rhythm then hardly responds to music. In the Windows sound settings, switch off speech enhancement or noise suppression for that microphone. "),
        ("Lukt dat niet, kies dan de bron \"Geluid van deze pc\" of gebruik een externe microfoon.", "If that does not work, choose the source \"Sound of this PC\" or use an external microphone."),
        ("Standaardapparaat van Windows", "Windows default device"),
        ("Audioapparaten opvragen mislukt: ", "Querying audio devices failed: "),
        ("Verbind eerst met het display.", "Connect to the display first."),
        ("Starten mislukt.", "Starting failed."), ("Muziekritme starten mislukt: ", "Starting music rhythm failed: "),
        ("Geen signaal van de microfoon. Controleer in Windows: Instellingen > Privacy en beveiliging > Microfoon (toegang voor desktop-apps) en het gekozen apparaat.",
            "No signal from the microphone. Check in Windows: Settings > Privacy & security > Microphone (access for desktop apps) and the chosen device."),
        ("Geen geluid ontvangen. Speel iets af op het gekozen apparaat.", "No sound received. Play something on the chosen device."),
        ("Muziekritme: schrijven mislukt: ", "Music rhythm: writing failed: "),
        ("Automatisch verbinden zolang deze groep in de lijst staat", "Connect automatically as long as this group is in the list"),
        ("Elk display toont hetzelfde (geen groot beeld)", "Every display shows the same (no large picture)"),
        ("Displays identificeren", "Identify displays"),
        ("Opnieuw afspelen", "Play again"),
        ("(geen display)", "(no display)"),
        ("Indeling", "Layout"),
        ("Kolommen:", "Columns:"), ("Rijen:", "Rows:"),
        ("(samen niet meer dan 4 displays)", "(together no more than 4 displays)"),
        ("Tussenruimte in pixels, breed:", "Gap in pixels, width:"),
        ("PixelShow rekent met ongeveer 3 mm per pixel: 7 × 3 pixels komt overeen met circa 2 cm × 1 cm tussen de displays. ",
            "PixelShow assumes about 3 mm per pixel: 7 × 3 pixels corresponds to roughly 2 cm × 1 cm between the displays. "),
        ("Pas dit aan tot een doorlopend beeld mooi aansluit.", "Adjust this until a continuous picture lines up nicely."),
        ("Displays op hun plek", "Displays in place"),
        ("\"Displays identificeren\" laat elk display zijn naam en plek tonen (bijvoorbeeld \"Scherm 1\" en \"Rij 1, kolom 2\"), zodat je kunt zien of de indeling klopt. ",
            "\"Identify displays\" makes every display show its name and position (for example \"Screen 1\" and \"Row 1, column 2\"), so you can see whether the layout is right. "),
        ("Het groepsslot wordt daarmee overschreven: stuur daarna je plaatje of tekst opnieuw.", "The group slot is overwritten by this: send your picture or text again afterwards."),
        ("Een display kan maar in één groep zitten. Hangt een display op de kop, vink dan hier Op de kop aan ",
            "A display can only be in one group. If a display hangs upside down, tick Upside down here "),
        ("om het beeld om te keren (dit is dezelfde instelling als bij de Scherminstellingen van het display).", "to turn the picture around (this is the same setting as in the Screen settings of the display)."),
        ("Verbinden", "Connect"),
        ("Staat dit aan, dan verbindt PixelShow de displays van deze groep vanzelf (de eigen instelling van elk display telt dan niet). ", "If this is on, PixelShow connects the displays of this group by itself (the own setting of each display does not count then). "),
        ("Staat het uit, dan verbind je de groep met de knop Groep verbinden.", "If it is off, you connect the group with the Connect group button."),
        ("Weergave", "Display"),
        ("Geheugenslot op elk display:", "Memory slot on each display:"),
        ("De groepsinhoud komt in het gekozen geheugenslot van elk display en overschrijft wat daar stond. Plaatje, animatie en tekst ", "The group content goes into the chosen memory slot of each display and overwrites what was there. Picture, animation and text "),
        ("maak je op de tabbladen Afbeelding en Tekst; de uitsnede wordt voor een groep niet gebruikt.", "you make on the Image and Text tabs; the crop is not used for a group."),
        ("Alle displays in de groep", "All displays in the group"),
        ("Scherm aan", "Screen on"), ("Scherm uit", "Screen off"), ("Alles wissen...", "Clear all..."),
        ("Helderheid:", "Brightness:"), ("Dit geldt voor alle verbonden displays van de groep. Of een display op de kop hangt, stel je per display in.", "This applies to all connected displays in the group. Whether a display hangs upside down you set per display."),
        ("Op de kop", "Upside down"), ("Verbinden...", "Connect..."), ("Niet verbonden", "Not connected"),
        ("De displays in de groep hebben niet allemaal dezelfde afmetingen.", "The displays in the group do not all have the same dimensions."),
        ("Alle opgeslagen inhoud van alle displays in de groep wissen?", "Clear all stored content of all displays in the group?"),
        ("Groep: fout: ", "Group: error: "), ("Groep mislukt: ", "Group failed: "), ("PixelShow is bezig met een andere opdracht.", "PixelShow is busy with another command."),
        ("Kies eerst een plaatje of animatie op het tabblad Afbeelding.", "First choose a picture or animation on the Image tab."), ("Er is niets om te versturen.", "There is nothing to send."),
        ("Klaar: alle displays hebben alles bevestigd.", "Done: all displays confirmed everything."), ("Groep: ", "Group: "), ("elk display hetzelfde", "every display the same"),
        ("Afbeelding of animatie", "Image or animation"), ("Ingebouwd:", "Built in:"), ("Eigen bestand kiezen...", "Choose own file..."), ("Zelf tekenen...", "Draw yourself..."),
        ("Video importeren...", "Import video..."), ("Tekst:", "Text:"), ("Regel 1 uitlijnen:", "Align line 1:"), ("Regel 2:", "Line 2:"), ("Kies bij twee regels een lettergrootte van ongeveer 8 px.", "With two lines, choose a font size of about 8 px."),
        ("Opmaak", "Format"), ("Lettertype:", "Font:"),
        ("Grootte (px):", "Size (px):"), ("Hoogte bijstellen:", "Adjust height:"),
        ("Scrollen", "Scroll"), ("Stap (px):", "Step (px):"),
        ("Eigen tekstopdracht van het display", "Display's own text command"),
        ("Het display tekent, scrolt en kleurt de tekst dan zelf. Voor een groep kan dat niet: daar gebruikt PixelShow altijd de eigen tekening.",
            "The display then draws, scrolls and colours the text itself. This is not possible for a group: there PixelShow always uses its own drawing."),
        ("Slot", "Slot"),
        ("Soort", "Type"), ("Kopie", "Copy"), ("Opgeslagen", "Saved"), ("Laatst verstuurde slot", "Last sent slot"), ("Eerste gekozen slot met kopie", "First chosen slot with a copy"),
        ("Vast triggerslot", "Fixed trigger slot"), ("Alle slots met kopie opnieuw sturen", "Resend all slots with a copy"),
        ("Geheugenslots van dit display", "Memory slots of this display"),
        ("Het display kan niet melden wat erin staat; PixelShow houdt dat zelf bij en bewaart een kopie van wat je in een slot zet. ",
            "The display cannot report what is in it; PixelShow keeps track of that itself and stores a copy of what you put in a slot. "),
        ("Markeer een of meer rijen (Ctrl of Shift ingedrukt voor meer), speel ze af en zet ze met Omhoog en Omlaag in de gewenste volgorde.",
            "Select one or more rows (hold Ctrl or Shift for more), play them and put them in the desired order with Up and Down."),
        ("Geselecteerde afspelen", "Play selected"), ("Alles afspelen", "Play all"), ("Slot toevoegen...", "Add slot..."), ("Geselecteerde wissen...", "Clear selected..."),
        ("Administratie leegmaken...", "Clear administration..."), ("Opslaan en terugschakelen", "Save and switch back"), ("Terug naar slotstand met:", "Back to slot mode with:"),
        ("Triggerslot:", "Trigger slot:"), ("Na een los plaatje negeert het display de afspeelopdracht voor slots. PixelShow herstelt de slotstand dan door een slot opnieuw te sturen.",
            "After a loose picture the display ignores the play command for slots. PixelShow then restores slot mode by sending a slot again."),
        ("Inhoud van het gekozen slot", "Content of the chosen slot"),
        ("Klok op het display", "Clock on the display"), ("Klokstijl (klik een voorbeeld aan):", "Clock style (click an example):"), ("Stijlnummer:", "Style number:"), ("Klok tonen", "Show clock"),
        ("Het display tekent de klok zelf; de voorbeelden zijn door PixelShow nagetekend en kunnen licht afwijken.", "The display draws the clock itself; the examples are redrawn by PixelShow and may differ slightly."),
        ("Tijd", "Time"), ("Tijd synchroniseren", "Synchronise time"), ("Zet de tijd van het display gelijk met die van deze pc. Dit vraagt ook het schermtype op.", "Sets the time of the display equal to that of this PC. This also queries the screen type."),
        ("Scherm", "Screen"), ("Alles wissen haalt alle opgeslagen inhoud uit het geheugen van het display.", "Clear all removes all stored content from the memory of the display."),
        ("Informatie opvragen", "Request information"), ("Apparaatinformatie opvragen...", "Query device information..."),
        ("Vraagt het schermtype en de hardware-info van het display op en toont alles in een tabel, die je kunt kopiëren. Alles wat het display stuurt, staat ook in het venster Bluetooth-communicatie (menu Beeld).",
            "Queries the screen type and the hardware info of the display and shows everything in a table that you can copy. Everything the display sends is also in the Bluetooth communication window (View menu)."),
        ("Eigen opdracht", "Own command"), ("Hex-bytes:", "Hex bytes:"), ("Versturen", "Send"),
        ("Plaats het beeld op de kop. PixelShow onthoudt dit en stuurt het bij elke verbinding opnieuw.", "Turns the picture upside down. PixelShow remembers this and sends it again at every connection."),
        ("Wijzigen...", "Change..."), ("Bluetooth-adres:", "Bluetooth address:"), ("Display in PixelShow", "Display in PixelShow"),
        ("Voor de RSS-ticker en een script moet het display altijd verbonden zijn: laat dit vinkje dan aan.",
            "For the RSS ticker and a script the display must always be connected: keep this box ticked."),
        ("Naar display sturen", "Send to display"), ("Naar groep sturen", "Send to group"), ("Zo komt het op het scherm", "This is how it appears on the screen"),
        ("Voor dit stijlnummer heeft PixelShow geen voorbeeld; hier staat stijl 1 ter vervanging. Het display tekent de klok zelf.",
            "PixelShow has no example for this style number; style 1 is shown instead. The display draws the clock itself."),
        ("Voorbeeld maken mislukt: ", "Making the example failed: "),
        ("Zo ongeveer ziet het ritme eruit, met het echte geluid. Het display tekent het zelf, dus de echte weergave kan afwijken.", "This is roughly what the rhythm looks like, with the real sound. The display draws it itself, so the real appearance may differ."),
        ("Nagebootst geluid; start het ritme voor het echte geluid. Het display tekent het zelf, dus de echte weergave kan afwijken.", "Simulated sound; start the rhythm for the real sound. The display draws it itself, so the real appearance may differ."),
        ("Scorebord", "Scoreboard"), ("Teamnamen tonen", "Show team names"), ("Namen achter elkaar op één regel (alleen bij één display)", "Names one after another on one line (single display only)"), ("Wijzigingen meteen naar het display sturen", "Send changes to the display immediately"), ("Boven de score", "Above the score"), ("Onder de score", "Below the score"), ("Afkappen met ...", "Truncate with ..."),
        ("Heen en weer scrollen", "Scroll back and forth"), ("Verbergen (valt buiten beeld)", "Hide (falls outside the picture)"),
        ("Scorekleur", "Score colour"), ("Naamkleur", "Name colour"),
        ("Scheidingsteken:", "Separator:"), ("Stand", "Score"), ("Score links:", "Score left:"), ("Score rechts:", "Score right:"),
        ("Het scheidingsteken is standaard een streepje (-); laat het leeg voor geen scheidingsteken. ",
            "The separator is a dash (-) by default; leave it empty for no separator. "), ("Bij een groep staat elk team op zijn eigen scherm en vervalt het scheidingsteken.", "For a group every team is on its own screen and the separator is dropped."),
        ("Teamnamen", "Team names"), ("Team links:", "Team left:"), ("Team rechts:", "Team right:"), ("Positie:", "Position:"), ("Te lange namen:", "Names that are too long:"),
        ("De namen staan in hetzelfde lettertype als bij \"Displays identificeren\" (hoofdletters en kleine letters) en de cijfers zijn vetgedrukt. ",
            "The names use the same font as \"Identify displays\" (upper and lower case) and the digits are bold. "),
        ("Bij scrollen blijft de regel even stilstaan aan het begin en aan het einde. ", "When scrolling, the line pauses briefly at the start and at the end. "),
        ("Let op: bij scrollen moet PixelShow steeds een nieuwe animatie maken en sturen, dus het bijwerken van de score kan dan iets trager gaan.",
            "Note: when scrolling, PixelShow has to make and send a new animation every time, so updating the score can be a little slower."),
        ("Overige opties", "Other options"), ("Stand terugzetten op 0 - 0...", "Reset score to 0 - 0..."),
        ("De stand en alle instellingen blijven bewaard als je PixelShow afsluit en weer opstart. Na het eerste keer sturen volgt het display elke wijziging, ",
            "The score and all settings are kept when you close PixelShow and start it again. After the first send the display follows every change, "),
        ("tot je iets anders naar het display stuurt. Een scorebord voor een groep kan alleen met twee schermen naast elkaar (1 rij × 2 kolommen).",
            "until you send something else to the display. A scoreboard for a group is only possible with two screens side by side (1 row × 2 columns)."),
        ("Een scorebord voor een groep kan alleen met twee schermen naast elkaar (1 rij × 2 kolommen).", "A scoreboard for a group is only possible with two screens side by side (1 row × 2 columns)."),
        ("Stilstaand beeld; elk team op zijn eigen scherm.", "Still picture; every team on its own screen."), ("Scorebord tekenen mislukt: ", "Drawing the scoreboard failed: "), ("Stilstaand beeld.", "Still picture."),
        ("Scorebord sturen mislukt: ", "Sending the scoreboard failed: "), ("Verbind eerst alle displays van de groep.", "Connect all displays of the group first."),
        ("Ongeldige hex-invoer.", "Invalid hex input."), ("Alle opgeslagen inhoud van het display wissen?", "Clear all stored content of the display?"),
        ("Klaar: het display heeft alles bevestigd.", "Done: the display confirmed everything."),
        ("PNG (eigen schrijver)", "PNG (own writer)"), ("GIF met 1 beeld (PNG te groot)", "GIF with 1 frame (PNG too large)"), ("GIF met 1 beeld", "GIF with 1 frame"), ("Animatie", "Animation"), ("Plaatje", "Picture"),
        ("Versturen mislukt: ", "Sending failed: "), ("Onbekend", "Unknown"),
        ("Het display toont een los plaatje en PixelShow heeft geen kopie van een slot om de slotstand te herstellen. Stuur eerst iets met \"Ook opslaan in geheugenslot\".",
            "The display shows a loose picture and PixelShow has no copy of a slot to restore slot mode. First send something with \"Also save in memory slot\"."),
        ("Het display toont een los plaatje; slotstand wordt hersteld door ", "The display shows a loose picture; slot mode is restored by "),
        ("slot opnieuw", "sending a slot again"), ("Kies eerst een of meer geheugenslots (markeer een of meer rijen).", "First choose one or more memory slots (select one or more rows)."),
        ("Kies eerst een of meer geheugenslots.", "First choose one or more memory slots."),
        ("De lijst met bijgehouden geheugenslots en de bewaarde kopieën leegmaken? Het display zelf blijft ongewijzigd.", "Clear the list of tracked memory slots and the stored copies? The display itself stays unchanged."),
        ("Golf (voor 1 rij × 2 kolommen)", "Wave (for 1 row × 2 columns)"), ("Kerst: kerstman", "Christmas: Santa"), ("Kerst: ", "Christmas: "),
        ("Plaatje of animatie kiezen", "Choose picture or animation"), ("Afbeeldingen|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff|Alle bestanden|*.*", "Images|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.tif;*.tiff|All files|*.*"),
        ("Plaatje laden mislukt: ", "Loading the picture failed: "),
        ("Beginnen met het huidige beeld?\n\nJa: het huidige beeld bewerken\nNee: een leeg canvas", "Start with the current frame?\n\nYes: edit the current frame\nNo: an empty canvas"),
        ("Tekeneditor", "Drawing editor"), ("Tekening", "Drawing"),
        ("Kies eerst een plaatje of animatie.", "First choose a picture or animation."), ("Tekst tekenen mislukt: ", "Drawing the text failed: "),
        ("Twee regels", "Two lines"), ("Regel 2", "Line 2"), ("Door het display laten weergeven (eigen tekstopdracht)", "Let the display render it (own text command)"),
        ("Midden", "Centre"), ("tekst (eigen opdracht)", "text (own command)"), ("Tekst (display)", "Text (display)"),
        ("Kies eerst een display in de lijst.", "First choose a display in the list."),
        ("Verwijderen", "Delete"), ("Naam wijzigen", "Rename"), ("in slot", "in slot"),
        ("Er staat nog geen display in de lijst.\r\nKlik links onder de lijst op het knopje met het scherm en het plusje.", "There is no display in the list yet.\r\nClick the button with the screen and the plus at the bottom left of the list."),
        ("Afbeelding", "Image"), ("Geheugenslots", "Memory slots"), ("RSS-ticker", "RSS ticker"), ("Klok", "Clock"), ("Tools", "Tools"),
        ("Scherminstellingen", "Screen settings"), ("Opstelling", "Layout"),
        ("Beeld omkeren (display hangt op de kop)", "Flip picture (display hangs upside down)"), ("Automatisch verbinden zolang dit display in de lijst staat", "Connect automatically as long as this display is in the list"),
        ("24-uurs klok", "24-hour clock"), ("Datum tonen", "Show date"), ("Hex-bytes, bijv. 05 00 07 01 01", "Hex bytes, e.g. 05 00 07 01 01"),
        ("Stilstaand beeld als GIF sturen", "Send still picture as GIF"), ("Kies een voorbeeld of een eigen plaatje.", "Choose an example or your own picture."), ("Uitsnede en beeldbereik kiezen...", "Choose crop and frame range..."),
        ("Uitsnede wissen", "Clear crop"), ("Ook opslaan in geheugenslot", "Also save in memory slot"), ("Hallo wereld!", "Hello world!"), ("Vet", "Bold"), ("Gladde letterranden", "Smooth letter edges"),
        ("Tekstkleur", "Text colour"), ("Achtergrond", "Background"), ("Na opslaan het slot meteen afspelen", "Play the slot right after saving"),
        ("Venstergrootte instellen mislukt: ", "Setting the window size failed: "),
        ("Scherm &toevoegen...", "Add &screen..."), ("&Groep toevoegen...", "&Add group..."), ("&Naam wijzigen", "&Rename"),
        ("Scherm &aan", "Screen &on"), ("Scherm &uit", "Screen &off"), ("Apparaat&informatie...", "Device &information..."), ("Displays en groepen", "Displays and groups"),
        ("Laatst gestuurd", "Last sent"), ("Zo ongeveer ziet de ticker eruit. Het display tekent en scrolt de tekst zelf, dus de echte weergave kan afwijken.",
            "This is roughly what the ticker looks like. The display draws and scrolls the text itself, so the real appearance may differ."),
        ("Voorbeeld van de ticker maken mislukt: ", "Making the ticker preview failed: "), ("Er is sinds het starten van PixelShow nog niets gestuurd.", "Nothing has been sent since PixelShow started."),
        ("Verbroken", "Disconnected"), ("In bereik, niet verbonden", "In range, not connected"), ("Niet in bereik", "Out of range"),
        ("Verbreken", "Disconnect"), ("Groep verbreken", "Disconnect group"), ("Groep verbinden", "Connect group"),
        ("Scherm: ", "Screen: "), (" (wachtwoord actief)", " (password active)"), ("Adres: ", "Address: "), ("Verbinding: ", "Connection: "), ("niet verbonden", "not connected"), ("Signaal: ", "Signal: "),
        (" bij zoeken", " while scanning"), ("Scherm: –", "Screen: –"), ("Verbinding: –", "Connection: –"), ("naam onbekend", "name unknown"),
        ("Het effect moet 0 tot en met 7 zijn.", "The effect must be 0 to 7."),
        ("Effect 3 en 4 laten dit type display hangen en zijn daarom uitgezet.", "Effects 3 and 4 make this type of display hang and are therefore switched off."),
        ("De snelheid moet 0 tot en met 100 zijn.", "The speed must be 0 to 100."), ("De regenboogstand moet 0 tot en met 9 zijn.", "The rainbow setting must be 0 to 9."),
        ("geen geluid", "no sound"),
        // Settings dialog.
        ("Instellingen", "Settings"),
        ("Stilstaande plaatjes als PNG maken met:", "Make still pictures as PNG with:"),
        ("Windows (GDI+)", "Windows (GDI+)"),
        ("Eigen schrijver (eenvoudig PNG)", "Own writer (simple PNG)"),
        ("Webbediening (API)", "Web control (API)"),
        ("Webbediening inschakelen (ingebouwde webpagina en API)", "Enable web control (built-in web page and API)"),
        ("Poort:", "Port:"),
        ("Ook bereikbaar vanaf andere apparaten in het netwerk", "Also reachable from other devices on the network"),
        ("Sleutel:", "Key:"),
        ("Nieuwe sleutel", "New key"),
        ("Webpagina openen", "Open web page"),
        ("Standaard is de webbediening alleen bereikbaar vanaf deze pc. Bij toegang vanaf het netwerk kan Windows ", "By default the web control is only reachable from this PC. With access from the network Windows may ask "),
        ("om toestemming van de firewall vragen. Elke aanroep van de API heeft de sleutel nodig.", "for permission from the firewall. Every call to the API needs the key."),
        ("Zet de webbediening aan en klik eerst op OK. Open daarna de pagina opnieuw.", "Switch on web control and click OK first. Then open the page again."),
        ("1 Poppetje", "1 Figure"), ("2 Zandloper", "2 Hourglass"), ("3 Kikker", "3 Frog"), ("4 Wekker", "4 Alarm clock"),
        ("5 Dino", "5 Dino"), ("6 Hoedje", "6 Hat"), ("7 Regenboogkader", "7 Rainbow frame"), ("8 Klokje", "8 Little clock"),
        // Video import.
        ("Het einde moet na het begin liggen.", "The end must be after the start."),
        ("ffmpeg kon niet gestart worden.", "ffmpeg could not be started."),
        ("ffmpeg meldde een fout: ", "ffmpeg reported an error: "),
        ("Er zijn geen beelden uit de video gekomen. Controleer begin en einde.", "No frames came out of the video. Check start and end."),
        ("Video", "Video"),
        ("Video importeren", "Import video"),
        ("Kiezen...", "Choose..."),
        ("Video kiezen", "Choose video"),
        ("Video|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.m4v;*.wmv;*.gif|Alle bestanden|*.*", "Video|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.m4v;*.wmv;*.gif|All files|*.*"),
        ("ffmpeg.exe kiezen", "Choose ffmpeg.exe"),
        ("Bestand:", "File:"),
        ("Van (seconden):", "From (seconds):"),
        ("Beelden per seconde:", "Frames per second:"),
        ("Er is ffmpeg nodig (gratis, ffmpeg.org). Laat het veld leeg als ffmpeg in het zoekpad staat of naast PixelShow. ", "ffmpeg is required (free, ffmpeg.org). Leave the field empty if ffmpeg is in the search path or next to PixelShow. "),
        ("Importeren", "Import"),
        ("Kies eerst een videobestand.", "First choose a video file."),
        ("ffmpeg is niet gevonden. Download ffmpeg (ffmpeg.org), en kies ffmpeg.exe hierboven.", "ffmpeg was not found. Download ffmpeg (ffmpeg.org) and choose ffmpeg.exe above."),
        ("Bezig met inlezen...", "Reading..."),
        ("Breedte (px):", "Width (px):"), ("Hoogte (px):", "Height (px):"), ("Hoogte 0 houdt de verhouding van de video aan.", "Height 0 keeps the aspect ratio of the video."),
        ("Er is ffmpeg nodig om de video te lezen. Stel het in bij Instellingen > Algemeen, onder \"ffmpeg (voor video importeren)\".",
            "ffmpeg is needed to read the video. Set it up in Settings > General, under \"ffmpeg (for importing video)\"."),
        ("ffmpeg staat niet in het gedownloade archief.", "ffmpeg is not in the downloaded archive."), ("Uitpakken mislukt: ", "Extracting failed: "),
        ("geen antwoord binnen 30 seconden.", "no answer within 30 seconds."),
        ("Menu", "Menu"), ("Instellingen...", "Settings..."), ("Afsluiten", "Exit"),
        ("Scherm toevoegen...", "Add screen..."), ("Groep toevoegen...", "Add group..."), ("Hernoemen", "Rename"),
        ("Beeld", "View"), ("Bluetooth-communicatie...", "Bluetooth communication..."),
        ("Help", "Help"), ("Apparaat", "Device"), ("Apparaatinformatie...", "Device information..."), ("Over PixelShow...", "About PixelShow..."),
        // Texts that are built in code.
        ("Helderheid", "Brightness"), ("onbekend", "unknown"), ("ingesteld", "set"), ("hoog:", "height:"),
        ("Elk display: ", "Each display: "), ("Groepsbeeld: ", "Group image: "),
        ("onbekend; PixelShow gaat uit van ", "unknown; PixelShow assumes "),
        ("geen antwoord; PixelShow gaat uit van ", "no reply; PixelShow assumes "),
        ("Verbonden. Pakketgrootte: ", "Connected. Packet size: "),
        ("Webbediening actief op ", "Web control active at "),
        (" · Bluetooth-naam: ", " · Bluetooth name: "),
        (" · adres ", " · address "),
        ("niet gevonden", "not found"),
        ("Begin:", "Start:"), ("Einde:", "End:"), ("Of zelf downloaden:", "Or download it yourself:"), ("ffmpeg downloaden", "Download ffmpeg"),
        ("ffmpeg is gedownload. Kies nu een video.", "ffmpeg has been downloaded. Now choose a video."),
        ("Downloaden mislukt: ", "Download failed: "),
        ("Video lezen mislukt: ", "Reading the video failed: "),
        ("Er is ffmpeg nodig om de video te lezen.", "ffmpeg is needed to read the video."),
        ("Downloaden: ", "Downloading: "), (" van ", " of "), ("Uitpakken...", "Extracting..."),
        ("Lengte van de video: ", "Length of the video: "), (" seconden. ", " seconds. "),
        ("Dat zijn ", "That is "), (" beelden; het maximum is ", " frames; the maximum is "), (". Kies een korter stuk of minder beelden per seconde.", ". Choose a shorter piece or fewer frames per second."),
        ("Dat worden ", "That will be "), (" beelden. Daarna kun je met 'Uitsnede en beeldbereik kiezen' het gewenste deel van het beeld bepalen.", " frames. Afterwards you can use 'Choose crop and frame range' to determine the part of the picture you want."),
        ("PixelShow downloadt nu ffmpeg (ongeveer 100 MB, een LGPL-versie van github.com/BtbN/FFmpeg-Builds) en zet het in uw gebruikersmap van PixelShow. Doorgaan?",
            "PixelShow will now download ffmpeg (about 100 MB, an LGPL build from github.com/BtbN/FFmpeg-Builds) and put it in your PixelShow user folder. Continue?"),
        ("ja", "yes"), ("nee", "no"),
        ("Equalizer", "Equalizer"), ("Hartje", "Heart"), ("Hartslag", "Heartbeat"), ("Kaleidoscoop", "Kaleidoscope"),
        ("Komeet", "Comet"), ("Matrix", "Matrix"), ("Ogen cartoon", "Cartoon eyes"), ("Ogen draak", "Dragon eyes"),
        ("Ogen duivel", "Devil eyes"), ("Ogen mens", "Human eyes"), ("Plasma", "Plasma"), ("Regenboog", "Rainbow"), ("Richting links", "Direction left"),
        ("Richting rechts", "Direction right"), ("Smiley", "Smiley"), ("Sterrenhemel", "Starry sky"), ("Stuiterbal", "Bouncing ball"),
        ("Testpatroon", "Test pattern"), ("Vuur", "Fire"), ("Vuurwerk", "Fireworks"), ("Zonsondergang", "Sunset"), ("Golf", "Wave"),
        ("Kerst: ho ho ho", "Christmas: Ho ho ho"), ("Kerst: kerstbomen", "Christmas: Christmas trees"), ("Kerst: lichtjes", "Christmas: lights"),
        ("Kerst: merry xmas", "Christmas: merry xmas"), ("Kerst: sneeuwpop", "Christmas: snowman"),
        ("Scrollende namen: ", "Scrolling names: "),
        ("Taal / Language:", "Language:"), ("Een andere taal gaat in na het opnieuw starten van PixelShow.", "A different language takes effect after PixelShow is restarted."),
        ("Verbonden", "Connected"),
        ("Bestand", "File"), ("Algemeen", "General"), ("Weergave en verzenden", "Display and sending"), ("Webserver", "Web server"),
        ("Updates", "Updates"), ("Opslag", "Storage"),
        ("ffmpeg (voor video importeren)", "ffmpeg (for importing video)"), ("Zoeken...", "Browse..."), ("Downloaden", "Download"), ("ffmpeg instellen...", "Set up ffmpeg..."),
        ("PixelShow zoekt ffmpeg eerst op het hier gekozen pad, dan naast het programma, dan in de map met gegevens van PixelShow en dan in PATH. Downloaden haalt een LGPL-versie (ongeveer 100 MB) van github.com/BtbN/FFmpeg-Builds en zet die in de map met gegevens.",
         "PixelShow looks for ffmpeg first at the path chosen here, then next to the program, then in the PixelShow data folder and then in PATH. Downloading fetches an LGPL build (about 100 MB) from github.com/BtbN/FFmpeg-Builds and puts it in the data folder."),
        ("PixelShow downloadt nu ffmpeg (ongeveer 100 MB, een LGPL-versie van github.com/BtbN/FFmpeg-Builds) en zet het in de map met gegevens van PixelShow. Doorgaan?",
         "PixelShow will now download ffmpeg (about 100 MB, an LGPL build from github.com/BtbN/FFmpeg-Builds) and put it in the PixelShow data folder. Continue?"),
        ("ffmpeg is gedownload.", "ffmpeg has been downloaded."),
        ("Windows (GDI+) is de standaard. Werkt een stilstaand plaatje niet goed op het display, probeer dan de eigen schrijver: die maakt een eenvoudiger PNG-bestand.",
         "Windows (GDI+) is the default. If a still picture does not show well on the display, try the own writer: it makes a simpler PNG file."),
        ("Met de webbediening kun je PixelShow vanuit een browser of een ander programma bedienen. Elke aanroep van de API heeft de sleutel nodig.\r\n\r\nStandaard is de webbediening alleen bereikbaar vanaf deze pc. Zet je het netwerkvinkje aan, dan kunnen ook andere apparaten in je netwerk erbij (bijvoorbeeld je telefoon). Windows vraagt dan om toestemming van de firewall; zonder die toestemming blijft de pagina buiten deze pc onbereikbaar. Wijzigingen gaan in na OK.",
         "The web control lets you operate PixelShow from a browser or another program. Every call to the API needs the key.\r\n\r\nBy default the web control can only be reached from this PC. If you tick the network option, other devices on your network (for example your phone) can reach it too. Windows then asks for permission from the firewall; without that permission the page stays unreachable from outside this PC. Changes take effect after OK."),
        ("Bij het opstarten controleren op een nieuwe versie", "Check for a new version at startup"),
        ("Ook zoeken naar bètaversies", "Also look for beta versions"),
        ("Ook zoeken naar alpha-versies (omvat bètaversies)", "Also look for alpha versions (includes beta versions)"),
        ("Alpha- en bètaversies zijn nog in ontwikkeling en kunnen fouten bevatten of niet goed werken. Gebruik ze alleen als je dat accepteert.",
         "Alpha and beta versions are still in development and may contain errors or not work properly. Only use them if you accept that."),
        ("Nu controleren", "Check now"),
        ("Je gebruikt PixelShow ", "You are using PixelShow "),
        ("Draagbare installatie: alles staat naast het programma.", "Portable installation: everything is next to the program."),
        ("Gewone installatie: alles staat in de gebruikersmap.", "Standard installation: everything is in the user folder."),
        ("Instellingenbestand:", "Settings file:"),
        ("Map openen", "Open folder"),
        ("Alle instellingen staan in dit ene bestand, settings.json. In dezelfde map staan ook de kopieën van de geheugenvakken, het logbestand en een zelf gedownloade ffmpeg.\r\n\r\nWil je PixelShow draagbaar gebruiken (bijvoorbeeld vanaf een usb-stick)? Zet dan een bestand met de naam settings.json naast PixelShow.exe, bijvoorbeeld een kopie van het bestand hierboven, en start PixelShow opnieuw. Alles blijft dan in de map van het programma.",
         "All settings are in this one file, settings.json. The same folder also holds the copies of the memory slots, the log file and an ffmpeg you downloaded yourself.\r\n\r\nDo you want to use PixelShow portably (for example from a USB stick)? Then put a file named settings.json next to PixelShow.exe, for example a copy of the file above, and restart PixelShow. Everything then stays in the program folder."),
        ("Geheugenvak-instellingen van de leden", "Memory slot settings of the members"),
        ("Een groep heeft zelf geen instellingen voor opslaan en terugschakelen: voor elk display gelden de eigen waarden van dat display (tabblad Geheugenslots van het display). Hieronder staat per lid wat nu is ingesteld.",
         "A group has no settings of its own for saving and switching back: each display uses its own values (Memory slots tab of the display). Below you see what is set for each member."),
        ("Klik op de naam van een display om naar zijn tabblad Geheugenslots te gaan en de waarden daar aan te passen.", "Click the name of a display to go to its Memory slots tab and change the values there."),
        ("Opslaan en terugschakelen (per display)", "Saving and switching back (per display)"),
        ("laatst verstuurde slot", "last sent slot"),
        ("eerste gekozen slot met kopie", "first chosen slot with a copy"),
        ("vast triggerslot", "fixed trigger slot"),
        ("alle slots met kopie opnieuw sturen", "resend all slots with a copy"),
        ("Terugschakelen: ", "Switch back: "),
        ("na opslaan afspelen: ", "play after saving: "),
        ("Er staan nog geen displays in deze groep.", "There are no displays in this group yet."),
        ("Controleren op updates...", "Check for updates..."),
        ("Controleren op updates", "Check for updates"),
        ("Bezig met zoeken naar een nieuwe versie...", "Looking for a new version..."),
        ("Downloaden...", "Downloading..."),
        ("Installatieprogramma wordt gestart...", "Starting the installer..."),
        ("Changelog", "Changelog"), ("Controleren", "Check"),
        ("De versie die je nu gebruikt is ", "The version you are using is "),
        ("De nieuwe versie is gedownload. Wil je het installatieprogramma nu starten? PixelShow wordt daarvoor afgesloten en na de installatie weer gestart.",
         "The new version has been downloaded. Do you want to start the installer now? PixelShow will close for this and start again after the installation."),
        ("Installatieprogramma starten", "Start the installer"),
        ("Het installatieprogramma is gedownload maar niet gestart. Je kunt het later zelf starten vanaf deze locatie (klik om de map te openen):",
         "The installer has been downloaded but not started. You can start it yourself later from this location (click to open the folder):"),
        ("Het installatieprogramma is niet gestart: ", "The installer was not started: "),
        ("Download", "Download"),
        ("Wil je het updatevenster openen?", "Do you want to open the update window?"), ("Update beschikbaar", "Update available"),
        ("Het installatieprogramma is niet gestart (geen toestemming gegeven).", "The installer was not started (permission was not given)."),
        ("Het antwoord van de website was een webpagina in plaats van een versiemelding.", "The reply from the website was a web page instead of a version message."),
        ("Het antwoord van de website is niet te lezen.", "The reply from the website cannot be read."),
        ("Het antwoord van de website bevat geen downloadlink.", "The reply from the website contains no download link."),
        ("Het antwoord van de website is te groot.", "The reply from the website is too large."),
        ("De website reageerde niet op tijd. Probeer het later opnieuw.", "The website did not respond in time. Please try again later."),
        ("De beveiligde verbinding met de website mislukte. Controleer de datum en tijd van deze pc.", "The secure connection to the website failed. Check the date and time of this PC."),
        ("Er is geen verbinding met de website. Controleer je internetverbinding.", "There is no connection to the website. Check your internet connection."),
        ("De updatepagina is op de website niet gevonden (404).", "The update page was not found on the website (404)."),
        ("De toegang tot de updatepagina is geweigerd (403).", "Access to the update page was refused (403)."),
        ("De downloadlink is ongeldig.", "The download link is invalid."),
        ("De downloadlink geeft een webpagina in plaats van een programma.", "The download link gives a web page instead of a program."),
        ("Het gedownloade bestand is geen programma. De download is verwijderd.", "The downloaded file is not a program. The download has been removed."),
        ("De download duurde te lang en is afgebroken.", "The download took too long and was stopped."),
    };
}
