/*
 * Builds the main window: the menu bar, the list's context menu and toolbar, the header, the split
 * panes, the preview strips and the status bar. It also keeps the preview area in step with the
 * selected list item and tab. The selection lives in _selCtx and _selGroup, and the menu handlers,
 * UpdatePreviewStrip and RefreshLastPreview read it fresh each time rather than caching it.
 * RecordLast stores copies of the frames sent to each target in _lastShown. RefreshLastPreview
 * shows either those frames or a freshly rendered ticker preview, and it owns and later disposes
 * the ticker bitmaps.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace PixelShow;

internal sealed partial class MainForm
{
    private void SaveSettingsNow() => _settings.Save();

    /// <summary>
    /// Queues the action on the UI thread without waiting for it. Nothing runs once the form is
    /// disposed or before its handle exists, and if the handle is torn down mid-call, the
    /// InvalidOperationException is swallowed and the action is dropped.
    /// </summary>
    private void SafeInvoke(Action action)
    {
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    private void BuildMenu()
    {
        // Menu icons scale from a 16 px base at 96 DPI, so at 144 DPI they become 16 * 144 / 96 =
        // 24 px.
        var px = (int)Math.Round(16f * DeviceDpi / 96f);
        _menu = new MenuStrip { ImageScalingSize = new Size(px, px) };
        var mFile = new ToolStripMenuItem("&Bestand");
        // Settings are saved right after OpenSettings returns, so changes made from the menu
        // persist immediately.
        var miSettings = Mi("&Instellingen...", Icons.SettingsGlyph, Keys.Control | Keys.Oemcomma, () => { OpenSettings(SettingsForm.TabGeneral); SaveSettingsNow(); }, "Ctrl+,");
        var miExit = Mi("&Afsluiten", Icons.PowerGlyph, Keys.None, Close, "Alt+F4");
        mFile.DropDownItems.AddRange(new ToolStripItem[] { miSettings, new ToolStripSeparator(), miExit });

        var mScreen = new ToolStripMenuItem("&Scherm");
        var miAdd = Mi("Scherm &toevoegen...", Icons.MonitorGlyph, Keys.Control | Keys.N, AddDisplay);
        var miAddGroup = Mi("&Groep toevoegen...", Icons.GridGlyph, Keys.Control | Keys.Shift | Keys.N, AddGroup);
        var miRemove = Mi("&Verwijderen", Icons.DeleteGlyph, Keys.None, RemoveSelected);
        var miRename = Mi("&Hernoemen", Icons.EditGlyph, Keys.F2, EditSelected);
        mScreen.DropDownItems.AddRange(new ToolStripItem[] { miAdd, miAddGroup, new ToolStripSeparator(), miRename, miRemove });
        // Enablement is worked out each time the menu opens and each time UpdateEnabled runs, so it
        // follows the current selection, and the F2 shortcut with it, without extra bookkeeping.
        _screenMenuState = () =>
        {
            // Remove is allowed for any selected group, or for a display outside an active group,
            // unless _connecting currently holds a badge entry; a null Entry counts as not a
            // badge. Rename always mirrors Remove.
            var c = _selCtx;
            miRemove.Enabled = _selGroup != null ||
                (c != null && !c.InActiveGroup && _connecting.Entry is not { IsBadge: true });
            miRename.Enabled = miRemove.Enabled;
        };
        // Recomputed on every open, so the state never goes stale after a selection change.
        mScreen.DropDownOpening += (_, _) => _screenMenuState();

        var mView = new ToolStripMenuItem("Be&eld");
        mView.DropDownItems.Add(Mi("&Bluetooth-communicatie...", Icons.LogGlyph, Keys.Control | Keys.L, ShowLogWindow));

        var mHelp = new ToolStripMenuItem("&Help");
        mHelp.DropDownItems.Add(Mi("&Controleren op updates...", Icons.InfoGlyph, Keys.None, () => ShowUpdateWindow(null)));
        mHelp.DropDownItems.Add(new ToolStripSeparator());
        mHelp.DropDownItems.Add(Mi("&Over PixelShow...", Icons.InfoGlyph, Keys.None, () => { using var about = new AboutForm(); about.ShowDialog(this); }));

        _menu.Items.AddRange([mFile, mScreen, mView, mHelp]);
        MainMenuStrip = _menu;

        // context menu on the display list
        _listMenu = new ContextMenuStrip { ImageScalingSize = new Size(px, px) };
        var miRename2 = Mi("&Naam wijzigen", Icons.EditGlyph, Keys.None, EditSelected, "F2");
        var miRemove2 = Mi("&Verwijderen", Icons.DeleteGlyph, Keys.None, RemoveSelected);
        var cmDevice = new ToolStripMenuItem("&Apparaat") { Image = Icons.MenuIcon(Icons.DeviceGlyph, px) };
        // The task from RunConnectAsync is discarded here, so the menu click returns at once.
        var cmOn = Mi("Scherm &aan", Icons.PowerGlyph, Keys.None, () => _ = RunConnectAsync(TurnOnCurrent));
        var cmOff = Mi("Scherm &uit", Icons.PowerGlyph, Keys.None, TurnOffCurrent);
        var cmInfo = Mi("Apparaat&informatie...", Icons.InfoGlyph, Keys.None, () => RunUi(ShowDeviceInfoAsync));
        cmDevice.DropDownItems.AddRange(new ToolStripItem[] { cmOn, cmOff, new ToolStripSeparator(), cmInfo });
        _listMenu.Items.AddRange(new ToolStripItem[] { miRename2, miRemove2, cmDevice });
        _listMenu.Opening += (_, _) =>
        {
            // Stricter than the main menu: here a selected group must also pass IsEditableGroup
            // before it can be removed or renamed.
            var grp = _selGroup != null && IsEditableGroup(_selGroup);
            miRemove2.Enabled = grp || (_selCtx is { InActiveGroup: false } && _connecting.Entry is not { IsBadge: true });
            miRename2.Enabled = miRemove2.Enabled;

            var c = _selCtx;
            // The device submenu only applies to displays (power command and device information).
            // For a badge or group all of its entries are disabled.
            if (c is { Entry.IsBadge: false })
            {
                // With a non-badge display selected, the submenu stays enabled unless a
                // non-editable group is also selected.
                cmDevice.Enabled = grp || _selGroup == null;
                cmOn.Enabled = c.State == LinkState.Off;
                // Turn-off is enabled for any state except Off and Connecting, so it never
                // competes with a connection still in progress.
                cmOff.Enabled = c.State != LinkState.Off && c.State != LinkState.Connecting;
                cmInfo.Enabled = true;
            }
            else
            {
                cmDevice.Enabled = false;
                cmOn.Enabled = cmOff.Enabled = cmInfo.Enabled = false;
            }
        };
        _list.ContextMenuStrip = _listMenu;
        // A right-click first selects the row under the pointer, so the Opening handler works on
        // that row; right-clicking empty space leaves the selection unchanged.
        _list.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Right) return;
            if (_list.IndexFromPoint(e.Location) >= 0)
                _list.SelectedIndex = _list.IndexFromPoint(e.Location);
        };
    }

    private void BuildLayout()
    {
        // Toolbar icons scale from Icons.Size by DPI, like the menu icons.
        var btnPx = (int)Math.Round(Icons.Size * DeviceDpi / 96f);
        _listBar.ImageScalingSize = new Size(btnPx, btnPx);
        _btnAddDisplay.Image = Icons.AddDisplay(btnPx);
        _btnAddGroup.Image = Icons.AddGroup(btnPx);
        _btnRemove.Image = Icons.Remove(btnPx);
        _btnEdit.Image = Icons.Pencil(btnPx);
        _listIconFont = Icons.GlyphFont(22f * DeviceDpi / 96f);

        foreach (var tsb in new[] { _btnAddDisplay, _btnAddGroup, _btnRemove, _btnEdit })
        {
            tsb.Margin = new Padding(0, 1, 4, 2);
            tsb.Padding = new Padding(3);
        }
        _listBar.Items.AddRange(new ToolStripItem[] { _btnAddDisplay, _btnAddGroup, _btnRemove, _btnEdit });
        var lblList = new Label
        {
            Text = "Displays en groepen",
            Dock = DockStyle.Top,
            AutoSize = false,
            Height = 24,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font(Font, FontStyle.Bold)
        };
        // WinForms docks the last-added child first, so the label and toolbar take their strips at
        // the top before the list, added first, fills what remains.
        var left = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 8, 4, 8) };
        left.Controls.Add(_list);
        left.Controls.Add(_listBar);
        left.Controls.Add(lblList);

        _title.Font = new Font(Font.FontFamily, 15f, FontStyle.Bold);
        // The title sits above the subtitle in a stretching column; the connect button has an
        // auto-sized column spanning both rows. The 62 px height is split 58/42 between the rows.
        var header = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 62,
            ColumnCount = 2,
            RowCount = 2,
            Padding = new Padding(4, 0, 4, 4)
        };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 58));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
        header.Controls.Add(_title, 0, 0);
        header.Controls.Add(_subTitle, 0, 1);
        header.Controls.Add(_connectBtn, 1, 0);
        header.SetRowSpan(_connectBtn, 2);
        _connectBtn.MinimumSize = new Size(110, 30);

        // Must run before rightInner is filled, because BuildPreviewStrip creates _previewHost;
        // adding it earlier would add null.
        BuildPages();
        BuildPreviewStrip();
        // The same docking order applies: the header is added last so it sits at the very top, the
        // preview host sits below it, and the tabs fill the rest.
        var rightInner = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4, 8, 10, 8) };
        rightInner.Controls.Add(_tabs);
        rightInner.Controls.Add(_previewHost);
        rightInner.Controls.Add(header);
        _right.Controls.Add(rightInner);

        var stack = new Panel { Dock = DockStyle.Fill };
        stack.Controls.Add(_right);
        stack.Controls.Add(_placeholder);
        // _placeholder stays in the stack and shows while _right is hidden.
        _right.Visible = false; // show placeholder until a display is selected

        // FixedPanel.Panel1 keeps the list width unchanged when the window is resized; only the
        // right pane grows or shrinks.
        _split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            FixedPanel = FixedPanel.Panel1,
            SplitterWidth = 6,
            BorderStyle = BorderStyle.None
        };
        _split.Panel1.Controls.Add(left);
        _split.Panel2.Controls.Add(stack);

        foreach (var part in new[] { _stripType, _stripMac, _stripLink, _stripSignal })
            part.Padding = new Padding(4, 0, 4, 0);
        _strip.Items.AddRange(new ToolStripItem[] { _stripType, _stripMac, _stripLink, _stripSignal, _status, _progress });
        _strip.Dock = DockStyle.Bottom;

        Controls.Add(_split);
        Controls.Add(_strip);
        Controls.Add(_menu);
    }

    // Restore the panel widths from the previous session. Clamping keeps both panels usable if the window is smaller now.
    private void SetupSplitter()
    {
        try
        {
            _split.Panel1MinSize = 220;
            _split.Panel2MinSize = 700;
            // For example, a 1200 px split with a 6 px splitter gives maxList = 1200 - 700 - 6 =
            // 494, so a saved width of 600 becomes 494 and a saved 100 becomes 220. Below 926 px,
            // maxList bottoms out at 220 and the list is pinned there.
            var maxList = Math.Max(220, _split.Width - 700 - _split.SplitterWidth);
            _split.SplitterDistance = Math.Clamp(_settings.ListWidth, 220, maxList);
        }
        catch (InvalidOperationException) { } // window too narrow to set the widths yet, keep defaults
    }

    private void BuildPreviewStrip()
    {
        // Each document tab gets its own card, plus a badge card, a score card, a style card and a
        // "last sent" card. All start hidden, and UpdatePreviewStrip decides which to show.
        var imgRow = Ui.Line(_imgSend, _imgSaveChk, _imgSlotLbl, _imgSlotNum, _stillAsGif);
        _stripImg = Ui.Card("Zo komt het op het scherm", _imgPreview, imgRow, _imgInfo);
        var txtRow = Ui.Line(_textSend, _textSaveChk, _textSlotLbl, _textSlotNum);
        _stripTxt = Ui.Card("Zo komt het op het scherm", _textPreview, txtRow, _textInfo);
        var bdRow = Ui.Line(_bdSend);
        _stripBadge = Ui.Card("Zo komt het op de badge", _bdPreview, bdRow, _bdInfo);
        _stripScore = BuildScoreStrip();
        _stripStyle = BuildStyleStrip();
        _stripLast = Ui.Card("Laatst gestuurd", _lastPreview, _lastInfo);
        foreach (var s in AllStrips())
        {
            s.Margin = new Padding(0, 0, 0, 2);
            s.Visible = false;
        }
        _previewHost = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = false,
            FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(0, 6, 0, 0), Visible = false
        };
        foreach (var s in AllStrips()) _previewHost.Controls.Add(s);
        _tabs.SelectedIndexChanged += (_, _) =>
        {
            UpdatePreviewStrip();
        };
        _tabs.Selecting += (_, e) =>
        {
            // Cancelling Selecting keeps disabled tab pages from being opened by click or
            // keyboard.
            if (e.TabPage is { Enabled: false }) e.Cancel = true;
        };
        void FitColumns()
        {
            // Every card gets at least 640 px, or otherwise the host's inner width, so the cards
            // line up. For example, an 900 px host with no horizontal padding gives 900.
            var iw = Math.Max(640, _previewHost.ClientSize.Width - _previewHost.Padding.Horizontal);
            foreach (var s in AllStrips()) s.MinimumSize = new Size(iw, 0);
        }
        _previewHost.ClientSizeChanged += (_, _) => FitColumns();
        // The host height is set once to fit the tallest card, so switching cards never makes the
        // layout below jump.
        FixPreviewHeight();
    }

    private GroupBox[] AllStrips() => new[] { _stripImg, _stripTxt, _stripScore, _stripStyle, _stripLast, _stripBadge };

    private void FixPreviewHeight()
    {
        _previewHost.Height = AllStrips().Max(s => s.GetPreferredSize(Size.Empty).Height + s.Margin.Vertical)
            + _previewHost.Padding.Vertical + 2;
    }

    private void UpdatePreviewStrip()
    {
        // A badge selection shows only the badge card, whatever tab is active.
        if (_selCtx?.Entry.IsBadge == true)
        {
            foreach (var s in AllStrips()) s.Visible = false;
            _stripBadge.Visible = true;
            _previewHost.Visible = true;
            return;
        }
        var tab = _tabs.SelectedTab;
        var hasTarget = _selCtx != null || _selGroup != null;
        // The clock and music tabs share the style card. "doc" marks tabs that have their own
        // card; any other tab falls back to the "last sent" card, but only when something is
        // selected.
        var styled = tab == _pgClock || tab == _pgMusic;
        var doc = tab == _pgImage || tab == _pgText || tab == _pgScore || styled;
        _stripImg.Visible  = tab == _pgImage;
        _stripTxt.Visible  = tab == _pgText;
        _stripScore.Visible = tab == _pgScore;
        _stripStyle.Visible = styled;
        _stripLast.Visible = !doc && hasTarget;
        _stripBadge.Visible = false;
        _previewHost.Visible = hasTarget;
        // The last-sent and style previews are regenerated only when their cards become relevant.
        if (!doc) RefreshLastPreview();
        if (styled) UpdateStylePreview();
    }

    private void RecordLast(string id, IEnumerable<Bitmap> frames, IReadOnlyList<int> delays, string info)
    {
        // The frames are copied, so the caller keeps ownership of its own bitmaps. An empty frame
        // list is ignored, and the previous record stays in place.
        var copy = frames.Select(f => new Bitmap(f)).ToList();
        if (copy.Count == 0) return;
        var d = delays.ToList();
        while (d.Count < copy.Count) d.Add(d.Count > 0 ? d[^1] : 100);
        _lastShown.TryGetValue(id, out var old);
        _lastShown[id] = new LastShown { Frames = copy, Delays = d, Info = info, Time = DateTime.Now };
        if (!IsDisposed) RefreshLastPreview();
        // The old frames are disposed only after the refresh has handed the new ones to the
        // preview. This happens even when the form is disposed and the refresh is skipped.
        if (old != null) ImageTools.DisposeAll(old.Frames);
    }

    private void RefreshLastPreview()
    {
        var tab = _tabs.SelectedTab;
        var ctx = _selCtx;
        // The selected group's id wins; otherwise a display inside an active group uses its
        // group's id, so all members share one last-sent record, and a standalone display uses its
        // own entry id.
        var id = _selGroup?.Id ?? (ctx == null ? null : ctx.InActiveGroup ? ctx.Group.Id : ctx.Entry.Id);
        // The ticker bitmaps belong to this method. The previous set stays alive until the preview
        // has new frames, then is disposed at the end.
        var oldTicker = _tickerPreview;
        _tickerPreview = null;
        if (id == null)
        {
            _lastPreview.SetFrames(new List<Bitmap>(), new List<int>());
            _lastInfo.Text = "";
        }
        else if (tab == _pgTicker && ctx != null && !string.IsNullOrWhiteSpace(ctx.Rss.PreviewText))
        {
            try
            {
                // The preview text is cut to MaxApiFrames characters before rendering.
                string txt = ctx.Rss.PreviewText.Length > MaxApiFrames ? ctx.Rss.PreviewText[..MaxApiFrames] : ctx.Rss.PreviewText;
                // Rendered at the selected display's own width and height, so the preview matches
                // that panel.
                var r = TextRenderer.Render(TickerOptions(txt, 2, 60), ctx.Width, ctx.Height);
                _tickerPreview = r.Frames;
                _lastPreview.SetFrames(r.Frames, r.Delays);
                _lastInfo.Text = "Zo ongeveer ziet de ticker eruit. Het display tekent en scrolt de tekst zelf, dus de echte weergave kan afwijken.";
            }
            catch (Exception ex)
            {
                // On a render failure the preview is emptied and the exception message is shown
                // instead.
                _lastPreview.SetFrames(new List<Bitmap>(), new List<int>());
                _lastInfo.Text = "Voorbeeld van de ticker maken mislukt: " + ex.Message;
            }
        }
        else if (_lastShown.TryGetValue(id, out var li))
        {
            _lastPreview.SetFrames(li.Frames, li.Delays);
            // The wording depends on the scope: a selected group, a display's active group
            // (named), or the display itself.
            var scope = _selGroup != null ? "groep" : ctx?.InActiveGroup == true ? "groep " + ctx.Group.Name : "display";
            _lastInfo.Text = $"Laatst naar het {scope} gestuurd ({li.Time:HH:mm}): {li.Info}.";
        }
        else
        {
            _lastPreview.SetFrames(new List<Bitmap>(), new List<int>());
            _lastInfo.Text = "Er is sinds het starten van PixelShow nog niets gestuurd.";
        }
        if (oldTicker != null) ImageTools.DisposeAll(oldTicker);
    }

    private void UpdatePreviewEnabled()
    {
        // The whole preview area is disabled while a send is running, and for displays that belong
        // to an active group.
        _previewHost.Enabled = !_sending && _selCtx?.InActiveGroup != true;
    }

    private void BuildPages()
    {
        _pgImage.Controls.Add(BuildImagePage()); _pgText.Controls.Add(BuildTextPage());
        _pgSlots.Controls.Add(BuildSlotsPage()); _pgTicker.Controls.Add(BuildTickerPage());
        _pgClock.Controls.Add(BuildClockPage());
        _pgScore.Controls.Add(BuildScorePage());
        _pgMusic.Controls.Add(BuildMusicPage());
        _pgTools.Controls.Add(BuildToolsPage());
        _pgScreen.Controls.Add(BuildScreenPage());
        _pgSetup.Controls.Add(BuildSetupPage());
        _pgGroupCtl.Controls.Add(BuildGroupCtlPage());
        BuildBadgePages();
        foreach (var tp in new[] { _pgImage, _pgText, _pgSlots, _pgTicker, _pgClock, _pgScore, _pgMusic, _pgTools, _pgScreen, _pgSetup, _pgGroupCtl })
        {
            // Visual-style backgrounds are turned off so every page paints the same plain control
            // color.
            tp.UseVisualStyleBackColor = false;
            tp.BackColor = SystemColors.Control;
        }
    }

    private static FlowLayoutPanel Row(params Control[] children) => Ui.Line(children);
    private static Button Btn(string text, Action onClick) => Ui.Btn(text, onClick);
}
