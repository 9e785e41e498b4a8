/*
 * Builds text options from the text tab, then sends text either as rendered frames or as a command
 * the display runs itself. It also runs a background update check, wires form load and close, and
 * holds small helper types. Update results reach the UI thread through SafeInvoke and are parked
 * in _pendingNotice, which the notice timer later shows. Load starts layout, the list, feeds, the
 * update check, scanning and timers in that order. Closing stops timers and cancels the update
 * check before saving settings and disposing displays, scripts, feeds and cached frames.
 */
using System.Drawing.Drawing2D;
using FontStyle = System.Drawing.FontStyle;

namespace PixelShow;

/// <summary>
/// Hoofdscherm: links de lijst met displays en opdrachten, rechts het voorbeeld en de tabs.
/// </summary>
internal sealed partial class MainForm : Form, IDisplayController
{
    private static readonly HttpClient Http = CreateHttp();

    /// <summary>De "badge"-identificatie.</summary>
    private static readonly Guid BadgeServiceUuid = new("0000fee0-0000-1000-8000-00805f9b34fb");

    /// <summary>
    /// The native animation combo index selects an entry here, so index 3 sends 5.
    /// CurrentNativeOptions clamps the index, so -1 (nothing selected) sends 0 and any index past
    /// the end sends 7.
    /// </summary>
    private static readonly int[] NativeAnimValues = { 0, 1, 2, 5, 6, 7 };

    private TextOptions CurrentTextOptions() => new()
    {
        Text = _textBox.Text,
        FontFamily = _fontBox.SelectedItem as string ?? "Segoe UI",
        SizePx = (float)_sizeNum.Value,
        Bold = _boldChk.Checked,
        Smooth = _smoothText.Checked,
        Fore = _foreBtn.BackColor,
        Back = _backBtn.BackColor,
        OffsetY = (int)_offsetNum.Value,
        Scroll = _scrollChk.Checked,
        StepPx = (int)_stepNum.Value,
        FrameDelayMs = (int)_speedNum.Value,
    };

    /// <summary>
    /// Index 0 gives Left and 2 gives Right; any other index, including 1 and -1 for no selection,
    /// gives Center.
    /// </summary>
    private static LineAlign AlignOf(ComboBox box) => box.SelectedIndex switch
    {
        0 => LineAlign.Left,
        2 => LineAlign.Right,
        _ => LineAlign.Center,
    };

    /// <summary>
    /// Always exactly two lines: the first text box with _align1 and _scrollChk, the second with
    /// _align2 and _scroll2.
    /// </summary>
    private List<LineSpec> TwoLineSpecs() => new()
    {
        new LineSpec(_textBox.Text, AlignOf(_align1), _scrollChk.Checked),
        new LineSpec(_text2Box.Text, AlignOf(_align2), _scroll2.Checked),
    };

    private NativeTextOptions CurrentNativeOptions()
    {
        var back = _backBtn.BackColor;
        // Pure black (0,0,0) counts as no background and leaves Background null; alpha is not
        // checked, so any black shade with RGB 0,0,0 is treated the same.
        bool hasBack = back.R != 0 || back.G != 0 || back.B != 0;
        return new NativeTextOptions
        {
            Animation = NativeAnimValues[Math.Clamp(_nativeAnim.SelectedIndex, 0, NativeAnimValues.Length - 1)],
            Speed = (int)_nativeSpeed.Value,
            Rainbow = (int)_nativeRainbow.Value,
            Color = _foreBtn.BackColor,
            Background = hasBack ? back : (Color?)null,
        };
    }

    /// <summary>
    /// A selected group takes precedence. Next, pre-rendered frames are sent when the native box is
    /// unchecked. Only the native branch catches errors here, logging them and showing them in the
    /// status bar.
    /// </summary>
    private async Task SendTextTabAsync()
    {
        var g = _selGroup;
        if (g != null)
        {
            await RunGroupAsync(() => SendGroupTextAsync(g));
            return;
        }
        if (!_nativeChk.Checked)
        {
            await SendContentAsync(_textFrames, _textDelays, "tekst", "Tekst", ShortName(_textBox.Text), _textSaveChk, _textSlotNum);
            return;
        }
        // Slot 0 is used when saving is unchecked.
        int slot = _textSaveChk.Checked ? (int)_textSlotNum.Value : 0;
        try
        {
            await SendNativeTextAsync(CurrentTextOptions(), CurrentNativeOptions(), slot, "tekst (eigen opdracht)",
                ShortName(_textBox.Text), true);
        }
        catch (Exception ex)
        {
            AddLog("Fout: " + ex.Message);
            _status.Text = "Versturen mislukt: " + ex.Message;
        }
    }

    /// <summary>
    /// EnsureReady runs before rendering, so a refusal happens before any bitmaps exist. The return
    /// value is the sum of all frame delays; for example, delays 100, 100 and 50 return 250. The
    /// finally block disposes the frames even when sending throws.
    /// </summary>
    private async Task<int> SendLinesAsync(TextOptions options, IReadOnlyList<LineSpec> lines, int slot, string what)
    {
        EnsureReady();
        var result = TextRenderer.RenderLines(options, lines, _dispW, _dispH);
        try
        {
            int duration = result.Delays.Sum();
            await SendFramesAsync(result.Frames, result.Delays, what, "Tekst",
                ShortName(string.Join(" / ", lines.Select(l => l.Text))), slot);
            return duration;
        }
        finally
        {
            ImageTools.DisposeAll(result.Frames);
        }
    }

    /// <summary>
    /// Trims and lowercases the input, so English or Dutch words in any case match; null, empty or
    /// unknown input gives Center.
    /// </summary>
    private static LineAlign ParseAlign(string? s) => (s ?? "").Trim().ToLowerInvariant() switch
    {
        "left" or "links" => LineAlign.Left,
        "right" or "rechts" => LineAlign.Right,
        _ => LineAlign.Center,
    };

    /// <summary>
    /// Cancels any running check first, even when it then returns early. Only a delay of 15 (the
    /// load value) obeys UpdateCheckOnStartup; other delays, such as 3 after a channel change,
    /// always check. The beta and alpha flags are read once, before the task starts.
    /// </summary>
    private void StartUpdateCheck(int firstDelaySeconds = 15)
    {
        _updateCts?.Cancel();
        if (!_settings.UpdateCheckOnStartup && firstDelaySeconds == 15) return;
        var cts = _updateCts = new CancellationTokenSource();
        bool beta = _settings.UpdateBeta;
        bool alpha = _settings.UpdateAlpha;
        // Removing before adding keeps exactly one handler attached across repeated calls.
        _noticeTimer.Tick -= OnNoticeTick;
        _noticeTimer.Tick += OnNoticeTick;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(firstDelaySeconds), cts.Token);
                // Makes up to three attempts: right away, 120 s later, then 600 s after that. An
                // UpdateException moves on to the next attempt. Any answer ends the loop, but only
                // Download answers are queued. Cancellation ends silently; other errors are
                // written to the debug log.
                foreach (int wait in new[] { 0, 120, 600 })
                {
                    if (wait > 0) await Task.Delay(TimeSpan.FromSeconds(wait), cts.Token);
                    try
                    {
                        var answer = await UpdateClient.CheckAsync(beta, alpha, cts.Token);
                        if (answer.Kind == UpdateKind.Download)
                        {
                            // Runs through SafeInvoke so the field and the timer are touched via
                            // the form; the notice itself waits for the timer.
                            SafeInvoke(() =>
                            {
                                _pendingNotice = answer;
                                _noticeTimer.Start();
                            });
                        }
                        return;
                    }
                    catch (UpdateException)
                    {
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                DebugLog.Write("Updatecontrole: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// With nothing pending, the timer stops. Otherwise the notice waits until the form is visible,
    /// not minimized and active. The field is cleared and the timer stopped before the box opens,
    /// so the notice shows once. Only the first line of the answer text is shown, passed through
    /// Loc.T.
    /// </summary>
    private void OnNoticeTick(object? sender, EventArgs e)
    {
        var answer = _pendingNotice;
        if (answer is null)
        {
            _noticeTimer.Stop();
            return;
        }
        if (!Visible || WindowState == FormWindowState.Minimized || ActiveForm != this) return;
        _pendingNotice = null;
        _noticeTimer.Stop();
        string first = answer.Text.Split('\n')[0].Trim();
        if (MessageBox.Show(this, Loc.T(first) + "\r\n\r\n" + Loc.T("Wil je het updatevenster openen?"),
                Loc.T("Update beschikbaar"), MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            ShowUpdateWindow(answer);
    }

    private void ShowUpdateWindow(UpdateAnswer? initial)
    {
        // The callback lets the update window open settings on the updates tab.
        using var dlg = new UpdateForm(_settings, initial, () => OpenSettings(SettingsForm.TabUpdates));
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Cancel returns false and applies nothing. OK reapplies the API settings, and a channel
    /// change restarts the update check with a 3 s delay that bypasses the startup setting.
    /// </summary>
    private bool OpenSettings(int tab)
    {
        using var dlg = new SettingsForm(_settings, tab);
        if (dlg.ShowDialog(this) != DialogResult.OK) return false;
        ApplyApiSettings();
        if (dlg.UpdateChannelsChanged) StartUpdateCheck(3);
        return true;
    }

    private void HandleDeviceFound(ulong addr, string name, short rssi, IReadOnlyList<Guid> services)
    {
        SafeInvoke(() => OnDeviceFound(addr, name, rssi, services));
    }

    private void UiTimerTick(object? sender, EventArgs e)
    {
        OnUiTick();
    }

    private void StyleTimerTick(object? sender, EventArgs e)
    {
        OnStyleTick();
    }

    /// <summary>
    /// Layout runs before the list is rebuilt, and RebuildList restores the saved selection. The
    /// update check is started with 15, so it honours UpdateCheckOnStartup.
    /// </summary>
    private void MainFormLoad(object? sender, EventArgs e)
    {
        ApplyStartSize();
        Loc.Register(_pgImage, _pgText, _pgSlots, _pgTicker, _pgClock, _pgScore, _pgMusic, _pgTools, _pgScreen, _pgSetup,
            _pgGroupCtl, _pgBadgeMsgs, _pgBadgeSet);
        Loc.Attach(this);
        SetupSplitter();
        FixPreviewHeight();
        LoadDemos();
        RebuildList(_settings.SelectedId);
        ApplyApiSettings();
        StartAllFeedTimers();
        StartUpdateCheck(15);
        StartScan();
        _uiTimer.Start();
        _styleTimer.Start();
    }

    /// <summary>
    /// Timers stop and the update check is cancelled first, so no tick or notice runs against
    /// objects disposed below. The splitter width is stored before SaveSettingsNow so it gets
    /// persisted.
    /// </summary>
    private void MainFormClosing(object? sender, FormClosingEventArgs e)
    {
        _uiTimer.Stop();
        _updateCts?.Cancel();
        _noticeTimer.Stop();
        StopAllFeedTimers();
        if (_split != null) _settings.ListWidth = _split.SplitterDistance; // de breedte van de lijst
        SaveSettingsNow();
        _rhythm?.Dispose(); _scTimer.Stop(); _scTimer.Dispose();
        _styleTimer.Stop(); _styleTimer.Dispose();
        _api.Dispose();
        _scanner.Dispose();
        foreach (var ctx in _displays) ctx.Dispose();
        foreach (var g in _groupScripts.Values) g.Dispose();
        foreach (var g in _groupRss.Values) g.Dispose();
        _logForm?.Close();   // het logvenster is een eigen top-level venster
        ImageTools.DisposeAll(_srcFrames); ImageTools.DisposeAll(_imgFrames);
        ImageTools.DisposeAll(_textFrames); ImageTools.DisposeAll(_slotPreviewFrames);
        foreach (var l in _lastShown.Values) ImageTools.DisposeAll(l.Frames);
        if (_tickerPreview != null) ImageTools.DisposeAll(_tickerPreview);
    }

    /// <summary>
    /// Stop then Start restarts the debounce countdown, so rendering waits until typing pauses; the
    /// second text box shares this timer.
    /// </summary>
    private void TextInputChanged(object? sender, EventArgs e)
    {
        _textDebounce.Stop();
        _textDebounce.Start();
    }

    /// <summary>
    /// Each bitmap is copied with new Bitmap(f); the caller owns the copies and must dispose them.
    /// </summary>
    internal static List<Bitmap> CloneFrames(List<Bitmap> list)
    {
        return (from f in list
            select new Bitmap(f)).ToList();
    }

    private void Text2InputChanged(object? sender, EventArgs e)
    {
        _textDebounce.Stop();
        _textDebounce.Start();
    }

    /// <summary>
    /// ToString returns only Name, which is what a list or combo shows.
    /// </summary>
    private sealed record DemoItem(string Name, string Resource)
    {
        public override string ToString()
        {
            return Name;
        }
    }

    private sealed class FoundDevice
    {
        public short Rssi;
        public DateTime LastSeen;
        public ScreenKind? Kind;
        public string Name = "";
    }

    private sealed class LastShown
    {
        public List<Bitmap> Frames = new();
        public List<int> Delays = new();
        public string Info = "";
        public DateTime Time;
    }
    private sealed class GroupRowUi
    {
        public GroupSlotRef Ref = null!;
        public ComboBox Combo = null!;
        public CheckBox Flip = null!;
        public Label State = null!;
    }

    private readonly record struct RssUnit(string Text, float Width, bool Continues);
    private sealed class DisplayChoice
    {
        public DisplayContext? Ctx { get; }
        public DisplayChoice(DisplayContext? ctx) => Ctx = ctx;
        /// <summary>
        /// A null context shows the translated "(geen display)" placeholder.
        /// </summary>
        public override string ToString() => Ctx?.Title ?? Loc.T("(geen display)");
    }
}
