/*
 * These tests build dialogs directly and find their controls by type through a recursive search.
 * They drive the dialogs by setting text, selections and checks, or by clicking buttons, then read
 * the dialog's result properties. Forms are shown where the result depends on their load or
 * refresh logic. The badge grid editor is driven by calling its protected mouse handlers through
 * reflection, with coordinates computed from the cell size.
 */
using System.Reflection;

namespace PixelShow.Tests;

public class DialogTests
{
    /// <summary>
    /// Depth-first: each matching child comes before its own descendants, in Controls order.
    /// </summary>
    private static IEnumerable<T> Find<T>(Control root) where T : Control
        => root.Controls.Cast<Control>().SelectMany(c => (c is T t ? [t] : Enumerable.Empty<T>()).Concat(Find<T>(c)));

    [Fact]
    public void PromptFormOffersOkOnlyForANameThatIsNotBlankAndTrimsIt()
    {
        using var dlg = new PromptForm("Groep toevoegen", "Naam van de groep:", "Groep 1", "Toevoegen");
        var box = Find<TextBox>(dlg).Single();
        var ok = Find<Button>(dlg).Single(b => b.DialogResult == DialogResult.OK);
        Assert.True(ok.Enabled);
        box.Text = "   ";
        Assert.False(ok.Enabled);
        // Value is the trimmed text, so a blank box gives an empty string and a disabled OK.
        Assert.Equal("", dlg.Value);
        box.Text = "  Hal  ";
        Assert.True(ok.Enabled);
        Assert.Equal("Hal", dlg.Value);
    }

    [Fact]
    public void AddScreenFormListsFoundDevicesWithoutKnownOnesAndRefreshesWhileOpen()
    {
        var found = new List<FoundInfo> { new(0xA1, "Zeta", -60, ScreenKind.Funscreen), new(0xB2, "Badge", -70, ScreenKind.Badge), new(0xC3, "Oud", -50, null) };
        // Address 0xC3 is passed as already known, so it is left out; the rest are listed by name.
        using var dlg = new AddScreenForm(() => found.ToList(), [0xC3UL]);
        dlg.Show();
        var list = Find<ListView>(dlg).Single();
        Assert.Equal(["Badge", "Zeta"], list.Items.Cast<ListViewItem>().Select(i => i.Text));
        Assert.Equal(0UL, dlg.Address);
        list.Items[0].Selected = true;
        Assert.Equal((0xB2UL, ScreenKind.Badge, BadgeTransport.Ble, "Badge"), (dlg.Address, dlg.Kind, dlg.Transport, dlg.DeviceName));

        // The factory copies the list on every call, so the added device shows up only when the
        // form refreshes. The loop pumps messages for up to 5 s to let that happen, and the
        // selection of 0xB2 must survive it.
        found.Add(new(0xD4, "Nieuw", -40, null));
        var until = DateTime.Now.AddSeconds(5);
        while (list.Items.Count < 3 && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.Equal(["Badge", "Nieuw", "Zeta"], list.Items.Cast<ListViewItem>().Select(i => i.Text));
        Assert.Equal(0xB2UL, dlg.Address);
        dlg.Close();
    }

    [Fact]
    public void AddScreenFormOffersTheUsbBadgeOnlyWhenNoneIsKnown()
    {
        // The first dialog knows no USB badge, so choosing USB enables OK. The second already
        // knows UsbBadgeAddress, so OK stays disabled.
        using var dlg = new AddScreenForm(() => [], []);
        Find<RadioButton>(dlg).Single(r => r.Text == "LED-badge (USB-kabel)").Checked = true;
        Assert.True(Find<Button>(dlg).Single(b => b.DialogResult == DialogResult.OK).Enabled);
        Assert.Equal((DisplayEntry.UsbBadgeAddress, ScreenKind.Badge, BadgeTransport.Usb), (dlg.Address, dlg.Kind, dlg.Transport));

        using var second = new AddScreenForm(() => [], [DisplayEntry.UsbBadgeAddress]);
        Find<RadioButton>(second).Single(r => r.Text == "LED-badge (USB-kabel)").Checked = true;
        Assert.False(Find<Button>(second).Single(b => b.DialogResult == DialogResult.OK).Enabled);
    }

    [Fact]
    public void CropEditorFitShowsTheWholeOfANarrowPicture()
    {
        // A square picture on a 64 × 16 display: the Fit frame is four times as wide as the picture.
        using var square = ImagingTests.Filled(32, 32, Color.Red);
        using var dlg = new CropEditorForm([square], [100], 64, 16, false, null, FitMode.Fit);
        dlg.Show();
        Find<Button>(dlg).Single(b => b.Text == "Passend").PerformClick();
        Find<Button>(dlg).Single(b => b.DialogResult == DialogResult.OK).PerformClick();
        dlg.Close();
        // Worked: the display is 4:1, so Fit around a 32 × 32 picture is 128 wide and 32 high.
        // Centred, x = (32 − 128) / 2 = −48.
        Assert.Equal(new RectangleF(-48, 0, 128, 32), dlg.Result!.Rect);
    }

    [Fact]
    public void BadgeIconFormOnOkGivesUniqueNamesWithoutSquareBrackets()
    {
        // Expected: "pijl" and "PIJL" clash ignoring case, an empty name becomes "Teken", and the
        // brackets are stripped from "[Ster]". The input array stays unchanged, so the form edits
        // copies.
        BadgeIcon[] icons = [new() { Name = "Hart" }, new() { Name = "pijl" }, new() { Name = "PIJL" }, new() { Name = "" }, new() { Name = "x" }];
        using var form = new BadgeIconForm(icons);
        form.Show();
        Find<ListBox>(form).Single().SelectedIndex = 4;
        Find<TextBox>(form).Single().Text = "[Ster]";
        Find<Button>(form).Single(b => b.DialogResult == DialogResult.OK).PerformClick();
        form.Close();
        Assert.Equal(["Hart 2", "pijl", "PIJL 2", "Teken", "Ster 2"], form.Result.Select(i => i.Name));
        Assert.Equal("x", icons[4].Name);
    }

    [Fact]
    public void BadgeGridEditorInvertsAndRoundTripsThroughBadgeIcon()
    {
        // Short rows are padded with dots to 11 before inverting: "XX." becomes "..XXXXXXXXX". Row
        // 10 was absent, so it inverts to all X.
        var icon = new BadgeIcon { Rows = ["XX.", ".X"] };
        var grid = new BadgeGridEditor();
        int changes = 0;
        grid.PixelsChanged += (_, _) => changes++;
        grid.Load(icon.ToPixels());
        grid.Invert();
        var back = new BadgeIcon();
        back.SetPixels(grid.Get());
        Assert.Equal(["..XXXXXXXXX", "X.XXXXXXXXX"], back.Rows.Take(2));
        Assert.Equal(new string('X', 11), back.Rows[10]);
        // Load raises no PixelsChanged; only Invert does.
        Assert.Equal(1, changes);
    }

    [Fact]
    public void BadgeGridEditorDragSetsDotsAndTheRightButtonClearsThem()
    {
        var grid = new BadgeGridEditor();
        // Cells are 24 pixels wide, so cellX × 24 + 5 lands inside cell cellX of row 0.
        void Mouse(string what, MouseButtons button, int cellX)
            => typeof(Control).GetMethod(what, BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(grid, [new MouseEventArgs(button, 1, cellX * 24 + 5, 5, 0)]);
        Mouse("OnMouseDown", MouseButtons.Left, 2);
        Mouse("OnMouseMove", MouseButtons.Left, 3);
        Mouse("OnMouseMove", MouseButtons.Left, 4);
        Mouse("OnMouseUp", MouseButtons.Left, 4);
        Mouse("OnMouseDown", MouseButtons.Right, 3);
        Mouse("OnMouseUp", MouseButtons.Right, 3);
        var icon = new BadgeIcon();
        icon.SetPixels(grid.Get());
        // The left drag set cells 2, 3 and 4, and the right click cleared 3 again.
        Assert.Equal("..X.X......", icon.Rows[0]);
        Assert.Equal(new string('.', 11), icon.Rows[1]);
    }
}
