/*
 * Holds the shared state of the main form's partial class: the display contexts and current
 * selection, the busy flags other parts read, the frame and delay lists behind the previews, the
 * connection gate, the timers and the page controls. Many controls get their numeric ranges and
 * defaults here, and several of those ranges match limits enforced elsewhere, such as the text
 * clamps in ApiTextOptions, the 1..DisplaySlots.Count slot numbers and the 1–10 sensitivity of
 * RhythmEngine. PreviewBox leaves the bitmaps it shows with the caller, so the frame lists here
 * are what holds them.
 */
using NAudio.CoreAudioApi;
using Timer = System.Windows.Forms.Timer;

namespace PixelShow;

// De velden van het hoofdscherm: toestand, timers en alle besturingselementen. Wat de bouwers
// alleen instellen, wordt hier al gemaakt; wat ze zelf maken (menu, stroken) krijgt pas daar een waarde.
internal sealed partial class MainForm
{
    // ---- toestand ----
    private readonly AppSettings _settings;
    /// <summary>
    /// Every display context the form knows. WaitForGroupMembersAsync polls this list every 500 ms
    /// for active-group members that should auto-connect but are not connected yet.
    /// </summary>
    private readonly List<DisplayContext> _displays = new();
    /// <summary>
    /// _selCtx is the context RunConnectAsync connects; it returns at once when this is null.
    /// SetBrightnessAsync also compares against it to decide whether the screen controls need
    /// reloading.
    /// </summary>
    private DisplayContext? _selCtx, _opCtx, _rhythmCtx;
    private GroupEntry? _selGroup;
    /// <summary>
    /// IsEditableGroup returns false while _sending is true. SetBrightnessAsync sets _updatingUi
    /// only around LoadScreenControls and clears it in a finally block, so it stays clear even if
    /// loading throws.
    /// </summary>
    private bool _updatingUi, _updatingList, _sending, _grpAdjusting, _busyKeepsTabs, _refreshingSlots;
    private bool _scLive, _scLoading, _rhythmBusy, _bdLoading;
    private readonly Dictionary<ulong, FoundDevice> _found = new();
    private readonly Dictionary<string, LastShown> _lastShown = new();
    /// <summary>
    /// Capped by MaxLogEntries: with 5000 entries as the limit, going above it drops the oldest
    /// 1000 at once rather than trimming one entry at a time.
    /// </summary>
    private readonly List<LogEntry> _logEntries = new();
    private LogForm? _logForm;
    /// <summary>
    /// Initial and maximum count of 1, so only one caller can hold the gate at a time; anyone else
    /// waits until the holder releases it.
    /// </summary>
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    /// <summary>
    /// Kept in a separate object so the readonly reference stays fixed while the Entry inside it
    /// changes with each connection attempt.
    /// </summary>
    private readonly ConnectGateOwner _connecting = new();
    private CancellationTokenSource? _updateCts;
    private UpdateAnswer? _pendingNotice;
    private (int, int) _lastTarget;
    private CropSettings? _crop;
    private string? _listSignature;
    /// <summary>Zet Hernoemen en Verwijderen in het menu Scherm aan of uit; BuildMenu geeft het een waarde.</summary>
    private Action? _screenMenuState;
    /// <summary>
    /// _clockPreviewMinute starts at -1, a value no minute of the hour can take, so it never
    /// matches a real minute at first.
    /// </summary>
    private int _signalTick, _rhythmFrames, _clockPreviewMinute = -1;
    private readonly ApiServer _api = new();
    private readonly BleLedClient _scanner = new();
    /// <summary>
    /// Stays null until music capture is first set up. RhythmEngine raises its Frame event on its
    /// capture thread, and the receiver has to move the values to the UI itself.
    /// </summary>
    private RhythmEngine? _rhythm;
    /// <summary>
    /// RhythmEngine.Devices fills lists like this one, with playback devices for loopback capture
    /// or capture devices for the microphone.
    /// </summary>
    private List<MMDevice> _musicDevices = new();
    /// <summary>
    /// One level per band, sized to RhythmEngine.BandCount (11). RhythmEngine reports each band as
    /// 0–255 and the volume as 0–100.
    /// </summary>
    private float[] _liveLevels = new float[RhythmEngine.BandCount];
    private float _liveVolume;
    /// <summary>
    /// _styleStart is taken once, in UTC, when the form is constructed.
    /// </summary>
    private DateTime _liveAt, _styleStart = DateTime.UtcNow;
    private TransportMode _transport;
    /// <summary>
    /// PreviewBox.SetFrames only keeps references to the bitmaps it is given, so the bitmaps in
    /// these lists must stay alive while a preview shows them and must be disposed here when they
    /// are replaced.
    /// </summary>
    private List<Bitmap> _srcFrames = new(), _imgFrames = new(), _textFrames = new(), _scFrames = new(),
        _slotPreviewFrames = new(), _styleFrames = new();
    private List<Bitmap>? _tickerPreview;
    /// <summary>
    /// Each delay list runs parallel to the frame list of the same name. PreviewBox falls back to
    /// 100 ms when a frame has no matching delay, and never waits less than 20 ms.
    /// </summary>
    private List<int> _srcDelays = new(), _imgDelays = new(), _textDelays = new(), _scDelays = new();
    private string _imgName = "";

    // ---- timers ----
    private readonly Timer _uiTimer = new() { Interval = 1000 };
    /// <summary>
    /// These are Windows Forms timers, so their Tick handlers run on the UI thread and can touch
    /// the controls directly.
    /// </summary>
    private readonly Timer _styleTimer = new() { Interval = 100 };
    private readonly Timer _noticeTimer = new() { Interval = 1000 };
    private readonly Timer _scTimer = new() { Interval = 600 };
    /// <summary>
    /// The three 300 ms debounce timers can be restarted on every change, so the work runs only
    /// once the input has been still for 300 ms.
    /// </summary>
    private readonly Timer _textDebounce = new() { Interval = 300 };
    private readonly Timer _brightnessDebounce = new() { Interval = 300 };
    private readonly Timer _gBrightDebounce = new() { Interval = 300 };

    // ---- indeling ----
    private MenuStrip _menu = null!;
    private ContextMenuStrip _listMenu = null!;
    /// <summary>
    /// IntegralHeight is false, so the list fills its docked area even when that height is not a
    /// whole multiple of the 46-pixel rows.
    /// </summary>
    private readonly SmoothListBox _list = new() { Dock = DockStyle.Fill, ItemHeight = 46, IntegralHeight = false };
    private readonly ToolStrip _listBar = new() { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
    private readonly ToolStripButton _btnAddDisplay = new() { ToolTipText = "Scherm toevoegen...", AccessibleName = "Scherm toevoegen..." };
    private readonly ToolStripButton _btnAddGroup = new() { ToolTipText = "Groep toevoegen...", AccessibleName = "Groep toevoegen..." };
    private readonly ToolStripButton _btnRemove = new() { ToolTipText = "Verwijderen", AccessibleName = "Verwijderen", Enabled = false };
    private readonly ToolStripButton _btnEdit = new() { ToolTipText = "Naam wijzigen", AccessibleName = "Naam wijzigen", Enabled = false };
    private Font? _listIconFont;
    private Font _listBold;
    private SplitContainer _split = null!;
    private readonly Panel _right = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Fills the right-hand side with centred grey text; the text points the user to the
    /// add-display button in the list toolbar.
    /// </summary>
    private readonly Label _placeholder = new()
    {
        Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = SystemColors.GrayText,
        Text = "Er staat nog geen display in de lijst.\r\nKlik links onder de lijst op het knopje met het scherm en het plusje.",
    };
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly TabPage _pgImage = new("Afbeelding"), _pgText = new("Tekst"), _pgSlots = new("Geheugenslots"),
        _pgTicker = new("RSS-ticker"), _pgClock = new("Klok"), _pgScore = new("Scorebord"), _pgMusic = new("Muziek"),
        _pgTools = new("Tools"), _pgScreen = new("Scherminstellingen"), _pgSetup = new("Opstelling"),
        _pgGroupCtl = new("Groep"), _pgBadgeMsgs = new("Berichten"), _pgBadgeSet = new("Badge-instellingen");
    private readonly Label _title = new() { AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Bottom };
    private readonly Label _subTitle = new() { AutoSize = true, Anchor = AnchorStyles.Left | AnchorStyles.Top, ForeColor = SystemColors.GrayText };
    private readonly Button _connectBtn = new() { Text = "Verbinden", AutoSize = true, Anchor = AnchorStyles.Right };
    private FlowLayoutPanel _previewHost = null!;
    private readonly StatusStrip _strip = new();
    /// <summary>
    /// Spring makes this label take all status-strip width the other labels leave over.
    /// RunConnectAsync puts an exception message here when connecting fails.
    /// </summary>
    private readonly ToolStripStatusLabel _status = new() { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ToolStripStatusLabel _stripType = new(), _stripMac = new(), _stripLink = new(), _stripSignal = new();
    /// <summary>
    /// Starts hidden and is 140 pixels wide.
    /// </summary>
    private readonly ToolStripProgressBar _progress = new() { Width = 140, Visible = false };
    private GroupBox _stripImg = null!, _stripTxt = null!, _stripScore = null!, _stripStyle = null!, _stripLast = null!, _stripBadge = null!;
    private readonly PreviewBox _imgPreview = new(), _textPreview = new(), _lastPreview = new(), _stylePreview = new(),
        _slotPreview = new(), _scPreview = new(), _bdPreview = new();
    private readonly Label _imgInfo = new() { AutoSize = true, Text = "Kies een voorbeeld of een eigen plaatje." },
        _textInfo = new() { AutoSize = true }, _lastInfo = new() { AutoSize = true, MaximumSize = new Size(620, 0) },
        _styleInfo = new() { AutoSize = true, MaximumSize = new Size(620, 0) }, _bdInfo = new() { AutoSize = true, MaximumSize = new Size(620, 0) };

    // ---- afbeelding ----
    private readonly ComboBox _demoBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly ComboBox _fitBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly CheckBox _smoothImg = new() { Text = "Vloeiend schalen", AutoSize = true };
    private readonly CheckBox _imgSaveChk = new() { Text = "Ook opslaan in geheugenslot", AutoSize = true };
    private readonly CheckBox _stillAsGif = new() { Text = "Stilstaand beeld als GIF sturen", AutoSize = true };
    private readonly Button _imgSend = new() { Text = "Naar display sturen", AutoSize = true, Enabled = false };
    private readonly Button _cropBtn = new() { Text = "Uitsnede en beeldbereik kiezen...", AutoSize = true };
    private readonly Button _cropReset = new() { Text = "Uitsnede wissen", AutoSize = true, Enabled = false };
    private readonly Label _imgSlotLbl = new() { Text = "in slot", AutoSize = true, Margin = new Padding(0, 7, 0, 0) };
    /// <summary>
    /// Slot numbers in the control run from 1 to DisplaySlots.Count. When the image is not being
    /// saved, ShowImageAsync passes slot 0 instead of this value, and the image then goes straight
    /// to the display.
    /// </summary>
    private readonly NumericUpDown _imgSlotNum = new() { Minimum = 1, Maximum = DisplaySlots.Count, Value = 1, Width = 45 };

    // ---- tekst ----
    private readonly TextBox _textBox = new() { Text = "Hallo wereld!", Width = 420 };
    private readonly TextBox _text2Box = new() { Width = 260, Enabled = false };
    private readonly ComboBox _fontBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly ComboBox _align1 = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90, Enabled = false };
    private readonly ComboBox _align2 = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90, Enabled = false };
    private readonly ComboBox _nativeAnim = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180, Enabled = false };
    /// <summary>
    /// The size range 4..200 equals the range ApiTextOptions clamps web text requests to, so the
    /// tab and the web API accept the same sizes.
    /// </summary>
    private readonly NumericUpDown _sizeNum = new() { Minimum = 4, Maximum = 200, Value = 12, Width = 55 };
    /// <summary>
    /// The vertical offset runs from -32 to 32 pixels, starting at 0.
    /// </summary>
    private readonly NumericUpDown _offsetNum = new() { Minimum = -32, Maximum = 32, Value = 0, Width = 55 };
    /// <summary>
    /// Steps of 1..16 pixels and delays of 20..1000 ms match the clamps in ApiTextOptions. For
    /// example, a web request with step 40 becomes 16, and one with delay 5 becomes 20.
    /// </summary>
    private readonly NumericUpDown _stepNum = new() { Minimum = 1, Maximum = 16, Value = 1, Width = 50 };
    private readonly NumericUpDown _speedNum = new() { Minimum = 20, Maximum = 1000, Increment = 10, Value = 50, Width = 65 };
    /// <summary>
    /// The native speed (0–100) and rainbow (0–9) controls start disabled, as do the other
    /// native-text controls.
    /// </summary>
    private readonly NumericUpDown _nativeSpeed = new() { Minimum = 0, Maximum = 100, Value = 80, Width = 55, Enabled = false };
    private readonly NumericUpDown _nativeRainbow = new() { Minimum = 0, Maximum = 9, Value = 0, Width = 45, Enabled = false };
    /// <summary>
    /// Works like _imgSlotNum: a value from 1 to DisplaySlots.Count, starting at slot 1.
    /// </summary>
    private readonly NumericUpDown _textSlotNum = new() { Minimum = 1, Maximum = DisplaySlots.Count, Value = 1, Width = 45 };
    private readonly CheckBox _boldChk = new() { Text = "Vet", AutoSize = true };
    private readonly CheckBox _smoothText = new() { Text = "Gladde letterranden", AutoSize = true };
    private readonly CheckBox _scrollChk = new() { Text = "Scrollen", AutoSize = true, Checked = true };
    private readonly CheckBox _scroll2 = new() { Text = "Scrollen", AutoSize = true, Enabled = false };
    private readonly CheckBox _twoLines = new() { Text = "Twee regels", AutoSize = true };
    private readonly CheckBox _nativeChk = new() { Text = "Door het display laten weergeven (eigen tekstopdracht)", AutoSize = true };
    private readonly CheckBox _textSaveChk = new() { Text = "Ook opslaan in geheugenslot", AutoSize = true };
    /// <summary>
    /// UseVisualStyleBackColor is false so the button faces actually show the chosen colours; they
    /// start as white text on black.
    /// </summary>
    private readonly Button _foreBtn = new() { Text = "Tekstkleur", AutoSize = true, UseVisualStyleBackColor = false, BackColor = Color.White, ForeColor = Color.Black };
    private readonly Button _backBtn = new() { Text = "Achtergrond", AutoSize = true, UseVisualStyleBackColor = false, BackColor = Color.Black, ForeColor = Color.White };
    private readonly Button _textSend = new() { Text = "Naar display sturen", AutoSize = true, Enabled = false };
    private readonly Label _textSlotLbl = new() { Text = "in slot", AutoSize = true, Margin = new Padding(0, 7, 0, 0) };

    // ---- geheugenslots ----
    private readonly ListView _slotList = new()
    {
        View = View.Details, FullRowSelect = true, HideSelection = false, Width = 600, Height = 130,
    };
    private readonly List<Button> _slotButtons = new();
    private readonly ComboBox _switchBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    /// <summary>
    /// Limited to the same 1..DisplaySlots.Count slot range as the other slot pickers.
    /// </summary>
    private readonly NumericUpDown _triggerNum = new() { Minimum = 1, Maximum = DisplaySlots.Count, Value = 1, Width = 45 };
    private readonly CheckBox _playAfterSave = new() { Text = "Na opslaan het slot meteen afspelen", AutoSize = true };

    // ---- klok en muziek ----
    private readonly NumericUpDown _clockStyle = new() { Minimum = 1, Maximum = ClockStyles.Count, Value = 1, Width = 45 };
    /// <summary>
    /// The clock style picker above runs from 1 to ClockStyles.Count.
    /// </summary>
    private readonly CheckBox _clock24 = new() { Text = "24-uurs klok", AutoSize = true };
    private readonly CheckBox _clockDate = new() { Text = "Datum tonen", AutoSize = true };
    private readonly List<StyleTile> _clockTiles = new(), _rhythmTiles = new();
    private readonly ComboBox _musicStyle = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
    private readonly ComboBox _musicSource = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly ComboBox _musicDevice = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
    /// <summary>
    /// Uses the same 1–10 scale as RhythmEngine.Sensitivity, whose gain is value / 5. The default
    /// of 5 gives gain 1.0, and 10 doubles the amplitude before it is turned into decibels.
    /// </summary>
    private readonly TrackBar _musicSens = new() { Minimum = 1, Maximum = 10, Value = 5, Width = 200, TickStyle = TickStyle.None };
    /// <summary>
    /// The 0–100 range matches the volume RhythmEngine reports: -50 dB of amplified RMS or less
    /// maps to 0, and full scale maps to 100.
    /// </summary>
    private readonly ProgressBar _musicLevel = new() { Minimum = 0, Maximum = 100, Width = 200, Height = 14 };
    private readonly Label _musicState = new() { AutoSize = true, Text = "Gestopt.", Margin = new Padding(8, 7, 0, 0) };
    /// <summary>
    /// These buttons are not created here and stay null until the music page creates them.
    /// </summary>
    private Button? _musicStart, _musicStop;

    // ---- scorebord ----
    private readonly NumericUpDown _scA = new() { Minimum = 0, Maximum = 999, Width = 60 };
    /// <summary>
    /// Both scores are limited to 0..999.
    /// </summary>
    private readonly NumericUpDown _scB = new() { Minimum = 0, Maximum = 999, Width = 60 };
    private readonly TextBox _scNameA = new() { Width = 160 }, _scNameB = new() { Width = 160 }, _scSep = new() { Width = 40 };
    private readonly CheckBox _scShowNames = new() { Text = "Teamnamen tonen", AutoSize = true };
    private readonly CheckBox _scOneLine = new() { Text = "Namen achter elkaar op één regel (alleen bij één display)", AutoSize = true };
    private readonly CheckBox _scAuto = new() { Text = "Wijzigingen meteen naar het display sturen", AutoSize = true };
    private readonly ComboBox _scPos = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    private readonly ComboBox _scLong = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private Button _scColA = null!, _scColB = null!, _scNameColA = null!, _scNameColB = null!, _scSepCol = null!, _scSend = null!;
    private Label _scSepLbl = null!;
    private readonly Label _scInfo = new() { AutoSize = true, MaximumSize = new Size(620, 0) };

    // ---- scherm en tools ----
    private readonly TextBox _rawHex = new() { Width = 300, PlaceholderText = "Hex-bytes, bijv. 05 00 07 01 01" };
    /// <summary>
    /// The 0–100 range matches the percent that SetBrightnessAsync stores in the entry and sends to
    /// the display.
    /// </summary>
    private readonly TrackBar _brightness = new() { Minimum = 0, Maximum = 100, TickFrequency = 10, Width = 240 };
    private readonly Label _brightnessValue = new() { AutoSize = true, Margin = new Padding(6, 7, 0, 0) };
    private readonly Label _screenName = new() { AutoSize = true, Margin = new Padding(0, 7, 8, 0) };
    private readonly Label _devNameLabel = new() { AutoSize = true }, _addrLabel = new() { AutoSize = true };
    private readonly CheckBox _upsideDown = new() { Text = "Beeld omkeren (display hangt op de kop)", AutoSize = true };
    private readonly CheckBox _autoConnChk = new() { Text = "Automatisch verbinden zolang dit display in de lijst staat", AutoSize = true };
    private GroupBox _cardView = null!;

    // ---- groepen ----
    private readonly NumericUpDown _grpCols = new() { Minimum = 1, Maximum = 4, Value = 2, Width = 45 };
    /// <summary>
    /// Columns and rows each run from 1 to 4, so a grid has at most 16 cells; the default is 2
    /// columns by 1 row.
    /// </summary>
    private readonly NumericUpDown _grpRows = new() { Minimum = 1, Maximum = 4, Value = 1, Width = 45 };
    private readonly NumericUpDown _grpGapX = new() { Minimum = 0, Maximum = 60, Width = 50 };
    private readonly NumericUpDown _grpGapY = new() { Minimum = 0, Maximum = 30, Width = 50 };
    /// <summary>
    /// The group's slot defaults to 4 and is limited to the 1..DisplaySlots.Count range like the
    /// other slot pickers.
    /// </summary>
    private readonly NumericUpDown _grpSlot = new() { Minimum = 1, Maximum = DisplaySlots.Count, Value = 4, Width = 45 };
    private readonly CheckBox _grpAuto = new() { Text = "Automatisch verbinden zolang deze groep in de lijst staat", AutoSize = true };
    private readonly CheckBox _grpMirror = new() { Text = "Elk display toont hetzelfde (geen groot beeld)", AutoSize = true };
    private readonly Button _grpIdentify = new() { Text = "Displays identificeren", AutoSize = true };
    private readonly Button _grpReplay = new() { Text = "Opnieuw afspelen", AutoSize = true };
    private readonly Label _grpInfo = new() { AutoSize = true, MaximumSize = new Size(600, 0) };
    private readonly FlowLayoutPanel _grpMembers = new()
    {
        AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false,
    };
    private readonly FlowLayoutPanel _grpMemFlow = new()
    {
        AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false,
    };
    private readonly List<GroupRowUi> _grpUi = new();
    /// <summary>
    /// The track bar starts at 50 and its label starts as "50 %", so both show the same value
    /// before either is first updated.
    /// </summary>
    private readonly TrackBar _gBright = new() { Minimum = 0, Maximum = 100, TickFrequency = 10, Width = 240, Value = 50 };
    private readonly Label _gBrightValue = new() { AutoSize = true, Text = "50 %", Margin = new Padding(6, 7, 0, 0) };

    /// <summary>Wie de verbindingswachtrij (_connectGate) nu heeft: het scherm dat aan het verbinden is.</summary>
    private sealed class ConnectGateOwner
    {
        /// <summary>
        /// Holds the entry of the screen that currently owns the connection gate.
        /// </summary>
        public DisplayEntry? Entry { get; set; }
    }
}
