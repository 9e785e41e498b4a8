using System.Drawing;
using System.Windows.Forms;

namespace PixelShow;

internal sealed partial class MainForm : Form, IDisplayController
{
    public MainForm(AppSettings settings)
    {
        _settings = settings;
        Text = "PixelShow";
        // Venster past binnen het werkgebied (zonder de taakbalk) en komt
        // gecentreerd (zie StartPosition).
        var wa = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
        // Each dimension is capped separately by the working area, so on a 1024×768 screen with a
        // 40-pixel taskbar the window starts at 1024×728.
        Size = new Size(Math.Min(1110, wa.Width), Math.Min(730, wa.Height));
        // De minimale grootte past ook op een klein scherm.
        MinimumSize = new Size(Math.Min(980, wa.Width - 40), Math.Min(680, wa.Height - 100));
        StartPosition = FormStartPosition.CenterScreen;
        // eigen pictogram, ook op de taakbalk
        Icon = AppIcon.Get();
        ShowInTaskbar = true;
        // This derives from the list's current font, so the list must already exist before
        // BuildLayout runs.
        _listBold = new Font(_list.Font, FontStyle.Bold); // actief scherm vet

        BuildMenu();
        BuildLayout();

        WireEvents();
        WireTickerEvents();
        WireScriptEvents();
        WireTextExtras();
        WireGroupEvents();
        WireBadgeEvents();

        // Every display context is added before LinkGroups, so the groups can resolve their member
        // displays.
        foreach (var ds in _settings.Displays) AddContext(ds);
        LinkGroups();

        // The scanner raises this off the UI thread, so SafeInvoke is used before any controls are
        // touched.
        _scanner.DeviceFound += (addr, name, rssi, services) =>
            SafeInvoke(() => OnDeviceFound(addr, name, rssi, services));
        _uiTimer.Tick += (_, _) => OnUiTick();
        _styleTimer.Tick += (_, _) => OnStyleTick();

        Load += (_, _) =>
        {
            // Sizing, the splitter and the preview height wait for Load, when the window has its
            // real size.
            ApplyStartSize();
            // Tabbladen en knoppen vertalen.
            Loc.Register(_pgImage, _pgText, _pgSlots, _pgTicker, _pgClock, _pgScore,
                         _pgMusic, _pgTools, _pgScreen, _pgSetup, _pgGroupCtl,
                         _pgBadgeMsgs, _pgBadgeSet);
            Loc.Attach(this);
            SetupSplitter(); // lijst: versleepbaar en onthoudt de breedte
            FixPreviewHeight();
            LoadDemos();
            // Demos load before the list is rebuilt, so the list includes them.
            RebuildList(_settings.SelectedId);
            ApplyApiSettings();
            StartAllFeedTimers();
            StartUpdateCheck(15); // op de achtergrond kijken of er een nieuwere versie is
            StartScan();
            _uiTimer.Start();
            _styleTimer.Start();
        };
        FormClosing += (_, _) =>
        {
            _uiTimer.Stop();
            _updateCts?.Cancel();
            _noticeTimer.Stop();
            StopAllFeedTimers();
            // De breedte van de lijst mee bewaren in de instellingen.
            if (_split != null) _settings.ListWidth = _split.SplitterDistance;
            SaveSettingsNow(); // niets kwijt bij afsluiten
            _rhythm?.Dispose();
            _scTimer.Stop(); _scTimer.Dispose();
            _styleTimer.Stop(); _styleTimer.Dispose();
            _api.Dispose();
            _scanner.Dispose();
            foreach (var c in _displays) c.Dispose();
            foreach (var fr in _groupScripts.Values) fr.Dispose();
            foreach (var fr in _groupRss.Values) fr.Dispose();
            _logForm?.Close();
            ImageTools.DisposeAll(_srcFrames);
            ImageTools.DisposeAll(_imgFrames);
            ImageTools.DisposeAll(_textFrames);
            ImageTools.DisposeAll(_slotPreviewFrames);
            foreach (var ls in _lastShown.Values) ImageTools.DisposeAll(ls.Frames);
            if (_tickerPreview != null) ImageTools.DisposeAll(_tickerPreview);
        };
    }
}
