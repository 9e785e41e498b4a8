/*
 * Runs the update check, the download and the installer start from one dialog, with its state kept
 * in a few fields: _answer holds the last result, _busy blocks overlapping work and _cts is
 * cancelled when the form closes. On first show the dialog either displays an answer passed in or
 * calls CheckAsync. Each check or download ends in ShowAnswer, which sets the icon, the text and
 * the visible buttons from the answer and clears _busy. DownloadAndStartAsync downloads the
 * answer's URL with progress and asks before starting the installer. It then either starts the
 * installer and closes, or shows the saved file as a link that opens its folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PixelShow;

// The update dialog: checks for a new version, downloads it with a progress bar, shows the
// changelog and starts the installer. Its controls are built here, not in the designer.
internal sealed class UpdateForm : Form
{
    /// <summary>
    /// Only its beta and alpha flags are read here, for the check and the changelog, and
    /// UpdateAlpha also decides whether the settings button may appear.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Callback for the settings button; when it returns true, the dialog checks again with the
    /// possibly changed flags.
    /// </summary>
    private readonly Func<bool> _openSettings;
    /// <summary>
    /// A new source is made for each check or download; FormClosing cancels the current one, so
    /// awaits in progress end with OperationCanceledException.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// The answer last passed to ShowAnswer; DownloadAndStartAsync takes the URL to download from
    /// it.
    /// </summary>
    private UpdateAnswer? _answer;
    /// <summary>
    /// Set while a check or download runs, and cleared only in ShowAnswer; the check button handler
    /// and DownloadAndStartAsync return early while it is set.
    /// </summary>
    private bool _busy;

    private readonly PictureBox _icon = new()
    {
        Size = new Size(32, 32), SizeMode = PictureBoxSizeMode.Zoom,
        Margin = new Padding(0, 0, 14, 0), Anchor = AnchorStyles.Top | AnchorStyles.Left,
    };
    /// <summary>
    /// A maximum width of 430 with height 0 makes long messages wrap and grow downwards;
    /// UseMnemonic off shows an &amp; in server text as itself.
    /// </summary>
    private readonly Label _message = new()
    {
        AutoSize = true, MaximumSize = new Size(430, 0), MinimumSize = new Size(300, 0),
        UseMnemonic = false, Anchor = AnchorStyles.Left,
    };
    private readonly ProgressBar _bar = new()
    {
        Style = ProgressBarStyle.Continuous, Minimum = 0, Maximum = 100, Height = 16, Width = 360,
        Margin = new Padding(0, 0, 8, 0),
    };
    /// <summary>
    /// A fixed size keeps the progress row from changing width as the text goes from "0%" to "100%"
    /// or empty.
    /// </summary>
    private readonly Label _percent = new()
    {
        Text = "0%", AutoSize = false, Size = new Size(48, 20),
        TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty,
    };
    /// <summary>
    /// The actions passed here do nothing; the real Click handlers are attached in the constructor.
    /// </summary>
    private readonly Button _check = Ui.Btn("Controleren", () => { });
    private readonly Button _download = Ui.Btn("Download", () => { });
    private readonly Button _changelog = Ui.Btn("Changelog", () => { });
    private readonly Button _settingsBtn = Ui.Btn("Instellingen...", () => { });   // opens the settings
    /// <summary>
    /// DialogResult.Cancel closes the modal dialog when clicked, and the button also serves as
    /// CancelButton.
    /// </summary>
    private readonly Button _close = new()
    {
        Text = "Sluiten", DialogResult = DialogResult.Cancel, AutoSize = true,
        AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(6, 1, 6, 1), Margin = Padding.Empty,
    };

    // The downloaded installer's path as a clickable link (shown when the installer was not
    // started), so the user can still run it by hand.
    private readonly LinkLabel _folderLink = new()
    {
        AutoSize = true, MaximumSize = new Size(430, 0), Visible = false, UseMnemonic = false,
        Margin = new Padding(0, 0, 0, 12),
    };

    public UpdateForm(AppSettings settings, UpdateAnswer? initial, Func<bool>? openSettings)
    {
        _settings = settings;
        _openSettings = openSettings!;
        // AutoSize with GrowAndShrink lets the form fit its content, so the size given here is
        // only a starting point.
        Ui.Dialog(this, "Controleren op updates", 520, 200);
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        AutoSize = true;

        _download.Click += async (_, _) => await DownloadAndStartAsync();
        _changelog.Click += async (_, _) => await ShowChangelogAsync();
        _settingsBtn.Click += async (_, _) =>
        {
            // The second check runs only when the callback reports true, so closing the settings
            // without a change keeps the current answer.
            if (_openSettings != null && _openSettings()) await CheckAsync();
        };
        _check.Click += async (_, _) => { if (!_busy) await CheckAsync(); };
        _folderLink.LinkClicked += (_, _) =>
        {
            if (_folderLink.Tag is not string folder) return;
            // explorer with "/select," opens the folder of the file with the file highlighted; a
            // failure to start it is ignored.
            try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + folder + "\"") { UseShellExecute = true }); }
            catch { /* ignored */ }
        };

        // All action buttons stay hidden until the first answer decides which apply.
        SetButtons(false, false, false);

        // The app icon at the left of the dialog.
        Bitmap? appIcon = null;
        try
        {
            var icon = AppIcon.Get();
            // Asks for a 64-pixel image from the app icon; on any failure appIcon stays null and
            // the picture box is left empty.
            if (icon != null) { using var sized = new Icon(icon, 64, 64); appIcon = sized.ToBitmap(); }
        }
        catch { /* ignored */ }
        // The bitmap belongs to this dialog and goes with it.
        Disposed += (_, _) => appIcon?.Dispose();
        var appPicture = new PictureBox
        {
            Image = appIcon, SizeMode = PictureBoxSizeMode.Zoom,
            Size = new Size(64, 64), Margin = new Padding(0, 0, 18, 0),
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
        };
        var currentLabel = new Label
        {
            Text = Loc.T("De versie die je nu gebruikt is ") + AppInfo.VersionDisplay + ".",
            AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 0, 0, 12),
        };
        var messageRow = new TableLayoutPanel
        {
            ColumnCount = 2, RowCount = 1, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 0, 0, 12),
        };
        // Two auto-sized columns keep the status icon at its own width and give the rest to the
        // wrapping message.
        messageRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        messageRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        messageRow.Controls.Add(_icon, 0, 0);
        messageRow.Controls.Add(_message, 1, 0);

        var progressRow = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            Margin = Padding.Empty,
        };
        progressRow.Controls.Add(_bar);
        progressRow.Controls.Add(_percent);

        var right = new FlowLayoutPanel   // the dialog on the right of the app icon
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty,
        };
        right.Controls.Add(currentLabel);
        right.Controls.Add(messageRow);
        right.Controls.Add(_folderLink);
        // The warning appears only when beta or alpha updates are on; these flags are read once
        // here, so a change made through the settings button does not add or remove it while the
        // dialog is open.
        if (settings.UpdateBeta || settings.UpdateAlpha)   // the unstable-release warning, with the ⚠ icon
            right.Controls.Add(WarningRow(Loc.T("Alpha- en bètaversies zijn nog in ontwikkeling en kunnen fouten bevatten of niet goed werken. Gebruik ze alleen als je dat accepteert."), 420));
        right.Controls.Add(progressRow);
        var top = new FlowLayoutPanel   // app icon left of the dialog, top-aligned
        {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty,
        };
        top.Controls.Add(appPicture);
        top.Controls.Add(right);

        var buttons = new FlowLayoutPanel      // Sluiten first; the other buttons to its right
        {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 16, 0, 0),
        };
        _check.Margin = _settingsBtn.Margin = _download.Margin = _changelog.Margin =
            new Padding(8, 0, 0, 0);
        buttons.Controls.AddRange(new Control[] { _close, _check, _settingsBtn, _download, _changelog });

        var root = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Dock = DockStyle.Fill,
            Padding = new Padding(16, 16, 16, 14),
        };
        root.Controls.Add(top);
        root.Controls.Add(buttons);
        Controls.Add(root);
        CancelButton = _close;
        AcceptButton = _check;
        // Cancels a running check or download so its awaited call stops instead of touching a
        // closing form.
        FormClosing += (_, _) => _cts?.Cancel();

        Shown += async (_, _) =>
        {
            // An answer passed in is shown without asking the server again; otherwise the check
            // starts as soon as the dialog is visible.
            if (initial != null) ShowAnswer(initial);      // the check has already run
            else await CheckAsync();
        };
    }

    // An inline warning row: a ⚠ in orange with text beside it.
    private static Control WarningRow(string text, int width)
    {
        var orange = Color.FromArgb(204, 102, 0);
        var row = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 0, 0, 12),
        };
        row.Controls.Add(new Label { Text = "⚠", AutoSize = true, ForeColor = orange,
            Font = new Font("Segoe UI Symbol", 11f), Margin = new Padding(0, 0, 6, 0), UseMnemonic = false });
        // 26 pixels of the width are left for the ⚠ and its gap; for 420 the text wraps at 394.
        row.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(width - 26, 0),
            ForeColor = orange, UseMnemonic = false });
        return row;
    }

    private void SetButtons(bool download, bool changelog, bool settings)
    {
        _download.Visible = download;
        // The changelog button is always set together with the download button (see ShowAnswer),
        // so it only appears when a download is offered.
        _changelog.Visible = changelog;
        _settingsBtn.Visible = settings;
    }

    // Percent bar, or a marquee while there is no percentage.
    private void SetProgress(int percent, bool marquee)
    {
        // Values are clamped so that the bar's Value never goes out of its 0–100 range.
        percent = Math.Clamp(percent, 0, 100);
        _bar.Style = marquee ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        // Value is left alone in marquee mode, where the bar just animates and the percent label
        // is blanked.
        if (!marquee) _bar.Value = percent;
        _percent.Text = marquee ? "" : percent + "%";
    }

    // The icon next to the message, like the info/error icon of a message box.
    private void SetIcon(string kind)
    {
        // The old bitmap is disposed only after the new one is in place, so the picture box never
        // holds a disposed image; each call makes a new bitmap, so the box owns every image it
        // shows.
        var previous = _icon.Image;
        _icon.Image = kind switch
        {
            "ERROR" => SystemIcons.Error.ToBitmap(),
            "CHKMARK" => MakeCheckImage(32),
            _ => SystemIcons.Information.ToBitmap(),
        };
        previous?.Dispose();
    }

    // Green circle with a white check mark for the answers that say "nothing to do; everything is
    // fine".
    private static Bitmap MakeCheckImage(int size)
    {
        var bmp = new Bitmap(size, size);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // The circle is inset by one pixel and is size - 3 across, so the antialiased edge stays
        // inside the bitmap.
        using (var circle = new SolidBrush(Color.FromArgb(46, 160, 67)))
            g.FillEllipse(circle, 1, 1, size - 3, size - 3);
        // Pen width scales with size but is at least 2; at 32 it is 32/9, about 3.6.
        using var pen = new Pen(Color.White, Math.Max(2f, size / 9f))
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round,
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
        };
        // At size 32 the tick runs from (8.6, 16.6) down to (14.1, 22.1) and up to (23.7, 10.6).
        g.DrawLines(pen, new[]
        {
            new PointF(size * 0.27f, size * 0.52f),
            new PointF(size * 0.44f, size * 0.69f),
            new PointF(size * 0.74f, size * 0.33f),
        });
        return bmp;
    }

    private void ShowAnswer(UpdateAnswer a, bool failed = false)
    {
        _answer = a;
        // Resets a bar that a check left in marquee mode or a download left part-filled.
        SetProgress(0, false);
        SetIcon(a.Icon);
        _message.Text = Loc.T(a.Text);
        // A failed call reuses a Text answer, so "failed" mainly keeps an error from showing the
        // download or settings buttons.
        var download = a.Kind == UpdateKind.Download && !failed;
        // "Instellingen..." button: shown after a successful check that found nothing new,
        // unless the alpha track is already on.
        var settings = a.Kind == UpdateKind.Text && !failed && a.Icon == "CHKMARK"
                       && _openSettings != null && !_settings.UpdateAlpha;
        SetButtons(download, download, settings);
        // This is where every check or download ends, so the buttons are re-enabled and _busy is
        // cleared here.
        _close.Enabled = _check.Enabled = true;
        _busy = false;
    }

    private async Task CheckAsync()
    {
        _busy = true;
        _check.Enabled = false;
        _folderLink.Visible = false;
        SetButtons(false, false, false);
        SetIcon("INFO");
        _message.Text = Loc.T("Bezig met zoeken naar een nieuwe versie...");
        SetProgress(0, true);
        // Made after the UI is reset; the token goes to the check so closing the form cancels it.
        _cts = new CancellationTokenSource();
        try
        {
            var answer = await UpdateClient.CheckAsync(_settings.UpdateBeta, _settings.UpdateAlpha, _cts.Token);
            // The form may have been closed during the await, and its controls are disposed by
            // then.
            if (!IsDisposed) ShowAnswer(answer);
        }
        catch (UpdateException ex)
        {
            if (!IsDisposed) ShowAnswer(new UpdateAnswer(UpdateKind.Text, "ERROR", ex.Message, null), failed: true);
        }
        catch (OperationCanceledException) { /* form closed while checking */ }
    }

    private async Task ShowChangelogAsync()
    {
        try
        {
            _changelog.Enabled = false;
            // The button stays disabled while the changelog loads, which prevents a second click
            // from opening it twice; finally enables it again even on failure.
            var text = await UpdateClient.ChangelogAsync(_settings.UpdateBeta, _settings.UpdateAlpha);
            using var f = new ChangelogForm(text);
            f.ShowDialog(this);
        }
        catch (UpdateException ex)
        {
            MessageBox.Show(this, Loc.T(ex.Message), "PixelShow",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { _changelog.Enabled = true; }
    }

    private async Task DownloadAndStartAsync()
    {
        // A local copy keeps the URL fixed even if _answer is replaced during the download.
        var answer = _answer;
        if (answer?.Url == null || _busy) return;
        _busy = true;
        _check.Enabled = false;
        SetButtons(false, false, false);
        _folderLink.Visible = false;
        SetProgress(0, false);
        _message.Text = Loc.T("Downloaden...") + " 0%";
        _cts = new CancellationTokenSource();
        // The Progress instance is created on the UI thread, so its callback runs there and can
        // update controls directly.
        var progress = new Progress<(long done, long total)>(p =>
        {
            if (IsDisposed) return;
            if (p.total > 0)
            {
                // With a known total this is a whole percentage: 512000 of 2048000 bytes gives 25.
                var percent = (int)Math.Clamp(p.done * 100 / p.total, 0, 100);
                SetProgress(percent, false);
                _message.Text = Loc.T("Downloaden...") + " " + percent + "%";
            }
            else _message.Text = Loc.T("Downloaden...") + " " + p.done / 1024 + " kB";
        });
        try
        {
            var file = await UpdateClient.DownloadAsync(answer.Url, progress, _cts.Token);
            var start = MessageBox.Show(this, Loc.T("De nieuwe versie is gedownload. Wil je het installatieprogramma nu starten? PixelShow wordt daarvoor afgesloten en na de installatie weer gestart."), Loc.T("Installatieprogramma starten"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Checked again because the form may have closed while the question was shown.
            if (IsDisposed) return;
            if (start != DialogResult.Yes)
            {
                ShowAnswer(new UpdateAnswer(UpdateKind.Text, "CHKMARK",
                    "Het installatieprogramma is gedownload maar niet gestart. Je kunt het later zelf starten vanaf deze locatie (klik om de map te openen):", null));
                // ShowAnswer set the bar to 0 and may have shown the settings button, so the
                // finished bar is restored and all buttons are hidden again.
                SetProgress(100, false);
                SetButtons(false, false, false);
                _folderLink.Text = file;
                // The Tag carries the path for the link's click handler.
                _folderLink.Tag = file;
                _folderLink.Visible = true;
                return;
            }
            // Only Win32Exception and InvalidOperationException from the start are shown as an
            // error; any other exception goes up to the caller.
            try { StartInstaller(file); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                ShowAnswer(new UpdateAnswer(UpdateKind.Text, "ERROR",
                    "Het installatieprogramma is niet gestart: " + ex.Message, null), failed: true);
                return;
            }
            _message.Text = Loc.T("Installatieprogramma wordt gestart...");
            SetIcon("INFO");
            SetProgress(100, false);
            await Task.Delay(1500);        // leave the installer room before the dialog closes
            if (!IsDisposed) Close();
        }
        catch (OperationCanceledException) { /* form closed while downloading */ }
        catch (UpdateException ex)
        {
            // If the form closed in the meantime, its controls are disposed;
            // there is nothing to update any more then.
            if (!IsDisposed) ShowAnswer(new UpdateAnswer(UpdateKind.Text, "ERROR", ex.Message, null), failed: true);
        }
    }

    // Hand the installer over with the right language, and the target folder when portable.
    private static void StartInstaller(string file)
    {
        // The installer gets its language from the app's current UI language.
        var args = "/LANG=" + (Loc.English ? "english" : "dutch");
        // For a portable copy, trailing slashes are trimmed from the directory and it is quoted:
        // "C:\Tools\PixelShow\" becomes /DIR="C:\Tools\PixelShow".
        if (AppPaths.IsPortable) args += " /DIR=\"" + AppPaths.ProgramDir.TrimEnd('\\', '/') + "\"";
        Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true });
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _cts?.Dispose();
            // Disposes the bitmap last set by SetIcon; the app icon bitmap is disposed by the
            // Disposed handler instead.
            _icon.Image?.Dispose();
        }
        base.Dispose(disposing);
    }
}
