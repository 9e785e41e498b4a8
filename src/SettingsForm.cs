/*
 * Shows a five-tab settings dialog on top of one AppSettings instance. Most controls are filled
 * from the settings when the form is built. Their values are written back and saved only in the OK
 * handler, so Cancel leaves them unchanged. The ffmpeg path is the exception: choosing or
 * downloading it saves at once. A download runs asynchronously under a cancellation source, and
 * closing the form cancels it. After OK, UpdateChannelsChanged tells the caller whether the beta
 * or alpha choice changed.
 */
using System.Diagnostics;

namespace PixelShow;

/// <summary>Instellingenvenster met tabbladen: algemeen, weergave, webserver, updates en opslag.</summary>
public sealed class SettingsForm : Form
{
    /// <summary>
    /// This is the caller's instance when one is passed in, so OK changes it in place as well as on
    /// disk.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Stays null until the first download starts, and each download replaces it. The
    /// null-conditional in FormClosing covers the case where no download ever ran.
    /// </summary>
    private CancellationTokenSource? _ffmpegCts;

    /// <summary>
    /// These indexes follow the order of the AddRange call on the tab pages. The constructor's
    /// startTab parameter expects one of them.
    /// </summary>
    public const int TabGeneral = 0;
    public const int TabView = 1;
    public const int TabWeb = 2;
    public const int TabUpdates = 3;
    public const int TabStorage = 4;

    /// <summary>
    /// Loads the settings from disk and opens on the general tab.
    /// </summary>
    public SettingsForm() : this(AppSettings.Load(), TabGeneral) { }

    /// <summary>Of de keuze voor bèta- of alphaversies bij OK is gewijzigd.</summary>
    internal bool UpdateChannelsChanged { get; private set; }

    internal SettingsForm(AppSettings settings, int startTab = 0)
    {
        _settings = settings;
        Ui.Dialog(this, "Instellingen", 620, 486);

        var tabs = new TabControl { Location = new Point(8, 8), Size = new Size(604, 428) };
        var generalTab = new TabPage("Algemeen");
        var viewTab = new TabPage("Weergave en verzenden");
        var webTab = new TabPage("Webserver");
        var updatesTab = new TabPage("Updates");
        var storageTab = new TabPage("Opslag");
        tabs.TabPages.AddRange(new[] { generalTab, viewTab, webTab, updatesTab, storageTab });

        // Taal: een andere keuze gaat pas in na een herstart.
        var langLabel = new Label { Text = "Taal / Language:", AutoSize = true, Location = new Point(12, 20) };
        var langBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230, Location = new Point(190, 16) };
        langBox.Items.AddRange(["Windows", "Nederlands", "English"]);
        // "nl" and "en" select their own entries. Any other stored value, including an empty one,
        // shows as Windows. OK maps that index back to an empty string.
        langBox.SelectedIndex = _settings.Language switch { "nl" => 1, "en" => 2, _ => 0 };

        var langNote = new Label
        {
            Text = "Een andere taal gaat in na het opnieuw starten van PixelShow.",
            AutoSize = false, Size = new Size(570, 20), Location = new Point(12, 46), ForeColor = SystemColors.GrayText
        };

        var ffGroup = new GroupBox { Text = "ffmpeg (voor video importeren)", Location = new Point(10, 82), Size = new Size(576, 170) };
        var ffState = new TextBox { ReadOnly = true, Location = new Point(12, 26), Width = 548 };
        var ffPick = new Button { Text = "Zoeken...", AutoSize = false, Size = new Size(110, 28), Location = new Point(12, 60) };
        var ffDownload = new Button { Text = "Downloaden", AutoSize = false, Size = new Size(110, 28), Location = new Point(130, 60) };
        var ffLink = new LinkLabel { Text = "ffmpeg.org", AutoSize = true, Location = new Point(256, 66) };
        var ffInfo = new Label
        {
            AutoSize = false, Size = new Size(548, 76), Location = new Point(12, 94)
        };
        ffGroup.Controls.AddRange(new Control[] { ffState, ffPick, ffDownload, ffLink, ffInfo });
        generalTab.Controls.AddRange(new Control[] { langLabel, langBox, langNote, ffGroup });

        // Called once at the end of construction and again after every path change, download or
        // cancel. It also rewrites ffInfo, which replaces any progress or error text. The Download
        // button shows only while no ffmpeg is found. SelectionStart 0 puts the caret at the start
        // of the path.
        void RefreshFfmpeg()
        {
            var found = VideoImporter.FindFfmpeg(_settings.FfmpegPath);
            ffState.Text = found ?? Loc.T("niet gevonden");
            ffState.SelectionStart = 0;
            ffDownload.Visible = found is null;
            ffInfo.Text = Loc.T("PixelShow zoekt ffmpeg eerst op het hier gekozen pad, dan naast het programma, dan in de map met gegevens van PixelShow en dan in PATH. Downloaden haalt een LGPL-versie (ongeveer 100 MB) van github.com/BtbN/FFmpeg-Builds en zet die in de map met gegevens.");
        }

        // Zoeken: kiezen waar een al aanwezige ffmpeg staat, zonder downloaden.
        ffPick.Click += (_, _) =>
        {
            using var dlg = new OpenFileDialog
            {
                Title = Loc.T("ffmpeg.exe kiezen"),
                Filter = "ffmpeg.exe|ffmpeg.exe|*.exe|*.exe"
            };
            // With no saved path, the dialog starts in the folder of whatever ffmpeg FindFfmpeg
            // finds on its own. If that fails, or the folder does not exist, the dialog keeps its
            // default folder.
            var start = string.IsNullOrWhiteSpace(_settings.FfmpegPath)
                ? VideoImporter.FindFfmpeg("") : _settings.FfmpegPath;
            try
            {
                var folder = string.IsNullOrWhiteSpace(start) ? null : Path.GetDirectoryName(start);
                if (folder is not null && Directory.Exists(folder)) dlg.InitialDirectory = folder;
            }
            catch { }
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // The path is saved right away. Pressing Cancel on the settings dialog does not undo
            // it.
            _settings.FfmpegPath = dlg.FileName;
            _settings.Save();
            RefreshFfmpeg();
        };

        ffDownload.Click += async (_, _) =>
        {
            if (MessageBox.Show(this, Loc.T("PixelShow downloadt nu ffmpeg (ongeveer 100 MB, een LGPL-versie van github.com/BtbN/FFmpeg-Builds) en zet het in de map met gegevens van PixelShow. Doorgaan?"),
                "PixelShow", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Both buttons stay disabled until the finally block, so a second download or a manual
            // pick cannot start during the download.
            ffDownload.Enabled = ffPick.Enabled = false;
            _ffmpegCts = new CancellationTokenSource();
            try
            {
                // Each progress message is translated and shown in ffInfo. The returned path is
                // stored only if the download completes.
                var exe = await VideoImporter.DownloadAsync(t => ffInfo.Text = Loc.T(t), _ffmpegCts.Token);
                _settings.FfmpegPath = exe;
                _settings.Save();
                RefreshFfmpeg();
                ffInfo.Text = Loc.T("ffmpeg is gedownload.");
            }
            catch (OperationCanceledException)
            {
                // After a cancel, refreshing restores the normal explanation and the Download
                // button.
                RefreshFfmpeg();
            }
            catch (Exception ex)
            {
                // The failure text stays visible. The path and settings are not changed.
                ffInfo.Text = Loc.T("Downloaden mislukt: ") + ex.Message;
            }
            finally
            {
                // The form may already be disposed when the await resumes, for example after
                // closing cancelled the download, so the buttons are touched only if it still
                // exists.
                if (!IsDisposed) ffDownload.Enabled = ffPick.Enabled = true;
            }
        };
        ffLink.LinkClicked += (_, _) => OpenUrl("https://ffmpeg.org/download.html");
        // Closing the form, by any route, cancels a running download.
        FormClosing += (_, _) => _ffmpegCts?.Cancel();
        RefreshFfmpeg();

        var pngLabel = new Label { Text = "Stilstaande plaatjes als PNG maken met:", AutoSize = true, Location = new Point(12, 20) };
        var pngBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230, Location = new Point(300, 16) };
        pngBox.Items.AddRange(Loc.Many("Windows (GDI+)", "Eigen schrijver (eenvoudig PNG)"));
        // A stored value outside 0 to 1 is shown as the nearest valid choice. OK then writes the
        // selected index back.
        pngBox.SelectedIndex = Math.Clamp(_settings.PngMode, 0, 1);
        var pngNote = new Label
        {
            AutoSize = false,
            Size = new Size(570, 60),
            Location = new Point(12, 54),
            ForeColor = SystemColors.GrayText,
            Text = "Windows (GDI+) is de standaard. Werkt een stilstaand plaatje niet goed op het display, probeer dan de eigen schrijver: die maakt een eenvoudiger PNG-bestand."
        };
        viewTab.Controls.AddRange(new Control[] { pngLabel, pngBox, pngNote });

        var apiOn = new CheckBox
        {
            Text = "Webbediening inschakelen (ingebouwde webpagina en API)", AutoSize = true,
            Checked = _settings.ApiEnabled, Location = new Point(12, 18)
        };
        var portLabel = new Label { Text = "Poort:", AutoSize = true, Location = new Point(12, 54) };
        var port = new NumericUpDown
        {
            Minimum = 1024, Maximum = 65535, Value = Math.Clamp(_settings.ApiPort, 1024, 65535),
            Width = 80, Location = new Point(70, 50)
        };
        var network = new CheckBox
        {
            Text = "Ook bereikbaar vanaf andere apparaten in het netwerk", AutoSize = true,
            Checked = _settings.ApiNetwork, Location = new Point(12, 84)
        };
        var keyLabel = new Label { Text = "Sleutel:", AutoSize = true, Location = new Point(12, 120) };
        // Read-only, so the key changes only through the New key button.
        var keyBox = new TextBox { Text = _settings.ApiKey, Width = 230, Location = new Point(70, 116), ReadOnly = true };
        var copyBtn = new Button { Text = "Kopiëren", AutoSize = false, Size = new Size(92, 28), Location = new Point(312, 114) };
        var regenBtn = new Button { Text = "Nieuwe sleutel", AutoSize = false, Size = new Size(110, 28), Location = new Point(410, 114) };
        var openLink = new LinkLabel { Text = "Webpagina openen", AutoSize = true, Location = new Point(12, 154) };
        var webNote = new Label
        {
            AutoSize = false,
            Size = new Size(570, 150),
            Location = new Point(12, 184),
            ForeColor = SystemColors.GrayText,
            Text = "Met de webbediening kun je PixelShow vanuit een browser of een ander programma bedienen. " +
                   "Elke aanroep van de API heeft de sleutel nodig.\r\n\r\n" +
                   "Standaard is de webbediening alleen bereikbaar vanaf deze pc. Zet je het netwerkvinkje aan, dan kunnen " +
                   "ook andere apparaten in je netwerk erbij (bijvoorbeeld je telefoon). Windows vraagt dan om toestemming " +
                   "van de firewall; zonder die toestemming blijft de pagina buiten deze pc onbereikbaar. " +
                   "Wijzigingen gaan in na OK."
        };
        webTab.Controls.AddRange(new Control[] { apiOn, portLabel, port, network, keyLabel, keyBox, copyBtn, regenBtn, openLink, webNote });
        // A clipboard failure is ignored, and the key simply is not copied.
        copyBtn.Click += (_, _) => { try { Clipboard.SetText(keyBox.Text); } catch { } };
        // The new key lives only in the text box until OK saves it. Cancel keeps the old key.
        regenBtn.Click += (_, _) => keyBox.Text = AppSettings.NewApiKey();
        openLink.LinkClicked += (_, _) =>
        {
            // This reads the saved settings, not the checkbox, port or key box. Unsaved changes
            // therefore do not affect the link, which always points at localhost on the last saved
            // port and key.
            if (!_settings.ApiEnabled) MessageBox.Show(this,
                Loc.T("Zet de webbediening aan en klik eerst op OK. Open daarna de pagina opnieuw."),
                "PixelShow", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else OpenUrl($"http://localhost:{_settings.ApiPort}/#key={_settings.ApiKey}");
        };

        var upStart = new CheckBox { Text = "Bij het opstarten controleren op een nieuwe versie", AutoSize = true, Checked = _settings.UpdateCheckOnStartup, Location = new Point(12, 18) };
        // Beta starts checked when either flag is set, because alpha includes beta.
        var upBeta = new CheckBox { Text = "Ook zoeken naar bètaversies", AutoSize = true, Checked = _settings.UpdateBeta || _settings.UpdateAlpha, Location = new Point(12, 52) };
        var upAlpha = new CheckBox { Text = "Ook zoeken naar alpha-versies (omvat bètaversies)", AutoSize = true, Checked = _settings.UpdateAlpha, Location = new Point(12, 82) };
        var upWarn = new Label { AutoSize = false, Size = new Size(570, 50), Location = new Point(12, 114), ForeColor = Color.Firebrick,
            Text = "Alpha- en bètaversies zijn nog in ontwikkeling en kunnen fouten bevatten of niet goed werken. Gebruik ze alleen als je dat accepteert." };
        var upCheck = new Button { Text = "Nu controleren", AutoSize = false, Size = new Size(130, 28), Location = new Point(12, 176) };
        var upCur = new Label { AutoSize = true, Location = new Point(12, 222), Text = Loc.T("Je gebruikt PixelShow ") + AppInfo.VersionDisplay + "." };
        updatesTab.Controls.AddRange(new Control[] { upStart, upBeta, upAlpha, upWarn, upCheck, upCur });

        // Alpha omvat bèta: bèta kan niet uit zolang alpha aan staat.
        void UpRefresh() => upWarn.Visible = upBeta.Checked || upAlpha.Checked;
        // Checking alpha forces beta on.
        upAlpha.CheckedChanged += (_, _) => { if (upAlpha.Checked) upBeta.Checked = true; UpRefresh(); };
        // Unchecking beta while alpha is on checks it again. That raises this event once more, and
        // the second pass changes nothing.
        upBeta.CheckedChanged += (_, _) => { if (!upBeta.Checked && upAlpha.Checked) upBeta.Checked = true; UpRefresh(); };
        UpRefresh();

        upCheck.Click += (_, _) =>
        {
            // Een aparte kandidaten-set, zodat "Nu controleren" op het tabblad Updates geen
            // wijziging klaarlegt die je per ongeluk met OK overneemt.
            var tmp = new AppSettings
            {
                UpdateBeta = upBeta.Checked,
                UpdateAlpha = upAlpha.Checked
            };
            // The temporary settings carry only the two channel flags. All other properties keep
            // their defaults.
            using var f = new UpdateForm(tmp, null, null);
            f.ShowDialog(this);
        };

        var sysLabel = new Label
        {
            AutoSize = true, Location = new Point(12, 20),
            Text = AppPaths.IsPortable ? "Draagbare installatie: alles staat naast het programma." : "Gewone installatie: alles staat in de gebruikersmap."
        };
        var fileLabel = new Label { Text = "Instellingenbestand:", AutoSize = true, Location = new Point(12, 54) };
        var fileBox = new TextBox { ReadOnly = true, Location = new Point(12, 76), Width = 570, Text = AppPaths.SettingsPath };
        var openBtn = new Button { Text = "Map openen", AutoSize = false, Size = new Size(120, 28), Location = new Point(12, 110) };
        var storNote = new Label
        {
            AutoSize = false,
            Size = new Size(570, 190),
            Location = new Point(12, 152),
            ForeColor = SystemColors.GrayText,
            Text = "Alle instellingen staan in dit ene bestand, settings.json. In dezelfde map staan ook de kopieën van de geheugenvakken, het logbestand en een zelf gedownloade ffmpeg.\r\n\r\n" +
                   "Wil je PixelShow draagbaar gebruiken (bijvoorbeeld vanaf een usb-stick)? Zet dan een bestand met de naam settings.json " +
                   "naast PixelShow.exe, bijvoorbeeld een kopie van het bestand hierboven, en start PixelShow opnieuw. " +
                   "Alles blijft dan in de map van het programma."
        };
        storageTab.Controls.AddRange(new Control[] { sysLabel, fileLabel, fileBox, openBtn, storNote });
        openBtn.Click += (_, _) =>
        {
            // The data folder is created first, so Explorer always opens an existing folder. Any
            // failure is ignored.
            try { Directory.CreateDirectory(AppPaths.DataDir); Process.Start(new ProcessStartInfo("explorer.exe", "\"" + AppPaths.DataDir + "\"") { UseShellExecute = true }); } catch { }
        };

        var ok = Ui.DlgBtn("OK", DialogResult.OK, 412, 448);
        var cancel = Ui.DlgBtn("Annuleren", DialogResult.Cancel, 516, 448);
        AcceptButton = ok; CancelButton = cancel;
        // The button's DialogResult closes the dialog, and this handler copies every control back
        // into the settings first. Nothing here runs on Cancel.
        ok.Click += (_, _) =>
        {
            _settings.ApiEnabled = apiOn.Checked;
            _settings.ApiPort = (int)port.Value;
            _settings.ApiNetwork = network.Checked;
            _settings.ApiKey = keyBox.Text;
            _settings.PngMode = pngBox.SelectedIndex;
            // This comparison must run before the flags are overwritten below. Example: both flags
            // were off and the user checks alpha, which auto-checks beta. Both now differ, so the
            // result is true.
            UpdateChannelsChanged = _settings.UpdateBeta != upBeta.Checked || _settings.UpdateAlpha != upAlpha.Checked;
            _settings.UpdateCheckOnStartup = upStart.Checked;
            _settings.UpdateBeta = upBeta.Checked;
            _settings.UpdateAlpha = upAlpha.Checked;
            // Index 0, Windows, is stored as an empty string, and the constructor reads that back
            // as index 0.
            var language = langBox.SelectedIndex switch { 1 => "nl", 2 => "en", _ => "" };
            // The old language is compared before assignment, so the restart notice appears only
            // for a real change.
            var languageChanged = language != _settings.Language;
            _settings.Language = language;
            // One save writes every tab's values together.
            _settings.Save();
            if (languageChanged) MessageBox.Show(this, Loc.T("Een andere taal gaat in na het opnieuw starten van PixelShow."), "PixelShow",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        Controls.AddRange(new Control[] { tabs, ok, cancel });
        // An out-of-range start tab is clamped. For example, 7 opens Storage and -1 opens General.
        tabs.SelectedIndex = Math.Clamp(startTab, 0, tabs.TabCount - 1);
    }

    private static void OpenUrl(string url)
    {
        // If no browser or handler can open the URL, the exception is ignored and nothing opens.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
    }
}
